/*
 * Exercises the key-binding rules in CyriBex.Core: parsing and writing key combos, when a combo
 * counts as held or masks other input, which bindings a KeyTable accepts, how it loads and saves
 * its overrides file, which game uses claim a key, and how the keys page labels and sorts entries.
 * Table builds a KeyTable with an identity key-name mapper and optional lookups that name the game
 * use or foreign mod owning a combo. This lets each test stage clashes without the game.
 */
using System;
using CyriBex.Core;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CyriBex.Tests
{
    public class KeysRulesTests
    {
        /// <summary>
        /// Identity key-name mapper that accepts every name as written; a mapper returning null
        /// rejects the key, as the Q case shows.
        /// </summary>
        static string Same(string s) => s;

        static KeyTable Table(Func<KeyCombo, string> game = null, Func<KeyCombo, string> foreign = null)
            => new KeyTable(Same, game, foreign);

        [Fact]
        public void ComboTextParsesModifiersAndWritesThemBackInOneOrder()
        {
            // Surrounding spaces and modifier order are ignored on input, and control is accepted
            // for Ctrl; the written form puts Ctrl before Shift.
            Assert.True(KeyCombo.TryParse(" shift+control+F5 ", Same, out KeyCombo c));
            Assert.Equal("Ctrl+Shift+F5", c.ToString());
            Assert.True(KeyCombo.TryParse(c.ToString(), Same, out KeyCombo back));
            Assert.Equal(c, back);
            Assert.True(KeyCombo.TryParse("NONE", Same, out KeyCombo none));
            Assert.True(none.IsNone);
            // Rejected inputs: a trailing plus, an unknown modifier, None with a modifier, a
            // modifier key as the main key, and a key the mapper refuses.
            Assert.False(KeyCombo.TryParse("Ctrl+", Same, out _));
            Assert.False(KeyCombo.TryParse("Meta+A", Same, out _));
            Assert.False(KeyCombo.TryParse("Ctrl+None", Same, out _));
            Assert.False(KeyCombo.TryParse("Ctrl+LeftShift", Same, out _));
            Assert.False(KeyCombo.TryParse("Q", s => null, out _));
            // Key names compare and hash without regard to case, so equal combos agree as
            // dictionary keys.
            Assert.True(new KeyCombo("f5", true, false, false).Equals(new KeyCombo("F5", true, false, false)));
            Assert.Equal(new KeyCombo("f5", true, false, false).GetHashCode(), new KeyCombo("F5", true, false, false).GetHashCode());
            Assert.NotEqual(new KeyCombo("F5", true, false, false), new KeyCombo("F5", false, false, true));
            // An empty key is None whatever its modifiers.
            Assert.Equal(KeyCombo.None, new KeyCombo("", true, true, true));
        }

        [Fact]
        public void HeldNeedsExactModifiersAndOnlyModifiedKeyboardCombosMask()
        {
            var ctrlG = new KeyCombo("G", true, false, false);
            // Held takes five flags: a keyboard combo needs the first flag and exactly its own
            // modifiers, so an extra fourth flag fails; a mouse combo uses the last flag, and a
            // plain Mouse0 isn't held even with it set.
            Assert.True(KeyHoldRules.Held(ctrlG, true, true, false, false, false));
            Assert.False(KeyHoldRules.Held(ctrlG, true, true, false, true, false));
            Assert.False(KeyHoldRules.Held(ctrlG, false, true, false, false, true));
            Assert.False(KeyHoldRules.Held(KeyCombo.None, true, false, false, false, false));
            var ctrlClick = new KeyCombo("Mouse0", true, false, false);
            Assert.True(KeyHoldRules.Held(ctrlClick, false, true, false, false, true));
            Assert.False(KeyHoldRules.Held(new KeyCombo("Mouse0", false, false, false), false, false, false, false, true));
            // Masking needs a keyboard key with a modifier; plain G and Ctrl+Mouse1 don't mask.
            Assert.True(KeyMaskRules.Masks(ctrlG, true, true, false, false));
            Assert.False(KeyMaskRules.Masks(new KeyCombo("G", false, false, false), true, false, false, false));
            Assert.False(KeyMaskRules.Masks(new KeyCombo("Mouse1", true, false, false), true, true, false, false));
            Assert.True(KeyScopeRules.Overlap(KeyScope.Anywhere, KeyScope.Anywhere));
        }

        [Fact]
        public void BindingRefusesReservedFixedClashingAndGameKeys()
        {
            // The game lookup claims E as use, and the foreign lookup gives P to other.mod.
            var t = Table(c => c.Key == "E" ? "use" : null, c => c.Key == "P" ? "other.mod" : null);
            t.Register("mod.a", "G");
            t.Register("mod.b", "H");
            t.Register("mod.fixed", "Y", isFixed: true);
            // Case doesn't matter: g clashes with mod.a's default G, and the clashing id comes
            // back in the out parameter.
            Assert.Equal(BindResult.Clash, t.Set("mod.b", new KeyCombo("g", false, false, false), out string other));
            Assert.Equal("mod.a", other);
            Assert.Equal(BindResult.Reserved, t.Set("mod.b", new KeyCombo("F8", true, false, false), out other));
            // A fixed entry refuses any other combo but accepts its own.
            Assert.Equal(BindResult.Fixed, t.Set("mod.fixed", new KeyCombo("U", false, false, false), out _));
            Assert.Equal(BindResult.Ok, t.Set("mod.fixed", new KeyCombo("Y", false, false, false), out _));
            Assert.Equal(BindResult.Unknown, t.Set("mod.none", new KeyCombo("U", false, false, false), out _));
            Assert.Equal(BindResult.GameKey, t.Set("mod.b", new KeyCombo("E", false, false, false), out other));
            Assert.Equal("use", other);
            // F5 is refused although the game lookup names only E, so some game keys are built in.
            Assert.Equal(BindResult.GameKey, t.Set("mod.b", new KeyCombo("F5", false, false, false), out _));
            // A key owned by another mod is a clash carrying that mod's id, not a game key.
            Assert.Equal(BindResult.Clash, t.Set("mod.b", new KeyCombo("P", false, false, false), out other));
            Assert.Equal("other.mod", other);
            // A modifier takes the combo off the game's button.
            Assert.Equal(BindResult.Ok, t.Set("mod.b", new KeyCombo("E", true, false, false), out _));
            Assert.Equal("Ctrl+E", t.Find("mod.b").Combo.ToString());
            // OverridesJson stores each override's combo text under its entry id.
            Assert.Equal("Ctrl+E", (string)JObject.Parse(t.OverridesJson())["mod.b"]);
            // Binding the default again drops the override from the file.
            Assert.Equal(BindResult.Ok, t.Set("mod.b", new KeyCombo("H", false, false, false), out _));
            Assert.Null(JObject.Parse(t.OverridesJson())["mod.b"]);
            // A duplicate id throws InvalidOperationException; a bad default combo, or a planting
            // flag on mod.plant, throws ArgumentException, while farming.row below accepts the
            // flag.
            Assert.Throws<InvalidOperationException>(() => t.Register("mod.a", "J"));
            Assert.Throws<ArgumentException>(() => t.Register("mod.c", "Ctrl+"));
            Assert.Throws<ArgumentException>(() => t.Register("mod.plant", "K", farmingPlanting: true));
        }

        [Fact]
        public void PlantingAndSharedButtonEntriesMayUseTheirGameKeys()
        {
            var t = Table(c => c.Key == "UpArrow" || c.Key == "R" ? "button" : null);
            t.Register("farming.row", "I", farmingPlanting: true);
            t.Register("mod.shared", "O", sharesGameButton: true);
            t.Register("mod.plain", "U");
            // The game lookup claims UpArrow and R: a plain entry is refused, a planting entry may
            // take UpArrow and a shared-button entry R, yet F1 is still refused for the shared
            // one.
            Assert.Equal(BindResult.GameKey, t.Set("mod.plain", new KeyCombo("UpArrow", false, false, false), out _));
            Assert.Equal(BindResult.Ok, t.Set("farming.row", new KeyCombo("UpArrow", false, false, false), out _));
            Assert.Equal(BindResult.Ok, t.Set("mod.shared", new KeyCombo("R", false, false, false), out _));
            Assert.Equal(BindResult.GameKey, t.Set("mod.shared", new KeyCombo("F1", false, false, false), out _));
            Assert.True(FarmingKeyRules.AllowsNative("JoystickButton0"));
            Assert.False(FarmingKeyRules.AllowsNative("uparrow"));
            Assert.False(FarmingKeyRules.Active(true, true, true, false, true));
        }

        [Fact]
        public void KeysFileKeepsUnknownIdsMigratesMouseSidesAndFirstEntryKeepsAContestedCombo()
        {
            var t = Table();
            t.Register("mod.a", "G");
            t.Register("mod.b", "H");
            // A file with no format marker: mod.b asks for G, which mod.a holds first; an unknown
            // id carries Ctrl+Mouse3; and mod.a's value is a number rather than text.
            t.LoadOverrides("{\"mod.b\":\"G\",\"gone.x\":\"Ctrl+Mouse3\",\"mod.a\":5}", null);
            // Migrated is set because the file lacked the current format.
            Assert.True(t.Migrated);
            Assert.Equal("G", t.Find("mod.a").Combo.ToString());
            // mod.b loses the contested G to mod.a, which keeps its default after its numeric
            // value is ignored, and is left unbound with a problem recorded.
            Assert.True(t.Find("mod.b").Combo.IsNone);
            Assert.NotNull(t.Find("mod.b").Problem);
            JObject saved = JObject.Parse(t.OverridesJson());
            // The unknown id is kept, with Mouse3 renumbered to Mouse4 by migration; the saved
            // file carries format 2, and mod.a's invalid value is dropped.
            Assert.Equal("Ctrl+Mouse4", (string)saved["gone.x"]);
            Assert.Equal("2", (string)saved[KeyTable.FormatId]);
            Assert.Null(saved["mod.a"]);

            // A format 2 file isn't migrated, so Mouse3 stays as written, and mod.b, absent from
            // this file, is back at its default H.
            t.LoadOverrides("{\"_format\":\"2\",\"mod.a\":\"Mouse3\"}", null);
            Assert.False(t.Migrated);
            Assert.Equal("Mouse3", t.Find("mod.a").Combo.ToString());
            Assert.Equal("H", t.Find("mod.b").Combo.ToString());

            string warned = null;
            // Unparsable JSON calls the warning callback and leaves the table at its defaults, so
            // mod.a returns from Mouse3 to G.
            t.LoadOverrides("{broken", w => warned = w);
            Assert.NotNull(warned);
            Assert.Equal("G", t.Find("mod.a").Combo.ToString());
            // Only a whole Mouse3 token is swapped; Mouse30 is left alone.
            Assert.Equal("Mouse30+Mouse4", KeyTable.SwapMouseSides("Mouse30+Mouse3"));
        }

        [Fact]
        public void GameKeyClaimsFollowTheirOrder()
        {
            Func<KeyCombo, string> button = c => "button";
            // Claims are checked in order: the Ctrl+F5 combo is the console even with a button
            // lookup, joystick buttons are controller buttons, Z is debug fly only when the second
            // argument is true, and the N combo with two modifiers is music skip.
            Assert.Equal("console", NativeKeyRules.User(new KeyCombo("f5", true, false, false), false, button));
            Assert.Equal("controller button", NativeKeyRules.User(new KeyCombo("JoystickButton3", false, false, false), false, null));
            Assert.Equal("debug fly", NativeKeyRules.User(new KeyCombo("Z", false, false, false), true, null));
            Assert.Null(NativeKeyRules.User(new KeyCombo("Z", false, false, false), false, null));
            Assert.Equal("music skip", NativeKeyRules.User(new KeyCombo("N", true, false, true), false, button));
            // Modified Q belongs to no use, while plain Q is reported by the button lookup.
            Assert.Null(NativeKeyRules.User(new KeyCombo("Q", true, false, false), false, button));
            Assert.Equal("button", NativeKeyRules.User(new KeyCombo("Q", false, false, false), false, button));
            Assert.True(NativeKeyRules.OnlyButton(new KeyCombo("Q", false, false, false), false, button));
            Assert.False(NativeKeyRules.OnlyButton(new KeyCombo("Tab", false, false, false), false, button));
            Assert.False(NativeKeyRules.OnlyButton(new KeyCombo("K", false, false, false), true, button));
        }

        [Fact]
        public void KeyPageNamesSectionsSortsAndOffersClear()
        {
            // Label drops the mod prefix and makes the rest a capitalised phrase with spaces, as
            // in Open map; a suffix with no words keeps the whole id.
            Assert.Equal("Open map", KeyPageRules.Label("mymod.open_map"));
            Assert.Equal("mod._", KeyPageRules.Label("mod._"));
            // The core section is the Windows section, a null title falls back to the capitalised
            // id, and any other title is used as given; Windows sorts before every other name, and
            // comparison ignores case.
            Assert.Equal(KeyPageRules.Windows, KeyPageRules.Section("core", "Core"));
            Assert.Equal("Farming", KeyPageRules.Section("farming", null));
            Assert.Equal("Title", KeyPageRules.Section("x", "Title"));
            Assert.True(KeyPageRules.Compare(KeyPageRules.Windows, "Aaa") < 0);
            Assert.True(KeyPageRules.Compare("Zed", KeyPageRules.Windows) > 0);
            Assert.Equal(0, KeyPageRules.Compare("abc", "ABC"));
            // Clear isn't offered for a none binding or when the first flag is set.
            Assert.False(KeyPageRules.ShowsClear("none", false, false));
            Assert.False(KeyPageRules.ShowsClear("G", true, false));
            Assert.True(KeyPageRules.ShowsClear("G", false, false));
        }
    }
}
