/*
 * Tests the save-side rules: changelog parsing and the player notes built from it, character
 * writes that fall back from a background writer to a synchronous retry, the capture-or-fallback
 * choice for saved extra data, numeric version comparison, backup names, paths and rotation, and
 * plain-save tags with the overflow layout that splits stacks along the floor row and rejoins
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class SavesRulesTests
    {
        [Fact]
        public void ChangelogReadsVersionsSectionsAndItemsAndShowsFivePerModNewestFirst()
        {
            // The text opens with a byte order mark and a section before any version, mixes
            // bracketed, v-prefixed and non-numeric version headings, and ends with a version that
            // has no items.
            string md = "\uFEFF### Early\n- dropped\n## [0.9.0] - old\n- old note\n## v1.10.0\n### Core\n- a\nmore of a\n![shot](img/a.png)\n"
                + "### core\n- b\n- c\n- d\n- e\n- f\n### Empty\n## 1.2.0\n* z\n## notes\n- x\n## 1.9.0\n";
            var all = ChangelogRules.Parse(md);
            // The leading section is dropped, the brackets, trailing text and v prefix are
            // stripped, and the empty 1.9.0 never appears.
            Assert.Equal(new[] { "0.9.0", "1.10.0", "1.2.0", "notes" }, all.Select(v => v.Version));
            Assert.Equal("", all[0].Sections[0].Mod);
            var core = all[1].Sections[0];
            // A line that is not a bullet continues the previous item, joined by a space, and an
            // image line attaches its path to that item.
            Assert.Equal("a more of a", core.Items[0].Text);
            Assert.Equal("img/a.png", core.Items[0].Image);
            Assert.Equal(2, all[1].Sections.Count);

            var shown = ChangelogRules.PlayerNotes(md);
            // 0.9.0, whose item sits under no section heading, and the non-numeric notes are both
            // left out.
            Assert.Equal(new[] { "1.10.0", "1.2.0" }, shown.Select(v => v.Version));
            var merged = shown[0].Sections.Single();
            Assert.Equal("Core", merged.Mod);
            // Core and core merge under the first spelling and are cut to five items, so f is
            // lost.
            Assert.Equal(new[] { "a more of a", "b", "c", "d", "e" }, merged.Items.Select(i => i.Text));
            // An unreadable version still returns three of the four entries.
            Assert.Equal(3, ChangelogRules.Since(all, "junk").Count);

            // Paths are trimmed and backslashes become slashes with the extension's case kept;
            // parent steps, drive letters, rooted paths, empty segments and a gif are refused.
            Assert.Equal("a/b.PNG", ChangelogRules.ImageFile(" a\\b.PNG "));
            Assert.Null(ChangelogRules.ImageFile("../b.png"));
            Assert.Null(ChangelogRules.ImageFile("c:/b.png"));
            Assert.Null(ChangelogRules.ImageFile("/b.png"));
            Assert.Null(ChangelogRules.ImageFile("a//b.png"));
            Assert.Null(ChangelogRules.ImageFile("b.gif"));
            // Fit scales down keeping the aspect ratio, 800 by 400 into 400 by 400 giving 400 by
            // 200, and leaves a smaller image at its own size.
            ChangelogRules.Fit(800, 400, 400, 400, out float w, out float h);
            Assert.Equal((400f, 200f), (w, h));
            ChangelogRules.Fit(100, 50, 400, 400, out w, out h);
            Assert.Equal((100f, 50f), (w, h));

            using (var stream = typeof(ChangelogRules).Assembly.GetManifestResourceStream("CyriBex.Core.Changelog"))
            using (var reader = new StreamReader(stream))
                Assert.Contains(ChangelogRules.PlayerNotes(reader.ReadToEnd()), v => v.Version == "1.0.1");
        }

        [Fact]
        public void CharacterWritesRetrySynchronouslyWithTheSubmittedBytesAndWarnOnce()
        {
            var written = new List<string>();
            var warnings = new List<string>();
            bool syncFails = false;
            // The background writer always throws, so every save goes through the synchronous
            // writer, which syncFails can make fail too.
            var rules = new CharacterSaveRules((k, b) => throw new IOException("disk"),
                (k, b) => { if (syncFails) throw new IOException("still"); written.Add(k + "=" + b[0]); }, warnings.Add);
            var buffer = new byte[] { 1 };
            rules.Submit("p", buffer);
            // Changing the buffer after Submit does not change what is written, so the bytes are
            // taken at submission.
            buffer[0] = 9;
            Assert.True(rules.Flush());
            Assert.Equal(new[] { "p=1" }, written);
            Assert.Equal("Character save background failed for p: disk", warnings.Single());

            syncFails = true;
            rules.Submit("q", new byte[] { 2 });
            // A failed synchronous write leaves q pending and Flush reports false; a new Submit
            // for q replaces its bytes, so the retry writes 3.
            Assert.False(rules.Flush());
            rules.Submit("q", new byte[] { 3 });
            syncFails = false;
            Assert.True(rules.Flush());
            Assert.Equal("q=3", written.Last());
            // The second background failure adds no warning, so the warning is given once.
            Assert.Single(warnings);
            Assert.True(rules.Flush());
            Assert.Equal(2, written.Count);
            Assert.Throws<ArgumentException>(() => rules.Submit("", new byte[1]));
            Exception other = null;
            // Submit from a thread other than the one that made the rules throws
            // InvalidOperationException.
            var thread = new System.Threading.Thread(() => { try { rules.Submit("p", new byte[1]); } catch (Exception e) { other = e; } });
            thread.Start();
            thread.Join();
            Assert.IsType<InvalidOperationException>(other);
            Assert.False(CharacterSaveRules.MustFlush(CharacterSaveBoundary.Normal));
        }

        [Fact]
        public void SavedExtraDataFallsBackUnlessTheCaptureIsWholeAndCapturedIdsWin()
        {
            // Null means the capture can be used; a count of 2 or an unknown count names the
            // failure, and a clear second flag reports the capture unavailable.
            Assert.Null(SavedExtraDataRules.CaptureStatus(true, true, true, 1));
            Assert.Equal("capture call missing", SavedExtraDataRules.CaptureStatus(true, true, true, 2));
            Assert.Equal("capture inspection failed", SavedExtraDataRules.CaptureStatus(true, true, true, null));
            Assert.Equal("capture unavailable", SavedExtraDataRules.CaptureStatus(true, false, true, 1));
            Assert.Equal(SavedExtraDataRules.WriterAction.None, SavedExtraDataRules.AtWriter(false, true, true));
            Assert.Equal(SavedExtraDataRules.WriterAction.KeepFallback, SavedExtraDataRules.AtWriter(true, true, true));
            Assert.Equal(SavedExtraDataRules.WriterAction.MergeCapture, SavedExtraDataRules.AtWriter(true, false, false));
            Assert.True(SavedExtraDataRules.MustFallback(true, true, false));
            Assert.False(SavedExtraDataRules.MustFallback(true, true, null));
            // An owner id must be the base id or a dotted child of it; a longer name sharing the
            // prefix, or a null, counts as foreign.
            Assert.False(SavedExtraDataRules.HasForeignOwner(new[] { "miteren.cyribex", "miteren.cyribex.farming" }));
            Assert.True(SavedExtraDataRules.HasForeignOwner(new[] { "miteren.cyribexx" }));
            Assert.True(SavedExtraDataRules.HasForeignOwner(new string[] { null }));
            // Id 2 in two groups makes membership fail; disjoint groups succeed, and their ids
            // match again regardless of group order, but not when a group repeats an id.
            Assert.False(SavedExtraDataRules.TryMembership(new[] { new[] { 1, 2 }, new[] { 2 } }, i => true, out _));
            Assert.True(SavedExtraDataRules.TryMembership(new[] { new[] { 1 }, new[] { 2 } }, i => true, out var ids));
            Assert.True(SavedExtraDataRules.MembershipMatches(new[] { new[] { 2 }, new[] { 1 } }, ids));
            Assert.False(SavedExtraDataRules.MembershipMatches(new[] { new[] { 1, 1 } }, ids));
            var capture = new Dictionary<int, string> { [1] = "old", [2] = "old", [3] = "keep" };
            // Captured ids take their current values, a captured id missing from the current data
            // is dropped, and uncaptured entries stay; the capture dictionary itself is left
            // unchanged.
            var merged = SavedExtraDataRules.MergeCaptured(capture, new Dictionary<int, string> { [1] = "new" }, new HashSet<int> { 1, 2 });
            Assert.Equal(new Dictionary<int, string> { [1] = "new", [3] = "keep" }, merged);
            Assert.Equal("old", capture[2]);
        }

        [Fact]
        public void VersionSeenComparesNumbersNotText()
        {
            // Unseen holds with no stored version and for a numerically newer one, 1.10.0 over
            // 1.9.0; missing parts count as zero, so 1.0 equals 1.0.0, and the unparseable dev is
            // not unseen.
            Assert.True(VersionSeenRules.Unseen("1.0.1", null));
            Assert.True(VersionSeenRules.Unseen("1.10.0", "1.9.0"));
            Assert.False(VersionSeenRules.Unseen("1.0", "1.0.0"));
            Assert.False(VersionSeenRules.Unseen("1.0.1", "2.0.0"));
            Assert.False(VersionSeenRules.Unseen("dev", null));
            Assert.True(VersionSeenRules.MarkLit(true, false, "1", "1"));
            Assert.False(VersionSeenRules.MarkLit(false, false, "1.1", "1.0"));
            Assert.True(VersionSeenRules.MarkLit(false, true, "1.1", "1.0"));
        }

        [Fact]
        public void CharacterBackupsRefuseUnsafeNamesAndKeepTheNewestFive()
        {
            Assert.True(CharacterBackupRules.ValidName("Ragnar"));
            // Empty, blank, dot-only, trailing dot or space, reserved device names in any case
            // even with an extension, separators, colons and control characters are all refused,
            // while COM10 is not reserved.
            foreach (string bad in new[] { "", " ", "..", "a.", "a ", "con", "NUL.old", "COM1", "a/b", "a:b", "a\u0001" })
                Assert.False(CharacterBackupRules.ValidName(bad), bad);
            Assert.True(CharacterBackupRules.ValidName("COM10"));
            string root = Path.GetTempPath();
            // The path is normalized and matched to the name case-insensitively, and the result
            // uses the given name's case; a file in a subfolder or a relative root is refused.
            Assert.Equal(Path.Combine(Path.GetFullPath(root), "Ragnar.fch"), CharacterBackupRules.OwnFile(root, "Ragnar", Path.Combine(root, "x", "..", "RAGNAR.fch")));
            Assert.Throws<ArgumentException>(() => CharacterBackupRules.OwnFile(root, "Ragnar", Path.Combine(root, "x", "Ragnar.fch")));
            Assert.Throws<ArgumentException>(() => CharacterBackupRules.OwnFile("rel", "Ragnar", "rel/Ragnar.fch"));
            Assert.EndsWith(Path.Combine("CyriBex-backups", "cloud", "Ragnar"), CharacterBackupRules.Folder(root, "Ragnar", true));

            Func<int, string> name = i => "2026010" + i + "T000000000Z-" + new string('a', 32) + ".fch";
            // Seven timestamped backups and a stray notes file: Expired keeps the newest five and
            // returns the older rest newest first, ignoring files that do not match the backup
            // pattern.
            var files = Enumerable.Range(1, 7).Select(name).Concat(new[] { "notes.txt" }).ToArray();
            Assert.Equal(new[] { name(2), name(1) }, CharacterBackupRules.Expired(files));
            // Passing an eighth name counts it as one more newer backup, so one more expires.
            Assert.Equal(new[] { name(3), name(2), name(1) }, CharacterBackupRules.Expired(files, name(8)));
            // The pattern is case-sensitive, so an upper-cased name is not a backup.
            Assert.False(CharacterBackupRules.BackupName(name(1).ToUpperInvariant()));
            // 5400 seconds reads as 1.5 hours, and the NaN and negative counts show as zero.
            Assert.Equal("1.5 hours  ·  0 deaths  ·  2 boss kills  ·  0 enemy kills", CharacterBackupRules.Stats(5400, float.NaN, 2, -4));
        }

        [Fact]
        public void PlainSaveTagsRoundTripAndOverflowLaysOutBelowTheFloorWholeOrNotAtAll()
        {
            var tag = new PlainSaveRules.Tag { X = 1, Y = 9, SavedX = 3, SavedY = 4, Group = "g:1" };
            // Fields are joined by colons with the group last, so a group may itself contain
            // colons and still read back.
            Assert.Equal("1:9:3:4:g:1", PlainSaveRules.Write(tag));
            Assert.True(PlainSaveRules.TryRead("1:9:3:4:g:1", out var back));
            Assert.Equal("g:1", back.Group);
            // A 255 field, a negative field or an empty group fails to read.
            Assert.False(PlainSaveRules.TryRead("1:9:3:255:g", out _));
            Assert.False(PlainSaveRules.TryRead("-1:9:3:4:g", out _));
            Assert.False(PlainSaveRules.TryRead("1:9:3:4:", out _));
            Assert.True(PlainSaveRules.Honored(back, 3, 4));
            Assert.False(PlainSaveRules.Honored(new PlainSaveRules.Tag { SavedX = 8, SavedY = 0, Group = "g" }, 8, 0));
            // An invalid rows value falls back to 4, while a valid one is returned as written,
            // leading zero included.
            Assert.Equal("4", PlainSaveRules.RowsValue("x"));
            Assert.Equal("07", PlainSaveRules.RowsValue("07"));
            Assert.Equal(PlainSaveRules.MinRows, PlainSaveRules.FloorRow(1));
            Assert.Equal(PlainSaveRules.Place.Kept, PlainSaveRules.Target(false, true));
            Assert.Equal(PlainSaveRules.Place.Bag, PlainSaveRules.Target(true, false));

            var a = new OverflowRules.Record { Id = "a", Count = 150, Maximum = 64, X = 2, Y = 1, Data = new byte[] { 1 } };
            var b = new OverflowRules.Record { Id = "b", Count = 5, Maximum = 10, Data = new byte[] { 2 } };
            var layout = PlainSaveRules.Lay(new[] { a, b }, 5, r => r.Id == "a" ? PlainSaveRules.Place.Below : PlainSaveRules.Place.Bag, 0,
                new[] { new KeyValuePair<int, int>(6, 0) });
            // a, 150 with a maximum of 64, splits into 64, 64 and 22 laid along floor row 5, while
            // b goes whole to the free cell at 6,0.
            Assert.Equal(new[] { 64, 64, 22, 5 }, layout.Pieces.Select(p => p.Count));
            Assert.Equal(new[] { (0, 5), (1, 5), (2, 5), (6, 0) }, layout.Pieces.Select(p => (p.X, p.Y)));
            // The second piece's tag records a's own position 2,1, the piece's position 1,5 and
            // a's id as the group.
            Assert.Equal("2:1:1:5:a", layout.Pieces[1].NativeTag);
            Assert.Empty(layout.Kept);
            // With only one free cell, a's three pieces cannot all be placed in the bag, so it is
            // kept whole with its full 150 rather than split.
            layout = PlainSaveRules.Lay(new[] { a }, 5, r => PlainSaveRules.Place.Bag, 0, new[] { new KeyValuePair<int, int>(6, 0) });
            Assert.Empty(layout.Pieces);
            Assert.Equal(150, layout.Kept.Single().Count);
            // Starting two short of MaxRecords leaves no room for three pieces, so a is kept.
            Assert.Single(PlainSaveRules.Lay(new[] { a }, 5, r => PlainSaveRules.Place.Below, OverflowRules.MaxRecords - 2).Kept);

            var pieces = PlainSaveRules.Lay(new[] { a }, 5, r => PlainSaveRules.Place.Below, 0).Pieces;
            // Rejoin reads each piece's tag, sums the counts back to 150 at the original 2,1 and
            // leaves Origin null.
            var joined = PlainSaveRules.Rejoin(pieces.Select(p => { PlainSaveRules.TryRead(p.NativeTag, out var t); return new KeyValuePair<OverflowRules.Record, PlainSaveRules.Tag>(p, t); }));
            Assert.Equal(("a", 150, 2, 1), (joined.Single().Id, joined.Single().Count, joined.Single().X, joined.Single().Y));
            Assert.Null(joined.Single().Origin);
            // Since the id a is already taken, the two copies are renamed a#2 and a#3 in input
            // order.
            Assert.Equal(new[] { "a#3", "a#2" }, PlainSaveRules.Distinct(new[] { a, a }, new[] { "a" }).Select(r => r.Id).Reverse());
            var cells = PlainSaveRules.FreeCells(new[] { new OverflowRules.Record { X = 1, Y = 0 } }, 10, 1);
            Assert.Equal(7, cells.Count);
        }
    }
}
