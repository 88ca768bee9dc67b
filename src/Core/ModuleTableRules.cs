using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>
    /// Caches one built table per module object, rebuilding after Refresh or when a different
    /// object, compared by reference, is passed.
    /// </summary>
    public sealed class ModuleTableBuildRules
    {
        double nextAttempt;
        bool dirty = true;
        object module;

        public string Table { get; private set; }
        public Exception Error { get; private set; }

        public void Refresh()
        {
            dirty = true;
        }

        // True when the table was built at this call, or built by Freshen since the last call and still valid.
        public bool TryBuild(double now, object currentModule, Func<string> build)
        {
            // A pending Freshen result is consumed even when this call builds nothing, and counts
            // only if no failure followed it.
            bool built = Build(now, currentModule, build) || unannounced && Error == null;
            unannounced = false;
            return built;
        }

        // Builds like TryBuild and leaves a newly built table for the next TryBuild to report;
        // returns null while the build is failing so a stale table cannot be published.
        public string Freshen(double now, object currentModule, Func<string> build)
        {
            if (Build(now, currentModule, build))
                unannounced = true;
            return Error == null ? Table : null;
        }

        bool unannounced;

        // A throwing build is retried after the pump interval; a success waits for the next invalidation.
        bool Build(double now, object currentModule, Func<string> build)
        {
            if (module != currentModule)
            {
                module = currentModule;
                dirty = true;
            }
            if (!dirty || now < nextAttempt)
                return false;
            try
            {
                Table = build();
                Error = null;
                dirty = false;
                nextAttempt = 0;
                return true;
            }
            catch (Exception error)
            {
                // A failed build clears Table so no earlier result survives, and holds retries off
                // for PumpInterval (1 s).
                Table = null;
                Error = error;
                nextAttempt = now + ModuleSetRules.PumpInterval;
                return false;
            }
        }
    }

    public sealed class ModuleTableRegistry
    {
        readonly Dictionary<string, string> entries = new Dictionary<string, string>(StringComparer.Ordinal);

        public IEnumerable<string> Keys => entries.Keys;

        public static string TableKey(string module, string table) => module + "/" + table;

        // Encode is the single shared rule gate: oversized values and invalid keys throw here, and a
        // registration must not leave an unencodable table behind in a replicated sync list.
        public void Set(string key, string fingerprint)
        {
            ModuleSetRules.Encode(new[] { new KeyValuePair<string, string>(key, fingerprint) });
            // Validated before storing, so a rejected value never replaces the existing one.
            entries[key] = fingerprint;
        }

        // True only when the registration existed.
        public bool Remove(string key) => key != null && entries.Remove(key);

        public bool TryGet(string key, out string fingerprint) => entries.TryGetValue(key, out fingerprint);

        public Dictionary<string, string> Copy() => new Dictionary<string, string>(entries, StringComparer.Ordinal);

        public void Clear() => entries.Clear();
    }
}
