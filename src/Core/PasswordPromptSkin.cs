namespace CyriBex.Core;

using System;
using GUIFramework;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// The native server password prompt is replaced by a kit dialog while the
// vanilla skin is on. The vanilla dialog stays hidden underneath and receives
// the submitted text through its own submit event.
internal static class PasswordPromptSkin
{
    /// <summary>
    /// At most one prompt driver exists at a time. It clears this field itself when it closes.
    /// </summary>
    private static Driver _driver;

    private static bool _installed;

    internal static void Init()
    {
        if (Application.isBatchMode)
        {
            return;
        }

        var harmony = new Harmony("miteren.cyribex.core.passwordprompt");
        harmony.PatchAll(typeof(ActivatePassword));
        LedgerTrack.Patch(harmony, "password prompt");
        _installed = true;
        VanillaSkin.Switched += Restyle;
        // Teardown closes any open dialog with restoreInput so the typed text moves back into the
        // vanilla field.
        Ledger.Add("password prompt", () =>
        {
            _installed = false;
            VanillaSkin.Switched -= Restyle;
            if (_driver != null) { _driver.Close(restoreInput: true); }
        });
    }

    // A switch away from the skin hands the prompt back to the vanilla input,
    // carrying the typed text over.
    private static void Restyle()
    {
        // The hand-back waits while the virtual keyboard is open. LateUpdate calls this every
        // frame, so it runs once the keyboard closes.
        if (!VanillaSkin.On && _driver != null && !GuiInputField.VirtualKeyboardOpen)
        {
            _driver.Close(restoreInput: true);
        }
    }

    private static bool Show(RectTransform native, GuiInputField field)
    {
        if (_driver != null)
        {
            // A second activation for the prompt already on screen belongs to
            // it; anything else keeps vanilla's native input.
            return _driver.Source == field;
        }

        var localization = Localization.instance;
        if (localization == null)
        {
            return false;
        }

        // The first non-empty label outside the input field is the title.
        TMP_Text titleLabel = null;
        foreach (var label in native.GetComponentsInChildren<TMP_Text>())
        {
            if (!label.transform.IsChildOf(field.transform) && !string.IsNullOrWhiteSpace(label.text))
            {
                titleLabel = label;
                break;
            }
        }

        if (titleLabel == null)
        {
            return false;
        }

        var dialog = Kit.Dialog(localization.Localize(titleLabel.text), width: 480f);
        _driver = dialog.gameObject.AddComponent<Driver>();
        // If Build throws, Close restores the hidden vanilla parts and clears _driver. The prefix
        // then logs the error and falls back to vanilla.
        try
        {
            _driver.Build(dialog, native, field, localization);
        }
        catch
        {
            _driver.Close();
            throw;
        }
        return true;
    }

    // Drives one open of the prompt.
    private sealed class Driver : MonoBehaviour
    {
        private RectTransform _native;
        private KitTextField _input;
        private readonly OverlayParts _hidden = new();
        private bool _closed;

        internal GuiInputField Source { get; private set; }

        internal void Build(KitDialog dialog, RectTransform native, GuiInputField source, Localization localization)
        {
            _native = native;
            Source = source;
            dialog.NativeDismissal = true;
            _input = dialog.AddPasswordInput(source, Submit);
            dialog.Panel.DefaultFocus = _input.NativeInput;
            dialog.AddButton(localization.Localize("$menu_cancel"), Cancel);
            dialog.AddButton(localization.Localize("$menu_connect"), () => Submit(_input.Value), primary: true);
            _hidden.Block(native);
            _input.Focus();
        }

        /// <summary>
        /// The prompt counts as live only while the vanilla dialog is shown and ZNet is still
        /// connecting.
        /// </summary>
        private bool Pending => _native != null && _native.gameObject.activeInHierarchy &&
                                ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connecting;

        // Forwards the submit through vanilla's own submit event while the
        // connection attempt is still pending.
        private void Submit(string value)
        {
            if (!_closed && Pending && Source != null)
            {
                Source.OnInputSubmit.Invoke(value);
            }
        }

        // Cancelling logs out of the pending connection.
        private void Cancel()
        {
            if (Pending && !GuiInputField.VirtualKeyboardOpen && Game.instance != null)
            {
                Game.instance.Logout();
            }
        }

        // Escape and gamepad B cancel only while this dialog is the top modal.
        private void LateUpdate()
        {
            if (!Pending)
            {
                // Aborted or resolved elsewhere.
                Close();
                return;
            }

            if (!VanillaSkin.On)
            {
                Restyle();
                return;
            }

            if (KitBackdrop.TopModal() == gameObject &&
                (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.IsExclusiveGamepadActive() && ZInput.GetButtonDown("JoyButtonB")))
            {
                Cancel();
            }
        }

        internal void Close(bool restoreInput = false)
        {
            if (_closed)
            {
                return;
            }

            Restore();
            gameObject.SetActive(false);
            // The typed text goes back only while the connection is still pending and the vanilla
            // field still exists.
            if (restoreInput && Pending && Source != null && _input != null)
            {
                Source.SetTextWithoutNotify(_input.Value);
                Source.ActivateInputField();
            }
            if (_input != null)
            {
                // The dialog's copy of the typed password is blanked before the object is
                // destroyed.
                _input.Value = "";
            }
            Destroy(gameObject);
        }

        private void Restore()
        {
            // _closed is set first so that a repeated Close, or OnDestroy after Close, does
            // nothing.
            _closed = true;
            _hidden.Restore();
            if (_driver == this)
            {
                _driver = null;
            }
        }

        private void OnDestroy()
        {
            if (!_closed)
            {
                Restore();
            }
        }
    }

    // Intercepts activation of the input inside ZNet's password dialog; any
    // other field keeps its native behaviour.
    [HarmonyPatch(typeof(GuiInputField), nameof(GuiInputField.ActivateInputField))]
    private static class ActivatePassword
    {
        [HarmonyPrefix]
        private static bool Prefix(GuiInputField __instance, bool __runOriginal = true)
        {
            // If an earlier prefix already skipped the original, this one skips it too and does
            // not take over.
            if (!__runOriginal)
            {
                return false;
            }

            // While FejdStartup.ServerPassword is set, the prompt stays native.
            if (!_installed || !VanillaSkin.On || FejdStartup.ServerPassword != null || ZNet.instance == null)
            {
                return true;
            }

            var dialog = ZNet.instance.m_passwordDialog;
            if (dialog == null || !dialog.gameObject.activeInHierarchy ||
                !__instance.transform.IsChildOf(dialog))
            {
                return true;
            }

            try
            {
                // True from Show means the kit dialog took over, so vanilla's own activation is
                // skipped.
                return !Show(dialog, __instance);
            }
            catch (Exception error)
            {
                MwLog.WarnOnce("password-prompt", "Password prompt skin unavailable: " + error.GetType().Name);
                return true;
            }
        }
    }
}
