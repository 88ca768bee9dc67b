/*
 * PresentationJournal.cs — remembers how to undo each hide, once per key,
 * and replays every undo on Restore.
 */

using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public sealed class PresentationJournal
    {
        public void Hide(object key, Action restore, Action hide)
        {
            // Only the first undo per key is kept, so repeated hides still restore the original
            // state. The hide itself always runs.
            if (!_restore.ContainsKey(key))
                _restore.Add(key, restore);
            hide();
        }

        public void Restore()
        {
            foreach (Action restore in _restore.Values)
                restore();
            _restore.Clear();
        }

        private readonly Dictionary<object, Action> _restore = new Dictionary<object, Action>();
    }
}
