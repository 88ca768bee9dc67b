/*
 * Carries settings changes from clients to the server and server snapshots back over a SuiteLink
 * session. Init registers the snapshot channel and the change request, and its Ledger entry undoes
 * both. Send packs an id, ticket, permission flag and value, records a pending receipt and may
 * start a coroutine that expires it. On the server, OnChange checks the sender, parses the body,
 * rate-limits per connection, applies the change through SettingsSync and returns a packed result.
 * OnResult completes the matching receipt and refreshes the row; ForgetPeer and Reset clear the
 * shared attempt and receipt state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    static class SettingsConnections
    {
        const string Channel = "settings", Request = "settings-change";
        internal const string ChangeRequest = Request;
        /// <summary>
        /// Caps at 32 KiB for a single value and 512 KiB for a whole snapshot.
        /// </summary>
        const int MaxValueBytes = 32 * 1024, MaxSnapshotBytes = 512 * 1024;
        /// <summary>
        /// Recent attempt times per connection, fed to SettingPermissions.TakeAttempt.
        /// </summary>
        static readonly Dictionary<ZRpc, Queue<double>> Attempts = new Dictionary<ZRpc, Queue<double>>();
        static readonly SettingChangeReceipts Receipts = new SettingChangeReceipts();
        static SuiteLink _link;
        static SuiteSession.Channel _channel;
        /// <summary>
        /// Increases with every sent change so a reply can be matched to its own request.
        /// </summary>
        static int _ticket;

        internal static void Init(SuiteLink link)
        {
            _link = link;
            _channel = link.Session.Register(Channel, MaxSnapshotBytes);
            _channel.Received += AcceptSnapshot;
            // Requests are accepted only from peers that map to a native peer; if that mapping is
            // gone by handling time, no reply is returned.
            link.Session.RegisterRequest(Request,
                peer => link.NativePeer(peer) != null,
                (peer, body) =>
                {
                    ZNetPeer native = link.NativePeer(peer);
                    return native == null ? null : OnChange(ZNet.instance, native.m_rpc, body);
                }, OnResult, beforeJoin: false, rateLimitedReply: true);
            // Cleanup clears state, detaches the handler and unregisters both endpoints before
            // dropping the references.
            Ledger.Add("settings connections", () =>
            {
                Reset();
                _channel.Received -= AcceptSnapshot;
                link.Session.Unregister(_channel);
                link.Session.UnregisterRequest(Request);
                _link = null; _channel = null;
            });
        }

        internal static void Reset() { Attempts.Clear(); Receipts.Clear(); }

        // Sends one settings change request to the server; returns false when
        // it could not be sent.
        internal static bool Send(bool permission, string id, string value)
        {
            ZNet net = ZNet.instance;
            // Every check runs before a ticket is used, so a refused send consumes nothing.
            if (net == null || !ModuleSetParity.MayTalk
                || !ValidId(id) || !ServerBlobRules.WithinBound(value ?? "", MaxValueBytes)) return false;
            // Pre-increment makes the first ticket 1.
            int ticket = ++_ticket;
            if (!_link.Session.Request(Request, PackChange(id, ticket, permission, value ?? "")))
                return false;
            bool needsWait;
            // The reply deadline is the current real time plus the RPC timeout.
            var pending = Receipts.Begin(id, ticket,
                Time.realtimeSinceStartup + ZRpc.m_timeout, out needsWait);
            if (needsWait)
            {
                Coroutine wait = net.StartCoroutine(WaitForReply(id, pending));
                // Lets Receipts stop the wait coroutine, for instance when a newer change for the
                // same id takes over.
                pending.CancelWait = () =>
                {
                    if (net != null) net.StopCoroutine(wait);
                };
            }
            return true;
        }

        static IEnumerator WaitForReply(string id,
            SettingChangeReceipts.Pending pending)
        {
            // Runs only while this pending entry is still the current one for its id.
            while (Receipts.IsCurrent(id, pending))
            {
                float now = Time.realtimeSinceStartup;
                if (Receipts.Expire(id, pending, now))
                {
                    // On expiry the row is refreshed so it stops showing a value the server never
                    // confirmed.
                    SettingsWindow.RefreshValue(id);
                    yield break;
                }
                // Sleeps until the deadline and then checks again.
                yield return new WaitForSecondsRealtime(pending.Deadline - now);
            }
        }

        static string OnChange(ZNet net, ZRpc rpc, string body)
        {
            ZNetPeer peer;
            bool remote;
            // An unrecognised sender gets no reply at all.
            if (!AdminRoster.TryGetSettingSender(net, rpc, out peer, out remote)) return null;
            string id, value; int ticket; bool permission;
            if (!TryReadChange(body, out id, out ticket, out permission, out value))
            {
                MwLog.Debug("Dropped malformed setting change"); return null;
            }
            Queue<double> attempts;
            // Each connection's attempt queue is created on its first change.
            if (!Attempts.TryGetValue(rpc, out attempts)) Attempts[rpc] = attempts = new Queue<double>();
            if (!SettingPermissions.TakeAttempt(attempts, Time.realtimeSinceStartupAsDouble))
                return PackResult(id, ticket, "setting change rate limited");
            string error;
            bool ok = false;
            try
            {
                // Permission writes are allowed only for permission requests or protected ids, and
                // only when AdminRoster lets this connection change permissions.
                bool canWritePermission = (permission || SettingPermissions.AdminsAlways(id))
                    && AdminRoster.CanChangePermissions(net, rpc);
                ok = SettingsSync.ChangeFromPeer(id, value, permission, remote, canWritePermission,
                    out error);
            }
            catch (Exception ex)
            {
                MwLog.Warn("Could not write setting " + id + ": " + ex.GetType().Name);
                error = "setting write failed";
            }
            // Line breaks are stripped from the player name so the log entry stays on one line.
            string player = (peer.m_playerName ?? "").Replace("\r", "").Replace("\n", "");
            MwLog.Debug("Settings: " + player + " "
                + (ok ? "changed " : "was refused ") + id);
            return PackResult(id, ticket, error);
        }

        internal static string PackChange(string id, int ticket, bool permission, string value)
        { return SuiteWire.Pack(writer =>
        {
            // Field order must match TryReadChange exactly.
            writer.Write(id); writer.Write(ticket); writer.Write(permission);
            writer.Write(value);
        }); }

        internal static bool TryReadChange(string body, out string id,
            out int ticket, out bool permission, out string value)
        {
            id = null; value = null; ticket = 0; permission = false;
            try
            {
                using (var reader = SuiteWire.Unpack(body, MaxValueBytes + 256))
                {
                    id = SuiteWire.ReadText(reader, 128);
                    ticket = reader.ReadInt32();
                    byte raw = reader.ReadByte();
                    permission = raw == 1;
                    value = SuiteWire.ReadText(reader, MaxValueBytes);
                    // The flag byte must be 0 or 1, the id must pass ValidId and no bytes may
                    // follow the value.
                    return ValidId(id) && raw <= 1 && SuiteWire.Remaining(reader) == 0;
                }
            }
            catch (Exception ex) when (SuiteWire.BadPacket(ex) || ex is FormatException)
            { return false; }
        }

        internal static string PackResult(string id, int ticket, string result)
        { return SuiteWire.Pack(writer =>
        {
            writer.Write(id); writer.Write(ticket); writer.Write(result);
        }); }

        internal static bool TryReadResult(string body, out string id,
            out int ticket, out string result)
        {
            id = null; result = null; ticket = 0;
            try
            {
                using (var reader = SuiteWire.Unpack(body, MaxValueBytes + 512))
                {
                    id = SuiteWire.ReadText(reader, 128);
                    ticket = reader.ReadInt32();
                    result = SuiteWire.ReadText(reader, MaxValueBytes + 256);
                    // Trailing bytes or an invalid id reject the whole reply.
                    return ValidId(id) && SuiteWire.Remaining(reader) == 0;
                }
            }
            catch (Exception ex) when (SuiteWire.BadPacket(ex) || ex is FormatException)
            { return false; }
        }

        static void OnResult(string body)
        {
            string id, result;
            int ticket;
            if (!TryReadResult(body, out id, out ticket, out result))
            { MwLog.Debug("Dropped malformed setting result"); return; }
            // A reply that Receipts.Complete does not accept is dropped without refreshing the
            // row.
            if (!Receipts.Complete(id, ticket)) return;
            SettingsWindow.RefreshValue(id);
            MwLog.Debug("Settings: " + result);
        }

        static bool ValidId(string id)
        {
            // One to 128 characters of lowercase ASCII letters, digits, '_' or '.':
            // "world.player_cap" passes and "World.cap" fails.
            return !string.IsNullOrEmpty(id) && id.Length <= 128
                && id.All(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '_' || c == '.');
        }

        static void AcceptSnapshot(string text)
        { SettingsSync.AcceptSnapshot(ServerLayer.Decode(text)); }

        internal static void ForgetPeer(ZNetPeer peer)
        {
            // Any peer's attempt history is dropped; only losing the server also clears pending
            // receipts and the received server layer.
            Attempts.Remove(peer.m_rpc);
            if (!peer.m_server) return;
            Receipts.Clear();
            SettingsSync.ClearReceivedLayer();
        }

        internal static void Publish()
        {
            // Does nothing before Init; a snapshot the session refuses to publish logs a single
            // warning.
            if (_channel != null && !_link.Session.Publish(_channel, SettingsSync.Payload()))
                MwLog.WarnOnce("settings.snapshot.size", "Settings snapshot exceeds the supported size.");
        }
    }
}
