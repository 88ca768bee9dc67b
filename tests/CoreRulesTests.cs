using System.Collections.Generic;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void ChestHandOverDecisions()
        {
            // Ready once owned at or past the granted revisions, with wraparound.
            Assert.True(ContainerAccessRules.GrantReady(true, 5, 5, 10, 10));
            Assert.False(ContainerAccessRules.GrantReady(true, 4, 5, 10, 10));
            Assert.True(ContainerAccessRules.GrantReady(true, 2, 65535, 10, 9));
            Assert.False(ContainerAccessRules.GrantReady(false, 5, 5, 10, 10));
            Assert.Equal(HandOverRefusal.None, ContainerAccessRules.Refusal(true, true, false, false, false, true));
            Assert.Equal(HandOverRefusal.NotOwner, ContainerAccessRules.Refusal(false, true, false, false, false, true));
            Assert.Equal(HandOverRefusal.Stale, ContainerAccessRules.Refusal(true, false, true, false, false, true));
            Assert.Equal(HandOverRefusal.InUse, ContainerAccessRules.Refusal(true, true, true, false, false, true));
            // A reply is paired with its ask, and its reason must be one the enum holds.
            Assert.True(ContainerAccessRules.MatchesReply(7, 3, 7, 3, (int)HandOverRefusal.TakeAll));
            Assert.False(ContainerAccessRules.MatchesReply(7, 3, 7, 3, 99));
            Assert.False(ContainerAccessRules.MatchesReply(7, 3, 8, 3, 0));
            Assert.False(ContainerAccessRules.TakeAllGranted(0f, 1f));
            Assert.True(ContainerAccessRules.TakeAllGranted(10f, 11f));
            Assert.True(ContainerAccessRules.InUse(false, false, true, true));
            Assert.False(ContainerAccessRules.InUse(false, false, false, true));
        }

        [Fact]
        public void GearPanelGrowsWithTheWidestName()
        {
            GearRules.NameFit fit = GearRules.Fit(100f);
            Assert.Equal(330f, fit.Panel);
            Assert.Equal(1, fit.Lines);
            fit = GearRules.Fit(500f);
            Assert.Equal(260f, fit.NameBox);
            Assert.Equal(2, fit.Lines);
            Assert.Equal(24f, GearRules.BottomFor(null, null, 330f));
            Assert.Equal(98f, GearRules.BottomFor(300f, 90f, 330f));
            Assert.False(GearRules.Visible(true, 0));
        }

        [Fact]
        public void CompendiumCountsOnlyLaterDiscoveriesAsNew()
        {
            var data = new Dictionary<string, string>();
            NewEntryRules.Observe(data, new[] { "i:Wood", "p:Bench" }, 1);
            NewEntryRules.Observe(data, new[] { "i:Wood", "p:Bench", "i:Stone" }, 3);
            var known = new HashSet<string> { "i:Wood", "p:Bench", "i:Stone" };
            Assert.Equal(1, NewEntryRules.UnreadCount(NewEntryRules.Load(data), known));
            NewEntryRules.MarkSeen(data, "i:Stone");
            Assert.Equal(0, NewEntryRules.UnreadCount(NewEntryRules.Load(data), known));
            Assert.Equal("Wood fine", DisplayNameRules.Resolve("$item_wood_fine"));
            Assert.Equal("Wood", DisplayNameRules.Resolve("Wood"));
        }

        [Fact]
        public void GravePinClaimFollowsTheGrave()
        {
            string key = GravePinRules.CharacterKey(42, 1.5f, -3.25f, 0.1f);
            Assert.Equal(key, GravePinRules.CharacterKey(42, 1.5f, -3.25f, 0.1f));
            Assert.NotEqual(key, GravePinRules.CharacterKey(43, 1.5f, -3.25f, 0.1f));
            Assert.True(GravePinRules.Linked(GravePinRules.Token(77), 77));
            Assert.False(GravePinRules.Linked(GravePinRules.Token(0), 0));
        }

        [Fact]
        public void OverflowRecordsCheckOnTheLargestGrid()
        {
            var records = new List<OverflowRules.Record>
            {
                new OverflowRules.Record { Id = "a", X = 1, Y = 1, Count = 5, Maximum = 10, Data = new byte[1] },
            };
            Assert.Single(OverflowRules.Project(records).Visible);
            records.Add(new OverflowRules.Record { Id = "a", X = 2, Y = 1, Count = 5, Maximum = 10, Data = new byte[1] });
            Assert.Throws<System.InvalidOperationException>(() => OverflowRules.Project(records));
        }
    }
}
