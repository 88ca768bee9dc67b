using System;
using System.Linq;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;

namespace CyriBex.Core;

/// <summary>
/// Names a join that was refused because the two players do not run the same
/// CyriBex, with the two versions side by side.
/// </summary>
internal static class JoinRefusalDialog
{
    static KitDialog _dialog;

    internal static void Init()
    {
        // No dialog or patches in batch mode.
        if (Application.isBatchMode) return;
        var harmony = new Harmony("miteren.cyribex.core.joinrefusal");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "join refusal dialog");
        // The ledger reset destroys any open dialog.
        Ledger.Add("join refusal dialog", Close);
    }

    private static void Close()
    {
        // The panel may already have been destroyed with its scene.
        if (_dialog != null && _dialog.Panel != null) UnityEngine.Object.Destroy(_dialog.Panel.gameObject);
        _dialog = null;
    }

    private static void After(JoinRules.Moment moment)
    {
        // Only a moment that ends a refusal closes the dialog; a close failure is logged once, not
        // thrown.
        if (_dialog == null || !JoinRules.ClosesRefusal(moment)) return;
        try { Close(); }
        catch (Exception e) { MwLog.WarnOnce("join-refusal-close", "Join refusal dialog was not closed: " + e.Message); }
    }

    // The dialog's button takes focus, so a controller can answer it.
    private static void Focus(KitButton button)
    {
        var events = UnityEngine.EventSystems.EventSystem.current;
        if (events != null && button != null) events.SetSelectedGameObject(button.gameObject);
    }

    private static void Show(FejdStartup menu)
    {
        var panel = menu.m_connectionFailedPanel;
        var text = menu.m_connectionFailedError;
        // Acts only while the native error panel is showing; otherwise the native screen is left
        // alone.
        if (panel == null || text == null || !panel.activeSelf) return;
        var shown = text.text;
        // Any other failure keeps its own words, shown in a plain dialog when
        // the restyled skin is on.
        if (!JoinRules.IsCyriBexRefusal(shown))
        {
            if (!JoinRules.ShowsPlain(VanillaSkin.On, shown)) return;
            Close();
            _dialog = Kit.Dialog(Lang.T("core.connection", "Connection"), 420f);
            _dialog.AddText(shown, false);
            Focus(_dialog.AddButton("OK", null, closes: true, primary: true));
            // The native panel is hidden so only the replacement shows.
            panel.SetActive(false);
            return;
        }
        // At most one dialog exists: any earlier one is closed before a new one is made.
        Close();
        var verdict = JoinRules.FromText(shown);
        _dialog = Kit.Dialog(Lang.T("core.cannot_join", "Cannot join"), 420f);
        _dialog.AddText(JoinRules.Sentence(verdict), false);

        // Named only when the text names both.
        if (JoinRules.TryVersions(shown, out var serverVersion, out var yours))
        {
            Kit.Stat(_dialog.Body, Lang.T("core.server", "Server"), serverVersion);
            Kit.Stat(_dialog.Body, Lang.T("core.yours", "Yours"), yours);
        }
        else if (verdict != JoinRules.Verdict.Missing)
        {
            // Without both versions, only this client's row is shown, and not for Missing, whose
            // sentence already says the game lacks CyriBex.
            Kit.Stat(_dialog.Body, Lang.T("core.yours", "Yours"), "1.0.1");
        }

        // Shown only when the text carries one.
        if (JoinRules.TryMark(shown, out var code))
            Kit.Stat(_dialog.Body, Lang.T("core.refusal_code", "Code"), code);

        foreach (var line in JoinRules.Reasons(shown)) _dialog.AddText(line, true);
        Focus(_dialog.AddButton("Close", null, closes: true, primary: true));
        panel.SetActive(false);
    }

    [HarmonyPatch]
    private static class Patches
    {
        // Runs last, so every route into the screen lands here.
        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
        [HarmonyPostfix, HarmonyPriority(Priority.Last)]
        private static void Error(FejdStartup __instance)
        {
            // A failure here is logged once and never breaks the native error handling.
            try { Show(__instance); }
            catch (Exception e) { MwLog.WarnOnce("join-refusal", "Join refusal dialog unavailable: " + e.Message); }
        }

        // A later connection or world entry closes the dialog.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
        [HarmonyPostfix]
        private static void Connected() => After(JoinRules.Moment.Connected);

        [HarmonyPatch(typeof(Player), nameof(Player.SetLocalPlayer))]
        [HarmonyPostfix]
        private static void Entered() => After(JoinRules.Moment.WorldEntered);
    }
}
