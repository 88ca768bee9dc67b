/*
 * Fixed panel measurements and the arithmetic that turns them into body, panel, title and corner
 * sizes, with results floored at zero.
 */
using System;

namespace CyriBex.UI
{
    public static class PanelMath
    {
        public const float TitleRow = 52f;
        public const float FootRow = 56f;
        public const float PadX = 16f, PadY = 14f, RowGap = 8f, Hairline = 1f;
        public const int Outlines = 1;

        public static float BodyHeight(float panel, bool title, bool foot)
        {
            // A 300-unit panel with a title and a foot leaves 300 - 53 - 57 = 190; padding is not
            // subtracted.
            var height = panel - (title ? TitleRow + Hairline : 0f) - (foot ? FootRow + Hairline : 0f);
            return Math.Max(0f, height);
        }
        public static float PanelHeight(float content, bool title, bool foot)
        {
            // 100 units of content with only a title gives 100 + 28 + 53 = 181.
            var height = Math.Max(0f, content) + 2f * PadY;
            if (title) height += TitleRow + Hairline;
            if (foot) height += FootRow + Hairline;
            return height;
        }
        public static float BodyWidth(float panel)
        {
            return Math.Max(0f, panel - 2f * PadX);
        }
        public static float CornerInset(float radius, float border)
        {
            // Distance from a corner to where its arc meets the diagonal, rounded up, plus the
            // border. Radius 12 with border 1 gives ceil(3.51) + 1 = 5.
            return (float)Math.Ceiling(Math.Max(0f, radius) * (1.0 - Math.Sqrt(0.5))) + Math.Max(0f, border);
        }
        public static float TitleWidth(float panel, float otherContent, int gaps)
        {
            return Math.Max(0f, panel - 2f * PadX - Math.Max(0f, otherContent) - Math.Max(0, gaps) * RowGap);
        }
        // no border wider than the shape wants, no border under a pixel
        public static void Outline(float width, float height, float radius, float border, out float r, out float w)
        {
            r = ShapeMath.ClampRadius(radius, width, height);
            // Border 3 with radius 0 gives 1, and border 0.5 with radius 10 also gives 1.
            w = Math.Max(1f, Math.Min(border, Math.Max(1f, r)));
        }
    }
}
