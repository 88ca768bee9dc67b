using System;

namespace CyriBex.UI
{
    public static class ToggleMath
    {
        public const float Duration = 0.12f;
        public const float Width = 36f;
        public const float Height = 18f;
        public const float KnobWidth = 12f;
        public const float KnobHeight = 10f;
        public const float Inset = 3f;
        public const float Radius = 5f;
        public const float KnobRadius = 3f;

        // Knob left edge at position t: 0 = off (inset), 1 = on (mirrored).
        public static float KnobX(float t, float trackWidth, float knobSize,
            float inset)
        {
            t = Clamp01(t);
            // Knob moves between the inset on the left and the same inset on the right. With track
            // 36, inset 3 and knob 12, t = 1 gives 3 + 18 = 21, so the knob ends at 33 and leaves
            // 3 on each side.
            return inset + (trackWidth - 2f * inset - knobSize) * t;
        }

        // Position one frame of dt seconds toward on.
        public static float Step(float t, bool on, float dt)
        {
            float target = on ? 1f : 0f;
            // A negative dt counts as zero. A full swing takes Duration, so dt 0.06 moves the knob
            // half way.
            float move = Math.Max(0f, dt) / Duration;
            if (t < target) return Math.Min(target, t + move);
            return Math.Max(target, t - move);
        }

        // Smooth in and out, so the ball neither lurches nor crawls.
        public static float Ease(float t)
        {
            t = Clamp01(t);
            return t * t * (3f - 2f * t);
        }

        static float Clamp01(float v)
        {
            return v < 0f ? 0f : (v > 1f ? 1f : v);
        }
    }
}
