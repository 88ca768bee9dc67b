/*
 * Tracks player tombstones that still carry legacy pending overflow and decides which of them can
 * be settled. LegacyGraveDirectory is a static cache: AddLoaded fills it during a load and
 * FinishLoad opens it. Commit feeds it save-ready, release-lock and receipt deliveries, and Read,
 * Settle and RestoreCommitted then act on live stones from that state. LegacyGraveRecoveryRules
 * plans over snapshots: Plan matches legacy journal pages to stones, ToSettle picks unmatched
 * stones that could hold an unassigned page, and Move and ExcludeDelivered rewrite ledger buckets
 * together with their shadow buckets. LoadedReceiptRules records one receipt discovery pass and
 * answers queries from it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CyriBex.Core;

internal static class LegacyGraveDirectory
{
    private const string ReadyPrefix = "inventory:grave-ready:";
    private const string ReleasePrefix = "inventory:grave-release:";
    internal static readonly int LegacyHash = StringExtensionMethods.GetStableHashCode("miteren.cyribex.overflow.legacy-grave-pending.v1");
    internal static readonly int LockHash = StringExtensionMethods.GetStableHashCode("miteren.cyribex.overflow.legacy-grave-lock.v1");
    private static readonly int GravePrefab = StringExtensionMethods.GetStableHashCode("Player_tombstone");
    private static bool _loaded;
    /// <summary>
    /// Per owner, each loaded stone's pending amount as read at load and its receipt source; Read
    /// reports these cached values, not the live marker.
    /// </summary>
    private static readonly Dictionary<long, Dictionary<ZDOID, (int Pending, string ReceiptSource)>> Owners = [];
    /// <summary>
    /// Stable tokens whose save-ready delivery was committed, or which a stone already carried at
    /// load; Read marks such stones Committed and Settle requires membership.
    /// </summary>
    private static readonly HashSet<long> SavedTokens = [];
    /// <summary>
    /// Release lock per stone token: the owner and lock id from a committed release delivery,
    /// checked later by RestoreCommitted.
    /// </summary>
    private static readonly Dictionary<long, (long Owner, string Token)> Releases = [];
    /// <summary>
    /// Tokens Settle has accepted, with their owner; RestoreCommitted clears the legacy marker only
    /// when the stone's current owner matches.
    /// </summary>
    private static readonly Dictionary<long, long> Settled = [];
    /// <summary>
    /// Receipt ids per owner and journal source, merged by union across Commit calls and never
    /// replaced.
    /// </summary>
    private static readonly Dictionary<long, Dictionary<string, HashSet<string>>> Receipts = [];

    internal sealed class Entry
    {
        internal ZDOID Id;
        internal Vector3 Position;
        internal long Token;
        internal int Pending;
        internal bool Committed;
        // Exactly one same-world stable source, "?" unreadable,
        // "-" more than one, or empty when this stone has none.
        internal string ReceiptSource;
    }

    internal static void Clear()
    {
        // Dropping _loaded makes Read return null until FinishLoad runs again, so callers can tell
        // an unfinished load from an owner with no graves.
        _loaded = false;
        Owners.Clear();
        SavedTokens.Clear();
        Receipts.Clear();
        Releases.Clear();
        Settled.Clear();
    }

    internal static void FinishLoad() => _loaded = true;

    internal static int Pending(int legacy, long token, int pending)
    {
        // Decodes three stone fields into a pending amount, with -1 for corrupt and 0 for nothing
        // pending. A legacy marker of 1 or below -4096 is corrupt. A marker of 0, or 2 and above,
        // defers to the pending field, which counts only while the stone has no stable token. A
        // marker from -1 to -4096 carries the amount negated. For example, legacy -3 gives 3;
        // legacy 0 with token 0 and pending 5 gives 5; the same with token 7 gives 0.
        if (legacy is 1 or < -4096) return -1;
        if (legacy >= 0) return token == 0 ? pending : 0;
        return -legacy;
    }

    internal static int Pending(ZDO stone) =>
        Pending(stone.GetInt(LegacyHash, 0), stone.GetLong(StableObjectId.Hash, 0L), stone.GetInt(InventoryPersistence.GravePendingHash, 0));

    internal static void AddLoaded(ZDO stone, long world, long owner, long token)
    {
        var pending = Pending(stone);
        // Owners with id 0 and stones with nothing pending are never tracked; Dictionary.Add
        // throws if the same stone is added twice for one owner.
        if (owner == 0 || pending == 0) return;
        if (!Owners.TryGetValue(owner, out var graves))
            Owners[owner] = graves = [];
        graves.Add(stone.m_uid, (pending, ReceiptSource(stone, world, owner)));
        // A token already present at load counts as saved, the same as a committed save-ready
        // delivery.
        if (token != 0) SavedTokens.Add(token);
    }

    internal static GraveCommitRules.Delivery Saved(long owner, long token, int pending)
    {
        // Returns null when any part is zero, so nothing is delivered for an unowned, unstamped or
        // empty stone; the token travels in the source string and Commit parses it back.
        if (owner == 0 || token == 0 || pending == 0) return null;
        return new() { Owner = owner, Source = $"{ReadyPrefix}{token.ToString(CultureInfo.InvariantCulture)}", Tokens = [] };
    }

    // The release lock is deliberately separate from save-ready.
    internal static GraveCommitRules.Delivery SavedLock(long owner, long token, string id)
    {
        // The lock id must be a 32-digit hex GUID in N format, the same form LockCommitted accepts
        // later; otherwise no delivery is built.
        if (owner == 0 || token == 0 || !Guid.TryParseExact(id, "N", out _)) return null;
        return new()
        {
            Owner = owner,
            Source = $"{ReleasePrefix}{token.ToString(CultureInfo.InvariantCulture)}",
            Tokens = [id]
        };
    }

    /// <summary>
    /// Returns true for the directory's own release and save-ready sources, even when their token
    /// fails to parse. Returns false for everything else, after keeping any journal receipts those
    /// deliveries carry.
    /// </summary>
    internal static bool Commit(GraveCommitRules.Delivery delivery)
    {
        if (delivery.Source.StartsWith(ReleasePrefix, StringComparison.Ordinal))
        {
            if (long.TryParse(delivery.Source.Substring(ReleasePrefix.Length),
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out var token) &&
                delivery.Tokens?.Length == 1)
            {
                // The release is recorded before the stone is looked up, so a stone that cannot be
                // resolved now can still have its lock cleared when RestoreCommitted runs for it
                // later.
                Releases[token] = (delivery.Owner, delivery.Tokens[0]);
                var stone = StableObjectId.Resolve(token);
                if (OwnedStone(stone, delivery.Owner)) RestoreCommitted(stone);
            }
            return true;
        }
        if (!delivery.Source.StartsWith(ReadyPrefix, StringComparison.Ordinal))
        {
            // Only non-empty receipts whose source OverflowRecoveryRules can parse are kept,
            // merged per owner and source.
            if (delivery.Tokens?.Length > 0 &&
                OverflowRecoveryRules.TrySource(delivery.Source, out _, out _, out _))
            {
                if (!Receipts.TryGetValue(delivery.Owner, out var sources))
                    Receipts[delivery.Owner] = sources = new(StringComparer.Ordinal);
                if (!sources.TryGetValue(delivery.Source, out var ids))
                    sources[delivery.Source] = ids = new(StringComparer.Ordinal);
                ids.UnionWith(delivery.Tokens);
            }
            return false;
        }
        // An unparsable save-ready token is ignored, but the delivery still counts as handled.
        if (long.TryParse(delivery.Source.Substring(ReadyPrefix.Length),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out var save))
            SavedTokens.Add(save);
        return true;
    }

    internal static Dictionary<string, string[]> ReadReceipts(long owner)
    {
        // Returns a fresh ordinal dictionary of array copies, so callers cannot change the cached
        // sets.
        if (!Receipts.TryGetValue(owner, out var sources))
            return new(StringComparer.Ordinal);
        return sources.ToDictionary(
            p => p.Key, p => p.Value.ToArray(), StringComparer.Ordinal);
    }

    private static bool OwnedStone(ZDO stone, long owner) =>
        stone != null && stone.GetPrefab() == GravePrefab &&
        stone.GetLong(ZDOVars.s_owner, 0) == owner;

    internal static bool Locked(ZDO stone) =>
        stone != null && stone.GetPrefab() == GravePrefab && !string.IsNullOrEmpty(stone.GetString(LockHash, ""));

    internal static void RestoreCommitted(ZDO stone)
    {
        // Clears whichever committed markers the directory can prove for this stone; does nothing
        // for any prefab other than a tombstone.
        if (stone.GetPrefab() != GravePrefab) return;
        // The token is the persistent StableObjectId.
        var token = StableObjectId.Read(stone);
        var owner = stone.GetLong(ZDOVars.s_owner, 0);
        var restored = false;
        // The lock is cleared only when the release was recorded for the stone's current owner and
        // the stone still holds exactly that saved GUID.
        if (Releases.TryGetValue(token, out var release) && release.Owner == owner &&
            LegacyGraveRecoveryRules.LockCommitted(stone.GetString(LockHash, ""), release.Token))
        {
            stone.Set(LockHash, "");
            restored = true;
        }
        // Zeroing the legacy marker makes Pending fall back to the pending field, which Settle has
        // already zeroed for a marker of 1.
        if (Settled.TryGetValue(token, out var settledOwner) &&
            settledOwner == owner && Pending(stone) != 0)
        {
            stone.Set(LegacyHash, 0, false);
            restored = true;
        }
        // The data revision is bumped only when a field actually changed.
        if (restored) stone.DataRevision += 8;
    }

    internal static Entry[] Read(long owner)
    {
        // Null means loading has not finished, which differs from the empty array returned for an
        // owner with no tracked graves.
        if (!_loaded) return null;
        if (!Owners.TryGetValue(owner, out var graves)) return System.Array.Empty<Entry>();
        var entries = new List<Entry>();
        foreach (var grave in graves)
        {
            var stone = ZDOMan.instance.GetZDO(grave.Key);
            // Stones that are gone, or have a changed prefab or owner, or are no longer pending
            // are skipped; the reported Pending is still the value cached at load.
            if (!OwnedStone(stone, owner) || Pending(stone) == 0) continue;
            var token = StableObjectId.Read(stone);
            entries.Add(new()
            {
                Id = grave.Key,
                Position = stone.GetPosition(),
                Pending = grave.Value.Pending,
                Token = token,
                Committed = token != 0 && SavedTokens.Contains(token),
                ReceiptSource = grave.Value.ReceiptSource
            });
        }
        return entries.ToArray();
    }

    private static string ReceiptSource(ZDO stone, long world, long owner)
    {
        // Gives "?" when the receipt ledger will not decode, "" when no same-world source exists,
        // the source itself when exactly one matches, and "-" when more match; Take(2) is enough
        // to tell one from many.
        if (!OverflowLedgerRules.TryDecode(
                stone.GetByteArray(InventoryPersistence.ReceiptHash), out var ledger))
            return "?";
        var sources = ledger.Sources(owner)
            .Where(source =>
                OverflowRecoveryRules.TrySource(source, out var sourceWorld, out _, out _) &&
                sourceWorld == world)
            .Take(2).ToArray();
        return sources.Length switch
        {
            1 => sources[0],
            0 => "",
            _ => "-"
        };
    }

    internal static void Settle(long owner, long token)
    {
        // Settles only a saved token whose stone resolves, is tracked for this owner, is still
        // owned by them and is still pending.
        if (!_loaded || !SavedTokens.Contains(token) ||
            !Owners.TryGetValue(owner, out var graves)) return;
        var stone = StableObjectId.Resolve(token);
        if (!OwnedStone(stone, owner) || !graves.ContainsKey(stone.m_uid) || Pending(stone) == 0) return;
        // On the first settle of a stone whose legacy marker is 1, which Pending reads as -1, the
        // pending field is zeroed. After RestoreCommitted then sets the marker to 0, Pending reads
        // 0 whatever the token.
        if (!Settled.ContainsKey(token) && stone.GetInt(LegacyHash, 0) == 1)
            stone.Set(InventoryPersistence.GravePendingHash, 0, false);
        // Recorded before restoring, so that RestoreCommitted finds it.
        Settled[token] = owner;
        RestoreCommitted(stone);
    }
}

internal static class LegacyGraveRecoveryRules
{
    internal sealed class Stone
    {
        internal long Token;
        // Positive amount, -1 when corrupt, or 0 when the marker is zero.
        internal int Pending;
        internal bool Ready;
        internal bool HasStablePage;
        // Same-world stable journal sources, "?" unreadable, "-" multiple,
        // or empty when it has none.
        internal string ReceiptSource;
    }

    /// <summary>
    /// Assigns each positive same-world legacy page to at most one stone token, mapping a page to 0
    /// when no single stone can be proven. Returns an empty map when there are no such pages.
    /// Returns null when any stone that could hold one is not ready, has no token or has an
    /// unreadable source, so nothing is planned on partial data.
    /// </summary>
    internal static Dictionary<string, long> Plan(
        long world, IDictionary<string, int> pages, IReadOnlyList<Stone> stones)
    {
        var legacy = pages.Where(p => p.Value > 0 &&
            OverflowRecoveryRules.TrySource(p.Key, out var sourceWorld, out _, out _) && sourceWorld == world)
            .ToArray();
        if (legacy.Length == 0) return new(StringComparer.Ordinal);
        var claimants = stones.Where(s => !s.HasStablePage &&
            legacy.Any(p => CouldHold(s, p.Key, p.Value))).ToArray();
        if (claimants.Any(s => !s.Ready || s.Token == 0 || s.ReceiptSource == "?")) return null;
        var proof = new Dictionary<string, long[]>(StringComparer.Ordinal);
        foreach (var page in legacy)
        {
            // For each page, stones that name the page as their receipt source win. Failing that,
            // a corrupt claimant that could hold the page blocks it. Otherwise, stones with the
            // same count and no receipt source are the candidates.
            var sameCount = claimants.Where(s => s.Pending == page.Value).ToArray();
            var naming = sameCount.Where(s => s.ReceiptSource == page.Key).ToArray();
            var corruptCouldHold = claimants.Any(s => s.Pending == -1 && CouldHold(s, page.Key, page.Value));
            proof.Add(page.Key, naming.Length > 0 ? naming.Select(s => s.Token).ToArray()
                : corruptCouldHold ? [] : sameCount.Where(s => string.IsNullOrEmpty(s.ReceiptSource))
                .Select(s => s.Token).ToArray());
        }
        // A page is assigned only when it has exactly one candidate and that token is a candidate
        // for no other page. For example, pages A:3 and B:3 with one unnamed stone of 3 list that
        // token twice, so both pages map to 0.
        var contenders = proof.Values.SelectMany(tokens => tokens)
            .GroupBy(token => token).ToDictionary(g => g.Key, g => g.Count());
        return proof.ToDictionary(p => p.Key, p => p.Value.Length == 1 && contenders[p.Value[0]] == 1 ? p.Value[0] : 0L,
            StringComparer.Ordinal);
    }

    internal static bool LockCommitted(string current, string saved)
    {
        // An empty or malformed saved id never matches, even when the current value is equal.
        return Guid.TryParseExact(saved, "N", out _) &&
            string.Equals(current, saved, StringComparison.Ordinal);
    }

    /// <summary>
    /// Pending -1 matches any count; a stone whose source is "-" or "?" could hold any page, while
    /// a named source must equal the page.
    /// </summary>
    private static bool CouldHold(Stone stone, string source, int count) =>
        (stone.Pending == count || stone.Pending == -1) &&
        (string.IsNullOrEmpty(stone.ReceiptSource) || stone.ReceiptSource == source ||
        stone.ReceiptSource is "-" or "?");

    internal static long[] ToSettle(IDictionary<string, long> plan,
        IDictionary<string, int> pages, IEnumerable<Stone> candidates)
    {
        // Picks stones without a stable page that no plan entry took but that could hold a page
        // the plan left at 0. The plan must come from Plan over the same pages, since pages[p.Key]
        // throws for a missing key.
        var matched = new HashSet<long>(plan.Values.Where(token => token != 0));
        return [..candidates.Where(c => !c.HasStablePage && !matched.Contains(c.Token) &&
            plan.Any(p => p.Value == 0 && CouldHold(c, p.Key, pages[p.Key])))
            .Select(c => c.Token)];
    }

    /// <summary>
    /// Moves escrow and its shadow bucket from oldSource to newSource, reading both before the old
    /// buckets are emptied. Throws before changing anything if either destination already has
    /// entries.
    /// </summary>
    internal static void Move(OverflowLedgerRules ledger, long owner, string oldSource, string newSource)
    {
        var old = ledger.Get(owner, oldSource);
        var oldShadowSource = GraveShadowRules.Source(oldSource);
        var newShadowSource = GraveShadowRules.Source(newSource);
        if (ledger.Has(owner, newSource) || ledger.Has(owner, newShadowSource))
            throw new InvalidOperationException("The grave already has escrow");
        var shadow = ledger.Get(owner, oldShadowSource);
        ledger.Replace(owner, oldSource, []);
        ledger.Replace(owner, oldShadowSource, []);
        ledger.Replace(owner, newSource, old);
        ledger.Replace(owner, newShadowSource, shadow);
    }

    internal static void ExcludeDelivered(
        OverflowLedgerRules ledger, long owner, string source, IEnumerable<string> proof)
    {
        // Drops records whose id appears in proof from the source bucket and from its shadow. A
        // bucket is rewritten only when it holds a delivered id, and an empty proof changes
        // nothing.
        var delivered = new HashSet<string>(proof, StringComparer.Ordinal);
        if (delivered.Count == 0) return;
        foreach (var bucket in new[] { source, GraveShadowRules.Source(source) })
        {
            var records = GraveShadowRules.Split(ledger.Get(owner, bucket)).ToArray();
            if (!records.Any(r => delivered.Contains(r.Id))) continue;
            ledger.Replace(owner, bucket, records.Where(r => !delivered.Contains(r.Id)));
        }
    }
}

public sealed class LoadedReceiptRules
{
    /// <summary>
    /// One token set per source, shared across every chest seen in the pass; Source replaces an
    /// earlier set instead of merging.
    /// </summary>
    private readonly Dictionary<string, HashSet<string>> _sources = new(StringComparer.Ordinal);
    private readonly HashSet<string> _chests = new(StringComparer.Ordinal);
    private readonly HashSet<string> _unreadable = new(StringComparer.Ordinal);
    private bool _ready;

    // Begin/Chest/Source/End/Unreadable are thin host adapters. Query is the
    // fail-closed authority: old, interrupted, or unreadable discovery is never
    // an empty answer, and only one complete pass may convert receipts to absence.
    public void Begin()
    {
        // Clearing _ready first keeps every query Unknown while the new pass is in progress.
        _ready = false;
        _sources.Clear();
        _chests.Clear();
        _unreadable.Clear();
    }

    public void Chest(string chest) => _chests.Add(chest);
    public void Unreadable(string chest) => _unreadable.Add(chest);
    public void Source(string source, IEnumerable<string> tokens) =>
        _sources[source] = new(tokens, StringComparer.Ordinal);
    public void End() => _ready = true;

    /// <summary>
    /// Answers each token in order. Unknown comes first, until End runs or when the chest was
    /// marked unreadable, even if that chest was never listed. Retired is for a chest not seen in
    /// the pass. Otherwise the answer is Present or Absent by the source's token set.
    /// </summary>
    public ReceiptState[] Query(string chest, string source, string[] tokens) =>
        tokens.Select(token =>
            !_ready ? ReceiptState.Unknown :
            _unreadable.Contains(chest) ? ReceiptState.Unknown :
            !_chests.Contains(chest) ? ReceiptState.Retired :
            _sources.TryGetValue(source, out var ids) && ids.Contains(token)
                ? ReceiptState.Present : ReceiptState.Absent).ToArray();
}
