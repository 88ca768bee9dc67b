/*
 * Gates joins on matching content tables: each side builds a table from the registry, the runtime
 * prefab fingerprint and the installed settings modules, and a server holds, admits or refuses
 * each login by comparing tables. Init registers the content-tables channel and the Harmony
 * patches, and leaves a Ledger undo that clears all static state. Pump is the per-frame driver: on
 * a server it freshens and publishes the local table and settles held logins; on a client it
 * tracks server presence, rejects on a table refusal and logs out once Fail has marked a refusal
 * frame. The patches hook connection, greeting, peer info and disconnect, so the link, gate, admin
 * roster and settings connections each see a peer open and close. EndWorld and the undo reset the
 * shared statics.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>
    /// The join gate and module-table handshake: each side builds one content table (installed
    /// modules and the runtime prefab fingerprint), greets with it, and a server admits only a
    /// client whose table and versions match. Owns the native peer lifecycle of the suite link.
    /// </summary>
    internal static class ModuleSetParity
    {
        static SuiteLink _link;
        static SuiteSession.Channel _tables;
        static readonly LoginGate<ZRpc> Gate = new LoginGate<ZRpc>();
        static readonly ModuleTableRegistry Registry = new ModuleTableRegistry();
        static readonly ModuleTableBuildRules Build = new ModuleTableBuildRules();
        static readonly ServerPresenceState State = new ServerPresenceState();
        /// <summary>
        /// Refusal reasons collected on a client; cleared when a new client connection opens and
        /// after the title screen has shown them.
        /// </summary>
        static string _failure;
        /// <summary>
        /// -1 means no logout is pending; otherwise this holds the frame of the first Fail since
        /// the last reset.
        /// </summary>
        static int _refusalFrame = -1;

        internal static event Action<ServerPresence> PresenceChanged;
        internal static int ModuleRevision { get; private set; }

        internal static void Init(SuiteLink link)
        {
            _link = link;
            _tables = link.Session.Register("content-tables", ModuleSetRules.Limit);
            // Every table received from the server bumps ModuleRevision.
            _tables.Received += TableReceived;
            var harmony = new Harmony("miteren.cyribex.core.moduleset");
            LedgerTrack.Patch(harmony, "module set parity");
            harmony.PatchAll(typeof(Patches));
            Ledger.Add("module set parity", () =>
            {
                // The undo detaches the handler before unregistering the channel, and resets every
                // static so a later Init starts clean.
                _tables.Received -= TableReceived;
                link.Session.Unregister(_tables);
                Gate.Clear();
                Registry.Clear();
                State.Reset();
                _link = null; _tables = null; _failure = null; _refusalFrame = -1;
            });
        }

        static bool HasNet => ZNet.instance != null;
        static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        internal static bool MayTalk => ServerPresenceRules.ClientMaySend(HasNet, IsServer, State.Current);

        internal static bool ServerLacksCyriBex =>
            ServerPresenceRules.ServerLacksCyriBex(HasNet, IsServer, State.Current != ServerPresence.Plain);

        internal static ServerPresence Presence => ServerPresenceRules.Effective(HasNet, IsServer, State.Current);

        /// <summary>
        /// Reads the last table received from the server; _tables is null before Init and after the
        /// undo.
        /// </summary>
        internal static ModulePresence ServerModule(string module) =>
            ModuleSetRules.ServerModule(Presence, _tables?.Value, module);

        internal static void Refresh() => Build.Refresh();

        /// <summary>What this side's greeting advertises: its built table, or nothing yet.</summary>
        internal static string GreetingTable() => Build.Table ?? "";

        static string BuildTable()
        {
            // The fingerprint is written into the registry before the copy, so each build carries
            // the current value.
            Registry.Set(ModuleSetRules.RuntimePrefabsKey, RuntimePrefabs.Fingerprint);
            var entries = Registry.Copy();
            ModuleSetRules.AddInstalled(entries, Settings.All.Select(page => page.Module));
            return ModuleSetRules.Encode(entries);
        }

        internal static void Pump()
        {
            // Nothing runs before Init or after the undo.
            if (_link == null) return;
            double now = Time.realtimeSinceStartupAsDouble;
            // table is what Freshen hands back; a build error is logged only once under its key,
            // not every frame.
            string table = Build.Freshen(now, _link, BuildTable);
            if (Build.Error != null)
                MwLog.WarnOnce("moduleset.build", "CyriBex content table failed to build: " + Build.Error.Message);
            ZNet net = ZNet.instance;
            if (net == null) return;
            if (net.IsServer())
            {
                // ModuleRevision advances only when Publication returns non-null for the last
                // published and current table and the session accepts the publish.
                if (ModuleSetRules.Publication(_tables.Published, table) != null && _link.Session.Publish(_tables, table)) ModuleRevision++;
                // Each held login is revisited on every frame until Settle lets it through or
                // rejects it.
                foreach (ZRpc rpc in Gate.Held()) Settle(net, rpc, table, now);
                return;
            }
            ZRpc server = net.GetServerRPC();
            SuitePeer peer = server != null ? _link.Peer(server) : null;
            // Sync runs every frame; with no server connection the peer is null, which counts as
            // Unknown presence.
            Sync(peer);
            // A client compares tables only after the server peer has joined; the remaining
            // conditions are left to ClientCompares.
            if (peer != null && peer.Joined && ModuleSetRules.ClientCompares(false, _failure != null, ServerLacksCyriBex, table != null))
            {
                string refusal = ModuleSetRules.ClientRefusal(null, false, _tables.Remote, table, null, null);
                if (refusal != null) _link.Reject(server, refusal);
            }
            if (ModuleSetRules.ShouldLogout(false, _refusalFrame, Time.frameCount))
            {
                // The frame is reset before logging out, so the logout fires once. The status is
                // set first so the title screen reports this failure.
                _refusalFrame = -1;
                ZNet.m_connectionStatus = RefusalStatus(_failure);
                Game.instance?.Logout();
            }
        }

        // A held login is let through once this side's table is built, or refused past its deadline.
        static void Settle(ZNet net, ZRpc rpc, string table, double now)
        {
            SuitePeer peer = _link.Peer(rpc);
            var admission = Gate.Validate(rpc, peer?.RemoteModules, table, false, now, null,
                out object release, out string refusal, localPending: true);
            // Refusal disconnects through the link; a released package is replayed into the game's
            // RPC_PeerInfo only when the verdict is not Defer.
            if (admission == ModuleSetRules.Admission.Refuse) _link.Reject(rpc, refusal);
            else if (release is ZPackage package && admission != ModuleSetRules.Admission.Defer) net.RPC_PeerInfo(rpc, package);
        }

        // The server's word: held while this side's table is pending, refused on a missing or different one.
        static bool Admit(ZNet net, ZRpc rpc, ZPackage package)
        {
            if (!net.IsServer())
            {
                // On a client, peer info only updates server presence and never blocks the game's
                // handler.
                Sync(_link.Peer(rpc));
                return true;
            }
            SuitePeer peer = _link.Peer(rpc);
            // Peers the link doesn't know fall through to the game's own handling.
            if (peer == null) return true;
            double now = Time.realtimeSinceStartupAsDouble;
            string table = Build.Table;
            // Any entry other than Pass stops the game's RPC_PeerInfo here, for example a login
            // held while Build.Table is still null. Held logins are revisited by Settle from Pump.
            if (Gate.OnPeerInfo(rpc, package, false, now, table == null) != LoginGate<ZRpc>.Entry.Pass) return false;
            var admission = Gate.ValidatePeer(rpc, peer.RemoteVersion != null, null, peer.RemoteModules, table,
                false, now, null, out _, out string refusal);
            // Both Pass and Defer let the game's handler run; only Refuse rejects the peer.
            if (admission != ModuleSetRules.Admission.Refuse) return true;
            _link.Reject(rpc, refusal);
            return false;
        }

        static void Sync(SuitePeer server)
        {
            var presence = server?.Presence ?? ServerPresence.Unknown;
            // Confirm and DecidePlain report whether the state actually changed, and Changed fires
            // only then; Unknown presence changes nothing here.
            if (presence == ServerPresence.CyriBex ? State.Confirm() : presence == ServerPresence.Plain && State.DecidePlain())
                Changed();
        }

        static void Changed()
        {
            // ModuleRevision rises on every presence change and every received table, so it can
            // serve as a change counter for anything derived from ServerModule.
            ModuleRevision++;
            PresenceChanged?.Invoke(State.Current);
        }

        static void TableReceived(string table) => ModuleRevision++;

        /// <summary>A join this client cannot keep: remembered for the title screen, and left on the next frame.</summary>
        internal static void Fail(string reason)
        {
            // Reasons pile up across several Fail calls in one join; only the first call sets the
            // refusal frame.
            _failure = ModuleSetRules.AppendReason(_failure, reason);
            if (_refusalFrame < 0) _refusalFrame = Time.frameCount;
            MwLog.Warn(reason);
        }

        /// <summary>
        /// Only the still-starting refusal code maps to ErrorConnectFailed; every other code maps
        /// to ErrorVersion.
        /// </summary>
        internal static ZNet.ConnectionStatus RefusalStatus(string reason) =>
            ModuleSetRules.RefusalCode(reason) == ModuleSetRules.StillStartingCode
                ? ZNet.ConnectionStatus.ErrorConnectFailed : ZNet.ConnectionStatus.ErrorVersion;

        internal static void EndWorld(ZNet net)
        {
            // _failure is kept here, so the title screen can still show it after the world ends.
            _link?.LeaveWorld(net);
            Gate.Clear();
            _refusalFrame = -1;
            if (State.Reset()) Changed();
        }

        [HarmonyPatch]
        static class Patches
        {
            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), nameof(ZNet.OnNewConnection))]
            static void Connected(ZNet __instance, ZNetPeer peer)
            {
                // A new connection on a client starts a fresh join, so reasons from an earlier
                // attempt are dropped.
                if (!__instance.IsServer()) _failure = null;
                _link?.OpenPeer(__instance, peer);
                AdminRoster.Register(__instance, peer);
            }

            [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.SendPeerInfo))]
            static void Greeting(ZNet __instance, ZRpc rpc)
            {
                _link?.BeforeSendPeerInfo(__instance, rpc);
                // Presence is synced before the game sends its own peer info.
                if (_link != null) Sync(_link.Peer(rpc));
            }

            [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_PeerInfo))]
            static bool PeerInfo(ZNet __instance, ZRpc rpc, ZPackage pkg) =>
                _link == null || _link.BeforePeerInfo(__instance, rpc) && Admit(__instance, rpc, pkg);

            [HarmonyPrefix, HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect))]
            static void Disconnected(ZNet __instance, ZNetPeer peer)
            {
                // A null peer leaves nothing to forget.
                if (peer == null) return;
                Gate.Forget(peer.m_rpc);
                _link?.ForgetPeer(__instance, peer);
                AdminRoster.Forget(peer);
                SettingsConnections.ForgetPeer(peer);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ShowConnectError))]
            static void Shown(FejdStartup __instance)
            {
                // Replaces the game's connect error with the collected reasons, once; a later
                // error shows the game's own text again.
                if (_failure == null || __instance.m_connectionFailedError == null) return;
                __instance.m_connectionFailedError.text = _failure;
                _failure = null;
            }
        }
    }
}
