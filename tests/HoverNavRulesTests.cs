/*
 * Drives UI rules for hover-name acceptance, settings pad navigation links, popup placement and
 * menu cancel presses. Each fact uses literal values, plus a callback that records the links.
 */
using System.Collections.Generic;
using CyriBex.Core;
using CyriBex.UI;
using Xunit;

namespace CyriBex.Tests
{
    public class HoverNavRulesTests
    {
        [Fact]
        public void HoverNamesRefuseTokensTagsAndThePrefabNameWithOrWithoutClone()
        {
            // A name equal to the prefab name, ignoring case and a trailing (Clone), is refused. A
            // different name, a [Clone] suffix or a null prefab name passes, but $ tokens,
            // bracketed tags and blank text fail.
            Assert.False(HudResourceRules.HasDisplayName("Bench", "Bench(Clone)"));
            Assert.False(HudResourceRules.HasDisplayName("Bench", "BENCH(Clone)"));
            Assert.False(HudResourceRules.HasDisplayName("bench", "Bench"));
            Assert.True(HudResourceRules.HasDisplayName("Workbench", "Bench(Clone)"));
            Assert.True(HudResourceRules.HasDisplayName("Bench", "Benchy(Clone)"));
            Assert.True(HudResourceRules.HasDisplayName("Bench", "Bench[Clone]"));
            Assert.True(HudResourceRules.HasDisplayName("Bench", null));
            Assert.False(HudResourceRules.HasDisplayName("$piece_bench", null));
            Assert.False(HudResourceRules.HasDisplayName("[tag]", null));
            Assert.False(HudResourceRules.HasDisplayName("  ", null));
        }

        [Fact]
        public void SettingsPadMapLinksSideRowsAndSearchWithEdgesLeadingToThemselves()
        {
            var links = new Dictionary<string, string>();
            // Each element's left, right, up and down targets are stored as one comma-joined
            // string.
            void Link(string e, string l, string r, string u, string d) => links[e] = l + "," + r + "," + u + "," + d;
            var rows = new List<IReadOnlyList<string>> { new[] { "a", "b" }, new[] { "c" } };
            SettingsNavigationRules.Link(new[] { "s0", "s1" }, rows, "sel", "q", Link);
            // Side entries step right into the first cell and up to search. First-column cells
            // step left to sel, and an edge with nothing beyond leads back to the element itself.
            Assert.Equal("s0,a,q,s1", links["s0"]);
            Assert.Equal("s1,a,s0,s1", links["s1"]);
            Assert.Equal("sel,b,q,c", links["a"]);
            Assert.Equal("a,b,q,c", links["b"]);
            Assert.Equal("sel,c,a,c", links["c"]);
            Assert.Equal("sel,q,q,a", links["q"]);
            links.Clear();
            // With no rows, the side entry's right goes to search, and search keeps only its left
            // link to sel.
            SettingsNavigationRules.Link(new[] { "s0" }, new List<IReadOnlyList<string>>(), "sel", "q", Link);
            Assert.Equal("s0,q,q,s0", links["s0"]);
            Assert.Equal("sel,q,q,q", links["q"]);
            var headers = new[] { "A", "H" };
            // The header instance is returned only when the flag is set and both keys name it.
            Assert.Same(headers[1], SettingsNavigationRules.FoldFocus(true, "H", "H", headers, h => h));
            Assert.Null(SettingsNavigationRules.FoldFocus(false, "H", "H", headers, h => h));
            Assert.Null(SettingsNavigationRules.FoldFocus(true, "A", "H", headers, h => h));
        }

        [Fact]
        public void HoverPopupSitsAboveItsAnchorWithinBoundsAndBesideOnTheRoomierSide()
        {
            // The popup is centred on x (100 - 40/2 = 80) and clamped into 0..300 by 0..200, so
            // (10, 190) ends at (0, 180).
            Assert.Equal((80f, 56f), HoverNameRules.Place(100f, 50f, 40f, 20f, 0f, 0f, 300f, 200f));
            Assert.Equal((0f, 180f), HoverNameRules.Place(10f, 190f, 40f, 20f, 0f, 0f, 300f, 200f));
            // Beside uses 206 on the right when it fits and 14 on the left otherwise. When neither
            // side fits the whole 80, the third value shrinks to 44.
            Assert.Equal((206f, 40f, 80f), HoverNameRules.Beside(100f, 200f, 50f, 80f, 20f, 0f, 0f, 400f, 300f));
            Assert.Equal((14f, 40f, 80f), HoverNameRules.Beside(100f, 200f, 50f, 80f, 20f, 0f, 0f, 250f, 300f));
            Assert.Equal((206f, 40f, 44f), HoverNameRules.Beside(50f, 200f, 50f, 80f, 20f, 0f, 0f, 250f, 300f));
            Assert.True(HoverNameRules.Replaces(false));
            Assert.False(HoverNameRules.Replaces(true));
        }

        [Fact]
        public void MenuCancelHoldsThisMenusPressWhileOpenAndInTheFrameThatClosedIt()
        {
            // Only presses for the open menu are blocked. After Close(10), frame 10 stays blocked
            // and 11 passes. A Close(12) with nothing open leaves the recorded frame at 10.
            var rules = new MenuCancelRules();
            object menu = new object(), other = new object();
            Assert.True(rules.Allow(true, menu, 1));
            rules.Open(menu);
            Assert.False(rules.Allow(true, menu, 1));
            Assert.True(rules.Allow(true, other, 1));
            Assert.True(rules.Allow(true, null, 1));
            Assert.False(rules.Allow(false, other, 1));
            rules.Close(10);
            Assert.False(rules.Allow(true, menu, 10));
            Assert.True(rules.Allow(true, menu, 11));
            rules.Close(12);
            Assert.True(rules.Allow(true, menu, 12));
            Assert.False(rules.Allow(true, menu, 10));
        }
    }
}
