using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>
    /// A bounded decision memory for machine-driven diagnostics. Writing the same
    /// explanation repeatedly would turn repair into log growth. Clearing between
    /// worlds keeps the next session's diagnostics independent.
    /// </summary>
    public sealed class LogOnceRules
    {
        /// <summary>
        /// When the 257th distinct key arrives, the oldest one is forgotten.
        /// </summary>
        public const int MaximumKeys = 256;

        private readonly HashSet<string> _keys = new HashSet<string>();
        private readonly Queue<string> _order = new Queue<string>();

        public int Count
        {
            // One lock on _keys guards both collections.
            get { lock (_keys) return _keys.Count; }
        }

        public bool Add(string key)
        {
            lock (_keys)
            {
                // A key that is already remembered returns false and leaves the order unchanged.
                if (!_keys.Add(key)) return false;

                _order.Enqueue(key);
                if (_order.Count <= MaximumKeys) return true;

                // The evicted key may log again later.
                _keys.Remove(_order.Dequeue());
                return true;
            }
        }

        public void Clear()
        {
            lock (_keys)
            {
                _keys.Clear();
                _order.Clear();
            }
        }
    }
}
