/*
 * Pins down the pure rules behind the settings window: how local and server values combine, who
 * may edit a row and where the edit goes, page checks, row reset and tooltips, search matching and
 * highlighting, page order and fold layout, and how server values overlay another plug-in's
 * config. Each test calls the rule helpers directly with literal inputs and compares what they
 * return. No game objects or shared state are involved, so every assertion fixes one branch of a
 * rule on its own.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using Xunit;

namespace CyriBex.Tests
{
    public class SettingsRulesTests
    {
        [Fact]
        public void ServerValueWinsOnlyForControlledOrLockedRowsOnceOneArrived()
        {
            // The third argument marks that a server value arrived and the fifth marks the lock. A
            // ServerControlled row takes the server's 9 as soon as one arrived, lock or not. It
            // keeps its local 1 while none has arrived, even with the lock flag set.
            Assert.Equal(9, SettingRules.Effective(SettingPolicy.ServerControlled, 1, true, 9, false));
            Assert.Equal(1, SettingRules.Effective(SettingPolicy.ServerControlled, 1, false, 9, true));
            // A ServerLockable row needs both an arrived value and the lock before it shows 9. A
            // PlayerCheat row keeps its local 1 even with both set.
            Assert.Equal(9, SettingRules.Effective(SettingPolicy.ServerLockable, 1, true, 9, true));
            Assert.Equal(1, SettingRules.Effective(SettingPolicy.ServerLockable, 1, true, 9, false));
            Assert.Equal(1, SettingRules.Effective(SettingPolicy.PlayerCheat, 1, true, 9, true));
            // With the same inputs, resetting a ServerControlled row leaves the local 5 in place,
            // while a ServerLockable row falls back to 0.
            Assert.Equal(5, SettingRules.ResetLocalValue(SettingPolicy.ServerControlled, 5, 0, true, false));
            Assert.Equal(0, SettingRules.ResetLocalValue(SettingPolicy.ServerLockable, 5, 0, true, false));
            // A ServerControlled row waits only until the second argument says a value arrived. A
            // ServerLockable row never waits with these inputs.
            Assert.True(SettingRules.WaitsForServerValue(SettingPolicy.ServerControlled, false, false));
            Assert.False(SettingRules.WaitsForServerValue(SettingPolicy.ServerControlled, true, false));
            Assert.False(SettingRules.WaitsForServerValue(SettingPolicy.ServerLockable, false, false));
            // Only the first flag changes here: a ServerControlled row shows the lock when that
            // flag is false and hides it when it is true.
            Assert.False(SettingRules.ShowsLock(SettingPolicy.ServerControlled, true, true, false));
            Assert.True(SettingRules.ShowsLock(SettingPolicy.ServerControlled, false, true, false));
        }

        [Fact]
        public void OnlyServersAndListedNativeAdminsHoldAuthorityAndRouteEdits()
        {
            // With the first flag false, authority is granted outright. With it true, authority
            // comes from the second flag alone or from the third and fourth together; either of
            // those last two alone is refused.
            Assert.True(SettingRules.HasAuthority(false, false, false, false));
            Assert.True(SettingRules.HasAuthority(true, true, false, false));
            Assert.False(SettingRules.HasAuthority(true, false, true, false));
            Assert.False(SettingRules.HasAuthority(true, false, false, true));
            Assert.True(SettingRules.HasAuthority(true, false, true, true));
            // Without the first flag, neither a cheat row nor a server row is editable even with
            // the second flag set. The first flag alone opens a ServerControlled row.
            Assert.False(SettingRules.CanEdit(SettingPolicy.PlayerCheat, false, true));
            Assert.False(SettingRules.CanEdit(SettingPolicy.ServerControlled, false, true));
            Assert.False(SettingRules.CanEdit(SettingPolicy.Personal, false, false));
            Assert.True(SettingRules.CanEdit(SettingPolicy.ServerControlled, true, false));
            // A ServerControlled edit is routed to the server with just the first flag set, and
            // the second flag stops the routing. A ServerLockable edit also needs the fifth flag.
            Assert.True(SettingRules.AdminRoutesToServer(true, false, SettingPolicy.ServerControlled, false, false));
            Assert.False(SettingRules.AdminRoutesToServer(true, true, SettingPolicy.ServerControlled, true, false));
            Assert.False(SettingRules.AdminRoutesToServer(true, false, SettingPolicy.ServerLockable, true, false));
            Assert.True(SettingRules.AdminRoutesToServer(true, false, SettingPolicy.ServerLockable, true, true));
            // Passing false as the optional last argument hides the lock control that the same
            // four inputs show by default.
            Assert.False(SettingRules.ShowsLockControl(true, true, false, SettingPolicy.ServerLockable, false));
            Assert.True(SettingRules.ShowsLockControl(true, true, false, SettingPolicy.ServerLockable));
            Assert.False(SettingRules.OwnValues(true, false));
        }

        [Fact]
        public void PageChecksCapDuplicatesAndEmptyKeys()
        {
            // Exactly MainPageLimit keys flagged false plus one key flagged true passes with no
            // problems. So the cap is inclusive and true-flagged keys don't count toward it.
            var keys = Enumerable.Range(0, SettingRules.MainPageLimit).Select(i => new KeyValuePair<string, bool>("k" + i, false)).ToList();
            keys.Add(new KeyValuePair<string, bool>("adv", true));
            Assert.Empty(SettingRules.CheckPage("m", keys));
            // K0 differs from k0 only in case and is not reported as a duplicate. It only raises
            // the main-page count to MainPageLimit + 1, which the message gives as 21. The
            // repeated adv and the empty key make the other two problems.
            keys.Add(new KeyValuePair<string, bool>("K0", false));
            keys.Add(new KeyValuePair<string, bool>("adv", true));
            keys.Add(new KeyValuePair<string, bool>("", true));
            var problems = SettingRules.CheckPage("m", keys);
            Assert.Equal(3, problems.Count);
            Assert.Contains(problems, p => p.Contains("21 main-page"));
            Assert.Contains(problems, p => p.Contains("'adv' more than once"));
            Assert.Contains(problems, p => p.Contains("empty key"));
            // Dependency values compare ignoring case. A null expected value always shows, while a
            // null actual value does not match an empty expected one.
            Assert.True(SettingRules.DependencyVisible("ON", "on"));
            Assert.True(SettingRules.DependencyVisible("x", null));
            Assert.False(SettingRules.DependencyVisible(null, ""));
            // Scroll position is reset only when the two keys differ, and case counts: a and A
            // differ.
            Assert.False(SettingRules.ShouldResetScroll("a", "a"));
            Assert.True(SettingRules.ShouldResetScroll("a", "A"));
        }

        [Fact]
        public void RowsDifferResetAndExplainTheirDefault()
        {
            // With the first flag false, On and on count as different. With it true, no difference
            // is reported even for a and b.
            Assert.True(SettingRowRules.Differs(false, "On", "on"));
            Assert.False(SettingRowRules.Differs(true, "a", "b"));
            // Reset returns true only with the first flag set and the second clear. Across all
            // four calls the server and local callbacks each ran once, and the two successful
            // calls differ only in the third flag.
            int server = 0, local = 0;
            Assert.False(SettingRowRules.Reset(true, true, true, () => server++, () => local++));
            Assert.False(SettingRowRules.Reset(false, false, false, () => server++, () => local++));
            Assert.True(SettingRowRules.Reset(true, false, true, () => server++, () => local++));
            Assert.True(SettingRowRules.Reset(true, false, false, () => server++, () => local++));
            Assert.Equal((1, 1), (server, local));
            // The name is trimmed and put above the default line, and an empty default reads
            // (empty). A null name leaves only the default line. The third flag set returns the
            // name alone.
            Assert.Equal("Rows per chest\nDefault: (empty)", SettingRowRules.Tip(" Rows per chest ", "", false));
            Assert.Equal("Default: 4", SettingRowRules.Tip(null, "4", false));
            Assert.Equal("Press", SettingRowRules.Tip("Press", "4", true));
        }

        [Fact]
        public void SearchNeedsEveryTermCountsPerPageAndMarksMergedSpans()
        {
            // The query is split on whitespace and matched ignoring case. Every term must appear
            // but order does not matter. In the next line, pins is missing from the text, so the
            // row fails.
            Assert.True(SearchRules.Matches("Show Map Pins", "  pins   MAP "));
            Assert.False(SearchRules.Matches("Show Map", "map pins"));
            // A blank query counts no hits and gives empty hit text, however many hits are passed
            // in.
            Assert.Equal(0, SearchRules.Count(new[] { "a" }, "   "));
            Assert.Equal("", SearchRules.HitText(" ", 4));
            // The title uses the singular for exactly 1, and a negative count is shown as 0
            // results.
            Assert.Equal("1 result", SettingSearchRules.ResultsTitle(1));
            Assert.Equal("0 results", SettingSearchRules.ResultsTitle(-3));
            Assert.False(SettingSearchRules.Hit("Anything", ""));
            // Extra texts after the label are searched too, so faster is found in the description
            // alone.
            Assert.True(SettingSearchRules.Hit("Speed", "faster", "Makes you faster"));
            var rows = new[]
            {
                new SettingSearchRules.Row("hud", "Show compass"),
                new SettingSearchRules.Row("hud", "Compass size"),
                new SettingSearchRules.Row("map", "Pins", "compass pins"),
                new SettingSearchRules.Row("map", "Zoom"),
            };
            // Counts are grouped by page: both hud rows name compass, while map gets 1 only
            // through the description of Pins. Zoom adds nothing, so the total is 3.
            var counts = SettingSearchRules.Counts(rows, "compass");
            Assert.Equal(2, counts.Single(c => c.Key == "hud").Value);
            Assert.Equal(1, counts.Single(c => c.Key == "map").Value);
            Assert.Equal(3, SettingSearchRules.Total(rows, "compass"));
            // The matches of aa at 0 and 1 overlap and merge into one marked span covering aaa.
            Assert.Equal("[aaa]b", SettingSearchRules.Mark("aaab", "aa", "[", "]"));
            // The terms map (0 to 2), p (2 and, ignoring case, 3) and pin (3 to 5) touch or
            // overlap, so they merge into one span over MapPin. The s and x stay unmarked.
            Assert.Equal("[MapPin]s x", SettingSearchRules.Mark("MapPins x", "p pin map", "[", "]"));
            Assert.True(SearchRules.Before(new[] { 0, 1 }, new[] { 0, 1, 0 }));
            Assert.Equal(1, SearchRules.Top(new[] { new[] { 0 }, new[] { 2 }, new[] { 3 } }, new[] { false, false, true }));
        }

        [Fact]
        public void WindowOrdersPagesOpensTheWantedOneAndArrangesFolds()
        {
            // The hidden source, whose third argument is false, gets no page. The ordinary sources
            // alpha and zeta come in title order between the fixed general, hud and keys pages and
            // the trailing core, cheats and dev pages. zeta keeps its own page even with hud set.
            var pages = SettingsViewRules.Pages(new[]
            {
                new ViewSource("dev", "Dev", true),
                new ViewSource("zeta", "zeta", true, hud: true),
                new ViewSource("core", "Core", true),
                new ViewSource("alpha", "Alpha", true),
                new ViewSource("hidden", "Hidden", false, general: true),
                new ViewSource("cheats", "Cheats", true),
            }, true, 3);
            Assert.Equal(new[] { "general", "hud", "keys", "alpha", "zeta", "core", "cheats", "dev", "other" }, pages.Select(p => p.Id));
            Assert.Equal("Server", pages.Single(p => p.Id == "core").Title);
            // The trailing other page exists because the second argument is true, and its Count is
            // the last argument, 3.
            Assert.Equal(3, pages.Last().Count);
            Assert.DoesNotContain(SettingsViewRules.Pages(new[] { new ViewSource("a", "A", true) }, false, 0), p => p.Id == "other");
            // The wanted page id is used when it exists; otherwise the fallback is used, and with
            // neither given the result is general.
            Assert.Equal("zeta", SettingsViewRules.Resolve(pages, "zeta", "alpha"));
            Assert.Equal("alpha", SettingsViewRules.Resolve(pages, "gone", "alpha"));
            Assert.Equal("general", SettingsViewRules.Resolve(pages, null, null));
            Assert.True(SettingsViewRules.HasOwnPage("core", false, true));
            Assert.False(SettingsViewRules.HasOwnPage("mod", false, true));
            Assert.False(SettingsViewRules.Segmented(1));
            // SegmentedLimit itself still counts as segmented, so the limit is inclusive.
            Assert.True(SettingsViewRules.Segmented(SettingsViewRules.SegmentedLimit));
            Assert.False(SettingsViewRules.ShowsFold(2, true));
            Assert.True(SettingsViewRules.ShowsAdvanced(2, false, true));

            // The fold header, with Row -1 and a Count of 2, takes the place of the first A row
            // and gathers rows 1 and 3 under it. The unfolded row 2 follows after them.
            var list = SettingsViewRules.Arrange(new[] { "", "A", "", "A" }, f => f == "A");
            Assert.Equal(new[] { 0, -1, 1, 3, 2 }, list.Select(e => e.Row));
            Assert.Equal(2, list[1].Count);
            // With no predicate, the two A rows come back as a single entry.
            Assert.Equal(2, SettingsViewRules.Arrange(new[] { "A", "A" }, null).Count + 1);
            // The repeated declaration of A is not reported, C is reported once though two rows
            // name it, and a row with an empty fold name is ignored.
            var problems = SettingsViewRules.FoldProblems(new[] { "A", "B", "A" }, new[] { "A", "C", "C", "" });
            Assert.Equal(new[] { "fold 'B' has no rows", "row names fold 'C' which does not exist" }, problems);
        }

        [Fact]
        public void OpenedFoldScrollsIntoViewWithinRange()
        {
            // The figures fit content 1000, viewport 400, fold top 450, fold height 100 and scroll
            // 100. The fold ends at 550, past the visible bottom at 500, so the scroll becomes 550
            // − 400 = 150. A fold above the view scrolls to its top at 50, and one already inside
            // keeps 100.
            Assert.Equal(150, SettingsViewRules.FoldScroll(1000, 400, 450, 100, 100, 0));
            Assert.Equal(50, SettingsViewRules.FoldScroll(1000, 400, 50, 100, 100, 0));
            Assert.Equal(100, SettingsViewRules.FoldScroll(1000, 400, 150, 100, 100, 0));
            // A fold taller than the viewport is scrolled to its top. The scroll is capped at 1000
            // − 400 = 600.
            Assert.Equal(300, SettingsViewRules.FoldScroll(1000, 400, 300, 500, 100, 0));
            Assert.Equal(600, SettingsViewRules.FoldScroll(1000, 400, 900, 450, 100, 0));
            // A last argument of 100 adds room below the fold: 550 + 100 − 400 = 250. Content
            // shorter than the viewport always gives 0.
            Assert.Equal(250, SettingsViewRules.FoldScroll(1000, 400, 450, 100, 100, 100));
            Assert.Equal(0, SettingsViewRules.FoldScroll(300, 400, 450, 100, 100, 0));
            Assert.Equal(0, SettingsViewRules.BodyHeight(SettingsViewRules.Height, 1, 0));
        }

        [Fact]
        public void ForeignOverlayTakesOnlyMatchingServerValuesAndRemembersOriginals()
        {
            var current = new Dictionary<string, object> { ["Speed"] = 7, ["Name"] = "x", ["Gone"] = 1 };
            var originals = new Dictionary<string, object> { ["Speed"] = 3 };
            var server = new Dictionary<string, object> { ["Speed"] = 9, ["Name"] = 5, ["Extra"] = 1 };
            // Speed takes the server's 9. Name keeps x because the server's value is an int, not a
            // string. Extra is not added because the current config lacks it.
            var next = ForeignOverrideRules.Transition(current, server, originals);
            Assert.Equal(9, next["Speed"]);
            Assert.Equal("x", next["Name"]);
            Assert.False(next.ContainsKey("Extra"));
            // The remembered original for Speed stays 3 instead of becoming the current 7, so an
            // earlier original is never overwritten.
            Assert.Equal(new Dictionary<string, object> { ["Speed"] = 3 }, originals);
            Assert.False(ForeignOverrideRules.ShouldOverride(true, false, true));
            // The sender must match the expected id, and an id of 0 is refused even when both
            // sides are 0.
            Assert.False(ForeignOverrideRules.AcceptSender(true, false, 4, 5));
            Assert.True(ForeignOverrideRules.AcceptSender(true, false, 5, 5));
            Assert.False(ForeignOverrideRules.AcceptSender(true, false, 0, 0));
            // TryConvert parses text into the requested type and fails on text that is not a
            // number.
            Assert.True(ForeignConfigRules.TryConvert("12", typeof(int), out object v));
            Assert.Equal(12, v);
            Assert.False(ForeignConfigRules.TryConvert("twelve", typeof(int), out _));
        }
    }
}
