using System;

namespace CyriBex.UI
{
    /// Scrolling arithmetic along one axis: revealing a rect, wheel steps and clamped moves.
    public static class ScrollRevealRules
    {
        // Room on each side of the grip's drawn line.
        public const float GripMargin = 3f;

        // The move that brings [insideMin, insideMax] into [areaMin, areaMax]; its top (max) edge
        // wins when it cannot fit. 0 when it is already in view.
        public static float Offset(float areaMin, float areaMax, float insideMin, float insideMax)
        {
            if (insideMax > areaMax) return areaMax - insideMax;
            if (insideMin < areaMin) return areaMin - insideMin;
            return 0f;
        }

        // The move limited so the content never pulls away from an edge it covers.
        public static float Clamp(float offset, float areaMin, float areaMax, float contentMin, float contentMax)
        {
            float most = Math.Max(0f, areaMin - contentMin);
            float least = Math.Min(0f, areaMax - contentMax);
            return Math.Max(least, Math.Min(most, offset));
        }

        // Wheel up moves back, wheel down on: rows × height per notch in the wheel's direction.
        public static float Wheel(float delta, float height, float rows)
        {
            if (delta == 0f || float.IsNaN(delta)) return 0f;
            return -Math.Sign(delta) * height * rows;
        }

        // A position moved and kept between 0 and the last full view.
        public static float Moved(float position, float movement, float content, float view)
        {
            float max = Math.Max(0f, content - view);
            return Math.Max(0f, Math.Min(max, position + movement));
        }

        public static float GripLane(float grip) { return grip + 2f * GripMargin; }
    }
}
