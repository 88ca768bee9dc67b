using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace CyriBex.Host
{
    /// <summary>The mod loader's and the engine's part: boots the plug-in, pumps frames, prints the screen.</summary>
    public static class Host
    {
        /// <summary>Loader paths and the game's save folder under the folder; the plug-in added as the loader
        /// does (Awake runs every module's Init), registered, then the other plug-ins (their Awake may use it),
        /// then the game's start scene loaded.</summary>
        public static void Boot(string folder)
        {
            folder = Path.GetFullPath(folder);
            Paths.SetRoot(folder);
            Application.persistentDataPath = Path.Combine(folder, "saves");
            Directory.CreateDirectory(Application.persistentDataPath);
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            var plugin = manager.AddComponent<CorePlugin>();
            Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
            LoadPlugins(Path.Combine(folder, "BepInEx", "plugins"), manager);
            SceneManager.sceneBuilder = GameScenes.Build;
            SceneManager.LoadScene("start");
        }

        // Other plug-ins in <folder>/BepInEx/plugins, added and registered as the loader does.
        private static void LoadPlugins(string folder, GameObject manager)
        {
            if (!Directory.Exists(folder)) return;
            foreach (string file in Directory.GetFiles(folder, "*.dll"))
            {
                Type[] types;
                try { types = Assembly.LoadFrom(file).GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types.Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null))
                {
                    var plugin = (BaseUnityPlugin)manager.AddComponent(type);
                    Chainloader.PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info;
                }
            }
        }

        /// <summary>From the title screen: a character (made if there is none) picked, as a player does.</summary>
        private static FejdStartup Character(string name)
        {
            FejdStartup menu = FejdStartup.instance;
            menu.ShowCharacterSelection();
            Frames(1);
            if (menu.m_profiles == null || menu.m_profiles.Count == 0)
            {
                menu.OnCharacterNew();
                menu.m_csNewCharacterName.text = name;
                menu.OnNewCharacterDone(false);
                Frames(1);
            }
            menu.OnCharacterStart();
            Frames(1);
            return menu;
        }

        /// <summary>Starts a world (made if there is none) with the open-server choice on: the game listens on
        /// the loopback port given by CYRIBEX_SERVER_PORT (0 or unset: a free one, logged).</summary>
        public static void Serve()
        {
            FejdStartup menu = Character("Hoster");
            if (menu.m_world == null)
            {
                menu.OnWorldNew();
                menu.m_newWorldName.text = "Shared";
                menu.OnNewWorldDone(true);
                Frames(1);
            }
            menu.m_openServerToggle.isOn = true;
            menu.OnWorldStart();
        }

        /// <summary>Joins a server: the address typed into the server list's add field, then Join.</summary>
        public static void Join(string address)
        {
            FejdStartup menu = Character("Guest");
            menu.OnServerListTab();
            if (!menu.m_serverListGui.m_initialized)
            {
                menu.m_eulaWindow.OnAccept();
                menu.OnServerListTab();
            }
            menu.m_serverListGui.m_addServerTextInput.text = address;
            menu.m_serverListGui.OnAddServer();
            menu.JoinServer();
        }

        /// <summary>Pumps frames paced for real sockets until done() holds; false when the seconds ran out first.</summary>
        public static bool RunUntil(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                if (clock.Elapsed.TotalSeconds > seconds) return false;
                PlayerLoopStandIn.Frame(1f / 60f);
                Thread.Sleep(5);
            }
            return true;
        }

        /// <summary>Runs frames of the engine's player loop (Start, Update, LateUpdate, coroutines).</summary>
        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
                PlayerLoopStandIn.Frame(deltaTime);
        }

        /// <summary>A key held for one frame, then released.</summary>
        public static void Press(Key key)
        {
            Keyboard.current[key].Press();
            Frames(1);
            Keyboard.current[key].Release();
            Frames(1);
        }

        /// <summary>A left click on the first active object whose path (as the screen prints it) ends with the given
        /// one or whose text is the given one ("A > B": the first such B near the first A), made as a player makes it
        /// once the screen has settled (a frame): the pointer over its middle, the left button pressed for a frame,
        /// then released; the engine's input module delivers it.</summary>
        public static bool Click(string path)
        {
            Frames(1);
            string[] parts = path.Split(" > ");
            Transform anchor = Find(Object.FindObjectsOfType<Transform>(), parts[0]).FirstOrDefault();
            var near = parts.Length == 1 || anchor == null ? Find(Object.FindObjectsOfType<Transform>(), path)
                : Ancestors(anchor).SelectMany(a => Find(a.GetComponentsInChildren<Transform>(), parts[1]));
            Transform target = near.FirstOrDefault(t => ExecuteEvents.GetEventHandler<IPointerClickHandler>(t.gameObject) != null);
            if (target == null) return false;
            var corners = new Vector3[4];
            ((RectTransform)target).GetWorldCorners(corners);
            Mouse.current.position.Set((corners[0] + corners[2]) / 2f);
            Mouse.current.leftButton.Press();
            Frames(1);
            Mouse.current.leftButton.Release();
            Frames(1);
            return true;
        }

        private static IEnumerable<Transform> Find(IEnumerable<Transform> among, string path) => among.Where(t => t.gameObject.activeInHierarchy
            && (("/" + PathOf(t)).EndsWith("/" + path) || t.GetComponent<TMP_Text>()?.text == path));

        private static IEnumerable<Transform> Ancestors(Transform t)
        {
            for (; t != null; t = t.parent) yield return t;
        }

        private static string PathOf(Transform t) => t.parent == null ? t.name : PathOf(t.parent) + "/" + t.name;

        /// <summary>Quits as the engine does: Application.quitting, then every object goes (OnDestroy).</summary>
        public static void Quit() => Application.Quit();

        /// <summary>The renderer's plain stand-in: the active UI objects under each root canvas, with their texts.</summary>
        public static string Screen()
        {
            var screen = new StringBuilder();
            foreach (Canvas canvas in Object.FindObjectsOfType<Canvas>()
                .Where(c => c.isActiveAndEnabled && c.transform.parent?.GetComponentInParent<Canvas>() == null)
                .OrderBy(c => c.sortingOrder))
                Print(canvas.transform, 0, screen);
            return screen.ToString();
        }

        private static void Print(Transform node, int depth, StringBuilder screen)
        {
            if (!node.gameObject.activeInHierarchy)
                return;
            TMP_Text text = node.GetComponent<TMP_Text>();
            screen.Append(' ', depth * 2).Append(node.name);
            if (text != null && text.enabled && !string.IsNullOrEmpty(text.text))
                screen.Append(": ").Append(text.text.Replace("\n", " / "));
            screen.AppendLine();
            for (int i = 0; i < node.childCount; i++)
                Print(node.GetChild(i), depth + 1, screen);
        }
    }
}
