/*
 * Keeps registered settings in step between the copy that owns them and its clients. On the owning
 * side a settings change calls Publish, and Payload encodes each permission-bearing setting with
 * its permission and, where its policy uses one, its value. On a client, AcceptSnapshot stores the
 * received entries and Apply lays them over the local settings, while Seed replays them into rows
 * built later. Value and lock requests apply at once locally and are forwarded from a client, and
 * ChangeFromPeer handles them on arrival. Harmony postfixes on ZNet drive publishing, admin
 * refresh and session cleanup.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Splatform;
using Newtonsoft.Json;

namespace CyriBex.Core
{
    /// <summary>
    /// The single settings channel: the copy that is the source of truth
    /// publishes its settings and permissions, and a client applies the
    /// server's settings above its own.
    /// </summary>
    internal static class SettingsSync
    {
        /// <summary>
        /// Null before Init and after the ledger teardown; IsServerSide then reports true and
        /// Publish does nothing.
        /// </summary>
        static SuiteLink _link;
        /// <summary>
        /// Ids already warned about in this session, so a bad or unknown server entry is logged
        /// once; EndSession empties it.
        /// </summary>
        private static readonly HashSet<string> Warned = new HashSet<string>();
        /// <summary>
        /// The last snapshot received, kept so Seed can replay it into rows built later; null when
        /// none has arrived or the session ended.
        /// </summary>
        private static IList<ServerEntry> _received;
        // The server layer this session is using: on a client only what
        // was received over the channel.
        internal static Func<IList<ServerEntry>> ActiveLayer = () => _received;
        /// <summary>
        /// Publish returns at once while this is set, so changes raised during Apply are not
        /// published again.
        /// </summary>
        private static bool _applying;
        /// This copy is the settings' source (dedicated, or hosting a world).
        public static bool IsServerSide => _link == null || _link.Session.IsSourceOfTruth;

        // Connected to a server that is not this copy.
        internal static bool IsRemoteClient { get { var z = ZNet.instance; return z != null && !z.IsServer(); } }

        public static string Role => ServerPresenceRules.SyncRole(IsServerSide, ModuleSetParity.ServerLacksCyriBex);

        internal static void Init()
        {
            _link = SuiteLink.Init();
            SettingsConnections.Init(_link);
            ModuleSetParity.Init(_link);
            ServerBlobs.Init(_link.Session);

            Settings.AnyChanged += Publish;
            ModuleSetParity.PresenceChanged += PresenceChanged;
            ForeignConfigSync.Init();
            // Permissions are loaded here and again on each ZNet Awake on the owning side, just
            // before publishing.
            SettingPermissionStore.Load();
            var harmony = new Harmony("miteren.cyribex.core.settingssync");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "settings sync");
            // Teardown undoes both subscriptions, ends any session and drops the link, after which
            // IsServerSide reports true again.
            Ledger.Add("settings sync", () => { Settings.AnyChanged -= Publish; ModuleSetParity.PresenceChanged -= PresenceChanged; EndSession(); _link = null; });
        }

        internal static string HandshakeVersion => "1.0.1";

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "OnDestroy")]
            static void Left() => EndSession();

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "RPC_AdminList")]
            static void AdminListArrived(ZNet __instance, ZRpc rpc, bool __runOriginal)
            {
                // Skipped when the original RPC did not run or when it reached a ZNet other than
                // the current one.
                if (!__runOriginal || __instance != ZNet.instance) return;
                AdminRoster.NativeListArrived(__instance);
                _link.AdminListArrived(__instance, rpc);
                // Once the new list is known, player cheat settings are re-notified and the window
                // refreshes its admin state.
                RefreshLocalCheats();
                SettingsWindow.RefreshAdminState();
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(ZNet), "Awake")]
            static void Started()
            {
                // Only the owning side reloads permissions and publishes when a network session
                // starts; a remote client skips this.
                if (IsRemoteClient) return;
                SettingPermissionStore.Load();
                Publish();
            }
        }

        /// <summary>
        /// Whether this copy administrates the settings: always when it is
        /// not a remote client, otherwise by the native admin authority and
        /// whether the server lacks CyriBex.
        /// </summary>
        public static bool CanAdmin
        {
            get
            {
                // A copy that is not connected to another server, including single player and a
                // host, may always administrate.
                if (!IsRemoteClient) return true;
                bool trusted = AdminRoster.TryGetNativeAuthority(out bool authorized);
                return ServerPresenceRules.AdminAuthority(
                    SettingRules.HasAuthority(true, false, authorized, trusted),
                    ModuleSetParity.ServerLacksCyriBex);
            }
        }

        internal static SettingPermission PermissionOnServer(Setting setting)
            => SettingPermissionStore.Get(setting);

        public static bool IsLockedOnServer(string id)
        {
            var s = Settings.Find(id);
            return s != null && s.Permission == SettingPermission.Admins;
        }

        internal static bool ShowsPermissionControl(Setting setting)
        {
            var z = ZNet.instance;
            if (z == null) return false;
            // On the owning side the control appears only on an open multiplayer server. On a
            // client it appears only when the parity check allows talking and the admin roster is
            // not read-only.
            bool server = z.IsServer()
                ? ZNet.IsOpenServer() && !ZNet.IsSinglePlayer
                : ModuleSetParity.MayTalk && !AdminRoster.ReadOnly;
            return server && SettingPermissions.CanChangePermission(
                CanAdmin, setting.HasPermission, setting.AdminsAlways, true);
        }

        public static bool SetLock(string id, bool locked, out string message)
            => SetPermission(Settings.Find(id),
                locked ? SettingPermission.Admins : SettingPermission.Everyone, out message);

        static bool SetPermission(Setting setting, SettingPermission permission, out string message)
        {
            // Only the owning side changes permissions directly. Settings without a permission, or
            // always reserved for admins, refuse any change.
            if (IsRemoteClient || setting == null || !setting.HasPermission || setting.AdminsAlways)
            { message = "permission change refused"; return false; }
            if (!SettingPermissionStore.TrySet(setting, permission))
            { message = "could not save permission for " + setting.Id; return false; }
            message = setting.Id + " permission=" + permission;
            return true;
        }

        // A local copy applies the lock at once and reports the outcome;
        // a client that may administrate sends the request to the server.
        public static void RequestLock(string id, bool locked, Action<string> reply)
        {
            // Locally the reply gets the outcome message. On a client the request is sent only
            // when this copy may administrate, and the reply is not called on that path.
            if (!IsRemoteClient) { SetLock(id, locked, out var localMessage); reply?.Invoke(localMessage); }
            else if (CanAdmin && !AdminRoster.ReadOnly)
                SettingsConnections.Send(true, id, locked ? "Admins" : "Everyone");
        }

        public static bool RequestSet(string id, string value, Action<string> reply)
            => RequestSet(Settings.Find(id), value, reply);

        /// <summary>One setting's new value. A local copy applies it directly and hands
        /// the outcome to the callback; a client sends it to the server.</summary>
        internal static bool RequestSet(Setting setting, string value, Action<string> reply)
        {
            if (!IsRemoteClient)
            {
                // A local change is checked as if it came from an authenticated admin.
                var applied = SetServerValue(setting, value, true, true, out var message);
                if (applied && ZNet.instance != null && ZNet.IsOpenServer())
                    MwLog.Debug("Settings: " + (Game.instance?.GetPlayerProfile()?.GetName() ?? "Server") + " changed " + setting.Id);
                reply?.Invoke(message);
                return applied;
            }
            // A null or non-routing setting returns false without sending anything.
            return setting != null && setting.RoutesToServer && SettingsConnections.Send(false, setting.Id, value);
        }

        static bool SetServerValue(Setting setting, string value, bool admin, bool authenticated, out string message)
        {
            if (setting == null || !setting.HasPermission ||
                !SettingPermissions.CanChangeServerValue(
                    setting.Policy, PermissionOnServer(setting), admin,
                    setting.AdminsAlways, authenticated))
            { message = "setting change refused"; return false; }
            if (!setting.TrySetLocal(value, out message)) return false;
            message = setting.Id + "=" + setting.LocalText;
            return true;
        }

        internal static bool ChangeFromPeer(string id, string value, bool permissionChange, bool admin, bool permissionAuthority, out string message)
        {
            var target = Settings.Find(id);
            // Value changes use the peer's admin flag and authority as the caller passes them.
            if (!permissionChange)
                return SetServerValue(target, value, admin, permissionAuthority, out message);
            // Only the exact texts Admins and Everyone are accepted as a new permission; anything
            // else, or an unknown id, is refused.
            if (target != null &&
                SettingPermissions.CanChangePermission(admin, target.HasPermission, target.AdminsAlways, permissionAuthority) &&
                (value == "Admins" || value == "Everyone"))
                return SetPermission(target, value == "Admins"
                    ? SettingPermission.Admins : SettingPermission.Everyone, out message);
            message = "permission change refused";
            return false;
        }

        // ---- providing the server's settings (sent when the game's list goes out) ------
        public static string Payload()
        {
            var entries = new List<ServerEntry>();
            foreach (var p in Settings.All)
                foreach (var s in p.Settings)
                    if (s.HasPermission)
                    {
                        var permission = PermissionOnServer(s);
                        // The value travels only when the policy and permission say the server's
                        // value is used; otherwise it is null and only the permission is sent.
                        var value = SettingPermissions.UsesServerValue(s.Policy, permission)
                            ? s.LocalText : null;
                        // The locked flag mirrors an Admins permission.
                        entries.Add(new ServerEntry(s.Id, value, permission == SettingPermission.Admins, permission));
                    }
            return ServerLayer.Encode(entries);
        }

        // The front end creates rows when it opens and throws them away when
        // it closes. Anything the server sent before that must land in the
        // fresh row on its way in.
        internal static void Seed(Setting setting)
        {
            var layer = ActiveLayer();
            if (layer == null) return;
            // Searched from the end so a repeated id resolves to its last entry, just as Apply's
            // dictionary keeps the last one.
            for (int i = layer.Count - 1; i >= 0; i--)
                if (layer[i].Id == setting.Id)
                { ApplyEntry(setting, layer[i]); return; }
        }

        // ---- applying them --------------------------------------------------
        internal static void Publish()
        {
            // Nothing is published without a link, while a snapshot is being applied, or from a
            // remote client.
            if (_link == null || _applying || IsRemoteClient) return;
            SettingsConnections.Publish();
        }

        internal static void AcceptSnapshot(IList<ServerEntry> entries)
        {
            // Stored before applying so rows seeded later see the same entries.
            _received = entries;
            Apply(entries);
        }

        internal static void ClearReceivedLayer()
        {
            _received = null;
            Settings.ClearServerLayer();
        }

        internal static void Apply(IList<ServerEntry> entries)
        {
            var byId = new Dictionary<string, ServerEntry>(StringComparer.Ordinal);
            foreach (var e in entries) byId[e.Id] = e;

            // The flag is reset in finally, so a throwing setting cannot leave Publish blocked.
            _applying = true;
            try
            {
                foreach (var p in Settings.All)
                    foreach (var s in p.Settings)
                    {
                        // A setting absent from the snapshot loses any server value it held.
                        // Matched ids are removed so that only unknown ones remain for the
                        // warnings below.
                        if (!byId.TryGetValue(s.Id, out var e)) { s.ClearServer(); continue; }
                        byId.Remove(s.Id);
                        ApplyEntry(s, e);
                    }
            }
            finally { _applying = false; }

            // Each unknown id is warned about once per session.
            foreach (var unknown in byId.Keys)
                if (Warned.Add(unknown)) MwLog.Warn("Server sent unknown setting " + unknown);
        }

        static void ApplyEntry(Setting setting, ServerEntry entry)
        {
            // Entries that carry a permission go to settings that have one and are applied whole,
            // value included.
            if (entry.Permission.HasValue && setting.HasPermission)
            {
                setting.ApplyPermission(entry.Permission.Value, entry.Value);
                return;
            }
            // Local settings and player cheats take no server value.
            if (setting.Policy == SettingPolicy.Local || setting.Policy == SettingPolicy.PlayerCheat)
            { setting.ClearServer(); return; }
            // A missing value first drops any server value already held, before TrySetServer runs.
            if (entry.Value == null && setting.ServerHasValue) setting.ClearServer();
            // A rejected value is logged once per setting per session.
            if (!setting.TrySetServer(entry.Value, entry.Locked, out var error) && Warned.Add(setting.Id))
                MwLog.Warn("Server value for " + setting.Id + " ignored: " + error);
        }

        static void EndSession()
        {
            // Runs when ZNet is destroyed and on teardown, leaving no server layer, connection
            // state or warnings behind.
            ClearReceivedLayer();
            SettingsConnections.Reset();
            Warned.Clear();
        }


        static void PresenceChanged(ServerPresence presence)
        {
            if (presence == ServerPresence.Plain) RefreshLocalCheats();
        }

        static void RefreshLocalCheats()
        {
            // Called after an admin list arrives and when presence turns Plain.
            foreach (var p in Settings.All) foreach (var setting in p.Settings)
                if (setting.Policy == SettingPolicy.PlayerCheat) setting.NotifyChanged();
        }
    }
}
