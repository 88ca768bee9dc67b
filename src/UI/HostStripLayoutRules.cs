/*
 * Computes the height of a wrapping tab strip, and decides when a built strip should be refit to a
 * new width. Widths are packed left to right in the order given. A new row starts whenever the
 * next width would overflow the available width. Both Height overloads share the private Place
 * step and the row-count Height, so the same sequence gives the same result either way.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.UI
{
    /// <summary>Two-level tab-strip geometry.</summary>
    public static class HostStripLayoutRules
    {
        public static float Font => 15f;
        public static float Pad => TabStripRules.Pad;
        public static float RowHeight => TabStripRules.Height;
        public static float Gap => TabStripRules.Gap;

        /// <summary>Packed widths in the order supplied by the host.</summary>
        public static float Height(IEnumerable<float> widths, float available)
        {
            int rows = 1;
            float used = 0f;
            foreach (float width in widths)
            {
                Place(width, available, ref rows, ref used);
            }
            return Height(rows);
        }

        /// <summary>Packed widths in the order supplied by the host.</summary>
        public static float Height(List<float> widths, float available)
        {
            int rows = 1;
            float used = 0f;
            for (int i = 0; i < widths.Count; i++)
            {
                Place(widths[i], available, ref rows, ref used);
            }
            return Height(rows);
        }

        /// <summary>True when an expanded inventory settled to a new viewport width.</summary>
        public static bool Refit(float built, float last, float now)
        {
            // Refit needs three things: a build has happened (built is not negative), the width
            // moved more than one unit from the built width, and it changed less than half a unit
            // since the last reading, so a width still moving between readings waits.
            return built >= 0f && Math.Abs(now - built) > 1f && Math.Abs(now - last) < 0.5f;
        }

        private static void Place(float width, float available, ref int rows, ref float used)
        {
            float w = Math.Max(0f, width);
            // Only a row that already holds something wraps, so a width wider than the strip still
            // takes a row of its own; e.g. available 100, widths 60 and 50: 60 + Gap + 50 > 100,
            // so the 50 starts row two.
            if (used > 0f && used + Gap + w > Math.Max(1f, available))
            {
                rows++;
                used = 0f;
            }
            used += (used > 0f ? Gap : 0f) + w;
        }

        private static float Height(int rows)
        {
            // Rows stack with Gap between them plus 8 units, never less than 52; e.g. one row
            // gives max(52, RowHeight + 8).
            return Math.Max(52f, rows * RowHeight + (rows - 1) * Gap + 8f);
        }
    }
}
