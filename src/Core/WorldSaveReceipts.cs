using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    /// <summary>
    /// Where receipts carried on world objects are read back. Each reader owns the receipts whose
    /// source starts with its prefix.
    /// </summary>
    public static class WorldSaveReceipts
    {
        /// <summary>
        /// A mod that carries receipts on objects it owns, and the way to read those receipts out of
        /// a world's object data again. A registered reader is removed when the ledger unwinds.
        /// </summary>
        public sealed class Reader
        {
            public string Prefix;

            /// <summary>Whether this object is one of theirs to read.</summary>
            public Func<ZDO, bool> Eligible;

            /// <summary>Read back each receipt from the object's saved values.</summary>
            public Func<IReadOnlyList<KeyValuePair<int, int>>, IReadOnlyList<KeyValuePair<int, long>>, IReadOnlyList<KeyValuePair<int, byte[]>>, IEnumerable<GraveCommitRules.Delivery>> Saved;

            /// <summary>Read back each receipt the object carries, as loaded from the world.</summary>
            public Func<ZDO, IEnumerable<GraveCommitRules.Delivery>> Loaded;

            /// <summary>Confirm receipts for a source.</summary>
            public Action<long, long, string, string[]> Confirm;

            public Action BeginLoaded, EndLoaded;
            public Action<IEnumerable<GraveCommitRules.Delivery>> Committed;
            public Func<uint, IEnumerable<GraveCommitRules.Delivery>> Preparing;
            public Func<long, string, string[], long[], ReceiptState[]> Reconcile;
            public Action<long, long, string, string[], ReceiptState[]> Reconciled;
        }

        private static readonly List<Reader> Readers = new List<Reader>();

        public static void Register(Reader reader)
        {
            // The six callbacks checked here are required; the rest are null-checked at each use.
            // Only exact duplicate prefixes are rejected, so "a" and "ab" can both be registered
            // and both own sources starting "ab".
            if (reader == null || string.IsNullOrEmpty(reader.Prefix) || reader.Eligible == null ||
                reader.Saved == null || reader.Loaded == null || reader.Confirm == null ||
                Readers.Any(r => r.Prefix == reader.Prefix))
                throw new ArgumentException("world receipt reader");
            Readers.Add(reader);
            // The reader stays registered until the ledger unwinds.
            Ledger.Add("world receipt reader", () => Readers.Remove(reader));
        }

        /// <summary>
        /// Throws if an Eligible callback throws; every reader is asked until one says yes.
        /// </summary>
        internal static bool Interested(ZDO zdo) => Readers.Any(r => r.Eligible(zdo));

        /// <summary>
        /// Evaluated lazily, so reader callbacks run only when the caller enumerates, and again on
        /// each enumeration.
        /// </summary>
        internal static IEnumerable<GraveCommitRules.Delivery> Saved(ZDO zdo,
            IReadOnlyList<KeyValuePair<int, int>> ints,
            IReadOnlyList<KeyValuePair<int, long>> longs,
            IReadOnlyList<KeyValuePair<int, byte[]>> bytes) =>
            Readers.Where(r => r.Eligible(zdo)).SelectMany(r => r.Saved(ints, longs, bytes));

        internal static IEnumerable<GraveCommitRules.Delivery> Loaded(ZDO zdo) =>
            Readers.Where(r => r.Eligible(zdo)).SelectMany(r => r.Loaded(zdo));

        internal static IEnumerable<GraveCommitRules.Delivery> Preparing(uint saveNumber) =>
            Readers.Where(r => r.Preparing != null).SelectMany(r => r.Preparing(saveNumber) ?? Enumerable.Empty<GraveCommitRules.Delivery>()).ToArray();

        /// <summary>
        /// A null source throws.
        /// </summary>
        internal static bool Handles(string source) => Readers.Any(r => source.StartsWith(r.Prefix, StringComparison.Ordinal));
        internal static void BeginLoaded() { foreach (Reader reader in Readers) reader.BeginLoaded?.Invoke(); }
        internal static void EndLoaded() { foreach (Reader reader in Readers) reader.EndLoaded?.Invoke(); }
        internal static void Committed(IEnumerable<GraveCommitRules.Delivery> deliveries)
        {
            foreach (Reader reader in Readers)
                reader.Committed?.Invoke(deliveries.Where(d => d.Source.StartsWith(reader.Prefix, StringComparison.Ordinal)));
        }

        /// <summary>
        /// The states the first reader owning the source reports for each token, or null when no
        /// reader answers.
        /// </summary>
        internal static ReceiptState[] Reconcile(long owner, string source, string[] tokens, long[] epochs) =>
            Readers.FirstOrDefault(r => source.StartsWith(r.Prefix, StringComparison.Ordinal))?.Reconcile?.Invoke(owner, source, tokens, epochs);

        internal static void Reconciled(long world, long owner, string source, string[] tokens, ReceiptState[] states)
        {
            // With overlapping prefixes every owning reader is told, unlike Reconcile.
            foreach (Reader reader in Readers.Where(r => source.StartsWith(r.Prefix, StringComparison.Ordinal)))
                reader.Reconciled?.Invoke(world, owner, source, tokens, states);
        }

        internal static void Confirm(long world, long owner, string source, string[] tokens)
        {
            foreach (Reader reader in Readers.Where(r => source.StartsWith(r.Prefix, StringComparison.Ordinal)))
                reader.Confirm(world, owner, source, tokens);
        }

        /// <summary>
        /// Ask for the state of every token an object carries.
        /// </summary>
        public static void Query(long owner, string source, string[] tokens) =>
            GraveWorldCommit.Query(owner, source, tokens, false, null);

        /// <summary>Ask about a whole world's tokens at once, carrying the epoch each was minted at.</summary>
        public static void ReconcileLoaded(long owner, string source, string[] tokens, long[] epochs = null) =>
            GraveWorldCommit.Query(owner, source, tokens, true, epochs);
    }
}
