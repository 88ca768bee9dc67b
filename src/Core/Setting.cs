using System;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;

namespace CyriBex.Core
{
    // Non-generic view of a setting, so composers can lay them out without
    // knowing their value types.
    public abstract class Setting
    {
        public abstract SettingKind Kind { get; }
        public abstract string LocalText { get; } // the file's value
        public abstract string ServerText { get; } // "" when none
        public abstract bool TrySetLocal(string text, out string error);
        public abstract void ResetLocal();
        public abstract bool TrySetServer(string text, bool locked, out string error);
        protected abstract void OnServerCleared();

        public string Module { get; internal set; }
        public string Key { get; internal set; }
        /// <summary>
        /// Example: Module "farm" and Key "speed" give "farm.speed". This string keys permissions
        /// and log-once warnings.
        /// </summary>
        public string Id { get { return Module + "." + Key; } }

        // A mod's own values, on a server or alone. The escape hatch exists so no
        // mod's integrity rests on another mod's; with it down a mod falls back to
        // its own config, the situation every mod was in until it announced settings.
        internal static bool OwnValues
        {
            get { return SettingRules.OwnValues(SettingsSync.IsRemoteClient, ModuleSetParity.ServerLacksCyriBex); }
        }
        public string Label { get; internal set; }
        public string ShownLabel { get { return Lang.Derived("set." + Id, Label); } }
        public SettingPolicy Policy { get; internal set; }
        public bool Advanced { get; internal set; }
        public bool Hidden { get; internal set; }
        // Control chrome, separate from the gameplay value.
        public float Min { get; internal set; }
        public float Max { get; internal set; }
        public float Step { get; internal set; }
        public string ZeroLabel { get; internal set; }
        public string[] Options { get; internal set; }
        public string Category { get; internal set; }
        public string View { get; internal set; }
        public string Fold { get; internal set; }
        // A setting meaningful only when another setting holds a specific value.
        public Setting Needs { get; internal set; }
        public string NeedsValue { get; internal set; }
        // Where this sits among the controls, in declaration order.
        public int Order { get; internal set; }

        public event Action Changed;
        // Empty for controls with no value, whose LocalText and ServerText likewise read "".
        public virtual string DefaultText { get { return ""; } }

        public bool ServerHasValue { get; protected set; }
        public bool ServerLocked { get; protected set; }

        public virtual bool Editable
        {
            get
            {
                // Settings without a permission are always editable here. Own values also bypass
                // the permission check.
                return !HasPermission || OwnValues || SettingPermissions.CanChangeValue(Permission, SettingsSync.CanAdmin,
                    AdminsAlways, AdminsAlways && !AdminRoster.ReadOnly);
            }
        }

        // A local value the policy refuses is never shown nor served; that refusal
        // is the guarantee a co-op host has to give its players.
        public string EffectiveText
        {
            get
            {
                // Precedence: the server value, then the cheat refusal (false for a toggle, the
                // default otherwise), then the wait for the host, then the local value. Value
                // mirrors this order.
                if (ServerInEffect) return ServerText;
                if (CheatDenied) return Kind == SettingKind.Toggle ? SettingText.FormatBool(false) : DefaultText;
                // Never ship this client's override while the host's value has
                // not arrived.
                if (WaitsForServerValue) return DefaultText;
                return LocalText;
            }
        }
        public bool ServerInEffect
        {
            get
            {
                // An announced permission decides through the policy. Without one, the lock rules
                // decide.
                return ServerHasValue && (ServerPermission.HasValue
                    ? SettingPermissions.UsesServerValue(Policy, ServerPermission.Value)
                    : SettingRules.ServerWins(Policy, ServerHasValue, ServerLocked));
            }
        }

