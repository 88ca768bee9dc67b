/*
 * Tracks native window roots that carry a NativeWindowSkin component, adding the component on a
 * root's first Apply and rescanning it with the given scope on later calls. Harmony postfixes on
 * game methods call Apply as windows wake, open, fill or change tab. Refresh runs whenever the
 * vanilla skin, theme or panel look changes: it restores every tracked window, then, if the skin
 * is on, reapplies the previously tracked roots and the known singleton windows that are open. The
 * shared popup parent is styled only while the popup on top comes from owned code. The ledger
 * entry unhooks the events and destroys every skin component.
 */
namespace CyriBex.Core;

using System;
using HarmonyLib;
using CyriBex.UI;
using System.Collections.Generic;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;

/// <summary>Restyles the game's native Settings menu into the vanilla window skin.</summary>
internal static class SettingsSkin
{
    /// <summary>
    /// Shared by Apply, Release, Owns, Restore, Refresh and the Dropdown postfix. A destroyed root
    /// or component compares equal to null, and Apply prunes those entries before it touches the
    /// table.
    /// </summary>
    private static readonly Dictionary<Transform, NativeWindowSkin> Windows = new Dictionary<Transform, NativeWindowSkin>();

    internal static void Init()
    {
        // In batch mode nothing is patched and no events are subscribed.
        if (UnityEngine.Application.isBatchMode)
        {
            return;
        }

        var harmony = new Harmony("miteren.cyribex.core.settingsskin");
        // If either PatchAll throws, every patch already made under this Harmony id is removed
        // before rethrowing. The events and the ledger entry are then never registered.
        try
        {
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(Tabs));
        }
        catch
        {
            harmony.UnpatchSelf();
            throw;
        }

