/*
 * Splits a player's inventory records between a visible grid that is serialized and an overflow
 * ledger kept in the character's string dictionary, and merges them back on load. Save paths build
 * a plan of visible and overflow records and lay out or restore what fits. They then either write
 * the ledger directly or store it as hash-stamped pages beside the base ledger, through SaveLive
 * or the cutoff writers. Read paths check those stamps with PageRevision before trusting any page.
 * Geometry, stored as "width:baseRows:bagRows", records the grid a whole-format save used, so
 * later loads can remap rows or hold them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace CyriBex.Core;

public static class PlayerInventoryRules {
    public const string Source = "inventory:player";
    /// <summary>
    /// Live-page marker, valued "owner:baseHash:pageHash", with pages under this key plus ":". This
    /// key and CutoffKey both start with the prefix PageRevision skips, so these entries never feed
    /// their own hashes.
    /// </summary>
    internal const string LivePageKey = "miteren.cyribex.overflow.v1.unreadable:live-player.v1";
    /// <summary>
    /// Cutoff marker, valued "owner:pageHash", with its pages under this key plus ":".
    /// </summary>
    internal const string CutoffKey = "miteren.cyribex.overflow.v1.unreadable:live-cutoff.v1";
    /// <summary>
    /// Unverifiable cutoffs are copied under this prefix plus a fresh GUID. It does not start with
    /// CutoffKey, so ClearCutoff leaves these archives in place, and while they exist TryReadLive
    /// treats the base ledger as unreadable.
    /// </summary>
    const string DamagedCutoffPrefix = "miteren.cyribex.overflow.v1.unreadable:damaged-cutoff:";
    public const string FormatKey = "mw.inventory.save";
    public const string WholeFormat = "whole:2";
    public const string GeometryKey = "mw.inventory.geometry";

    internal static Dictionary<string,string> CaptureCharacter(IDictionary<string,string> character) {
        var snapshot = OverflowLedgerRules.CaptureCharacter(character);
        // The ledger snapshot also carries the whole-format stamp and geometry when they are
        // present.
        foreach (var key in new[]{FormatKey,GeometryKey})
            if (character.TryGetValue(key,out var value)) snapshot[key] = value;
        return snapshot;
    }
    internal static void RestoreCharacter(IDictionary<string,string> character, IDictionary<string,string> snapshot) {
        // Both keys are removed before the ledger restore, so the current stamp does not survive
        // unless the delegated call writes one back from the snapshot.
        character.Remove(FormatKey); character.Remove(GeometryKey);
        OverflowLedgerRules.RestoreCharacter(character, snapshot);
    }
    internal static bool Whole(IDictionary<string,string> character) => character.TryGetValue(FormatKey,out var value) && value == WholeFormat;
    internal static Geometry SavedGeometry(IDictionary<string,string> character) {
        // A missing key and malformed text both throw InvalidOperationException, as does the
        // Geometry constructor for out-of-range numbers. "8:4:6" gives width 8, 4 base rows and 6
        // bag rows, while "8:4" or "8:4:2" throws.
        if (!character.TryGetValue(GeometryKey,out var value)) throw new InvalidOperationException("Missing player save geometry");
        var parts = value.Split(':');
        if (parts.Length != 3 ||
            !int.TryParse(parts[0],out var width) ||
            !int.TryParse(parts[1],out var baseRows) ||
            !int.TryParse(parts[2],out var bagRows))
            throw new InvalidOperationException("Invalid player save geometry");
        return new Geometry(width,baseRows,bagRows);
    }
    internal static OverflowRules.Projection WholeSnapshot(IEnumerable<OverflowRules.Record> items, OverflowLedgerRules pending, long owner, Geometry geometry, int nativeRows, Func<OverflowRules.Record,bool> native, Func<OverflowRules.Record,Tuple<int,int>> dedicated) {
        var plan=new OverflowRules.Projection();
        foreach (var item in items) {
            OverflowRules.Record r=item.Copy(item.Count);
            // A copy stays visible only if it meets every test: within the plain-save column limit
            // and the width, within nativeRows and BaseRows, no dedicated cell, accepted by
            // native, and a count fitting both 65535 and its Maximum. Anything else overflows.
            // With nativeRows 4 and BaseRows 3, a record at Y 3 overflows. native is called
            // directly, so it must not be null here.
            if (r.X<Math.Min(PlainSaveRules.Columns,geometry.Width)&&r.Y<Math.Min(nativeRows,geometry.BaseRows)&&(dedicated==null||dedicated(r)==null)&&native(r)&&r.Count<=Math.Min(ushort.MaxValue,r.Maximum)) plan.Visible.Add(r); else plan.Overflow.Add(r);
        }
        // Records the ledger already holds for this owner queue behind the new overflow, and both
        // are projected together.
        plan.Overflow.AddRange(pending.Get(owner,Source));
        OverflowRules.Project(plan.Visible.Concat(plan.Overflow));
        return plan;
    }
    /// <summary>
    /// Free cells are looked up over the same clamped area that WholeSnapshot treats as visible.
    /// </summary>
    static List<KeyValuePair<int,int>> BagCells(List<OverflowRules.Record> visible, Geometry geometry, int nativeRows) =>
        PlainSaveRules.FreeCells(visible,Math.Min(PlainSaveRules.Columns,geometry.Width),Math.Min(nativeRows,geometry.BaseRows));
    internal static T SaveWhole<T>(IEnumerable<OverflowRules.Record> items, OverflowLedgerRules pending, long owner, Geometry geometry, int nativeRows, IDictionary<string,string> character, Func<List<OverflowRules.Record>,T> serialize, Func<OverflowRules.Record,bool> native, Func<OverflowRules.Record,Tuple<int,int>> dedicated=null, Func<OverflowRules.Record,PlainSaveRules.Place> place=null) {
        // The clone keeps the caller's ledger unchanged, and the geometry check further down still
        // reads the original to learn whether overflow was already held.
        var next=pending.Clone();
        var plan=WholeSnapshot(items,pending,owner,geometry,nativeRows,native,dedicated);
        var layout=PlainSaveRules.Lay(plan.Overflow,nativeRows,place,plan.Visible.Count,BagCells(plan.Visible,geometry,nativeRows));
        next.Replace(owner,Source,layout.Kept);
        // serialize runs before any character key is written, so if it throws the dictionary is
        // left as it was.
        T value=serialize(plan.Visible.Concat(layout.Pieces).ToList());
        OverflowLedger.Write(character,next);
        ClearLivePage(character);
        // Whole is checked before the format stamp below is written. When overflow was held and
        // the character was already whole, the bag is widened to cover the saved bag's rows beyond
        // its base: current 8:4:4 with saved 8:3:6 gives max(4, 4+6-3) = 7 bag rows.
        if (pending.Has(owner,Source)&&Whole(character)) {
            var saved=SavedGeometry(character);
            geometry=new Geometry(geometry.Width,geometry.BaseRows,Math.Max(geometry.BagRows,geometry.BaseRows+saved.BagRows-saved.BaseRows));
        }
        character[FormatKey]=WholeFormat; character[GeometryKey]=geometry.ToString();
        return value;
    }
    internal static T SaveWholeDeferred<T>(IEnumerable<OverflowRules.Record> items, OverflowLedgerRules pending, long owner, bool readable, IDictionary<string,string> character, Func<List<OverflowRules.Record>,T> serialize, Geometry geometry=null, int nativeRows=4, Func<OverflowRules.Record,bool> native=null, Func<OverflowRules.Record,Tuple<int,int>> dedicated=null, Func<OverflowRules.Record,PlainSaveRules.Place> place=null) {
        var next=pending.Clone();
        // A null geometry falls back to 8:4:4 and a null native accepts every record; the bag-cell
        // lookup rebuilds the same default.
        var plan=WholeSnapshot(items,pending,owner,geometry??new Geometry(8,4,4),nativeRows,native??(_=>true),dedicated);
        var layout=PlainSaveRules.Lay(plan.Overflow,nativeRows,place,plan.Visible.Count,BagCells(plan.Visible,geometry??new Geometry(8,4,4),nativeRows));
        next.Replace(owner,Source,layout.Kept);
        plan.Visible.AddRange(layout.Pieces);
        // If the stored geometry parses and its base row count differs from the one passed in, it
        // is overwritten. One that does not parse is left as it was. Unlike SaveWhole, FormatKey
        // is not written.
        if (Whole(character)&&geometry!=null) {
            Geometry saved=null; try { saved=SavedGeometry(character); } catch (InvalidOperationException) {}
            if (saved!=null&&geometry.BaseRows!=saved.BaseRows) character[GeometryKey]=geometry.ToString();
        }
        if (readable) return SaveLive(()=>serialize(plan.Visible),character,next,owner);
        var value=serialize(plan.Visible);
        var pages=next.CharacterPages();
        // TryReadCutoff also succeeds when there is neither a marker nor any pages, so nothing is
        // archived for a character without a cutoff. A new GUID for each archive keeps repeated
        // damaged saves from overwriting one another.
        if (!TryReadCutoff(character,owner,out _)) {
            var prefix=DamagedCutoffPrefix+Guid.NewGuid().ToString("N")+":";
            foreach (var pair in character.Where(p=>p.Key==CutoffKey||p.Key.StartsWith(CutoffKey+":",StringComparison.Ordinal)).ToArray()) character[prefix+pair.Key]=pair.Value;
        }
        ClearCutoff(character);
        // The marker binds the owner to the hash of exactly these pages; TryReadCutoff recomputes
        // it and rejects the pages on any mismatch.
        character[CutoffKey]=owner.ToString(CultureInfo.InvariantCulture)+":"+PageRevision(pages);
        foreach (var pair in pages) character[CutoffKey+":"+pair.Key]=pair.Value;
        return value;
    }
    internal static void RemapRows(OverflowLedgerRules ledger, long owner, Geometry from, Geometry to) => ledger.Replace(owner,Source,ledger.Get(owner,Source).Select(r=>{
        // Rows inside the old base keep their place, while later rows shift by the base-row
        // difference, clamped to 0..LastRow. Going from 4 to 6 base rows moves Y 5 to 7 and leaves
        // Y 2 at 2.
        if (r.Y>=from.BaseRows) r.Y=Math.Min(PlainSaveRules.LastRow,Math.Max(0,r.Y+to.BaseRows-from.BaseRows));
        return r;
    }));
    internal static Geometry Align(OverflowLedgerRules pending, long owner, Geometry held, Geometry current) {
        // Remapping happens only when both ledger and held geometry exist, the base rows changed,
        // and the owner has held records. The current geometry is returned in every case.
        if (pending!=null&&held!=null&&held.BaseRows!=current.BaseRows&&pending.Has(owner,Source)) RemapRows(pending,owner,held,current);
        return current;
    }
    internal static List<OverflowRules.Record> LoadWhole(OverflowLedgerRules pending, long owner, IEnumerable<OverflowRules.Record> visible, Func<OverflowRules.Record,int> maximum, Func<List<OverflowRules.Record>,PlayerPlacementRules> placement, Geometry geometry, Action<OverflowRules.Record> normalizeSplit=null, Geometry savedGeometry=null) {
        var input=visible.Concat(pending.Get(owner,Source)).Select(r=>r.Copy(r.Count)).ToList();
        var originalIds=new HashSet<string>(input.Select(r=>r.Id));
        // Without a placement factory, the default policy spans the full width and bag rows.
        var policy=placement?.Invoke(input)??new PlayerPlacementRules(geometry.Width,geometry.BagRows);
        OverflowRules.Project(input);
        // savedRows is the saved bag's row bound, moved onto the current base. With current 8:4:5
        // and saved 8:4:7 it is 7, so rows 5 and 6 existed then but not now.
        var savedRows = savedGeometry==null ? geometry.BagRows : geometry.BaseRows + savedGeometry.BagRows-savedGeometry.BaseRows;
        // Records in those rows that the policy cannot place are held back with their coordinates
        // unchanged instead of being restored.
        var remaining = input.Where(r => r.Y >= geometry.BagRows && r.Y < savedRows && !policy.CanPlace(r,r.X,r.Y)).ToList();
        var pend=new List<OverflowRules.Record>();
        // The rest are restored with height 255 and the policy's cell test; whatever does not fit
        // lands in pend.
        var loaded=OverflowRules.Restore(input.Except(remaining),pend,r=>policy.Maximum(r,maximum(r)),geometry.Width,255,null,policy.CanPlace);
        // A record whose Id was not in the input is a new split piece, and each one, pending or
        // placed, goes through normalizeSplit when it is given.
        foreach (var r in pend.Concat(loaded).Where(r=>!originalIds.Contains(r.Id))) if (normalizeSplit!=null) normalizeSplit(r);
        pend.AddRange(remaining);
        pending.Replace(owner, Source, pend);
        return loaded;
    }
    internal static List<T> Preview<T>(IDictionary<string,string> character, long owner, Func<OverflowRules.Record,T> resolve, Func<T,bool> worn) where T:class {
        var result=new List<T>();
        // An empty list comes back unless the character is whole and TryReadLive reports a
        // readable base, so a cutoff-only ledger is never previewed.
        if (!Whole(character)||!TryReadLive(character,owner,out var ledger)) return result;
        // A record that makes resolve throw is skipped, so one bad record does not hide the
        // others.
        foreach (var r in ledger.Get(owner,Source)) try { var item=resolve(r); if (item!=null&&worn(item)) result.Add(item); } catch (Exception) {}
        return result;
    }
    internal static void InstallWhole<T>(IList<OverflowRules.Record> records, IList<T> items, Func<OverflowRules.Record,int> order, Action<IEnumerable<T>> replace, Action<T> equip, Action resize) {
        // Records and items pair by index, so items needs at least as many entries as records.
        // OrderBy is stable, so equal ranks keep their input order.
        var pairs=Enumerable.Range(0,records.Count).Select(i=>new {Item=items[i],Rank=order(records[i])}).OrderBy(p=>p.Rank).ToList();
        var bag=pairs.Where(p=>p.Rank<2).Select(p=>p.Item).ToList();
        // Ranks below 2 are installed and equipped first, then resize runs, and only then is the
        // full ranked list installed.
        replace(bag); foreach (var item in bag) equip(item); resize(); replace(pairs.Select(p=>p.Item));
    }
    public static bool TryHeldStackCount(OverflowLedgerRules ledger, long owner, bool readable, out int stacks) {
        // stacks is 0 whenever false is returned; on success it counts ledger records, not item
        // units.
        stacks=0; if (!readable||ledger==null||!OverflowLedgerRules.OwnerKnown(owner)) return false;
        stacks=ledger.Get(owner,Source).Count; return true;
    }
    static string PageRevision(IDictionary<string,string> character) {
        using var buffer=new MemoryStream();
        using var writer=new BinaryWriter(buffer,Encoding.UTF8);
        using var digest=SHA256.Create();
        // Only entries kept by CaptureCharacter are hashed, minus the overflow-namespace keys, in
        // ordinal key order, so enumeration order cannot change the result. BinaryWriter
        // length-prefixes each string, so the pair "ab","c" hashes differently from "a","bc".
        foreach (var p in OverflowLedgerRules.CaptureCharacter(character).Where(kv=>!kv.Key.StartsWith("miteren.cyribex.overflow.v1.unreadable:",StringComparison.Ordinal)).OrderBy(kv=>kv.Key,StringComparer.Ordinal)) { writer.Write(p.Key); writer.Write(p.Value); }
        writer.Flush();
        return Convert.ToBase64String(digest.ComputeHash(buffer.ToArray()));
    }
    internal static void ClearLivePage(IDictionary<string,string> character) {
        foreach (var key in character.Keys.Where(k=>k==LivePageKey||k.StartsWith(LivePageKey+":",StringComparison.Ordinal)).ToArray()) character.Remove(key);
        ClearCutoff(character);
    }
    static void ClearCutoff(IDictionary<string,string> character) {
        foreach (var key in character.Keys.Where(k=>k==CutoffKey||k.StartsWith(CutoffKey+":",StringComparison.Ordinal)).ToArray()) character.Remove(key);
    }
    static bool TryReadCutoff(IDictionary<string,string> character, long owner, out OverflowLedgerRules ledger) {
        ledger=new OverflowLedgerRules();
        // Page names are the text after CutoffKey and ":", the same names CharacterPages produced
        // when writing, so the recomputed hash covers the same keys.
        var pages=character.Where(p=>p.Key.StartsWith(CutoffKey+":",StringComparison.Ordinal)).ToDictionary(p=>p.Key.Substring(CutoffKey.Length+1),p=>p.Value);
        bool markerPresent=character.TryGetValue(CutoffKey,out var marker);
        // A missing marker is accepted only when there are no pages either, which yields an empty
        // ledger; pages without a marker fail.
        if (!markerPresent) return pages.Count==0;
        return marker==owner.ToString(CultureInfo.InvariantCulture)+":"+PageRevision(pages)&&OverflowLedgerRules.TryReadCharacter(pages,out ledger);
    }
    internal static T SaveSafeLive<T>(IEnumerable<OverflowRules.Record> items, OverflowLedgerRules pending, long owner, int width, int height, bool readable, IDictionary<string,string> character, Func<List<OverflowRules.Record>,T> serialize, Func<OverflowRules.Record,Tuple<int,int>> dedicated=null, string source=Source, Func<OverflowRules.Record,bool> native=null) {
        // Save runs against an empty ledger, so only the given items are projected. Its overflow
        // is read from Source and then appended to the caller's source rather than replacing what
        // is pending there.
        var persisted=new OverflowLedgerRules();
        var plan=Save(persisted,owner,items,width,height,null,Source,true,dedicated,native);
        var next=pending.Clone();
        next.Replace(owner,source,next.Get(owner,source).Concat(persisted.Get(owner,Source)));
        if (readable) return SaveLive(()=>serialize(plan.Visible),character,next,owner);
        var value=serialize(plan.Visible);
        var pages=next.CharacterPages();
        // A malformed older cutoff must never become the authority for this save. Keep
        // its pages under a damaged-cutoff prefix for recovery, then replace the active
        // cutoff with the coherent pending inventory.
        if (!TryReadCutoff(character,owner,out _)) {
            var prefix=DamagedCutoffPrefix+Guid.NewGuid().ToString("N")+":";
            foreach (var pair in character.Where(p=>p.Key==CutoffKey||p.Key.StartsWith(CutoffKey+":",StringComparison.Ordinal)).ToArray()) character[prefix+pair.Key]=pair.Value;
        }
        ClearCutoff(character);
        character[CutoffKey]=owner.ToString(CultureInfo.InvariantCulture)+":"+PageRevision(pages);
        foreach (var pair in pages) character[CutoffKey+":"+pair.Key]=pair.Value;
        return value;
    }
    internal static T SaveLive<T>(Func<T> serialize, IDictionary<string,string> character, OverflowLedgerRules pending, long owner) {
        // serialize runs first; if it throws, no key is written.
        var result=serialize();
        if (pending!=null) {
            var pages=pending.CharacterPages();
            // The base hash is taken before the live keys are replaced, which is harmless because
            // PageRevision skips them. Any later change to the hashed base entries makes
            // TryReadBase reject these pages. Clearing also drops any cutoff.
            var marker=owner.ToString(CultureInfo.InvariantCulture)+":"+PageRevision(character)+":"+PageRevision(pages);
            ClearLivePage(character);
            character[LivePageKey]=marker;
            foreach (var p in pages) character[LivePageKey+":"+p.Key]=p.Value;
        }
        return result;
    }
    internal static bool TryReadLive(IDictionary<string,string> character, long owner, out OverflowLedgerRules ledger, OverflowLedgerRules liveCutoff=null, Action<OverflowLedgerRules> import=null) {
        // Any damaged-cutoff archive marks the base unreadable even if its stamps check out.
        bool baseReadable=TryReadBase(character,owner,out var baseLedger) && !character.Keys.Any(k=>k.StartsWith(DamagedCutoffPrefix,StringComparison.Ordinal));
        // A cutoff that fails to verify fails the whole read with an empty ledger, whatever the
        // base holds.
        if (!TryReadCutoff(character,owner,out var current)) { ledger=new OverflowLedgerRules(); return false; }
        if (baseReadable&&import!=null) import(baseLedger);
        // A supplied liveCutoff replaces the stored cutoff and is not passed to import.
        if (liveCutoff!=null) current=liveCutoff;
        else if (import!=null) import(current);
        // With a readable base, cutoff records are appended to the base ledger source by source.
        // Otherwise the cutoff ledger alone is returned while the method still reports false.
        ledger=baseReadable ? baseLedger : current;
        if (baseReadable) foreach (var source in current.Sources(owner)) ledger.Replace(owner,source,ledger.Get(owner,source).Concat(current.Get(owner,source)));
        return baseReadable;
    }
    static bool TryReadBase(IDictionary<string,string> character, long owner, out OverflowLedgerRules ledger) {
        if (!OverflowLedger.TryRead(character,out ledger)) return false;
        // Without a live marker, the ledger read above stands as long as there are no live pages
        // without a marker.
        if (!character.TryGetValue(LivePageKey,out var marker)) return !character.Keys.Any(k=>k.StartsWith(LivePageKey+":",StringComparison.Ordinal));
        var pages=character.Where(p=>p.Key.StartsWith(LivePageKey+":",StringComparison.Ordinal)).ToDictionary(p=>p.Key.Substring(LivePageKey.Length+1),p=>p.Value);
        // With a marker, the owner, base hash and page hash must all match, and the live pages
        // then replace the base ledger as the result.
        if (marker!=owner.ToString(CultureInfo.InvariantCulture)+":"+PageRevision(character)+":"+PageRevision(pages)) return false;
        return OverflowLedgerRules.TryReadCharacter(pages,out ledger);
    }
    public static T RecoverySave<T>(IEnumerable<OverflowRules.Record> items, OverflowLedgerRules live, long owner, int width, int height, Func<List<OverflowRules.Record>,T> serialize, IDictionary<string,string> character, Func<OverflowRules.Record,Tuple<int,int>> dedicated=null, Func<OverflowRules.Record,bool> native=null) {
        // Saving into a clone leaves the caller's ledger unchanged. Serialize runs before the base
        // ledger is written and any live page and cutoff are dropped, and the format stamp is
        // never touched.
        var next=live.Clone();
        var plan=Save(next,owner,items,width,height,null,Source,true,dedicated,native);
        var result=serialize(plan.Visible);
        OverflowLedger.Write(character,next);
        ClearLivePage(character);
        return result;
    }
    public sealed class Geometry {
        public readonly int Width; public readonly int BaseRows; public readonly int BagRows;
        public Geometry(int width, int baseRows, int bagRows) {
            // Accepts widths 1 to 255, at least one base row, and bag rows from BaseRows up to
            // 254, so 8:4:3 throws because the bag is smaller than the base.
            if (width<1||width>255||baseRows<1||bagRows<baseRows||bagRows>254) throw new InvalidOperationException("Invalid player save geometry");
            Width=width; BaseRows=baseRows; BagRows=bagRows;
        }
        public override string ToString() => Width+":"+BaseRows+":"+BagRows;
    }

    public static OverflowRules.Projection Save(OverflowLedgerRules ledger, long owner, IEnumerable<OverflowRules.Record> visible, int width, int height, Func<List<OverflowRules.Record>,List<OverflowRules.Record>> project, string source = Source, bool ledgerReadable = true, Func<OverflowRules.Record,Tuple<int,int>> dedicated=null, Func<OverflowRules.Record,bool> native=null) {
        // With an unreadable ledger, the visible records are copied back unchanged and the ledger
        // is neither read nor replaced.
        if (!ledgerReadable) {
            var unreadablePlan=new OverflowRules.Projection();
            unreadablePlan.Visible.AddRange(visible.Select(r=>r.Copy(r.Count)));
            return unreadablePlan;
        }
        var input=visible.Concat(ledger.Get(owner,source)).Select(r=>r.Copy(r.Count)).ToList();
        OverflowRules.Project(input);
        if (project!=null) input=project(input);
        // Records that native rejects skip placement and return straight to the ledger.
        var unlisted = native==null ? new List<OverflowRules.Record>() : input.Where(r=>!native(r)).ToList();
        if (unlisted.Count>0) input=input.Except(unlisted).ToList();
        var pending=new List<OverflowRules.Record>();
        // Dedicated cells are keyed by Id, so two dedicated records sharing an Id make
        // ToDictionary throw.
        var slots = dedicated==null ? new Dictionary<string,Tuple<int,int>>() :
            input.Select(r=>new {r.Id, Cell=dedicated(r)}).Where(p=>p.Cell!=null).ToDictionary(p=>p.Id,p=>p.Cell);
        var visibleResult=OverflowRules.Restore(input.Where(r=>!slots.ContainsKey(r.Id)),pending,r=>r.Maximum,width,height,null,(_,x,y)=>PlayerPlacementRules.BagCell(x,y,width,height));
        var occupied=new HashSet<int>(visibleResult.Select(r=>r.Y*width+r.X));
        var assigned=new HashSet<Tuple<int,int>>();
        foreach (var record in input.Where(r=>slots.ContainsKey(r.Id))) {
            // A dedicated record keeps its own cell when that cell is in bounds and free.
            // Otherwise rows are scanned from 1 onward, wrapping to row 0 last via y%height, left
            // to right; with width 8 and height 4 the order is rows 1, 2, 3, then 0.
            int cell=record.X<width&&record.Y<height&&!occupied.Contains(record.Y*width+record.X)?record.Y*width+record.X:-1;
            if (cell<0) for(int y=1;y<=height&&cell<0;y++) for(int x=0;x<width;x++) if(!occupied.Contains((y%height)*width+x)) { cell=(y%height)*width+x; break; }
            // Nothing is placed when no cell is free or an earlier record already took the same
            // dedicated slot. Otherwise the count is capped at 65535 and at Maximum.
            int count=cell<0 || assigned.Contains(slots[record.Id]) ? 0 : Math.Min(record.Count,Math.Min(ushort.MaxValue,record.Maximum));
            if (count>0) {
                var placed=record.Copy(count);
                placed.X=cell%width;
                placed.Y=cell/width;
                visibleResult.Add(placed);
                occupied.Add(cell);
                assigned.Add(slots[record.Id]);
            }
            // The unplaced rest is parked at the dedicated slot with the same Origin and an Offset
            // advanced by the placed count. For example, 100 units with Maximum 64 place 64 and
            // park 36 at Offset+64 under a range Id, while a record placed not at all keeps its
            // Id. The checked addition throws on overflow.
            if (count<record.Count) {
                var overflow=record.Copy(record.Count-count);
                overflow.X=slots[record.Id].Item1;
                overflow.Y=slots[record.Id].Item2;
                overflow.Origin=record.Origin??record.Id;
                overflow.Offset=checked(record.Offset+count);
                overflow.Id=count==0?record.Id:OverflowRules.RangeIdentity(overflow.Origin,overflow.Offset);
                pending.Add(overflow);
            }
        }
        // Non-native records go after the placement overflow, and the combined list replaces the
        // owner's entries.
        pending.AddRange(unlisted);
        ledger.Replace(owner,source,pending);
        var plan=new OverflowRules.Projection();
        plan.Visible.AddRange(visibleResult);
        plan.Overflow.AddRange(pending);
        return plan;
    }
    public static List<OverflowRules.Record> Load(OverflowLedgerRules ledger, long owner, IEnumerable<OverflowRules.Record> visible, int width, int height, Func<OverflowRules.Record,int> maximum, Func<List<OverflowRules.Record>,List<OverflowRules.Record>> restore, Func<OverflowRules.Record,bool> canMerge = null, string source = Source, Func<List<OverflowRules.Record>,PlayerPlacementRules> placement=null) {
        var pending=ledger.Get(owner,source);
        // Records that came from the ledger are seeded into the pending list passed to Restore
        // rather than into its placement input.
        var pendingIds=new HashSet<string>(pending.Select(r=>r.Id));
        var input=visible.Concat(pending).Select(r=>r.Copy(r.Count)).ToList();
        OverflowRules.Project(input);
        if (restore!=null) input=restore(input);
        var policy=placement?.Invoke(input);
        var pend=input.Where(r=>pendingIds.Contains(r.Id)).ToList();
        // Without a placement factory, maximum is used as is and no place or combine test is
        // supplied. With one, the policy caps the maximum and supplies both tests.
        var visibleResult=OverflowRules.Restore(input.Where(r=>!pendingIds.Contains(r.Id)),pend,r=>policy?.Maximum(r,maximum(r))??maximum(r),width,height,canMerge,policy==null?(Func<OverflowRules.Record,int,int,bool>)null:policy.CanPlace,policy==null?(Func<OverflowRules.Record,OverflowRules.Record,bool>)null:policy.CanCombine);
        ledger.Replace(owner,source,pend);
        return visibleResult;
    }
}