        // The server's announced decision (null when nothing was announced).
        internal SettingPermission? ServerPermission { get; private set; }
        internal bool AdminsAlways { get { return SettingPermissions.AdminsAlways(Id); } }
        internal virtual bool HasPermission { get { return false; } }
        internal SettingPermission Permission
        {
            get
            {
                // On the host, or with no remote server, the server-side permission applies. A
                // remote client treats a lock that came without an announcement as Admins.
                if (!HasPermission) return SettingPermission.Everyone;
                if (!SettingsSync.IsRemoteClient) return SettingsSync.PermissionOnServer(this);
                return SettingPermissions.Resolve(Policy, Id,
                    ServerPermission ?? (ServerLocked ? SettingPermission.Admins : (SettingPermission?)null), false);
            }
        }
        internal bool UsesServerValue { get { return HasPermission && SettingPermissions.UsesServerValue(Policy, Permission); } }
        internal bool RoutesToServer { get { return !OwnValues && UsesServerValue && Editable; } }
        // Hold off on the local value until a connected value has had the
        // chance to arrive.
        protected bool WaitsForServerValue { get { return !ServerHasValue && !OwnValues && UsesServerValue; } }
        protected bool CheatDenied { get { return Policy == SettingPolicy.PlayerCheat && !Editable; } }
        // Whether reset can change anything. Buttons carry no value at all.
        internal virtual bool Resettable { get { return Kind != SettingKind.Button; } }

        // Drop the server's value, lock and announced permission. Never deletes
        // local config.
        public void ClearServer()
        {
            // A cleared announcement changes what this client runs. Raise once
            // it has taken effect, so an open window and this client's own patch
            // both follow it.
            var before_effective = EffectiveText;
            var before_permission = ServerPermission;
            var before_locked = ServerLocked;
            ServerPermission = null;
            ServerHasValue = false;
            ServerLocked = false;
            OnServerCleared();
            // A dropped lock or permission raises even when the text is unchanged, because
            // Editable depends on both.
            if (before_effective != EffectiveText || before_locked || before_permission != null) RaiseChanged();
        }

        internal void ApplyPermission(SettingPermission permission, string value)
        {
            var previous_permission = ServerPermission;
            var previous_has_value = ServerHasValue;
            // The resolved permission can differ from the announced one, and the value is filtered
            // against the resolved one.
            var effective = SettingPermissions.Resolve(Policy, Id, permission, false);
            ServerPermission = effective;
            // Policy is the final receiver-side authority. A malformed announce
            // cannot make a player-cheat value belong to anyone.
            if (!SettingPermissions.UsesServerValue(Policy, effective)) value = null;
            string error;
            if (value != null && !TrySetServer(value, effective == SettingPermission.Admins, out error))
            {
                MwLog.WarnOnce("setting.permission." + Id, "Server setting " + Id + " was rejected: " + error);
                value = null;
            }
            // Set after TrySetServer, so the lock also holds when the value is null or rejected.
            ServerLocked = effective == SettingPermission.Admins;
            if (value == null && previous_has_value)
            {
                // A value-less Admins announce must retract a previous Everyone
                // value instead of leaving both permission and value stale.
                ServerHasValue = false;
                OnServerCleared();
            }
            if (previous_permission != ServerPermission || (previous_has_value && value == null)) NotifyChanged();
        }

        internal void NotifyChanged()
        {
            RaiseChanged();
        }

        private static readonly LogOnceRules ListenerFailures = new LogOnceRules();
        // One test process intentionally verifies every setting. Clear the
        // once-per-process diagnostic set so every test sees its own warning.
        internal static void ClearListenerFailures() { ListenerFailures.Clear(); }

        protected void RaiseChanged()
        {
            // Works on a snapshot and calls each listener separately. A throwing listener is
            // logged and does not stop the rest.
            var changed = Changed;
            if (changed != null)
                foreach (Action listener in changed.GetInvocationList())
                {
                    try { listener(); }
                    catch (Exception e)
                    {
                        var method = listener.Method;
                        // The key is the method plus the target's identity hash, so each failing
                        // listener instance warns only once per setting.
                        var key = method.Module.Name + ":" + (method.DeclaringType != null ? method.DeclaringType.FullName : "") + "." + method;
                        if (listener.Target != null) key += " target=" + RuntimeHelpers.GetHashCode(listener.Target).ToString("x");
                        if (ListenerFailures.Add(Id + "." + key))
                            MwLog.Warn("listener " + key + " of setting " + Id + " failed: " + e.GetType().Name + ": " + e.Message);
                    }
                }
            // The global notification runs even when this setting has no listeners.
            Settings.RaiseAnyChanged();
        }
    }

    // A setting backed by BepInEx's config entry - the file is the local source
    // of truth, Settings.Bind makes it.
    public sealed class Setting<T> : Setting
    {
        private readonly ConfigEntry<T> _entry;
        private readonly SettingKind _kind;
        private readonly Func<string, T> _parse;
        private readonly Func<T, string> _format;
        private T _server;

