/*
 * Confirms grave deliveries over the network through one prepared snapshot, token batching, a
 * binary question format with a validating decoder, and checks on where an answer came from.
 * Prepare and Complete are paired: only the most recent snapshot can complete, and completing
 * clears it. Deliveries, token arrays included, are copied on the way into and out of a snapshot.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace CyriBex.Core
{
    public sealed class GraveCommitRules
    {
        GraveCommitRules.Snapshot _prepared;
        public const int MostBatches = 8;
        public GraveCommitRules.Snapshot Prepare(long world, IEnumerable<GraveCommitRules.Delivery> deliveries) { return _prepared = new GraveCommitRules.Snapshot(world, deliveries); }
        public bool Complete(GraveCommitRules.Snapshot snapshot, bool endedSuccessfully, bool markerClosed, bool failed)
        {
            // A stale snapshot, or a second Complete of the same one, returns false. Reference
            // identity is checked, not content.
            if (snapshot == null || !ReferenceEquals(snapshot, _prepared)) return false;
            _prepared = null; return endedSuccessfully && markerClosed && !failed;
        }
        public void Clear() { _prepared = null; }
        /// <summary>
        /// Only the first 64 requested tokens are considered. Intersect keeps their order and drops
        /// duplicates.
        /// </summary>
        public static string[] Confirmed(IEnumerable<string> durable, IEnumerable<string> requested) { return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Intersect(System.Linq.Enumerable.Take(requested, 64), durable, StringComparer.Ordinal)); }
        /// <summary>
        /// While a reconcile goes unanswered, asked 1, 2, 3 and 4 wait 1, 2, 4 and 8 seconds. Asked
        /// 5 or more gives 16, capped to 10. Every other case waits 10.
        /// </summary>
        public static float QueryWait(bool reconcile, bool answered, int asked) { return reconcile && !answered && asked >= 1 ? Math.Min(10f, 1 << Math.Min(asked - 1, 4)) : 10f; }
        public static IEnumerable<string[]> Batches(string[] tokens, int size, bool all)
        {
            // With 20 tokens and size 8, all=false yields only the first 8, while all=true yields
            // 8, 8 and 4, up to MostBatches batches.
            for (int start = 0; start < tokens.Length && start < size * (all ? MostBatches : 1); start += size) yield return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(tokens, start), size));
        }
        public sealed class Delivery { public long Owner; public string Source; public string[] Tokens; }
        public sealed class Snapshot
        {
            public readonly long World;
            readonly Delivery[] _deliveries;
            public IEnumerable<Delivery> Deliveries { get { return Copy(_deliveries); } }
            public readonly Guid Identity = Guid.NewGuid();
            internal Snapshot(long world, IEnumerable<Delivery> deliveries) { World = world; _deliveries = Copy(deliveries); }
        }
        public sealed class Question
        {
            public bool Reconcile;
            public long World, Owner;
            public string Source;
            public string[] Tokens;
            public long[] Epochs;
        }
        public static byte[] EncodeQuestion(bool reconcile, long world, long owner, string source, string[] tokens, long[] epochs)
        {
            using (var stream = new MemoryStream()) using (var writer = new BinaryWriter(stream)) {
                // The layout is the version (3 for reconcile, else 0), world, owner, the
                // length-prefixed source, the token count, then each token.
                writer.Write(reconcile ? 3 : 0); writer.Write(world); writer.Write(owner); writer.Write(source); writer.Write(tokens.Length);
                foreach (var token in tokens) writer.Write(token);
                // Epochs are appended only for a reconcile with some non-zero epoch, so all-zero
                // epochs encode the same as none.
                if (reconcile && epochs != null && System.Linq.Enumerable.Any(epochs, e => e != 0)) { writer.Write(epochs.Length); foreach (long epoch in epochs) writer.Write(epoch); }
                writer.Flush(); return stream.ToArray();
            }
        }
        public static bool TryDecodeQuestion(byte[] bytes, int most, out Question question)
        {
            question = null; if (bytes == null) return false;
            try {
                using (var reader = new BinaryReader(new MemoryStream(bytes))) {
                    int version = reader.ReadInt32();
                    if (version != 0 && version != 3) return false;
                    var result = new Question { Reconcile = version == 3, World = reader.ReadInt64(), Owner = reader.ReadInt64(), Source = reader.ReadString() };
                    int n = reader.ReadInt32();
                    // A source over 128 characters, or a token count outside 1 to most, is
                    // rejected before the arrays are allocated.
                    if (result.Source.Length > 128 || n < 1 || n > most) return false;
                    result.Tokens = new string[n]; result.Epochs = new long[n];
                    for (int i = 0; i < n; i++) { result.Tokens[i] = reader.ReadString(); if (result.Tokens[i].Length < 1 || result.Tokens[i].Length > 128) return false; }
                    // Epochs are optional trailing data and stay zero when absent. When present,
                    // their count must equal the token count.
                    if (result.Reconcile && reader.BaseStream.Position < reader.BaseStream.Length) {
                        if (reader.ReadInt32() != n) return false;
                        for (int i = 0; i < n; i++) { result.Epochs[i] = reader.ReadInt64(); if (result.Epochs[i] < 0) return false; }
                    }
                    // Trailing bytes make the message invalid. A truncated message throws an
                    // end-of-stream IOException, which returns false.
                    if (reader.BaseStream.Position != reader.BaseStream.Length) return false; question = result; return true;
                }
            } catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is FormatException) { return false; }
        }
        private static Delivery[] Copy(IEnumerable<Delivery> deliveries) { return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(deliveries, d => new Delivery { Owner = d.Owner, Source = d.Source, Tokens = d.Tokens == null ? null : System.Linq.Enumerable.ToArray(d.Tokens) })); }
        public static IEnumerable<byte[]> Questions(bool reconcile, long world, long owner, string source, string[] tokens, long[] epochs, int size)
        {
            // Batches is called with reconcile as its all flag, so a plain question carries only
            // the first batch of tokens.
            int start = 0;
            // offset is the batch's offset into tokens, which keeps each epoch slice aligned with
            // its tokens.
            foreach (var batch in Batches(tokens, size, reconcile)) { int offset = start; start += batch.Length; yield return EncodeQuestion(reconcile, world, owner, source, batch, epochs == null ? null : System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(epochs, offset), batch.Length))); }
        }
        public static bool Eligible(int prefab, int gravePrefab) { return prefab == gravePrefab; }
        /// <summary>
        /// References are compared with object ==, and a null server never matches.
        /// </summary>
        public static bool TrustedConnection(object incoming, object server) { return server != null && incoming == server; }
        public static bool PeerSweepDue(double now, double next) { return now >= next; }
        /// <summary>
        /// An answer counts only from the server, for the current world, and for a non-zero owner
        /// equal to the confirmed one.
        /// </summary>
        public static bool Accept(long currentWorld, long confirmedWorld, long owner, long confirmedOwner, bool fromServer) { return fromServer && currentWorld == confirmedWorld && owner != 0 && owner == confirmedOwner; }
    }
}
