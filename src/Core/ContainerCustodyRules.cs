/*
 * Keeps the overflow records of container inventories, filed under owner 1 and the container
 * source inside an overflow ledger page that callers read through a getter mapping keys to bytes.
 * When the recovery key holds bytes, the page is read from it instead of the original key. Save
 * and the fallback paths clone the caller's view and hand back a new page for the caller to store.
 * Plan writes nothing: it works out which records to drop or rewrite and returns the encoded page
 * and changed view through an Edit. Checks for edit rights, revisions and custody, and a
 * last-resort byte chain, sit alongside.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CyriBex.Core
{
  public static class ContainerCustodyRules
  {
    /// <summary>
    /// Result of Plan: Key names the store key the page was read from, and Page is null when only
    /// the view changed.
    /// </summary>
    public sealed class Edit
    {
      public string Key;
      public byte[] Page;
      public OverflowLedgerRules View;
      /// <summary>
      /// Filled from the view when one was given, otherwise from the stored page.
      /// </summary>
      public readonly List<OverflowRules.Record> Removed = new List<OverflowRules.Record>();
      public int Rewritten;
    }

    public const string Source = "inventory:container";
    public const long Owner = 1;
    public const string OriginalKey = "miteren.cyribex.overflow.v1";
    public const string RecoveryKey = "miteren.cyribex.overflow.v1.recovery:";
    public const string ArchiveIndexKey = "miteren.cyribex.overflow.v1.unreadable:";

    internal const int NativeRecordLimit = ushort.MaxValue;

    public const int ItemVersion = 110;

    /// <summary>
    /// Pages of this many bytes or fewer are treated by MayHold as holding no records.
    /// </summary>
    private const int EmptyPage = 8;

    public static void ValidateNative(IEnumerable<int> stacks)
    {
      int count = 0;
      foreach (int stack in stacks)
      {
        // Throws on the first entry past 65535 or on any stack outside 1..65535, so a valid
        // sequence is walked to its end and an invalid one is not.
        if (++count > NativeRecordLimit || stack < 1 || stack > NativeRecordLimit) throw new InvalidOperationException("Container inventory exceeds the native save format");
      }
    }

    public static string ArchiveKey(string id) { return ArchiveIndexKey + id; }

    /// <summary>
    /// Any non-null recovery value, even an empty one, wins over the original.
    /// </summary>
    public static string PageKey(Func<string, byte[]> get)
    { return get(RecoveryKey) == null ? OriginalKey : RecoveryKey; }

    public static bool TryRead(Func<string, byte[]> get, out OverflowLedgerRules view)
    { return OverflowLedgerRules.TryDecode(get(PageKey(get)), out view); }

    /// <summary>
    /// Succeeds only when the decoded page holds nothing but container records. If both pages exist
    /// and the original decodes, is non-empty and differs byte for byte from recovery, the read is
    /// abandoned. keepOriginal flags an original that no longer decodes.
    /// </summary>
    internal static bool TryReadLegacy(byte[] original, byte[] recovery, out List<OverflowRules.Record> records, out bool keepOriginal)
    {
      records = null; keepOriginal = false;
      OverflowLedgerRules recovered;
      if (!OverflowLedgerRules.TryDecode(recovery ?? original, out recovered)) return false;

      if (recovery != null && original != null)
      {
        OverflowLedgerRules old;
        keepOriginal = !OverflowLedgerRules.TryDecode(original, out old);
        if (!keepOriginal && !old.IsEmpty && !original.SequenceEqual(recovery)) return false;
      }
      records = recovered.Get(Owner, Source);
      // Clearing the container entries leaves only other owners' data, so IsEmpty tells whether
      // anything besides container records was on the page.
      recovered.Replace(Owner, Source, Array.Empty<OverflowRules.Record>());
      return recovered.IsEmpty;
    }

    public static OverflowRules.Projection Save(OverflowLedgerRules view, IEnumerable<OverflowRules.Record> live, int width, int height, Func<List<OverflowRules.Record>, List<OverflowRules.Record>> project, out OverflowLedgerRules page)
    {
      // The clone keeps the caller's view untouched when the save fails or is discarded.
      page = view.Clone();
      return PlayerInventoryRules.Save(page, Owner, live, width, height, project, Source, true, null, null);
    }

    public static List<OverflowRules.Record> Fallback(OverflowLedgerRules view, IEnumerable<OverflowRules.Record> live, int width, int height, out OverflowLedgerRules page)
    {
      List<OverflowRules.Record> held = null;
      // The callback captures the full held list, and that list is appended to the records already
      // held in the view.
      List<OverflowRules.Record> attempted = InventoryPersistenceRules.FallbackVisible(live, width, height, all => held = all);
      page = FallbackPage(view, held);
      return attempted;
    }

    public static OverflowLedgerRules FallbackPage(OverflowLedgerRules view, IEnumerable<OverflowRules.Record> held)
    {
      OverflowLedgerRules page = view.Clone();
      page.Replace(Owner, Source, page.Get(Owner, Source).Concat(held));
      return page;
    }

    // Recovery, when present, is the interrupted destination. Otherwise a
    // large original may be the page whose decode failed between passes.
    public static bool MayHold(byte[] recovery, byte[] original)
    {
      byte[] page = recovery ?? original;
      return page != null && page.Length > EmptyPage;
    }

    public static List<OverflowRules.Record> Held(Func<string, byte[]> get, OverflowLedgerRules view, int maxBytes = 0)
    {
      // A loaded view takes priority, and the store is read only when there is none.
      if (view != null) return view.Get(Owner, Source);

      byte[] bytes = get(PageKey(get));
      OverflowLedgerRules page;
      // Absent, empty, undecodable pages, and pages over a positive maxBytes, all yield an empty
      // list instead of failing.
      return bytes == null || bytes.Length == 0 || (maxBytes > 0 && bytes.Length > maxBytes) || !OverflowLedgerRules.TryDecode(bytes, out page)
          ? new List<OverflowRules.Record>() : page.Get(Owner, Source);
    }

    /// <summary>
    /// A server may edit an unowned container only while it is not loaded.
    /// </summary>
    public static bool MayEdit(bool owner, bool hasOwner, bool server, bool loaded)
    { return owner || (server && !hasOwner && !loaded); }

    public static bool Current(uint loadedRevision, uint storedRevision) { return loadedRevision == storedRevision; }

    /// <summary>
    /// A maxBytes of zero or less turns off the size limit.
    /// </summary>
    public static bool Refuses(Func<string, byte[]> get, int maxBytes = 0)
    {
      byte[] bytes = get(PageKey(get));
      OverflowLedgerRules page;
      return (bytes != null && bytes.Length > 0 && maxBytes > 0 && bytes.Length > maxBytes) || !OverflowLedgerRules.TryDecode(bytes, out page);
    }

    public enum EditStatus { Nothing, Changed, Refused }

    public static EditStatus Plan(Func<string, byte[]> get, OverflowLedgerRules view, Func<OverflowRules.Record, bool> remove, Func<OverflowRules.Record, byte[]> rewrite, int maxBytes, out Edit edit)
    {
      edit = null;
      if (Refuses(get, maxBytes)) return EditStatus.Refused;
      string key = PageKey(get);
      OverflowLedgerRules page; OverflowLedgerRules.TryDecode(get(key), out page);
      Edit one = new Edit { Key = key };
      int pageRewritten = 0;
      // Removed records are gathered from the page only when there is no view, so each record is
      // listed once.
      OverflowLedgerRules changedPage = Without(page, remove, rewrite, view == null ? one.Removed : null, ref pageRewritten);
      if (view == null) one.Rewritten = pageRewritten;
      OverflowLedgerRules changedView = view;
      if (view != null) { pageRewritten = 0; changedView = Without(view, remove, rewrite, one.Removed, ref pageRewritten); one.Rewritten = pageRewritten; }
      // Both Without calls return the same instance when nothing changed, so reference equality
      // detects a no-op.
      if (ReferenceEquals(changedPage, page) && ReferenceEquals(changedView, view)) return EditStatus.Nothing;
      // The page is re-encoded only when it changed, leaving Page null for an edit that touched
      // only the view.
      one.Page = ReferenceEquals(changedPage, page) ? null : changedPage.Encode();
      one.View = changedView;
      edit = one;
      return EditStatus.Changed;
    }

    public static Edit PlanEdit(Func<string, byte[]> get, OverflowLedgerRules view, Func<OverflowRules.Record, bool> remove, Func<OverflowRules.Record, byte[]> rewrite, int maxBytes = 0)
    { Edit edit; Plan(get, view, remove, rewrite, maxBytes, out edit); return edit; }

    private static OverflowLedgerRules Without(OverflowLedgerRules ledger, Func<OverflowRules.Record, bool> remove, Func<OverflowRules.Record, byte[]> rewrite, List<OverflowRules.Record> removed, ref int rewritten)
    {
      List<OverflowRules.Record> old = ledger.Get(Owner, Source);
      List<OverflowRules.Record> kept = new List<OverflowRules.Record>(old.Count);
      bool dirty = false;
      foreach (OverflowRules.Record record in old)
      {
        if (remove != null && Named(remove, record)) { dirty = true; if (removed != null) removed.Add(record); continue; }
        byte[] bytes = rewrite != null ? Rewritten(rewrite, record) : null;
        // A rewrite must keep the length. For example, a 4-byte record rewritten to 4 different
        // bytes counts once, while a 5-byte result or identical bytes is ignored.
        if (bytes != null && bytes.Length == record.Data.Length && !bytes.SequenceEqual(record.Data)) { record.Data = (byte[])bytes.Clone(); dirty = true; rewritten++; }
        kept.Add(record);
      }
      // Unchanged ledgers are returned as they are, and a changed one is cloned before its
      // container records are replaced.
      if (!dirty) return ledger;
      OverflowLedgerRules page = ledger.Clone(); page.Replace(Owner, Source, kept);
      return page;
    }

    private static bool Named(Func<OverflowRules.Record, bool> remove, OverflowRules.Record record)
    { try { return remove(record); } catch (Exception) { return false; } }

    private static byte[] Rewritten(Func<OverflowRules.Record, byte[]> rewrite, OverflowRules.Record record)
    { try { return rewrite(record); } catch (Exception) { return null; } }

    public static string[] Archived(Func<string, byte[]> get)
    {
      byte[] bytes = get(ArchiveIndexKey);
      // The index holds UTF-8 ids separated by newlines, each resolvable through ArchiveKey.
      return bytes == null || bytes.Length == 0 ? new string[0] : Encoding.UTF8.GetString(bytes).Split(new[] { '\n' });
    }

    public static bool HasCustodian(bool hasOwner, bool grave, bool moving, long graveOwner, long ownerId)
    {
      if (!hasOwner || !OverflowLedgerRules.OwnerKnown(ownerId)) return false;
      // With a known owner, custody holds for a container that is not a grave, one being moved, or
      // a grave whose owner matches.
      return !grave | moving | (graveOwner == ownerId);
    }

    public static byte[] LastResort(Func<byte[]> fallback, Action rollback, Func<byte[]> previous, Func<byte[]> raw, Action<Exception> warn)
    {
      try
      { return fallback(); }
      catch (Exception first)
      {
        // Rollback and warning failures are swallowed so that the byte fallbacks still run.
        try { rollback(); } catch (Exception) { }
        try { warn(first); } catch (Exception) { }
        byte[] last = null;
        try { last = previous(); } catch (Exception) { }
        if (last != null && last.Length > 0) return last;
        // If raw also throws, the result is an empty array, since last is null or empty at this
        // point.
        try { return raw(); } catch (Exception) { return last ?? new byte[0]; }
      }
    }
  }
}
