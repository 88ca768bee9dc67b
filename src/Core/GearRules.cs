using System;

namespace CyriBex.Core
{
    /// <summary>
    /// Geometry of the gear panel. A row is the icon well (12 to 44), the name from 52, then the
    /// 84-wide wear bar 8 after the name box and 12 of margin: 330 wide with the 174 name box.
    /// </summary>
    public static class GearRules
    {
        public const float Row = 34f;
        public const float Pad = 6f;
        public const float NameLeft = 52f;
        public const float NameBox = 174f;
        public const float MaxNameBox = 260f;
        public const float Font = 20f;
        public const float MinFont = 16f;
        public const float TwoLineRow = 44f;
        public const float Left = 30f;
        public const float Bottom = 24f;
        public const float Gap = 8f;

        public struct NameFit
        {
            public float Panel, Row, Font, NameBox;
            public int Lines;
        }

        public static float Height(int rows) => Height(rows, Row);

        public static float Height(int rows, float row) => Pad * 2f + Math.Max(0, rows) * row;

        public static float RowTop(int index, float row) => Pad + index * row;

        public static bool Visible(bool on, int count) => on && count > 0;

        public static float BarLeftFor(float nameBox) => NameLeft + nameBox + 8f;

        /// <summary>
        /// The name box grows to the widest name, measured at 20pt on one line, up to 260. A wider
        /// name shrinks its font down to 16, then wraps onto two lines and is cut off past them.
        /// </summary>
        public static NameFit Fit(float widest)
        {
            var fit = new NameFit { Row = Row, Font = Font, Lines = 1 };
            fit.NameBox = Math.Min(MaxNameBox, Math.Max(NameBox, (float)Math.Ceiling(widest)));
            if (widest > fit.NameBox)
            {
                float font = (float)Math.Floor(Font * fit.NameBox / widest);
                if (font >= MinFont) fit.Font = font;
                else { fit.Font = MinFont; fit.Lines = 2; fit.Row = TwoLineRow; }
            }
            fit.Panel = BarLeftFor(fit.NameBox) + 84f + 12f;
            return fit;
        }

        /// <summary>
        /// The panel's bottom: 24, or 8 above the vitals' slot line when the panel, standing at 30
        /// and as wide as given, would reach the vitals' left edge.
        /// </summary>
        public static float BottomFor(float? left, float? baseline, float width)
        {
            if (!left.HasValue || !baseline.HasValue || Left + width + Gap <= left.Value) return Bottom;
            return Math.Max(Bottom, baseline.Value + Gap);
        }
    }
}