        LedgerTrack.Patch(harmony, "settings skin");
        VanillaSkin.Switched += Refresh;
        Theme.Changed += Refresh;
        UI.PanelLook.Changed += Refresh;
        Ledger.Add("settings skin", () =>
        {
            VanillaSkin.Switched -= Refresh;
            Theme.Changed -= Refresh;
            UI.PanelLook.Changed -= Refresh;
            // Restore(true) destroys the components and empties the table, so no skin outlives the
            // ledger entry.
            Restore(true);
            BuildCostCard.Restore();
        });
    }

    internal static bool Owns(UnityEngine.Transform root)
    {
        // False for an untracked root, and also for a tracked one whose skin Refresh or Release
        // has disabled.
        return Windows.TryGetValue(root, out var skin) && skin != null && skin.enabled;
    }

    private static void Restore(bool leaving)
    {
        // The table is cleared only after the loop, because removing entries during enumeration
        // would throw. Destroy is deferred by Unity, so the loop itself does not change the table.
        foreach (var skin in Windows.Values)
        {
            if (skin == null)
            {
                continue;
            }

            skin.Restore();
            skin.enabled = false;
            if (leaving)
            {
                UnityEngine.Object.Destroy(skin);
            }
        }

        if (leaving)
        {
            Windows.Clear();
        }
    }

    private static void Refresh()
    {
        // The pairs are copied first, because the Apply calls below prune and add entries, and
        // that would break a live enumeration of Windows.
        var roots = new List<KeyValuePair<Transform, NativeWindowSkin>>(Windows);
        // Every skin is restored and disabled before the early return. Switching the skin off
        // therefore leaves each window in its native look, while its entry stays for a later
        // reapply.
        Restore(false);
        // The build cost card is put back on by the next piece hover.
        BuildCostCard.Restore();
        if (!VanillaSkin.On)
        {
            return;
        }

        // The popup parent is handled by Popup, which checks who owns the
        // popup on top.
        var excluded = PopupRoot();
        foreach (var pair in roots)
        {
            // Each root is reapplied with the scope it last had. For example, a credits panel
            // tracked with Buttons scope comes back with Buttons, not the default Window.
            if (pair.Key != null && pair.Value != null && pair.Key != excluded)
            {
                Apply(pair.Key, pair.Value.Scope);
            }
        }
        var settings = global::Settings.instance;
        if (settings != null)
        {
            // Settings is applied even if it was never tracked, so an open settings window picks
            // up the change.
            Apply(settings.transform, NativeSkinScope.Window);
        }
        Popup(UnifiedPopup.instance);
        TitleWindows(FejdStartup.instance);
        StartupNotices(FejdStartup.instance);
        Connecting(ZNet.instance);
        // The quit, split and build windows are styled only while they are shown. Feedback is
        // styled whenever an instance exists.
        if (Menu.instance != null && Menu.instance.m_quitDialog != null && Menu.instance.m_quitDialog.gameObject.activeInHierarchy)
        {
            Apply(Menu.instance.m_quitDialog, NativeSkinScope.Window);
        }
        if (Feedback.m_instance != null)
        {
            Apply(Feedback.m_instance.transform, NativeSkinScope.Window);
        }
        var split = InventoryGui.instance != null ? InventoryGui.instance.m_splitDialog : null;
        if (split != null && split.IsActive)
        {
            Apply(split.transform, NativeSkinScope.Window);
        }
        var build = Hud.instance != null ? Hud.instance.m_buildUi : null;
        if (build != null && build.gameObject.activeInHierarchy)
        {
            Apply(build.transform, NativeSkinScope.Window);
        }
    }

    // The build-hover restyle sits at the tail of Hud.SetupPieceInfo: vanilla
    // has just painted the requirement rows, so the card goes on top of that
    // fresh state on every hover.
    private static void BuildCosts(Hud hud, Piece piece)
    {
        // Nothing happens while the skin is off or before the Hud has requirement rows to restyle.
        if (!VanillaSkin.On || hud == null || hud.m_requirementItems == null)
        {
            return;
        }

        try
        {
            BuildCostCard.Apply(hud, piece);
        }
        catch (Exception error)
        {
            // A failure is logged once under its key and never propagates into Hud.SetupPieceInfo.
            MwLog.WarnOnce("settings-skin-build-cost", "Build card unavailable: " + error.Message);
        }
    }

    // Title screen windows: credits, changelog and the EULA window, styled
    // when they are already open.
    private static void TitleWindows(FejdStartup menu)
    {
        if (menu == null)
        {
            return;
        }

        // Credits use the Buttons scope and the changelog and EULA use Chrome. Each scope is
        // stored on the skin and reused by Refresh.
        Title(menu.m_creditsPanel, NativeSkinScope.Buttons);
        Title(menu.m_changeLog, NativeSkinScope.Chrome);
        Title(menu.m_eulaWindow != null ? menu.m_eulaWindow.m_window : null, NativeSkinScope.Chrome);
    }

    private static void Title(GameObject root, NativeSkinScope scope)
    {
        // A null or hidden root is skipped and never enters the table. It is picked up when its
        // open or close postfix runs again.
        if (root != null && root.activeInHierarchy)
        {
            Apply(root.transform, scope);
        }
    }

    // FejdStartup's version, NDA and cloud storage notices.
    private static void StartupNotices(FejdStartup menu)
    {
        if (menu == null)
        {
            return;
        }

        // These panels are applied whether shown or not, so they are styled before they first
        // appear. A null panel is ignored by Apply.
        Apply(menu.m_worldVersionPanel != null ? menu.m_worldVersionPanel.transform : null, NativeSkinScope.Window);
        Apply(menu.m_playerVersionPanel != null ? menu.m_playerVersionPanel.transform : null, NativeSkinScope.Window);
        Apply(menu.m_newGameVersionPanel != null ? menu.m_newGameVersionPanel.transform : null, NativeSkinScope.Window);
        Apply(menu.m_ndaPanel != null ? menu.m_ndaPanel.transform : null, NativeSkinScope.Window);
        Apply(menu.m_cloudStorageWarningNextSave != null ? menu.m_cloudStorageWarningNextSave.transform : null,
            NativeSkinScope.Window);
    }

    // ZNet's connecting dialog.
    private static void Connecting(ZNet net)
    {
        if (net != null)
        {
            Apply(net.m_connectingDialog, NativeSkinScope.Window);
        }
    }

    /// <summary>
    /// Steps, in order: prune dead entries, then reuse the root's existing component or add one,
    /// then set the scope, enable the skin and scan. A repeat call on the same root rescans it, and
    /// the last caller's scope wins.
    /// </summary>
    internal static void Apply(Transform root, NativeSkinScope scope = NativeSkinScope.Window)
    {
        if (!VanillaSkin.On || root == null || Application.isBatchMode)
        {
            return;
        }

        try
        {
            // The list is allocated only when a dead entry is found. Removal waits until
            // enumeration ends.
            List<Transform> released = null;
            foreach (var pair in Windows)
            {
                if (pair.Key == null || pair.Value == null)
                {
                    (released ?? (released = new List<Transform>())).Add(pair.Key);
                }
            }

            if (released != null)
            {
                foreach (var stale in released)
                {
                    Windows.Remove(stale);
                }
            }

            // Reusing a component already on the root keeps a second NativeWindowSkin from being
            // added when the table no longer holds it.
            if (!Windows.TryGetValue(root, out var skin) || skin == null)
            {
                skin = root.GetComponent<NativeWindowSkin>();
                if (skin == null)
                {
                    skin = root.gameObject.AddComponent<NativeWindowSkin>();
                }

                Windows[root] = skin;
            }

            skin.Scope = scope;
            skin.enabled = true;
            skin.Scan();
        }
        catch (Exception e)
        {
            // Any failure is logged once under this key, so the patched game method still
            // completes.
            MwLog.WarnOnce("settings-skin", $"Window skin unavailable: {e.Message}");
        }
    }

    /// <summary>
    /// The entry is kept, so a later Apply re-enables the same component instead of adding a new
    /// one.
    /// </summary>
    private static void Release(Transform root)
    {
        if (root == null || !Windows.TryGetValue(root, out var skin) || skin == null)
        {
            return;
        }

        skin.Restore();
        skin.enabled = false;
    }

    /// <summary>
    /// Null when no popup or parent exists, in which case Refresh excludes nothing.
    /// </summary>
    private static Transform PopupRoot()
    {
        var popup = UnifiedPopup.instance;
        return popup != null && popup.popupUIParent != null ? popup.popupUIParent.transform : null;
    }

    private static void Popup(UnifiedPopup popup)
    {
        if (popup == null || popup.popupUIParent == null)
        {
            return;
        }

        var parent = popup.popupUIParent.transform;
        // Own reflects over the popup and may throw. In that case the parent is released so it
        // stays native.
        try
        {
            // The shared popup parent is styled only while the popup on top is
            // owned by this mod or the game; otherwise it is released.
            if (popup.popupUIParent.activeInHierarchy &&
                popup.popupStack.Count > 0 &&
                Own(popup.popupStack.Peek()))
            {
                Apply(parent, NativeSkinScope.Window);
            }
            else
            {
                Release(parent);
            }
        }
        catch (Exception error)
        {
            Release(parent);
            MwLog.WarnOnce("settings-skin-popup", "Popup restyle unavailable: " + error.Message);
        }
    }

    // A popup counts as owned when its type and every delegate it holds come
    // from an assembly this mod owns or from the game itself, so another mod's
    // popup is never painted in the vanilla skin.
    private static bool Own(PopupBase popup)
    {
        if (popup == null)
        {
            return false;
        }

        // The popup's own type must come from an owned assembly before its fields are checked.
        var type = popup.GetType();
        if (!Own(type.Assembly))
        {
            return false;
        }

        // Public and private instance fields of a delegate type are read. A field holding null is
        // skipped.
        foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            if (!typeof(System.Delegate).IsAssignableFrom(field.FieldType))
            {
                continue;
            }

            if (!(field.GetValue(popup) is System.Delegate chain))
            {
                continue;
            }

            // A multicast delegate is checked link by link, so one foreign handler makes the whole
            // popup foreign. A method with no declaring type also counts as foreign.
            foreach (var link in chain.GetInvocationList())
            {
                if (link.Method.DeclaringType == null || !Own(link.Method.DeclaringType.Assembly))
                {
                    return false;
                }
            }
        }

        return true;
    }

    private static bool Own(Assembly assembly)
    {
        string location;
        try
        {
            // A dynamic assembly has no file, and Location can throw. Both cases fall back to an
            // empty location, leaving only the "cyribex." name prefix to mark the assembly as
            // owned. A path such as ...\Game_Data\Managed\x.dll becomes ..._Data/Managed/... after
            // the slash swap, and so counts.
            location = assembly.IsDynamic ? "" : assembly.Location;
        }
        catch (System.Exception)
        {
            location = "";
        }

        return NativeSkinRules.OwnAssembly(location, assembly.GetName().Name);
    }

    private static void Tab(Component tab)
    {
        // Walks up to the enclosing Settings, so the whole settings window is rescanned rather
        // than the tab alone. A tab with no Settings parent is styled on its own.
        var settings = tab.GetComponentInParent<global::Settings>();
        Apply(settings != null ? settings.transform : tab.transform, NativeSkinScope.Window);
    }

    /// <summary>Postfixes that style native windows as they open.</summary>
    private static class Patches
    {
        [HarmonyPatch(typeof(Valheim.UI.SessionPlayerList), "Start"), HarmonyPostfix]
        private static void Players(Valheim.UI.SessionPlayerList __instance)
        {
            // Uses the default Window scope.
            Apply(__instance.transform);
        }

        // Rows filled later restyle their list.
        [HarmonyPatch(typeof(Valheim.UI.SessionPlayerListEntry), "SetValues"), HarmonyPostfix]
        private static void PlayerRow(Valheim.UI.SessionPlayerListEntry __instance)
        {
            // Rows can be filled after Start, so each filled row rescans its whole list. A row
            // outside any list is ignored.
            var list = __instance.GetComponentInParent<Valheim.UI.SessionPlayerList>();
            if (list != null)
            {
                Apply(list.transform);
            }
        }

        [HarmonyPatch(typeof(global::Settings), "Awake"), HarmonyPostfix]
        private static void Open(global::Settings __instance) => Apply(__instance.transform);

        [HarmonyPatch(typeof(global::Settings), "ActiveTabChanged"), HarmonyPostfix]
        private static void Changed(global::Settings __instance) => Apply(__instance.transform);

        /// <summary>
        /// The ownership check is repeated on every Show, because the popup on top may change
        /// between calls.
        /// </summary>
        [HarmonyPatch(typeof(UnifiedPopup), "Show"), HarmonyPostfix]
        private static void Popup(UnifiedPopup __instance) => SettingsSkin.Popup(__instance);

        /// <summary>
        /// The bind dialog and the resolution test open inside the settings window, so Tab rescans
        /// that window.
        /// </summary>
        [HarmonyPatch(typeof(Valheim.SettingsGui.KeyboardMouseSettings), "OpenBindDialog"), HarmonyPostfix]
        private static void Bind(Valheim.SettingsGui.KeyboardMouseSettings __instance) => Tab(__instance);

        [HarmonyPatch(typeof(Valheim.SettingsGui.GraphicsSettings), "OnTestResolution"), HarmonyPostfix]
        private static void Resolution(Valheim.SettingsGui.GraphicsSettings __instance) => Tab(__instance);

        // Startup notices are styled once the title screen starts.
        [HarmonyPatch(typeof(FejdStartup), "Start"), HarmonyPostfix]
        private static void Startup(FejdStartup __instance)
        {
            StartupNotices(__instance);
        }

        // The connecting dialog is styled when ZNet wakes.
        [HarmonyPatch(typeof(ZNet), "Awake"), HarmonyPostfix]
        private static void Connecting(ZNet __instance)
        {
            SettingsSkin.Connecting(__instance);
        }

        // Credits and changelog are styled as they open or close.
        [HarmonyPatch(typeof(FejdStartup), "OnCredits"), HarmonyPostfix]
        private static void Credits(FejdStartup __instance)
        {
            TitleWindows(__instance);
        }

        [HarmonyPatch(typeof(FejdStartup), "OnCreditsEnd"), HarmonyPostfix]
        private static void EndCredits(FejdStartup __instance)
        {
            TitleWindows(__instance);
        }

        [HarmonyPatch(typeof(FejdStartup), "OnButtonShowChangelog"), HarmonyPostfix]
        private static void Changelog(FejdStartup __instance)
        {
            TitleWindows(__instance);
        }

        // The EULA window is styled when it opens.
        [HarmonyPatch(typeof(EulaWindow), "Open"), HarmonyPostfix]
        private static void Eula(EulaWindow __instance)
        {
            if (__instance.m_window != null)
            {
                // Only the window object is styled, not the component's own transform.
                Apply(__instance.m_window.transform, NativeSkinScope.Window);
            }
        }

        // The split dialog is seated before it is styled.
        [HarmonyPatch(typeof(SplitDialog), "OnEnable"), HarmonyPostfix]
        private static void Split(SplitDialog __instance)
        {
            // Seating runs first so that the scan sees the dialog's final layout.
            NativeWindowSkin.SeatSplitDialog(__instance);
            Apply(__instance.transform);
        }

        // The build menu is styled each time it opens.
        [HarmonyPatch(typeof(BuildUi), "OpenBuildMenu"), HarmonyPostfix]
        private static void BuildMenu(BuildUi __instance) => Apply(__instance.transform);

        // Each piece hover repaints the cost rows, so the cost card is applied
        // after vanilla has written them.
        [HarmonyPatch(typeof(Hud), "SetupPieceInfo"), HarmonyPostfix]
        private static void BuildPiece(Hud __instance, Piece piece) => SettingsSkin.BuildCosts(__instance, piece);

        // The quit dialog is styled when it is opened.
        [HarmonyPatch(typeof(Menu), nameof(Menu.OnQuit)), HarmonyPostfix]
        private static void Quit(Menu __instance) => Apply(__instance.m_quitDialog);

        // The feedback window is styled when it wakes.
        [HarmonyPatch(typeof(Feedback), "Awake"), HarmonyPostfix]
        private static void FeedbackOpen(Feedback __instance) => Apply(__instance.transform);

        // A dropdown inside a styled window rescans that window so its list is
        // styled too.
        [HarmonyPatch(typeof(TMP_Dropdown), nameof(TMP_Dropdown.Show)), HarmonyPostfix]
        private static void Dropdown(TMP_Dropdown __instance)
        {
            // Only the nearest tracked, enabled ancestor of the dropdown is rescanned. A dropdown
            // in an untracked window is left untouched.
            try
            {
                if (!VanillaSkin.On)
                {
                    return;
                }

                for (Transform root = __instance.transform; root != null; root = root.parent)
                {
                    if (Windows.TryGetValue(root, out var skin) && skin != null && skin.enabled)
                    {
                        skin.Scan();
                        break;
                    }
                }
            }
            catch (Exception error)
            {
                MwLog.WarnOnce("settings-skin", "Window skin unavailable: " + error.Message);
            }
        }
    }

    /// <summary>Each settings tab's own OnTabOpen.</summary>
    [HarmonyPatch]
    private static class Tabs
    {
        /// <summary>
        /// The same postfix is attached to all seven tab methods yielded here. If patching fails,
        /// Init removes the whole patch set.
        /// </summary>
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(GameplaySettings), "OnTabOpen");
            yield return AccessTools.Method(typeof(KeyboardMouseSettings), "OnTabOpen");
            yield return AccessTools.Method(typeof(GamepadSettings), "OnTabOpen");
            yield return AccessTools.Method(typeof(Valheim.SettingsGui.GraphicsSettings), "OnTabOpen");
            yield return AccessTools.Method(typeof(Valheim.SettingsGui.AudioSettings), "OnTabOpen");
            yield return AccessTools.Method(typeof(AccessibilitySettings), "OnTabOpen");
            yield return AccessTools.Method(typeof(RadialSettings), "OnTabOpen");
        }

        [HarmonyPostfix]
        private static void Open(Component __instance) => Tab(__instance);
    }
}
