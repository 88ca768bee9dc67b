using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

namespace CyriBex.Core
{
    public static class OverflowDeliveryRules
    {
        public sealed class Plan
        {
            public List<OverflowRules.Record> Visible;
            public List<OverflowRules.Record> Retained;
            public HashSet<string> Receipts;
        }
        public static Plan Deliver(
            IEnumerable<OverflowRules.Record> visible,
            IEnumerable<OverflowRules.Record> pending,
            IEnumerable<string> receipts,
            int width, int height)
        {
            var nextVisible = visible.Select(r => r.Copy(r.Count)).ToList();
            var everyPending = pending.Select(r => r.Copy(r.Count)).ToList();
            OverflowRules.Project(nextVisible, width, height, null);
            OverflowRules.Project(everyPending, width, height, null);
            var plan = new Plan
            {
                Visible = nextVisible,
                Retained = new List<OverflowRules.Record>(),
                Receipts = new HashSet<string>(receipts, StringComparer.Ordinal)
            };
            // Receipts are deduplicated with ordinal comparison. Each must be 1 to 128 chars, with
            // at most 4096 in all.
            if (plan.Receipts.Any(s => string.IsNullOrEmpty(s) || s.Length > 128) ||
                plan.Receipts.Count > 4096)
                throw new InvalidOperationException(
                    "Invalid overflow receipts");
            // Cells as ordinals y*width+x; records off the grid occupy nothing. Example: with
            // width 8, (3,2) is 19.
            var occupied = new HashSet<int>(nextVisible
                .Where(r => r.X < width && r.Y < height)
                .Select(r => r.Y * width + r.X));
            int splits = 0;
            foreach (var record in everyPending)
            {
                // Example: Count 150000 with Maximum 65535 splits into 65535, 65535 and 18930.
                int capacity = Math.Min(
                    65535, record.Maximum);
                for (int copied = 0; copied < record.Count;)
                {
                    // The 4096 limit counts splits across all pending records, so the work stays
                    // bounded.
                    if (++splits > 4096)
                        throw new InvalidOperationException(
                            "Overflow delivery split limit exceeded");
                    var split = record.Copy(
                        Math.Min(record.Count - copied, capacity));
                    // Splits are keyed by the first origin and their cumulative offset, and
                    // receipts are matched against that id to skip ranges already delivered.
                    split.Origin = record.Origin ?? record.Id;
                    // If the offset would overflow, it throws instead of wrapping.
                    split.Offset = checked(record.Offset + copied);
                    split.Id = OverflowRules.RangeIdentity(
                        split.Origin, split.Offset);
                    copied += split.Count;
                    if (plan.Receipts.Contains(split.Id)) continue;
                    // Keeps its own cell when it lies inside the grid and is free; otherwise takes
                    // the first free cell counting from 0.
                    int ordinal = split.X < width && split.Y < height &&
                        !occupied.Contains(split.Y * width + split.X) ?
                        split.Y * width + split.X : 0;
                    for (; ordinal < width * height; ordinal++)
                        if (!occupied.Contains(ordinal)) break;
                    // With no free cell the split is retained and no receipt is added, so a later
                    // run tries it again.
                    if (ordinal >= width * height)
                    {
                        plan.Retained.Add(split);
                        continue;
                    }
                    // The placed copy gets a hashed id, and its range id becomes a receipt.
                    string previous = split.Id;
                    split.Id = SplitIdentity("visible:" + previous, 0);
                    split.X = ordinal % width;
                    split.Y = ordinal / width;
                    occupied.Add(ordinal);
                    plan.Visible.Add(split);
                    plan.Receipts.Add(previous);
                    if (plan.Visible.Count > 4096 ||
                        plan.Receipts.Count > 4096)
                        throw new InvalidOperationException(
                            "Overflow delivery receipt limit exceeded");
                }
            }
            return plan;
        }
        /// <summary>
        /// Returns the lowercase hex SHA-256 of id + ":" + offset, always 64 chars.
        /// </summary>
        private static string SplitIdentity(string id, int offset)
        {
            using (var hash = SHA256.Create())
            {
                var bytes = hash.ComputeHash(Encoding.UTF8.GetBytes(
                    id + ":" +
                    offset.ToString(CultureInfo.InvariantCulture)));
                return BitConverter.ToString(bytes)
                    .Replace("-", "").ToLowerInvariant();
            }
        }
    }

