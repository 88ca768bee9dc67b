using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CyriBex.Host
{
    /// <summary>The mod loader's and the engine's part: boots the plug-in, pumps frames, prints the screen.</summary>
    public static class Host
    {
        public static CorePlugin Plugin { get; private set; }

        /// <summary>Loader paths and the game's save folder under the folder; the plug-in added as the loader
        /// does (Awake runs every module's Init), registered, then the game's start scene loaded.</summary>
        public static CorePlugin Boot(string folder)
        {
            folder = Path.GetFullPath(folder);
            Paths.SetRoot(folder);
            Application.persistentDataPath = Path.Combine(folder, "saves");
            Directory.CreateDirectory(Application.persistentDataPath);
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Plugin = manager.AddComponent<CorePlugin>();
            Chainloader.PluginInfos[Plugin.Info.Metadata.GUID] = Plugin.Info;
            SceneManager.sceneBuilder = GameScenes.Build;
            SceneManager.LoadScene("start");
            return Plugin;
        }

        /// <summary>Runs frames of the engine's player loop (Start, Update, LateUpdate, coroutines).</summary>
        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++)
                PlayerLoopStandIn.Frame(deltaTime);
        }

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
