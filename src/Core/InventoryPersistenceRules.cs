/*
 * Holds the rules for saving and restoring inventories, and for when to retry a restore. BagStamp
 * folds a visible inventory's layout and items into a count and a hash, so a UI refresh runs only
 * when these change. PlayerRestoreRetry and UnbuildableEscrow keep per-item-table state: a
 * deferred player restore with a retry delay, and a capped set of identities already found
 * unbuildable. The static helpers hold no state; they run caller-supplied callbacks for install,
 * projection, rollback and warning in a fixed order. A diagnostic class lists how item stacks
 * differ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CyriBex.Core;

/// <summary>Hash of one visible inventory's exact persistent description for coalescing UI refreshes.</summary>
public struct BagStamp
{
    /// <summary>
    /// Number of Add calls since the stamp was created; compared alongside Hash so item counts must
    /// match too.
    /// </summary>
    public int Count;
    public long Hash;
    public void Size(int width, int height) { Mix(width); Mix(height); }
    public void Add(int identity, int x, int y, int stack, bool equipped, Dictionary<string, string> data = null)
    {
        Count++;
        Mix(identity); Mix(x); Mix(y); Mix(stack); Mix(equipped ? 1 : 0);
        // Multiplication binds tighter than XOR, so each entry adds (keyHash*397) ^ valueHash, and
        // a null value adds 0. Because the entries are summed, the dictionary's enumeration order
        // does not change the result.
        var meta = 0; if (data != null) foreach (var kv in data) meta += kv.Key.GetHashCode() * 397 ^ (kv.Value?.GetHashCode() ?? 0);
        Mix(data?.Count ?? 0); Mix(meta);
    }
    /// <summary>
    /// Multiplies by a large odd constant and adds another, wrapping on overflow. Each call depends
    /// on the previous hash, so the same items added in another order give a different stamp.
    /// </summary>
    void Mix(int value) { unchecked { Hash = (Hash ^ value) * 1099511628211 + 7146057691288625177; } }
    /// <summary>
    /// Two stamps match on count and hash alone; the contents themselves are never compared.
    /// </summary>
    public bool Same(BagStamp other) => Count == other.Count && Hash == other.Hash;
    /// <summary>
    /// Invokes the callback only when the stamps differ, and reports whether it did.
    /// </summary>
    internal bool NotifyIfChanged(BagStamp other, System.Action changed)
    {
        if (Same(other)) return false;
        changed();
        return true;
    }
}

public sealed class PlayerRestoreRetry
{
    /// <summary>
    /// Remembers the item table and item count of the last attempt, plus the earliest time of the
    /// next one; _warned makes ShouldWarn return true only on its first call.
    /// </summary>
    object _database; int _items; double _next; bool _warned;
    public bool Deferred { get; private set; }
    internal bool ShouldWarn() { if (_warned) return false; _warned = true; return true; }
    /// <summary>
    /// A retry is due when nothing is deferred, the table or count has changed, or the delay has
    /// passed. Example: a deferred attempt at now=10 sets next=15; Due at 12 is false and at 15 is
    /// true.
    /// </summary>
    public bool Due(object database, int items, double now) =>
        !Deferred || database != _database || items != _items || now >= _next;
    public bool Try(object database, int items, double now, Func<bool> install)
    {
        if (!Due(database, items, now)) return false;
        // State is recorded and Deferred is set before install runs. If install throws, the
        // restore stays deferred and the next try waits five units.
        _database = database; _items = items; _next = now + 5d; Deferred = true;
        // An empty item table is never treated as success; the restore stays deferred.
        if (items <= 0) return false;
        var installed = install();
        Deferred = !installed; return installed;
    }
}

public sealed class UnbuildableEscrow
{
    object _database;
    /// <summary>
    /// Ordinal comparison, so identities differing only in case are stored separately.
    /// </summary>
    readonly HashSet<string> _ids = new(StringComparer.Ordinal);
    /// <summary>
    /// -1 cannot equal a real item count, so the first Seen always adopts the table it is given.
    /// </summary>
    int _items = -1;
    public int Count => _ids.Count;
    public void Seen(object database, int items)
    {
        // A different item table means every identity must be tried again.
        if (database != _database || items != _items)
        { _database = database; _items = items; _ids.Clear(); }
    }
    public bool Known(string id) => _ids.Contains(id);
    /// <summary>
    /// At 16384 entries, further identities are silently dropped, and Known returns false for them.
    /// </summary>
    public void Add(string id) { if (_ids.Count < 16384) _ids.Add(id); }
    /// <summary>
    /// True if any identity has not yet been recorded; an empty sequence gives false.
    /// </summary>
    public bool AnyToTry(IEnumerable<string> ids) => ids.Any(id => !_ids.Contains(id));
    public void Clear() { _ids.Clear(); _database = null; _items = -1; }
}

public static class InventoryPersistenceRules
{
    public const int VanillaWidth = 8;
    public const int VanillaHeight = 4;
    public const int GraveHeight = 255;
    /// <summary>
    /// Builds one log line from the type name, the message and up to three trimmed stack frames,
    /// joined by " | ". Line breaks in the message are replaced by spaces.
    /// </summary>
    internal static string ExceptionDetails(System.Exception exception)
    {
        if (exception == null) return "Saved inventory pages are unreadable or restore prerequisites are unavailable";
        var frames = (exception.StackTrace ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Take(3).Select(frame => frame.Trim());
        return (exception.GetType().FullName + ": " + exception.Message + " | " + string.Join(" | ", frames))
            .Replace('\r', ' ').Replace('\n', ' ');
    }
    /// <summary>Runs a decode; a false result or an exception means the item cannot be built.</summary>
    public static bool CanBuild(Func<bool> decode) => CanBuild(decode, out _);
    /// <summary>
    /// Any exception from decode is stored in error and counts as unbuildable; error stays null on
    /// a normal false.
    /// </summary>
    public static bool CanBuild(Func<bool> decode, out Exception error)
    {
        error = null;
        try { return decode(); }
        catch (Exception exception) { error = exception; return false; }
    }
    /// <summary>
    /// The happy path is install, changed, then equip. On any failure: rollback, pages and disable
    /// run unguarded, so an exception from them escapes. Unequip is then best-effort, and rollback
    /// repeats after it and after the guarded changed/equip calls. The final rollback and pages
    /// therefore run after everything those steps altered.
    /// </summary>
    public static void RestoreTransaction(Action install, Action rollback, Action pages, Action disable, Action unequip, Action changed, Action equip, Action<Exception> warn)
    {
        try { install(); changed(); equip(); }
        catch (Exception ex)
        {
            rollback(); pages(); disable();
            try { unequip(); } catch (Exception) { }
            rollback();
            try { changed(); } catch (Exception) { }
            try { equip(); } catch (Exception) { }
            rollback(); pages();
            try { warn(ex); } catch (Exception) { }
        }
    }
    /// <summary>Returns the projection, or rolls back and returns the visible fallback if projecting fails.</summary>
    public static T SaveOrFallback<T>(Func<T> project, Action rollback, Func<T> visible, Action<Exception> warn)
    {
        // Only warn is guarded; an exception from rollback or visible propagates to the caller.
        try { return project(); }
        catch (Exception ex) { rollback(); try { warn(ex); } catch (Exception) { } return visible(); }
    }
    public static T PlayerFallback<T>(Func<T> bounded, Action rollback, Func<T> recovery, Action<Exception> warn)
        => SaveOrFallback(bounded, rollback, recovery, warn);
    public static List<OverflowRules.Record> FallbackVisible(IEnumerable<OverflowRules.Record> records, int width, int height, Action<List<OverflowRules.Record>> retain)
    {
        // The overflow part goes to retain before the visible part is returned, so the caller
        // keeps the records that did not fit.
        var recovery = OverflowRules.Project(records, width, height, null);
        retain(recovery.Overflow); return recovery.Visible;
    }

    /// <summary>Fixed 8x255 grave layout.</summary>
    public static void GraveBounds(out int width, out int height) { width = VanillaWidth; height = GraveHeight; }
    /// <summary>
    /// An item is refused only if it is not already equipped, equip fails, and preserveWear is
    /// absent or false. Short-circuiting means equip is skipped for items already equipped.
    /// </summary>
    public static void EquipRestored<T>(IEnumerable<T> items, Func<T, bool> equipped, Func<T, bool> equip, Action<T> refused, Func<T, bool> preserveWear = null)
    {
        foreach (var item in items)
            if (!equipped(item) && !equip(item) && (preserveWear == null || !preserveWear(item))) refused(item);
    }

    /// <summary>
    /// Only items flagged as equipped are handled; the optional scope stays open for the whole
    /// equip attempt.
    /// </summary>
    internal static void EquipRestored(ItemDrop.ItemData item, bool pack, Func<ItemDrop.ItemData, bool> equipped, Func<ItemDrop.ItemData, bool> equip, Func<System.IDisposable> restoring = null)
    {
        if (!item.m_equipped) return;
        using var restore = restoring?.Invoke();
        // A refusal clears the equipped flag. Passing pack as preserveWear means nothing is
        // refused when pack is true.
        EquipRestored(new[] { item }, equipped, equip,
            restored => restored.m_equipped = false,
            _ => pack);
    }

    internal static bool RestoreEquipResult(EquipResult result)
    {
        // Rethrows the stored exception with its original stack trace, rather than returning
        // false.
        if (result.Error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(result.Error).Throw();
        return result.Succeeded;
    }
    /// <summary>
    /// Writes need a durable context and at least one of an installed inventory or registered
    /// equipment.
    /// </summary>
    public static bool ShouldWrite(bool inventoryInstalled, bool equipmentRegistered, bool durableContext)
        => durableContext && (inventoryInstalled || equipmentRegistered);
    public static bool ContainerSaveSucceeded(bool serialized, Exception exception) => serialized && exception == null;

    /// <summary>
    /// Containers that are not integrated may always save; integrated ones need a ZDO they own.
    /// </summary>
    public static bool ContainerSaveAllowed(bool integrated, bool hasZdo, bool owner) => !integrated || (hasZdo && owner);
    /// <summary>Parses a row count clamped to 4..9, defaulting to 4.</summary>
    public static int VanillaRows(string value) => int.TryParse(value, out var n) ? Math.Max(VanillaHeight, Math.Min(9, n)) : VanillaHeight;
    /// <summary>Resolves either every record or none.</summary>
    public static bool TryMaterialize<T>(IEnumerable<OverflowRules.Record> records, Func<OverflowRules.Record, T> resolve, out List<T> items) where T : class
    {
        // items is never null: it is empty on failure, and resolution stops at the first null. For
        // records A, B, C where B resolves to null, C is never resolved.
        items = new List<T>();
        foreach (var r in records)
        {
            var clone = resolve(r);
            if (clone == null) { items.Clear(); return false; }
            items.Add(clone);
        }
        return true;
    }
    /// <summary>Moves records that cannot currently be built out of the ledger and returns them.</summary>
    public static List<OverflowRules.Record> Withhold(OverflowLedgerRules ledger, long owner, string source, Func<OverflowRules.Record, bool> buildable)
    {
        var all = ledger.Get(owner, source);
        // ToList calls buildable once per record, so later Contains checks do not call it again.
        var withheld = all.Where(r => !buildable(r)).ToList();
        // The ledger is rewritten only when something is withheld. Removal uses Record's equality,
        // so records equal to a withheld one are removed as well.
        if (withheld.Count != 0) ledger.Replace(owner, source, all.Where(r => !withheld.Contains(r)));
        return withheld;
    }
    /// <summary>Appends withheld records back to the ledger.</summary>
    public static void Return(OverflowLedgerRules ledger, long owner, string source, List<OverflowRules.Record> withheld)
    {
        if (withheld == null || withheld.Count == 0) return;
        // Withheld records are appended after the ledger's current records, not returned to their
        // old positions.
        ledger.Replace(owner, source, ledger.Get(owner, source).Concat(withheld));
    }
    /// <summary>Separate per-exception-family log keys make a failure on a later container visible
    /// without burying it behind the warning rate limiter of an earlier unrelated failure.</summary>
    public static string TickWarningKey(string stage, Exception exception) => "overflow:" + stage + ":" + (exception?.GetType().Name ?? "unknown");

    /// <summary>A grave has no overflow custodian, so any overflow from the projection is an error.</summary>
    public static OverflowRules.Projection GraveWithoutCustodian(IEnumerable<OverflowRules.Record> records, int width, int height, Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project)
    {
        // Uses a new ledger that lives only for this call, with a fixed owner, so projecting a
        // grave writes nothing to a persistent ledger.
        var observed = PlayerInventoryRules.Save(new OverflowLedgerRules(), 1L, records, width, height, project, PlayerInventoryRules.Source, true, null, null);
        if (observed.Overflow.Count != 0) throw new InvalidOperationException("Grave overflow custodian is unavailable");
        return observed;
    }
}

/// <summary>Describes how item stacks differ in their metadata.</summary>
public static class InventoryStackDiagnosticRules
{
    /// <summary>
    /// Each field is listed only when the piles hold two or more distinct values; an empty string
    /// means no difference was found.
    /// </summary>
    public static string Differences(IReadOnlyList<ItemDrop.ItemData> piles)
    {
        var fields = new List<string>();
        void Add<T>(string label, Func<ItemDrop.ItemData, T> read, Func<T, string> format = null)
        {
            // A null value without a formatter prints as "(null)"; values are sorted ordinally and
            // joined with " vs ".
            var values = piles.Select(read).Distinct().Select(value => format != null ? format(value) :
                Convert.ToString(value, CultureInfo.InvariantCulture) ?? "(null)").ToArray();
            if (values.Length > 1) fields.Add(label + " " + Join(values));
        }
        Add("item name", item => item.m_shared.m_name, OneLine);
        Add("quality", item => item.m_quality);
        Add("world level", item => item.m_worldLevel);
        Add("variant", item => item.m_variant);
        Add("stack limit", item => item.m_shared.m_maxStackSize);
        // The "R" format keeps enough digits that durabilities differing only slightly stay
        // distinct.
        Add("durability", item => item.m_durability, value => value.ToString("R", CultureInfo.InvariantCulture));
        Add("crafter id", item => item.m_crafterID);
        Add("crafter name", item => item.m_crafterName, value => value == null ? "(null)" : "'" + OneLine(value) + "'");
        Add("picked-up flag", item => item.m_pickedUp);
        Add("cheated flag", item => item.m_cheated);
        // Takes the union of custom-data keys over all piles, distinct and ordinal-sorted, so the
        // output is stable.
        foreach (var key in piles.SelectMany(item => item.m_customData?.Keys.AsEnumerable() ?? Enumerable.Empty<string>())
                                 .Distinct(StringComparer.Ordinal).OrderBy(key => key, StringComparer.Ordinal))
        {
            var values = piles.Select(item => Read(item.m_customData, key)).Distinct().ToArray();
            if (values.Length < 2) continue;
            fields.Add("custom data key '" + OneLine(key) + "' " +
                Join(values.Select(value => value.Item1 ? "present (length " + (value.Item2?.Length.ToString(CultureInfo.InvariantCulture) ?? "null") + ")" : "absent")) +
                (values.Count(value => value.Item1) > 1 ? " (values differ)" : ""));
        }
        return string.Join(", ", fields);
    }
    public static string OneLine(string value) => new(
        (value ?? "").SelectMany(c => char.IsControl(c) || c == '\u2028' || c == '\u2029' ? ("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture)).ToCharArray() : new[] { c }).ToArray());
    static string Join(IEnumerable<string> values) => string.Join(" vs ", values.OrderBy(value => value, StringComparer.Ordinal));
    /// <summary>
    /// Keeps a missing key apart from a key present with a null value.
    /// </summary>
    static (bool Present, string Value) Read(IDictionary<string, string> data, string key)
        => data != null && data.TryGetValue(key, out var value) ? (true, value) : (false, null);
}
