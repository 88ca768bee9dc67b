/*
 * Covers grave rules: laying a dropped inventory into a grid, completing a save with rollback, a
 * ledger that keeps delivered ranges until a commit confirms them, batching and encoding commit
 * questions, the per-owner commit cache, and death card text. Several facts run one sequence on a
 * single instance, so each assertion sees the state left by the calls before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class GraveRulesTests
    {
        /// <summary>
        /// These records have no position and one data byte. Maximum stays 65535 unless a test
        /// passes a smaller value to force splitting.
        /// </summary>
        static OverflowRules.Record R(string id, int count, int max = 65535)
            => new OverflowRules.Record { Id = id, Count = count, Maximum = max, Data = new byte[] { 1 } };

        [Fact]
        public void GraveLaysStacksEightWideSplittingCoinsAt999()
        {
            // Only stacks the predicate picks split at 999, so 2500 coins become 999, 999 and 502,
            // and w takes the fourth slot at (3,0). The first piece keeps its id, and the third
            // piece is named by RangeIdentity with offset 1998, which is the 999 + 999 items
            // before it.
            var laid = GraveInventoryRules.Native(new[] { R("coins", 2500), R("w", 3) }, r => r.Id == "coins");
            Assert.Equal(new[] { 999, 999, 502, 3 }, laid.Select(r => r.Count));
            Assert.Equal("coins", laid[0].Id);
            Assert.Equal(OverflowRules.RangeIdentity("coins", 1998), laid[2].Id);
            Assert.Equal((3, 0), (laid[3].X, laid[3].Y));
            // Rows are eight wide, so index 9 lands at column 1 of row 1.
            var many = GraveInventoryRules.Native(Enumerable.Range(0, 10).Select(i => R("i" + i, 1)), r => false);
            Assert.Equal((1, 1), (many[9].X, many[9].Y));
            // A zero count is refused, and so are 2041 stacks.
            Assert.Throws<InvalidOperationException>(() => GraveInventoryRules.Native(new[] { R("z", 0) }, r => false));
            Assert.Throws<InvalidOperationException>(() => GraveInventoryRules.Native(Enumerable.Range(0, 2041).Select(i => R("i" + i, 1)), r => false));

            // rolled counts rollbacks. A failure passed in is returned as is, a throwing commit
            // returns its own exception, and a clean commit returns null. Rollback ran only for
            // the two failing cases, so the count ends at 2.
            int rolled = 0;
            var fail = new Exception("x");
            Assert.Same(fail, GraveInventoryRules.CompleteSave(true, fail, () => throw new Exception(), () => rolled++));
            Assert.Equal("commit", GraveInventoryRules.CompleteSave(true, null, () => throw new Exception("commit"), () => rolled++).Message);
            Assert.Null(GraveInventoryRules.CompleteSave(true, null, () => { }, () => rolled++));
            Assert.Equal(2, rolled);
        }

        [Fact]
        public void ShadowsHoldDeliveredRangesUntilTheGraveCommitConfirmsThem()
        {
            var ledger = new OverflowLedgerRules();
            // a holds 250 against a Maximum of 100, so Delivery splits it into 100, 100 and 50 at
            // offsets 0, 100 and 200, while b stays whole at offset 0.
            ledger.Replace(5, "g", new[] { R("a", 250, 100), R("b", 1) });
            var delivery = GraveShadowRules.Delivery(ledger, 5, "g");
            Assert.Equal(new[] { 100, 100, 50, 1 }, delivery.Select(r => r.Count));
            Assert.Equal(new[] { 0, 100, 200, 0 }, delivery.Select(r => r.Offset));
            var plan = new OverflowDeliveryRules.Plan
            {
                Visible = new List<OverflowRules.Record>(),
                Retained = new List<OverflowRules.Record> { delivery[3] },
                Receipts = new HashSet<string> { delivery[0].Id, delivery[1].Id, delivery[2].Id },
            };
            // Retain leaves only token b under g and moves a's three delivered ranges to the
            // Source(g) entry. Delivery still yields four, because the shadowed ranges count back
            // in.
            GraveShadowRules.Retain(ledger, 5, "g", ledger.Get(5, "g"), plan);
            Assert.Equal(new[] { "g" }, GraveShadowRules.Graves(ledger, 5));
            Assert.Equal(3, ledger.Get(5, GraveShadowRules.Source("g")).Count);
            Assert.Equal(new[] { "b" }, ledger.Tokens(5, "g"));
            Assert.Equal(4, GraveShadowRules.Delivery(ledger, 5, "g").Count);
            // Covered needs a receipt for every shadowed range. Each Confirm drops the ranges it
            // names, and a null list removes the whole shadow entry.
            Assert.False(GraveShadowRules.Covered(ledger, 5, "g", new[] { delivery[0].Id }));
            Assert.True(GraveShadowRules.Covered(ledger, 5, "g", plan.Receipts));
            GraveShadowRules.Confirm(ledger, 5, "g", new[] { delivery[0].Id });
            Assert.Equal(2, ledger.Get(5, GraveShadowRules.Source("g")).Count);
            GraveShadowRules.Confirm(ledger, 5, "g", null);
            Assert.False(ledger.Has(5, GraveShadowRules.Source("g")));
            Assert.True(GraveShadowRules.ShouldRecover(false, true, false));
            Assert.False(GraveShadowRules.ShouldRecover(false, false, false));

            var one = new[] { R("a", 1), R("b", 1) };
            // Records are compared in order, but token lists ignore repeats. A reversed record
            // order or an extra token counts as a change.
            Assert.False(GraveShadowRules.Changed(one, one.Reverse().Reverse(), new[] { "x", "x" }, new[] { "x" }));
            Assert.True(GraveShadowRules.Changed(one, one.Reverse(), new string[0], new string[0]));
            Assert.True(GraveShadowRules.Changed(one, one, new[] { "x" }, new string[0]));
        }

        [Fact]
        public void GraveCommitAsksInBoundedBatchesAndCompletesOnlyTheLatestSnapshot()
        {
            // Each Prepare with the same first argument supersedes the previous one.
            var rules = new GraveCommitRules();
            var first = rules.Prepare(1, new[] { new GraveCommitRules.Delivery { Owner = 2, Source = "s", Tokens = new[] { "t" } } });
            var second = rules.Prepare(1, new GraveCommitRules.Delivery[0]);
            // Editing a token array read from the snapshot leaves the snapshot's own value at t.
            first.Deliveries.First().Tokens[0] = "changed";
            Assert.Equal("t", first.Deliveries.First().Tokens[0]);
            // first is stale once second exists. After second fails with its second flag false, it
            // cannot complete later either, so only a fresh Prepare succeeds.
            Assert.False(rules.Complete(first, true, true, false));
            Assert.False(rules.Complete(second, true, false, false));
            Assert.False(rules.Complete(second, true, true, false));
            Assert.True(rules.Complete(rules.Prepare(1, new GraveCommitRules.Delivery[0]), true, true, false));

            var tokens = Enumerable.Range(0, 100).Select(i => "t" + i).ToArray();
            // Twenty tokens in batches of eight split 8, 8, 4. With the flag off, all tokens go in
            // one batch; with it on, 100 tokens stop at MostBatches. A size of 0 yields nothing.
            Assert.Equal(new[] { 8, 8, 4 }, GraveCommitRules.Batches(tokens.Take(20).ToArray(), 8, true).Select(b => b.Length));
            Assert.Single(GraveCommitRules.Batches(tokens, 8, false));
            Assert.Equal(GraveCommitRules.MostBatches, GraveCommitRules.Batches(tokens, 8, true).Count());
            Assert.Empty(GraveCommitRules.Batches(tokens, 0, true));
            // The wait doubles from 1 and is capped at 10. The second flag jumps straight to the
            // cap.
            Assert.Equal(new[] { 1f, 2f, 4f, 8f, 10f, 10f }, new[] { 1, 2, 3, 4, 5, 9 }.Select(n => GraveCommitRules.QueryWait(true, false, n)));
            Assert.Equal(10f, GraveCommitRules.QueryWait(true, true, 1));
            // Only asked tokens are kept, in answer order and without repeats.
            Assert.Equal(new[] { "b", "a" }, GraveCommitRules.Confirmed(new[] { "a", "b", "c" }, new[] { "b", "x", "a", "b" }));
            Assert.Empty(GraveCommitRules.Confirmed(new[] { "t99" }, tokens));

            var epochs = Enumerable.Range(0, 20).Select(i => (long)i).ToArray();
            // The second of three questions decodes to the same header fields, with tokens and
            // epochs 8 to 15.
            var questions = GraveCommitRules.Questions(true, 5, 6, "src", tokens.Take(20).ToArray(), epochs, 8).ToList();
            Assert.Equal(3, questions.Count);
            Assert.True(GraveCommitRules.TryDecodeQuestion(questions[1], 8, out var q));
            Assert.Equal((true, 5L, 6L, "src"), (q.Reconcile, q.World, q.Owner, q.Source));
            Assert.Equal(tokens.Skip(8).Take(8), q.Tokens);
            Assert.Equal(epochs.Skip(8).Take(8), q.Epochs);
            // Decoding fails for a packet with more tokens than the limit, a trailing byte, an
            // empty non-reconcile question, or a negative epoch. Epoch 0 passes.
            Assert.False(GraveCommitRules.TryDecodeQuestion(questions[1], 7, out _));
            Assert.False(GraveCommitRules.TryDecodeQuestion(questions[1].Concat(new byte[] { 1 }).ToArray(), 8, out _));
            Assert.False(GraveCommitRules.TryDecodeQuestion(GraveCommitRules.EncodeQuestion(false, 5, 6, "s", new string[0], null), 8, out _));
            Assert.True(GraveCommitRules.TryDecodeQuestion(GraveCommitRules.EncodeQuestion(true, 5, 6, "s", new[] { "a" }, new[] { 0L }), 8, out q));
            Assert.Equal(new[] { 0L }, q.Epochs);
            Assert.False(GraveCommitRules.TryDecodeQuestion(GraveCommitRules.EncodeQuestion(true, 5, 6, "s", new[] { "a" }, new[] { -1L }), 8, out _));
            // Accept fails when the first two values differ or the next pair is 0.
            Assert.False(GraveCommitRules.Accept(1, 1, 0, 0, true));
            Assert.False(GraveCommitRules.Accept(1, 2, 3, 3, true));
            Assert.True(GraveCommitRules.Accept(1, 1, 3, 3, true));
            Assert.False(GraveCommitRules.TrustedConnection(null, null));
        }

        [Fact]
        public void CommitCacheAnswersOnlyItsOwnerAndSettlesMissingAndRefreshRecords()
        {
            var cache = new GraveCommitCacheRules();
            // Only the first refresh request for s is granted, even after Remember.
            Assert.True(cache.RequestRefresh("s"));
            Assert.False(cache.RequestRefresh("s"));
            // A miss for owner 2 leaves exactly one pending delivery for that owner. Once Remember
            // stores both sources, nothing is missing.
            Assert.Null(cache.Query(2, "gone", false));
            Assert.Equal(2, cache.PrepareMissing(s => false).Single().Owner);
            Assert.Empty(cache.PrepareMissing(s => true));
            cache.Remember(new[] { new GraveCommitRules.Delivery { Owner = 2, Source = "s", Tokens = new[] { "t" } }, new GraveCommitRules.Delivery { Owner = 2, Source = "gone" } });
            Assert.Empty(cache.PrepareMissing(s => false));
            Assert.False(cache.RequestRefresh("s"));
            // Only the remembered owner gets an answer, the token array is a copy, and a source
            // stored without tokens answers with null Tokens.
            Assert.Null(cache.Query(3, "s", true));
            var got = cache.Query(2, "s", true);
            got.Tokens[0] = "x";
            Assert.Equal("t", cache.Query(2, "s", true).Tokens[0]);
            Assert.Null(cache.Query(2, "gone", true).Tokens);
        }

        [Fact]
        public void DeathCardPointsToTheBodyAndSaysWhatWasLost()
        {
            // Small offsets snap to the nearest named direction, so (-0.17, 1) reads north. A
            // near-zero offset gives empty text.
            Assert.Equal("north-east", DeathRules.Direction(1, 1));
            Assert.Equal("north", DeathRules.Direction(-0.17f, 1));
            Assert.Equal("west", DeathRules.Direction(-1, 0));
            Assert.Equal("south", DeathRules.Direction(0, -1));
            Assert.Equal("", DeathRules.Direction(0.0005f, 0));
            // 1500 shows as 1.5km with its direction and a pinned suffix. Skills says Reset when
            // the first flag is set, and shows a minus-signed percentage for a 0.1 loss.
            Assert.Equal("1.5km east · pinned", DeathRules.Grave(1500, 0, true));
            Assert.Equal("0m", DeathRules.Grave(0, 0, false));
            Assert.Equal("Reset", DeathRules.Skills(true, true, 0.1f));
            Assert.Equal("Kept", DeathRules.Skills(false, true, 0));
            Assert.Equal("−10%", DeathRules.Skills(false, true, 0.1f));
            Assert.False(DeathRules.SkillsLost(false, false, 0.5f));
            Assert.Equal("Day 12 · Meadows · Greydwarf ★2", DeathRules.Where(12, "Meadows", "Greydwarf", 2));
            Assert.Equal("Day 3 · Troll", DeathRules.Where(3, null, "Troll"));
            Assert.Equal(new[] { "Skills", "Grave", "Kept", "Respawn" }, DeathRules.Rows(null, null, "", null).Select(r => r.Key));
            Assert.Equal("Nothing", DeathRules.Rows(null, null, "", null)[2].Value);
            // A zero total counts as complete and the fraction is clamped to 1. Countdown shows 3
            // - 0.7 rounded up as 3, and never goes below 0.
            Assert.Equal(1f, DeathRules.Fraction(1, 0));
            Assert.Equal(1f, DeathRules.Fraction(9, 3));
            Assert.Equal("3", DeathRules.Countdown(0.7f, 3));
            Assert.Equal("0", DeathRules.Countdown(5, 3));
            Assert.True(DeathRules.Done(1.1f, 60, true));
            Assert.False(DeathRules.Done(36.9f, 5, false));
            Assert.True(DeathRules.Done(37.1f, 5, false));
            // Equal float values give equal keys, written compactly. Linked needs a non-zero id
            // that matches the text.
            Assert.Equal(GravePinRules.CharacterKey(7, 0.1f, 2, -3), GravePinRules.CharacterKey(7, float.Parse("0.1"), 2f, -3f));
            Assert.EndsWith("7:0.1,2,-3", GravePinRules.CharacterKey(7, 0.1f, 2, -3));
            Assert.False(GravePinRules.Linked("0", 0));
            Assert.True(GravePinRules.Linked("42", 42));
        }
    }
}
