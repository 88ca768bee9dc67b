/*
 * Tests the pure rule classes behind the pause and title menus: the clock and age texts on the
 * pause cards, player lines, when the menu holds the game, where mod buttons go in menu lists, how
 * native screens are reskinned, which log lines are filtered, and what the loading-screen folder
 * accepts. Each call takes plain values, so the cases run without the game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class MenusRulesTests
    {
        [Fact]
        public void PauseCardsReadClockAgeAndPlayersAndHoldOnlyASoloGame()
        {
            // Clock reads a fraction of a day as hours and minutes, cut down rather than rounded:
            // 0.6583 × 24 = 15.799 h, and 0.799 h is 47.9 min, giving 15:47. Values outside 0 to 1
            // wrap, so 1.25 and -0.75 read like 0.25, 6:00.
            Assert.Equal("15:47", PauseRules.Clock(0.6583f));
            Assert.Equal("6:00", PauseRules.Clock(0.25f));
            Assert.Equal("6:00", PauseRules.Clock(1.25f));
            Assert.Equal("6:00", PauseRules.Clock(-0.75f));
            // 0.0132 of a day is 19.0 minutes, hence 0:19.
            Assert.Equal("0:19", PauseRules.Clock(0.0132f));
            Assert.Equal("3 · 0:19", PauseRules.DayLine(3, 0.0132f));
            Assert.Equal("1.0.1 · 1 mod", PauseRules.SuiteValue("1.0.1", 1));
            // A negative mod count shows as zero.
            Assert.Equal("0 mods", PauseRules.ModCount(-2));
            // Ages round down: 59 s is just now, 119 s is 1 min and 7199 s is 1 h, while NaN gives
            // empty text.
            Assert.Equal("Just now", PauseRules.SavedAgo(59));
            Assert.Equal("1 min ago", PauseRules.SavedAgo(119));
            Assert.Equal("1 h ago", PauseRules.SavedAgo(7199));
            Assert.Equal("", PauseRules.SavedAgo(double.NaN));
            // A host line shows only Host; your own line shows You rather than a distance; 11000 m
            // is written as 11 km; a negative ping is left out; and a false second flag hides the
            // distance.
            Assert.Equal("Host", PauseRules.PlayerMeta(true, true, 5, true, 3));
            Assert.Equal("You · 42 ms", PauseRules.PlayerMeta(true, true, 5, false, 42));
            Assert.Equal("11 km · 42 ms", PauseRules.PlayerMeta(false, true, 11000, false, 42));
            Assert.Equal("350 m", PauseRules.PlayerMeta(false, true, 350, false, -1));
            Assert.Equal("42 ms", PauseRules.PlayerMeta(false, false, 350, false, 42));
            // The player list scrolls once the rows exceed PlayerRows, not at that count.
            Assert.False(PauseRules.PlayersScroll(PauseRules.PlayerRows));
            Assert.True(PauseRules.PlayersScroll(PauseRules.PlayerRows + 1));
            // With every flag set, the game is held at a count of 0 but not at 1.
            Assert.True(MenuPauseRules.Holds(true, true, true, 0));
            Assert.False(MenuPauseRules.Holds(true, true, true, 1));
            Assert.False(MenuPauseRules.Release(true, true));
            Assert.False(MenuPauseRules.Release(false, false));
        }

        [Fact]
        public void MenuEntriesAnchorUnderSettingsAndNativeSkinsKeepWarningsAndControls()
        {
            // On the title, Mods moves to just after settings; on the pause list, a CyriBex entry
            // is added at the end; InsertAfter appends when its anchor x is absent.
            Assert.Equal(new[] { "settings", "Mods", "Quit" }, MenuButtonRules.TitleOrder(new[] { "settings", "Quit", "Mods" }));
            Assert.Equal(new[] { "Resume", "Quit", "CyriBex" }, MenuButtonRules.PauseOrder(new[] { "Resume", "Quit" }));
            Assert.Equal(new[] { "mods", "A" }, MenuButtonRules.InsertAfter(new[] { "mods" }, "x", "A"));
            Assert.False(MenuButtonRules.IsPressed(true, false, false));
            Assert.True(MenuButtonRules.IsPressed(false, false, true));

            // ImageRole weighs both the object name and the sprite name: dropdown lists and
            // woodpanel sprites are panels, braid sprites are decoration, Selected is an inset and
            // Value a field, and null names are preserved.
            Assert.Equal(NativeImageRole.Panel, NativeSkinRules.ImageRole("dropdown list", null, true));
            Assert.Equal(NativeImageRole.Preserve, NativeSkinRules.ImageRole("bkg", null, true));
            Assert.Equal(NativeImageRole.Decoration, NativeSkinRules.ImageRole("Bkg", "braid_left", false));
            Assert.Equal(NativeImageRole.Inset, NativeSkinRules.ImageRole("Selected", null, false));
            Assert.Equal(NativeImageRole.Field, NativeSkinRules.ImageRole("Value", null, false));
            Assert.Equal(NativeImageRole.Panel, NativeSkinRules.ImageRole("x", "woodpanel", false));
            Assert.Equal(NativeImageRole.Preserve, NativeSkinRules.ImageRole(null, null, false));
            // Heading matches a _topic suffix, not the word anywhere in the name.
            Assert.True(NativeSkinRules.Heading("Item_topic"));
            Assert.False(NativeSkinRules.Heading("topical"));
            Assert.False(NativeSkinRules.KeepsColour("label", 0.8f, 0.7f, 0.65f));
            Assert.False(NativeSkinRules.KeepsColour("label", 1, 0.6f, 0));
            Assert.True(NativeSkinRules.KeepsColour("label", 1, 0.2f, 0));
            Assert.True(NativeSkinRules.KeepsColour("label", 1, 1, 0));
            Assert.True(NativeSkinRules.KeepsColour("label", 0, 0, 1));
            Assert.False(NativeSkinRules.StylesText(NativeSkinScope.Buttons, true, false));
            Assert.True(NativeSkinRules.StylesText(NativeSkinScope.Buttons, false, true));
            Assert.True(NativeSkinRules.StylesText(NativeSkinScope.Chrome, true, false));
            Assert.False(NativeSkinRules.StylesImages(NativeSkinScope.Buttons));
            Assert.False(NativeSkinRules.Refont(true, false, 40, 36));
            Assert.True(NativeSkinRules.Refont(false, false, 40, 36));
            Assert.Equal(RequirementTone.Short, NativeSkinRules.RequirementInk(0.99f, 0.01f, 0));
            Assert.Equal(RequirementTone.Enough, NativeSkinRules.RequirementInk(1, 1, 1));
            Assert.Equal(RequirementTone.Other, NativeSkinRules.RequirementInk(1, 0.5f, 0));
            Assert.Equal(5, NativeSkinRules.State(true, false, true, false));
        }

        [Fact]
        public void LogNoiseIsFilteredOnlyByItsLeadingText()
        {
            // Noise is recognised by a line's opening text, so a Player line about pickup is noise
            // but one about dying isn't; null is never noise.
            Assert.True(NativeLogNoiseRules.IsNoise("Suport time 12"));
            Assert.True(NativeLogNoiseRules.IsNoise("Player Ragnar wants to pickup Wood"));
            Assert.False(NativeLogNoiseRules.IsNoise("Player Ragnar died"));
            Assert.False(NativeLogNoiseRules.IsNoise("x hit mine rock 3"));
            Assert.False(NativeLogNoiseRules.IsNoise(null));
        }

        [Fact]
        public void LoadingFolderAcceptsOnlySaneImagesAndOwnsOnlyItsTips()
        {
            byte[] png = new byte[24];
            new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 32, 0, 0, 0, 16, 0 }.CopyTo(png, 0);
            Assert.True(LoadingFolderRules.ImageHeader(png));
            png[18] = 0x40;
            png[22] = 0x40;
            Assert.False(LoadingFolderRules.ImageHeader(png));
            png[16] = 0x80;
            Assert.False(LoadingFolderRules.ImageHeader(png));
            byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0, 4, 0, 0, 0xFF, 0xC0, 0, 8, 8, 1, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0 };
            Assert.True(LoadingFolderRules.ImageHeader(jpeg));
            jpeg[9] = 0xC4;
            Assert.False(LoadingFolderRules.ImageHeader(jpeg));
            Assert.False(LoadingFolderRules.ImageHeader(new byte[10]));
            Assert.True(LoadingFolderRules.Dimensions(8192, 4096));
            Assert.False(LoadingFolderRules.Dimensions(8192, 8192));
            // ImageName goes by extension without regard to case and allows folders in the path;
            // JPEG passes and gif doesn't.
            Assert.True(LoadingFolderRules.ImageName("a/B.JPEG"));
            Assert.False(LoadingFolderRules.ImageName("a.gif"));

            // Tips trims each line, skips blank and # lines, keeps only the first of duplicates
            // and drops the 513-character line.
            Assert.Equal(new[] { "one", "two" }, LoadingFolderRules.Tips(" one \r\n# note\n\ntwo\none\n" + new string('x', 513)));
            var native = new List<string> { "game", "mine", "mine" };
            var owned = new HashSet<string> { "mine" };
            // SyncTips removes every owned tip from the native list, both copies of mine here,
            // appends new tips and takes ownership of them, leaves tips the game already has, and
            // returns whether anything changed.
            Assert.True(LoadingFolderRules.SyncTips(native, owned, new[] { "new", "game" }));
            Assert.Equal(new[] { "game", "new" }, native);
            Assert.Equal(new HashSet<string> { "new" }, owned);
            // An identical second sync changes nothing and returns false.
            Assert.False(LoadingFolderRules.SyncTips(native, owned, new[] { "new", "game" }));
            // An empty tip list removes the tip it owned, leaving only the game's.
            Assert.True(LoadingFolderRules.SyncTips(native, owned, new string[0]));
            Assert.Equal(new[] { "game" }, native);
            // Every built-in loading tip has text; with no setting lookup only tips without a
            // setting are shown, and a lookup that allows all shows every tip.
            Assert.Equal(LoadingTipRules.Count, Enumerable.Range(0, LoadingTipRules.Count).Count(i => LoadingTipRules.Text(i) != null));
            Assert.Equal(Enumerable.Range(0, LoadingTipRules.Count).Count(i => LoadingTipRules.Setting(i) == null), LoadingTipRules.Shown(null).Count);
            Assert.Equal(LoadingTipRules.Count, LoadingTipRules.Shown(s => true).Count);
        }
    }
}
