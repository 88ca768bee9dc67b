/*
 * Layout maths for status effect displays: grid cell positions, row widths and offsets, and an
 * ordering that puts the shortest remaining timers first. Order writes both the sorted record list
 * and each record's rank, which RowY turns into a vertical offset.
 */
using System;

// Status effect grid and row layout maths.
namespace CyriBex.Core
{
    public static class EffectMath
    {
        public const float IconSize = 40f;
        public const float PitchX = 48f, PitchY = 64f;

        public const float TimerHeight = 18f ,TimerGap = 2f, TimerSize = 14f;
        public const float RowPitch = 38f;
        public const float RowIcon = 32f, RowGap = 8f, TimeWidth = 44f, NameSize = 14f, TimeSize = 13f;

        public const float RowGlyph = 24f;

        public const float CellRadius = 6f;
        public const float TimeLeft = RowIcon + RowGap;

        // Detail text sits below the name, slightly smaller.
        public const float DetailSize = NameSize - 2f;
        public const float DetailGap = 2f;

        public static float NameLeft(float time)
        {
            // A 44-wide time column gives 40 + 44 + 8 = 92.
            return TimeLeft + Math.Max(0f, time) + RowGap;
        }

        public static float RowWidth(float name, float time)
        {
            return PitchX + Math.Max(0f, name) + Math.Max(0f, time);
        }

        public static float DetailExtra(float textHeight)
        {
            // A detail text 13.2 high adds 2 + 14 = 16, and zero or less adds nothing.
            return textHeight <= 0f ? 0f : DetailGap + (float)Math.Ceiling(textHeight);
        }

        public static float DetailWidth(float plateWidth)
        {
            // Plate width less 16, the row icon and the gap, never below 0: 200 gives 144.
            var width = (plateWidth < 0f ? 0f : plateWidth) - 16f - RowIcon - RowGap;
            return width < 0f ? 0f : width;
        }

        // Shortest remaining first. Non-timed records sort after all timed records.
        public static int[] Order(float[] timeLeft)
        {
            var count = timeLeft == null ? 0 : timeLeft.Length;
            var result = new int[count];
            Order(timeLeft, count, new int[count], result);
            return result;
        }

        public static void Order(System.Collections.Generic.IList<float> timeLeft, int count,
            int[] index, int[] rank)
        {
            // index receives record numbers in display order and rank the reverse mapping, and
            // records past the end of timeLeft count as untimed. For example, {5, 0, 2} gives
            // index {2, 0, 1} and rank {1, 2, 0}.
            var known = timeLeft == null ? 0 : timeLeft.Count;
            for (var i = 0; i < count; i++)
            {
                var j = i;
                while (j > 0 && Before(timeLeft, known, i, index[j - 1])) { index[j] = index[j - 1]; j--; }
                index[j] = i;
            }
            for (var rowIndex = 0; rowIndex < count; rowIndex++) rank[index[rowIndex]] = rowIndex;
        }

        private static bool Before(System.Collections.Generic.IList<float> timeLeft, int known, int a, int b)
        {
            var left = a < known ? timeLeft[a] : 0f; var right = b < known ? timeLeft[b] : 0f;
            var leftTimed = left > 0f; var rightTimed = right > 0f;
            // Positive times come first, shorter ones earlier; ties and untimed pairs keep their
            // input order.
            if (leftTimed != rightTimed) return leftTimed;
            if (leftTimed && left != right) return left < right;
            return a < b;
        }

        public static float RowY(int rank)
        {
            return -rank * RowPitch;
        }

        public static float RowY(int rank, float detailsAbove)
        {
            return RowY(rank) - (detailsAbove > 0f ? detailsAbove : 0f);
        }

        public static void Position(int index, int perRow, float pitchX, float pitchY,
            out float x, out float y)
        {
            // Columns grow leftward from a 4-unit inset: with 4 per row and the default pitches,
            // index 5 lands at (-52, -64), and perRow below 1 acts as 1.
            var columns = perRow < 1 ? 1 : perRow;
            var row = index / columns;
            var col = index - row * columns;
            x = -(4f + col * pitchX);
            y = -row * pitchY;
        }

    }
}
