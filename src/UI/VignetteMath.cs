/*
 * Computes vignette opacity at a normalised point, darkening the side edges and the bottom.
 */
using System;

namespace CyriBex.UI
{
    public static class VignetteMath
    {
        public const float SideShare = 0.30f;
        public const float BottomShare = 0.28f;
        public const float SideAlpha = 0.55f;
        public const float BottomAlpha = 0.50f;
        // Separate steps across each gradient. Fewer reads as rings; 1D banding is invisible in motion.
        public const int Strips = 6;

        public static float Fade(float t)
        {
            // `!(t > 0)` also catches NaN, treating it like the edge.
            if (!(t > 0f)) return 1f;
            if (t >= 1f) return 0f;
            float d = 1f - t;
            return d * d;
        }

        public static float Alpha(float x, float y)
        {
            float lx = Math.Min(x, 1f - x) / SideShare;
            float side = SideAlpha * Fade(lx);
            float bottom = BottomAlpha * Fade(y / BottomShare);
            // The layers combine like stacked translucent sheets. At corner (0,0) both are full,
            // giving 1 − 0.45 × 0.5 = 0.775.
            return 1f - (1f - side) * (1f - bottom);
        }
    }
}
