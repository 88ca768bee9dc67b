/*
 * Splits records that exceed their per-record limit or lie outside the grid into ranged overflow
 * records, places them back onto free cells, and stores an OverflowLedgerRules value in a string
 * dictionary. OverflowRules checks record sets and derives a range identity from an origin and an
 * offset. Restore folds saved records into live ones and lays out the result.
 * OverflowDeliveryRules.Deliver places pending ranges and records receipts, so a range placed by
 * an earlier call is skipped on a later one. OverflowLedger reads and writes either recovery pages
 * or primary pages, moving pages aside under fresh prefixed keys instead of deleting them.
 */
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
        /// <summary>
        /// Visible holds copies of the visible input plus each newly placed chunk, Retained the
        /// chunks with no free cell, and Receipts the incoming receipts plus the range identity of
        /// each chunk placed.
        /// </summary>
        public sealed class Plan
        {
            public List<OverflowRules.Record> Visible;
            public List<OverflowRules.Record> Retained;
            public HashSet<string> Receipts;
        }
        /// <summary>
        /// Works on copies, so the caller's records are not changed. Example: pending Id "p",
        /// Offset 0, Count 100, Maximum 40 is cut into chunks at offsets 0, 40 and 80 with counts
        /// 40, 40 and 20; the first keeps the identity "p" because RangeIdentity returns the origin
        /// at offset 0.
        /// </summary>
        public static Plan Deliver(
            IEnumerable<OverflowRules.Record> visible,
            IEnumerable<OverflowRules.Record> pending,
            IEnumerable<string> receipts,
            int width, int height)
        {
            var nextVisible = visible.Select(r => r.Copy(r.Count)).ToList();
            var everyPending = pending.Select(r => r.Copy(r.Count)).ToList();
            // The returned projections are not used; these calls throw on a bad grid size, an
            // invalid record, a duplicate identity within one list, or more than MaxRecords
            // records or MaxBytes of data.
            OverflowRules.Project(nextVisible, width, height, null);
            OverflowRules.Project(everyPending, width, height, null);
            var plan = new Plan
            {
                Visible = nextVisible,
                Retained = new List<OverflowRules.Record>(),
                Receipts = new HashSet<string>(receipts, StringComparer.Ordinal)
            };
            if (plan.Receipts.Any(s => string.IsNullOrEmpty(s) || s.Length > 128) ||
                plan.Receipts.Count > 4096)
                throw new InvalidOperationException(
                    "Invalid overflow receipts");
            // Cells are numbered row-major as Y * width + X, so with width 10, X 3 and Y 2 is cell
            // 23; visible records outside the grid claim no cell.
            var occupied = new HashSet<int>(nextVisible
                .Where(r => r.X < width && r.Y < height)
                .Select(r => r.Y * width + r.X));
            // Counts chunks across all pending records, so one call throws once it reaches chunk
            // 4097.
            int splits = 0;
            foreach (var record in everyPending)
            {
                int capacity = Math.Min(
                    65535, record.Maximum);
                for (int copied = 0; copied < record.Count;)
                {
                    if (++splits > 4096)
                        throw new InvalidOperationException(
                            "Overflow delivery split limit exceeded");
                    var split = record.Copy(
                        Math.Min(record.Count - copied, capacity));
                    // A chunk of a record that is already a range keeps that range's origin and
                    // adds to its offset, so identities stay relative to the first record.
                    split.Origin = record.Origin ?? record.Id;
                    split.Offset = checked(record.Offset + copied);
                    split.Id = OverflowRules.RangeIdentity(
                        split.Origin, split.Offset);
                    copied += split.Count;
                    // Passing back the returned Receipts with the same pending records skips
                    // chunks already placed; copied has already advanced, so the next chunk still
                    // starts after the skipped one.
                    if (plan.Receipts.Contains(split.Id)) continue;
                    // The chunk's own cell is used when it is inside the grid and free, and the
                    // loop below then exits at once; otherwise the scan takes the lowest free cell
                    // from 0.
                    int ordinal = split.X < width && split.Y < height &&
                        !occupied.Contains(split.Y * width + split.X) ?
                        split.Y * width + split.X : 0;
                    for (; ordinal < width * height; ordinal++)
                        if (!occupied.Contains(ordinal)) break;
                    // A retained chunk keeps its range identity and gets no receipt, so a later
                    // call can still place it.
                    if (ordinal >= width * height)
                    {
                        plan.Retained.Add(split);
                        continue;
                    }
                    // The visible identity is hashed from the range identity, so the same chunk
                    // gets the same visible identity on every run, while the receipt keeps the
                    // range identity the check above compares.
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
        /// Returns the 64-character lowercase hex SHA-256 of the UTF-8 text id:offset; unlike
        /// RangeIdentity it hashes at offset 0 too instead of returning the input.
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
        /// <summary>
        /// Keys are compared by reference and held weakly, so an identity lives only as long as its
        /// item and two equal but distinct objects get separate identities.
        /// </summary>
        private readonly ConditionalWeakTable<object, Identity> _items =
            new ConditionalWeakTable<object, Identity>();
        public string For(object item) => _items.GetValue(item, _ =>
            new Identity { Value = Guid.NewGuid().ToString("N") }).Value;
        public void Bind(object item, string identity)
        {
            if (string.IsNullOrEmpty(identity) || identity.Length > 128)
                throw new ArgumentException("Invalid overflow identity");
            // ConditionalWeakTable.Add throws for a key already present, so any existing entry is
            // removed first.
            _items.Remove(item);
            _items.Add(item, new Identity { Value = identity });
        }
    }
    public static class OverflowLedger
    {
        /// <summary>
        /// Throws InvalidDataException wherever TryRead would return false.
        /// </summary>
        public static OverflowLedgerRules Read(IDictionary<string, string> customData)
        {
            if (!TryRead(customData, out var ledger))
                throw new InvalidDataException("Invalid overflow character pages");
            return ledger;
        }
        /// <summary>
        /// A key equal to RecoveryPrefix marks recovery pages; when present, only keys under the
        /// prefix are read, marker dropped and prefix cut off, and primary pages are ignored even
        /// if they would read.
        /// </summary>
        public static bool TryRead(IDictionary<string, string> customData,
            out OverflowLedgerRules ledger)
        {
            if (customData.ContainsKey(OverflowLedgerRules.RecoveryPrefix))
                return OverflowLedgerRules.TryReadCharacter(
                    customData.Where(p => p.Key.StartsWith(
                        OverflowLedgerRules.RecoveryPrefix,
                        StringComparison.Ordinal) &&
                        p.Key != OverflowLedgerRules.RecoveryPrefix
                    ).ToDictionary(
                        p => p.Key.Substring(OverflowLedgerRules.RecoveryPrefix.Length),
                        p => p.Value), out ledger);
            return OverflowLedgerRules.TryReadCharacter(
                customData, out ledger);
        }

        public static void Write(IDictionary<string, string> customData,
            OverflowLedgerRules ledger)
        {
            // While recovery pages exist every write goes to them, leaving the primary pages
            // untouched.
            if (customData.ContainsKey(OverflowLedgerRules.RecoveryPrefix))
            {
                WriteRecovery(customData, ledger);
                return;
            }
            // Keys under UnreadablePrefix are copied into the values, so pages set aside earlier
            // reach RestoreCharacter with the ledger's pages.
            var values = ledger.CharacterPages();
            foreach (var page in customData.Where(p => p.Key.StartsWith(
                OverflowLedgerRules.UnreadablePrefix, StringComparison.Ordinal)))
                values[page.Key] = page.Value;
            OverflowLedgerRules.RestoreCharacter(customData, values);
        }

        /// <summary>
        /// Recovery pages that do not read are first copied, marker included, under
        /// UnreadablePrefix plus a fresh GUID and a colon; then all recovery keys are replaced by
        /// the ledger's pages and the marker "1". A primary ledger that still reads is moved aside
        /// the same way; the fresh GUID keeps each moved set apart from earlier ones.
        /// </summary>
        public static void WriteRecovery(IDictionary<string, string> customData,
            OverflowLedgerRules ledger)
        {
            var values = ledger.CharacterPages();
            if (customData.ContainsKey(OverflowLedgerRules.RecoveryPrefix) &&
                !TryRead(customData, out _))
            {
                string unreadablePrefix = OverflowLedgerRules.UnreadablePrefix +
                    Guid.NewGuid().ToString("N") + ":";
                // ToArray fixes the entries first, because changing a Dictionary while enumerating
                // it throws.
                foreach (var page in customData.Where(p => p.Key.StartsWith(
                    OverflowLedgerRules.RecoveryPrefix,
                    StringComparison.Ordinal)).ToArray())
                    customData[unreadablePrefix + page.Key] = page.Value;
            }
            foreach (var key in customData.Keys.Where(k =>
                k.StartsWith(OverflowLedgerRules.RecoveryPrefix,
                    StringComparison.Ordinal)).ToArray())
                customData.Remove(key);
            customData[OverflowLedgerRules.RecoveryPrefix] = "1";
            foreach (var page in values)
                customData[OverflowLedgerRules.RecoveryPrefix + page.Key] =
                    page.Value;
            var shadowPages = customData.Where(p =>
                p.Key == OverflowLedgerRules.Key ||
                p.Key.StartsWith(OverflowLedgerRules.ShadowPagePrefix,
                StringComparison.Ordinal)).ToArray();
            // Shadow pages that do not read stay in place; only a readable set is moved.
            if (shadowPages.Length > 0 &&
                OverflowLedgerRules.TryReadCharacter(
                    shadowPages.ToDictionary(p => p.Key, p => p.Value),
                    out _))
            {
                string unreadablePrefix = OverflowLedgerRules.UnreadablePrefix +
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

namespace CyriBex.Core
{
using System.Collections.Generic; using System.Linq;
public static class OverflowRules
{
    /// <summary>
    /// MaxBytes caps both one record's Data and the total Data of a set.
    /// </summary>
    public const int MaxRecords=4096; public const int MaxBytes=8*1024*1024;
    public sealed class Record { public string Id,Origin; public int Offset,X,Y,Count,Maximum; public byte[] Data; public string NativeTag;
        /// <summary>
        /// Copies every field but Count, which it sets, and NativeTag, which stays null; Data
        /// refers to the same array.
        /// </summary>
        public Record Copy(int count){return new Record{Id=Id,Origin=Origin,Offset=Offset,X=X,Y=Y,Count=count,Maximum=Maximum,Data=Data};} }
    public sealed class Projection { public readonly List<Record> Visible=new(),Overflow=new(); }
    /// <summary>
    /// Offset + Count is summed as long so the check cannot wrap; X and Y must lie in 0..254.
    /// </summary>
    static void Validate(Record item)
    { if(item==null||string.IsNullOrEmpty(item.Id)||item.Id.Length>128||item.Count<=0||item.Maximum<1||item.X<0||item.X>254||item.Y<0||item.Y>254||item.Data==null||item.Data.Length>MaxBytes||item.Offset<0||(long)item.Offset+item.Count>int.MaxValue||(item.Origin!=null&&(item.Origin.Length==0||item.Origin.Length>128))) throw new System.InvalidOperationException("Invalid inventory overflow record; original save must be retained"); }
    /// <summary>
    /// Checks a whole record set on the largest grid, where every valid cell lies inside.
    /// </summary>
    public static Projection Project(IEnumerable<Record> records)=>Project(records,255,255);
    /// <summary>
    /// Each record keeps min(Count, 65535, limit) visible, where limit comes from maximum or else
    /// Maximum, and none when outside the grid; the rest becomes one Overflow range. Example with
    /// Offset 0 and no Origin: Id "a", Count 100, limit 64 gives 64 visible and 36 overflow at
    /// offset 64 with Id RangeIdentity("a", 64); outside the grid all 100 overflow and keep Id "a".
    /// </summary>
    public static Projection Project(IEnumerable<Record> records,int width,int height,System.Func<Record,int> maximum=null)
    {Dimensions(width,height); var p=new Projection(); var ids=new HashSet<string>(); long bytes=0;
        foreach(var item in records){Validate(item);bytes+=item.Data.Length;if(!ids.Add(item.Id)||ids.Count>MaxRecords)throw new System.InvalidOperationException("Duplicate or excessive inventory overflow records");if(bytes>MaxBytes)throw new System.InvalidOperationException("Inventory overflow byte limit exceeded"); int limit=maximum==null?item.Maximum:maximum(item);if(limit<1)throw new System.InvalidOperationException("Invalid overflow projection maximum"); int visible=item.X<width&&item.Y<height?System.Math.Min(item.Count,System.Math.Min(65535,limit)):0;
            if(visible>0)p.Visible.Add(item.Copy(visible)); if(visible<item.Count){var extra=item.Copy(item.Count-visible);extra.Origin=item.Origin??item.Id;extra.Offset=checked(item.Offset+visible);extra.Id=RangeIdentity(extra.Origin,extra.Offset);p.Overflow.Add(extra);}}
        return p;
    }
    /// <summary>
    /// Folds the saved ledger into copies of the live rows, cuts rows to their maximum, gives each
    /// first row its own cell when free and allowed, and puts the remaining rows into the lowest
    /// free allowed cells.
    /// </summary>
    public static List<Record> Restore(IEnumerable<Record> visible,List<Record> ledger,System.Func<Record,int> maximum,int width,int height,
        System.Func<Record,bool> canMerge=null,System.Func<Record,int,int,bool> canPlace=null,System.Func<Record,Record,bool> canCombine=null)
    {Dimensions(width,height);if(ledger.Count>MaxRecords)throw new System.InvalidOperationException("Inventory overflow record limit exceeded");
        var live=visible.Select(i=>{Validate(i);return i.Copy(i.Count);}).ToList(); if(live.Count>MaxRecords)throw new System.InvalidOperationException("Inventory overflow record limit exceeded"); var liveIds=new HashSet<string>(live.Select(i=>i.Id)); if(liveIds.Count!=live.Count)throw new System.InvalidOperationException("Duplicate inventory record identity");
        // A row merges into the first earlier row canCombine accepts, with canMerge required of
        // both when given; checked addition throws past int.MaxValue.
        if(canCombine!=null){var combinedRows=new List<Record>();foreach(var item in live){var existing=combinedRows.Find(r=>canCombine(r,item)&&(canMerge==null||(canMerge(r)&&canMerge(item))));if(existing==null)combinedRows.Add(item);else existing.Count=checked(existing.Count+item.Count);}live=combinedRows;}
        var ids=new HashSet<string>();long bytes=live.Sum(i=>(long)i.Data.Length);if(bytes>MaxBytes)throw new System.InvalidOperationException("Inventory overflow byte limit exceeded");
        foreach(var saved in ledger){Validate(saved);if(!ids.Add(saved.Id))throw new System.InvalidOperationException("Duplicate inventory escrow identity");bytes+=saved.Data.Length;if(bytes>MaxBytes)throw new System.InvalidOperationException("Inventory overflow byte limit exceeded");
            // Only the first live row at the same cell whose Data has equal bytes, or which
            // canCombine accepts, receives the saved count.
            var target=live.Find(i=>i.X==saved.X&&i.Y==saved.Y&&(i.Data.SequenceEqual(saved.Data)||(canCombine!=null&&canCombine(i,saved)))&&(canMerge==null||(canMerge(i)&&canMerge(saved))));
            if(target!=null)target.Count=checked(target.Count+saved.Count);
            else{var restored=saved.Copy(saved.Count);restored.Id=Unique(restored.Id,liveIds);live.Add(restored);if(live.Count>MaxRecords)throw new System.InvalidOperationException("Inventory overflow record limit exceeded");}}
        var occupied=new HashSet<int>();var normal=new List<Record>();var placed=new List<Record>();
        // maximum is clamped into 1..65535. Example: Count 150 with limit 64 gives a first row of
        // 64, then parts of 64 at offset +64 and 22 at offset +128.
        foreach(var item in live){int limit=System.Math.Max(1,System.Math.Min(65535,maximum(item))); var row=item.Copy(System.Math.Min(item.Count,limit));
            // occupied.Add runs last, so a cell is claimed only when the row is inside and
            // allowed; a second row on a claimed cell goes to normal.
            if(item.X<width&&item.Y<height&&(canPlace==null||canPlace(row,item.X,item.Y))&&occupied.Add(item.Y*width+item.X))placed.Add(row);else normal.Add(row);
            int rest=item.Count-row.Count; while(rest>0){if(placed.Count+normal.Count>=MaxRecords)throw new System.InvalidOperationException("Inventory overflow record limit exceeded");var part=item.Copy(rest);part.Origin=item.Origin??item.Id;part.Offset=checked(item.Offset+item.Count-rest);part.Id=Unique(RangeIdentity(part.Origin,part.Offset),liveIds);part.Count=System.Math.Min(rest,System.Math.Max(1,System.Math.Min(65535,maximum(part))));normal.Add(part);rest-=part.Count;}}
        var relocation=new List<Record>();
        foreach(var item in normal){int slot=0;for(;slot<width*height&&(occupied.Contains(slot)||(canPlace!=null&&!canPlace(item,slot%width,slot/width)));slot++){}
            if(slot>=width*height){relocation.Add(item);continue;}
            item.X=slot%width;item.Y=slot/width;occupied.Add(slot);placed.Add(item);}
        // The caller's ledger list is refilled in place with the rows that found no cell.
        ledger.Clear();ledger.AddRange(relocation);
        return placed;
    }
    static void Dimensions(int width,int height){if(width<1||width>255||height<1||height>255)throw new System.InvalidOperationException("Invalid inventory overflow dimensions");}
    /// <summary>
    /// Offset 0 returns the origin, so a range starting a record keeps its identity; other offsets
    /// hash origin:offset with invariant digits, so the culture does not change the result.
    /// </summary>
    public static string RangeIdentity(string origin,int offset) {
        if(offset==0)return origin;
        using(var hash=System.Security.Cryptography.SHA256.Create())return System.BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(origin+":"+offset.ToString(System.Globalization.CultureInfo.InvariantCulture)))).Replace("-","").ToLowerInvariant();
    }
    /// <summary>
    /// The returned identity is added to ids, so later calls see it as taken.
    /// </summary>
    static string Unique(string id,HashSet<string> ids){if(ids.Add(id))return id;string fresh;do fresh=System.Guid.NewGuid().ToString("N");while(!ids.Add(fresh));return fresh;}
}
}
