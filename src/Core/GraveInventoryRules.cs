/*
 * Splits grave item stacks into slot-sized records and coordinates saving, moving and restoring
 * overflow that does not fit a visible grid. Records are tracked by range identity (origin plus
 * offset), so a split piece can still be matched to the stack it came from. Snapshot and
 * MovePlayerOverflow keep per-owner, per-source lists in an OverflowLedgerRules. Restore works out
 * a delivery plan and falls back to a plain delivery, or to no change at all, when that plan would
 * not fit. CompleteSave and SaveState pair a commit with a rollback that restores captured
 * character, item and ledger state when a save fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public static class GraveInventoryRules
    {
        /// <summary>
        /// Returns records laid out row by row on an 8-wide grid, capped at 2040 slots. A stack
        /// larger than its cap is cut into pieces: a coin stack of 2500 gives 999, 999 and 502, at
        /// offsets 0, 999 and 1998 from the source's own offset.
        /// </summary>
        public static List<OverflowRules.Record> Native(IEnumerable<OverflowRules.Record> items, Func<OverflowRules.Record, bool> coin)
        {
            var result = new List<OverflowRules.Record>();
            foreach (var source in items) {
                // A count below 1 would never enter the loop below, so such stacks are rejected
                // rather than skipped.
                if (source.Count < 1) throw new InvalidOperationException("Invalid grave stack");
                int cap = coin(source) ? 999 : 65535;
                int left = source.Count, start = 0;
                while (left > 0) {
                    // The check runs before each piece is added, so the exception can arrive after
                    // part of the input has already been laid out in the discarded list.
                    if (result.Count == 2040) throw new InvalidOperationException("Native grave capacity exceeded");
                    var copy = source.Copy(Math.Min(cap, left));
                    // The first piece keeps the source's identity; only later pieces get a range
                    // identity anchored on the original stack.
                    if (start > 0) {
                        copy.Origin = source.Origin ?? source.Id;
                        // Checked arithmetic throws on overflow, so two pieces can never end up
                        // with the same wrapped offset.
                        copy.Offset = checked(source.Offset + start);
                        copy.Id = OverflowRules.RangeIdentity(copy.Origin, copy.Offset);
                    }
                    copy.X = result.Count % 8;
                    copy.Y = result.Count / 8;
                    result.Add(copy);
                    start += copy.Count;
                    left -= copy.Count;
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when the save and the commit both succeed. Otherwise it runs rollback and
        /// returns the exception: the original error if the container save failed, or the exception
        /// thrown by commit.
        /// </summary>
        public static Exception CompleteSave(bool serialized, Exception error, Action commit, Action rollback)
        {
            if (!InventoryPersistenceRules.ContainerSaveSucceeded(serialized, error)) { rollback?.Invoke(); return error; }
            try { commit?.Invoke(); return null; }
            catch (Exception commitError) { rollback?.Invoke(); return commitError; }
        }

        /// <summary>
        /// Captures an owner's ledger entry, character pages, item bytes and pending count when it
        /// is built, so Rollback can put all of them back after a failed save.
        /// </summary>
        internal sealed class SaveState<T>
        {
            private readonly IDictionary<T, OverflowLedgerRules> _players;
            private readonly T _owner;
            private readonly OverflowLedgerRules _previous;
            /// <summary>
            /// Tells "had no entry" apart from "had an entry", so Rollback can remove the owner
            /// rather than store a default value.
            /// </summary>
            private readonly bool _hadPrevious;
            private readonly IDictionary<string, string> _character;
            private readonly Dictionary<string, string> _pages;
            private readonly byte[] _items;
            private readonly int _pending;
            private readonly Action<byte[]> _writeItems;
            private readonly Action<int> _writePending;

            internal SaveState(IDictionary<T, OverflowLedgerRules> players, T owner, IDictionary<string, string> character, byte[] items,
                int pending, Action<byte[]> writeItems, Action<int> writePending)
            {
                _players = players;
                _owner = owner;
                _hadPrevious = players.TryGetValue(owner, out _previous);
                _character = character;
                _pages = OverflowLedgerRules.CaptureCharacter(character);
                _items = items;
                _pending = pending;
                _writeItems = writeItems;
                _writePending = writePending;
            }

            internal void Commit(OverflowLedgerRules ledger, long owner, string source, Action writeCharacter)
            {
                // The new entry starts from a clone, so _previous stays unchanged and Rollback can
                // still return to it.
                var next = _previous?.Clone() ?? new OverflowLedgerRules();
                next.Replace(owner, source, ledger.Get(owner, source));
                // The character is written before the players map is updated. If writeCharacter
                // throws, the owner's entry still holds the previous ledger.
                writeCharacter();
                _writePending(ledger.Get(owner, source).Count);
                _players[_owner] = next;
            }

            internal void Rollback()
            {
                OverflowLedgerRules.RestoreCharacter(_character, _pages);
                _writeItems(_items);
                _writePending(_pending);
                // An owner who had no entry before the save is removed, not left holding the
                // ledger built during the save.
                if (_hadPrevious) _players[_owner] = _previous;
                else _players.Remove(_owner);
            }
        }

        /// <summary>
        /// When not writing, folds the 8x255 overflow of the visible records into the ledger's
        /// existing list. Ids already present keep their stored record, because ids.Add rejects
        /// duplicates. It returns null in that case. When writing, it hands off to the player save.
        /// </summary>
        public static OverflowRules.Projection Snapshot(OverflowLedgerRules ledger, long owner, string source,
            IEnumerable<OverflowRules.Record> visible, Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project, bool writing)
        {
            if (!writing) {
                var survivors = ledger.Get(owner, source);
                var ids = new HashSet<string>(survivors.Select(r => r.Id), StringComparer.Ordinal);
                survivors.AddRange(OverflowRules.Project(visible, 8, 255).Overflow.Where(r => ids.Add(r.Id)));
                ledger.Replace(owner, source, survivors);
                return null;
            }
            return PlayerInventoryRules.Save(ledger, owner, visible, 8,
                255, project, source);
        }

        /// <summary>
        /// Removes from the player's overflow every range covered by a moved record, then transfers
        /// the eligible records that remain to the given source. A record r with origin O, offset
        /// 10 and count 5 is covered by a moved record with origin O, offset 0 and count 20. The
        /// long casts keep offset plus count from overflowing.
        /// </summary>
        public static void MovePlayerOverflow(OverflowLedgerRules ledger, long owner, string source,
            IEnumerable<OverflowRules.Record> moved, Func<OverflowRules.Record, bool> eligible,
            Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project = null)
        {
            var player = ledger.Get(owner, PlayerInventoryRules.Source);
            var live = moved.ToList();
            // Projected copies are added so that ranges the projection pushes out also count as
            // moved.
            if (project != null) live.AddRange(project(live.Select(r => r.Copy(r.Count)).ToList()));
            player.RemoveAll(r => live.Any(m =>
                (r.Origin ?? r.Id) == (m.Origin ?? m.Id) && r.Offset >= m.Offset && (long)r.Offset + r.Count <= (long)m.Offset + m.Count));
            var transferring = player.Where(eligible).ToList();
            var grave = ledger.Get(owner, source);
            grave.AddRange(transferring);
            // The player list keeps only the records that were not transferred, so no record ends
            // up in both sources.
            ledger.Replace(owner, PlayerInventoryRules.Source, player.Where(r => !transferring.Contains(r)));
            ledger.Replace(owner, source, grave);
        }

        /// <summary>
        /// Builds a delivery plan for restoring grave records into a width by height grid. Any
        /// pending records that could not be placed on a 255x255 grid make it throw. Pending
        /// records that fit are settled together with the visible items, filtered by restore, and
        /// then placed.
        /// </summary>
        public static OverflowDeliveryRules.Plan Restore(IEnumerable<OverflowRules.Record> visible, IEnumerable<OverflowRules.Record> pending,
            IEnumerable<string> receipts, int width, int height, Func<OverflowRules.Record, int> maximum,
            Func<List<OverflowRules.Record>, List<OverflowRules.Record>> restore, Func<OverflowRules.Record, bool> canMerge = null,
            Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project = null)
        {
            var currentVisible = visible.ToList();
            var currentPending = pending.ToList();
            var currentReceipts = receipts.ToArray();
            // With no restore callback, there is nothing to filter and a plain delivery is used.
            if (restore == null) return Fallback(currentVisible, currentPending, currentReceipts, width, height, project);
            var emptyInput = OverflowDeliveryRules.Deliver(Array.Empty<OverflowRules.Record>(), currentPending, currentReceipts,
                255, 255);
            if (emptyInput.Retained.Count != 0)
                throw new InvalidOperationException("Grave overflow exceeds planning capacity");
            // heldIds marks the pending records that went into the settle list, so they can be
            // handled apart from the visible records later.
            var heldIds = new HashSet<string>(emptyInput.Visible.Select(r => r.Id), StringComparer.Ordinal);
            var settle = currentVisible.Concat(emptyInput.Visible).Select(r => r.Copy(r.Count)).ToList();
            OverflowRules.Project(settle, 255, 255);
            var keep = restore(settle);
            var remainingIds = new HashSet<string>(keep.Select(r => r.Id), StringComparer.Ordinal);
            var currentReceiptSet = new HashSet<string>(currentReceipts, StringComparer.Ordinal);
            // A held pending range that restore dropped gets a receipt, so it counts as handled
            // and is not delivered again.
            foreach (var row in emptyInput.Visible.Where(r => !remainingIds.Contains(r.Id))) currentReceiptSet.Add(OverflowRules.RangeIdentity(row.Origin ?? row.Id, row.Offset));
            var projectionKeep = new List<OverflowRules.Record>();
            var retained = OverflowRules.Restore(keep.Where(r => !heldIds.Contains(r.Id)),
                projectionKeep, maximum, width, height, canMerge);
            var inputIds = new HashSet<string>(settle.Select(r => r.Id), StringComparer.Ordinal);
            // A result holding records that were not in the settle list can't be matched to its
            // inputs, so the fallback plan is used.
            if (projectionKeep.Any(r => !inputIds.Contains(r.Id))) return Fallback(currentVisible, currentPending, currentReceipts, width, height, project);
            projectionKeep.AddRange(keep.Where(r => heldIds.Contains(r.Id)));
            var planned = OverflowDeliveryRules.Deliver(retained, projectionKeep, currentReceiptSet, width, height);
            // A plan that would still overflow once projected is thrown away in favour of the
            // fallback.
            if (!Fits(planned.Visible, width, height, project))
                return Fallback(currentVisible, currentPending, currentReceipts, width, height, project);
            return planned;
        }

        /// <summary>
        /// Runs a trial save into a throwaway ledger, using a placeholder owner of 1. The visible
        /// records fit only if the save leaves no overflow. With no projection, anything fits.
        /// </summary>
        private static bool Fits(List<OverflowRules.Record> visible, int width, int height, Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project)
        {
            return project == null || PlayerInventoryRules.Save(new OverflowLedgerRules(), 1L, visible, width, height, project, PlayerInventoryRules.Source)
                .Overflow.Count == 0;
        }

        /// <summary>
        /// Tries a direct delivery first. If that doesn't fit, it returns copies of the inputs
        /// unchanged, so nothing is moved or dropped.
        /// </summary>
        private static OverflowDeliveryRules.Plan Fallback(List<OverflowRules.Record> visible, List<OverflowRules.Record> pending,
            string[] receipts, int width, int height, Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project)
        {
            var fallback = OverflowDeliveryRules.Deliver(visible, pending, receipts, width, height);
            if (Fits(fallback.Visible, width, height, project)) return fallback;
            return new OverflowDeliveryRules.Plan {
                Visible = visible.Select(r => r.Copy(r.Count)).ToList(),
                Retained = pending.Select(r => r.Copy(r.Count)).ToList(),
                Receipts = new HashSet<string>(receipts, StringComparer.Ordinal)
            };
        }
    }
}
