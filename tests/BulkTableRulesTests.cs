/*
 * Checks BulkTableRules from end to end. JSON text is read into a table of rows through a caller's
 * row reader, and bad rows are skipped and counted. A whole table is refused for a wrong shape,
 * too many rows, too much size or too much nesting, and the kept rows are packed back as JSON. A
 * second test pins the JSON writer, the whole-number and text field readers and the bound checks.
 * A third drives BulkTableBook through local loads and server updates to show which table stays
 * active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class BulkTableRulesTests
    {
        /// <summary>
        /// Row reader shared by the cases. It throws when a row has a "boom" key and reports "bad
        /// name" when name is missing, empty or longer than 8 characters. It returns false with no
        /// problem text when n is not a whole number from 1 to 5, so {"name":"b","n":2} yields
        /// "b2".
        /// </summary>
        static bool Read(Dictionary<string, object> f, out string row, out string problem)
        {
            row = null;
            problem = null;
            if (f.ContainsKey("boom")) throw new InvalidOperationException("reader broke");
            if (!BulkTableRules.TryText(f, "name", 8, out string name)) { problem = "bad name"; return false; }
            if (!BulkTableRules.TryWhole(f, "n", 1, 5, out int n)) return false;
            row = name + n;
            return true;
        }

        /// <summary>
        /// The 5 is the row limit, as the six-row case's message shows.
        /// </summary>
        static readonly BulkTableBounds Bounds = new BulkTableBounds(400, 5, 64, 3);

        [Fact]
        public void TableSkipsBadRowsButRefusesOneWithNoValidRowOrTooBigToSync()
        {
            // Of five rows only the first survives: row 2's name has 11 characters, row 3 makes
            // the reader throw, row 4 has n = 2.5 and row 5 is a bare number, so Skipped is 4.
            Assert.True(BulkTableRules.TryRead<string>("[{\"n\":2,\"name\":\"b\"},{\"name\":\"toolongname\",\"n\":1},{\"boom\":1},{\"name\":\"a\",\"n\":2.5},5]",
                Bounds, Read, out var table, out string error), error);
            Assert.Equal(new[] { "b2" }, table.Rows);
            Assert.Equal(4, table.Skipped);
            // Packed holds only the kept rows, with their keys in sorted order.
            Assert.Equal("{\"n\":2,\"name\":\"b\"}".Insert(0, "[") + "]", table.Packed);
            // The skip line names the first skipped row and the problem its reader gave.
            Assert.Equal("t: 4 of 5 rows skipped (row 2: bad name)", BulkTableRules.SkipLine("t", table));
            // A number too large for a double skips row 1 with its own message, while row 2's
            // single nested object is within the depth limit, so that row still counts.
            Assert.True(BulkTableRules.TryRead<string>("[{\"name\":\"a\",\"n\":1,\"x\":[1e999]},{\"name\":\"a\",\"n\":1,\"y\":{\"z\":2}}]", Bounds, Read, out table, out _));
            Assert.Equal("row 1: a number is out of range", table.FirstSkip);
            // A reader may accept a row while handing back a null row, and the read still
            // succeeds.
            Assert.True(BulkTableRules.TryRead<string>("[{\"name\":\"a\",\"n\":1}]", Bounds, (Dictionary<string, object> f, out string r, out string p) => { r = null; p = null; return true; }, out table, out _));

            // With every row bad the read fails and the table is null. The error quotes the first
            // skip, here the reader's exception message, and the empty name in row 2 fails the
            // reader too.
            Assert.False(BulkTableRules.TryRead<string>("[{\"boom\":1},{\"name\":\"\",\"n\":1}]", Bounds, Read, out table, out error));
            Assert.Equal("no valid row (row 1: reader broke)", error);
            Assert.Null(table);
            // A row that the reader refuses without giving a problem text is reported as "not
            // valid".
            Assert.False(BulkTableRules.TryRead<string>("[{\"name\":\"a\"}]", Bounds, Read, out _, out error));
            Assert.Equal("no valid row (row 1: not valid)", error);
            // The row count wins over row reading, so six plain numbers give "more than 5 rows"
            // rather than six skips.
            Assert.False(BulkTableRules.TryRead<string>("[1,2,3,4,5,6]", Bounds, Read, out _, out error));
            Assert.Equal("more than 5 rows", error);
            Assert.False(BulkTableRules.TryRead<string>("{\"a\":1}", Bounds, Read, out _, out error));
            Assert.Equal("not a list of rows", error);
            // A repeated key makes the only row unreadable, and list, row and three nested arrays
            // go past the allowed depth, unlike the list, row and one object accepted earlier.
            Assert.False(BulkTableRules.TryRead<string>("[{\"name\":\"a\",\"n\":1,\"name\":\"b\"}]", Bounds, Read, out _, out _));
            Assert.False(BulkTableRules.TryRead<string>("[{\"name\":\"a\",\"n\":1,\"d\":[[[1]]]}]", Bounds, Read, out _, out _));
            // Each row packs to 25 bytes, so four rows with commas and brackets come to 105 bytes,
            // which the test expects to be too large to sync even though every row is valid.
            string many = "[" + string.Join(",", new[] { 1, 2, 3, 4 }.Select(i => "{\"name\":\"abcdefgh\",\"n\":" + i + "}")) + "]";
            Assert.False(BulkTableRules.TryRead<string>(many, Bounds, Read, out _, out error));
            Assert.StartsWith("too large to sync", error);
            // An empty list is a valid table with no rows, and SkipLine gives null when nothing
            // was skipped.
            Assert.True(BulkTableRules.TryRead<string>("[]", Bounds, Read, out table, out _));
            Assert.Empty(table.Rows);
            Assert.Null(BulkTableRules.SkipLine("t", table));
        }

        [Fact]
        public void WrittenJsonSortsKeysKeepsDoublesExactAndRefusesOtherTypes()
        {
            var value = new Dictionary<string, object>
            {
                ["b"] = new List<object> { 0.1, true, null, "q\"\n" },
                ["a"] = 1e21,
                ["B"] = -0.0,
            };
            // Keys are sorted in ordinal order, so "B" comes before "a". The -0.0 keeps its sign,
            // 1e21 is written as 1E+21, 0.1 keeps its shortest exact form, and the quote and
            // newline are escaped.
            Assert.Equal("{\"B\":-0,\"a\":1E+21,\"b\":[0.1,true,null,\"q\\\"\\n\"]}", BulkTableRules.Write(value));
            // The list holds a boxed int rather than a double, and writing it throws.
            Assert.Throws<ArgumentException>(() => BulkTableRules.Write(new List<object> { 1 }));
            var f = new Dictionary<string, object> { ["n"] = 3.0, ["m"] = 2.5, ["s"] = "x", ["big"] = 1e12 };
            // TryWhole takes 3.0 within the inclusive range 3 to 3. It refuses 2.5, a string, and
            // 1e12, which lies beyond int even with int.MaxValue as the top.
            Assert.True(BulkTableRules.TryWhole(f, "n", 3, 3, out int n));
            Assert.Equal(3, n);
            Assert.False(BulkTableRules.TryWhole(f, "m", 0, 9, out _));
            Assert.False(BulkTableRules.TryWhole(f, "s", 0, 9, out _));
            Assert.False(BulkTableRules.TryWhole(f, "big", 0, int.MaxValue, out _));
            // TryText refuses a field that holds a number.
            Assert.False(BulkTableRules.TryText(f, "n", 9, out _));
            // Bounds are checked on construction: a packed limit above ServerBlobRules.MaxBound,
            // or a depth of 1, throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => new BulkTableBounds(maxPackedBytes: ServerBlobRules.MaxBound + 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => new BulkTableBounds(maxDepth: 1));
            // The bound counts UTF-8 bytes; each é takes two, so "éé" needs 4.
            Assert.False(ServerBlobRules.WithinBound("éé", 3));
            Assert.True(ServerBlobRules.WithinBound("éé", 4));
            Assert.False(ServerBlobRules.ValidPart("a/b"));
            // With the first flag set, IsAuthority is false even when the third flag is set.
            Assert.False(ServerBlobRules.IsAuthority(true, false, true));
            Assert.True(ServerBlobRules.IsAuthority(false, false, true));
        }

        [Fact]
        public void BookKeepsTheLastValidTableAndTheServersTableWins()
        {
            // LoadLocal takes the file text and a getter for the last good copy, and returns a
            // message, or null when the file itself was used.
            var book = new BulkTableBook<string>("t.json", Bounds, Read);
            string saved = "[{\"name\":\"s\",\"n\":1}]";
            // An invalid file falls back to the saved copy's one row, and fresh is false because
            // the file was not used.
            Assert.Contains("keeping the last valid table (1 rows)", book.LoadLocal(BulkFileText.Of("nope"), () => saved, out bool fresh));
            Assert.False(fresh);
            Assert.Equal(new[] { "s1" }, book.Active.Rows);
            Assert.Null(book.LoadLocal(BulkFileText.Of("[{\"name\":\"f\",\"n\":2}]"), () => saved, out fresh));
            Assert.True(fresh);
            // An unreadable file keeps the table already active, the f2 row just loaded, rather
            // than the saved copy.
            string msg = book.LoadLocal(BulkFileText.Unreadable("locked"), () => saved, out fresh);
            Assert.Equal("t.json is not usable (locked); keeping the last valid table (1 rows)", msg);
            Assert.Equal(new[] { "f2" }, book.Active.Rows);
            // With the file absent but a saved copy still there, the message asks for the
            // .last-good copy to be removed.
            Assert.Contains("remove its .last-good copy", book.LoadLocal(BulkFileText.Absent(), () => saved, out _));
            // When the getter throws, an absent file gives no message and an empty table.
            Assert.Null(book.LoadLocal(BulkFileText.Absent(), () => throw new Exception(), out _));
            Assert.Empty(book.Active.Rows);
            Assert.Contains("no earlier valid table", book.LoadLocal(BulkFileText.Of("x"), null, out _));

            book.LoadLocal(BulkFileText.Of(saved), null, out _);
            // A received server table takes over. Garbage arriving with no earlier server table
            // gives an empty table rather than falling back to the local one.
            Assert.Contains("using none", book.Receive("garbage"));
            Assert.True(book.FromServer);
            Assert.Empty(book.Active.Rows);
            Assert.Null(book.Receive("[{\"name\":\"v\",\"n\":3}]"));
            // Later bad server text keeps the last valid server table.
            Assert.Contains("keeping the last valid table (1 rows)", book.Receive("[]x"));
            Assert.Equal(new[] { "v3" }, book.Active.Rows);
            // Once the server is gone, the local table loaded before comes back.
            book.ServerGone();
            Assert.Equal(new[] { "s1" }, book.Active.Rows);
        }
    }
}
