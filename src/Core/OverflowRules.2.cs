namespace CyriBex.Core;

using System.Collections.Generic; using System.Linq;
/// <summary>
/// Splits stored records into what fits a grid of the given size and what overflows, and merges
/// overflow back into a grid later.
/// </summary>
public static class OverflowRules
{
    public const int MaxRecords=4096; public const int MaxBytes=8*1024*1024;
    public sealed class Record { public string Id,Origin; public int Offset,X,Y,Count,Maximum; public byte[] Data; public string NativeTag;
        /// <summary>
        /// The copy shares the same Data array and leaves NativeTag unset.
        /// </summary>
        public Record Copy(int count){return new Record{Id=Id,Origin=Origin,Offset=Offset,X=X,Y=Y,Count=count,Maximum=Maximum,Data=Data};} }
    public sealed class Projection { public readonly List<Record> Visible=new(),Overflow=new(); }
    static void Validate(Record item)
    { if(item==null||string.IsNullOrEmpty(item.Id)||item.Id.Length>128||item.Count<=0||item.Maximum<1||item.X<0||item.X>254||item.Y<0||item.Y>254||item.Data==null||item.Data.Length>MaxBytes||item.Offset<0||(long)item.Offset+item.Count>int.MaxValue||(item.Origin!=null&&(item.Origin.Length==0||item.Origin.Length>128))) throw new System.InvalidOperationException("Invalid inventory overflow record; original save must be retained"); }
    public static Projection Project(IEnumerable<Record> records,int width,int height,System.Func<Record,int> maximum=null)
    {Dimensions(width,height); var p=new Projection(); var ids=new HashSet<string>(); long bytes=0;
        // A record whose cell lies outside the grid shows nothing and overflows whole. Otherwise
        // at most 65535 and at most the per-item limit stay visible.
        foreach(var item in records){Validate(item);bytes+=item.Data.Length;if(!ids.Add(item.Id)||ids.Count>MaxRecords)throw new System.InvalidOperationException("Duplicate or excessive inventory overflow records");if(bytes>MaxBytes)throw new System.InvalidOperationException("Inventory overflow byte limit exceeded"); int limit=maximum==null?item.Maximum:maximum(item);if(limit<1)throw new System.InvalidOperationException("Invalid overflow projection maximum"); int visible=item.X<width&&item.Y<height?System.Math.Min(item.Count,System.Math.Min(65535,limit)):0;
            // Overflow keeps the first Origin in the chain, and its Offset counts from there. So
            // offset 0, count 100 and 60 visible gives an overflow at offset 60 with its id hashed
            // from that origin and 60.
            if(visible>0)p.Visible.Add(item.Copy(visible)); if(visible<item.Count){var extra=item.Copy(item.Count-visible);extra.Origin=item.Origin??item.Id;extra.Offset=checked(item.Offset+visible);extra.Id=RangeIdentity(extra.Origin,extra.Offset);p.Overflow.Add(extra);}}
        return p;
    }
    public static List<Record> Restore(IEnumerable<Record> visible,List<Record> ledger,System.Func<Record,int> maximum,int width,int height,
        System.Func<Record,bool> canMerge=null,System.Func<Record,int,int,bool> canPlace=null,System.Func<Record,Record,bool> canCombine=null)
    {Dimensions(width,height);if(ledger.Count>MaxRecords)throw new System.InvalidOperationException("Inventory overflow record limit exceeded");
        var live=visible.Select(i=>{Validate(i);return i.Copy(i.Count);}).ToList(); if(live.Count>MaxRecords)throw new System.InvalidOperationException("Inventory overflow record limit exceeded"); var liveIds=new HashSet<string>(live.Select(i=>i.Id)); if(liveIds.Count!=live.Count)throw new System.InvalidOperationException("Duplicate inventory record identity");
        // Live rows are combined before the ledger is merged in, so a ledger record meets one row
        // per combinable group.
        if(canCombine!=null){var fixedRows=new List<Record>();foreach(var item in live){var existing=fixedRows.Find(r=>canCombine(r,item)&&(canMerge==null||(canMerge(r)&&canMerge(item))));if(existing==null)fixedRows.Add(item);else existing.Count=checked(existing.Count+item.Count);}live=fixedRows;}
        var ids=new HashSet<string>();long bytes=live.Sum(i=>(long)i.Data.Length);if(bytes>MaxBytes)throw new System.InvalidOperationException("Inventory overflow byte limit exceeded");
        foreach(var saved in ledger){Validate(saved);if(!ids.Add(saved.Id))throw new System.InvalidOperationException("Duplicate inventory escrow identity");bytes+=saved.Data.Length;if(bytes>MaxBytes)throw new System.InvalidOperationException("Inventory overflow byte limit exceeded");
            // A ledger record joins a live row only in the same cell with equal or combinable
            // data.
            var target=live.Find(i=>i.X==saved.X&&i.Y==saved.Y&&(i.Data.SequenceEqual(saved.Data)||(canCombine!=null&&canCombine(i,saved)))&&(canMerge==null||(canMerge(i)&&canMerge(saved))));
            if(target!=null)target.Count=checked(target.Count+saved.Count);
            else{var restored=saved.Copy(saved.Count);restored.Id=Unique(restored.Id,liveIds);live.Add(restored);if(live.Count>MaxRecords)throw new System.InvalidOperationException("Inventory overflow record limit exceeded");}}
        var occupied=new HashSet<int>();var normal=new List<Record>();var placed=new List<Record>();
        // Each row is capped at its limit and the rest is split into further parts. For example,
        // 150 with a limit of 64 gives 64, then parts at offsets 64 and 128.
        foreach(var item in live){int limit=System.Math.Max(1,System.Math.Min(65535,maximum(item))); var row=item.Copy(System.Math.Min(item.Count,limit));
            // A cell key is Y*width+X, and the first row to claim a cell keeps it.
            if(item.X<width&&item.Y<height&&(canPlace==null||canPlace(row,item.X,item.Y))&&occupied.Add(item.Y*width+item.X))placed.Add(row);else normal.Add(row);
            int rest=item.Count-row.Count; while(rest>0){if(placed.Count+normal.Count>=MaxRecords)throw new System.InvalidOperationException("Inventory overflow record limit exceeded");var part=item.Copy(rest);part.Origin=item.Origin??item.Id;part.Offset=checked(item.Offset+item.Count-rest);part.Id=Unique(RangeIdentity(part.Origin,part.Offset),liveIds);part.Count=System.Math.Min(rest,System.Math.Max(1,System.Math.Min(65535,maximum(part))));normal.Add(part);rest-=part.Count;}}
        var relocation=new List<Record>();
        // Takes the first free slot in row-major order that canPlace accepts.
        foreach(var item in normal){int slot=0;for(;slot<width*height&&(occupied.Contains(slot)||(canPlace!=null&&!canPlace(item,slot%width,slot/width)));slot++){}
            if(slot>=width*height){relocation.Add(item);continue;}
            item.X=slot%width;item.Y=slot/width;occupied.Add(slot);placed.Add(item);}
        // The caller's ledger is replaced by the rows that found no slot.
        ledger.Clear();ledger.AddRange(relocation);
        return placed;
    }
    static void Dimensions(int width,int height){if(width<1||width>255||height<1||height>255)throw new System.InvalidOperationException("Invalid inventory overflow dimensions");}
    public static string RangeIdentity(string origin,int offset) {
        // Offset 0 returns the origin itself, so an unsplit record keeps its id.
        if(offset==0)return origin;
        using(var hash=System.Security.Cryptography.SHA256.Create())return System.BitConverter.ToString(hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(origin+":"+offset.ToString(System.Globalization.CultureInfo.InvariantCulture)))).Replace("-","").ToLowerInvariant();
    }
    /// <summary>
    /// Adds the id it returns to ids, falling back to a new GUID string on collision.
    /// </summary>
    static string Unique(string id,HashSet<string> ids){if(ids.Add(id))return id;string fresh;do fresh=System.Guid.NewGuid().ToString("N");while(!ids.Add(fresh));return fresh;}
}
