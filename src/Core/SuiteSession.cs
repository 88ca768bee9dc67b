/*
 * Keeps keyed string channels and named request handlers in step between one server and its
 * clients. The server publishes values and sends each delivery-enabled client every channel whose
 * current sequence that client has not received, cut into slices; a client accepts values and
 * replies only from its current server connection. All outgoing frames go through the send
 * callback. OpenWorld must come before Connect, and entering or leaving a world closes all peers
 * and clears received and published values while keeping values set outside a world.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public sealed class SuiteSession
    {
        public SuiteSession(Action<SuitePeer, SuiteSession.Message, byte[]> send) =>
            this.send = send;
        /// <summary>
        /// Value prefers the value received from the server, then the one published in a world,
        /// then the one set outside a world.
        /// </summary>
        public sealed class Channel
        {
            internal readonly int MaxBytes;
            internal readonly Func<bool> Withheld;
            internal string Published, Remote;
            internal long Sequence;
            public string Key { get; }
            public string Value => Remote ?? Published ?? Local;
            public event Action<string> Received;
            internal string Local = "";
            internal Channel(string key, int maxBytes,
                Func<bool> withheld, long sequence)
            {
                Key = key; MaxBytes = maxBytes;
                Withheld = withheld; Sequence = sequence;
            }
            /// <summary>
            /// Received subscribers see the value exactly as applied.
            /// </summary>
            internal void Apply(string value)
            {
                Remote = value; Received?.Invoke(value);
            }
        }
        public const int MaxChannels = 64;
        public const int MaxRequests = 16;
        public bool IsServer { get; private set; }
        /// <summary>
        /// The local side stays the source of truth until a server connection has its version
        /// accepted.
        /// </summary>
        public bool IsSourceOfTruth =>
            server == null || !server.VersionAccepted;
        public bool CanAdmin => IsServer ?
            true : server?.LocalAdmin == true;
        public bool ServerAccepted => server?.VersionAccepted == true;
        public ServerPresence Presence => IsServer ?
            ServerPresence.CyriBex :
            server?.Presence ?? ServerPresence.Unknown;
        public event Action AuthorityChanged;
        private readonly Action<SuitePeer, SuiteSession.Message, byte[]> send;
        private readonly Dictionary<string, SuiteSession.Channel> channels =
            new Dictionary<string, SuiteSession.Channel>(
                StringComparer.Ordinal);
        private readonly Dictionary<string, SuiteSession.RequestHandler> handlers =
            new Dictionary<string, SuiteSession.RequestHandler>(
                StringComparer.Ordinal);
        /// <summary>
        /// Per connected peer, the last sequence sent for each channel; no entry means the channel
        /// was never sent to that peer.
        /// </summary>
        private readonly Dictionary<SuitePeer, Dictionary<SuiteSession.Channel, long>> peers =
            new Dictionary<SuitePeer, Dictionary<SuiteSession.Channel, long>>();
        /// <summary>
        /// One counter serves registration and publishing, so every sequence handed out is new
        /// across all channels.
        /// </summary>
        private long sequence;
        private SuitePeer server;
        private bool inWorld;
        public void OpenWorld(bool isServer)
        {
            Reset(); inWorld = true;
            IsServer = isServer; AuthorityChanged?.Invoke();
        }
        public void LeaveWorld()
        {
            Reset(); AuthorityChanged?.Invoke();
        }
        private void Reset()
        {
            foreach (var peer in peers.Keys) peer.Close();
            peers.Clear();
            foreach (var channel in channels.Values)
                channel.Remote = channel.Published = null;
            server = null; IsServer = inWorld = false;
        }
        /// <summary>
        /// Only a peer of the opposite role is accepted, and only inside a world; a new server
        /// connection first disconnects the old one, so there is at most one server peer.
        /// </summary>
        public SuitePeer Connect(bool remoteIsServer, long nonce)
        {
            if (!inWorld || remoteIsServer == IsServer) return null;
            if (remoteIsServer && server != null) Disconnect(server);
            var peer = new SuitePeer(remoteIsServer, nonce);
            peers.Add(peer, new Dictionary<SuiteSession.Channel, long>());
            if (remoteIsServer) server = peer;
            return peer;
        }
        /// <summary>
        /// Losing the server clears every received value, so Value falls back to Published or
        /// Local.
        /// </summary>
        public void Disconnect(SuitePeer peer)
        {
            if (!peers.Remove(peer)) return;
            peer.Close();
            if (peer != server) return;
            server = null;
            foreach (var channel in channels.Values)
                channel.Remote = null;
            AuthorityChanged?.Invoke();
        }
        public bool ReadGreeting(SuitePeer peer, byte[] frame,
            string current, string minimum)
        {
            if (!peers.ContainsKey(peer) ||
                !peer.ReadGreeting(frame, current, minimum))
                return false;
            if (peer == server)
                AuthorityChanged?.Invoke();
            return true;
        }
        /// <summary>
        /// On a client, joining the server only announces the change; on the server, it starts
        /// sending all channels to that client.
        /// </summary>
        public void CompleteJoin(SuitePeer peer)
        {
            if (!peers.ContainsKey(peer) || !peer.CompleteJoin()) return;
            if (peer == server)
                AuthorityChanged?.Invoke();
            else Deliver(peer);
        }
        public void ReadAdminList(SuitePeer peer, bool nativeAdmin,
            IEnumerable<string> list, string localId)
        {
            if (peer == server && peer != null &&
                peer.ReadAdminList(nativeAdmin, list, localId))
                AuthorityChanged?.Invoke();
        }
        /// <summary>
        /// An entry matches when it equals localId, equals localId with everything through its
        /// first underscore removed, or becomes localId after that removal; for localId "7_abc",
        /// the entries "7_abc", "abc" and "x_7_abc" all match.
        /// </summary>
        public static bool MatchesAdmin(IEnumerable<string> list,
            string localId)
        {
            if (list == null || string.IsNullOrWhiteSpace(localId)) return false;
            foreach (var entry in list)
            {
                if (string.IsNullOrWhiteSpace(entry)) continue;
                var candidate = entry.Trim();
                if (candidate == localId || candidate == BareId(localId) ||
                    BareId(candidate) == localId)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// An id with no underscore, or whose first underscore is its last character, is returned
        /// unchanged, so "abc_" stays "abc_".
        /// </summary>
        private static string BareId(string id)
        {
            int separator = id.IndexOf('_');
            return separator < 0 || separator + 1 >= id.Length ?
                id : id.Substring(separator + 1);
        }
        /// <summary>
        /// Limits must be 1 byte to 4 MiB, at most 16 KiB for "content-tables", accepted by
        /// ServerBlobRules for blob keys, and keep the sum over all channels within 8 MiB; a
        /// duplicate key throws from Dictionary.Add.
        /// </summary>
        public SuiteSession.Channel Register(string key, int maxBytes,
            Func<bool> withheld = null)
        {
            if (!SuiteWire.ValidKey(key))
                throw new ArgumentException(
                    "Invalid suite channel key", nameof(key));
            if (maxBytes <= 0 || maxBytes > 4 * 1024 * 1024 ||
                key == "content-tables" &&
                maxBytes > 16 * 1024 ||
                key.StartsWith("blob:", StringComparison.Ordinal) &&
                !ServerBlobRules.ValidBound(maxBytes) ||
                channels.Values.Sum(channel => (long)channel.MaxBytes) +
                    maxBytes > 8L * 1024 * 1024)
                throw new ArgumentOutOfRangeException(nameof(maxBytes));
            if (channels.Count == MaxChannels)
                throw new InvalidOperationException(
                    "Too many suite channels");
            var channel = new SuiteSession.Channel(key, maxBytes,
                withheld, ++sequence);
            channels.Add(key, channel);
            return channel;
        }
        /// <summary>
        /// Drops the channel's delivery records from every peer; the old Channel object then fails
        /// Registered, which compares by reference.
        /// </summary>
        public void Unregister(SuiteSession.Channel channel)
        {
            if (!Registered(channel)) return;
            channels.Remove(channel.Key);
            foreach (var sent in peers.Values) sent.Remove(channel);
            channel.Remote = null;
        }
        /// <summary>
        /// A client inside a world cannot publish. The sequence rises only when the value differs
        /// from the current Value, so republishing the same text sends nothing to peers that
        /// already have it.
        /// </summary>
        public bool Publish(SuiteSession.Channel channel, string value)
        {
            if ((inWorld && !IsServer) || !Registered(channel) ||
                !ValidText(value, channel.MaxBytes))
                return false;
            if (value != channel.Value) channel.Sequence = ++sequence;
            if (inWorld) channel.Published = value;
            else channel.Local = value;
            Refresh(channel);
            return true;
        }
        public void Refresh(SuiteSession.Channel channel)
        {
            if (!IsServer || !Registered(channel)) return;
            // A snapshot is iterated, so the loop is unaffected if the peer set changes while
            // sending.
            foreach (var peer in peers.Keys.ToArray()) SendChannel(peer, channel);
        }
        public void Deliver(SuitePeer peer)
        {
            if (!IsServer || !peers.ContainsKey(peer) ||
                !peer.EnableDelivery()) return;
            foreach (var channel in channels.Values.ToArray())
                SendChannel(peer, channel);
        }
        /// <summary>
        /// A withheld channel is not recorded, so a later Refresh or Deliver sends it. There is
        /// always at least one slice, so an empty value still sends one empty frame; a value two
        /// and a half slices long gives three frames, the last half full. The sequence is recorded
        /// only after every slice is handed to send.
        /// </summary>
        private void SendChannel(SuitePeer peer, SuiteSession.Channel channel)
        {
            if (!peer.DeliveryEnabled || !peers.TryGetValue(peer, out var sent) ||
                sent.TryGetValue(channel, out long delivered) &&
                delivered == channel.Sequence || IsWithheld(channel))
                return;
            var bytes = SuiteWire.Text.GetBytes(channel.Value);
            int count = SuiteWire.SliceCount(bytes.Length);
            for (int slice = 0; slice < count; slice++)
            {
                int offset = slice * SuitePackageRules.SliceBytes;
                int length = Math.Min(
                    SuitePackageRules.SliceBytes, bytes.Length - offset);
                send(peer, SuiteSession.Message.Value,
                    SuiteWire.ValueFrame(peer.RemoteNonce, channel.Key,
                        channel.Sequence, bytes.Length, slice, count,
                        bytes, offset, length));
            }
            sent[channel] = channel.Sequence;
        }
        /// <summary>
        /// A predicate that throws counts as withholding the value.
        /// </summary>
        private static bool IsWithheld(SuiteSession.Channel channel)
        {
            try
            {
                return channel.Withheld?.Invoke() == true;
            }
            catch (Exception)
            {
                return true;
            }
        }
        public bool ReceiveValue(SuitePeer peer, byte[] frame, long now)
        {
            // Values are accepted only from the current server. Unknown keys get a size limit of
            // 0. Any result other than Dropped returns true.
            if (peer == null || peer != server) return false;
            var result = peer.ReadValue(frame, name =>
                channels.TryGetValue(name, out var channel) ? channel.MaxBytes : 0,
                now, out var key, out var value);
            if (result == SuitePeer.FrameResult.Applied)
                channels[key].Apply(value);
            return result != SuitePeer.FrameResult.Dropped;
        }
        /// <summary>
        /// allowed and handle must be given together: a server-side request needs both, while a
        /// client-side one may pass only reply.
        /// </summary>
        public void RegisterRequest(string name,
            Func<SuitePeer, bool> allowed,
            Func<SuitePeer, string, string> handle,
            Action<string> reply,
            bool beforeJoin = false,
            bool rateLimitedReply = false)
        {
            if (!ServerBlobRules.ValidPart(name))
                throw new ArgumentException(
                    "Invalid suite request name", nameof(name));
            if ((allowed == null) != (handle == null))
                throw new ArgumentException(
                    "A request handler requires an authority check");
            if (handlers.Count == MaxRequests)
                throw new InvalidOperationException(
                    "Too many suite requests");
            handlers.Add(name, new SuiteSession.RequestHandler
            {
                Allowed = allowed,
                Handle = handle,
                Reply = reply,
                BeforeJoin = beforeJoin,
                RateLimitedReply = rateLimitedReply
            });
        }
        public void UnregisterRequest(string name) => handlers.Remove(name);
        /// <summary>
        /// Before the join completes, only handlers marked BeforeJoin may send; the frame is
        /// addressed with the server's RemoteNonce.
        /// </summary>
        public bool Request(string name, string body)
        {
            if (!ServerAccepted ||
                name == null || !handlers.TryGetValue(name, out var handler) ||
                !(server.Joined || handler.BeforeJoin) ||
                !ValidText(body, SuiteWire.MaxRequestBytes)) return false;
            send(server, SuiteSession.Message.Request,
                SuiteWire.Message(server.RemoteNonce, name, body));
            return true;
        }
        /// <summary>
        /// The rate check passes capacity 64 and one second for RateLimitedReply handlers,
        /// otherwise 8 and five seconds, and runs before Allowed. A null result from Handle sends
        /// no reply yet still returns true.
        /// </summary>
        public bool ReceiveRequest(SuitePeer peer, byte[] frame, long now)
        {
            if (!IsServer || peer == null ||
                !peers.ContainsKey(peer) ||
                !SuiteWire.TryReadMessage(
                    frame, peer.Nonce, out string name, out string body) ||
                !handlers.TryGetValue(name, out var handler) ||
                handler.Allowed == null) return false;
            int capacity = handler.RateLimitedReply ? MaxChannels : 8;
            long interval = TimeSpan.TicksPerSecond *
                (handler.RateLimitedReply ? 1 : 5);
            if (!peer.TakeRequest(
                    name, now, handler.BeforeJoin, capacity, interval) ||
                !handler.Allowed(peer)) return false;
            string result = handler.Handle(peer, body);
            return result == null || Reply(peer, name, result);
        }
        /// <summary>
        /// Replies go only to joined peers with an accepted version, and only under a registered
        /// request name.
        /// </summary>
        public bool Reply(SuitePeer peer, string name, string body)
        {
            if (!IsServer || peer == null || !peers.ContainsKey(peer) ||
                !peer.Joined || !peer.VersionAccepted ||
                name == null || !handlers.ContainsKey(name) ||
                !ValidText(body, SuiteWire.MaxReplyBytes)) return false;
            send(peer, SuiteSession.Message.Reply,
                SuiteWire.Message(peer.RemoteNonce, name, body));
            return true;
        }
        public bool ReceiveReply(SuitePeer peer, byte[] frame)
        {
            if (peer == null || peer != server ||
                !peer.Joined || !peer.VersionAccepted ||
                !SuiteWire.TryReadMessage(
                    frame, peer.Nonce, out string name, out string body,
                    SuiteWire.MaxReplyBytes) ||
                !handlers.TryGetValue(name, out var handler) ||
                handler.Reply == null) return false;
            handler.Reply(body); return true;
        }
        /// <summary>
        /// Reference equality stops a channel removed by Unregister from acting through a later
        /// channel with the same key.
        /// </summary>
        private bool Registered(SuiteSession.Channel channel) =>
            channel != null && channels.TryGetValue(
                channel.Key, out var stored) && ReferenceEquals(channel, stored);
        /// <summary>
        /// UTF-8 needs at least one byte per UTF-16 character, so too many characters already means
        /// too many bytes. The throwing encoding raises an ArgumentException-derived error for
        /// unpaired surrogates, which counts as invalid.
        /// </summary>
        private static bool ValidText(string value, int maxBytes)
        {
            try
            {
                return value != null && value.Length <= maxBytes &&
                    SuiteWire.Text.GetByteCount(value) <= maxBytes;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }
        public enum Message
        {
            Hello = 0,
            Welcome = 1,
            Value = 2,
            Request = 3,
            Reply = 4,
            Refusal = 5
        }
        private sealed class RequestHandler
        {
            internal Func<SuitePeer, bool> Allowed;
            internal Func<SuitePeer, string, string> Handle;
            internal Action<string> Reply;
            internal bool BeforeJoin;
            internal bool RateLimitedReply;
        }
    }
}