    /// <summary>
    /// Per-object identities. An unbound item receives a random identity
    /// on first use; binding replaces it with the given value.
    /// </summary>
    public sealed class OverflowIdentityRules
    {
        private sealed class Identity { public string Value; }
        private readonly ConditionalWeakTable<object, Identity> _items =
            new ConditionalWeakTable<object, Identity>();
        /// <summary>
        /// Entries are held weakly, so an identity lasts only as long as its object.
        /// </summary>
        public string For(object item) => _items.GetValue(item, _ =>
            new Identity { Value = Guid.NewGuid().ToString("N") }).Value;
        public void Bind(object item, string identity)
        {
            if (string.IsNullOrEmpty(identity) || identity.Length > 128)
                throw new ArgumentException("Invalid overflow identity");
            // ConditionalWeakTable.Add throws on an existing key, so the old entry is removed
            // first.
            _items.Remove(item);
            _items.Add(item, new Identity { Value = identity });
        }
    }
    public static class OverflowLedger
    {
        public static OverflowLedgerRules Read(IDictionary<string, string> customData)
        {
            if (!TryRead(customData, out var ledger))
                throw new InvalidDataException("Invalid overflow character pages");
            return ledger;
        }
        public static bool TryRead(IDictionary<string, string> customData,
            out OverflowLedgerRules ledger)
        {
            // When the recovery marker key exists, only keys under the recovery prefix are read,
            // with the prefix stripped and the marker itself left out. Otherwise all custom data
            // is read.
            if (customData.ContainsKey("miteren.cyribex.overflow.v1.recovery:"))
                return OverflowLedgerRules.TryReadCharacter(
                    customData.Where(p => p.Key.StartsWith(
                        "miteren.cyribex.overflow.v1.recovery:",
                        StringComparison.Ordinal) &&
                        p.Key != "miteren.cyribex.overflow.v1.recovery:"
                    ).ToDictionary(
                        p => p.Key.Substring("miteren.cyribex.overflow.v1.recovery:".Length),
                        p => p.Value), out ledger);
            return OverflowLedgerRules.TryReadCharacter(
                customData, out ledger);
        }

        public static void Write(IDictionary<string, string> customData,
            OverflowLedgerRules ledger)
        {
            // Once the recovery marker exists, every write stays in recovery form.
            if (customData.ContainsKey("miteren.cyribex.overflow.v1.recovery:"))
            {
                WriteRecovery(customData, ledger);
                return;
            }
            var values = ledger.CharacterPages();
            // Unreadable pages are added to the page set passed to RestoreCharacter.
            foreach (var page in customData.Where(p => p.Key.StartsWith(
                "miteren.cyribex.overflow.v1.unreadable:", StringComparison.Ordinal)))
                values[page.Key] = page.Value;
            OverflowLedgerRules.RestoreCharacter(customData, values);
        }

        public static void WriteRecovery(IDictionary<string, string> customData,
            OverflowLedgerRules ledger)
        {
            var values = ledger.CharacterPages();
            // Recovery pages that fail to read are first copied under a new unreadable prefix with
            // a fresh Guid, so earlier copies are not overwritten.
            if (customData.ContainsKey("miteren.cyribex.overflow.v1.recovery:") &&
                !TryRead(customData, out _))
            {
                string unreadablePrefix = "miteren.cyribex.overflow.v1.unreadable:" +
                    Guid.NewGuid().ToString("N") + ":";
                foreach (var page in customData.Where(p => p.Key.StartsWith(
                    "miteren.cyribex.overflow.v1.recovery:",
                    StringComparison.Ordinal)).ToArray())
                    customData[unreadablePrefix + page.Key] = page.Value;
            }
            // Every recovery key is removed, the marker included, before the marker and the new
            // pages are written.
            foreach (var key in customData.Keys.Where(k =>
                k.StartsWith("miteren.cyribex.overflow.v1.recovery:",
                    StringComparison.Ordinal)).ToArray())
                customData.Remove(key);
            customData["miteren.cyribex.overflow.v1.recovery:"] = "1";
            foreach (var page in values)
                customData["miteren.cyribex.overflow.v1.recovery:" + page.Key] =
                    page.Value;
            var shadowPages = customData.Where(p =>
                p.Key == "miteren.cyribex.overflow.v1" ||
                p.Key.StartsWith("miteren.cyribex.overflow.v1.shadows.v1:",
                StringComparison.Ordinal)).ToArray();
            // Shadow pages that read as a valid ledger are copied under a new unreadable prefix
            // and removed from their original keys.
            if (shadowPages.Length > 0 &&
                OverflowLedgerRules.TryReadCharacter(
                    shadowPages.ToDictionary(p => p.Key, p => p.Value),
                    out _))
            {
                string unreadablePrefix = "miteren.cyribex.overflow.v1.unreadable:" +
                    Guid.NewGuid().ToString("N") + ":";
                foreach (var page in shadowPages)
                {
                    customData[unreadablePrefix + page.Key] = page.Value;
                    customData.Remove(page.Key);
                }
            }
        }
    }
}
