using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CyriBex.Core
{
    // SuitePackageRules is built from SuiteLink.cs: its AcceptFragment is the one
    // SuiteFragmentBook.Add calls, and it holds what the other callers use.
#if false
    public static class SuitePackageRules
    {
        /// <summary>
        /// The length must be non-negative, within the maximum, and actually present in the
        /// remaining stream.
        /// </summary>
        public static bool Fits(int length, long available, int maximum) => length >= 0 && length <= maximum && available >= length;

        /// <summary>
        /// A length of -1 (data not read) always fails. A new part must be non-empty, lie inside
        /// count, and keep assembly, global and per-sender bytes within their limits. While an
        /// assembly holds no bytes, the sender's assembly count must stay under the limit.
        /// </summary>
        public static bool AcceptFragment(int index, int count, int existing, bool duplicate, long bytes,
            long total, long sender, int senders, int length, long sliceLimit = SuitePackageBuilder.SliceLimit,
            long totalLimit = SuitePackageBuilder.SenderLimit, long globalLimit = SuitePackageBuilder.PackageLimit,
            int assemblyLimit = SuitePackageBuilder.AssemblyLimit)
            => length >= 0 && length <= sliceLimit && duplicate == (length == 0) && index >= 0 && index < count &&
               (duplicate || existing < count && existing < assemblyLimit && bytes + length <= totalLimit &&
                total + length <= globalLimit && sender + length <= totalLimit && (bytes > 0 || senders < assemblyLimit));
    }
#endif

    /// <summary>Reassembles suite fragments per sender and id, bounded and expiring.</summary>
    /// <remarks>
    /// Every (sender, id) pair assembles independently, assemblies expire a minute after
    /// they start, retained memory is capped globally and per sender, and a dropped
    /// assembly cannot be re-created by its remaining fragments.
    /// </remarks>
    public sealed class SuiteFragmentBook
    {
        public const int MaxAssemblies = 16;
        public static readonly long ExpiryTicks = TimeSpan.FromSeconds(60).Ticks;
        public const int MaxRejected = 64;
        public const int MaxSenderRejected = 8;

        sealed class Assembly
        {
            public int Count;
            public long Bytes;
            public long Expires;
            public readonly SortedDictionary<int, byte[]> Parts = new SortedDictionary<int, byte[]>();
        }

        readonly Dictionary<(long Sender, long Id), Assembly> active = new Dictionary<(long Sender, long Id), Assembly>();
        readonly List<((long Sender, long Id) Key, long Expires)> rejected = new List<((long Sender, long Id) Key, long Expires)>();
        long trackedBytes;
        // Sender 0 is a real sender: Steam user 0 is legal, and the local host has no id on a dedicated server.
        public const long UnknownSender = long.MinValue;

        /// <summary>
        /// The sender key an inbound fragment is tracked under: a client keeps the claimed id,
        /// a server uses its own id for local delivery and the arrived id over a connection,
        /// and UnknownSender when that arrived id is missing.
        /// </summary>
        public static long RoutedKey(bool isServer, long claimed, long localId, bool overConnection, long arrival)
        {
            if (!isServer)
                return claimed;
            if (!overConnection)
                return localId;
            // A missing arrival id over a connection is tracked under UnknownSender, never under
            // 0.
            return arrival == 0 ? UnknownSender : arrival;
        }

        public int ActiveCount => active.Count;
        public int RejectedCount => rejected.Count;
        public long TrackedBytes => trackedBytes;
        public int ActiveFor(long sender) => active.Keys.Count(k => k.Sender == sender);
        public int RejectedFor(long sender) => rejected.Count(r => r.Key.Sender == sender);

        public enum Outcome { Pending, Complete, Dropped, Ignored }

        /// <summary>Reads the core fragment prefix (id, index, count, bounded part length, and part) while leaving the RPC codec at its reusable allocation bound.</summary>
        public static bool TryReadFragment(BinaryReader reader, int maxSlice,
            out long id, out int index, out int count, out byte[] data)
        {
            id = 0; index = 0; count = 0; data = null;
            var stream = reader.BaseStream;
            // 20 header bytes: 8 for the id plus three 4-byte ints. A length that does not fit
            // still returns true with data null, which Add refuses as length -1.
            if (stream.Length - stream.Position < 20)
                return false;
            id = reader.ReadInt64();
            index = reader.ReadInt32();
            count = reader.ReadInt32();
            var length = reader.ReadInt32();
            if (SuitePackageRules.Fits(length, stream.Length - stream.Position, maxSlice))
                data = reader.ReadBytes(length);
            return true;
        }

        /// <summary>
        /// Stores one fragment. Returns <see cref="Outcome.Complete"/> with the reassembled
        /// image exactly once per whole, and marks dropped assemblies rejected so their late
        /// fragments cannot rebuild them.
        /// </summary>
        public Outcome Add(long sender, long id, int index, int count, byte[] data, long now, out byte[] whole)
        {
            whole = null;
            // Expired assemblies and rejections are cleared first, so they neither block keys nor
            // count against limits.
            Expire(now);
            (long Sender, long Id) key = (sender, id);
            foreach (var blocked in rejected)
                if (blocked.Key.Sender == key.Sender && blocked.Key.Id == key.Id)
                    return Outcome.Ignored;
            active.TryGetValue(key, out var set);
            // For a new assembly the count starts at 1 to include the one being opened: a sender
            // with 2 active assemblies opening a third passes 3.
            long senderBytes = 0; int senders = set == null ? 1 : 0;
            foreach (var other in active)
                if (other.Key.Sender == sender)
                {
                    senderBytes += other.Value.Bytes; senders++;
                }
            // A refused fragment for an open assembly drops it and blocks its key until expiry.
            // One with no assembly leaves nothing behind.
            if (set == null && active.Count >= MaxAssemblies ||
                !SuitePackageRules.AcceptFragment(index, count, set == null ? 0 : set.Count,
                set != null && set.Parts.ContainsKey(index), set == null ? 0 : set.Bytes,
                trackedBytes, senderBytes, senders, data == null ? -1 : data.Length))
            {
                if (set != null)
                {
                    Remove(key, set);
                    Reject(key, now);
                }
                return Outcome.Dropped;
            }
            if (set == null)
            {
                // A single-part package completes at once without being stored or counted.
                if (count == 1)
                {
                    whole = data;
                    return Outcome.Complete;
                }
                // Expiry is fixed by the first fragment; later fragments do not extend it.
                set = new Assembly { Count = count, Expires = now + ExpiryTicks };
                active[key] = set;
            }
            set.Parts.Add(index, data);
            set.Bytes += data.Length;
            trackedBytes += data.Length;
            // Indices are distinct and below count, so count parts means every index is present.
            if (set.Parts.Count < count)
                return Outcome.Pending;
            // Removed before copying and not rejected, so the same id may assemble again.
            Remove(key, set);
            var image = new byte[set.Bytes];
            int position = 0;
            foreach (var part in set.Parts.Values)
            {
                Buffer.BlockCopy(part, 0, image, position, part.Length);
                position += part.Length;
            }
            whole = image;
            return Outcome.Complete;
        }

        /// <summary>Drops everything a departing sender left behind.</summary>
        public void Forget(long sender)
        {
            var release = new List<(long Sender, long Id)>();
            foreach (var key in active.Keys)
                if (key.Sender == sender) release.Add(key);
            foreach (var key in release) Remove(key, active[key]);
            // Rejections are dropped too, so a returning sender starts unblocked.
            rejected.RemoveAll(r => r.Key.Sender == sender);
        }

        public void Clear()
        {
            active.Clear();
            rejected.Clear();
            trackedBytes = 0;
        }

        void Expire(long now)
        {
            List<(long Sender, long Id)> expired = null;
            foreach (var pair in active)
                if (pair.Value.Expires <= now)
                    (expired ?? (expired = new List<(long Sender, long Id)>())).Add(pair.Key);
            if (expired != null)
                foreach (var key in expired)
                    Remove(key, active[key]);
            rejected.RemoveAll(r => r.Expires <= now);
        }

        void Remove((long Sender, long Id) key, Assembly set)
        {
            active.Remove(key);
            trackedBytes -= set.Bytes;
        }

        void Reject((long Sender, long Id) key, long now)
        {
            // Rejections are appended in order, so the first match is the sender's oldest and
            // index 0 is the oldest overall. The caps are 8 per sender and 64 in all.
            if (RejectedFor(key.Sender) >= MaxSenderRejected)
                rejected.RemoveAt(rejected.FindIndex(r => r.Key.Sender == key.Sender));
            if (rejected.Count >= MaxRejected)
                rejected.RemoveAt(0);
            rejected.Add((key, now + ExpiryTicks));
        }
    }
}
