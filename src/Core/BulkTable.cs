using System;
using System.Collections.Generic;
namespace CyriBex.Core
{
    /// <summary>
    /// Size, row and depth limits for a bulk table file and its packed form.
    /// </summary>
    public sealed class BulkTableBounds
    {
        /// <summary>
        /// File limit is 262144 bytes; packed limit is 65536 bytes.
        /// </summary>
        public const int DefaultFileBytes = 256 * 1024;
        public const int DefaultRows = 512;
        public const int DefaultPackedBytes = 64 * 1024;
        public const int DefaultDepth = 6;
        public static readonly BulkTableBounds Default = new BulkTableBounds(DefaultFileBytes, DefaultRows, DefaultPackedBytes, DefaultDepth);

        public BulkTableBounds(int maxFileBytes = DefaultFileBytes, int maxRows = DefaultRows,
            int maxPackedBytes = DefaultPackedBytes, int maxDepth = DefaultDepth)
        {
            if (maxFileBytes <= 0) throw new ArgumentOutOfRangeException("maxFileBytes");
            if (maxRows <= 0) throw new ArgumentOutOfRangeException("maxRows");
            // The packed limit must also pass ServerBlobRules, not just be positive.
            if (!ServerBlobRules.ValidBound(maxPackedBytes)) throw new ArgumentOutOfRangeException("maxPackedBytes");
            // Depths below 2 are rejected.
            if (maxDepth < 2) throw new ArgumentOutOfRangeException("maxDepth");
            MaxFileBytes = maxFileBytes; MaxRows = maxRows; MaxPackedBytes = maxPackedBytes; MaxDepth = maxDepth;
        }
        public int MaxFileBytes { get; }
        public int MaxRows { get; }
        public int MaxPackedBytes { get; }
        public int MaxDepth { get; }
    }

    public sealed class BulkTableData<TRow>
    {
        /// <summary>
        /// Shared empty result: no rows, packed as "[]", nothing skipped and FirstSkip null.
        /// </summary>
        public static readonly BulkTableData<TRow> Empty = new BulkTableData<TRow>(new TRow[0], "[]", 0, null);
        internal BulkTableData(IReadOnlyList<TRow> rows, string packed, int skipped, string firstSkip)
        {
            Rows = rows; Packed = packed; Skipped = skipped; FirstSkip = firstSkip;
        }
        public IReadOnlyList<TRow> Rows { get; }
        public string Packed { get; }
        public int Skipped { get; }
        public string FirstSkip { get; }
    }

    public struct BulkFileText
    {
        public string Text; public bool Missing; public string Problem;
        /// <summary>
        /// Null text becomes "", so a read file never has null Text.
        /// </summary>
        public static BulkFileText Of(string text) { return new BulkFileText { Text = text ?? "" }; }
        /// <summary>
        /// Text and Problem stay null; only Missing is set.
        /// </summary>
        public static BulkFileText Absent() { return new BulkFileText { Missing = true }; }
        /// <summary>
        /// Problem is never null, and Missing stays false.
        /// </summary>
        public static BulkFileText Unreadable(string problem) { return new BulkFileText { Problem = problem ?? "unreadable" }; }
    }
}
