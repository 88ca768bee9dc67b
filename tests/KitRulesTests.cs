using CyriBex.UI;
using Xunit;

namespace CyriBex.Tests
{
    public class KitRulesTests
    {
        [Fact]
        public void SlotRowsAndQuality()
        {
            // Eight 56 slots with a gap of 6 between them.
            Assert.Equal(490f, SlotMath.RowWidth(SlotSize.S56, 8));
            Assert.Equal(SlotEdge.Chosen, SlotMath.Edge(true, true));
            Assert.Equal(0, SlotMath.ShownQuality(3, 1));
            Assert.Equal("2", SlotMath.Stars(SlotMath.ShownQuality(2, 4)));
            Assert.Equal("", SlotMath.Count(1));
        }

        [Fact]
        public void RoundedShapesCoverInsideAndNotPastTheArc()
        {
            int size = ShapeMath.TextureSize(4);
            Assert.Equal(9, size);
            Assert.Equal(1f, ShapeMath.Fill(4, 4, 4));
            Assert.Equal(1f, ShapeMath.Fill(4, 0, 4));
            Assert.Equal(0f, ShapeMath.Fill(4, 0, 0));
            Assert.Equal(3f, ShapeMath.ClampRadius(8f, 6f, 20f));
            // Equal lumas need no correction; a bright tint over dark needs less alpha in linear.
            Assert.Equal(0.4f, TintMath.LinearAlpha(0.3f, 0.3f, 0.4f));
            Assert.InRange(TintMath.LinearAlpha(0.8f, 0.1f, 0.5f), 0.2f, 0.35f);
        }

        [Fact]
        public void GlyphGeometry()
        {
            Assert.Equal(5f, GlyphMath.Segment(0f, 5f, -3f, 0f, 3f, 0f), 4);
            Assert.Equal(5f, GlyphMath.Segment(7f, 4f, 0f, 0f, 4f, 0f), 4);
            float[] circle = GlyphMath.Circle(12f, 12f, 5f);
            Assert.Equal(circle[0], circle[circle.Length - 2]);
            Assert.Equal(circle[1], circle[circle.Length - 1]);
            byte[] check = GlyphMath.Rasterize("check", 24, GlyphMath.StrokeOf("check"));
            // On the stroke, and far from it.
            Assert.Equal(255, check[17 * 24 + 10]);
            Assert.Equal(0, check[2 * 24 + 2]);
            // A name with no outline is blank.
            Assert.All(GlyphMath.Rasterize("no such glyph", 24, 2f), a => Assert.Equal(0, a));
        }

        [Fact]
        public void SliderSnapsAndADisabledDragGoesBack()
        {
            Assert.Equal(0.3f, SliderMath.Snap(0.3049f, 0f, 1f, 0.1f));
            Assert.Equal(8f, SliderMath.Snap(7.6f, 0f, 10f, 2f));
            Assert.Equal("1.50", SliderMath.Format(1.5f, 0.25f));
            Assert.Equal("Off", SliderMath.Label(0f, 1f, "%", "Off"));
            var drag = new SliderDrag();
            Assert.True(drag.Begin(1, 5f));
            Assert.False(drag.Begin(2, 5f));
            Assert.False(drag.AcceptRefresh(7f));
            Assert.False(drag.End(9f, false, out float restored));
            Assert.Equal(7f, restored);
            drag.Begin(1, 5f);
            Assert.True(drag.End(9f, true, out restored));
            Assert.Equal(9f, restored);
        }

        [Fact]
        public void ScrollRevealAndWheel()
        {
            // A row below the view is lifted into it, a row above is lowered.
            Assert.Equal(30f, ScrollRevealRules.Offset(0f, 100f, -30f, -10f));
            Assert.Equal(-20f, ScrollRevealRules.Offset(0f, 100f, 90f, 120f));
            Assert.Equal(20f, ScrollRevealRules.Clamp(50f, 0f, 100f, -20f, 100f));
            Assert.Equal(120f, ScrollRevealRules.Wheel(-1f, 40f, 3f));
            Assert.Equal(100f, ScrollRevealRules.Moved(10f, 500f, 300f, 200f));
        }

        [Fact]
        public void RowsTabsMetersAndStats()
        {
            Assert.Equal(new[] { "a", "b" }, RowMath.GroupCounts(new[] { "a", "b", "a" }).ConvertAll(c => c.Key));
            Assert.Equal(2, RowMath.GroupCounts(new[] { "a", "b", "a" })[0].Value);
            Assert.Equal((30f, 2f), RowMath.FixedTextHeights(40f, 30f, 30f));
            Assert.Equal("99+", TabMath.BadgeText(150));
            Assert.Equal("", TabMath.BadgeText(0));
            // Pad 10 each side, a 15 glyph, a 6 gap and a 50 label.
            Assert.Equal(91f, TabMath.Width(false, 50f, true, false, 0f));
            Assert.Equal(58f, MeterMath.FitTrack(120f, true, 90f, 30f));
            Assert.Equal("3/5 have", ReqMath.Text(5, 2, 1, "have"));
            Assert.True(ReqMath.Met(5, 2, 3));
            Assert.Equal("Armor", StatMath.ColumnLabel("Armor:"));
            Assert.Equal("‹b›", StatMath.ColumnValue("<b>", null, "#fff"));
        }
    }
}
