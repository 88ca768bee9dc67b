using System;
using System.Linq;
using System.Globalization;

namespace CyriBex.Core;

// Kept past-capacity overflow, recorded per module and world in the overflow
// ledger. Unit-testable seam: no Unity types in the decision logic.
public static class KeptRules
{
    // One source per module per world, written in invariant culture.
    public const string Prefix = "kept:";

    /// <summary>
    /// For example, module "fish" in world -42 gives "kept:fish:-42", the same under every culture.
    /// </summary>
    public static string Source(string module, long world)
        => Prefix + module + ":" + world.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Must carry something after the prefix and stay within 256 characters.
    /// </summary>
    public static bool Valid(string source)
        => source != null && source.Length > Prefix.Length && source.Length <= 256
            && source.StartsWith(Prefix, StringComparison.Ordinal);

    // Records a kept grant; Maximum is caller-supplied and at least one.
    // Returns false (queues nothing) for an unusable owner, a malformed source,
    // an already-held grant, missing data, or an absent ledger.
    public static bool Add(
        OverflowLedgerRules ledger,
        long owner,
        string source,
        string id,
        byte[] data,
        int units,
        int maximum)
    {
        if (ledger == null || !Valid(source) || !OverflowLedgerRules.OwnerKnown(owner)
            || string.IsNullOrEmpty(id) || data == null || units <= 0) return false;
        var held = ledger.Get(owner, source);
        // An id already held refuses the whole grant; its units are not added.
        if (held.Any(r => r.Id == id)) return false;
        held.Add(new OverflowRules.Record
        {
            Id = id, Count = units, Maximum = Math.Max(1, maximum), Data = data,
        });
        // The list from Get is changed locally and only takes effect when written back here.
        ledger.Replace(owner, source, held);
        return true;
    }

    // Retires units from a grant, returning how many actually left the ledger
    // (0 when the grant is not held or the ledger is absent).
    public static int Retire(OverflowLedgerRules ledger, long owner, string source, string id, int units)
    {
        if (ledger == null || !Valid(source) || !OverflowLedgerRules.OwnerKnown(owner) || units <= 0) return 0;
        var records = ledger.Get(owner, source);
        var record = records.Find(r => r.Id == id);
        if (record == null) return 0;
        // Never more than held: retiring 8 from 5 retires 5 and removes the record; retiring 2
        // leaves 3.
        int done = Math.Min(units, record.Count);
        record.Count -= done;
        // An emptied record is removed, not kept at zero.
        if (record.Count <= 0) records.Remove(record);
        ledger.Replace(owner, source, records);
        return done;
    }
}
