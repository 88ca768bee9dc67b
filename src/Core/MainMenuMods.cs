/*
 * Adds a Mods button to the title menu by cloning the Settings button, and records each change it
 * makes so the change can be taken back. A Harmony postfix on FejdStartup.Start runs Refresh,
 * which builds the button once per menu, and a prefix on OnDestroy runs Remove; Init also hands
 * Remove to the ledger. Each edit to navigation, to the menu's button array and to button
 * positions pushes a closure onto Undo, and Remove replays those closures before it destroys the
 * clone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriBex.Core
{
    internal static class MainMenuMods
    {
        private static Button _button;
        /// <summary>
        /// Restore actions kept in the order their changes were made. Each one checks its target
        /// with Unity's null test, so a destroyed object is skipped rather than touched.
        /// </summary>
        private static readonly List<Action> Undo = new List<Action>();

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.menumods");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "main menu mods");
            Ledger.Add("main menu mods", Remove);
        }

        private static void Remove()
        {
            foreach (var undo in Undo) undo();
            Undo.Clear();
            if (_button != null) Object.Destroy(_button.gameObject);
            _button = null;
        }

        private static void Refresh()
        {
            if (Application.isBatchMode) return;
            // TitleMenu is restored before the edit and refreshed in the finally block, so the
            // refresh still runs when RefreshCore throws.
            TitleMenu.Restore();
            try { RefreshCore(); }
            finally { TitleMenu.Refresh(); }
        }

        private static void RefreshCore()
        {
            var menu = FejdStartup.instance;
            // A live _button means the clone already exists, so a second Start adds nothing until
            // Remove clears it.
            if (menu == null || _button != null) return;
            // Takes the first button whose name contains settings in any case, inactive ones
            // included. With no match, no button is added.
            var settings = menu.m_menuList.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b.name.ToLowerInvariant().Contains("settings"));
            if (settings == null) return;
            var next = settings.navigation.selectOnDown;
            var oldNavigation = settings.navigation;
            Undo.Add(() => { if (settings != null) settings.navigation = oldNavigation; });
            if (next != null)
            {
                var oldNext = next.navigation;
                Undo.Add(() => { if (next != null) next.navigation = oldNext; });
            }

            var oldButtons = AccessTools.Field(typeof(FejdStartup), "m_menuButtons").GetValue(menu);
            Undo.Add(() => { if (menu != null) AccessTools.Field(typeof(FejdStartup), "m_menuButtons").SetValue(menu, oldButtons); });

            _button = Object.Instantiate(settings, settings.transform.parent);
            _button.name = "CyriBex.Mods";
            _button.GetComponentInChildren<TMP_Text>(true).text = MenuButtonRules.Mods;
            // A fresh event drops the listeners copied from Settings, so a click on the clone only
            // calls Open.
            _button.onClick = new Button.ButtonClickedEvent();
            _button.onClick.AddListener(Open);
            _button.transform.SetSiblingIndex(settings.transform.GetSiblingIndex() + 1);

            var nav = _button.navigation;
            nav.mode = Navigation.Mode.Explicit;
            nav.selectOnUp = settings;
            nav.selectOnDown = next;
            _button.navigation = nav;
            nav = settings.navigation;
            nav.selectOnDown = _button;
            settings.navigation = nav;
            if (next != null)
            {
                nav = next.navigation;
                nav.selectOnUp = _button;
                next.navigation = nav;
            }

            if (settings.GetComponentInParent<VerticalLayoutGroup>() == null)
            {
                var rect = (RectTransform)_button.transform;
                // Without a layout group the buttons are placed by hand. The gap is the vertical
                // spacing between Settings and the button below it, or the clone's own height when
                // there is none. With Settings at y -100 and the next button at -160, the gap is
                // 60, so the clone moves from -100 to -160 and each later sibling moves down 60.
                var gap = next != null ? Mathf.Abs(((RectTransform)settings.transform).anchoredPosition.y - ((RectTransform)next.transform).anchoredPosition.y) : rect.rect.height;
                rect.anchoredPosition -= new Vector2(0f, gap);
                foreach (var button in menu.m_menuList.GetComponentsInChildren<Button>(true))
                {
                    if (button == _button || button.transform.GetSiblingIndex() <= _button.transform.GetSiblingIndex()) continue;
                    var transformRect = (RectTransform)button.transform;
                    var oldPosition = transformRect.anchoredPosition;
                    Undo.Add(() => { if (transformRect != null) transformRect.anchoredPosition = oldPosition; });
                    transformRect.anchoredPosition -= new Vector2(0f, gap);
                }
            }
            // The overload without true skips inactive buttons, so the array is rebuilt from
            // active buttons only, and the clone is now part of it.
            AccessTools.Field(typeof(FejdStartup), "m_menuButtons").SetValue(menu, menu.m_menuList.GetComponentsInChildren<Button>());
        }

        private static void Open()
        {
            SettingsWindow.Open(null);
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(FejdStartup), "Start")]
            private static void Start() { Refresh(); }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(FejdStartup), "OnDestroy")]
            private static void Destroy() { Remove(); }
        }
    }
}
