using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using HostProgram = CyriBex.Host.Host;

namespace CyriBex.Tests
{
    /// <summary>The plug-in booted once per test process through the host, as the program does (the loader
    /// makes one plug-in per game run); tests drive the game stand-in from there as a player would.</summary>
    public static class Play
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "cyribex-tests-" + Path.GetRandomFileName());
        /// <summary>Every line the engine logged as an error or exception since the boot.</summary>
        public static readonly List<string> Errors = new List<string>();

        static Play()
        {
            Debug.logged += (type, text) => { if (type == LogType.Error || type == LogType.Exception) Errors.Add(text); };
            HostProgram.Boot(Folder);
            HostProgram.Frames(10);
        }

        public static string Config => Path.Combine(Folder, "BepInEx", "config");
        public static string Saves => Path.Combine(Folder, "saves");

        public static void Frames(int count = 1, float deltaTime = 1f / 60f) => HostProgram.Frames(count, deltaTime);
        public static string Screen() => HostProgram.Screen();

        /// <summary>Log lines (loader log) written since a mark taken with <see cref="Mark"/>.</summary>
        public static int Mark() => BepInEx.Logging.Logger.Lines.Count;
        public static List<string> LogSince(int mark) => BepInEx.Logging.Logger.Lines.Skip(mark).ToList();

        /// <summary>A key pressed for one frame and released.</summary>
        public static void Press(Key key)
        {
            Keyboard.current[key].Press();
            Frames();
            Keyboard.current[key].Release();
            Frames();
        }

        /// <summary>Back on the title screen (logs out of a world as the pause menu does).</summary>
        public static FejdStartup Title()
        {
            if (Game.instance != null)
            {
                Game.instance.Logout();
                Frames(20);
            }
            return FejdStartup.instance;
        }

        /// <summary>The world saved and opened again as a new host process would: back on the title screen, with no
        /// session id (each process makes its own), then in the world.</summary>
        public static Player Restart()
        {
            Title();
            ZNet.m_uid = 0L;
            return World();
        }

        /// <summary>In a world with the local player: from the title screen, a character and a world are made
        /// if none exist, then started, through the title screen's own methods.</summary>
        public static Player World()
        {
            if (Player.m_localPlayer != null)
                return Player.m_localPlayer;
            FejdStartup menu = Title();
            menu.ShowCharacterSelection();
            Frames();
            if (menu.m_profiles == null || menu.m_profiles.Count == 0)
            {
                menu.OnCharacterNew();
                menu.m_csNewCharacterName.text = "Tester";
                menu.OnNewCharacterDone(false);
                Frames();
            }
            menu.OnCharacterStart();
            Frames();
            if (menu.m_world == null)
            {
                menu.OnWorldNew();
                menu.m_newWorldName.text = "Testworld";
                menu.OnNewWorldDone(true);
                Frames();
            }
            menu.OnWorldStart();
            Frames(20);
            return Player.m_localPlayer;
        }
    }
}
