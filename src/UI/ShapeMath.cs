using System;

namespace CyriBex.UI
{
    /// Pixel geometry of the rounded shapes drawn in code.
    public static class ShapeMath
    {
        // No radius beyond half the shorter side, none below zero.
        public static float ClampRadius(float radius, float width, float height)
        {
            float half = Math.Max(0f, Math.Min(width, height) * 0.5f);
            return Math.Max(0f, Math.Min(radius, half));
        }

        public static int PixelRadius(float radius)
        {
            return Math.Max(0, (int)Math.Ceiling(radius - 0.001f));
        }

        // A corner on each side and one stretchable column between: radius 12 gives 25.
        public static int TextureSize(int radius)
        {
            return 2 * Math.Max(0, radius) + 1;
        }

        // Coverage of texel (x, y) in a rounded square of TextureSize(radius): 1 inside, 0 outside,
        // antialiased across one texel along the arcs.
        public static float Fill(int radius, int x, int y)
        {
            return Cover(Edge(radius, TextureSize(radius), x, y));
        }

        internal static float Cover(float edge) { return Math.Max(0f, Math.Min(1f, 0.5f - edge)); }

        // Signed distance from the texel centre to the edge of a rounded square of side `size`,
        // negative inside. For example, radius 4 and size 9: texel (0, 4) gives -0.5, texel (0, 0)
        // lies 3.5·√2 - 4 ≈ 0.95 outside the arc.
        internal static float Edge(float radius, int size, int x, int y)
        {
            float px = x + 0.5f, py = y + 0.5f;
            float cx = Math.Max(radius, Math.Min(size - radius, px));
            float cy = Math.Max(radius, Math.Min(size - radius, py));
            if (cx != px && cy != py)
                return (float)Math.Sqrt((px - cx) * (px - cx) + (py - cy) * (py - cy)) - radius;
            // Along a straight side the depth is the distance to the nearer side.
            return -Math.Min(Math.Min(px, size - px), Math.Min(py, size - py));
        }
    }

    /// Colour arithmetic for partial alphas in gamma and linear space.
    public static class TintMath
    {
        // Rec. 709 weights.
        public static float Luma(float r, float g, float b)
        {
            return 0.2126f * r + 0.7152f * g + 0.0722f * b;
        }

        // The alpha that, blended in linear space, lands where `alpha` lands in gamma space over a
        // backdrop of the given luma. Equal lumas keep the alpha.
        public static float LinearAlpha(float luma, float backdrop, float alpha)
        {
            alpha = Math.Max(0f, Math.Min(1f, alpha));
            float over = Linear(luma), under = Linear(backdrop);
            if (Math.Abs(over - under) < 1e-5f) return alpha;
            float want = Linear(alpha * luma + (1f - alpha) * backdrop);
            return Math.Max(0f, Math.Min(1f, (want - under) / (over - under)));
        }

        static float Linear(float c)
        {
            c = Math.Max(0f, Math.Min(1f, c));
            return c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f);
        }
    }
}
