using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace CyriBex.Tests
{
    /// <summary>Jobs 38-49: title screen, start flow, loading, prompts, trader, tooltips, compendium, skins, cursor, log.</summary>
    public class JobsMenusTests
    {
        private static void Set(string id, string value)
        {
            Setting setting = CyriBex.Core.Settings.All.SelectMany(p => p.Settings).First(s => s.Id == id);
            Assert.True(setting.TrySetLocal(value, out string error), error);
            Play.Frames();
        }

        [Fact]
        public void TitleMenuButtonsWearTheKitTextSkin()
        {
            FejdStartup menu = Play.Title();
            Button start = menu.m_menuList.GetComponentsInChildren<Button>().First(b => b.name == "StartGame");
            TMP_Text label = start.GetComponentInChildren<TMP_Text>();
            Assert.Equal(Selectable.Transition.None, start.transition);
            Assert.Equal(30f, label.fontSize);
            Assert.Equal(TextAlignmentOptions.Center, label.alignment);
        }

        [Fact]
        public void GameLogSpellingIsFixedAndNoiseDropped()
        {
            var lines = new List<string>();
            System.Action<LogType, string> listen = (type, text) => lines.Add(text);
            Debug.logged += listen;
            ZLog.Log("Im still nto the owner");
            ZLog.Log("hit mine rock 12");
            ZLog.Log("Player 7 wants to pickup Wood");
            ZLog.Log("Saved world");
            Debug.logged -= listen;
            Assert.Equal(new[] { "I'm still not the owner", "Saved world" }, lines);
        }

        [Fact]
        public void WhatsNewShowsTheChangelogOf101AndRemembersIt()
        {
            FejdStartup menu = Play.Title();
            menu.OnButtonShowChangelog();
            Play.Frames();
            string screen = Play.Screen();
            menu.OnButtonShowChangelog();
            Play.Frames();
            Assert.Contains("Version: 1.0.1", screen);
            Assert.Contains("Text: Restyled title menu", screen);
            Assert.False(menu.m_changeLog.activeSelf);
            Assert.Contains("whats_new_seen = 1.0.1", File.ReadAllText(Path.Combine(Play.Config, "miteren.cyribex.core.cfg")));
            Assert.DoesNotContain("Version: 1.0.1", Play.Screen());
        }
    }
}
