namespace CyriBex.UI
{
    // Row math for a virtualised list of fixed-height rows.
    public static class VirtualListRules
    {
        // Total height of all rows; a negative count counts as none.
        public static float ContentHeight(int count, float height)
        {
            return System.Math.Max(0, count) * height;
        }

        // The scroll offset kept between the top and the last full viewport.
        public static float ClampOffset(float offset, int count, float viewport, float height)
        {
            // For example, 10 rows of 30 in a 200 viewport allow offsets up to 100. Content
            // shorter than the viewport allows only 0.
            float max = System.Math.Max(0f, ContentHeight(count, height) - viewport);
            return System.Math.Max(0f, System.Math.Min(max, offset));
        }

        // Enough rows to cover the viewport plus two spare, never more than there are rows.
        public static int PoolSize(int count, float viewport, float height)
        {
            // At least one row is counted as visible. For example, a 200 viewport of 30-high rows
            // needs 7, so the pool is 9.
            int visible = System.Math.Max(1, (int)System.Math.Ceiling(System.Math.Max(0f, viewport) / height));
            return System.Math.Min(System.Math.Max(0, count), visible + 2);
        }

        // The first row drawn: one above the row at the offset, kept within the list.
        public static int First(int count, int pool, float offset, float height)
        {
            // For example, offset 95 with rows of 30 gives row 3, then 2 to draw one above.
            // Capping at count minus pool keeps the pool from running past the last row.
            int first = (int)(System.Math.Max(0f, offset) / height) - 1;
            return System.Math.Max(0, System.Math.Min(System.Math.Max(0, count - pool), first));
        }
    }
}
