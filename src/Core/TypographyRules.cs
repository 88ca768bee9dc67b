/*
 * Maps text roles to sizes, size keys and colour keys, and normalises label text for display.
 * SizeKey and ColorKey turn a TextRole into key names, with a fallback for unlisted roles.
 * SectionLabel rewrites all-caps legacy section names. RegularMarkup strips weight tags. StatLine
 * builds one rich-text stat row with the label, value and baseline escaped.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace CyriBex.Core
{
    public static class TypographyRules
    {
        public const float Body = 18f;
        public const float List = 16f;
        public const float Meta = 14f;
        public const float Section = 13f;
        public const float ItemName = 32f;
        public const float WindowTitle = 32f;
        public const float Button = 16f;
        public const float CompactButton = 15f;
        public const float Tab = 16f;
        public const float HostTab = 15f;
        public const float Slot = 11f;
        public const float Count = 12f;
        public const float Quality = 10f;
        public const float Subheading = 20f;

        /// <summary>
        /// Ordinal comparison means only exact upper-case matches are rewritten. "MAIN HAND"
        /// becomes "Main hand", but "Main Hand" passes through unchanged.
        /// </summary>
        private static readonly Dictionary<string, string> LegacySections = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            {"ACTION BAR", "Action bar"}, {"REQUIRES", "Requires"},
            {"HEAD", "Head"}, {"CAPE", "Cape"}, {"CHEST", "Chest"}, {"LEGS", "Legs"},
            {"MAIN HAND", "Main hand"}, {"OFF HAND", "Off hand"}, {"UTILITY", "Utility"},
            {"TRINKET", "Trinket"}, {"AMMO", "Ammo"}, {"PACK", "Pack"},
            {"COINS", "Coins"}, {"KEY RING", "Key ring"}
        };
        /// <summary>
        /// Matches opening or closing &lt;b&gt; tags and font-weight tags, with or without an
        /// =value, in any letter case.
        /// </summary>
        private static readonly Regex WeightMarkup = new Regex("</?b>|</?font-weight(?:=[^>]*)?>",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        public static string SizeKey(TextRole role)
        {
            switch (role)
            {
                case TextRole.List: return "listSize";
                case TextRole.Meta: return "metaSize";
                case TextRole.Section: return "sectionSize";
                case TextRole.ItemName: return "itemNameSize";
                case TextRole.WindowTitle: return "headingSize";
                case TextRole.Button: return "buttonSize";
                case TextRole.CompactButton: return "compactButtonSize";
                case TextRole.Tab: return "tabSize";
                case TextRole.HostTab: return "hostTabSize";
                case TextRole.Slot: return "slotLabelSize";
                case TextRole.Count: return "countSize";
                case TextRole.Quality: return "qualitySize";
                case TextRole.Subheading: return "subheadingSize";
                // Body and any role not listed above fall back to fontSize.
                default: return "fontSize";
            }
        }

        public static string ColorKey(TextRole role)
        {
            switch (role)
            {
                case TextRole.WindowTitle:
                case TextRole.Subheading: return "heading";
                case TextRole.ItemName: return "itemName";
                case TextRole.Section:
                case TextRole.Meta:
                case TextRole.Slot: return "textDim";
                // All roles not listed above use the plain text colour.
                default: return "text";
            }
        }

        public static string SectionLabel(string value)
        {
            // Null and empty both give "", never null.
            if (string.IsNullOrEmpty(value)) return "";
            string label;
            return LegacySections.TryGetValue(value, out label) ? label : value;
        }

        // Font weight is selected by role, not by markup embedded in copy:
        // bold and font-weight tags are stripped, other tags remain.
        public static string RegularMarkup(string text)
        {
            // Null becomes "" while empty text is returned as is.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            if (text.IndexOf('<') < 0) return text;
            // Cheap substring checks skip the regex for text whose tags are all of other kinds.
            if (text.IndexOf("<b>", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("</b>", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("<font-weight", StringComparison.OrdinalIgnoreCase) < 0
                && text.IndexOf("</font-weight", StringComparison.OrdinalIgnoreCase) < 0)
                return text;
            return WeightMarkup.Replace(text, "");
        }

        /// <summary>
        /// Body size is capped at two below the topic size, but never below 1. Topic 18 with body
        /// 18 gives 16; topic 2 gives 1.
        /// </summary>
        public static float TooltipBodySize(float topic, float body) =>
            Math.Min(body, Math.Max(1f, topic - 2f));

        public static string StatLine(string label, string value, string baseline, string valueColor, string baselineColor)
        {
            // The bare label, used when there is no value, drops trailing spaces and one trailing
            // ASCII or full-width colon.
            var escapedLabel = Escape((label ?? "").TrimEnd().TrimEnd(':', '：').TrimEnd());
            // With a value, StatLabel supplies the colon and space and the value goes in a color
            // tag. Label "Armor", value "12" and baseline "10" give Armor: <color=…>12</color>
            // <color=…>(10)</color>. The baseline is appended whether or not there is a value.
            var line = (string.IsNullOrWhiteSpace(value) ? escapedLabel : Escape(StatLabel(label)) + "<color=" + valueColor + ">" + Escape(value) + "</color>") +
                (string.IsNullOrEmpty(baseline) ? "" : " <color=" + baselineColor + ">(" + Escape(baseline) + ")</color>");
            return line;
        }

        private static string Escape(string text)
        {
            // Angle brackets become single guillemets, so text from the label, value or baseline
            // is not read as rich-text tags.
            return (text ?? "").Replace("<", "‹").Replace(">", "›");
        }

        /// <summary>
        /// Appends ": " unless the trimmed label already ends in an ASCII or full-width colon, in
        /// which case only a space is added. A blank label gives "".
        /// </summary>
        public static string StatLabel(string label) =>
            string.IsNullOrWhiteSpace(label)
                ? ""
                : label.TrimEnd() + (label.TrimEnd().EndsWith(":", StringComparison.Ordinal)
                    || label.TrimEnd().EndsWith("：", StringComparison.Ordinal) ? " " : ": ");
    }
}
