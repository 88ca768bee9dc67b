/*
 * Remembers the slot count and last slot seen for each grid, so Changed is true only when either
 * differs; once 64 grids are stored, the whole cache is dropped rather than evicting one entry.
 */
using System.Collections.Generic;

namespace CyriBex.Core;

// Cache skinned slots per stable grid until it changes.
public sealed class SkinnedSlots<TGrid, TSlot> where TSlot : class
{
    private const int Limit = 64;
    private struct Mark
    {
        public int Count;
        public TSlot Last;
    }

    private readonly Dictionary<TGrid, Mark> _marks
        = new Dictionary<TGrid, Mark>();

    public bool Changed(TGrid grid, int count, TSlot last)
    {
        Mark mark;
        // The last slot is compared by reference, not by equality.
        if (_marks.TryGetValue(grid, out mark) && mark.Count == count
            && ReferenceEquals(mark.Last, last)) return false;
        if (_marks.Count >= Limit) _marks.Clear();
        _marks[grid] = new Mark { Count = count, Last = last };
        return true;
    }

    public void Clear()
    {
        _marks.Clear();
    }
}
