/*
 * Connects Valheim's native ZNet and ZRpc networking to a suite session that checks versions and
 * module sets and carries its own framed messages. Harmony hooks bind the link to each world and
 * watch RPC invocations and incoming packages. SuiteLink maps each ZRpc to a Connection that holds
 * the native peer and its SuitePeer state. Packages whose leading hash matches a suite message go
 * to SuiteSession handlers, and outgoing frames return through the native RPC. The server appends
 * an offer to the native ClientHandshake call, the client answers with Hello, and the server
 * replies with Welcome. SuitePackageRules holds pure size limits and decoders, and SuitePeer holds
 * per-connection state, request buckets and value reassembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>Adapter between validated suite state and native Valheim connections.</summary>
    internal sealed class SuiteLink
    {
        /// <summary>
        /// Harmony hooks that forward native ZNet and ZRpc events to the current SuiteLink; while
        /// Instance is null, every hook lets native behaviour run unchanged.
        /// </summary>
        static class Patches
        {
            /// <summary>
            /// Highest priority, so the link is bound to the new ZNet before lower-priority
            /// postfixes on Awake run.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.First), HarmonyPatch(typeof(ZNet), "Awake")]
            static void WorldOpened(ZNet __instance) => Instance?.OpenWorld(__instance);

            [HarmonyPrefix, HarmonyPatch(typeof(ZNet), "OnDestroy")]
            static void WorldDestroyed(ZNet __instance) => ModuleSetParity.EndWorld(__instance);

            /// <summary>
            /// Lowest priority, so this prefix sees the parameters left by other prefixes;
            /// replacing the array by ref changes what the native Invoke sends.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.Last), HarmonyPatch(typeof(ZRpc), "Invoke")]
            static void Offer(ZRpc __instance, string method, ref object[] parameters) => Instance?.DecorateHandshake(__instance, method, ref parameters);

            /// <summary>
            /// Returning false skips the native handler for packages the link consumed; a false
            /// __runOriginal from an earlier prefix keeps the native handler skipped.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(ZRpc), "HandlePackage")]
            static bool Dispatch(ZRpc __instance, ZPackage package, bool __runOriginal = true) => __runOriginal && (Instance?.HandlePackage(__instance, package) ?? true);

            [HarmonyPostfix, HarmonyPatch(typeof(ZNet), "RPC_PeerInfo")]
            static void Admitted(ZNet __instance, ZRpc rpc, bool __runOriginal)
            {
                // Skipped when another prefix cancelled RPC_PeerInfo, so a join is never completed
                // for peer info the game did not process.
                if (__runOriginal) Instance?.AfterPeerInfo(__instance, rpc);
            }
        }

        const string NativeAdvertisementRpc = "ClientHandshake";
        /// <summary>
        /// Marker long written just before the nonce at the end of the native handshake package;
        /// TryReadOffer looks for it in the last 16 bytes.
        /// </summary>
        const long Advertisement = 3555959431853722949L;
        /// <summary>
        /// Compared with the leading int of incoming packages to spot the native handshake RPC that
        /// may carry the server's offer.
        /// </summary>
        static readonly int AdvertisementHash = NativeAdvertisementRpc.GetStableHashCode();
        /// <summary>
        /// Order must match SuiteSession.Message: Send indexes this array with (int)message, and
        /// MessageHashes casts each index back to the enum.
        /// </summary>
        static readonly string[] Messages =
        {
            "CyriBex_SuiteHello",
            "CyriBex_SuiteWelcome",
            "CyriBex_SuiteValue",
            "CyriBex_SuiteRequest",
            "CyriBex_SuiteReply",
            "CyriBex_SuiteRefusal"
        };
        /// <summary>
        /// Built during static initialisation; two names with the same stable hash would make
        /// Dictionary.Add throw there.
        /// </summary>
        static readonly Dictionary<int, SuiteSession.Message> MessageIds = MessageHashes();
        /// <summary>
        /// Monotonic clock whose elapsed ticks serve as "now" for request buckets and fragment
        /// expiry.
        /// </summary>
        static readonly Stopwatch Clock = Stopwatch.StartNew();

        sealed class Connection
        {
            internal ZNetPeer Native;
            internal SuitePeer Peer;
            /// <summary>
            /// Set once by BeforeSendPeerInfo; Welcome and Refusal frames from the server are
            /// accepted only after it.
            /// </summary>
            internal bool SentHello;
            /// <summary>
            /// Once set, the hooks ignore this connection and NativePeer hides it, so Send no
            /// longer reaches its peer.
            /// </summary>
            internal bool Rejected;
        }

        /// <summary>
        /// Read again at each use, so the version in greetings and refusal checks follows the
        /// current HandshakeVersion.
        /// </summary>
        readonly Func<string> current;
        readonly string minimum;
        readonly Func<string> advertisedModules;
        /// <summary>
        /// Keyed by the native ZRpc. It is cleared on world open and leave, so entries never
        /// outlive their ZNet.
        /// </summary>
        readonly Dictionary<ZRpc, Connection> connections = new Dictionary<ZRpc, Connection>();
        ZNet net;
        /// <summary>
        /// The client's connection to its server; OpenPeer keeps at most one entry flagged as
        /// server.
        /// </summary>
        ZRpc serverRpc;
        /// <summary>
        /// Thread that opened the world; HandlePackage handles suite messages only on this thread
        /// and drops them otherwise.
        /// </summary>
        int worldThread;

        private SuiteLink(Func<string> current, string minimum, Func<string> advertisedModules)
        {
            this.current = current;
            this.minimum = minimum;
            this.advertisedModules = advertisedModules;
            // The session writes outgoing frames through Send, which resolves the native peer for
            // each SuitePeer.
            Session = new SuiteSession(Send);
        }

        internal static SuiteLink Instance { get; private set; }

        /// <summary>
        /// Publishes Instance before patching, so the hooks find the link as soon as they are
        /// installed. The ledger action leaves any open world and clears Instance.
        /// </summary>
        internal static SuiteLink Init()
        {
            var link = new SuiteLink(() => SettingsSync.HandshakeVersion, "1.0.1", ModuleSetParity.GreetingTable);
            Instance = link;
            var patcher = new Harmony("miteren.cyribex.core.suitelink");
            LedgerTrack.Patch(patcher, "suite link");
            patcher.PatchAll(typeof(Patches));
            Ledger.Add("suite link state", () =>
            {
                if (link.net != null) link.LeaveWorld(link.net);
                Instance = null;
            });
            return link;
        }

        internal SuiteSession Session { get; }

        /// <summary>
        /// Drops every connection from an earlier world and records the thread used by later
        /// package checks.
        /// </summary>
        internal void OpenWorld(ZNet world)
        {
            net = world;
            worldThread = Thread.CurrentThread.ManagedThreadId;
            connections.Clear();
            serverRpc = null;
            Session.OpenWorld(world.IsServer());
        }

        internal bool Owns(ZNet world) => world != null && ReferenceEquals(world, net);

        /// <summary>
        /// A stale ZNet that this link does not own is ignored, so tearing down an old world cannot
        /// clear a newer one.
        /// </summary>
        internal void LeaveWorld(ZNet world)
        {
            if (!Owns(world)) return;
            net = null;
            connections.Clear();
            serverRpc = null;
            Session.LeaveWorld();
        }

        /// <summary>
        /// Ignores peers of other worlds and ZRpcs that are already tracked. A new server
        /// connection replaces the old server entry. When Session.Connect returns null, the peer
        /// stays untracked and every hook treats it natively.
        /// </summary>
        internal void OpenPeer(ZNet world, ZNetPeer native)
        {
            if (!ReferenceEquals(world, net) || connections.ContainsKey(native.m_rpc)) return;
            if (native.m_server && serverRpc != null)
                connections.Remove(serverRpc);
            var peer = Session.Connect(native.m_server, NewNonce());
            if (peer == null) return;
            connections.Add(native.m_rpc, new Connection { Native = native, Peer = peer });
            if (native.m_server) serverRpc = native.m_rpc;
        }

        internal void ForgetPeer(ZNet world, ZNetPeer peer)
        {
            if (!ReferenceEquals(world, net) || !connections.TryGetValue(peer.m_rpc, out var connection)) return;
            connections.Remove(peer.m_rpc);
            if (ReferenceEquals(serverRpc, peer.m_rpc))
                serverRpc = null;
            Session.Disconnect(connection.Peer);
        }

        /// <summary>
        /// Null for untracked ZRpcs, including peers the session declined in OpenPeer.
        /// </summary>
        internal SuitePeer Peer(ZRpc rpc)
        {
            return connections.TryGetValue(rpc, out var connection) ? connection.Peer : null;
        }

        /// <summary>
        /// Linear scan over all connections; rejected ones are skipped, so frames to a refused peer
        /// are dropped.
        /// </summary>
        internal ZNetPeer NativePeer(SuitePeer peer)
        {
            foreach (var connection in connections.Values)
                if (ReferenceEquals(connection.Peer, peer) && !connection.Rejected) return connection.Native;
            return null;
        }

        /// <summary>
        /// Server side only: adds the offer to ClientHandshake calls made on tracked, non-rejected
        /// connections.
        /// </summary>
        internal void DecorateHandshake(ZRpc rpc, string method, ref object[] parameters)
        {
            if (method != NativeAdvertisementRpc || !Session.IsServer || !connections.TryGetValue(rpc, out var connection) || connection.Rejected)
                return;
            parameters = WithOffer(parameters, connection.Peer.Nonce);
        }

        /// <summary>
        /// Returns a new array and leaves the caller's array untouched. Example: two parameters
        /// give four, with the marker at index 2 and the nonce at index 3.
        /// </summary>
        internal static object[] WithOffer(object[] parameters, long nonce)
        {
            var copy = new object[parameters.Length + 2];
            parameters.CopyTo(copy, 0);
            copy[parameters.Length] = Advertisement;
            copy[parameters.Length + 1] = nonce;
            return copy;
        }

        /// <summary>
        /// Needs at least 22 bytes from start. The last 16 bytes are read as marker then nonce, and
        /// the read position is restored either way. Example: size 40 and start 0 read from offset
        /// 24. A missing marker or a zero nonce returns false.
        /// </summary>
        internal static bool TryReadOffer(ZPackage package, int start, out long nonce)
        {
            nonce = 0L;
            if (package.Size() - start < 22) return false;
            var position = package.GetPos();
            package.SetPos(package.Size() - 16);
            if (package.ReadLong() == Advertisement) nonce = package.ReadLong();
            package.SetPos(position);
            return nonce != 0L;
        }

        /// <summary>
        /// Client side: sends Hello once, and only after the server advertised itself as a suite
        /// host.
        /// </summary>
        internal void BeforeSendPeerInfo(ZNet world, ZRpc rpc)
        {
            if (!ReferenceEquals(world, net) || !connections.TryGetValue(rpc, out var connection) || !connection.Peer.RemoteIsServer
                || connection.Peer.Presence != ServerPresence.CyriBex || connection.SentHello || connection.Rejected) return;
            connection.SentHello = true;
            SendGreeting(connection.Peer, SuiteSession.Message.Hello);
        }

        /// <summary>
        /// Returns false to stop native peer-info handling. Untracked connections pass; rejected
        /// ones are blocked. Null local modules skip the module comparison inside Refusal.
        /// </summary>
        internal bool BeforePeerInfo(ZNet world, ZRpc rpc)
        {
            if (!ReferenceEquals(world, net) || !connections.TryGetValue(rpc, out var connection)) return true;
            if (connection.Rejected) return false;
            var refusal = connection.Peer.Refusal(current(), null);
            if (refusal == null) return true;
            Refuse(connection, refusal);
            return false;
        }

        /// <summary>
        /// Completes the suite join once, and only after the native peer reports ready.
        /// </summary>
        internal void AfterPeerInfo(ZNet world, ZRpc rpc)
        {
            if (!ReferenceEquals(world, net) || !connections.TryGetValue(rpc, out var connection) || connection.Rejected
                || connection.Peer.Joined || !connection.Native.IsReady()) return;
            Session.CompleteJoin(connection.Peer);
        }

        /// <summary>
        /// Client side: compares the host's native admin list with the local user's id after the
        /// join is complete.
        /// </summary>
        internal void AdminListArrived(ZNet world, ZRpc rpc)
        {
            if (!ReferenceEquals(world, net) || !connections.TryGetValue(rpc, out var connection)
                || !connection.Peer.RemoteIsServer || !connection.Peer.Joined || connection.Rejected) return;
            var localId = UserInfo.GetLocalUser().UserId.ToString();
            Session.ReadAdminList(connection.Peer, world.LocalPlayerIsAdminOrHost(),
                world.GetAdminList(), localId);
        }

        /// <summary>
        /// Returns true to let the native handler run and false when the package was consumed.
        /// Every package left to the native handler has its read position rewound to start.
        /// </summary>
        internal bool HandlePackage(ZRpc rpc, ZPackage package)
        {
            if (!connections.TryGetValue(rpc, out var connection)) return true;
            var start = package.GetPos();
            if (package.Size() - start < 4) return true;
            int hash = package.ReadInt();
            // The handshake package itself is always left to the native handler, even when it
            // carries an offer.
            if (hash == AdvertisementHash && connection.Peer.RemoteIsServer && !connection.Rejected)
            {
                if (TryReadOffer(package, start, out var nonce)) connection.Peer.Advertised(nonce);
                package.SetPos(start);
                return true;
            }

            // Unknown hashes are native RPCs and pass through untouched.
            if (!MessageIds.TryGetValue(hash, out var message)) { package.SetPos(start); return true; }
            // From here every suite message is consumed, even when dropped, so malformed suite
            // frames never reach native handlers.
            try
            {
                if (Thread.CurrentThread.ManagedThreadId == worldThread && !connection.Rejected)
                {
                    // When ZRpc.m_DEBUG is set, a name string follows the hash here and must equal
                    // the expected message name.
                    if (ZRpc.m_DEBUG && SuiteWire.ReadText(package.m_reader, 64) != Messages[(int)message])
                        throw new InvalidDataException();
                    int length = package.ReadInt();
                    int remaining = package.Size() - package.GetPos();
                    // The declared length must equal the bytes left exactly and stay within the
                    // per-message limit. Example: with 100 bytes left, a length of 100 passes and
                    // 99 is dropped.
                    if (length == remaining
                        && SuitePackageRules.Fits(length, remaining, FrameLimit(message))
                        && Receive(connection, message, package.m_reader.ReadBytes(length)))
                        return false;
                }
                MwLog.Debug("Dropped CyriBex suite message " + message);
            }
            catch (Exception exception) { MwLog.Debug("Dropped CyriBex suite message " + message + " (" + exception.GetType().Name + ")"); }
            return false;
        }

        /// <summary>
        /// Frame size cap for each message kind; Request falls through to the default.
        /// </summary>
        private static int FrameLimit(SuiteSession.Message message)
        {
            switch (message)
            {
                case SuiteSession.Message.Hello:
                case SuiteSession.Message.Welcome: return SuiteWire.GreetingBytes;
                case SuiteSession.Message.Value: return SuiteWire.MaxFrameBytes;
                case SuiteSession.Message.Refusal: return SuiteWire.RefusalFrameBytes;
                case SuiteSession.Message.Reply: return SuiteWire.MaxReplyBytes + SuiteWire.MessageOverhead;
                default: return SuiteWire.MaxRequestBytes + SuiteWire.MessageOverhead;
            }
        }

        /// <summary>
        /// Returns true when the session accepted the frame. False only leads to a debug log,
        /// because the package is consumed either way.
        /// </summary>
        private bool Receive(Connection connection, SuiteSession.Message message, byte[] frame)
        {
            var peer = connection.Peer;
            switch (message)
            {
                case SuiteSession.Message.Hello:
                    // Hello is valid only from a client, and a Welcome is sent back only after the
                    // session reads the greeting.
                    if (peer.RemoteIsServer || !Session.ReadGreeting(peer, frame, current(), minimum)) return false;
                    SendGreeting(peer, SuiteSession.Message.Welcome);
                    return true;
                case SuiteSession.Message.Welcome:
                    // Welcome is valid only from the server, and only after this side sent Hello.
                    return peer.RemoteIsServer && connection.SentHello
                        && Session.ReadGreeting(peer, frame, current(), minimum);
                case SuiteSession.Message.Value:
                    return Session.ReceiveValue(peer, frame, Clock.Elapsed.Ticks);
                case SuiteSession.Message.Request:
                    return Session.ReceiveRequest(peer, frame, Clock.Elapsed.Ticks);
                case SuiteSession.Message.Reply:
                    return Session.ReceiveReply(peer, frame);
                case SuiteSession.Message.Refusal:
                    // The refusal must come from the server after our Hello, be bound to our nonce
                    // and name the "join" operation.
                    if (!peer.RemoteIsServer || !connection.SentHello
                        || !SuiteWire.TryReadMessage(frame, peer.Nonce, out var operation, out var refused, SuiteWire.MaxRequestBytes)
                        || operation != "join" || !SuiteWire.TryReadRefusal(refused, out int code, out var marker))
                        return false;
                    connection.Rejected = true;
                    // For code 5 the locally computed refusal text is used when there is one;
                    // otherwise the code is mapped to a message.
                    var reason = (code == 5 ? peer.Refusal(current(), null) : null)
                        ?? ModuleSetRules.RefusalMessage(code);
                    ModuleSetParity.Fail(RefusalMarkRules.Append(reason, marker));
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Carries both nonces, so the receiver can check that the greeting names its own Nonce.
        /// </summary>
        private void SendGreeting(SuitePeer peer, SuiteSession.Message message)
        {
            Send(peer, message, SuiteWire.Greeting(peer.RemoteNonce, peer.Nonce, current(), minimum, advertisedModules()));
        }

        internal void Reject(ZRpc rpc, string reason)
        {
            if (connections.TryGetValue(rpc, out var connection) && !connection.Rejected)
                Refuse(connection, reason);
        }

        /// <summary>
        /// On a client, the refusal is only recorded locally. On the server, the steps are: log
        /// with a random marker, send the coded frame, mark rejected, disconnect the session, send
        /// the native Error, then schedule a disconnect.
        /// </summary>
        private void Refuse(Connection connection, string reason)
        {
            var world = net;
            var peer = connection.Peer;
            reason = ModuleSetRules.BoundReason(reason);
            if (peer.RemoteIsServer)
            {
                connection.Rejected = true;
                ModuleSetParity.Fail(reason);
                return;
            }
            var status = ModuleSetParity.RefusalStatus(reason);
            // Four random bytes form a marker; the client appends it to its failure text, so both
            // sides' messages can be matched.
            var marker = RefusalMarkRules.FromBytes(Guid.NewGuid().ToByteArray().Take(4).ToArray());
            MwLog.Warn(RefusalMarkRules.Log(reason, marker));
            // Skipped until the client's nonce is known from its Hello, since the frame is bound
            // to that nonce.
            if (peer.RemoteNonce != 0L)
            {
                var payload = SuiteWire.Refusal(ModuleSetRules.RefusalCode(reason), marker);
                // Must run before Rejected is set, because Send goes through NativePeer, which
                // hides rejected connections.
                Send(peer, SuiteSession.Message.Refusal, SuiteWire.Message(peer.RemoteNonce, "join", payload));
            }
            connection.Rejected = true;
            Session.Disconnect(peer);
            connection.Native.m_rpc.Invoke("Error", (int)status);
            world.StartCoroutine(FinishRefusal(world, connection));
        }

        /// <summary>
        /// Waits one real-time second after the Error RPC, then disconnects only if the same world
        /// and the same Connection object are still registered.
        /// </summary>
        IEnumerator FinishRefusal(ZNet world, Connection connection)
        {
            yield return new WaitForSecondsRealtime(1.0f);
            if (!ReferenceEquals(net, world) || !connections.TryGetValue(connection.Native.m_rpc, out var current))
                yield break;
            if (ReferenceEquals(current, connection))
                world.Disconnect(connection.Native);
        }

        /// <summary>
        /// Does nothing when no non-rejected native peer owns this SuitePeer.
        /// </summary>
        private void Send(SuitePeer peer, SuiteSession.Message message, byte[] frame)
        {
            NativePeer(peer)?.m_rpc.Invoke(Messages[(int)message], new ZPackage(frame));
        }

        private static Dictionary<int, SuiteSession.Message> MessageHashes()
        {
            var ids = new Dictionary<int, SuiteSession.Message>();
            for (int i = 0; i < Messages.Length; i++) ids.Add(Messages[i].GetStableHashCode(), (SuiteSession.Message)i);
            return ids;
        }

        /// <summary>
        /// Zero is excluded because it means "no nonce": SuitePeer rejects it and TryReadOffer
        /// treats it as no offer.
        /// </summary>
        private static long NewNonce()
        {
            long value;
            do { value = BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0); } while (value == 0L);
            return value;
        }
    }

    /// <summary>Pure transport limits for the CyriBex Core suite packet.</summary>
    public static class SuitePackageRules
    {
        public const int SettingsAllowance = 1024 * 1024;
        public const int MaxPackageBytes = 4 * 1024 * 1024;
        public const int ChannelOverhead = 512;
        public const int SliceBytes = 192 * 1024;
        public const int MaxFragments = 22;
        public const long MaxCachedBytes = 8L * 1024L * 1024L;
        public const long MaxSenderBytes = 4L * 1024L * 1024L;
        public const int MaxSenderAssemblies = 4;
        public const int MaxNameBytes = 1024;

        /// <summary>
        /// Widened to long, so adding the overhead cannot overflow int.
        /// </summary>
        public static long ChannelCost(int maxBytes) => maxBytes + (long)ChannelOverhead;

        /// <summary>Copies values filtered by a partner addon, treating a faulted filter as a veto.</summary>
        public static List<T> Outgoing<T>(IEnumerable<T> values, Func<T, Func<bool>> withheld)
        {
            var kept = new List<T>();
            foreach (var value in values)
            {
                var filter = withheld(value);
                bool veto;
                try { veto = filter != null && filter(); }
                catch (Exception) { veto = true; }
                if (!veto) kept.Add(value);
            }
            return kept;
        }

        /// <summary>
        /// Registered bytes plus this channel's cost must stay within 3 MiB. Example: 2 MiB
        /// registered and 512 KiB max gives 2,621,952 bytes, which fits under 3,145,728.
        /// </summary>
        public static bool FitsChannel(long registeredBytes, int maxBytes)
        {
            return maxBytes > 0 && registeredBytes >= 0L && registeredBytes + ChannelCost(maxBytes) <= 3L * 1024L * 1024L;
        }

        /// <summary>
        /// Counts the assembled bytes as the sender's bytes and assumes a single active assembly.
        /// </summary>
        public static bool AcceptFragment(int index, int count, int knownCount, bool duplicate,
            long assembledBytes, long cachedBytes, int length)
        {
            return AcceptFragment(index, count, knownCount, duplicate, assembledBytes, cachedBytes,
                assembledBytes, 1, length);
        }

        /// <summary>
        /// Checks the index range, a count consistent with earlier fragments, no duplicate, and
        /// byte caps per sender, for the cache and for the sender's total, plus a bound on
        /// concurrent assemblies.
        /// </summary>
        public static bool AcceptFragment(int index, int count, int knownCount, bool duplicate,
            long assembledBytes, long cachedBytes, long senderBytes, int senderAssemblies, int length)
        {
            return count >= 1 && count <= MaxFragments && index >= 0 && index < count
                && (knownCount == 0 || knownCount == count)
                && !duplicate && length >= 0
                && assembledBytes + length <= MaxSenderBytes && cachedBytes + length <= MaxCachedBytes
                && senderBytes + length <= MaxSenderBytes
                && senderAssemblies >= 1 && senderAssemblies <= MaxSenderAssemblies;
        }

        public static bool Fits(int length, long remaining, int max)
        {
            return length >= 0 && length <= max && length <= remaining;
        }

        /// <summary>
        /// Reads little-endian 7-bit groups of at most five bytes. Example: 0xAC 0x02 gives 44 +
        /// 256 = 300. A fifth byte with bits above the low three, a set sign bit, or a sixth
        /// continuation returns -1.
        /// </summary>
        public static int DecodeLength(Func<byte> next)
        {
            int value = 0;
            for (int shift = 0; shift <= 28; shift += 7)
            {
                byte octet = next();
                value |= (octet & 0x7F) << shift;
                if ((octet & 0x80) == 0)
                    return shift == 28 && (octet & 0x70) != 0 ? -1 : value >= 0 ? value : -1;
            }
            return -1;
        }

        /// <summary>
        /// Inflates raw deflate data in 16 KiB chunks and checks each chunk before writing, so
        /// output never exceeds max. Corrupt data returns false.
        /// </summary>
        public static bool TryInflate(byte[] data, int max, out byte[] result)
        {
            result = null;
            if (data == null || max < 0) return false;
            try
            {
                using (var input = new MemoryStream(data, false))
                using (var inflater = new System.IO.Compression.DeflateStream(input,
                    System.IO.Compression.CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    var buffer = new byte[16 * 1024];
                    int count;
                    while ((count = inflater.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (output.Length + count > max) return false;
                        output.Write(buffer, 0, count);
                    }
                    result = output.ToArray();
                    return true;
                }
            }
            catch (InvalidDataException) { return false; }
            catch (IOException) { return false; }
        }
    }

    /// <summary>Validated CyriBex state for one directional ZRPC connection.</summary>
    public sealed class SuitePeer
    {
        public enum FrameResult { Dropped, Pending, Applied }
        /// <summary>
        /// Reassembly state for one key. Slot names its fragments in the book, and Closed marks a
        /// sequence finished or abandoned.
        /// </summary>
        sealed class Sequence
        {
            internal long Slot;
            internal long Number;
            internal long Expires;
            internal int Total;
            internal bool Closed;
        }

        /// <summary>
        /// Only the first greeting on a peer is applied.
        /// </summary>
        bool sawGreeting;
        readonly VersionClaims<SuitePeer> claims = new VersionClaims<SuitePeer>();
        readonly SuiteFragmentBook fragments = new SuiteFragmentBook();
        readonly Dictionary<string, Sequence> sequences = new Dictionary<string, Sequence>(StringComparer.Ordinal);
        /// <summary>
        /// Timestamps of recent requests per name, used as sliding-window buckets by TakeRequest.
        /// </summary>
        readonly Dictionary<string, Queue<long>> requests = new Dictionary<string, Queue<long>>();

        public SuitePeer(bool remoteIsServer, long nonce)
        {
            if (nonce == 0L) throw new ArgumentOutOfRangeException("nonce");
            RemoteIsServer = remoteIsServer;
            Nonce = nonce;
            claims.Issue(this, nonce);
        }

        public bool RemoteIsServer { get; }
        public long Nonce { get; }
        public long RemoteNonce { get; private set; }
        public ServerPresence Presence { get; private set; }
        public string RemoteVersion { get; private set; }
        public string RemoteModules { get; private set; }
        public bool VersionAccepted { get; private set; }
        public bool Joined { get; private set; }
        public bool DeliveryEnabled { get; private set; }
        public bool LocalAdmin { get; private set; }
        public bool Closed { get; private set; }

        /// <summary>Identifies the server as a host we wait for, before any version claim is read.</summary>
        public bool Advertised(long nonce)
        {
            if (Closed || !RemoteIsServer || nonce == 0L || Presence != ServerPresence.Unknown)
                return false;
            Presence = ServerPresence.CyriBex;
            RemoteNonce = nonce;
            return true;
        }

        /// <summary>Applies a greeting that names this peer and carries its live server nonce.</summary>
        public bool ReadGreeting(byte[] frame, string current, string minimum)
        {
            if (Closed || sawGreeting || Presence == ServerPresence.Plain
                || !SuiteWire.TryReadGreeting(frame, out long local, out long remote,
                    out string claim, out string soft, out string modules)
                || local != Nonce || (RemoteIsServer && RemoteNonce != remote)) return false;
            sawGreeting = true;
            Presence = ServerPresence.CyriBex;
            RemoteNonce = remote;
            RemoteVersion = claim;
            // An empty module list is stored as null, which later disables the module comparison.
            RemoteModules = modules.Length == 0 ? null : modules;
            VersionAccepted = claims.Signal(this, local, current, minimum, claim, soft)
                == VersionClaims<SuitePeer>.Verdict.Validated;
            return true;
        }

        /// <summary>Returns the already localized refusal owned by the suite.</summary>
        public string Refusal(string current, string localModules,
            Func<string, bool> deferred = null)
        {
            if (RemoteIsServer && Presence != ServerPresence.CyriBex) return null;
            if (RemoteIsServer && RemoteVersion == null)
                return "CyriBex version mismatch: the server did not complete the suite handshake.";
            string sender = RemoteIsServer ? RemoteVersion : current;
            string recipient = RemoteIsServer ? current : RemoteVersion;
            var reason = VersionAccepted && localModules != null && RemoteModules != null
                ? ModuleSetRules.Mismatch(RemoteIsServer
                    ? RemoteModules : localModules,
                    RemoteIsServer ? localModules : RemoteModules, deferred) : null;
            var outcome = JoinRules.Join(sender, recipient, reason == null,
                false, false);
            if (outcome == JoinRules.Verdict.Allowed)
                return VersionAccepted ? null : "CyriBex version mismatch: the peer declared an incompatible minimum suite version.";
            if (outcome == JoinRules.Verdict.Missing)
                return "CyriBex is not installed on this client. Install the same suite package as the server.";
            if (reason != null) return reason;
            return RemoteIsServer
                ? VersionRules.ClientError("CyriBex", current, RemoteVersion, RemoteVersion)
                : VersionRules.HeldFailure("CyriBex", current, current);
        }

        /// <summary>
        /// Runs once per peer. Turning Unknown into Plain means a later offer or greeting from that
        /// server is refused.
        /// </summary>
        public bool CompleteJoin()
        {
            // A join is allowed when the version was accepted, or when the remote is a server that
            // is not a CyriBex server. In that case an Unknown presence becomes Plain.
            if (Closed || Joined || !(VersionAccepted || RemoteIsServer && Presence != ServerPresence.CyriBex))
                return false;
            if (Presence == ServerPresence.Unknown) Presence = ServerPresence.Plain;
            Joined = true;
            return true;
        }

        /// <summary>
        /// Server side only, for clients whose version was accepted; returns true only on the first
        /// call.
        /// </summary>
        public bool EnableDelivery()
        {
            if (Closed || RemoteIsServer || !VersionAccepted || DeliveryEnabled) return false;
            DeliveryEnabled = true;
            return true;
        }

        /// <summary>Matches only the local current-session identifier against the host's native list.</summary>
        public bool ReadAdminList(bool nativeAdmin, IEnumerable<string> list, string localId)
        {
            if (Closed || !RemoteIsServer || !Joined || !VersionAccepted) return false;
            bool active = nativeAdmin || SuiteSession.MatchesAdmin(list, localId);
            if (LocalAdmin == active) return false;
            LocalAdmin = active;
            return true;
        }

        /// <summary>
        /// Sliding window. Example: limit 3, window 10, entries at 0, 2 and 4. At now 9 the request
        /// is refused; at now 10 the entry at 0 expires and the request is taken.
        /// </summary>
        internal bool TakeRequest(string name, long now, bool beforeJoin, int limit, long window)
        {
            if (Closed || RemoteIsServer || (!Joined && !beforeJoin) || !VersionAccepted) return false;
            if (!requests.TryGetValue(name, out var bucket)) requests.Add(name, bucket = new Queue<long>());
            while (bucket.Count > 0 && now - bucket.Peek() >= window) bucket.Dequeue();
            if (bucket.Count >= limit) return false;
            bucket.Enqueue(now);
            return true;
        }

        /// <summary>
        /// Frame layout: nonce, key, total, then one fragment with sequence, index, count and part,
        /// with no trailing bytes. Each part is a full slice except the last. Example: total
        /// 500,000 and index 2 need 500,000 − 393,216 = 106,784 bytes.
        /// </summary>
        public FrameResult ReadValue(byte[] frame, Func<string, int> bound, long now, out string key, out string value)
        {
            key = null; value = null;
            if (Closed || !RemoteIsServer || !VersionAccepted
                || frame == null || frame.Length > SuiteWire.MaxFrameBytes)
                return FrameResult.Dropped;
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(frame, false)))
                {
                    if (reader.ReadInt64() != Nonce) return FrameResult.Dropped;
                    key = SuiteWire.ReadText(reader, SuiteWire.MaxKeyBytes);
                    if (!SuiteWire.ValidKey(key)) return FrameResult.Dropped;
                    int limit = bound(key);
                    int total = reader.ReadInt32();
                    long sequence;
                    int index, count;
                    byte[] part;
                    if (limit <= 0 || total < 0 || total > limit
                        || total > SuitePackageRules.MaxPackageBytes
                        || !SuiteFragmentBook.TryReadFragment(reader, SuitePackageRules.SliceBytes,
                            out sequence, out index, out count, out part)
                        || sequence <= 0L || count != SuiteWire.SliceCount(total)
                        || index < 0 || index >= count || part == null
                        || part.Length != Math.Min(SuitePackageRules.SliceBytes, total - index * SuitePackageRules.SliceBytes)
                        || SuiteWire.Remaining(reader) != 0L)
                        return FrameResult.Dropped;
                    return Assemble(key, sequence, total, index, count, part, now, out value);
                }
            }
            catch (Exception failure) when (SuiteWire.BadPacket(failure))
            {
                return FrameResult.Dropped;
            }
        }

        /// <summary>
        /// Closes expired sequences first. A lower sequence, or a replay of a closed one, is
        /// dropped; a higher one resets the state. Any result other than Pending closes the
        /// sequence, so a completed value cannot be applied twice.
        /// </summary>
        private FrameResult Assemble(string key, long sequence, int total, int index, int count, byte[] part, long now, out string value)
        {
            value = null;
            foreach (var old in sequences.Values)
                if (!old.Closed && now >= old.Expires)
                {
                    fragments.Forget(old.Slot);
                    old.Closed = true;
                }
            if (!sequences.TryGetValue(key, out var state))
            {
                if (sequences.Count >= 64) return FrameResult.Dropped;
                // Keys are never removed before Close, so count + 1 gives every key a distinct
                // slot, and at most 64 keys are tracked.
                sequences.Add(key, state = new Sequence { Slot = sequences.Count + 1L });
            }
            if (sequence < state.Number || sequence == state.Number && state.Closed)
                return FrameResult.Dropped;
            if (sequence > state.Number)
            {
                fragments.Forget(state.Slot);
                state.Number = sequence;
                state.Total = total;
                state.Expires = now + SuiteFragmentBook.ExpiryTicks;
                state.Closed = false;
            }
            // Abandons the sequence on a changed total, when tracked bytes would exceed the
            // package cap, or when starting another multi-fragment assembly would pass
            // MaxSenderAssemblies.
            if (total != state.Total
                || fragments.TrackedBytes + part.Length > SuitePackageRules.MaxPackageBytes
                || (count > 1 && fragments.ActiveFor(state.Slot) == 0
                    && fragments.ActiveCount >= SuitePackageRules.MaxSenderAssemblies))
            {
                fragments.Forget(state.Slot);
                state.Closed = true;
                return FrameResult.Dropped;
            }
            var outcome = fragments.Add(state.Slot, sequence, index, count, part, now, out var joined);
            if (outcome == SuiteFragmentBook.Outcome.Pending) return FrameResult.Pending;
            state.Closed = true;
            if (outcome != SuiteFragmentBook.Outcome.Complete) return FrameResult.Dropped;
            value = SuiteWire.Text.GetString(joined);
            return FrameResult.Applied;
        }

        /// <summary>
        /// Clears all state but leaves Closed set, so every later call on this peer is refused.
        /// </summary>
        public void Close()
        {
            Closed = true;
            Presence = ServerPresence.Unknown;
            VersionAccepted = Joined = DeliveryEnabled = LocalAdmin = false;
            RemoteVersion = RemoteModules = null;
            RemoteNonce = 0L;
            requests.Clear();
            claims.Clear();
            sequences.Clear();
            fragments.Clear();
        }
    }
}
