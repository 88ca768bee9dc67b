/*
 * Replaces the main menu's changelog button with a window that lists the mods' player notes, read
 * once from an embedded changelog resource, and shows the game's own changelog text on a second
 * tab. Harmony patches on the menu drive it: the button prefix calls Open, the notice postfix
 * calls Mark, and the menu's OnDestroy closes the window. The window, its tabs, list, scroll view
 * and loaded images are shared static state, which Close and Forget clear together. If building
 * the window throws, _failed makes later clicks fall through to the game's changelog until the
 * ledger runtime action resets it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// <summary>
    /// What's New opens at Valheim's own changelog button and shows what the mods changed, with the
    /// game's changelog text on a second tab.
    /// </summary>
    internal static class WhatsNew
    {
        private const float Width = 760f;
        private const float Height = 520f;
        private const float Indent = 18f;
        private const float ImageHeight = 360f;
        /// <summary>
        /// Image files larger than 8 MiB (8,388,608 bytes) are skipped, not loaded.
        /// </summary>
        private const long ImageBytes = 8L * 1024L * 1024L;
        /// <summary>
        /// Compared by exact string against the version headings in the notes, and by version order
        /// against the stored seen value.
        /// </summary>
        private const string CurrentVersion = "1.0.1";
        /// <summary>
        /// Looked up by reflection; when the module or method is missing this stays null and Load
        /// returns no images.
        /// </summary>
        private static readonly MethodInfo LoadImage = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule")
            ?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
        private static List<NotesVersion> _notes = new List<NotesVersion>();
        /// <summary>
        /// Every texture and sprite made for the open page, kept so a tab switch or close can
        /// destroy them.
        /// </summary>
        private static readonly List<UnityEngine.Object> Images = new List<UnityEngine.Object>();
        /// <summary>
        /// A hidden personal setting holding the last version the player opened the notes for.
        /// </summary>
        private static Setting<string> _seen;
        private static KitPanel _window;
        private static KitTab _meadTab, _gameTab;
        private static KitList _list;
        private static ScrollRect _scroll;
        /// <summary>
        /// Set after a failed build; Open then returns false so the game's own changelog opens
        /// instead.
        /// </summary>
        private static bool _failed;

        /// <summary>
        /// Added to the window's own GameObject, so its lifetime matches the window's.
        /// </summary>
        private sealed class Watcher : MonoBehaviour
        {
            private void Update()
            {
                // Acts only while this component's object is still the current window and the
                // topmost modal, so input aimed at a dialog above it is ignored.
                if (_window == null || _window.gameObject != gameObject ||
                    KitBackdrop.TopModal() != gameObject) return;
                FejdStartup menu = FejdStartup.instance;
                if (ZInput.GetButtonDown("JoyTabLeft")) Show(menu, false);
                else if (ZInput.GetButtonDown("JoyTabRight")) Show(menu, true);
                float stick = ZInput.GetJoyRightStickY();
                if (_scroll != null && Mathf.Abs(stick) > .1f &&
                    _scroll.content.rect.height > _scroll.viewport.rect.height)
                {
                    // Converts a fixed pixel rate of twice the window height per second into
                    // normalized units. For example, with 1560 px of content in a 520 px viewport
                    // the overflow is 1040 px, so full stick moves 1040 px, the whole range, per
                    // second.
                    float speed = Height * 2f * Time.unscaledDeltaTime /
                        (_scroll.content.rect.height - _scroll.viewport.rect.height);
                    _scroll.verticalNormalizedPosition = Mathf.Clamp01(
                        _scroll.verticalNormalizedPosition - stick * speed);
                }
            }

            private void OnDestroy()
            {
                // Handles the window being destroyed from outside: state is cleared without a
                // second Destroy.
                if (_window != null && _window.gameObject == gameObject) Forget();
            }
        }

        internal static void Init(SettingsPage page)
        {
            _seen = page.Text("whats_new_seen", "Last changelog version", "", SettingPolicy.Personal, true);
            page.Hide(_seen);
            // Closes any window, clears the failure flag and notes, then asks the menu to recheck
            // its notice, which runs the Notice postfix again when the menu's changelog parts are
            // present.
            Ledger.AddRuntime("release notes", () =>
            {
                Close();
                _failed = false;
                _notes = new List<NotesVersion>();
                FejdStartup menu = FejdStartup.instance;
                if (menu != null && menu.m_changeLogNotice != null && menu.m_changeLog != null &&
                    menu.m_changeLog.GetComponent<ChangeLog>() != null) menu.CheckShowChangelogNotice();
            });
            LoadNotes();
            Harmony harmony = new Harmony("miteren.cyribex.core.whatsnew");
            // If any patch fails, the ones already applied are removed before the exception
            // propagates.
            try { harmony.PatchAll(typeof(Patches)); }
            catch { harmony.UnpatchSelf(); throw; }
            LedgerTrack.Patch(harmony, "release notes");
            // Covers a menu that already exists at Init, whose notice check ran before the postfix
            // was in place.
            Mark(FejdStartup.instance);
        }

        private static void LoadNotes()
        {
            using (Stream stream = typeof(WhatsNew).Assembly.GetManifestResourceStream("CyriBex.Core.Changelog"))
            {
                if (stream == null) return;
                using (StreamReader reader = new StreamReader(stream))
                    _notes = ChangelogRules.PlayerNotes(reader.ReadToEnd());
            }
        }

        /// <summary>
        /// False when the changelog resource was missing or has no heading equal to CurrentVersion.
        /// </summary>
        private static bool HasCurrentNotes => _notes.Any(version => version.Version == CurrentVersion);

        private static void Mark(FejdStartup menu)
        {
            // Mark only ever lights the notice; it never hides one the game showed.
            if (Application.isBatchMode || menu == null || menu.m_changeLogNotice == null || _seen == null) return;
            if (VersionSeenRules.MarkLit(menu.m_changeLogNotice.activeSelf, HasCurrentNotes,
                CurrentVersion, _seen.Local))
                menu.m_changeLogNotice.SetActive(true);
        }

        private static bool Open(FejdStartup menu)
        {
            if (Application.isBatchMode || _failed || _seen == null) return false;
            // A second click on the button closes the window, and returning true still suppresses
            // the game's handler.
            if (_window != null) { Close(); return true; }
            try
            {
                Build(menu);
                if (menu.m_changeLog != null) menu.m_changeLog.SetActive(false);
                if (menu.m_changeLogNotice != null) menu.m_changeLogNotice.SetActive(false);
                // Stores the game's changelog hash as its own button would, so the game's notice
                // stays off for this changelog.
                PlatformPrefs.SetInt("ChangeLogHash", menu.GetChangelogHash());
                PlatformPrefs.Save();
                // The seen value only moves forward, and only when notes exist for this build.
                if (HasCurrentNotes && VersionSeenRules.Unseen(CurrentVersion, _seen.Local))
                    _seen.TrySetLocal(CurrentVersion, out _);
                return true;
            }
            catch (Exception exception)
            {
                // Close discards the half-built window; _failed keeps later clicks from retrying.
                Close();
                _failed = true;
                MwLog.WarnOnce("release-notes", "Release notes unavailable, the game's changelog opens instead: " + exception.Message);
                return false;
            }
        }

        private static void Close()
        {
            // Captured first because Forget nulls _window.
            KitPanel panel = _window;
            Forget();
            if (panel != null) UnityEngine.Object.Destroy(panel.gameObject);
        }

        private static void Forget()
        {
            _window = null; _gameTab = _meadTab = null; _list = null; _scroll = null; DropImages();
        }

        private static void DropImages()
        {
            foreach (UnityEngine.Object item in Images) if (item != null) UnityEngine.Object.Destroy(item);
            Images.Clear();
        }

        private static void Build(FejdStartup menu)
        {
            _window = Kit.Window(Lang.T("core.changelog", "Changelog"), Width);
            _window.gameObject.AddComponent<Watcher>();
            KitTabStrip tabs = Kit.TabStrip(_window.HeadSlot);
            _meadTab = tabs.Tab("CyriBex", () => Show(menu, false));
            _gameTab = tabs.Tab("Valheim", () => Show(menu, true));
            _window.AddClose(Close);
            _list = Kit.List(_window.Content, Height);
            _list.Bare = true;
            _scroll = _list.GetComponent<ScrollRect>();
            // Opens on the game's tab when there are no mod notes to show.
            Show(menu, _notes.Count == 0);
        }

        private static void Show(FejdStartup menu, bool game)
        {
            if (_window == null) return;
            _meadTab.Open = !game;
            _gameTab.Open = game;
            // Copied to an array because children are reparented inside the loop.
            foreach (Transform child in _list.Content.Cast<Transform>().ToArray())
            {
                child.gameObject.SetActive(false);
                // Destroy is deferred to the end of the frame, so old rows are deactivated and
                // detached first to keep them out of this frame's layout.
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            // Sprites and textures from the previous page are freed before the new page loads its
            // own.
            DropImages();
            RectTransform page = Parts.Rect("Notes", _list.Content);
            VerticalLayoutGroup group = page.gameObject.AddComponent<VerticalLayoutGroup>();
            group.childControlWidth = group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            group.spacing = 6f;
            group.padding = new RectOffset(4, 8, 4, 12);
            if (game) GameNotes(menu, page);
            else MeadNotes(page);
            if (_scroll != null)
            {
                // Forces a layout pass so the new content height is known before scrolling to the
                // top (1 is the top).
                Canvas.ForceUpdateCanvases();
                _scroll.verticalNormalizedPosition = 1f;
            }
        }

        private static void MeadNotes(Transform page)
        {
            bool first = true;
            foreach (NotesVersion version in _notes)
            {
                if (!first) Gap(page, 10f);
                first = false;
                TextMeshProUGUI title = Kit.Label(page, "Version", version.Version);
                title.font = Theme.HeadingFont;
                title.fontSize = Theme.HeadingSize;
                title.color = Theme.Heading;
                // Version strings, section names and change text are shown literally, with
                // rich-text tags left as typed.
                title.richText = false;
                foreach (NotesSection section in version.Sections)
                {
                    // Items under a section with an empty mod name get no section heading.
                    if (section.Mod.Length > 0)
                    {
                        Gap(page, 4f);
                        Kit.Section(page, section.Mod);
                    }
                    foreach (NotesItem item in section.Items)
                    {
                        Change(page, item.Text);
                        if (item.Image != null) Picture(page, section.Mod, item.Image);
                    }
                }
            }
        }

        private static void GameNotes(FejdStartup menu, Transform page)
        {
            ChangeLog changelog = menu != null && menu.m_changeLog != null ? menu.m_changeLog.GetComponent<ChangeLog>() : null;
            if (changelog == null) return;
            TextMeshProUGUI text = Kit.Label(page, "Game", changelog.GetPlatformText() ?? "");
            // Follows the game's own text field setting, and falls back to rich text when that
            // field is missing.
            text.richText = changelog.m_textField == null || changelog.m_textField.richText;
            text.textWrappingMode = TextWrappingModes.Normal;
        }

        private static void Gap(Transform page, float height) =>
            Parts.Size(Parts.Rect("Gap", page).gameObject, 0f, height);

        private static void Change(Transform page, string change)
        {
            RectTransform row = Parts.Rect("Change", page);
            Parts.Row(row.gameObject, 0f, TextAnchor.UpperLeft);
            TextMeshProUGUI dot = Kit.Label(row, "Dot", "•");
            dot.color = Theme.TextDim;
            dot.alignment = TextAlignmentOptions.Top;
            Parts.Size(dot.gameObject, Indent, 0f);
            TextMeshProUGUI text = Kit.Label(row, "Text", change);
            text.richText = false;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        }

        private static void Picture(Transform page, string mod, string file)
        {
            Sprite sprite = Load(mod, file);
            if (sprite == null) return;
            // Bounds the image to 686 px wide (760 less 18 of indent and 56 of margin) and 360 px
            // high; a zero or negative width skips the picture.
            ChangelogRules.Fit(sprite.texture.width, sprite.texture.height, Width - Indent - 56f,
                ImageHeight, out float width, out float height);
            if (width <= 0f) return;
            RectTransform row = Parts.Rect("Picture", page);
            // The left padding equals the bullet width, so pictures line up with the change text
            // above them.
            Parts.Row(row.gameObject, 0f, TextAnchor.UpperLeft).padding = new RectOffset((int)Indent, 0, 2, 4);
            Image image = Parts.Flat("Image", row);
            image.sprite = sprite;
            image.preserveAspect = true;
            Parts.Size(image.gameObject, width, height);
        }

        private static Sprite Load(string mod, string file)
        {
            if (LoadImage == null) return null;
            try
            {
                foreach (string folder in Folders(mod))
                {
                    string path = Path.Combine(folder, file);
                    if (!File.Exists(path) || new FileInfo(path).Length > ImageBytes) continue;
                    Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // Tracked before decoding so the texture is destroyed on close even if
                    // decoding fails.
                    Images.Add(texture);
                    // The third argument marks the texture non-readable after upload. A failed
                    // decode moves on to the next folder.
                    if ((bool)LoadImage.Invoke(null, new object[] { texture, File.ReadAllBytes(path), true }))
                    {
                        texture.wrapMode = TextureWrapMode.Clamp;
                        Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                            new Vector2(.5f, .5f), 100f);
                        Images.Add(sprite);
                        return sprite;
                    }
                }
            }
            catch (Exception exception) { MwLog.WarnOnce("release-notes-image", "A release notes image could not be read: " + exception.Message); }
            return null;
        }

        private static IEnumerable<string> Folders(string mod)
        {
            // A section named "Farming " looks in the folder of plugin
            // "miteren.cyribex.farming", then in the core plugin's folder.
            string requested = "miteren.cyribex." + (mod ?? "").Trim().ToLowerInvariant();
            foreach (string guid in new[] { requested, "miteren.cyribex.core" })
                if (Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) && info != null &&
                    !string.IsNullOrEmpty(info.Location))
                {
                    string folder = Path.GetDirectoryName(info.Location);
                    if (!string.IsNullOrEmpty(folder)) yield return folder;
                }
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnButtonShowChangelog")]
            private static bool Click(FejdStartup __instance, bool __runOriginal = true)
            {
                // Another prefix has already skipped the game's handler, so the window stays
                // closed as well.
                if (!__runOriginal) return false;
                // When Open succeeds the game's handler is skipped, and when it fails the game's
                // changelog opens as usual.
                return !Open(__instance);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "CheckShowChangelogNotice")]
            private static void Notice(FejdStartup __instance) => Mark(__instance);

            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnDestroy")]
            private static void Destroy() => Close();
        }
    }
}
