using System;

namespace CyriBex.UI
{
    public static class TooltipScrollRules
    {
        public const float Margin = 8f;

        // Screen height left between the top and bottom margins.
        public static float View(float screen)
        {
            // A screen shorter than both margins gives a view of 0, never a negative one.
            return Math.Max(0f, screen - 2f * Margin);
        }

        public static bool Needs(float height, float view)
        {
            // The half-unit tolerance keeps a tooltip that fits exactly, give or take rounding,
            // from becoming scrollable.
            return height > view + 0.5f;
        }

        // Where the top edge goes for a given upward reveal, with the bottom
        // pinned at the margin exactly as the cap pinned it.
        public static float Top(float placedTop, float height, float screen,
            float offset)
        {
            float view = View(screen);
            if (!Needs(height, view)) return placedTop;
            // The top rests at screen minus Margin, plus the reveal clamped by Moved. For a 1080
            // screen that is 1072 plus the offset.
            return screen - Margin + ScrollRevealRules.Moved(0f, offset, height, view);
        }

        public static bool Contains(float x, float y, float left, float bottom,
            float right, float top)
        {
            return x >= left && x <= right && y >= bottom && y <= top;
        }
    }
}
