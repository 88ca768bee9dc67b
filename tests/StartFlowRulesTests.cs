/*
 * Pins down the start-screen rules: which worlds may be entered, how world rows are described,
 * named, filtered and remembered, how the panel fits the screen, how removal prompts are answered,
 * how the selection follows a world as the list changes, and how server rows are tabbed, described
 * and addressed. The removal and selection tests keep state in one StartFlowRemovalRules or
 * StartSelectionRules instance across calls. Their assertions rely on running in the order
 * written.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class StartFlowRulesTests
    {
        /// <summary>
        /// F serves as the file and display text and S as the source, which defaults to 2.
        /// </summary>
        sealed class W { public string F; public int S; public W(string f, int s = 2) { F = f; S = s; } }

        /// <summary>
        /// Both the first and third selectors read F, so an entry's file and its other key are the
        /// same string in these tests.
        /// </summary>
        static StartSelectionRules<W> Rules() => new StartSelectionRules<W>(w => w.F, w => w.S, w => w.F);

        [Fact]
        public void WorldListEnterFilterAndNamingRules()
        {
            Assert.True(StartFlowRules.CanEnter(true, false, false, false, true));
            Assert.False(StartFlowRules.CanEnter(true, false, true));
            Assert.False(StartFlowRules.CanEnter(false, true, true, false));
            Assert.True(StartFlowRules.CanEnter(false, false, true, true));
            // A save error replaces the seed text and is joined to the third part with a vertical
            // bar. An empty error with a null third part leaves only the seed.
            Assert.Equal("Save error: bad | hard", StartFlowRules.WorldDetail("s", "bad", "hard"));
            Assert.Equal("Seed: s", StartFlowRules.WorldDetail("s", "", null));
            // The name must be plain letters and digits: ö and a space are refused, and so is a
            // four-character name.
            Assert.True(StartFlowRules.NewWorldReady("World1"));
            Assert.False(StartFlowRules.NewWorldReady("Wörld1"));
            Assert.False(StartFlowRules.NewWorldReady("My World"));
            Assert.False(StartFlowRules.NewWorldReady("abcd"));
            // A null file never counts as the same world, and equal files with different sources
            // do not either.
            Assert.False(StartFlowRules.SameWorld(null, 2, null, 2));
            Assert.False(StartFlowRules.SameWorld("a", 2, "a", 4));
            // The named world's index is returned, or 0 when it is missing, or -1 when the list is
            // empty.
            Assert.Equal(1, StartFlowRules.LastWorld(new[] { "a", "b" }, "b"));
            Assert.Equal(0, StartFlowRules.LastWorld(new[] { "a" }, "z"));
            Assert.Equal(-1, StartFlowRules.LastWorld(new string[0], "z"));
            // Every name contains a when case is ignored, so all four match. They come back
            // ordered by name with case ignored, which puts beta at 0 before Beta at 3. The query
            // ta keeps only the two betas.
            Assert.Equal(new[] { 2, 0, 3, 1 }, StartFlowRules.Filter(new[] { "beta", "gamma", "Alpha", "Beta" }, "A"));
            Assert.Equal(new[] { 0, 3 }, StartFlowRules.Filter(new[] { "beta", "gamma", "Alpha", "Beta" }, "ta"));
            Assert.Equal(new[] { 2, 0, 3, 1 }, StartFlowRules.Filter(new[] { "beta", "gamma", "Alpha", "Beta" }, "A"));
            Assert.Equal(new[] { 0, 3 }, StartFlowRules.Filter(new[] { "beta", "gamma", "Alpha", "Beta" }, "ta"));
            // A known requested tab is kept, and anything else falls back to worlds.
            Assert.Equal("servers", StartFlowRules.Tab("other", "servers"));
            Assert.Equal("worlds", StartFlowRules.Tab("other", "x"));
            // The file name is added in brackets only when it differs from the display name.
            Assert.Equal("Home (home2)", StartFlowRules.WorldName("Home", "home2"));
            Assert.Equal("Home", StartFlowRules.WorldName("Home", "Home"));
            Assert.False(StartFlowRules.CanRefresh(1));
            Assert.True(StartFlowRules.CanRefresh(double.NaN));
            Assert.True(StartFlowRules.CanForget(true, false, true));
            // Moving the colon from one part to the next changes the signature, so the parts
            // cannot run into each other.
            Assert.NotEqual(StartFlowRules.ServerSignature("a:1", "b", 1, 2, true), StartFlowRules.ServerSignature("a", "1:b", 1, 2, true));
            Assert.Equal(-1, StartFlowRules.VisibleSelection("x", new[] { "a" }));
        }

        [Fact]
        public void PanelFitsUnderTheBackRowAndWithinSixtyPercent()
        {
            // PanelBottom adds 56 to the value passed in: 30 gives 86, and NaN counts as 0, giving
            // 56.
            Assert.Equal(86f, StartFlowRules.PanelBottom(30));
            Assert.Equal(56f, StartFlowRules.PanelBottom(float.NaN));
            // The limit is 60% of the height, so 1000 gives 600. A non-finite height gives 0, and
            // so does a height of 100, too small to hold anything under a bottom of 86.
            Assert.Equal(600f, StartFlowRules.PanelLimit(1000, 86));
            Assert.Equal(0f, StartFlowRules.PanelLimit(float.PositiveInfinity, 86));
            Assert.Equal(0f, StartFlowRules.PanelLimit(100, 86));
            // With a limit of 600 and 200 taken, the list may grow to 400. So 500 is cut to 400,
            // while 50 is raised to the 130 floor that a NaN floor input also yields.
            Assert.Equal(130f, StartFlowRules.ListHeight(1000, 200, 50, 86));
            Assert.Equal(400f, StartFlowRules.ListHeight(1000, 200, 500, 86));
            Assert.Equal(130f, StartFlowRules.ListHeight(1000, 200, 50, 86, float.NaN));
            Assert.Equal(60f, StartFlowRules.ListFloor(40));
            Assert.Equal(130f, StartFlowRules.ListFloor(float.NaN));
            // The delta is subtracted: 0.1 − 0.016 = 0.084. The flag restarts the countdown at
            // FitSeconds, and a negative delta leaves the value unchanged.
            Assert.Equal(0.084f, StartFlowRules.FitLeft(0.1f, false, 0.016f), 4);
            Assert.Equal(StartFlowRules.FitSeconds, StartFlowRules.FitLeft(0.01f, true, 1));
            Assert.Equal(0.05f, StartFlowRules.FitLeft(0.05f, false, -1));
            // For a height of 1000 and a bottom of 86, scrolling starts between 540 and 541.
            Assert.True(StartFlowRules.NeedsPanelScroll(1000, 541, 86));
            Assert.False(StartFlowRules.NeedsPanelScroll(1000, 540, 86));
        }

        [Fact]
        public void RemovalAnswersOnlyTheLatestPromptForTheSameEntry()
        {
            var removal = new StartFlowRemovalRules<W>();
            var a = new W("a");
            var list = new[] { new W("z"), a };
            // Asking again for the same entry supersedes the first token. Only the second token is
            // answered, with the entry's index 1, and only once.
            int first = removal.Ask(a, "a", 2);
            int second = removal.Ask(a, "a", 2);
            Assert.Equal(-1, removal.Accept(first, list, w => w.F, w => w.S, 2));
            Assert.Equal(1, removal.Accept(second, list, w => w.F, w => w.S, 2));
            Assert.Equal(-1, removal.Accept(second, list, w => w.F, w => w.S, 2));
            int third = removal.Ask(a, "a", 2);
            // A null in place of the source 2 given to Ask matches nothing.
            Assert.Equal(-1, removal.Accept(third, list, w => w.F, w => w.S, null));
            int fourth = removal.Ask(a, "a", 2);
            // A separate W with the same file and source does not satisfy the prompt, so the asked
            // instance itself must still be listed.
            Assert.Equal(-1, removal.Accept(fourth, new[] { new W("a") }, w => w.F, w => w.S, 2));
            int fifth = removal.Ask(a, "a", 2);
            // Cancel voids the outstanding token even though the entry is still listed.
            removal.Cancel();
            Assert.Equal(-1, removal.Accept(fifth, list, w => w.F, w => w.S, 2));
        }

        [Fact]
        public void SelectionFollowsFileAndSourceAndAdoptsTheNeighbourAfterRemoval()
        {
            var rules = Rules();
            var list = new List<W> { new W("a", 2), new W("b", 2), new W("b", 4) };
            rules.Open(new StartSaveIdentity { File = "b", Source = 4 });
            // Selection matches both file and source, so b with source 4 picks the third entry
            // over b with source 2.
            Assert.Same(list[2], rules.Selected(list));
            Assert.Equal(2, rules.AppliedIndex(list));
            list.RemoveAt(2);
            Assert.Null(rules.Selected(list));
            // Out-of-range neighbour indexes are clamped: 5 takes the last entry and -3 the first.
            // Taking one marks the choice as picked.
            Assert.Same(list[1], rules.TakeNeighbor(list, 5));
            Assert.True(rules.Capture().Picked);
            Assert.Same(list[0], rules.TakeNeighbor(list, -3));
            Assert.Null(rules.TakeNeighbor(new W[0], 0));
            // An empty list yields no neighbour and clears the remembered file.
            Assert.Null(rules.Capture().File);
            // A chosen entry hidden by the filter has its index appended so it stays visible. A
            // look-alike instance that is not in the list adds nothing.
            Assert.Equal(new[] { 1, 0 }, StartSelectionRules<W>.KeepChoiceVisible(list, new[] { 1 }, list[0]));
            Assert.Equal(new[] { 1 }, StartSelectionRules<W>.KeepChoiceVisible(list, new[] { 1 }, new W("a")));

            // The refusal names the first failing check. Identical character and source inputs on
            // both sides give null, meaning the start may go ahead.
            Assert.Equal("no world is chosen", StartSelectionRules<W>.StartRefusal(null, false, null, 0, null, 0));
            Assert.Contains("no longer listed", StartSelectionRules<W>.StartRefusal("w", false, null, 0, null, 0));
            Assert.Contains("handed character none", StartSelectionRules<W>.StartRefusal("w", true, "c", 2, null, 2));
            Assert.Contains("handed character c", StartSelectionRules<W>.StartRefusal("w", true, "c", 2, "c", 4));
            Assert.Null(StartSelectionRules<W>.StartRefusal("w", true, "c", 2, "c", 2));
            // The step is clamped to the list of 2. A true first flag keeps the current index.
            Assert.Equal(1, StartSelectionRules<W>.Step(false, 1, 1, 2));
            Assert.Equal(0, StartSelectionRules<W>.Step(true, 0, 1, 2));
            Assert.Equal(1, StartSelectionRules<W>.Step(false, 0, 1, 2));
            Assert.Equal(0, StartSelectionRules<W>.Step(false, 0, -1, 2));

            var handed = new W("h");
            var refreshed = new List<W> { new W("x") };
            // The handed world is missing from the refreshed list, so it is appended there and
            // returned. With the flag false, the refreshed candidate is returned instead.
            Assert.Same(handed, StartFlowRules.KeepHandedWorld(true, handed, refreshed[0], refreshed, (p, q) => p.F == q.F));
            Assert.Same(handed, refreshed[1]);
            Assert.Same(refreshed[0], StartFlowRules.KeepHandedWorld(false, handed, refreshed[0], refreshed, (p, q) => p.F == q.F));
            // A matching listed world is still refused when the last predicate rejects it.
            Assert.Null(StartSelectionRules<W>.Handoff(handed, new[] { new W("h") }, (p, q) => p.F == q.F, w => false));
        }

        [Fact]
        public void RememberedSelectionRefusesDamageAndServerRowsFollowTheirRules()
        {
            var memory = new StartSelectionMemory { World = new StartSaveIdentity { File = "w", Source = 4 } };
            Assert.Equal("w", StartSelectionMemory.FromJson(memory.ToJson()).World.File);
            // Reading refuses source 3, a version 2 record without a world, a missing version with
            // a null world and a bare null. All but one of these raise FormatException.
            Assert.Throws<FormatException>(() => StartSelectionMemory.FromJson("{\"Version\":1,\"World\":{\"File\":\"w\",\"Source\":3}}"));
            Assert.Throws<FormatException>(() => StartSelectionMemory.FromJson("{\"Version\":2}"));
            Assert.ThrowsAny<Exception>(() => StartSelectionMemory.FromJson("{\"World\":null}"));
            Assert.Throws<FormatException>(() => StartSelectionMemory.FromJson("null"));

            // A tab index past the end is clamped to 0, and an empty list has no tab.
            Assert.Equal(0, StartServerRules.Tab(5, 3));
            Assert.Equal(-1, StartServerRules.Tab(0, 0));
            // From 0 in a list of 3, only a step of 1 gives a target; -1 and 2 give none.
            Assert.Equal(-1, StartServerRules.MoveTarget(0, -1, 3));
            Assert.Equal(-1, StartServerRules.MoveTarget(0, 2, 3));
            Assert.Equal(1, StartServerRules.MoveTarget(0, 1, 3));
            Assert.Equal("3 / 10", StartServerRules.Players(true, 3, 10));
            Assert.Equal("", StartServerRules.Players(false, 3, 10));
            // The version, the incompatibility token and the crossplay token are joined with
            // middle dots.
            Assert.Equal("v · $error_incompatibleversion · $menu_crossplayserver", StartServerRules.Details(true, true, "v", true));
            Assert.False(StartServerRules.VersionMismatch(true, 0, "v", "v"));
            Assert.True(StartServerRules.VersionMismatch(true, StartServerRules.GameNetworkVersion + 1, "v", "v"));
            Assert.False(StartServerRules.VersionMismatch(true, StartServerRules.GameNetworkVersion + 1, "v", "w"));
            // Surrounding spaces are trimmed. An inner space or an empty address is refused.
            Assert.True(StartServerRules.TryAddress(" example.com:2456 ", out string address));
            Assert.Equal("example.com:2456", address);
            Assert.False(StartServerRules.TryAddress("exa mple.com:2456", out _));
            Assert.False(StartServerRules.TryAddress("", out _));
        }
    }
}
