/*
 * Parses a bounded JSON array of row objects into typed rows through a caller-supplied reader. It
 * keeps the raw objects of accepted rows and writes them back out with keys sorted, so equal
 * accepted content packs to equal text. TryRead refuses a whole table for any of these: a parse
 * failure, a top level that is not an array, too many rows, every row failing, or packed text over
 * the size bound. A single bad row is only counted, and the first reason is kept. BulkTableBook
 * holds a local and a server copy of one table, falling back to earlier valid copies when a new
 * one does not read.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace CyriBex.Core
{
    /// <summary>Reads, checks and writes the rows of a bounded text table.</summary>
    public static class BulkTableRules
    {
        /// <summary>Reads a table: a bad row is skipped, but a table with rows and none valid,
        /// or one too large to sync, is refused whole.</summary>
        public static bool TryRead<TRow>(string text, BulkTableBounds bounds, BulkRowReader<TRow> reader,
            out BulkTableData<TRow> table, out string error)
        {
            // Set first, so every false return below leaves the caller with no table.
            table = null;
            if (bounds == null) throw new ArgumentNullException("bounds");
            if (reader == null) throw new ArgumentNullException("reader");

            object parsed;
            // A parse failure returns at once with the parser's own error.
            if (!BoundedJson.TryParse(text, bounds.MaxFileBytes, bounds.MaxDepth, true, out parsed, out error)) return false;

            // The top level must be an array; an object or a scalar refuses the whole table.
            var list = parsed as List<object>;
            if (list == null)
            {
                error = "not a list of rows";
                return false;
            }
            // The row count is checked before any row is read, so an oversized table costs no
            // reader calls.
            if (list.Count > bounds.MaxRows)
            {
                error = "more than " + bounds.MaxRows + " rows";
                return false;
            }

            var rows = new List<TRow>(list.Count);
            // Holds the raw field objects of accepted rows, in the same order as rows; only these
            // are packed, so skipped rows never reach the synced text.
            var kept = new List<object>(list.Count);
            var skipped = 0;
            string firstSkip = null;

            for (var i = 0; i < list.Count; i++)
            {
                string problem;
                var fields = list[i] as Dictionary<string, object>;
                // Finite walks nested lists and objects too, so a NaN or infinity anywhere in a
                // row skips it before the reader sees it.
                if (fields == null) problem = "not an object";
                else if (!Finite(fields)) problem = "a number is out of range";
                else
                {
                    TRow row;
                    bool ok;
                    // A throwing reader skips only its own row, with the exception's message as
                    // the reason, instead of aborting the table.
                    try
                    {
                        ok = reader(fields, out row, out problem);
                    }
                    catch (Exception e)
                    {
                        ok = false;
                        row = default(TRow);
                        problem = e.Message;
                    }

                    if (ok)
                    {
                        rows.Add(row);
                        kept.Add(fields);
                        continue;
                    }
                    // A reader that returns false without a reason still gets one, so firstSkip
                    // always has text.
                    if (string.IsNullOrEmpty(problem)) problem = "not valid";
                }

                skipped++;
                // Only the first failure is kept, numbered from one: a bad third element gives
                // "row 3: not an object".
                if (firstSkip == null) firstSkip = "row " + (i + 1) + ": " + problem;
            }

            // An empty array is an empty table and passes; four rows that all fail are refused as
            // "no valid row (row 1: ...)".
            if (list.Count > 0 && rows.Count == 0)
            {
                error = "no valid row (" + firstSkip + ")";
                return false;
            }

            // The bound applies to the re-packed accepted rows, not the file text, so whitespace
            // and skipped rows do not count against MaxPackedBytes.
            var packed = Write(kept);
            if (!ServerBlobRules.WithinBound(packed, bounds.MaxPackedBytes))
            {
                error = "too large to sync (over " + bounds.MaxPackedBytes + " bytes)";
                return false;
            }

            table = new BulkTableData<TRow>(rows, packed, skipped, firstSkip);
            error = null;
            return true;
        }

        /// <summary>The line saying how many rows were skipped; null where none were.</summary>
        public static string SkipLine<TRow>(string label, BulkTableData<TRow> table)
        {
            // Null means there is nothing to report, either because there is no table or because
            // no row was skipped.
            if (table == null || table.Skipped == 0) return null;
            // The total is accepted plus skipped rows: 7 kept and 2 skipped reads "label: 2 of 9
            // rows skipped (row 4: ...)".
            return label + ": " + table.Skipped + " of " + (table.Rows.Count + table.Skipped) +
                " rows skipped (" + table.FirstSkip + ")";
        }

        /// <summary>Writes a value as JSON, the keys of an object in ordinal order.</summary>
        public static string Write(object value)
        {
            var builder = new StringBuilder();
            Write(builder, value);
            return builder.ToString();
        }

        /// <summary>
        /// Handles only null, string, bool, double, List&lt;object&gt; and Dictionary&lt;string,
        /// object&gt;; any other type throws ArgumentException.
        /// </summary>
        static void Write(StringBuilder builder, object value)
        {
            if (value == null)
            {
                builder.Append("null");
                return;
            }

            var text = value as string;
            if (text != null)
            {
                builder.Append(BoundedJson.Quote(text));
                return;
            }
            if (value is bool)
            {
                builder.Append((bool)value ? "true" : "false");
                return;
            }
            if (value is double)
            {
                builder.Append(Number((double)value));
                return;
            }

            var list = value as List<object>;
            if (list != null)
            {
                builder.Append('[');
                for (var i = 0; i < list.Count; i++)
                {
                    if (i > 0) builder.Append(',');
                    Write(builder, list[i]);
                }
                builder.Append(']');
                return;
            }

            var fields = value as Dictionary<string, object>;
            if (fields != null)
            {
                var keys = new List<string>(fields.Keys);
                // Ordinal sorting makes the output independent of insertion order and culture.
                keys.Sort(StringComparer.Ordinal);
                builder.Append('{');
                for (var i = 0; i < keys.Count; i++)
                {
                    if (i > 0) builder.Append(',');
                    builder.Append(BoundedJson.Quote(keys[i])).Append(':');
                    Write(builder, fields[keys[i]]);
                }
                builder.Append('}');
                return;
            }

            throw new ArgumentException("Not a bulk table value: " + value.GetType().Name);
        }

        static string Number(double number)
        {
            // Invariant culture keeps a dot as the decimal mark. The "R" text is parsed back, and
            // if it does not reproduce the same double, G17 is used instead.
            var text = number.ToString("R", CultureInfo.InvariantCulture);
            double back;
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out back) || back != number)
                text = number.ToString("G17", CultureInfo.InvariantCulture);
            return text;
        }

        /// <summary>
        /// Strings, bools and null count as finite; only doubles are tested, and lists and objects
        /// are searched recursively.
        /// </summary>
        static bool Finite(object value)
        {
            if (value is double)
            {
                var number = (double)value;
                return !double.IsNaN(number) && !double.IsInfinity(number);
            }

            var list = value as List<object>;
            if (list != null)
            {
                foreach (var item in list)
                    if (!Finite(item)) return false;
                return true;
            }

            var fields = value as Dictionary<string, object>;
            if (fields != null)
            {
                foreach (var pair in fields)
                    if (!Finite(pair.Value)) return false;
                return true;
            }

            return true;
        }

        /// <summary>A whole number within the bounds, inclusive.</summary>
        public static bool TryWhole(Dictionary<string, object> fields, string name, int min, int max, out int value)
        {
            value = 0;
            object raw;
            // Only a double counts: a missing key, the string "5" or a bool all fail with value 0.
            if (fields == null || !fields.TryGetValue(name, out raw) || !(raw is double)) return false;

            var number = (double)raw;
            // Both ends are inclusive and fractions are refused: with min 1 and max 5, 3.0 gives
            // 3, while 3.5 and 6 fail. The range check keeps the int cast in range.
            if (number < min || number > max || number != Math.Floor(number)) return false;

            value = (int)number;
            return true;
        }

        /// <summary>A text that is neither empty nor longer than <paramref name="maxLength"/>.</summary>
        public static bool TryText(Dictionary<string, object> fields, string name, int maxLength, out string value)
        {
            value = null;
            object raw;
            if (fields == null || !fields.TryGetValue(name, out raw)) return false;

            var text = raw as string;
            if (text == null) return false;
            // Length counts UTF-16 code units, not bytes.
            if (text.Length == 0 || text.Length > maxLength) return false;

            value = text;
            return true;
        }
    }

    /// <summary>The local and the server's table of one file, and which is in force.</summary>
    public sealed class BulkTableBook<TRow>
    {
        readonly string label;
        readonly BulkTableBounds bounds;
        readonly BulkRowReader<TRow> reader;

        /// <summary>
        /// Null means no server table is held; Active then falls back to local.
        /// </summary>
        BulkTableData<TRow> server;
        /// <summary>
        /// Whether local holds a table that once read; it decides whether the saved copy is used to
        /// rebuild it.
        /// </summary>
        bool hasValid;
        BulkTableData<TRow> local = BulkTableData<TRow>.Empty;

        public BulkTableBook(string label, BulkTableBounds bounds, BulkRowReader<TRow> reader)
        {
            this.label = label ?? throw new ArgumentNullException("label");
            this.bounds = bounds ?? throw new ArgumentNullException("bounds");
            this.reader = reader ?? throw new ArgumentNullException("reader");
        }

        public BulkTableData<TRow> Local => local;

        public bool FromServer => server != null;

        /// <summary>
        /// Any server table hides the local one, including the empty one a failed first Receive
        /// leaves, until ServerGone.
        /// </summary>
        public BulkTableData<TRow> Active => server ?? local;

        /// <summary>Takes the file's table where it reads; else keeps the last valid one, or
        /// rebuilds it from the saved copy. Returns what is worth saying, or null.</summary>
        public string LoadLocal(BulkFileText file, Func<string> lastGood, out bool fresh)
        {
            fresh = false;
            // When the file already reports a problem, TryRead is not attempted and that problem
            // is the one reported.
            var problem = file.Problem;

            BulkTableData<TRow> read;
            // A read that succeeds replaces local, even with an empty table, and marks it fresh.
            if (file.Text != null && !file.Missing && file.Problem == null &&
                BulkTableRules.TryRead(file.Text, bounds, reader, out read, out problem))
            {
                local = read;
                hasValid = true;
                fresh = true;
                return BulkTableRules.SkipLine(label, read);
            }

            var saved = Saved(lastGood);
            // A missing file with no saved copy clears the table and says nothing.
            if (file.Missing && saved == null)
            {
                local = BulkTableData<TRow>.Empty;
                hasValid = false;
                return null;
            }

            BulkTableData<TRow> restored;
            string ignored;
            // The saved copy is used only when no valid table is held; a table already held in
            // memory wins, and the saved copy's read errors are dropped.
            if (!hasValid && saved != null && BulkTableRules.TryRead(saved, bounds, reader, out restored, out ignored))
            {
                local = restored;
                hasValid = true;
            }

            var keeping = hasValid
                ? "keeping the last valid table (" + local.Rows.Count + " rows)"
                : "no earlier valid table, using none";
            if (file.Missing)
                return label + " is missing; " + keeping + (hasValid ? "; remove its .last-good copy as well to clear it" : "");
            return label + " is not usable (" + (problem ?? "unreadable") + "); " + keeping;
        }

        /// <summary>Takes the server's table; one that does not read keeps the server's last
        /// valid one, or none.</summary>
        public string Receive(string packed)
        {
            BulkTableData<TRow> read;
            string problem;
            if (BulkTableRules.TryRead(packed, bounds, reader, out read, out problem))
            {
                server = read;
                return BulkTableRules.SkipLine(label + " from the server", read);
            }

            // Only a previous server table that has rows counts as kept.
            var keeping = server != null && server.Rows.Count > 0;
            // After a failed first receive the server copy becomes empty, so FromServer turns true
            // and Active no longer shows the local table.
            if (server == null) server = BulkTableData<TRow>.Empty;
            return label + " from the server is not usable (" + problem + "); " +
                (keeping ? "keeping the last valid table (" + server.Rows.Count + " rows)" : "using none");
        }

        public void ServerGone()
        {
            // Clearing the server copy makes Active fall back to the local table.
            server = null;
        }

        static string Saved(Func<string> lastGood)
        {
            // A missing delegate, or one that throws, is treated the same as having no saved copy.
            if (lastGood == null) return null;
            try
            {
                return lastGood();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
