using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class HudRulesTests
    {
        static CompassPinRules.Sighting S(Minimap.PinType type, float dx, float dz, bool tracked = false, string name = "")
            => new CompassPinRules.Sighting { Type = (int)type, Dx = dx, Dz = dz, Tracked = tracked, Name = name };

        [Fact]
        public void CompassPinsFilterByRangeAndCategoryKeepTheGraveAndEvictOrdinaryPinsFirst()
        {
            var o = new CompassPinRules.Options { HasGrave = true, GraveDx = 0, GraveDz = 500 };
            var pins = new List<CompassPinRules.Sighting>
            {
                S(Minimap.PinType.Icon0, 150, 200),
                S(Minimap.PinType.Death, 1, 501),
                S(Minimap.PinType.Icon1, 0, 300, tracked: true),
                S(Minimap.PinType.Icon1, 0, 310, tracked: true),
                S(Minimap.PinType.Shout, 0, 900),
                S((Minimap.PinType)13, 0, 10),
                S(Minimap.PinType.Icon0, 0, -50),
                S(Minimap.PinType.Icon0, 0, 10),
            };
            var marks = new List<CompassPinRules.Mark>();
            CompassPinRules.Pick(pins, o, 0, marks);
            Assert.Equal(new[] { 7, 2, 1, 4 }, marks.Select(m => m.Index));
            Assert.True(marks.Single(m => m.Index == 1).Grave);
            Assert.True(marks.Single(m => m.Index == 2).Tracked);
            Assert.Equal(1, CompassPinRules.Nearest(marks));
            o.Grave = false;
            CompassPinRules.Pick(pins, o, 0, marks);
            Assert.DoesNotContain(marks, m => m.Index == 1);

            var crowd = Enumerable.Range(1, 7).Select(i => S(Minimap.PinType.Icon0, 0, i * 10)).ToList();
            crowd.Add(S(Minimap.PinType.Shout, 0, 999));
            CompassPinRules.Pick(crowd, new CompassPinRules.Options(), 0, marks);
            Assert.Equal(CompassPinRules.MaxShown, marks.Count);
            Assert.Contains(marks, m => m.Signal);
            Assert.DoesNotContain(marks, m => m.Index == 6 || m.Index == 5);
            Assert.Equal(-1, CompassPinRules.Nearest(null));
        }

        [Fact]
        public void CompassMarksSitAtTheirSignedAngleAndTagsNeverOverlap()
        {
            Assert.Equal(-20f, CompassMath.Delta(10, 350), 3);
            Assert.Equal(-180f, CompassMath.Delta(0, 180), 3);
            Assert.Equal(20f, CompassMath.Delta(-350, 30), 3);
            Assert.Equal(-53.33f, CompassMath.X(10, 350), 1);
            Assert.False(CompassMath.Visible(CompassMath.X(0, 120)));
            Assert.True(CompassMath.Fade(0) > CompassMath.Fade(200));
            Assert.Equal("NE", CompassMath.Name(4));
            Assert.True(CompassMath.Cardinal(8) && !CompassMath.Cardinal(4));
            Assert.True(CompassMath.Signed(CompassMath.Plank, 200, 16) < 0);
            Assert.True(CompassMath.Signed(CompassMath.Plank, 0, 0) > 0);
            Assert.Equal(90f, CompassPinRules.Bearing(1, 0), 3);
            Assert.Equal(180f, Math.Abs(CompassPinRules.Bearing(0, -1)), 3);

            float[] lefts = CompassPinRules.Place(new[] { 10f, 0f, 280f, 285f }, new[] { 40f, 60f, 30f, 10f }, -290, 290);
            Assert.Equal(-30f, lefts[1]);
            Assert.Equal(34f, lefts[0]);
            Assert.Equal(260f, lefts[2]);
            Assert.True(float.IsNaN(lefts[3]));
            Assert.Throws<ArgumentOutOfRangeException>(() => CompassPinRules.PlaceInto(new float[1], new float[1], 2, 0, 1, new float[2], new int[2]));

            Assert.Equal("2m", CompassPinRules.FormatDistance(2.5f));
            Assert.Equal("1000m", CompassPinRules.FormatDistance(999.6f));
            Assert.Equal("1km", CompassPinRules.FormatDistance(1000));
            Assert.Equal("10km", CompassPinRules.FormatDistance(9960));
            Assert.Equal("12km", CompassPinRules.FormatDistance(12345));
            Assert.Equal("0m", CompassPinRules.FormatDistance(-5));
            Assert.Equal("Thirteen ch…", CompassPinRules.Shorten(" Thirteen char "));
            Assert.Equal("", CompassPinRules.Label("  ", 5, true, false));
            Assert.Equal("5m", CompassPinRules.Label("", 5, true, true));
            var cache = new CompassPinRules.LabelCache();
            string first = cache.Read("Home", 5, true, true);
            Assert.Same(first, cache.Read("Home", 5, true, true));
            Assert.Equal("Home", cache.Read("Home", 5, true, false));
        }

        [Fact]
        public void VitalsRowsStripsTimersAndCarryWeightFollowTheirRules()
        {
            Assert.Equal(2, VitalsMath.Rows(0, 0));
            Assert.Equal(3, VitalsMath.Rows(0, 50));
            Assert.Equal(84f, VitalsMath.BarsHeight(3));
            Assert.Equal(0f, VitalsMath.BarsHeight(0));
            Assert.Equal(62f, VitalsMath.BarsOffset(3, 1));
            Assert.Equal(new[] { 124f, 62f, 0f }, Enumerable.Range(0, 3).Select(i => VitalsMath.AmmoBottom(i, 3)));
            Assert.Equal(VitalsMath.WeaponGap, VitalsMath.WeaponBottom(100, 50));
            Assert.Equal("1s", VitalsMath.FoodTime(0.2f));
            Assert.Equal("1m", VitalsMath.FoodTime(60));
            Assert.Equal("2m", VitalsMath.FoodTime(61));
            Assert.Equal("", FoodCountdownRules.MeadLabel(0));
            Assert.Equal("", FoodCountdownRules.StackLabel(0));
            Assert.Equal("3", FoodCountdownRules.StackLabel(3));
            Assert.Equal(HudInformationRules.WeightTone.Warning, HudInformationRules.Weight(255, 300));
            Assert.Equal(HudInformationRules.WeightTone.Normal, HudInformationRules.Weight(254, 300));
            Assert.Equal(HudInformationRules.WeightTone.Over, HudInformationRules.Weight(301, 300));
            Assert.Equal(HudInformationRules.WeightTone.Over, HudInformationRules.Weight(1, 0));
            Assert.Equal("12.3/300", HudInformationRules.WeightText(12.34f, 300));
            Assert.Equal(138f, HudInformationRules.CarryBottom(130));
            Assert.Equal(24f, HudInformationRules.CarryBottom(null));
            Assert.False(HudInformationRules.CarryShown(true, true));
            Assert.True(HudInformationRules.LastGrave(true, 1.5f, 1.3f));
            Assert.False(HudInformationRules.LastGrave(true, 1.5f, 1.4f));
            Assert.False(HudInformationRules.LastGrave(false, 0, 0));
        }
    }
}
