using System;
using System.Globalization;

namespace CyriBex.UI
{
    /// A meter's row: an optional 16 glyph and 8 gap, the track, an 8 gap and the value.
    public static class MeterMath
    {
        public const float Lead = 24f;
        public const float Gap = 8f;

        // Past full reads as too much.
        public static bool Over(float fraction) { return fraction > 1f; }

        public static float Fill(float track, float fraction)
        {
            return Math.Max(0f, track) * Math.Max(0f, Math.Min(1f, fraction));
        }

        // The track keeps its width unless a ceiling leaves less room beside the glyph and value.
        public static float FitTrack(float maxWidth, bool glyph, float track, float value)
        {
            if (float.IsPositiveInfinity(maxWidth)) return Math.Max(0f, track);
            float room = maxWidth - (glyph ? Lead : 0f) - Gap - Math.Max(0f, value);
            return Math.Max(0f, Math.Min(track, room));
        }

        public static float Width(bool glyph, float track, float value)
        {
            return (glyph ? Lead : 0f) + Math.Max(0f, track) + Gap + Math.Max(0f, value);
        }
    }

    /// A requirement's count line and whether the bag and chests cover it.
    public static class ReqMath
    {
        public static bool Met(int need, int bag, int chests) { return (long)bag + Math.Max(0, chests) >= need; }

        // Held over needed, then the word: "3/5 have".
        public static string Text(int need, int bag, int chests, string haveWord)
        {
            long have = (long)Math.Max(0, bag) + Math.Max(0, chests);
            return have.ToString(CultureInfo.InvariantCulture) + "/" + Math.Max(0, need).ToString(CultureInfo.InvariantCulture)
                + (string.IsNullOrEmpty(haveWord) ? "" : " " + haveWord);
        }
    }

    /// A caption's text and the hairline that runs between it and its hint.
    public static class SectionMath
    {
        public const float Gap = 10f;
        // A shorter hairline is left out.
        public const float MinRule = 8f;

        public static string Caption(string label) { return (label ?? "").Trim().ToUpperInvariant(); }

        public static bool Rule(float width, float label, float meta, out float start, out float end)
        {
            start = label > 0f ? label + Gap : 0f;
            end = width - (meta > 0f ? meta + Gap : 0f);
            return end - start >= MinRule;
        }
    }

    /// A text field in a row's slot.
    public static class TextFieldRules
    {
        public const float Width = 220f;

        // Above the input field's own layout priority, so the field's sizes win.
        public static int SlotPriority(int input) { return input + 1; }

        // A filled field takes its parent's width, so it asks for none.
        public static float SlotWidth(bool fill) { return fill ? -1f : Width; }
    }
}
