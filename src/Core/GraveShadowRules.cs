/*
 * Keeps a "shadow" ledger source for each grave, holding the ranges already delivered whose
 * receipts are not yet confirmed. Delivery, Retain and Split work on range-split records, so grave
 * and shadow rows can be matched by range identity. Retain moves receipted ranges into the shadow
 * source and leaves the rest in the grave. Confirm clears the shadows once their receipts are
 * committed, and Covered and ShouldRecover decide whether recovery is needed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public static class GraveShadowRules
    {
        public const string Prefix = "miteren.cyribex.overflow.shadow.v1:";

        public static string Source(string grave) { return Prefix + grave; }

        public static List<OverflowRules.Record> Delivery(OverflowLedgerRules ledger, long owner, string grave)
        {
            // Grave rows come before shadow rows, so when both hold the same range id, the grave's
            // row wins.
            return Split(ledger.Get(owner, grave).Concat(ledger.Get(owner, Source(grave))))
                .GroupBy(r => r.Id, StringComparer.Ordinal)
                .Select(g => g.First())
                .ToList();
        }

        public static IEnumerable<string> Graves(OverflowLedgerRules ledger, long owner)
        {
            // Gives the grave name for each shadow source of the owner, found by stripping the
            // prefix.
            return ledger.Sources(owner).Where(s => s.StartsWith(Prefix, StringComparison.Ordinal)).Select(s => s.Substring(Prefix.Length));
        }

        public static void Retain(OverflowLedgerRules ledger, long owner, string grave, IEnumerable<OverflowRules.Record> deliveredFrom, OverflowDeliveryRules.Plan plan)
        {
            var shadows = Split(ledger.Get(owner, Source(grave))).ToDictionary(r => r.Id, StringComparer.Ordinal);
            foreach (var row in Split(deliveredFrom)) {
                if (plan.Receipts.Contains(row.Id)) shadows[row.Id] = row;
            }
            ledger.Replace(owner, Source(grave), shadows.Values);
            // Ranges that are now shadowed are left out of the grave, so a delivered range is not
            // stored twice.
            ledger.Replace(owner, grave, plan.Retained.Where(r => !shadows.ContainsKey(OverflowRules.RangeIdentity(r.Origin ?? r.Id, r.Offset))));
        }

        public static void Confirm(OverflowLedgerRules ledger, long owner, string grave, IEnumerable<string> committed)
        {
            // A null token list clears every shadow for the grave. An empty list removes none.
            if (committed == null) { ledger.Replace(owner, Source(grave), Array.Empty<OverflowRules.Record>()); return; }
            var tokens = new HashSet<string>(committed, StringComparer.Ordinal);
            ledger.Replace(owner, Source(grave), ledger.Get(owner, Source(grave)).Where(r => !tokens.Contains(r.Id)));
        }

        public static bool ShouldRecover(bool hasPending, bool sourceExists, bool receiptsCoverShadows)
        {
            return hasPending || (sourceExists && !receiptsCoverShadows);
        }

        public static bool Covered(OverflowLedgerRules ledger, long owner, string grave, IEnumerable<string> receipts)
        {
            var tokens = new HashSet<string>(receipts, StringComparer.Ordinal);
            // Returns true when there are no shadows at all.
            return ledger.Tokens(owner, Source(grave)).All(tokens.Contains);
        }

        public static bool Changed(IEnumerable<OverflowRules.Record> before, IEnumerable<OverflowRules.Record> after,
            IEnumerable<string> receiptsBefore, IEnumerable<string> receiptsAfter)
        {
            // Receipts are compared as sets, while records are compared pairwise by position, so
            // the same records in a different order count as changed.
            if (!new HashSet<string>(receiptsBefore, StringComparer.Ordinal).SetEquals(receiptsAfter)) return true;
            var old = before.ToArray();
            var current = after.ToArray();
            return old.Length != current.Length
                || old.Where((r, i) => r.Id != current[i].Id || r.Count != current[i].Count ||
                    r.X != current[i].X || r.Y != current[i].Y || !r.Data.SequenceEqual(current[i].Data)).Any();
        }

        /// <summary>
        /// Splits records lazily into pieces no larger than the smaller of 65535 and the record's
        /// Maximum. Each piece gets a range identity, even when the record fits in a single piece.
        /// A record of 70000 with a Maximum of 100000 gives pieces at offsets 0 and 65535. The
        /// count limit is checked during enumeration, so it throws while the caller is iterating.
        /// </summary>
        internal static IEnumerable<OverflowRules.Record> Split(IEnumerable<OverflowRules.Record> records)
        {
            const int cap = 4096;
            int count = 0;
            foreach (var record in records) {
                int offset = 0;
                while (offset < record.Count) {
                    if (++count > cap) throw new InvalidOperationException("Shadow range limit exceeded");
                    var copy = record.Copy(Math.Min(record.Count - offset, Math.Min(65535, record.Maximum)));
                    copy.Origin = record.Origin ?? record.Id;
                    copy.Offset = checked(record.Offset + offset);
                    copy.Id = OverflowRules.RangeIdentity(copy.Origin, copy.Offset);
                    offset += copy.Count;
                    yield return copy;
                }
            }
        }
    }
}