        internal Setting(ConfigEntry<T> entry, SettingKind kind, Func<string, T> parse, Func<T, string> format)
        {
            _entry = entry;
            _kind = kind;
            _parse = parse;
            _format = format;
            // While the server value is in effect, a file edit cannot change Value, so nothing is
            // raised.
            _entry.SettingChanged += (s, e) => { if (!ServerInEffect) RaiseChanged(); };
        }

        public override SettingKind Kind { get { return _kind; } }
        internal override bool HasPermission { get { return true; } }

        /// <summary>
        /// default(T) is false for a toggle, matching EffectiveText's FormatBool(false).
        /// </summary>
        public T Value { get { return ServerInEffect ? _server : (CheatDenied ? (Kind == SettingKind.Toggle ? default(T) : Default) : (WaitsForServerValue ? Default : _entry.Value)); } }
        public T Local { get { return _entry.Value; } }
        public T Default { get { return (T)_entry.DefaultValue; } }
        public override string DefaultText { get { return _format(Default); } }

        public bool TrySetLocal(T value, out string error)
        {
            error = null;
            // A server-owned setting refuses local edits even before its value arrives, unless the
            // mod runs on its own values.
            if (!Editable || ((UsesServerValue || ServerInEffect) && !OwnValues))
            {
                error = "locked: the server sets this";
                return false;
            }
            _entry.Value = value;
            // Save now so a crash before the config flushes cannot lose the edit.
            if (!_entry.ConfigFile.SaveOnConfigSet) _entry.ConfigFile.Save();
            return true;
        }

        // Validation belongs on the exact pending string. Round-tripping through
        // typed Value keeps an old value if a rejected edit is still held open.
        public override bool TrySetLocal(string text, out string error)
        {
            T value;
            return TryParse(text, out value, out error) && TrySetLocal(value, out error);
        }

        public override string LocalText { get { return _format(_entry.Value); } }
        public override string ServerText { get { return ServerHasValue ? _format(_server) : ""; } }

        public override void ResetLocal()
        {
            string error;
            // Reset goes through the same guard as an edit, so a locked setting keeps its value
            // and the refusal is silent.
            TrySetLocal(Default, out error);
        }
        public override bool TrySetServer(string text, bool locked, out string error)
        {
            error = null;
            var before_effective = EffectiveText;
            var before_locked = ServerLocked;
            // Player-cheat values are refused even for a lock-only update.
            if (Policy == SettingPolicy.PlayerCheat) { error = "player cheat values are local"; return false; }
            // A null text updates only the lock and keeps any earlier server value.
            if (text != null)
            {
                T value;
                if (!TryParse(text, out value, out error)) return false;
                _server = value;
                ServerHasValue = true;
            }
            ServerLocked = locked;
            // Raise when the effective value or the lock changed.
            if (before_effective != EffectiveText || before_locked != locked) RaiseChanged();
            return true;
        }
        protected override void OnServerCleared() { _server = default(T); }
        private bool TryParse(string text, out T value, out string error)
        {
            error = null;
            value = default(T);
            // Any exception from the parser counts as invalid input, and the value stays
            // default(T).
            try { value = _parse(text); return true; }
            catch (Exception) { error = "invalid value: " + text; return false; }
        }
    }

    // A rebindable key. Keybindings are personal - the server never serves
    // them - so this reports itself as not locked rather than as locked.
    public sealed class KeySetting : Setting
    {
        public string KeyId { get; internal set; }

        public override SettingKind Kind { get { return SettingKind.Key; } }

        private KeyEntry Entry
        {
            // A binding that no longer exists reads as "None".
            get { return System.Linq.Enumerable.FirstOrDefault(Keys.Entries, e => e.Id == KeyId); }
        }
        public override string LocalText { get { var e = Entry; return e != null ? e.Combo.ToString() : "None"; } }
        public override string ServerText { get { return ""; } }
        public override string DefaultText { get { var e = Entry; return e != null ? e.Default.ToString() : "None"; } }

        public override bool TrySetLocal(string text, out string error)
        {
            string message;
            // On failure, the out string from Keys.Set becomes the error. Changed is raised only
            // when the result is Ok.
            var changed = Keys.Set(KeyId, text, out message) == BindResult.Ok;
            error = changed ? null : message;
            if (changed) RaiseChanged();
            return changed;
        }

