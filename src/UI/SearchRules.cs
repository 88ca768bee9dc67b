using System;
using System.Collections.Generic;
using CyriBex.Core;

namespace CyriBex.UI
{
    /// <summary>
    /// Search matching: the query folds to lower case with single spaces, and a text matches when
    /// it holds every term. An empty query is not a search.
    /// </summary>
    public static class SearchRules
    {
        public static string Normalise(string query)
        {
            if (string.IsNullOrEmpty(query)) return "";
            return string.Join(" ", query.ToLowerInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries));
        }

        public static bool Active(string query) { return Normalise(query).Length > 0; }

        // Every text matches an empty query.
        public static bool Matches(string text, string query)
        {
            string needle = Normalise(query);
            if (needle.Length == 0) return true;
            string folded = (text ?? "").ToLowerInvariant();
            foreach (string term in needle.Split(' '))
                if (folded.IndexOf(term, StringComparison.Ordinal) < 0) return false;
            return true;
        }

        // No search, no hits.
        public static int Count(IEnumerable<string> texts, string query)
        {
            if (texts == null || !Active(query)) return 0;
            int hits = 0;
            foreach (string text in texts) if (Matches(text, query)) hits++;
            return hits;
        }

        // Any typed character, spaces too, can be cleared.
        public static bool ShowsClear(string query) { return !string.IsNullOrEmpty(query); }

        public static string HitText(string query, int hits)
        {
            if (!Active(query)) return "";
            return hits == 1 ? Lang.T("core.one_result", "1 result") : Lang.T("core.results", "{0} results", Math.Max(0, hits));
        }

        // Whether a hierarchy path comes before another: sibling indices compared from the root
        // down, a parent before its children.
        public static bool Before(int[] path, int[] other)
        {
            if (path == null || other == null) return false;
            for (int i = 0; i < Math.Min(path.Length, other.Length); i++)
                if (path[i] != other[i]) return path[i] < other[i];
            return path.Length < other.Length;
        }

        // The search drawn on top, the last in hierarchy order, among those no modal covers; -1
        // when there is none.
        public static int Top(IList<int[]> paths, IList<bool> covered)
        {
            int top = -1;
            if (paths == null) return top;
            for (int i = 0; i < paths.Count; i++)
            {
                if (covered != null && i < covered.Count && covered[i]) continue;
                if (top < 0 || Before(paths[top], paths[i])) top = i;
            }
            return top;
        }
    }
}
