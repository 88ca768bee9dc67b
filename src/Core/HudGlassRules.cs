/*
 * Fixed sizes and small measure-to-fit formulas for the glass-panel captions, compass and effects
 * list; negative measured inputs are clamped to zero before use.
 */
using System;

namespace CyriBex.Core
{
    // Measure-to-fit allowances for the glass-panel painters.
    public static class HudGlassRules
    {
        public const float WeaponHeight = 36f;
        public const float SecondaryHeight = 40f;
        public const float SlotCaptionGap = 2f;
        public const float SlotCaptionHeight = 34f;
        public const float SlotCaptionTextHeight = 26f;
        public const float CaptionRight = -30f;
        public const float EffectsListX = -38f;
        public const float EffectsPlateX = 8f;
        public const float EffectsPlateRight = -30f;

        public static float CompassHeight(float pinsHeight)
        {
            // Caption text height plus the pin area plus 8 of padding, so pins 20 high give 26 +
            // 20 + 8 = 54.
            return SlotCaptionTextHeight + Math.Max(0f, pinsHeight) + 8f;
        }

        public static float EffectsHeight(int rows, float details = 0f)
        {
            // Zero or negative rows collapse to nothing; otherwise the first row is 32 and each
            // further row adds 38, then details and 8, so 3 rows give 76 + 32 + 8 = 116.
            return rows <= 0 ? 0f : (rows - 1) * 38f + 32f
                + Math.Max(0f, details) + 8f;
        }

        public static float EffectsWidth(float nameWidth)
        {
            return DockRules.CaptionWidth(
                (float)Math.Ceiling(Math.Max(0f, nameWidth)) +
                32f + 16f + 44f,
                0f);
        }

        public static float TextWidth(float textWidth)
        {
            return (float)Math.Ceiling(Math.Max(0f, textWidth)) +
                16f;
        }

        // A caption anchored at the bars slides left by however much it is wider than the strip; any other caption
        // stays put.
        public static float SlotCaptionLeft(bool leftOfBars, float stripWidth, float captionWidth)
        {
            return leftOfBars ? Math.Min(0f, stripWidth - captionWidth) : 0f;
        }
    }
}
