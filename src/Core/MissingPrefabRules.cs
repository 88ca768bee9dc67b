using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>
    /// A dormant save can retain an effectively unbounded set of hashed unknown
    /// references. Cardinality is resource exhaustion, so the diagnostic registry
    /// has a hard cap and simply stops recording once it is full.
    /// </summary>
    public sealed class MissingPrefabRules
    {
        /// <summary>
        /// The cap bounds memory no matter how many unknown hashes a save holds.
        /// </summary>
        public const int MaximumHashes = 4096;

        private readonly HashSet<int> _seen = new HashSet<int>();

        public int Count { get { return _seen.Count; } }

        public bool ShouldLog(int hash)
        {
            if (_seen.Contains(hash)) return false;
            // A full registry records nothing and answers false for every new hash.
            if (_seen.Count >= MaximumHashes) return false;

            _seen.Add(hash);
            return true;
        }

        public void Clear()
        {
            _seen.Clear();
        }
    }
}
