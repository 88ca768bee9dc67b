using System;
using System.Globalization;

namespace CyriBex.UI
{
    /// Standalone and hosted tab geometry. Parts sit in a row with Gap between them.
    public static class TabMath
    {
        public const float Gap = 6f;
        public const float Glyph = 15f;
        public const float Lock = 15f;
        public const float BadgePad = 4f;
        public const int BadgeMax = 99;

        public static float TabPad(bool host) { return host ? 14f : 10f; }
        public static float TabHeight(bool host) { return host ? 40f : 32f; }

        // No badge at 0; big counts cap at "99+".
        public static string BadgeText(int count)
        {
            if (count <= 0) return "";
            return count > BadgeMax ? BadgeMax.ToString(CultureInfo.InvariantCulture) + "+" : count.ToString(CultureInfo.InvariantCulture);
        }

        public static float BadgeWidth(float text) { return Math.Max(0f, text) + 2f * BadgePad; }

        public static float Width(bool host, float label, bool glyph, bool locked, float badge)
        {
            return 2f * TabPad(host) + Span(label, glyph ? Glyph : 0f, locked ? Lock : 0f, badge, Gap);
        }

        // The widths of the parts shown plus one gap between each two.
        internal static float Span(float label, float glyph, float locked, float badge, float gap)
        {
            float width = 0f;
            int parts = 0;
            foreach (float part in new[] { glyph, Math.Max(0f, label), locked, badge })
                if (part > 0f) { width += part; parts++; }
            return width + Math.Max(0, parts - 1) * gap;
        }
    }

    /// Strip tabs: one height, padding and gap shared with the strip's wrapping rows.
    public static class TabStripRules
    {
        public const float Height = 36f;
        public const float Pad = 12f;
        public const float Gap = 6f;
        public const float Glyph = 16f;

        public static float Width(float label, bool glyph, bool locked, float badge)
        {
            return 2f * Pad + TabMath.Span(label, glyph ? Glyph : 0f, locked ? TabMath.Lock : 0f, badge, Gap);
        }

        // An icon tab: the chosen one pads like a named tab, the others centre the icon in a
        // square as tall as the strip.
        public static float IconWidth(float label, bool chosen, bool locked, float badge)
        {
            float pad = chosen ? Pad : (Height - Glyph) * 0.5f;
            return 2f * pad + TabMath.Span(chosen ? label : 0f, Glyph, locked ? TabMath.Lock : 0f, badge, Gap);
        }
    }
}
