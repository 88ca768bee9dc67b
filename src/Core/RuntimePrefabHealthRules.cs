/*
 * RuntimePrefabHealthRules.cs — checks the prefabs CyriBex builds at
 * runtime against the scene and words the warning shown on join.
 */

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    /// <summary>
    /// A pure check of declared runtime prefabs against the objects in the scene, generic over the
    /// prefab type. Problems lists "name (problem)" entries. Message words at most MaxListed of
    /// them. Judge turns the result into Pass, or Warn with a join note.
    /// </summary>
    public static class RuntimePrefabHealthRules
    {
        public const int MaxListed = 8;
        public const string JoinNote = "The join continues.";
        public const string ContinuingNote = "The server does not run CyriBex, so the join continues.";
        public const string CheckFailedMessage = "CyriBex runtime prefab check failed on this client. Check the log.";

        // Null while the scene is not ready; otherwise "name (problem)"
        // entries in ordinal name order.
        public static string[] Problems<T>(bool sceneReady, IEnumerable<Declared<T>> declared,
            Func<T, string> nameOf, Func<int, T> boundAt, IEnumerable<T> sceneObjects) where T : class
        {
            if (!sceneReady) return null;

            // byName holds only prefabs that are built and not refused. nameByHash covers every
            // named declaration. problems is kept in ordinal order and holds one text per name.
            var byName = new Dictionary<string, T>(StringComparer.Ordinal);
            var nameByHash = new Dictionary<int, string>();
            var problems = new SortedDictionary<string, string>(StringComparer.Ordinal);

            foreach (Declared<T> entry in declared)
            {
                // Entries without a name are skipped completely and can never be reported.
                if (entry.Name == null) continue;
                int hash = RuntimePrefabRules.Hash(entry.Name);
                // When two declared names share a hash, the later one replaces the earlier one in
                // this map.
                nameByHash[hash] = entry.Name;
                if (entry.Refused)
                    problems[entry.Name] = "refused";
                else if (entry.Prefab == null)
                    problems[entry.Name] = "not built";
                else
                {
                    byName[entry.Name] = entry.Prefab;
                    // A built prefab whose own name differs from its declared name is "renamed".
                    // Otherwise its hash must resolve back to this same object; for a
                    // class-constrained T, the generic != compares references.
                    if (!string.Equals(nameOf(entry.Prefab), entry.Name, StringComparison.Ordinal))
                        problems[entry.Name] = "renamed";
                    else if (boundAt(hash) != entry.Prefab)
                        problems[entry.Name] = "hash bound to another prefab";
                }
            }

            // Scene objects that are one of our own built prefabs are skipped. Every other object
            // is checked first by name, then by hash.
            var own = new HashSet<T>(byName.Values);
            foreach (T obj in sceneObjects)
            {
                if (obj == null || own.Contains(obj)) continue;
                string name = nameOf(obj);
                if (name == null) continue;
                // A foreign object carrying a declared, built name marks that name, unless the
                // name already has a problem. The first problem found is kept.
                if (byName.ContainsKey(name))
                {
                    if (!problems.ContainsKey(name))
                        problems[name] = "name used by another prefab";
                }
                else
                {
                    string declaredName;
                    // A foreign object with a different name whose hash equals a declared name's
                    // hash marks that declared name. This applies only if the name was built and
                    // not already marked.
                    if (nameByHash.TryGetValue(RuntimePrefabRules.Hash(name), out declaredName)
                        && byName.ContainsKey(declaredName)
                        && !problems.ContainsKey(declaredName))
                        problems[declaredName] = "hash used by another prefab";
                }
            }

            // For example, the entry "Alpha" → "renamed" becomes "Alpha (renamed)".
            return problems.Select(p => p.Key + " (" + p.Value + ")").ToArray();
        }

        public static string Message(string[] problems)
        {
            if (problems == null || problems.Length == 0) return null;
            // For example, 11 problems list the first 8, followed by " and 3 more".
            string listed = string.Join(", ", problems.Take(MaxListed));
            if (problems.Length > MaxListed)
                listed = listed + " and " + (problems.Length - MaxListed) + " more";
            return "CyriBex runtime prefabs unusable on this client: " + listed + ". Check the log for conflicting mods.";
        }

        public static Verdict Judge(bool serverHasCyriBex, string[] problems, bool checkFailed = false)
        {
            // A failed check replaces any problem list. No message means Pass; otherwise the
            // verdict is Warn, with the note chosen by whether the server runs CyriBex.
            string message = checkFailed ? CheckFailedMessage : Message(problems);
            // Pass results when the check did not fail and the problem list is null or empty.
            if (message == null)
                return new Verdict { Outcome = Outcome.Pass };
            return new Verdict
            {
                Outcome = Outcome.Warn,
                Message = message + " " + (serverHasCyriBex ? JoinNote : ContinuingNote),
            };
        }

        /// <summary>
        /// Refused is checked before Prefab. A null Prefab on an entry that was not refused is
        /// reported as "not built".
        /// </summary>
        public struct Declared<T> where T : class
        {
            public string Name;
            public T Prefab;
            public bool Refused;
        }

        public enum Outcome
        {
            Pass = 0,
            Warn = 1,
        }

        public struct Verdict
        {
            public Outcome Outcome;
            public string Message;
        }
    }
}
