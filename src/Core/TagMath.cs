using System;

namespace CyriBex.Core
{
    /// <summary>Layout math for tag and named-slot pills.</summary>
    public static class TagMath
    {
        public const float Gap = 10f;
        public const float Border = 1f;
        public const float PadX = 6f;
        public const float IconSize = 15f;
        public const float IconGap = 5f;
        public const float Drop = 35f;
        public const float Tuck = 8f;
        public const float PinY = 5f;
        public const float PinSize = 6f;

        // Named-slot pills.
        public const float ChipHeight = 26f;
        public const float ChipGap = 6f;
        public const float ChipDrop = 10f;
        public const float ChipPadX = 9f;
        public const float ChipIcon = 13f;
        public const float ChipIconGap = 5f;

        /// <summary>Width of a named pill, icon and gap included.</summary>
        public static float ChipWidth(float textWidth)
        {
            // Text 40 gives 18 + 13 + 5 + 40 = 76.
            return ChipPadX * 2f + ChipIcon + ChipIconGap + textWidth;
        }

        /// <summary>Left edge of each pill when they are laid out end to end from zero.</summary>
        public static float[] ChipLefts(float[] widths)
        {
            // A null array yields an empty result.
            var lefts = new float[widths == null ? 0 : widths.Length];
            float x = 0f;
            for (int i = 0; i < lefts.Length; i++) { lefts[i] = x; x += widths[i] + ChipGap; }
            return lefts;
        }

        /// <summary>Total width of a row of pills.</summary>
        public static float ChipRowWidth(float[] widths)
        {
            if (widths == null || widths.Length == 0) return 0f;
            // Gaps fall only between pills: three pills of 50 give 150 + 12 = 162.
            float total = ChipGap * (widths.Length - 1);
            foreach (float w in widths) total += w;
            return total;
        }

        /// <summary>Left edges and tops of pills that wrap to fresh rows rather than spilling
        /// past the limit. Returns the block's size.</summary>
        public static ChipSize ChipRows(float[] widths, float limit, out float[] lefts, out float[] tops, bool centered = false)
        {
            int n = widths == null ? 0 : widths.Length;
            lefts = new float[n];
            tops = new float[n];
            var size = new ChipSize();
            float x = 0f, top = 0f;
            for (int i = 0; i < n; i++)
            {
                // Wraps only when the row already holds a pill, so a pill wider than the limit
                // sits alone on its row and exceeds the limit.
                if (x > 0f && x + widths[i] > limit) { x = 0f; top += ChipHeight + ChipGap; }
                lefts[i] = x; tops[i] = top;
                // Width is the widest row's right edge, without a trailing gap.
                size.Width = Math.Max(size.Width, x + widths[i]);
                size.Height = top + ChipHeight;
                x += widths[i] + ChipGap;
            }
            if (centered)
            {
                int first = 0;
                while (first < n)
                {
                    int last = first;
                    while (last + 1 < n && tops[last + 1] == tops[first]) last++;
                    // Each row shifts by half its slack against the widest row. With a width of
                    // 200 and a row ending at 160, the shift is 20.
                    float shift = (size.Width - lefts[last] - widths[last]) * 0.5f;
                    for (int i = first; i <= last; i++) lefts[i] += shift;
                    first = last + 1;
                }
            }
            return size;
        }

        public struct ChipSize
        {
            public float Width;
            public float Height;
        }

        /// <summary>
        /// Text 40 gives 2 + 12 + 15 + 5 + 40 = 74.
        /// </summary>
        public static float Width(float textWidth) { return Border * 2f + PadX * 2f + IconSize + IconGap + textWidth; }

        /// <summary>Left edge of each group when they are laid out end to end from zero,
        /// centred horizontally as a block.</summary>
        public static float[] Lefts(float[] widths)
        {
            // widths must not be null.
            var lefts = new float[widths.Length];
            if (widths.Length == 0) return lefts;
            float total = Gap * (widths.Length - 1);
            foreach (float w in widths) total += w;
            // Centred on zero: widths 40 and 60 give a total of 110 and lefts of -55 and -5.
            float x = -total * 0.5f;
            for (int i = 0; i < widths.Length; i++) { lefts[i] = x; x += widths[i] + Gap; }
            return lefts;
        }
    }
}
