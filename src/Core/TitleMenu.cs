using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>The main menu and the cinematic list under it in the Kit skin. The skin follows
    /// the setting and the theme, is put on the cinematic list each time it opens, and the stock
    /// look comes back when the menu is destroyed or the feature is unloaded.</summary>
    internal static class TitleMenu
    {
        private static Setting<bool> _enabled;
        private static System.Action _restore;
        private static System.Action _restoreList;

        internal static void Init(SettingsPage page)
        {
            _enabled = page.Toggle("title_menu", "Title menu", true, SettingPolicy.Personal, true);
            _enabled.Changed += Refresh;
            Theme.Changed += Refresh;
            Ledger.Add("title menu", () =>
            {
                _enabled.Changed -= Refresh;
                Theme.Changed -= Refresh;
                Restore();
                // With the setting gone, Refresh and Cinematics return without skinning.
                _enabled = null;
            });

            var harmony = new Harmony("miteren.cyribex.core.titlemenu");
            // A failed patch leaves none of its patches in place, and the rethrow makes Init fail.
            try { harmony.PatchAll(typeof(Patches)); }
            catch { harmony.UnpatchSelf(); throw; }
            LedgerTrack.Patch(harmony, "title menu");
            // Covers a menu that already exists when Init runs.
            Refresh();
        }

        internal static void Restore()
        {
            // The field is cleared before the call, so each restore runs at most once, even if it
            // throws or calls Restore again.
            var back = _restore;
            _restore = null;
            back?.Invoke();
            var back2 = _restoreList;
            _restoreList = null;
            back2?.Invoke();
        }

        private static void Cinematics(FejdStartup menu)
        {
            // A clip unlocked since the last opening joins the list, stock look again.
            var stale = _restoreList;
            _restoreList = null;
            stale?.Invoke();
            // Returning here after the restore leaves the list in the stock look.
            if (Application.isBatchMode || _enabled == null || !_enabled.Value
                || menu == null || menu.m_cinematicsMenuList == null) return;
            try { _restoreList = UI.KitMenuSkin.List(menu.m_cinematicsMenuList); }
            catch (System.Exception e)
            {
                MwLog.WarnOnce("title-menu-list", "Cinematics list keeps the game's look: " + e.Message);
            }
        }

        internal static void Refresh()
        {
            // Undo the current skin first, so a theme change or switching the setting off leaves
            // no old skin behind.
            Restore();
            if (Application.isBatchMode) return;
            var menu = FejdStartup.instance;
            if (_enabled == null || !_enabled.Value || menu == null || menu.m_menuList == null) return;
            try { _restore = UI.KitMenuSkin.Apply(menu.m_menuList, false); }
            catch (System.Exception e)
            {
                MwLog.WarnOnce("title-menu", "Title menu unavailable: " + e.Message);
            }
            // The cinematic list is already populated; skin it now too.
            if (menu.m_cinematicsMenuList != null
                && menu.m_cinematicsMenuList.GetComponentInChildren<UnityEngine.UI.Button>(true) != null)
                Cinematics(menu);
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "Start")]
            private static void Start() { Refresh(); }

            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnCinematics")]
            private static void Opened(FejdStartup __instance) { Cinematics(__instance); }

            /// <summary>
            /// As a prefix, the stock look is put back while the menu's objects still exist.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnDestroy")]
            private static void Destroy() { Restore(); }
        }
    }
}
