/*
 * RuntimePrefabOwnership.cs — which owner registered each runtime prefab
 * name; names and their hashes stay unique, up to a fixed limit.
 */

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    /// <summary>
    /// A registry that maps each runtime prefab name to its owner. A parallel set of name hashes
    /// keeps any two names from sharing a hash. The registry is capped at Limit names.
    /// </summary>
    public sealed class RuntimePrefabOwnership
    {
        public const int Limit = 1024;

        private readonly Dictionary<string, string> owners = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly HashSet<int> hashes = new HashSet<int>();

        public int Count
        {
            get { return owners.Count; }
        }

        public Result TryAdd(string name, string owner)
        {
            string current;
            if (name != null && owners.TryGetValue(name, out current))
                return RuntimePrefabRules.SameOwner(current, owner) ? Result.AlreadyOwned : Result.OtherOwner;
            // Fullness is checked before validity, so at the limit even an invalid name gets Full.
            if (owners.Count >= Limit)
                return Result.Full;
            // An invalid name, or one whose hash matches a registered name's hash, is Invalid. The
            // hash is added only for a valid name, and the name only after its hash was new, so
            // both collections stay in step.
            if (!RuntimePrefabRules.ValidName(name) || !hashes.Add(RuntimePrefabRules.Hash(name)))
                return Result.Invalid;
            owners.Add(name, owner);
            return Result.Added;
        }

        // Returns the removed names in ordinal order.
        public string[] RemoveOwner(string owner)
        {
            // Names are collected into an array before any removal, because the dictionary cannot
            // change while it is enumerated.
            string[] names = owners
                .Where(kv => RuntimePrefabRules.SameOwner(kv.Value, owner))
                .Select(kv => kv.Key)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToArray();
            foreach (string name in names)
            {
                owners.Remove(name);
                // Dropping the hash frees it for a later name with the same hash.
                hashes.Remove(RuntimePrefabRules.Hash(name));
            }
            return names;
        }

        public void Clear()
        {
            owners.Clear();
            hashes.Clear();
        }

        public enum Result
        {
            Added = 0,
            AlreadyOwned = 1,
            OtherOwner = 2,
            Invalid = 3,
            Full = 4,
        }
    }
}