        public override void ResetLocal()
        {
            Keys.Reset(KeyId);
            RaiseChanged();
        }

        public override bool TrySetServer(string text, bool locked, out string error)
        {
            error = "key bindings are personal";
            return false;
        }
        protected override void OnServerCleared() { }
    }

    // A control with nothing to store: an action the UI presents as press-to-run,
    // such as opening the full layout editor. Never locked and resets to nothing.
    public sealed class ButtonSetting : Setting
    {
        private readonly Action _onClick;
        private readonly Func<bool> _canEdit;

        internal ButtonSetting(string buttonLabel, Action onClick, Func<bool> canEdit = null)
        {
            ButtonLabel = buttonLabel;
            _onClick = onClick;
            _canEdit = canEdit;
        }

        public string ButtonLabel { get; private set; }
        public override SettingKind Kind { get { return SettingKind.Button; } }
        public override bool Editable { get { return _canEdit == null || _canEdit(); } }
        public override string LocalText { get { return ""; } }
        public override string ServerText { get { return ""; } }

        // Done from the settings window by whatever drives it - the pause menu,
        // or a test.
        public void Click() { if (Editable && _onClick != null) _onClick(); }

        public override bool TrySetLocal(string text, out string error) { error = "a button holds no value"; return false; }
        public override void ResetLocal() { }
        public override bool TrySetServer(string text, bool locked, out string error) { error = "a button holds no value"; return false; }
        protected override void OnServerCleared() { }
    }

    internal static class SettingText
    {
        public static bool ParseBool(string s)
        {
            // A null is treated as empty and, like any other word, throws. Case and surrounding
            // whitespace are ignored.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "on": case "yes": case "1": return true;
                case "false": case "off": case "no": case "0": return false;
                default: throw new FormatException();
            }
        }
        public static string FormatBool(bool v) { return v ? "true" : "false"; }
        // Config text is culture invariant: a German decimal comma must neither
        // reject a valid file nor write one this game refuses.
        public static float ParseFloat(string s)
        {
            // Example: "1.5" parses as 1.5 in every culture. "1,5" throws, since this style allows
            // no group separators.
            return float.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    // The receipt state machine for ordinary setting-change requests. Keeping it
    // apart from BepInEx lets malformed replies and timers prove stale-ticket
    // rejection without launching Valheim.
    internal sealed class SettingChangeReceipts
    {
        private readonly System.Collections.Generic.Dictionary<string, Pending> _pending = new System.Collections.Generic.Dictionary<string, Pending>();

        internal sealed class Pending
        {
            internal int Ticket;
            internal float Deadline;
            internal Action CancelWait;
        }

        /// <summary>
        /// A second Begin for the same id reuses the pending object and overwrites its ticket and
        /// deadline, so a late reply to the older ticket fails Complete. first tells the caller
        /// whether a wait still has to be started.
        /// </summary>
        internal Pending Begin(string id, int ticket, float deadline, out bool first)
        {
            Pending pending;
            first = !_pending.TryGetValue(id, out pending);
            if (first) _pending[id] = pending = new Pending();
            pending.Ticket = ticket; pending.Deadline = deadline;
            return pending;
        }

        /// <summary>
        /// Reference identity lets a timer holding one Pending see whether it was completed and
        /// replaced since.
        /// </summary>
        internal bool IsCurrent(string id, Pending pending)
        {
            Pending current;
            return _pending.TryGetValue(id, out current) && ReferenceEquals(pending, current);
        }

        internal bool Complete(string id, int ticket)
        {
            Pending pending;
            // A reply with a stale ticket leaves the pending request in place.
            if (!_pending.TryGetValue(id, out pending) || pending.Ticket != ticket) return false;
            _pending.Remove(id);
            if (pending.CancelWait != null) pending.CancelWait();
            return true;
        }

        internal bool Expire(string id, Pending pending, float now)
        {
            // Removes only the current request and only once its deadline has passed. CancelWait
            // is not called here.
            return IsCurrent(id, pending) && now >= pending.Deadline && _pending.Remove(id);
        }

        internal void Clear()
        {
            // Every outstanding wait is cancelled before the table is emptied.
            foreach (var pending in _pending.Values)
                if (pending.CancelWait != null) pending.CancelWait();
            _pending.Clear();
        }
    }
}
