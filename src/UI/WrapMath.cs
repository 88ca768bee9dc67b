/*
 * Lays out items of given widths into left-aligned rows, starting a new row when the next item
 * would pass the row width. Place and Lines share the same wrapping test, so Lines counts the rows
 * Place would use.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.UI
{
    public static class WrapMath
    {
        // Sets positions and returns block height. Null buffers allow pure measurement.
        public static float Place(IList<float> widths, float rowWidth,
            float lineHeight, float gapX, float gapY, IList<float> x, IList<float> y)
        {
            int count = widths == null ? 0 : widths.Count;
            if (count == 0) return 0f;
            float width = 0f;
            int row = 0;
            for (int i = 0; i < count; i++)
            {
                float w = Math.Max(0f, widths[i]);
                // A new row starts only when the current one already holds something, so an item
                // wider than the row sits alone on its own row. The 0.01 absorbs float rounding.
                // With widths 50 and 50, a row of 100 and a gap of 4, the second item would end at
                // 104, so it wraps.
                if (width > 0f && width + w > rowWidth + 0.01f)
                {
                    width = 0f;
                    row++;
                }
                if (x != null) x[i] = width;
                if (y != null) y[i] = row * (lineHeight + gapY);
                // The gap is added after every item, so it counts only when another item follows
                // on the same row.
                width += w + gapX;
            }
            // Height counts rows of lineHeight plus the gaps between them: three rows of 20 with a
            // gap of 5 give 70.
            return (row + 1) * lineHeight + row * gapY;
        }

        // Use scrollport width when content overflows, else own block width.
        public static float RowWidth(float own, float visible)
        {
            // A non-positive visible width means there is no scrollport, so the block's own width
            // is used.
            if (visible > 0f && visible < own) return visible;
            return own;
        }

        public static int Lines(IList<float> widths, float rowWidth, float gapX)
        {
            int count = widths == null ? 0 : widths.Count;
            if (count == 0) return 0;
            float width = 0f;
            int lines = 1;
            for (int i = 0; i < count; i++)
            {
                float w = Math.Max(0f, widths[i]);
                if (width > 0f && width + w > rowWidth + 0.01f)
                {
                    width = 0f;
                    lines++;
                }
                width += w + gapX;
            }
            return lines;
        }
    }
}
