using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class GraveRulesTests
    {
        static OverflowRules.Record R(string id, int count, int max = 65535)
            => new OverflowRules.Record { Id = id, Count = count, Maximum = max, Data = new byte[] { 1 } };

        [Fact]
        public void GraveLaysStacksEightWideSplittingCoinsAt999()
        {
            var laid = GraveInventoryRules.Native(new[] { R("coins", 2500), R("w", 3) }, r => r.Id == "coins");
            Assert.Equal(new[] { 999, 999, 502, 3 }, laid.Select(r => r.Count));
            Assert.Equal("coins", laid[0].Id);
            Assert.Equal(OverflowRules.RangeIdentity("coins", 1998), laid[2].Id);
            Assert.Equal((3, 0), (laid[3].X, laid[3].Y));
            var many = GraveInventoryRules.Native(Enumerable.Range(0, 10).Select(i => R("i" + i, 1)), r => false);
            Assert.Equal((1, 1), (many[9].X, many[9].Y));
            Assert.Throws<InvalidOperationException>(() => GraveInventoryRules.Native(new[] { R("z", 0) }, r => false));
            Assert.Throws<InvalidOperationException>(() => GraveInventoryRules.Native(Enumerable.Range(0, 2041).Select(i => R("i" + i, 1)), r => false));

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
            GraveShadowRules.Retain(ledger, 5, "g", ledger.Get(5, "g"), plan);
            Assert.Equal(new[] { "g" }, GraveShadowRules.Graves(ledger, 5));
            Assert.Equal(3, ledger.Get(5, GraveShadowRules.Source("g")).Count);
            Assert.Equal(new[] { "b" }, ledger.Tokens(5, "g"));
            Assert.Equal(4, GraveShadowRules.Delivery(ledger, 5, "g").Count);
            Assert.False(GraveShadowRules.Covered(ledger, 5, "g", new[] { delivery[0].Id }));
            Assert.True(GraveShadowRules.Covered(ledger, 5, "g", plan.Receipts));
            GraveShadowRules.Confirm(ledger, 5, "g", new[] { delivery[0].Id });
            Assert.Equal(2, ledger.Get(5, GraveShadowRules.Source("g")).Count);
            GraveShadowRules.Confirm(ledger, 5, "g", null);
            Assert.False(ledger.Has(5, GraveShadowRules.Source("g")));
            Assert.True(GraveShadowRules.ShouldRecover(false, true, false));
            Assert.False(GraveShadowRules.ShouldRecover(false, false, false));

            var one = new[] { R("a", 1), R("b", 1) };
            Assert.False(GraveShadowRules.Changed(one, one.Reverse().Reverse(), new[] { "x", "x" }, new[] { "x" }));
            Assert.True(GraveShadowRules.Changed(one, one.Reverse(), new string[0], new string[0]));
            Assert.True(GraveShadowRules.Changed(one, one, new[] { "x" }, new string[0]));
        }

        [Fact]
        public void DeathCardPointsToTheBodyAndSaysWhatWasLost()
        {
            Assert.Equal("north-east", DeathRules.Direction(1, 1));
            Assert.Equal("north", DeathRules.Direction(-0.17f, 1));
            Assert.Equal("west", DeathRules.Direction(-1, 0));
            Assert.Equal("south", DeathRules.Direction(0, -1));
            Assert.Equal("", DeathRules.Direction(0.0005f, 0));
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
            Assert.Equal(1f, DeathRules.Fraction(1, 0));
            Assert.Equal(1f, DeathRules.Fraction(9, 3));
            Assert.Equal("3", DeathRules.Countdown(0.7f, 3));
            Assert.Equal("0", DeathRules.Countdown(5, 3));
            Assert.True(DeathRules.Done(1.1f, 60, true));
            Assert.False(DeathRules.Done(36.9f, 5, false));
            Assert.True(DeathRules.Done(37.1f, 5, false));
            Assert.Equal(GravePinRules.CharacterKey(7, 0.1f, 2, -3), GravePinRules.CharacterKey(7, float.Parse("0.1"), 2f, -3f));
            Assert.EndsWith("7:0.1,2,-3", GravePinRules.CharacterKey(7, 0.1f, 2, -3));
            Assert.False(GravePinRules.Linked("0", 0));
            Assert.True(GravePinRules.Linked("42", 42));
        }
    }
}
