/*
 * Drives the running UI through its own event handlers and checks the results in two places: the
 * screen text from Play.Screen() and the files written under Play.Config. The settings window, key
 * bindings, a second plug-in's settings, language and theme files, bulk tables and the pause menu
 * are each covered by one test. The helpers at the end pick the first matching live component
 * (Find, Row), send it a left-button click (Click), fill the search field (Search) or rebind a key
 * (Bind). The static _lanterns keeps one Lanterns plug-in across tests, and the tests that change
 * language or theme set them back before they end. Two tests instead run the host with dotnet on a
 * fresh folder and read its printed output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace CyriBex.Tests
{
    /// <summary>Jobs 2-8: settings window, key bindings, other plug-ins' settings, translations, theme,
    /// bulk tables, pause-menu cards.</summary>
    public class JobsCoreTests
    {
        /// <summary>
        /// The window opens three ways: F8 in the world, the pause menu's CyriBex.Settings button
        /// after Escape, and the title screen's Mods button, which lands on General. F8 closes it
        /// each time, and in the world closing also unpauses the game.
        /// </summary>
        [Fact]
        public void SettingsWindowOpensFromItsThreeEntriesAndSavesEditedValues()
        {
            Play.World();
            Play.Press(Key.F8);
            Assert.True(SettingsWindow.IsOpen);
            Assert.True(Game.IsPaused());
            Click(Row("HUD"));
            Play.Frames();
            Assert.Contains("Title: HUD", Play.Screen());
            Search("cursor");
            // [^$]* crosses line breaks because it excludes only the dollar sign, so the hit
            // count, the title and the highlighted label only have to appear in this order
            // somewhere in the screen text.
            Assert.Matches("Hits: 3 results[^$]*Title: 3 results[^$]*Label: CyriBex <mark=#\\w+>cursor</mark>", Play.Screen());
            // A single click is enough for the core config file to read cursor = false; no save
            // step comes between.
            Click(Find<Transform>(t => t.name == "Setting cursor").GetComponentInChildren<KitToggle>());
            Assert.Contains("cursor = false", CoreConfig());
            Search("");
            Click(Row("General"));
            Play.Frames();
            // The pointer-enter event goes to every handler on the setting row; 30 frames later
            // its description is on screen.
            foreach (IPointerEnterHandler hover in Find<Transform>(t => t.name == "Setting cursor").GetComponents<IPointerEnterHandler>())
                hover.OnPointerEnter(new PointerEventData(EventSystem.current));
            Play.Frames(30);
            Assert.Contains("Uses the CyriBex pointer in place of the game's.", Play.Screen());
            // cursor_size is absent from General and appears only once the Advanced page is open.
            Assert.DoesNotContain("Setting cursor_size", Play.Screen());
            Click(Row("Advanced"));
            Play.Frames();
            Assert.Contains("Setting cursor_size", Play.Screen());
            // Pressed on the Advanced page, Reset page still writes cursor = true back, undoing
            // the toggle made on HUD.
            Click(Find<KitButton>(b => b.Label == "Reset page"));
            Assert.Contains("cursor = true", CoreConfig());
            Play.Press(Key.F8);
            Assert.False(SettingsWindow.IsOpen);
            Assert.False(Game.IsPaused());

            Play.Press(Key.Escape);
            Find<Button>(b => b.name == "CyriBex.Settings").onClick.Invoke();
            Play.Frames();
            Assert.True(SettingsWindow.IsOpen);
            Play.Press(Key.F8);
            Play.Title();
            // The title-screen button is found by its child text Mods, not by object name.
            Find<Button>(b => b.GetComponentInChildren<TMPro.TMP_Text>()?.text == "Mods").onClick.Invoke();
            Play.Frames();
            Assert.Contains("Title: General", Play.Screen());
            Play.Press(Key.F8);
            Assert.False(SettingsWindow.IsOpen);
        }

        [Fact]
        public void KeysPageRebindsWithClashChecksSavesAndRegisteredKeysFire()
        {
            Play.World();
            // Lanterns is loaded first so its Light shortcut on F10 is already bound when the
            // clash loop tries F10.
            Lanterns();
            int waves = 0;
            Keys.Register("tester.wave", "F6", () => waves++);
            Play.Press(Key.F6);
            Assert.Equal(1, waves);
            Play.Press(Key.F8);
            Click(Row("Keys"));
            Play.Frames();
            string keysFile = Path.Combine(Play.Config, "cyribex.keys.json");
            // F6 was just registered, F8 opens the window and F10 is Lanterns' Light; none of
            // these may add a core.search entry to the keys file, whether or not the file exists
            // yet.
            foreach (Key taken in new[] { Key.F6, Key.F8, Key.E, Key.F10 })
            {
                Bind("key.core.search", taken);
                Assert.False(File.Exists(keysFile) && File.ReadAllText(keysFile).Contains("core.search"));
            }
            // F7 is free, so it is saved as "core.search": "F7", and pressing it then focuses the
            // search field.
            Bind("key.core.search", Key.F7);
            Assert.Contains("\"core.search\": \"F7\"", File.ReadAllText(keysFile));
            Play.Press(Key.F7);
            Assert.True(Find<KitSearch>(s => true).GetComponentInChildren<TMPro.TMP_InputField>().isFocused);
            Click(Find<KitButton>(b => b.Label == "Reset page"));
            Click(Find<KitButton>(b => b.HoverName == "Close"));
            // Two frames pass before the window counts as closed after the Close click.
            Play.Frames(2);
            Assert.False(SettingsWindow.IsOpen);
        }

        /// <summary>
        /// Covers a bool, an int range 1..20, a float range 0..1, a keyboard shortcut and twelve
        /// toggles; the tints carry an IsAdvanced tag, and the other test expects them inside a
        /// fold named Advanced.
        /// </summary>
        [BepInPlugin("tester.lanterns", "Lanterns", "1.0.0")]
        public class LanternsPlugin : BaseUnityPlugin
        {
            public ConfigEntry<bool> Bright;
            private void Awake()
            {
                Bright = Config.Bind("General", "Bright", true, "Lanterns burn brighter.");
                Config.Bind("General", "Range", 8, new ConfigDescription("How far the light reaches.", new AcceptableValueRange<int>(1, 20)));
                Config.Bind("General", "Glow", 0.5f, new ConfigDescription("How strong the glow is.", new AcceptableValueRange<float>(0f, 1f)));
                Config.Bind("Keys", "Light", new KeyboardShortcut(KeyCode.F10), "Lights the lantern.");
                for (int i = 1; i <= 12; i++)
                    Config.Bind("General", "Tint" + i, true, new ConfigDescription("A tint.", null, new ConfigurationManagerAttributes { IsAdvanced = true }));
            }

            private sealed class ConfigurationManagerAttributes
            {
                public bool? IsAdvanced;
            }
        }

        /// <summary>
        /// Shared by every test in the class, so the plug-in and its table entry are created once.
        /// </summary>
        private static LanternsPlugin _lanterns;

        // A second plug-in loaded as the loader does; the list is rebuilt as after a config reload.
        private static LanternsPlugin Lanterns()
        {
            // Returning the cached plug-in stops a second call from adding another GameObject or
            // re-registering.
            if (_lanterns != null) return _lanterns;
            _lanterns = new GameObject("Lanterns").AddComponent<LanternsPlugin>();
            Chainloader.PluginInfos[_lanterns.Info.Metadata.GUID] = _lanterns.Info;
            OtherMods.Invalidate();
            return _lanterns;
        }

        [Fact]
        public void OtherPluginsSettingsAreShownAndEditedInTheWindow()
        {
            Play.World();
            LanternsPlugin lanterns = Lanterns();
            Play.Press(Key.F8);
            Click(Row("Other mods"));
            Play.Frames();
            Click(Row("Lanterns"));
            Play.Frames();
            Assert.Contains("Title: Lanterns", Play.Screen());
            // [^:]* cannot pass a colon, so the Glow label and its value 0.5 must sit in the same
            // row, ending at a newline.
            Assert.Matches(@"Setting General\.Glow[^:]*: Glow[^:]*Value: 0\.5\n", Play.Screen());
            Click(Find<Transform>(t => t.name == "Setting General.Bright").GetComponentInChildren<KitToggle>());
            Assert.False(lanterns.Bright.Value);
            // One step right takes Range from 8 to 9; the cfg file then reads Range = 9 with no
            // separate save.
            Find<Transform>(t => t.name == "Setting General.Range").GetComponentInChildren<Slider>()
                .OnMove(new AxisEventData(EventSystem.current) { moveDir = MoveDirection.Right });
            string config = File.ReadAllText(Path.Combine(Play.Config, "tester.lanterns.cfg"));
            Assert.Contains("Bright = false", config);
            Assert.Contains("Range = 9", config);
            // Opening the long advanced fold scrolls its last row into view.
            ScrollRect scroll = Find<ScrollRect>(s => s.content != null && s.content.Find("Advanced") != null);
            // Only the Advanced row directly under the scroll content counts, not other objects
            // with that name.
            Click(Find<KitRow>(r => r.name == "Advanced" && r.transform.parent == scroll.content));
            Play.Frames();
            Vector3[] last = new Vector3[4], view = new Vector3[4];
            ((RectTransform)scroll.content.Find("Setting General.Tint12")).GetWorldCorners(last);
            scroll.viewport.GetWorldCorners(view);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so [0].y is a
            // bottom edge and [1].y a top edge. The last tint's bottom must lie inside the
            // viewport's height, with half a unit of slack below.
            Assert.InRange(last[0].y, view[0].y - 0.5f, view[1].y);
            Play.Press(Key.F8);
            Assert.False(SettingsWindow.IsOpen);
        }

        [Fact]
        public void EnglishKeyListIsWrittenAndTheChosenLanguageFileIsLoaded()
        {
            Play.World();
            string folder = Path.Combine(Play.Config, "CyriBex", "lang");
            Assert.Contains("\"core.search_settings\": \"Search settings\"", File.ReadAllText(Path.Combine(folder, "English.json")));
            File.WriteAllText(Path.Combine(folder, "German.json"), "{ \"core.search_settings\": \"Einstellungen suchen\" }");
            Localization.instance.SetupLanguage("German");
            // prefs.txt is read right after choosing German, before English is set back, so the
            // check at the end sees the saved German choice.
            string prefs = File.ReadAllText(Path.Combine(Play.Saves, "prefs.txt"));
            Play.Press(Key.F8);
            Assert.Contains("Placeholder: Einstellungen suchen", Play.Screen());
            Play.Press(Key.F8);
            // English is restored so later tests read English text.
            Localization.instance.SetupLanguage("English");
            Assert.False(SettingsWindow.IsOpen);
            Assert.Contains("language=German", prefs);

            // The next start sets the saved language up (the game stand-in has no German words, so its keys show).
            string next = Path.Combine(Path.GetTempPath(), "cyribex-lang-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(next, "saves"));
            File.WriteAllText(Path.Combine(next, "saves", "prefs.txt"), "language=German\n");
            // Standard output is read to the end before WaitForExit, so a full output pipe cannot
            // hold the child up; the wait is capped at 120000 ms.
            var start = new ProcessStartInfo("dotnet", new[] { typeof(Host.Host).Assembly.Location, next, "30" }) { RedirectStandardOutput = true };
            using (Process host = Process.Start(start))
            {
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(120000));
                // The untranslated key shows in place of the game's start text.
                Assert.Contains("Text: $menu_start", output);
            }
        }

        [Fact]
        public void ThemeFileIsWrittenOldOnesUpgradedOrBackedUpAndItsColoursApplied()
        {
            string folder = Path.Combine(Path.GetTempPath(), "cyribex-theme-" + Path.GetRandomFileName());
            string seeded = Path.Combine(folder, "BepInEx", "config", "cyribex.theme.json");
            Directory.CreateDirectory(Path.GetDirectoryName(seeded));
            // A version-1 file with its own accent colour seeds the run.
            File.WriteAllText(seeded, "{ \"version\": 1, \"accent\": \"#ff0000\" }");
            var start = new ProcessStartInfo("dotnet", new[] { typeof(Host.Host).Assembly.Location, folder, "30" }) { RedirectStandardOutput = true };
            using (Process host = Process.Start(start))
            {
                string output = host.StandardOutput.ReadToEnd();
                Assert.True(host.WaitForExit(120000));
                // The old file is kept as cyribex.theme.json.v1.bak with its red accent, and a
                // version-5 file takes its place.
                Assert.Contains("older palette; kept as cyribex.theme.json.v1.bak", output);
            }
            Assert.Contains("#ff0000", File.ReadAllText(seeded + ".v1.bak"));
            Assert.Contains("\"version\": 5", File.ReadAllText(seeded));

            Play.World();
            // The default theme text is kept so the test can restore it at the end.
            string theme = Path.Combine(Play.Config, "cyribex.theme.json"), defaults = File.ReadAllText(theme);
            // A version-2 file: its old stock panel colour is upgraded, the player's own heading colour and size kept.
            File.WriteAllText(theme, "{ \"version\": 2, \"panel\": \"#21160f\", \"heading\": \"#3366cc\", \"headingSize\": 30 }");
            Theme.Reload();
            Play.Press(Key.F8);
            TMPro.TMP_Text title = Find<TMPro.TMP_Text>(t => t.text == "CyriBex" && t.name == "Title");
            Assert.Equal("3366CC", Hex(title.color));
            Assert.Equal(30f, title.fontSize);
            Assert.Equal("LiberationSans SDF", title.font.name);
            // The fill is 1B140E, not the file's #21160f, because that old stock colour is
            // upgraded, while the heading colour and size stay as the file gave them.
            Assert.Equal("1B140E", Hex(Find<Transform>(t => t.name == "Fill" && t.parent.name == "CyriBex.Panel").GetComponent<Image>().color));
            Play.Press(Key.F8);
            File.WriteAllText(theme, defaults);
            Theme.Reload();
        }

        [Fact]
        public void BulkTableWritesItsExampleKeepsALastGoodCopyAndRefusedEditsKeepTheLastValidRows()
        {
            Play.Title();
            // With no file present, registering writes the example and loads its one row.
            BulkTable<string> table = BulkTables.Register<string>("tester", "lanterns", Lantern, example: "[{ \"name\": \"torch\" }]");
            string file = Path.Combine(Play.Config, "CyriBex", "tester", "lanterns.json");
            Assert.Contains("torch", File.ReadAllText(file));
            Assert.Equal(new[] { "torch" }, table.Rows);
            // The second row's name is a number, so only brazier is kept, and that good state is
            // copied to the .last-good file.
            File.WriteAllText(file, "[{ \"name\": \"brazier\" }, { \"name\": 5 }]");
            Play.World();
            Assert.Equal(new[] { "brazier" }, table.Rows);
            Assert.Contains("brazier", File.ReadAllText(file + ".last-good"));
            // A file with no valid row keeps the last rows and logs that it is not usable; Mark
            // limits the log search to lines after it.
            File.WriteAllText(file, "[{ \"name\": 7 }]");
            int mark = Play.Mark();
            Play.Title();
            Play.World();
            Assert.Equal(new[] { "brazier" }, table.Rows);
            Assert.Contains(Play.LogSince(mark), line => line.Contains("tester/lanterns.json is not usable"));
            table.Dispose();
        }

        [Fact]
        public void PauseMenuShowsWorldCardsAndTheRestyledLogoutDialogLogsOut()
        {
            Play.World();
            // Saving just before the menu opens makes the Saved line read Just now.
            ZNet.instance.SaveWorld(true);
            Play.Press(Key.Escape);
            Assert.Matches(@"CyriBex.PauseCards[^$]*Name: Testworld[^$]*Line: Day: <color=#\w+>\d+ · \d+:\d\d</color>[^$]*"
                + "Line: Saved: <color=#\\w+>Just now</color>[^$]*Line: CyriBex: <color=#\\w+>1.0.1 · 1 mod</color>", Play.Screen());
            Find<Button>(b => b.name == "Logout").onClick.Invoke();
            Play.Frames();
            Assert.Contains("Title: Log out?", Play.Screen());
            // The game's own logout dialog stays hidden while the kit's dialog asks instead.
            Assert.False(Menu.instance.m_logoutDialog.gameObject.activeSelf);
            Click(Find<KitButton>(b => b.Label == "Log out"));
            Play.Frames(20);
            Assert.Null(Player.m_localPlayer);
        }

        private static bool Lantern(System.Collections.Generic.Dictionary<string, object> fields, out string row, out string problem)
        {
            // A name that is not a string, such as 5, leaves the row null, sets the problem and
            // rejects the row by returning false.
            row = fields.TryGetValue("name", out object name) ? name as string : null;
            problem = row == null ? "name is not text" : null;
            return row != null;
        }

        /// <summary>
        /// Alpha is ignored; each channel goes from 0..1 to 0..255, so 0.2 gives 51 and shows as
        /// 33.
        /// </summary>
        private static string Hex(Color c) => $"{Mathf.RoundToInt(c.r * 255):X2}{Mathf.RoundToInt(c.g * 255):X2}{Mathf.RoundToInt(c.b * 255):X2}";

        private static void Bind(string row, Key key)
        {
            // A frame passes between clicking the binder and pressing the key.
            Click(Find<Transform>(t => t.name == "Setting " + row).GetComponentInChildren<KitKeyBinder>());
            Play.Frames();
            Play.Press(key);
        }

        private static void Search(string text)
        {
            Find<KitSearch>(s => true).GetComponentInChildren<TMPro.TMP_InputField>().text = text;
            Play.Frames();
        }

        private static string CoreConfig() => File.ReadAllText(Path.Combine(Play.Config, "miteren.cyribex.core.cfg"));

        /// <summary>
        /// FindObjectsOfType leaves out inactive objects, and First throws when nothing matches,
        /// which fails the test.
        /// </summary>
        private static T Find<T>(Func<T, bool> match) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().First(match);

        private static KitRow Row(string label) => Find<KitRow>(r => r.Label == label);

        /// <summary>
        /// A component without IPointerClickHandler makes the cast throw.
        /// </summary>
        private static void Click(Component target) =>
            ((IPointerClickHandler)target).OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
    }
}
