using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.UI
{
    /// Row heights and the placement of a fixed row's lead, texts and slot.
    public static class RowMath
    {
        public const float Line = 40f;
        public const float SubLine = 18f;
        // Rows without a hairline sit closer.
        public const float Tight = 4f;
        public const float Gap = 10f;
        // Room above and below the texts or the slot.
        public const float Pad = 8f;
        public const float FirstGroup = 24f;
        public const float Group = 36f;

        // For example, a two-line hairline row is 40 + 18 = 58.
        public static float RowHeight(bool hairline, bool twoLine)
        {
            return (hairline ? Line : Line - Tight) + (twoLine ? SubLine : 0f);
        }

        // The first group of a list needs no room above its caption.
        public static float GroupHeight(bool first) { return first ? FirstGroup : Group; }

        // Negative counts show as 0.
        public static string Count(int count) { return Math.Max(0, count).ToString(CultureInfo.InvariantCulture); }

        // Hits per group, in the order each group is first met.
        public static List<KeyValuePair<string, int>> GroupCounts(IEnumerable<string> groups)
        {
            var counts = new List<KeyValuePair<string, int>>();
            if (groups == null) return counts;
            foreach (string group in groups)
            {
                int at = counts.FindIndex(c => c.Key == group);
                if (at < 0) counts.Add(new KeyValuePair<string, int>(group, 1));
                else counts[at] = new KeyValuePair<string, int>(group, counts[at].Value + 1);
            }
            return counts;
        }

        // Width left for the texts between the side padding, the lead and the slot, with a gap
        // after a lead and before a slot.
        public static float FixedTextWidth(float width, float lead, float slot, float side)
        {
            return width - 2f * side - Part(lead) - Part(slot);
        }

        public static float FixedTextLeft(float lead, float side) { return side + Part(lead); }

        public static float FixedSlotLeft(float width, float slot, float side) { return width - side - slot; }

        // The row grows to its texts or its slot, whichever is taller, never below its line.
        public static float FixedHeight(bool hairline, bool twoLine, float label, float sub, float slot)
        {
            return Math.Max(RowHeight(hairline, twoLine), Math.Max(label + sub, slot) + Pad);
        }

        // Texts that do not fit give way from the sub line first.
        public static (float, float) FixedTextHeights(float height, float label, float sub)
        {
            float room = Math.Max(0f, height - Pad);
            float first = Math.Min(Math.Max(0f, label), room);
            return (first, Math.Min(Math.Max(0f, sub), room - first));
        }

        public static float CenteredTop(float height, float size) { return Math.Max(0f, (height - size) * 0.5f); }

        static float Part(float size) { return size > 0f ? size + Gap : 0f; }
    }
}
