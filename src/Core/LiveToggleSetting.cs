/*
 * A toggle bound to live game state through read and write callbacks. It can optionally remember
 * the choice in a bool config entry and reapply it once per player object. TrySetLocal writes,
 * then reads back to confirm the game accepted the value; only then does it store the preference
 * and raise a change. It never synchronizes with a server.
 */
using System;
using BepInEx.Configuration;

namespace CyriBex.Core
{
    internal sealed class LiveToggleSetting : Setting
    {
        private readonly Func<bool> _read;
        private readonly Func<bool> _canEdit;
        private readonly Action<bool> _write;
        private readonly bool _keepOnReset;
        private readonly ConfigEntry<bool> _preference;
        /// <summary>
        /// Player object last restored, compared by reference.
        /// </summary>
        private object _restoredFor;

        internal LiveToggleSetting(Func<bool> read, Action<bool> write, Func<bool> canEdit, bool keepOnReset = false, ConfigEntry<bool> preference = null)
        {
            _read = read;
            _write = write;
            _canEdit = canEdit;
            _keepOnReset = keepOnReset;
            _preference = preference;
        }

        public override SettingKind Kind { get { return SettingKind.Toggle; } }
        internal override bool Resettable { get { return !_keepOnReset; } }
        public override bool Editable { get { return _canEdit(); } }
        public override string LocalText { get { return SettingText.FormatBool(_read()); } }
        public override string ServerText { get { return null; } }
        public override string DefaultText { get { return "false"; } }

        public override bool TrySetLocal(string text, out string error)
        {
            error = null;
            if (!Editable) { error = "not permitted by the game"; return false; }
            bool wanted;
            try { wanted = SettingText.ParseBool(text); }
            catch (FormatException) { error = "invalid toggle"; return false; }
            _write(wanted);
            // A write the game did not accept returns false with error left null, and the
            // preference is untouched.
            if (_read() != wanted) return false;
            if (_preference != null)
            {
                _preference.Value = wanted;
                // Saves explicitly when the file does not auto-save.
                if (!_preference.ConfigFile.SaveOnConfigSet) _preference.ConfigFile.Save();
            }
            RaiseChanged();
            return true;
        }

        /// <summary>
        /// Reapplies the stored preference once per player object; null clears the marker so the
        /// next player is handled again. While not editable the marker is not set, so a later call
        /// retries. Only the live state is written here, never the preference.
        /// </summary>
        internal void Restore(object player)
        {
            if (_preference == null || _restoredFor == player) return;
            if (player == null) { _restoredFor = null; return; }
            if (!Editable) return;
            _restoredFor = player;
            if (_read() == _preference.Value) return;
            _write(_preference.Value);
            RaiseChanged();
        }

        /// <summary>
        /// Resets through TrySetLocal with false, so permission checks and preference storage still
        /// apply.
        /// </summary>
        public override void ResetLocal()
        {
            if (_keepOnReset) return;
            string ignored;
            TrySetLocal("false", out ignored);
        }

        public override bool TrySetServer(string text, bool locked, out string error)
        {
            error = "live game state cannot be synchronized";
            return false;
        }

        protected override void OnServerCleared()
        {
        }
    }
}
