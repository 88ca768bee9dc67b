/*
 * Caches, per source id, the last delivery committed for a grave owner, and tracks sources seen
 * missing or waiting for a refresh. Query records absences and answers from the cache.
 * PrepareMissing turns still-absent sources into token-less deliveries. Remember stores the
 * results and clears their pending marks.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    public sealed class GraveCommitCacheRules
    {
        Dictionary<string, GraveCommitRules.Delivery> _committed = new Dictionary<string, GraveCommitRules.Delivery>(StringComparer.Ordinal);
        Dictionary<string, long> _missing = new Dictionary<string, long>(StringComparer.Ordinal);
        HashSet<string> _refresh = new HashSet<string>(StringComparer.Ordinal);
        Queue<string> _absent = new Queue<string>();
        public GraveCommitRules.Delivery Query(long owner, string source, bool exists)
        {
            // A new missing source is added only while fewer than 4096 are held, but a source
            // already held always has its owner updated.
            if (!exists) { if (_missing.Count < 4096 || _missing.ContainsKey(source)) _missing[source] = owner; }
            GraveCommitRules.Delivery cached;
            // An entry cached under another owner counts as a miss. The copy keeps callers from
            // changing the cached token array.
            return _committed.TryGetValue(source, out cached) && cached.Owner == owner ? Copy(cached) : null;
        }
        public bool RequestRefresh(string source) { return !_committed.ContainsKey(source) && _refresh.Count < 4096 && _refresh.Add(source); }
        public System.Collections.Generic.IEnumerable<GraveCommitRules.Delivery> PrepareMissing(Func<string, bool> exists)
        {
            return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(_missing, p => !exists(p.Key)), p => new GraveCommitRules.Delivery { Owner = p.Value, Source = p.Key }));
        }
        public void Remember(System.Collections.Generic.IEnumerable<GraveCommitRules.Delivery> deliveries)
        {
            foreach (var d in deliveries)
            {
                // A token-less result is queued when it is new or replaces an entry that had
                // tokens, so only these entries can be evicted later.
                if (d.Tokens == null && !_committed.ContainsKey(d.Source)) _absent.Enqueue(d.Source);
                else if (d.Tokens == null && _committed[d.Source].Tokens != null) _absent.Enqueue(d.Source);
                _committed[d.Source] = Copy(d); _missing.Remove(d.Source); _refresh.Remove(d.Source);
            }
            // Past 4096 queued sources the oldest are dropped, and only if their entry is still
            // token-less, so a later result with tokens is kept.
            while (_absent.Count > 4096) { var source = _absent.Dequeue(); GraveCommitRules.Delivery d; if (_committed.TryGetValue(source, out d) && d.Tokens == null) _committed.Remove(source); }
        }
        public void Clear() { _committed.Clear(); _missing.Clear(); _refresh.Clear(); _absent.Clear(); }
        private static GraveCommitRules.Delivery Copy(GraveCommitRules.Delivery d) { return new GraveCommitRules.Delivery { Owner = d.Owner, Source = d.Source, Tokens = d.Tokens == null ? null : System.Linq.Enumerable.ToArray(d.Tokens) }; }
    }
}
