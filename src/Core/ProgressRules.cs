/*
 * ProgressRules.cs — progress bar geometry, pure math.
 */

using System;

namespace CyriBex.Core
{
    /// <summary>
    /// Pure geometry for a progress bar: how wide the fill is for a track and a fraction, where the
    /// thin edge marker sits, and the corner radius for a height.
    /// </summary>
    public static class ProgressRules
    {
        public const float BarHeight = 18f;
        public const float ThinHeight = 4f;
        public const float EdgeWidth = 2f;

        // NaN reads as empty.
        public static float Clamp(float fraction)
        {
            if (float.IsNaN(fraction)) return 0f;
            // Limits the fraction to 0..1. For example, 1.4 gives 1 and -0.2 gives 0.
            return Math.Max(0f, Math.Min(1f, fraction));
        }

        public static float FillWidth(float track, float fraction)
        {
            // A negative track counts as zero. For example, track 200 with fraction 0.25 gives a
            // fill of 50.
            return Math.Max(0f, track) * Clamp(fraction);
        }

        public static float EdgeLeft(float track, float fraction)
        {
            // The marker starts EdgeWidth before the end of the fill and does not go left of 0. A
            // fill of 50 puts it at 48, and a fill of 1 puts it at 0.
            return Math.Max(0f, FillWidth(track, fraction) - EdgeWidth);
        }

        public static bool ShowsEdge(float fraction)
        {
            float f = Clamp(fraction);
            // The edge shows only for a partial fill, not when the bar is empty or full.
            return f > 0f && f < 1f;
        }

        public static float Radius(float height)
        {
            // Half the height, kept within 1..6. For example, BarHeight 18 gives 6, ThinHeight 4
            // gives 2, and a height of 1 gives 1.
            return Math.Min(6f, Math.Max(1f, height * 0.5f));
        }
    }
}
