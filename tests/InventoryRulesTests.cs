/*
 * Exercises the inventory overflow rules through their static entry points with small hand-built
 * records, asserting the exact counts, offsets, cells and ids they return. Results are fed onward
 * where the rules chain: projected overflow is projected again, a saved ledger is written into a
 * character dictionary, read back and loaded, and an encoded ledger is decoded. The one-byte Data
 * acts as a tag for picking out split pieces and refused records afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class InventoryRulesTests
    {
        /// <summary>
        /// Defaults are Maximum 100, cell (0,0) and tag 1, so records built with defaults differ
        /// only in id and count.
        /// </summary>
        static OverflowRules.Record R(string id, int count, int max = 100, int x = 0, int y = 0, byte data = 1)
            => new OverflowRules.Record { Id = id, Count = count, Maximum = max, X = x, Y = y, Data = new[] { data } };

        [Fact]
        public void ProjectionShowsWhatFitsAndOverflowsTheRestFromTheFirstOrigin()
        {
            // In the 8 by 4 grid, a (100, max 60) sits at (0,0), b sits at column 8, one past the
            // last, and c (70000, max 99999) sits at (1,0). a shows 60, c is capped at 65535
            // despite its larger Maximum, and b, outside the grid, shows nothing.
            var p = OverflowRules.Project(new[] { R("a", 100, 60), R("b", 5, x: 8), R("c", 70000, 99999, x: 1) }, 8, 4);
            Assert.Equal(new[] { 60, 65535 }, p.Visible.Select(r => r.Count));
            var a = p.Overflow.Single(r => r.Origin == "a");
            // a's overflow keeps the 40 left over (100 − 60) with Offset 60, the number of the
            // origin's units shown ahead of it. A range id past offset 0 is 64 characters long,
            // while offset 0 keeps the plain id.
            Assert.Equal((40, 60), (a.Count, a.Offset));
            Assert.Equal(OverflowRules.RangeIdentity("a", 60), a.Id);
            Assert.Equal(5, p.Overflow.Single(r => r.Origin == "b").Count);
            Assert.Equal(64, OverflowRules.RangeIdentity("a", 60).Length);
            Assert.Equal("a", OverflowRules.RangeIdentity("a", 0));
            // Projecting that overflow again with a maximum of 10 moves the offset to 60 + 10 = 70
            // and keeps Origin "a", so offsets count from the first record, not from the range.
            var chained = OverflowRules.Project(new[] { a }, 8, 4, r => 10).Overflow.Single();
            Assert.Equal(("a", 70), (chained.Origin, chained.Offset));
            // Duplicate ids, a zero count, a zero width and a zero maximum each throw. With
            // default dimensions, column 255 also throws, though b at column 8 only overflowed.
            Assert.Throws<InvalidOperationException>(() => OverflowRules.Project(new[] { R("a", 1), R("a", 1) }, 8, 4));
            Assert.Throws<InvalidOperationException>(() => OverflowRules.Project(new[] { R("a", 0) }, 8, 4));
            Assert.Throws<InvalidOperationException>(() => OverflowRules.Project(new[] { R("a", 1, x: 255) }));
            Assert.Throws<InvalidOperationException>(() => OverflowRules.Project(new[] { R("a", 1) }, 0, 4));
            Assert.Throws<InvalidOperationException>(() => OverflowRules.Project(new[] { R("a", 1) }, 8, 4, r => 0));
        }

        [Fact]
        public void RestoreMergesLedgerIntoItsCellSplitsAtTheLimitAndKeepsWhatFindsNoSlot()
        {
            // s (30, tag 1) shares a's cell (0,0) and merges into it, giving 50 + 30 = 80. t (150,
            // max 64, tag 2) splits into 64 + 64 + 22, with its first piece in t's own cell (1,0).
            var ledger = new List<OverflowRules.Record> { R("s", 30), R("t", 150, 64, x: 1, data: 2) };
            var placed = OverflowRules.Restore(new[] { R("a", 50) }, ledger, r => r.Maximum, 2, 2);
            Assert.Equal(80, placed.Single(r => r.Id == "a").Count);
            var t = placed.Where(r => r.Data[0] == 2).ToList();
            Assert.Equal(new[] { 64, 64, 22 }, t.Select(r => r.Count));
            Assert.Equal((1, 0), (t[0].X, t[0].Y));
            // Later pieces carry how many of t's units come before them: 64, then 128. Y * 2 + X
            // indexes a grid two cells wide, so four distinct values mean no two records share a
            // cell.
            Assert.Equal(new[] { 64, 128 }, t.Skip(1).Select(r => r.Offset));
            Assert.Equal(4, placed.Select(r => r.Y * 2 + r.X).Distinct().Count());
            // Everything placed is removed from the list passed in.
            Assert.Empty(ledger);

            ledger = new List<OverflowRules.Record> { R("s", 5, data: 3), R("u", 5, data: 4) };
            // The grid is one cell wide and two high, and canPlace refuses tag 4. a and s take the
            // two cells, and u stays in the ledger list rather than being dropped.
            placed = OverflowRules.Restore(new[] { R("a", 1) }, ledger, r => r.Maximum, 1, 2, canPlace: (r, x, y) => r.Data[0] != 4);
            Assert.Equal(2, placed.Count);
            Assert.Equal("u", ledger.Single().Id);
            ledger = new List<OverflowRules.Record> { R("s", 5) };
            // With canMerge refusing, s takes the second cell instead of joining a.
            placed = OverflowRules.Restore(new[] { R("a", 1) }, ledger, r => r.Maximum, 2, 1, canMerge: r => false);
            Assert.Equal(2, placed.Count);
            // canCombine joins the visible a (1) and b (2) into one record of 3, although they sit
            // in different cells and carry different tags.
            placed = OverflowRules.Restore(new[] { R("a", 1), R("b", 2, x: 1) }, new List<OverflowRules.Record>(), r => r.Maximum, 2, 1, canCombine: (x, y) => true);
            Assert.Equal(3, placed.Single().Count);
        }

        [Fact]
        public void PlayerSaveKeepsWhatDoesNotFitInTheCharacterAndLoadBringsItBack()
        {
            var ledger = new OverflowLedgerRules();
            var items = new[] { R("a", 1), R("b", 1, x: 1, data: 2), R("c", 150, 64, x: 5, data: 3), R("d", 2, x: 1, data: 4) };
            // In a 2 by 1 grid, d loses (1,0), which is both its own cell and its dedicated one,
            // to b. native returns false for c. Both go to the ledger: 2 + 150 = 152 under owner
            // 7, with d first.
            var plan = PlayerInventoryRules.Save(ledger, 7, items, 2, 1, null, dedicated: r => r.Id == "d" ? Tuple.Create(1, 0) : null, native: r => r.Data[0] != 3);
            Assert.Equal(new[] { "a", "b" }, plan.Visible.Select(r => r.Id));
            Assert.Equal(new[] { "d", "c" }, plan.Overflow.Select(r => r.Id));
            Assert.Equal(152, ledger.Get(7, PlayerInventoryRules.Source).Sum(r => r.Count));
            var untouched = new OverflowLedgerRules();
            // When the ledger is unreadable, all four records stay visible and no ledger entry is
            // created.
            Assert.Equal(4, PlayerInventoryRules.Save(untouched, 7, items, 2, 1, null, ledgerReadable: false).Visible.Count);
            Assert.False(untouched.Has(7, PlayerInventoryRules.Source));
            // The held count is 2, the d and c records; with the flag false the call fails.
            Assert.True(PlayerInventoryRules.TryHeldStackCount(ledger, 7, true, out int stacks));
            Assert.Equal(2, stacks);
            Assert.False(PlayerInventoryRules.TryHeldStackCount(ledger, 7, false, out stacks));

            var character = new Dictionary<string, string> { ["other"] = "kept" };
            // Write leaves other character keys alone, and Read returns entries in their saved
            // order. After an empty recovery write, TryRead succeeds and finds no entry for owner
            // 7.
            OverflowLedger.Write(character, ledger);
            var read = OverflowLedger.Read(character);
            Assert.Equal(new[] { "d", "c" }, read.Get(7, PlayerInventoryRules.Source).Select(r => r.Id));
            Assert.Equal("kept", character["other"]);
            OverflowLedger.WriteRecovery(character, new OverflowLedgerRules());
            Assert.True(OverflowLedger.TryRead(character, out var recovered));
            Assert.False(recovered.Has(7, PlayerInventoryRules.Source));

            // Loading returns a (1) and d (2), splits c at 64 into 64, 64 and 22, then clears the
            // ledger entry.
            var loaded = PlayerInventoryRules.Load(read, 7, new[] { R("a", 1) }, 8, 4, r => r.Maximum, null);
            Assert.Equal(new[] { 1, 2, 22, 64, 64 }, loaded.Select(r => r.Count).OrderBy(c => c));
            Assert.False(read.Has(7, PlayerInventoryRules.Source));
            Assert.Throws<InvalidOperationException>(() => new PlayerInventoryRules.Geometry(8, 5, 4));
            Assert.Equal("8:4:6", new PlayerInventoryRules.Geometry(8, 4, 6).ToString());
            // Column 7, row 3 is the last cell of an 8 by 4 grid; column 8 is outside it.
            Assert.True(PlayerPlacementRules.BagCell(7, 3, 8, 4));
            Assert.False(PlayerPlacementRules.BagCell(8, 0, 8, 4));
        }

        [Fact]
        public void PlacementClaimsReservationsAndPersistenceFallbacks()
        {
            var policy = new PlayerPlacementRules(8, 4);
            var claimed = R("c", 1);
            // claimed is bound to (9, 9) with maximum 3 in group "g", and (1, 0) is reserved.
            // claimed may go only to (9, 9), unclaimed records may not use (1, 0), and the claim's
            // 3 replaces the default 50.
            policy.Claim(claimed, 9, 9, 3, "g");
            policy.Reserve(1, 0);
            Assert.True(policy.CanPlace(claimed, 9, 9));
            Assert.False(policy.CanPlace(claimed, 0, 0));
            Assert.False(policy.CanPlace(R("x", 1), 1, 0));
            Assert.True(policy.CanPlace(R("x", 1), 2, 0));
            Assert.Equal(3, policy.Maximum(claimed, 50));
            var split = R("s", 1);
            split.Origin = "o";
            // A maximum set for "o" reaches a record whose Origin is "o".
            policy.SetMaximum(R("o", 1), 7);
            Assert.Equal(7, policy.Maximum(split, 50));
            Assert.Throws<ArgumentException>(() => policy.Claim(claimed, 0, 0));
            var other = R("d", 1);
            policy.Claim(other, 9, 9, 0, "g");
            // Records claimed at the same cell in group "g" may combine; an unclaimed record at
            // that cell may not.
            Assert.True(policy.CanCombine(claimed, other));
            Assert.False(policy.CanCombine(claimed, R("e", 1, x: 9, y: 9)));

            var log = new List<string>();
            // In the recorded order, rollback runs three times and pages twice, and a single
            // warning comes last carrying the first failure's message, "install".
            InventoryPersistenceRules.RestoreTransaction(() => throw new Exception("install"), () => log.Add("rollback"), () => log.Add("pages"),
                () => log.Add("disable"), () => throw new Exception(), () => log.Add("changed"), () => log.Add("equip"), e => log.Add("warn " + e.Message));
            Assert.Equal(new[] { "rollback", "pages", "disable", "rollback", "changed", "equip", "rollback", "pages", "warn install" }, log);
            // The fallback's 5 is returned even though both the save and the warning callback
            // throw.
            Assert.Equal(5, InventoryPersistenceRules.SaveOrFallback<int>(() => throw new Exception(), () => log.Add("rb"), () => 5, e => throw new Exception()));
            // b builds to null, so the call fails and the list is left empty even though a built.
            Assert.False(InventoryPersistenceRules.TryMaterialize(new[] { R("a", 1), R("b", 1) }, r => r.Id == "a" ? "x" : null, out List<string> built));
            Assert.Empty(built);
            Assert.False(InventoryPersistenceRules.CanBuild(() => throw new Exception("e"), out Exception error));
            Assert.Equal("e", error.Message);
            var ledger = new OverflowLedgerRules();
            ledger.Replace(1, "s", new[] { R("a", 1), R("b", 1), R("c", 1) });
            // The predicate picks what stays, so a is withheld; Return then appends it after b and
            // c.
            var withheld = InventoryPersistenceRules.Withhold(ledger, 1, "s", r => r.Id != "a");
            Assert.Equal(new[] { "b", "c" }, ledger.Tokens(1, "s"));
            InventoryPersistenceRules.Return(ledger, 1, "s", withheld);
            Assert.Equal(new[] { "b", "c", "a" }, ledger.Tokens(1, "s"));
            // Text that does not parse gives the same 4 as "2".
            Assert.Equal(4, InventoryPersistenceRules.VanillaRows("2"));
            Assert.Equal(9, InventoryPersistenceRules.VanillaRows("12"));
            Assert.Equal(4, InventoryPersistenceRules.VanillaRows("x"));
            Assert.False(InventoryPersistenceRules.ShouldWrite(true, true, false));
            Assert.True(InventoryPersistenceRules.ContainerSaveAllowed(false, false, false));
            Assert.False(InventoryPersistenceRules.ContainerSaveAllowed(true, true, false));
            Assert.Throws<InvalidOperationException>(() => InventoryPersistenceRules.GraveWithoutCustodian(new[] { R("a", 1), R("b", 1, x: 1, data: 2) }, 1, 1, null));
        }

        [Fact]
        public void DeliverySkipsReceiptedRangesAndRetainsWhatHasNoRoom()
        {
            // Beside v only one cell is free, so one range of 65535 is shown and the rest is
            // retained: 65535 at offset 65535, and 150000 − 131070 = 18930 at offset 131070. The
            // shown range is receipted as "p".
            var pending = R("p", 150000, 99999, x: 1);
            var plan = OverflowDeliveryRules.Deliver(new[] { R("v", 1) }, new[] { pending }, new string[0], 2, 1);
            Assert.Equal(65535, plan.Visible.Single(r => r.Id != "v").Count);
            Assert.Equal(new[] { 65535, 18930 }, plan.Retained.Select(r => r.Count));
            Assert.Equal(new[] { 65535, 131070 }, plan.Retained.Select(r => r.Offset));
            Assert.Contains("p", plan.Receipts);
            // With "p" already receipted, the offset-0 range is skipped, and the two later ranges
            // take the two free cells of a 3 by 1 grid.
            var again = OverflowDeliveryRules.Deliver(new[] { R("v", 1) }, new[] { pending }, new[] { "p" }, 3, 1);
            Assert.Equal(new[] { 65535, 131070 }, again.Visible.Where(r => r.Id != "v").Select(r => r.Offset));
            Assert.Empty(again.Retained);
            Assert.Throws<InvalidOperationException>(() => OverflowDeliveryRules.Deliver(new OverflowRules.Record[0], new OverflowRules.Record[0], new[] { "" }, 1, 1));
        }

        [Fact]
        public void LedgerKeepsCopiesRoundTripsAndKeptGrantsRetireNoMoreThanHeld()
        {
            var ledger = new OverflowLedgerRules();
            string source = KeptRules.Source("fish", -42);
            Assert.Equal("kept:fish:-42", source);
            Assert.False(KeptRules.Valid(KeptRules.Prefix));
            // Grant g1 of 5 for owner 7 is accepted. A second add under g1, an owner of 0, and a
            // source without the prefix are each refused.
            Assert.True(KeptRules.Add(ledger, 7, source, "g1", new byte[] { 1 }, 5, 0));
            Assert.False(KeptRules.Add(ledger, 7, source, "g1", new byte[] { 1 }, 9, 10));
            Assert.False(KeptRules.Add(ledger, 0, source, "g2", new byte[] { 1 }, 1, 1));
            Assert.False(KeptRules.Add(ledger, 7, "fish", "g2", new byte[] { 1 }, 1, 1));
            // Get returns copies, so editing a returned record leaves the stored byte at 1.
            ledger.Get(7, source)[0].Data[0] = 9;
            Assert.Equal(1, ledger.Get(7, source)[0].Data[0]);
            Assert.True(OverflowLedgerRules.TryDecode(ledger.Encode(), out var back));
            Assert.Equal(5, back.Get(7, source).Single().Count);
            Assert.Equal("g1", back.Get(7, source).Single().Origin);
            // Retiring 2 of 5 takes 2. Asking for 8 then takes only the 3 left, and the entry
            // goes.
            Assert.Equal(2, KeptRules.Retire(ledger, 7, source, "g1", 2));
            Assert.Equal(3, KeptRules.Retire(ledger, 7, source, "g1", 8));
            Assert.False(ledger.Has(7, source));
            Assert.Equal(0, KeptRules.Retire(ledger, 7, source, "g1", 1));
            // One trailing byte makes decoding fail, though the out value is still set.
            Assert.False(OverflowLedgerRules.TryDecode(ledger.Encode().Concat(new byte[] { 0 }).ToArray(), out var bad));
            Assert.NotNull(bad);
            Assert.Throws<System.IO.InvalidDataException>(() => ledger.Replace(0, source, new[] { R("a", 1) }));
        }

        [Fact]
        public void GraveSourcesParseOneFormEachAndRecoveryWaitsUntilCertain()
        {
            string legacy = OverflowRecoveryRules.Source(-5, 3, 9u);
            Assert.True(OverflowRecoveryRules.TrySource(legacy, out long w, out long u, out uint id));
            Assert.Equal((-5L, 3L, 9u), (w, u, id));
            Assert.False(OverflowRecoveryRules.TryStableSource(legacy, out _, out _));
            // Each form is refused by the other's parser, and the legacy parser also refuses a
            // first number of 0.
            string stable = OverflowRecoveryRules.Source(5, 9L);
            Assert.Equal("inventory:grave:5:token:9", stable);
            Assert.True(OverflowRecoveryRules.TryStableSource(stable, out w, out long token));
            Assert.Equal((5L, 9L), (w, token));
            Assert.False(OverflowRecoveryRules.TrySource(stable, out _, out _, out _));
            Assert.False(OverflowRecoveryRules.TrySource("inventory:grave:0:3:9", out _, out _, out _));
            // A null third argument or a false first one waits. With the third false the result is
            // Owner. With the third true: a false fourth waits, a false fifth alone gives
            // ClaimSource, and all true gives Source.
            Assert.Equal(OverflowDestination.Wait, OverflowRecoveryRules.Destination(true, true, null, true, true));
            Assert.Equal(OverflowDestination.Wait, OverflowRecoveryRules.Destination(false, true, false, true, true));
            Assert.Equal(OverflowDestination.Owner, OverflowRecoveryRules.Destination(true, true, false, false, false));
            Assert.Equal(OverflowDestination.Wait, OverflowRecoveryRules.Destination(true, true, true, false, true));
            Assert.Equal(OverflowDestination.ClaimSource, OverflowRecoveryRules.Destination(true, true, true, true, false));
            Assert.Equal(OverflowDestination.Source, OverflowRecoveryRules.Destination(true, true, true, true, true));
        }

        [Fact]
        public void PacksAddRowsOnlyWhenRegisteredOrWornAndMarked()
        {
            // Names match case-sensitively, and every pack carries 25 per row.
            Assert.Equal(2, PackRules.Rows("MW_BackpackTroll"));
            Assert.Equal(0, PackRules.Rows("mw_backpacktroll"));
            Assert.All(PackRules.All, p => Assert.Equal(25 * p.Rows, p.Carry));
            // Lox's 3 rows count with the first two flags set or with the third alone, but not
            // with the first alone.
            Assert.Equal(0, PackRules.RestoreRows("MW_BackpackLox", true, false, false));
            Assert.Equal(3, PackRules.RestoreRows("MW_BackpackLox", true, true, false));
            Assert.Equal(3, PackRules.RestoreRows("MW_BackpackLox", false, false, true));
            Assert.Contains("1 row to", PackRules.Description(PackRules.All[0]));
            Assert.Contains("2 rows", PackRules.Description(PackRules.All[1]));
            // With all flags false, moving 5 of 5 is allowed but 4 of 5 is not; with the second
            // flag false, even 5 of 5 is refused.
            Assert.True(InventoryStackRules.CanMove(true, true, true, 5, 1));
            Assert.False(InventoryStackRules.CanMove(true, false, true, 5, 5));
            Assert.True(InventoryStackRules.CanMove(false, false, false, 5, 5));
            Assert.False(InventoryStackRules.CanMove(false, false, false, 5, 4));
        }
    }
}
