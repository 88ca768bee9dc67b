/*
 * Tracks which prefab names are kept out of the mead slots, along with the configured slot counts.
 * CarriedFilter holds hold-counted exclusions, either by exact name or by predicate, and bumps
 * Version whenever the effective set changes. CarriedCache discards its stored answers when that
 * Version moves. Exclusions are released by disposing the returned handle, and Clear starts a new
 * generation, so handles taken before it do nothing. HudCarried exposes one shared filter, slot
 * counts with a change event, and a teardown hook that clears the filter and SlotItems.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Core;

public sealed class CarriedFilter
{
    readonly Dictionary<string,int>names=new Dictionary<string,int>(StringComparer.Ordinal);
    readonly List<Func<string,bool>>predicates=new List<Func<string,bool>>();
    readonly List<int>predicateHolds=new List<int>();
    Func<string,bool>[]snapshot=Array.Empty<Func<string,bool>>();
    bool snapshotStale;
    /// <summary>
    /// Clear bumps this. A Registration only releases when the generation it captured still
    /// matches.
    /// </summary>
    int generation;

    /// <summary>
    /// Changes only when a name or predicate is first added or finally removed, or when Clear
    /// empties a non-empty filter. Extra holds leave it alone.
    /// </summary>
    public int Version{get;private set;}

    public IDisposable Exclude(string prefabName)
    {
        if(string.IsNullOrEmpty(prefabName))return Nothing;
        names.TryGetValue(prefabName,out int holds);
        names[prefabName]=holds+1;
        if(holds==0)Version++;
        return new Registration(this,prefabName,null);
    }

    public IDisposable Exclude(Func<string,bool>predicate)
    {
        if(predicate==null)return Nothing;
        // Predicates are found by delegate equality, so registering the same delegate twice shares
        // one entry with 2 holds.
        int index=predicates.IndexOf(predicate);
        if(index<0)
        {
            predicates.Add(predicate);predicateHolds.Add(1);snapshotStale=true;Version++;
        }
        else predicateHolds[index]++;
        return new Registration(this,null,predicate);
    }

    /// <summary>
    /// A shared no-op handle for null or empty input. Its owner is null, so Dispose returns at
    /// once.
    /// </summary>
    static readonly IDisposable Nothing=new Registration(null,null,null);

    sealed class Registration:IDisposable
    {
        CarriedFilter owner;
        readonly int generation;readonly string name;readonly Func<string,bool>predicate;
        public Registration(CarriedFilter owner,string name,Func<string,bool>predicate)
        {this.owner=owner;generation=owner==null?0:owner.generation;this.name=name;this.predicate=predicate;}
        /// <summary>
        /// Clearing owner on the first call makes repeated disposal do nothing.
        /// </summary>
        public void Dispose()
        {var filter=owner;if(filter==null)return;owner=null;if(filter.generation==generation)filter.Release(name,predicate);}
    }

    public void Clear()
    {
        // The generation moves even when the filter is already empty, so every outstanding handle
        // becomes inert.
        generation++;
        if(names.Count==0&&predicates.Count==0)return;
        names.Clear();predicates.Clear();predicateHolds.Clear();snapshotStale=true;Version++;
    }

    void Release(string name,Func<string,bool>predicate)
    {
        if(name!=null)
        {
            if(!names.TryGetValue(name,out int holds))return;
            if(holds>1){names[name]=holds-1;return;}
            names.Remove(name);Version++;return;
        }
        int index=predicates.IndexOf(predicate);
        if(index<0)return;
        if(predicateHolds[index]>1){predicateHolds[index]--;return;}
        predicates.RemoveAt(index);predicateHolds.RemoveAt(index);snapshotStale=true;Version++;
    }

    Func<string,bool>[]Predicates()
    {
        // The array is rebuilt only after the predicate list has changed.
        if(snapshotStale){snapshot=predicates.ToArray();snapshotStale=false;}
        return snapshot;
    }

    public bool Excludes(string prefabName)
    {
        if(string.IsNullOrEmpty(prefabName))return false;
        if(names.ContainsKey(prefabName))return true;
        var items=Predicates();
        for(int i=0;i<items.Length;i++)
        {
            bool excluded;try{excluded=items[i](prefabName);}
            catch(Exception ex){MwLog.Warn("A MEAD slot filter threw for "+prefabName+": "+ex.Message);excluded=false;}
            if(excluded)return true;
        }
        return false;
    }
}

public sealed class CarriedCache<TKey>where TKey:class
{
    readonly Dictionary<TKey,bool>answers=new Dictionary<TKey,bool>();
    /// <summary>
    /// Version starts at 0 and only grows, so -1 makes the first TryGet clear and adopt it.
    /// </summary>
    int version=-1;
    public bool TryGet(CarriedFilter filter,TKey key,out bool excluded)
    {
        if(version!=filter.Version){answers.Clear();version=filter.Version;}
        return answers.TryGetValue(key,out excluded);
    }
    /// <summary>
    /// The answer is stored only if no TryGet has seen a newer Version in between. Otherwise it is
    /// dropped.
    /// </summary>
    public void Store(CarriedFilter filter,TKey key,bool excluded){if(version==filter.Version)answers[key]=excluded;}
}

public static class HudCarried
{
    public static SlotCounts Counts{get;private set;}=SlotCounts.Default;
    public static event Action CountsChanged;

    internal static readonly CarriedFilter Filter=new CarriedFilter();

    public static System.Func<HudGroup,int,ItemDrop.ItemData[]>SlotItems;

    public static bool CarriedStale(int seenEpoch,int epoch,int seenFilter,int filter,bool slotsChanged)
    {return seenEpoch!=epoch||seenFilter!=filter||slotsChanged;}

    public static void SetCounts(SlotCounts counts)
    {
        // The counts pass through the SlotCounts constructor. When all three equal the current
        // counts, nothing is set and CountsChanged is not raised.
        counts=new SlotCounts(counts.Food,counts.Mead,counts.Ammo);
        if(Counts.Food==counts.Food&&Counts.Mead==counts.Mead&&Counts.Ammo==counts.Ammo)return;
        Counts=counts;
        CountsChanged?.Invoke();
    }

    public static IDisposable ExcludeFromMead(string prefabName)=>Filter.Exclude(prefabName);
    public static IDisposable ExcludeFromMead(Func<string,bool>predicate)=>Filter.Exclude(predicate);

    internal static void TrackTeardown()=>TrackTeardown(Filter,Ledger.Add);

    /// <summary>
    /// Teardown clears the filter, which makes earlier handles inert, and nulls SlotItems. The
    /// filter and tracker are parameters so that others can be supplied.
    /// </summary>
    internal static void TrackTeardown(CarriedFilter filter,Action<string,Action>track)
    {
        track("hud carried filter",()=>{filter.Clear();SlotItems=null;});
    }
}
