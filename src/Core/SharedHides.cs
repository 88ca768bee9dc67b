/*
 * SharedHides.cs — one hide per target shared by several owners. The first
 * owner hides and remembers the original state; the target is restored when
 * the last owner releases it (and only if it is still alive).
 */

using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>
    /// Reference-counted hiding. The first Hold of a target calls hide and stores the original
    /// state it returns, and later Holds call keep instead. The state is given back through restore
    /// when the last owner releases the target, or when it is dropped, provided alive still reports
    /// true.
    /// </summary>
    public sealed class SharedHides<TTarget, TState>
    {
        private readonly Func<TTarget, TState> _hide;
        private readonly Action<TTarget> _keep;
        private readonly Action<TTarget, TState> _restore;
        private readonly Func<TTarget, bool> _alive;
        /// <summary>
        /// A target stays here until Release, Drop or Clear removes it, or until a Hold finds it no
        /// longer alive.
        /// </summary>
        private readonly Dictionary<TTarget, Entry> _entries = new Dictionary<TTarget, Entry>();

        public SharedHides(Func<TTarget, TState> hide, Action<TTarget> keep,
                           Action<TTarget, TState> restore, Func<TTarget, bool> alive)
        {
            _hide = hide;
            _keep = keep;
            _restore = restore;
            _alive = alive;
        }

        public int Count
        {
            get { return _entries.Count; }
        }

        public bool Held(TTarget target)
        {
            return _entries.ContainsKey(target);
        }

        public void Hold(TTarget target, object owner)
        {
            // A null owner is ignored: nothing is hidden, kept or recorded.
            if (owner == null) return;
            // A target that is no longer alive is forgotten without calling restore.
            if (!_alive(target))
            {
                _entries.Remove(target);
                return;
            }
            Entry entry;
            if (_entries.TryGetValue(target, out entry))
            {
                // Later owners call keep rather than hide, so the original stored by the first
                // hide is not overwritten with an already-hidden state.
                _keep(target);
            }
            else
            {
                entry = new Entry { Original = _hide(target) };
                _entries.Add(target, entry);
            }
            // Owners form a set, so holding with the same owner twice still ends with one Release.
            entry.Owners.Add(owner);
        }

        public void Release(object owner)
        {
            // Finished targets are collected first and dropped after the loop, because Drop
            // removes entries from the dictionary being enumerated.
            List<TTarget> done = null;
            foreach (KeyValuePair<TTarget, Entry> pair in _entries)
            {
                pair.Value.Owners.Remove(owner);
                // A dead target is dropped even if other owners remain. Drop then skips restore
                // for it.
                if (pair.Value.Owners.Count == 0 || !_alive(pair.Key))
                {
                    if (done == null) done = new List<TTarget>();
                    done.Add(pair.Key);
                }
            }
            if (done != null)
            {
                foreach (TTarget target in done)
                    Drop(target);
            }
        }

        public void Drop(TTarget target)
        {
            Entry entry;
            if (!_entries.TryGetValue(target, out entry)) return;
            _entries.Remove(target);
            // The entry is removed before restore runs, so a restore that throws leaves the target
            // no longer held.
            if (_alive(target))
                _restore(target, entry.Original);
        }

        public void Clear()
        {
            // The keys are copied because each Drop removes its entry from the dictionary.
            foreach (TTarget target in new List<TTarget>(_entries.Keys))
                Drop(target);
        }

        private sealed class Entry
        {
            internal TState Original;
            internal readonly HashSet<object> Owners = new HashSet<object>();
        }
    }
}
