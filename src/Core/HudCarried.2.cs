using System;

namespace CyriBex.Core;

public static class HudCarried
{
    public static SlotCounts Counts{get;private set;}=SlotCounts.Default;
    public static event Action CountsChanged;

    internal static readonly CarriedFilter Filter=new CarriedFilter();

    public static System.Func<HudGroup,int,ItemDrop.ItemData[]>SlotItems;

    /// <summary>
    /// The carried slots need a rebuild if the epoch, the filter Version or the slots themselves
    /// changed.
    /// </summary>
    public static bool CarriedStale(int seenEpoch,int epoch,int seenFilter,int filter,bool slotsChanged)
    {return seenEpoch!=epoch||seenFilter!=filter||slotsChanged;}

    public static void SetCounts(SlotCounts counts)
    {
        counts=new SlotCounts(counts.Food,counts.Mead,counts.Ammo);
        // CountsChanged fires only when one of the three counts actually differs.
        if(Counts.Food==counts.Food&&Counts.Mead==counts.Mead&&Counts.Ammo==counts.Ammo)return;
        Counts=counts;
        CountsChanged?.Invoke();
    }

    public static IDisposable ExcludeFromMead(string prefabName)=>Filter.Exclude(prefabName);
    public static IDisposable ExcludeFromMead(Func<string,bool>predicate)=>Filter.Exclude(predicate);

    internal static void TrackTeardown()=>TrackTeardown(Filter,Ledger.Add);

    internal static void TrackTeardown(CarriedFilter filter,Action<string,Action>track)
    {
        // Clears every exclusion, which also makes all outstanding handles inert, and drops the
        // SlotItems provider.
        track("hud carried filter",()=>{filter.Clear();SlotItems=null;});
    }
}
