/*
 * Adds a CyriBex entry to the pause menu's vertical settings column by cloning the native settings
 * button, and, when VanillaSkin.On is set, replaces the native log-out confirmation with a Kit
 * dialog. Init installs Harmony postfixes on Menu. Each UpdateNavigation then runs Insert and
 * Place, while Show and Hide drive PauseCards. A Ledger entry undoes everything: it unpatches,
 * restores the cards, destroys the named buttons and rebuilds navigation.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace CyriBex.Core
{
    // Keeps CyriBex settings near the familiar vanilla settings row.
    internal static class PauseMenuSettings
    {
        /// <summary>
        /// Name given to the cloned object, so Find and Place can look it up among the settings
        /// button's siblings and reuse it instead of cloning again.
        /// </summary>
        private const string ButtonName = "CyriBex.Settings";
        private const string CompendiumButtonName = "CyriBex.Compendium";
        /// <summary>
        /// Set on the first failure, so Insert logs once even though UpdateNavigation runs on every
        /// menu open.
        /// </summary>
        private static bool _logged;

        internal static void Init()
        {
            if (Application.isBatchMode || SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null) return;
            var harmony = new Harmony("miteren.cyribex.core.pausemenu");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "pause menu settings");
            // Unpatching comes first so that the closing UpdateNavigation call cannot trigger the
            // Navigation postfix and recreate the button just destroyed.
            Ledger.Add("pause menu settings", () =>
            {
                harmony.UnpatchSelf();
                PauseCards.Restore();
                var menu = Menu.instance;
                foreach (var name in new[] { ButtonName, CompendiumButtonName })
                {
                    var button = Find(menu, name);
                    if (button != null) Object.Destroy(button.gameObject);
                }
                // The game builds button neighbours only when the menu opens.
                if (menu != null) menu.UpdateNavigation();
            });
        }

        /// <summary>
        /// Returns null if the menu, its settings button, that button's parent or the named child
        /// is missing.
        /// </summary>
        private static Button Find(Menu menu, string name)
        {
            var settings = menu != null ? menu.m_settingsButton : null;
            var existing = settings != null && settings.transform.parent != null ? settings.transform.parent.Find(name) : null;
            return existing != null ? existing.GetComponent<Button>() : null;
        }

        /// <summary>
        /// Cleanup on failure destroys only buttons cloned during this call, so a button left from
        /// an earlier open is kept.
        /// </summary>
        private static void Insert(Menu menu)
        {
            var created = new List<Button>();
            try
            {
                // Our pause controls share the vertical settings column. Add no
                // separate layout row that could place them beside that column.
                var settings = menu != null ? menu.m_settingsButton : null;
                // Throwing sends a missing button into the same cleanup and log path as a layout
                // mismatch.
                if (settings == null || settings.transform.parent == null) throw new System.InvalidOperationException("Settings button missing");
                Place(menu, settings, settings, ButtonName, "CyriBex", () => SettingsWindow.Open(null), created);
            }
            catch (System.Exception e)
            {
                foreach (var button in created) if (button != null) Object.Destroy(button.gameObject);
                if (!_logged)
                {
                    _logged = true;
                    MwLog.Debug("Pause menu settings unavailable: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Example: for a column Settings→Logout, after the call Settings.down is the new button,
        /// the button's up is Settings and its down is Logout, and Logout.up is the button.
        /// </summary>
        private static Button Place(Menu menu, Button settings, Button after, string name, string text,
            System.Action open, List<Button> created)
        {
            var parent = settings.transform.parent;
            var existing = parent.Find(name);
            var button = existing != null ? existing.GetComponent<Button>() : null;
            if (button == null)
            {
                // Copy the native settings button directly instead of guessing
                // at its internal presentation components.
                if (settings.GetComponentInChildren<TMP_Text>(true) == null || parent.GetComponent<VerticalLayoutGroup>() == null)
                    throw new System.InvalidOperationException("Settings layout differs");
                button = Object.Instantiate(settings, parent);
                created.Add(button);
                button.name = name;
                button.GetComponentInChildren<TMP_Text>(true).text = text;
                // A fresh event drops the listeners copied from the native button, so a click does
                // not also open the vanilla settings.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() =>
                    {
                        menu.Hide();
                        open();
                    });
                LedgerTrack.Object(button.gameObject, "pause menu button");
            }
            // The sibling index is set again on every call, because the vertical layout group
            // orders children by sibling index.
            button.transform.SetSiblingIndex(after.transform.GetSiblingIndex() + 1);
            // The clone is shown or hidden to match the native settings button.
            button.gameObject.SetActive(settings.gameObject.activeSelf);

            // Keep the vertical loop complete after inserting one button.
            var below = after.navigation.selectOnDown;
            var navigation = button.navigation;
            navigation.mode = Navigation.Mode.Explicit;
            navigation.selectOnUp = after;
            navigation.selectOnDown = below;
            button.navigation = navigation;
            navigation = after.navigation;
            navigation.selectOnDown = button;
            after.navigation = navigation;
            // below is null when after had no down link, so there is no upward link to repoint.
            if (below != null)
            {
                navigation = below.navigation;
                navigation.selectOnUp = button;
                below.navigation = navigation;
            }
            return button;
        }

        [HarmonyPatch]
        private static class Patches
        {
            /// <summary>
            /// As a postfix this runs after the native OnLogout, which is why the native dialog is
            /// switched off at the end.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Menu), nameof(Menu.OnLogout))]
            private static void Logout(Menu __instance)
            {
                if (!VanillaSkin.On) return;
                var dialog = global::CyriBex.UI.Kit.Dialog(Lang.T("core.log_out_2", "Log out?"), 420f);
                var lifetime = dialog.gameObject.AddComponent<LogoutPrompt>();
                lifetime.Menu = __instance;
                // Each button sets Answered before calling Menu, so LogoutPrompt.OnDestroy does
                // not call OnLogoutNo a second time.
                dialog.AddButton("Cancel", () => { lifetime.Answered = true; __instance.OnLogoutNo(); }, false, true);
                dialog.AddButton(Lang.T("core.log_out", "Log out"), () =>
                    {
                        lifetime.Answered = true;
                        __instance.OnLogoutYes();
                    }, true, true);
                // The Kit prompt owns this decision; never expose the native card too.
                __instance.m_logoutDialog.gameObject.SetActive(false);
            }

            /// <summary>
            /// The game rebuilds navigation when the menu opens, so the button is inserted again
            /// and its links respliced each time.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Menu), nameof(Menu.UpdateNavigation))]
            private static void Navigation(Menu __instance) { Insert(__instance); }

            [HarmonyPostfix, HarmonyPatch(typeof(Menu), nameof(Menu.Show))]
            private static void Shown(Menu __instance) { PauseCards.Show(__instance); }

            [HarmonyPostfix, HarmonyPatch(typeof(Menu), nameof(Menu.Hide))]
            private static void Hidden() { PauseCards.Hide(); }
        }

        // A prompt closed without an answer declines the log out.
        private sealed class LogoutPrompt : MonoBehaviour
        {
            /// <summary>
            /// The menu whose OnLogoutNo is called if the prompt closes without an answer.
            /// </summary>
            internal Menu Menu;
            internal bool Answered;
            private void OnDestroy()
            {
                // Runs when the dialog object is destroyed. If neither button set Answered, it
                // declines the log out.
                if (!Answered && Menu != null) Menu.OnLogoutNo();
            }
        }
    }
}
