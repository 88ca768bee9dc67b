/*
 * Presents other plugins' config entries as editable settings. ShortcutText converts between
 * KeyboardShortcut and KeyCombo text: left and right modifiers (and AltGr as Alt) are merged on
 * output, and parsed text always yields left-side modifiers, so a right-side modifier becomes left
 * after a round trip. ForeignSetting edits the entry directly, refuses local edits while a server
 * value is held or the read-only callback is true, and hands server text to
 * ForeignConfigSync.TrySet.
 */
using System;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace CyriBex.Core
{
    public static class ShortcutText
    {
        /// <summary>
        /// Modifiers other than Control, Alt and Shift are dropped from the text.
        /// </summary>
        public static string From(KeyboardShortcut k)
        {
            if (k.MainKey == KeyCode.None) return "None";
            var m = new System.Collections.Generic.List<KeyCode>(k.Modifiers);
            var combo = new KeyCombo(k.MainKey.ToString(), m.Contains(KeyCode.LeftControl) || m.Contains(KeyCode.RightControl),
                m.Contains(KeyCode.LeftAlt) || m.Contains(KeyCode.RightAlt) || m.Contains(KeyCode.AltGr), m.Contains(KeyCode.LeftShift) || m.Contains(KeyCode.RightShift));
            return combo.ToString();
        }

        /// <summary>
        /// shortcut is Empty on failure and for a None combo; the None case still returns true.
        /// </summary>
        public static bool TryTo(string text, out KeyboardShortcut shortcut)
        {
            shortcut = KeyboardShortcut.Empty;
            if (!KeyCombo.TryParse(text, KeyName, out var combo)) return false;
            if (combo.IsNone) return true;
            var m = new System.Collections.Generic.List<KeyCode>();
            if (combo.Ctrl) m.Add(KeyCode.LeftControl);
            if (combo.Alt) m.Add(KeyCode.LeftAlt);
            if (combo.Shift) m.Add(KeyCode.LeftShift);
            shortcut = new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), combo.Key), m.ToArray()); return true;
        }

        /// <summary>
        /// Parses case-insensitively and returns the canonical enum name; None and unknown names
        /// give null.
        /// </summary>
        static string KeyName(string raw)
        {
            try
            {
                KeyCode k = (KeyCode)Enum.Parse(typeof(KeyCode), raw, true);
                return k == KeyCode.None ? null : k.ToString();
            }
            catch (ArgumentException) { return null; }
        }
    }

    /// <summary>Bridges a settings-framework control to a foreign config entry.</summary>
    public sealed class ForeignSetting : Setting
    {
        private readonly ConfigEntryBase _entry;
        private readonly SettingKind _kind;
        /// <summary>
        /// Evaluated on every Editable check, so read-only state can change at run time.
        /// </summary>
        private readonly Func<bool> _readOnly;

        public ConfigEntryBase Entry { get { return _entry; } }
        public string ModName { get; internal set; }

        internal ForeignSetting(ConfigEntryBase entry, SettingKind kind, Func<bool> readOnly)
        {
            _entry = entry;
            _kind = kind;
            _readOnly = readOnly;
            Policy = SettingPolicy.Personal;
        }

        public override SettingKind Kind { get { return _kind; } }
        public bool ServerOverridden => ForeignConfigSync.Locked(_entry);
        /// <summary>
        /// Both TrySetLocal and ResetLocal check this before touching the entry.
        /// </summary>
        public override bool Editable { get { return !ServerOverridden && !_readOnly(); } }

        public override string LocalText
        {
            get
            {
                // Shortcuts use KeyCombo text, the same form TrySetLocal parses back.
                if (_entry.BoxedValue is KeyboardShortcut k) return ShortcutText.From(k);
                return _entry.GetSerializedValue();
            }
        }

        /// <summary>
        /// Server values are written straight into the entry, so LocalText already shows them;
        /// there is no separate server text.
        /// </summary>
        public override string ServerText { get { return ""; } }

        public override string DefaultText
        {
            get
            {
                if (_entry.DefaultValue is KeyboardShortcut k) return ShortcutText.From(k);
                return TomlTypeConverter.ConvertToString(_entry.DefaultValue, _entry.SettingType);
            }
        }

        /// <summary>
        /// A shortcut is rejected when OtherMods.KeyClash reports a clash. Other types go through
        /// the TOML converter and AcceptableValues. Any exception during conversion or assignment
        /// becomes "invalid value".
        /// </summary>
        public override bool TrySetLocal(string text, out string error)
        {
            error = null;
            if (!Editable) { error = "locked: read-only"; return false; }
            try
            {
                if (_entry.SettingType == typeof(KeyboardShortcut))
                {
                    KeyboardShortcut shortcut;
                    if (!ShortcutText.TryTo(text, out shortcut)) { error = "invalid key: " + text; return false; }
                    string clash = OtherMods.KeyClash(ShortcutText.From(shortcut), this);
                    if (clash != null) { error = clash; return false; }
                    _entry.BoxedValue = shortcut;
                }
                else
                {
                    object value = TomlTypeConverter.ConvertToValue(text, _entry.SettingType);
                    if (_entry.Description.AcceptableValues != null && !_entry.Description.AcceptableValues.IsValid(value)) { error = "invalid value: " + text; return false; }
                    _entry.BoxedValue = value;
                }
                return true;
            }
            catch (Exception) { error = "invalid value: " + text; return false; }
        }

        /// <summary>
        /// Silently does nothing when locked, or when the default shortcut would clash with another
        /// mod.
        /// </summary>
        public override void ResetLocal()
        {
            if (!Editable) return;
            if (_entry.SettingType == typeof(KeyboardShortcut) && _entry.DefaultValue is KeyboardShortcut defaultShortcut && OtherMods.KeyClash(ShortcutText.From(defaultShortcut), this) != null)
                return;
            _entry.BoxedValue = _entry.DefaultValue;
        }

        /// <summary>
        /// locked is not used; null text clears this entry's overlay.
        /// </summary>
        public override bool TrySetServer(string text, bool locked, out string error)
        {
            return ForeignConfigSync.TrySet(_entry, text, out error);
        }

        /// <summary>
        /// Clearing the server value puts the held local value back.
        /// </summary>
        protected override void OnServerCleared() => ForeignConfigSync.RestoreEntry(_entry);

        internal static string Format(float v) => v.ToString(CultureInfo.InvariantCulture);
    }
}
