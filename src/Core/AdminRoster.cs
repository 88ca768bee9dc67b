/*
 * Builds and shares a roster of the game's admin list for a remote host and its admin clients. The
 * host makes rows from `ZNet.m_adminList`, its connected peers and its own profile, then sends
 * them over `SuiteLink` session requests. A client sends a watch flag and change requests to the
 * host. Rows coming back pass through `SetRows`, which raises `Changed`. `Publish` runs after each
 * native player-list send and pushes rows only when the list or the roster differs. Connection
 * handles from `Register` key every row, and `Reset` clears all shared state when the server peer
 * or `ZNet` goes away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace CyriBex.Core;

// Only host authority changes the list: the host edits its in-memory list
// and then publishes.
internal static partial class AdminRoster
{
    /// <summary>
    /// The three request names must match on host and client. The same name carries both the
    /// request and its reply.
    /// </summary>
    private const string WatchRequest = "admins-watch";
    private const string ChangeRequest = "admins-change";
    private const string RowsReply = "admins-rows";
    /// <summary>
    /// Caps the unpacked rows reply body in bytes. `RowsReply` handling passes it to
    /// `SuiteWire.Unpack`.
    /// </summary>
    private const int MaxRowsBytes = 196_608;
    private static SuiteLink _link;
    /// <summary>
    /// The host's own row uses -1. Connection handles start at 1, and rows with `Peer` 0 mean
    /// offline saved entries, so the three kinds never collide.
    /// </summary>
    private const long HostHandle = -1;
    private static long _lastHandle;
    /// <summary>
    /// Maps each host-side connection to the handle it got in `Register`. Peers missing here are
    /// left out of rows and are never admitted.
    /// </summary>
    private static readonly Dictionary<ZRpc, long> Handles = new();
    /// <summary>
    /// Connections that asked to watch and passed `MayWatch`. `Publish` checks them again on each
    /// send.
    /// </summary>
    private static readonly HashSet<ZRpc> Viewers = new();
    private static Dictionary<string, string> _names;
    /// <summary>
    /// `_admins` and `_lastRoster` are the last published snapshots. `Publish` compares against
    /// them to skip sends when nothing changed.
    /// </summary>
    private static string[] _admins;
    /// <summary>
    /// Per-actor send times keyed by Steam id. `HostRequests` holds the host's own times.
    /// </summary>
    private static readonly Dictionary<string, Queue<double>> Requests = new(StringComparer.Ordinal);
    private static readonly Queue<double> HostRequests = new();
    private static AdminRow[] _lastRoster;
    private static bool _enabled;
    private static bool _watching;
    private static bool _receivedNativeList;
    private static bool _nativeAdmin;
    /// <summary>
    /// The rows currently shown here. The array is replaced whole, never edited in place.
    /// </summary>
    internal static AdminRow[] Rows { get; private set; } = [];
    internal static event Action Changed;
    /// <summary>
    /// Carries the outcome of a change, whether it was decided locally or returned by the host.
    /// </summary>
    internal static event Action<AdminResult> Replied;

    // The host owns the list. A client needs the remote-host gate before it
    // asks or even opens the disclosure.
    internal static bool Visible
    {
        // On a server, the roster is joinable only for an open server with an admin list and a
        // graphics device. On a client, it only needs a server peer. `AdminRosterRules.Visible`
        // then also needs the host role or `SettingsSync.CanAdmin`.
        get
        {
            ZNet net = ZNet.instance;
            if (!_enabled || net == null) return false;
            bool joinable = net.IsServer()
                ? Joinable(net) && HasHost
                : net.GetServerPeer() != null;
            return AdminRosterRules.Visible(joinable,
                net.IsServer() || ModuleSetParity.MayTalk, net.IsServer(),
                SettingsSync.CanAdmin);
        }
    }

    internal static bool ReadOnly
    {
        // True only for a client whose server socket is not a `ZSteamSocket`.
        get
        {
            ZNet net = ZNet.instance;
            return net != null && !net.IsServer()
                && net.GetServerPeer()?.m_socket is not ZSteamSocket;
        }
    }

    private static bool Joinable(ZNet net)
    {
        return net != null && net.IsServer() && ZNet.IsOpenServer()
            && net.m_adminList != null;
    }

    // Headless reads a Null graphics device. Its public server has no one to
    // administer locally and should not advertise AdminRoster.
    private static bool HasHost
        => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;

    /// <summary>
    /// A JSON file in the BepInEx config folder.
    /// </summary>
    private static string NamesPath
        => Path.Combine(Paths.ConfigPath, "cyribex.admin-names.json");

    /// <summary>
    /// Sets up the Harmony patches and registers the three requests. It also hands `Ledger` a
    /// teardown callback that disables the roster, clears state and unregisters the requests.
    /// </summary>
    internal static void Init()
    {
        Harmony harmony = new("miteren.cyribex.core.admins");
        LedgerTrack.Patch(harmony, "admin roster");
        harmony.PatchAll(typeof(Patches));
        _link = SuiteLink.Instance;
        SuiteSession session = _link.Session;
        session.RegisterRequest(WatchRequest,
            peer => _link.NativePeer(peer) != null,
            (peer, watch) =>
            {
                ZNetPeer p = _link.NativePeer(peer);
                // Any body other than exactly "0" or "1" is dropped without a reply.
                if (p != null && watch is "0" or "1") Watch(ZNet.instance, p.m_rpc,
                    watch == "1");
                else MwLog.Debug("Dropped malformed admin watch request");
                return null;
            }, null);
        session.RegisterRequest(ChangeRequest,
            peer => _link.NativePeer(peer) != null,
            (peer, body) =>
            {
                ZNetPeer p = _link.NativePeer(peer);
                if (p != null) ReceiveChange(ZNet.instance, p.m_rpc, body);
                return null;
            }, result =>
            {
                // `Enum.TryParse` also accepts numeric text such as "42", so `IsDefined` rejects
                // values outside `AdminResult`. Replies that arrive after watching stopped are
                // ignored.
                if (_watching && Enum.TryParse(result, out AdminResult parsed)
                    && Enum.IsDefined(typeof(AdminResult), parsed))
                    Replied?.Invoke(parsed);
            });
        session.RegisterRequest(RowsReply, null, null, body =>
        {
            // Rows that arrive after the local view stopped watching, or lost visibility, are
            // ignored.
            if (!_watching || !Visible) return;
            try
            {
                using BinaryReader reader = SuiteWire.Unpack(body, MaxRowsBytes);
                int count = reader.ReadInt32();
                // The smallest row is 12 bytes: an 8-byte peer, two 1-byte empty-string length
                // prefixes and two flag bytes. So 120 remaining bytes allow a count of at most 10.
                if (count < 0 || count > SuiteWire.Remaining(reader) / 12)
                    throw new InvalidDataException();
                AdminRow[] rows = new AdminRow[count];
                for (int i = 0; i < count; i++)
                {
                    long peer = reader.ReadInt64();
                    string offlineId = SuiteWire.ReadText(reader, 1024);
                    string name = SuiteWire.ReadText(reader, 1024);
                    byte admin = reader.ReadByte();
                    byte locked = reader.ReadByte();
                    // Flags must be exactly 0 or 1. An offline row (`Peer` 0) must carry a valid
                    // account id, and the id is kept only for such rows.
                    if (admin > 1 || locked > 1 || (peer == 0
                        && !AdminAccountIds.Valid(offlineId))) throw new InvalidDataException();
                    rows[i] = new AdminRow(peer, peer == 0 ? offlineId : null, name,
                        admin == 1, locked == 1);
                }
                // Trailing bytes reject the whole packet, and the previous `Rows` stay.
                if (SuiteWire.Remaining(reader) != 0) throw new InvalidDataException();
                SetRows(rows);
            }
            catch (Exception exception) when (SuiteWire.BadPacket(exception)
                || exception is FormatException)
            {
                MwLog.Debug("Dropped malformed admin rows");
            }
        });
        _enabled = true;
        Ledger.Add("admin roster state", () =>
        {
            _enabled = false;
            Reset();
            session.UnregisterRequest(WatchRequest);
            session.UnregisterRequest(ChangeRequest);
            session.UnregisterRequest(RowsReply);
            _link = null;
        });
    }

    /// <summary>
    /// Handles are given only on the server and rise from 1 with each registration.
    /// </summary>
    internal static void Register(ZNet net, ZNetPeer peer)
    {
        if (_enabled && net.IsServer()) Handles[peer.m_rpc] = ++_lastHandle;
    }

    internal static void Forget(ZNetPeer peer)
    {
        Viewers.Remove(peer.m_rpc);
        Handles.Remove(peer.m_rpc);
        // On a client, losing the server peer clears every roster flag and cache.
        if (peer.m_server) Reset();
    }

    /// <summary>
    /// Watching is always limited by `Visible`. Stopping clears `Rows` at once, without raising
    /// `Changed`.
    /// </summary>
    internal static void SetWatching(bool watch)
    {
        watch &= Visible;
        if (_watching == watch) return;
        _watching = watch;
        ZNet net = ZNet.instance;
        if (!watch) Rows = [];
        if (net == null) return;
        // A client only reports the flag to the host. The rows arrive later through the
        // `RowsReply` handler.
        if (!net.IsServer())
        {
            _link.Session.Request(WatchRequest, watch ? "1" : "0");
            return;
        }
        if (watch)
        {
            List<string> current = net.m_adminList.GetList();
            PeerPlayer[] online = Connected(net);
            PeerPlayer host = HostPlayer();
            Remember(current, online);
            // The host builds rows with `HostHandle` as the viewer, so its own row comes out
            // locked.
            Rows = BuildRows(net, HostHandle, current, online, host);
        }
    }

    /// <summary>
    /// A host change goes through the same authority and rate-limit checks as a remote one, with a
    /// null rpc. A client packs the peer, then the offline id only when the peer is 0, then the
    /// flag. This is the layout `ReceiveChange` reads.
    /// </summary>
    internal static void Request(AdminRow row, bool on)
    {
        ZNet net = ZNet.instance;
        if (!_watching || !Visible || net == null) return;
        if (net.IsServer())
        {
            if (StartChange(net, null, out ZNetPeer sender))
                Change(net, null, sender, row.Peer, row.OfflineId, on);
            return;
        }
        _link.Session.Request(ChangeRequest, SuiteWire.Pack(writer =>
        {
            writer.Write(row.Peer);
            if (row.Peer == 0) writer.Write(row.OfflineId);
            writer.Write(on);
        }));
    }

    /// <summary>
    /// Turning watch off is always honored. Turning it on needs an admitted admin. A repeat watch
    /// from a current viewer sends nothing.
    /// </summary>
    private static void Watch(ZNet net, ZRpc rpc, bool watch)
    {
        if (!watch)
        {
            Viewers.Remove(rpc);
            return;
        }
        if (!MayWatch(net, rpc, out ZNetPeer sender))
        {
            MwLog.Debug("Admin roster refused: unauthorized viewer");
            return;
        }
        if (!Viewers.Add(rpc)) return;
        List<string> admins = net.m_adminList.GetList();
        PeerPlayer[] players = Connected(net);
        Remember(admins, players);
        // Viewers without a Steam identity get read-only rows.
        bool ordinary = SteamIdentity(sender) == null;
        SendRows(rpc, BuildRows(net, Handles[rpc], admins, players, HostPlayer(), ordinary));
    }

    /// <summary>
    /// Returns the peer only when this is the live `ZNet`, the server is joinable, and the
    /// connection has a handle. The connection must also have joined the suite session and be a
    /// ready, connected, non-server peer. Otherwise it returns null.
    /// </summary>
    private static ZNetPeer AdmittedPeer(ZNet net, ZRpc rpc)
    {
        if (net == ZNet.instance && Joinable(net) && rpc != null
            && Handles.ContainsKey(rpc) && _link?.Peer(rpc)?.Joined == true)
        {
            ZNetPeer peer = net.GetPeer(rpc);
            if (peer is { m_server: false } && peer.IsReady()
                && peer.m_socket?.IsConnected() == true) return peer;
        }
        return null;
    }

    internal static bool TryGetSettingSender(ZNet net, ZRpc rpc, out ZNetPeer peer, out bool admin)
    {
        peer = AdmittedPeer(net, rpc);
        // Admin status here comes from the socket host name, with no check of the transport.
        admin = peer != null && net.IsAdmin(peer.m_socket.GetHostName());
        return peer != null;
    }

    private static bool MayWatch(ZNet net, ZRpc rpc, out ZNetPeer peer)
    {
        peer = AdmittedPeer(net, rpc);
        // Only admitted peers whose host name is on the admin list may watch.
        return peer != null && net.IsAdmin(peer.m_socket.GetHostName());
    }

    /// <summary>
    /// Returns an id only under the Steamworks backend with a Steam socket, and never the id "0".
    /// </summary>
    private static string SteamIdentity(ZNetPeer peer)
    {
        if (ZNet.m_onlineBackend != OnlineBackendType.Steamworks
            || peer?.m_socket is not ZSteamSocket socket) return null;
        string id = socket.GetHostName();
        return AdminAccountIds.Valid(id) && id != "0" ? id : null;
    }

    /// <summary>
    /// A null rpc on the live, joinable `ZNet` with a graphics device counts as the host. A remote
    /// sender must be admitted, have a Steam identity, and that identity must be on the admin list.
    /// </summary>
    private static AdminResult ChangeAuthority(ZNet net, ZRpc rpc, out ZNetPeer peer,
        out string steamId)
    {
        peer = AdmittedPeer(net, rpc);
        steamId = SteamIdentity(peer);
        return AdminRosterRules.ChangeAuthority(rpc == null && net == ZNet.instance
            && Joinable(net) && HasHost, peer != null, steamId != null,
            steamId != null && net.IsAdmin(steamId));
    }

    internal static bool CanChangePermissions(ZNet net, ZRpc rpc)
        => ChangeAuthority(net, rpc, out _, out _) == AdminResult.Saved;

    /// <summary>
    /// Authority and the rate limit are checked before parsing, so a malformed body still uses a
    /// slot and gets an `Invalid` reply.
    /// </summary>
    private static void ReceiveChange(ZNet net, ZRpc rpc, string body)
    {
        if (!StartChange(net, rpc, out ZNetPeer sender)) return;
        long peer;
        string offlineId;
        byte on;
        try
        {
            using BinaryReader reader = SuiteWire.Unpack(body, 1035);
            peer = reader.ReadInt64();
            offlineId = peer == 0 ? SuiteWire.ReadText(reader, 1024) : null;
            on = reader.ReadByte();
            if (on > 1 || SuiteWire.Remaining(reader) != 0
                || (peer == 0 && !AdminAccountIds.Valid(offlineId)))
                throw new InvalidDataException();
        }
        catch (Exception exception) when (SuiteWire.BadPacket(exception)
            || exception is FormatException or ArgumentException)
        {
            Reply(rpc, AdminResult.Invalid);
            return;
        }
        Change(net, rpc, sender, peer, offlineId, on == 1);
    }

    /// <summary>
    /// On refusal, the reason is sent back to the requester. Before a slot is taken, actors whose
    /// newest request is at least 10 seconds old are removed.
    /// </summary>
    private static bool StartChange(ZNet net, ZRpc rpc, out ZNetPeer sender)
    {
        AdminResult authority = ChangeAuthority(net, rpc, out sender, out string actor);
        if (authority != AdminResult.Saved)
        {
            Reply(rpc, authority);
            return false;
        }
        double now = Time.realtimeSinceStartupAsDouble;
        foreach (string key in Requests.Where(pair => now - pair.Value.Last() >= 10)
            .Select(pair => pair.Key).ToArray()) Requests.Remove(key);
        Queue<double> requests = HostRequests;
        // A non-null sender only comes from the remote path, which always has a Steam id. So
        // `actor` is set whenever it is used as a key.
        if (sender != null && !Requests.TryGetValue(actor, out requests))
            Requests[actor] = requests = new Queue<double>();
        if (AdminRosterRules.TakeSlot(requests, now)) return true;
        Reply(rpc, AdminResult.RateLimited);
        return false;
    }

    /// <summary>
    /// Rewrites the entries `GetList` returns, saves, and then reads the file back. Blank lines and
    /// lines starting with "//" are skipped. The order must equal `next` exactly. On a mismatch or
    /// an exception, `previous` is restored and false is returned.
    /// </summary>
    private static bool Save(SyncedList list, string[] previous, string[] next)
    {
        List<string> current = list.GetList();
        current.Clear();
        current.AddRange(next);
        try
        {
            // Verify the bytes on disk instead of trusting Save() alone.
            list.Save();
            FileHelpers.FileLocation location = list.m_fileLocation;
            using FileReader reader = new(location.m_path, location.m_fileSource,
                FileHelpers.FileHelperType.Stream);
            List<string> saved = new();
            while (reader.m_stream.ReadLine() is { } line)
            {
                if (line.Length > 0 && !line.StartsWith("//", StringComparison.Ordinal))
                    saved.Add(line);
            }
            if (saved.SequenceEqual(next)) return true;
        }
        catch (Exception exception)
        {
            MwLog.Warn("Could not save the game's admin list: "
                + exception.GetType().Name);
        }
        current.Clear();
        current.AddRange(previous);
        return false;
    }

    /// <summary>
    /// A null rpc means a host-local change, so the result goes straight to `Replied`.
    /// </summary>
    private static void Reply(ZRpc rpc, AdminResult result)
    {
        if (result != AdminResult.Saved) MwLog.Debug("Admin change refused: "
            + result);
        if (rpc == null)
        {
            Replied?.Invoke(result);
            return;
        }
        _link.Session.Reply(_link.Peer(rpc), ChangeRequest, result.ToString());
    }

    /// <summary>
    /// Runs after every native player-list send. The roster snapshot always stores `Admin` false
    /// for players, so an admin change is seen only through the list comparison. The native
    /// `SendAdminList` runs only when the list itself changed.
    /// </summary>
    private static void Publish(ZNet net)
    {
        if (!Joinable(net)) return;
        string[] admins = net.m_adminList.GetList().ToArray();
        PeerPlayer[] players = Connected(net);
        PeerPlayer host = HostPlayer();
        List<AdminRow> roster = players.Select(player => new AdminRow(player.Handle,
            player.Ids.FirstOrDefault(), player.Name, false, false)).ToList();
        if (host != null) roster.Insert(0, new AdminRow(host.Handle,
            host.Ids.FirstOrDefault(), host.Name, true, true));
        bool list = _admins == null || !_admins.SequenceEqual(admins);
        if (!list && SameRows(_lastRoster, roster)) return;
        _admins = admins;
        _lastRoster = roster.ToArray();
        Remember(admins, players);
        if (list) net.SendAdminList();
        foreach (ZRpc viewer in Viewers.ToArray())
        {
            // Viewers are checked again on each publish. Those no longer admitted as admins are
            // dropped without any message.
            if (MayWatch(net, viewer, out ZNetPeer sender))
                SendRows(viewer, BuildRows(net, Handles[viewer], admins, players, host,
                    SteamIdentity(sender) == null));
            else Viewers.Remove(viewer);
        }
        if (_watching) SetRows(BuildRows(net, HostHandle, admins, players, host));
    }

    /// <summary>
    /// A connected player counts as admin if any of its ids is on the list. The host row is always
    /// admin and locked. `AdminRosterRules.Rows` then adds the offline saved entries that match no
    /// online id.
    /// </summary>
    private static AdminRow[] BuildRows(ZNet net, long viewer,
        IReadOnlyList<string> admins, PeerPlayer[] players, PeerPlayer host,
        bool readOnly = false)
    {
        // Either of a client's exact byte-discovered account aliases makes an
        // otherwise unreconstructible legacy grant match the signed-in player.
        HashSet<string> online = new(players.SelectMany(p => p.Ids), StringComparer.Ordinal);
        if (host != null) online.UnionWith(host.Ids);
        IEnumerable<AdminRow> connected = players.Select(p => new AdminRow(p.Handle,
            null, p.Name, p.Ids.Any(admins.Contains), false));
        if (host != null)
            connected = new[] { new AdminRow(host.Handle, null, host.Name, true, true) }
                .Concat(connected);
        return AdminRosterRules.Rows(Joinable(net), viewer, connected, admins, online,
            _names, readOnly);
    }

    /// <summary>
    /// The field order must mirror the `RowsReply` parser. A null `OfflineId` is written as "",
    /// which the client discards for rows whose peer is not 0.
    /// </summary>
    private static void SendRows(ZRpc rpc, AdminRow[] rows)
    {
        string packet = SuiteWire.Pack(writer =>
        {
            writer.Write(rows.Length);
            foreach (AdminRow row in rows)
            {
                writer.Write(row.Peer);
                writer.Write(row.OfflineId ?? "");
                writer.Write(row.Name);
                writer.Write(row.Admin);
                writer.Write(row.Locked);
            }
        });
        if (!_link.Session.Reply(_link.Peer(rpc), RowsReply, packet))
            MwLog.Debug("Admin roster could not be sent");
    }

    /// <summary>
    /// Compares every field in order. A null `before` always counts as changed.
    /// </summary>
    private static bool SameRows(IReadOnlyList<AdminRow> before,
        IReadOnlyList<AdminRow> after)
    {
        if (before == null || before.Count != after.Count) return false;
        for (int i = 0; i < before.Count; i++)
        {
            AdminRow a = before[i];
            AdminRow b = after[i];
            if (a.Peer != b.Peer || a.OfflineId != b.OfflineId || a.Name != b.Name
                || a.Admin != b.Admin || a.Locked != b.Locked) return false;
        }
        return true;
    }

    /// <summary>
    /// `Changed` fires only when the new rows differ field by field from the current ones.
    /// </summary>
    private static void SetRows(AdminRow[] rows)
    {
        if (SameRows(Rows, rows)) return;
        Rows = rows;
        Changed?.Invoke();
    }

    /// <summary>
    /// `Publish` follows each native player-list send, and `ZNet` destruction clears all state.
    /// </summary>
    [HarmonyPatch]
    private static class Patches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.SendPlayerList))]
        private static void PlayerListSent(ZNet __instance) => Publish(__instance);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
        private static void Left() => Reset();
    }

    private sealed class PeerPlayer
    {
        internal long Handle;
        internal string Name;
        internal string[] Ids;
    }

    /// <summary>
    /// Only non-server peers that are ready, connected and registered in `Handles` are included.
    /// Names are cleaned and ids come from the socket host name.
    /// </summary>
    private static PeerPlayer[] Connected(ZNet net)
    {
        return net.GetPeers()
            .Where(peer => !peer.m_server && peer.IsReady() && peer.m_socket != null
                && peer.m_socket.IsConnected() && Handles.ContainsKey(peer.m_rpc))
            .Select(peer => new PeerPlayer
            {
                Handle = Handles[peer.m_rpc],
                Name = AdminRosterRules.CleanPlayerName(peer.m_playerName),
                Ids = PeerIds(peer)
            })
            .ToArray();
    }

    /// <summary>
    /// Returns null on a device with no graphics or when no game profile is loaded.
    /// </summary>
    private static PeerPlayer HostPlayer()
    {
        if (HasHost && Game.instance != null
            && Game.instance.GetPlayerProfile() is { } profile)
            return new PeerPlayer { Handle = HostHandle,
                Name = profile.GetName() ?? "",
                Ids = AdminAccountIds.FromUser(UserInfo.GetLocalUser().UserId) };
        return null;
    }

    private static string[] PeerIds(ZNetPeer peer)
        => AdminAccountIds.FromSocket(peer.m_socket.GetHostName());

    /// <summary>
    /// The return value says whether a native admin list has arrived since the last `Reset`.
    /// `admin` says whether any local user id was on it.
    /// </summary>
    internal static bool TryGetNativeAuthority(out bool admin)
    {
        admin = _nativeAdmin;
        return _receivedNativeList;
    }

    internal static void NativeListArrived(ZNet net)
    {
        if (!_enabled) return;
        _nativeAdmin = AdminAccountIds.FromUser(UserInfo.GetLocalUser().UserId)
            .Any(net.GetAdminList().Contains);
        _receivedNativeList = true;
    }

    /// <summary>
    /// After a reset, handles start again from 1 and `Publish` treats the next list as changed.
    /// </summary>
    internal static void Reset()
    {
        _nativeAdmin = _receivedNativeList = _watching = false;
        Viewers.Clear();
        Handles.Clear();
        _lastHandle = 0;
        Requests.Clear();
        HostRequests.Clear();
        _names = null;
        _admins = null;
        _lastRoster = null;
        Rows = [];
    }
}

/// <summary>
/// `Peer` is a connection handle, `HostHandle` for the host, or 0 for an offline saved entry. Only
/// offline rows carry `OfflineId`.
/// </summary>
internal sealed class AdminRow
{
    internal readonly long Peer;
    internal readonly string OfflineId;
    internal readonly string Name;
    internal readonly bool Admin;
    internal readonly bool Locked;
    internal AdminRow(long peer, string offlineId, string name, bool admin, bool locked)
    {
        Peer = peer;
        OfflineId = offlineId;
        Name = name;
        Admin = admin;
        Locked = locked;
    }
}

/// <summary>
/// Pure decision helpers. They read no shared state.
/// </summary>
internal static class AdminRosterRules
{
    internal static bool Visible(bool joinable, bool cyriBex, bool host, bool admin)
        => joinable && cyriBex && (host || admin);

    /// <summary>
    /// The host wins first. Then admission, a verified transport and listing are checked in that
    /// order, so an unlisted Steam peer gets `Unauthorized`, not `UnverifiedTransport`.
    /// </summary>
    internal static AdminResult ChangeAuthority(bool host, bool admitted,
        bool verifiedTransport, bool listed)
    {
        if (host) return AdminResult.Saved;
        if (!admitted) return AdminResult.Unauthorized;
        if (!verifiedTransport) return AdminResult.UnverifiedTransport;
        if (!listed) return AdminResult.Unauthorized;
        return AdminResult.Saved;
    }

    // The self guard precedes the disconnect guard.
    internal static AdminResult Decide(bool on, bool connected, bool knownOffline,
        bool hostTarget, bool selfTarget)
    {
        if (hostTarget) return AdminResult.Host;
        if (!on && selfTarget) return AdminResult.Self;
        if (!connected && on) return AdminResult.Disconnected;
        if (!connected && !knownOffline) return AdminResult.UnknownAdmin;
        return AdminResult.Saved;
    }

    /// <summary>
    /// A 10-second sliding window with five slots. Requests at 0, 1, 2, 3 and 4 seconds make a
    /// request at 9 fail. At 10, the entry from 0 expires and the request is accepted.
    /// </summary>
    internal static bool TakeSlot(Queue<double> requests, double now)
    {
        while (requests.Count > 0 && now - requests.Peek() >= 10) requests.Dequeue();
        if (requests.Count == 5) return false;
        requests.Enqueue(now);
        return true;
    }

    /// <summary>
    /// Removes every entry equal, by ordinal comparison, to any alias. Other entries keep their
    /// order and any duplicates.
    /// </summary>
    internal static string[] Revoke(IEnumerable<string> entries, IEnumerable<string> aliases)
    {
        HashSet<string> remove = new(aliases, StringComparer.Ordinal);
        return entries.Where(id => !remove.Contains(id)).ToArray();
    }

    // Claimed names are display-only. Control, format and separator characters
    // are dropped; ordinary spaces remain, and the ends are trimmed after the
    // 32-character safety cut.
    internal static string CleanPlayerName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "";
        // Scans at most 256 UTF-16 units. A surrogate pair is taken or skipped whole and never
        // split, and a lone surrogate is dropped. For example, "\tBob  " becomes "Bob".
        int available = Math.Min(name.Length, 256);
        StringBuilder accepted = new(32);
        int offset = 0;
        while (offset < available && accepted.Length < 32)
        {
            int count = char.IsSurrogatePair(name, offset) ? 2 : 1;
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(name, offset);
            if (category != System.Globalization.UnicodeCategory.Control
                && category != System.Globalization.UnicodeCategory.Format
                && category != System.Globalization.UnicodeCategory.LineSeparator
                && category != System.Globalization.UnicodeCategory.ParagraphSeparator
                && category != System.Globalization.UnicodeCategory.Surrogate)
            {
                if (accepted.Length + count > 32) break;
                accepted.Append(name, offset, count);
            }
            offset += count;
        }
        return accepted.ToString().Trim();
    }

    /// <summary>
    /// Returns nothing when not visible. Connected rows come first, then one row per offline
    /// account.
    /// </summary>
    internal static AdminRow[] Rows(bool visible, long viewer,
        IEnumerable<AdminRow> connected, IEnumerable<string> admins,
        ISet<string> onlineIds, IReadOnlyDictionary<string, string> names, bool readOnly)
    {
        if (!visible) return [];
        // Saved entries are grouped by the first id `FromSavedEntry` gives. A group is shown
        // offline only if neither that id nor any of its raw entries is online. Its name is the
        // first non-blank cleaned name stored for the key or the entries, falling back to the
        // first raw entry.
        var offline = from entry in admins
            let id = AdminAccountIds.FromSavedEntry(entry)[0]
            group entry by id into account
            where !onlineIds.Contains(account.Key) && !account.Any(onlineIds.Contains)
            let representative = account.First()
            let saved = account.Prepend(account.Key).Select(key =>
                names.TryGetValue(key, out string value) ? CleanPlayerName(value) : "")
                    .FirstOrDefault(text => !string.IsNullOrWhiteSpace(text))
            select new AdminRow(0, representative, saved ?? representative, true, readOnly);
        // A connected row is locked when the view is read-only, when it was already locked, or
        // when it is the viewer's own row. So viewer handle 3 cannot toggle the row with `Peer` 3.
        return connected.Select(r => new AdminRow(r.Peer, null, r.Name, r.Admin,
            readOnly || r.Locked || r.Peer == viewer)).Concat(offline).ToArray();
    }
}
