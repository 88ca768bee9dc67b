/*
 * Produces a player's overflow ledger, or null when the owner is not known. Live caches one ledger
 * per player and calls the reader only on first request. Read builds a ledger from character data,
 * merges lifted and staged records into the owner's Source list, and records whether the player's
 * data was read completely.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace CyriBex.Core
{
    internal static class CharacterReadRules
    {
        internal static OverflowLedgerRules Live<T>(
            T player, long owner,
            IDictionary<T, OverflowLedgerRules> players,
            Func<T, OverflowLedgerRules> read)
        {
            if (!OverflowLedgerRules.OwnerKnown(owner)) return null;
            OverflowLedgerRules ledger;
            // The reader result is stored even when null, so a player is read at most once while
            // its entry remains.
            if (!players.TryGetValue(player, out ledger))
                players[player] = ledger = read(player);
            return ledger;
        }
        internal static OverflowLedgerRules Read<T>(
            T player, long owner,
            IDictionary<string, string> character,
            IDictionary<T, List<OverflowRules.Record>> stagedPlayers,
            ISet<T> unreadable, Action warn,
            Action<OverflowLedgerRules> import = null,
            IList<OverflowRules.Record> lifted = null)
        {
            if (!OverflowLedgerRules.OwnerKnown(owner)) return null;
            bool complete = PlayerInventoryRules.TryReadLive(
                    character, owner, out OverflowLedgerRules ledger, null, import);
            if (lifted != null && lifted.Count > 0)
            {
                // Lifted records are copied into a separate ledger so the import callback works on
                // them apart from the read ledger; an InvalidOperationException from import is
                // ignored.
                var host = new OverflowLedgerRules();
                host.Replace(owner, PlayerInventoryRules.Source,
                    lifted.Select(r => r.Copy(r.Count)));
                try { import?.Invoke(host); }
                catch (InvalidOperationException) { }
                List<OverflowRules.Record> saved =
                    ledger.Get(owner, PlayerInventoryRules.Source);
                var checkpoint = saved.ToDictionary(r => r.Id, StringComparer.Ordinal);
                // Keeps imported records whose Id is absent from the saved list or whose Count or
                // Data differs; records identical to a saved one are dropped.
                var adopted = host.Get(owner, PlayerInventoryRules.Source).Where(r =>
                    !checkpoint.TryGetValue(r.Id, out OverflowRules.Record match) ||
                    r.Count != match.Count || !r.Data.SequenceEqual(match.Data));
                // Adopted records are placed ahead of the saved ones in the Source list.
                ledger.Replace(owner, PlayerInventoryRules.Source,
                    PlainSaveRules.Distinct(adopted, checkpoint.Keys).Concat(saved));
            }
            List<OverflowRules.Record> staged;
            // Staged records for this player go in front of everything already in the list.
            if (stagedPlayers.TryGetValue(player, out staged))
                ledger.Replace(owner, PlayerInventoryRules.Source,
                    staged.Concat(ledger.Get(owner, PlayerInventoryRules.Source)));
            if (complete) unreadable.Remove(player);
            else { unreadable.Add(player); warn(); }
            return ledger;
        }
    }
}
