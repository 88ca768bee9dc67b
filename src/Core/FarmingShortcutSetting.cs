/*
 * Binds a personal keyboard or gamepad shortcut from the config file to a key registry entry that
 * fires only while planting is active. Register creates that entry and keeps it in step with later
 * config edits. IsHeld, the registered trigger and TrySetLocal all compare against the live config
 * value. State does the input test for both held and just-pressed checks. Server values are
 * refused, so the shortcut stays local.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CyriBex.Core
{
    // <summary>A personal key combination that fires only while planting is active.</summary>
    public sealed class FarmingShortcutSetting : Setting
    {
        private readonly ConfigEntry<KeyboardShortcut> _entry;
        /// <summary>
        /// Null until Register runs, and IsHeld reports false while it is unset.
        /// </summary>
        private KeyEntry _key;

        internal FarmingShortcutSetting(ConfigEntry<KeyboardShortcut> entry)
        {
            _entry = entry;
        }

        public KeyboardShortcut Value { get { return _entry.Value; } }

        public bool IsHeld
        {
            get
            {
                // Also false when the registry's combo text no longer matches the config value,
                // e.g. after the config changed to a combo the registry refused, so a stale
                // binding never reads as held.
                return _key != null && _key.Combo.ToString() == ShortcutText.From(Value)
                    && State(Value, false);
            }
        }

        public override SettingKind Kind { get { return SettingKind.Key; } }

        public override string LocalText { get { return _entry.Value.ToString(); } }

        public override string DefaultText
        {
            get { return ((KeyboardShortcut)_entry.DefaultValue).ToString(); }
        }

        public override string ServerText { get { return ""; } }

        internal void Register(string id, Func<bool> planting, Action pressed)
        {
            // The trigger tests just-pressed input (State with down true) and reads _key, which
            // holds the returned entry once this call has returned.
            _key = Keys.RegisterFarmingPlanting(id, ShortcutText.From(Value),
                () => _key.Combo.ToString() == ShortcutText.From(Value) && planting() && State(Value, true),
                pressed);
            // Edits made outside TrySetLocal, such as a reloaded config file, reach the registry
            // here; a refusal from Keys.Set is dropped, but Changed is raised either way.
            EventHandler changed = (s, e) => {
                string error;
                Keys.Set(id, ShortcutText.From(Value), out error);
                RaiseChanged();
            };
            _entry.SettingChanged += changed;
            // Ledger keeps the unsubscribe so the handler can be detached later.
            Ledger.Add("planting shortcut " + id, () => { _entry.SettingChanged -= changed; });
        }

        public override bool TrySetLocal(string text, out string error)
        {
            error = null;
            try
            {
                KeyboardShortcut shortcut;
                // Text like "Ctrl+F" goes through ShortcutText; BepInEx's own form, e.g. "F +
                // LeftControl", contains no "Ctrl+" and goes to the TOML converter instead.
                if (text.Contains("+") &&
                    (text.Contains("Ctrl+") || text.Contains("Shift+") || text.Contains("Alt+")))
                {
                    if (!ShortcutText.TryTo(text, out shortcut)) throw new FormatException();
                }
                else
                {
                    shortcut = (KeyboardShortcut)TomlTypeConverter.ConvertToValue(text,
                        typeof(KeyboardShortcut));
                }
                // The registry must accept the combo before the entry is written and saved; on
                // refusal its error message is returned and the config is left unchanged.
                if (Keys.Set(_key.Id, ShortcutText.From(shortcut), out error) != BindResult.Ok)
                    return false;
                _entry.Value = shortcut;
                _entry.ConfigFile.Save();
                return true;
            }
            catch (Exception)
            {
                error = "invalid planting shortcut";
                return false;
            }
        }

        public override void ResetLocal()
        {
            string error;
            // The default goes through the same path, so it must also pass Keys.Set; a failure
            // here is ignored.
            TrySetLocal(DefaultText, out error);
        }

        public override bool TrySetServer(string text, bool locked, out string error)
        {
            error = "personal setting";
            return false;
        }

        protected override void OnServerCleared() { }

        private static bool State(KeyboardShortcut shortcut, bool down)
        {
            if (shortcut.MainKey == KeyCode.None) return false;
            var keyboard = Keyboard.current;
            // Each of Ctrl, Alt and Shift must be down exactly when the shortcut lists it: for F +
            // LeftControl, also holding Shift makes the check fail.
            if (keyboard != null &&
                (keyboard.ctrlKey.isPressed != shortcut.Modifiers.Any(
                    k => k == KeyCode.LeftControl || k == KeyCode.RightControl)
                || keyboard.altKey.isPressed != shortcut.Modifiers.Any(
                    k => k == KeyCode.LeftAlt || k == KeyCode.RightAlt)
                || keyboard.shiftKey.isPressed != shortcut.Modifiers.Any(
                    k => k == KeyCode.LeftShift || k == KeyCode.RightShift)))
                return false;
            foreach (var modifier in shortcut.Modifiers)
            {
                // JoystickButton4 is read as the gamepad left shoulder; every other modifier goes
                // through ZInput.
                if (modifier == KeyCode.JoystickButton4
                    ? Gamepad.current == null || !Gamepad.current.leftShoulder.isPressed
                    : !ZInput.GetKey(modifier, false))
                    return false;
            }
            // With the shoulder as modifier, arrow main keys map to the d-pad, and down chooses
            // pressed-this-frame over held; other main keys fall through to ZInput below.
            if (shortcut.Modifiers.Contains(KeyCode.JoystickButton4))
            {
                var pad = Gamepad.current;
                if (pad == null || !pad.leftShoulder.isPressed) return false;
                switch (shortcut.MainKey)
                {
                    case KeyCode.UpArrow:
                        return down ? pad.dpad.up.wasPressedThisFrame : pad.dpad.up.isPressed;
                    case KeyCode.DownArrow:
                        return down ? pad.dpad.down.wasPressedThisFrame : pad.dpad.down.isPressed;
                    case KeyCode.LeftArrow:
                        return down ? pad.dpad.left.wasPressedThisFrame : pad.dpad.left.isPressed;
                    case KeyCode.RightArrow:
                        return down ? pad.dpad.right.wasPressedThisFrame : pad.dpad.right.isPressed;
                }
            }
            return down ? ZInput.GetKeyDown(shortcut.MainKey, false)
                : ZInput.GetKey(shortcut.MainKey, false);
        }
    }
}
