/*
 * Keeps undo actions in a list and runs them newest first, counting failures without stopping,
 * then removes the ones that ran so each runs once; Set records the old value before writing the
 * new one, and Prune drops undos whose owner is gone.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Core;

// Restore skin edits in reverse and exactly once.
public static class SkinJournal
{
    public static int Restore(List<Action> steps)
    {
        return RestoreSince(steps, 0);
    }

    /// <summary>
    /// Undoes the steps from index mark upward; a negative mark counts as zero, and a mark past the
    /// end undoes nothing.
    /// </summary>
    public static int RestoreSince(List<Action> steps, int mark)
    {
        var failed = 0;
        if (steps == null) return failed;
        if (mark < 0) mark = 0;
        for (var i = steps.Count - 1; i >= mark; i--)
        {
            try { if (steps[i] != null) steps[i].Invoke(); }
            catch (Exception)
            {
                failed++;
            }
        }
        if (mark < steps.Count) steps.RemoveRange(mark, steps.Count - mark);
        return failed;
    }

    /// <summary>
    /// Steps and owners are parallel lists compacted in place, keeping their order; mismatched
    /// lengths leave both untouched.
    /// </summary>
    public static int Prune<T>(List<Action> steps, List<T> owners, Predicate<T> gone)
    {
        if (steps == null || owners == null || gone == null
            || steps.Count != owners.Count) return 0;
        var live = 0;
        for (var i = 0; i < steps.Count; i++)
        {
            if (gone(owners[i])) continue;
            steps[live] = steps[i];
            owners[live] = owners[i];
            live++;
        }
        var removed = steps.Count - live;
        if (removed > 0)
        {
            steps.RemoveRange(live, removed);
            owners.RemoveRange(live, removed);
        }
        return removed;
    }

    public static void Set<T>(List<Action> steps, Func<T> get, Action<T> set, T value)
    {
        var old = get();
        steps.Add(() => set(old));
        set(value);
    }
}
