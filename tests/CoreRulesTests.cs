/*
 * Drives several core rule helpers with literal inputs: gear panel sizing, cleanup after a failed
 * module start, compendium unread counting and display names, and the duplicate check in overflow
 * projection. No game objects are involved.
 */
using System.Collections.Generic;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class CoreRulesTests
    {
        [Fact]
        public void GearPanelGrowsWithTheWidestName()
        {
            // A 100-wide name gives a 330 panel on one line. A 500-wide name gets a 260 name box
            // and wraps to two lines.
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
        public void AModuleWhoseStartFailsIsNotLeftLoaded()
        {
            // The start delegate's exception reaches the caller, and the id is not reported as
            // loaded afterwards.
            Assert.Throws<System.InvalidOperationException>(() => ModuleLife.Start("tests.failing", () => throw new System.InvalidOperationException()));
            Assert.False(ModuleLife.Loaded("tests.failing"));
        }

        [Fact]
        public void CompendiumCountsOnlyLaterDiscoveriesAsNew()
        {
            var data = new Dictionary<string, string>();
            // Wood and Bench are present at the first observation, so only Stone, first seen at 3,
            // counts as unread until MarkSeen. Load rereads the dictionary each time, so the
            // stored state is what gets checked.
            NewEntryRules.Observe(data, new[] { "i:Wood", "p:Bench" }, 1);
            NewEntryRules.Observe(data, new[] { "i:Wood", "p:Bench", "i:Stone" }, 3);
            var known = new HashSet<string> { "i:Wood", "p:Bench", "i:Stone" };
            Assert.Equal(1, NewEntryRules.UnreadCount(NewEntryRules.Load(data), known));
            NewEntryRules.MarkSeen(data, "i:Stone");
            Assert.Equal(0, NewEntryRules.UnreadCount(NewEntryRules.Load(data), known));
            // A $ token loses its first segment and its underscores become spaces, while plain
            // text passes through unchanged.
            Assert.Equal("Wood fine", DisplayNameRules.Resolve("$item_wood_fine"));
            Assert.Equal("Wood", DisplayNameRules.Resolve("Wood"));
        }

        [Fact]
        public void OverflowRecordsCheckOnTheLargestGrid()
        {
            var records = new List<OverflowRules.Record>
            {
                new OverflowRules.Record { Id = "a", X = 1, Y = 1, Count = 5, Maximum = 10, Data = new byte[1] },
            };
            Assert.Single(OverflowRules.Project(records).Visible);
            // A second record reusing id a makes Project throw.
            records.Add(new OverflowRules.Record { Id = "a", X = 2, Y = 1, Count = 5, Maximum = 10, Data = new byte[1] });
            Assert.Throws<System.InvalidOperationException>(() => OverflowRules.Project(records));
        }
    }
}
