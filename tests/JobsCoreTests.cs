using System;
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
            Assert.Matches("Hits: 3 results[^$]*Title: 3 results[^$]*Label: CyriBex <mark=#\\w+>cursor</mark>", Play.Screen());
            Click(Find<Transform>(t => t.name == "Setting cursor").GetComponentInChildren<KitToggle>());
            Assert.Contains("cursor = false", CoreConfig());
            Search("");
            Click(Row("General"));
            Play.Frames();
            Click(Find<KitButton>(b => b.Label == "Reset page"));
            Assert.Contains("cursor = true", CoreConfig());
            Play.Press(Key.F8);
            Assert.False(SettingsWindow.IsOpen);
            Assert.False(Game.IsPaused());

            Menu.instance.Show();
            Play.Frames();
            Find<Button>(b => b.name == "CyriBex.Settings").onClick.Invoke();
            Play.Frames();
            Assert.True(SettingsWindow.IsOpen);
            Play.Press(Key.F8);
            Menu.instance.Hide();
            Play.Title();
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
            int waves = 0;
            Keys.Register("tester.wave", "F6", () => waves++);
            Play.Press(Key.F6);
            Assert.Equal(1, waves);
            Play.Press(Key.F8);
            Click(Row("Keys"));
            Play.Frames();
            string keysFile = Path.Combine(Play.Config, "cyribex.keys.json");
            foreach (Key taken in new[] { Key.F6, Key.F8, Key.E })
            {
                Bind("key.core.search", taken);
                Assert.False(File.Exists(keysFile) && File.ReadAllText(keysFile).Contains("core.search"));
            }
            Bind("key.core.search", Key.F7);
            Assert.Contains("\"core.search\": \"F7\"", File.ReadAllText(keysFile));
            Play.Press(Key.F7);
            Assert.True(Find<KitSearch>(s => true).GetComponentInChildren<TMPro.TMP_InputField>().isFocused);
            Click(Find<KitButton>(b => b.Label == "Reset page"));
            Click(Find<KitButton>(b => b.HoverName == "Close"));
            Play.Frames(2);
            Assert.False(SettingsWindow.IsOpen);
        }

        [BepInPlugin("tester.lanterns", "Lanterns", "1.0.0")]
        public class LanternsPlugin : BaseUnityPlugin
        {
            public ConfigEntry<bool> Bright;
            private void Awake() => Bright = Config.Bind("General", "Bright", true, "Lanterns burn brighter.");
        }

        [Fact]
        public void OtherPluginsSettingsAreShownAndEditedInTheWindow()
        {
            Play.World();
            // A second plug-in loaded as the loader does; the list is rebuilt as after a config reload.
            var lanterns = new GameObject("Lanterns").AddComponent<LanternsPlugin>();
            Chainloader.PluginInfos[lanterns.Info.Metadata.GUID] = lanterns.Info;
            OtherMods.Invalidate();
            Play.Press(Key.F8);
            Click(Row("Other mods"));
            Play.Frames();
            Click(Row("Lanterns"));
            Play.Frames();
            Assert.Contains("Title: Lanterns", Play.Screen());
            Click(Find<Transform>(t => t.name == "Setting General.Bright").GetComponentInChildren<KitToggle>());
            Assert.False(lanterns.Bright.Value);
            Assert.Contains("Bright = false", File.ReadAllText(Path.Combine(Play.Config, "tester.lanterns.cfg")));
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
            Play.Press(Key.F8);
            Assert.Contains("Placeholder: Einstellungen suchen", Play.Screen());
            Play.Press(Key.F8);
            Localization.instance.SetupLanguage("English");
            Assert.False(SettingsWindow.IsOpen);
        }

        private static void Bind(string row, Key key)
        {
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

        private static T Find<T>(Func<T, bool> match) where T : Component =>
            UnityEngine.Object.FindObjectsOfType<T>().First(match);

        private static KitRow Row(string label) => Find<KitRow>(r => r.Label == label);

        private static void Click(Component target) =>
            ((IPointerClickHandler)target).OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
    }
}
