using System;
using System.Globalization;

namespace CyriBex.UI
{
    /// Rich text of a stat shown as a label column and a value column.
    public static class StatMath
    {
        public enum Tone { Plain, Up, Down }

        // The label stands alone in its column, so a trailing colon goes.
        public static string ColumnLabel(string label)
        {
            return Escape((label ?? "").TrimEnd().TrimEnd(':', '：').TrimEnd());
        }

        // The value, then the baseline in brackets and its own colour.
        public static string ColumnValue(string value, string baseline, string baselineColor)
        {
            return Escape(value) + (string.IsNullOrEmpty(baseline) ? ""
                : " <color=" + baselineColor + ">(" + Escape(baseline) + ")</color>");
        }

        // The value, then the difference in the tone colour at the given size.
        public static string DifferenceValue(string value, string difference, string color, float size)
        {
            return Escape(value) + (string.IsNullOrEmpty(difference) ? ""
                : " <size=" + size.ToString("0.##", CultureInfo.InvariantCulture) + "><color=" + color + ">"
                    + Escape(difference) + "</color></size>");
        }

        // Angle brackets become single guillemets, so shown text cannot open rich-text tags.
        static string Escape(string text)
        {
            return (text ?? "").Replace("<", "‹").Replace(">", "›");
        }
    }
}
