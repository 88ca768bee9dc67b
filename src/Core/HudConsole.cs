/*
 * Restyles Valheim's console terminal panel by attaching a Window component to the console's chat
 * window, using the game's own input field and output. Init installs Harmony postfixes, subscribes
 * to theme and shell-enable changes, and registers a ledger teardown that undoes both. Bind, which
 * runs from Init or the Console.Awake postfix, replaces any earlier Window. Styling is deferred to
 * a one-shot canvas pre-render callback, and each Terminal.UpdateChat of the bound console
 * repaints the output.
 */
using System;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core;

/// CyriBex console suite — paint and behaviour. It adds no text subsystem and no font
/// loader: it drives Valheim's own terminal. Input stays Valheim's TMP_InputField;
/// output stays Terminal.Append.
internal static class HudConsole
{
    private static Window _window;

    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.core.console");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "console presentation");

        Theme.Changed += Refresh;
        HudShell.EnabledChanged += Refresh;
        Ledger.Add("console presentation", delegate
        {
            Theme.Changed -= Refresh;
            HudShell.EnabledChanged -= Refresh;
            Unbind();
        });

        // The console may already exist before Init runs; later instances are bound through the
        // Awake postfix instead.
        if (Console.instance != null) Bind(Console.instance);
    }

    private static void Bind(Console console)
    {
        if (console == null || console.m_chatWindow == null) return;
        try
        {
            // Unbinding first leaves at most one Window and restores the previous terminal's look
            // before the new component is added.
            Unbind();
            _window = console.m_chatWindow.gameObject.AddComponent<Window>();
            _window.Owner = console;
            // This Refresh is what queues the first styling pass.
            _window.Refresh();
        }
        catch (Exception ex) { MwLog.WarnOnce("console-bind", "Console styling unavailable: " + ex.Message); }
    }

    private static void Refresh()
    {
        if (_window != null) _window.Refresh();
    }

    private static void Unbind()
    {
        if (_window == null) return;
        // Disabling first fires OnDisable, which unhooks Apply. Unity defers Destroy to the end of
        // the frame, so _window is cleared right away.
        _window.enabled = false;
        _window.Restore();
        UnityEngine.Object.Destroy(_window);
        _window = null;
    }

    /// Paints the terminal panel. Runs on preWillRenderCanvases, and only while
    /// HudShell.Enabled is true.
    private sealed class Window : MonoBehaviour
    {
        private readonly TerminalSkin _skin = new TerminalSkin("Console");
        private GuiInputField _input;
        private bool _styled;

        internal Console Owner;

        // Styling waits for the next canvas render.
        private void OnEnable() { QueueStyle(); }

        private void OnDisable()
        {
            Canvas.preWillRenderCanvases -= Apply;
        }

        private void QueueStyle()
        {
            if (Owner == null || !HudShell.Enabled || !isActiveAndEnabled) return;
            // Removing before adding keeps Apply subscribed at most once, however often QueueStyle
            // runs.
            Canvas.preWillRenderCanvases -= Apply;
            Canvas.preWillRenderCanvases += Apply;
        }

        private void Apply()
        {
            // Apply unhooks itself first, so each queued pass runs a single time.
            Canvas.preWillRenderCanvases -= Apply;
            if (Owner == null || !HudShell.Enabled || !isActiveAndEnabled) return;
            // The one-time work here is applying the skin and hooking the listeners. Restore
            // clears _styled, so the next Apply redoes it with the current theme colours.
            if (!_styled)
            {
                var body = Hex(Theme.Text);
                var dim = Hex(Theme.TextDim);
                var accent = Theme.AccentHex;
                var error = Hex(Theme.Bad);
                _skin.Apply(Owner, Theme.Panel,
                    text => ConsoleRules.Colours(text, body, dim, accent, error));
                _input = Owner.m_input;
                if (_input != null)
                {
                    _input.onSelect.AddListener(Selected);
                    _input.onDeselect.AddListener(Deselected);
                }
                _styled = true;
            }
            // Focus is resynced on every pass because selection may have changed while the
            // terminal was unstyled.
            _skin.Focus(_input != null && _input.isFocused);
            _skin.PaintOutput();
        }

        private static string Hex(Color color)
        {
            // For example, opaque white gives "#FFFFFFFF".
            return "#" + ColorUtility.ToHtmlStringRGBA(color);
        }

        private void Selected(string ignored) { _skin.Focus(true); }
        private void Deselected(string ignored) { _skin.Focus(false); }

        /// Called after the terminal updates its output.
        internal void PaintOutput()
        {
            if (_styled && isActiveAndEnabled) _skin.PaintOutput();
        }

        /// Live-toggle refresh: return the terminal to Valheim, then restyle if still enabled.
        internal void Refresh()
        {
            // If HudShell is disabled, QueueStyle returns early and the terminal keeps Valheim's
            // own look.
            Restore();
            QueueStyle();
        }

        internal void Restore()
        {
            Canvas.preWillRenderCanvases -= Apply;
            if (_input != null)
            {
                _input.onSelect.RemoveListener(Selected);
                _input.onDeselect.RemoveListener(Deselected);
            }
            _input = null;
            _skin.Restore();
            _styled = false;
        }

        private void OnDestroy() { Restore(); }
    }

    // Binds to the console when it wakes and repaints after each output update.
    [HarmonyPatch]
    private static class Patches
    {
        [HarmonyPatch(typeof(Console), "Awake"), HarmonyPostfix]
        private static void Awake(Console __instance)
        {
            Bind(__instance);
        }

        [HarmonyPatch(typeof(Terminal), "UpdateChat"), HarmonyPostfix]
        private static void Output(Terminal __instance)
        {
            // Only the bound console repaints; UpdateChat calls on any other Terminal are ignored.
            if (_window != null && __instance == _window.Owner) _window.PaintOutput();
        }
    }
}
