/*
 * Holds the three pieces a row of filter chips is built from, fixed at construction. Nothing is
 * copied or checked, so a null options array or predicate is kept as given.
 */
using System;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// What the filter chips need: their columns, their own label, who passes.
    public sealed class CompendiumFilter
    {
        public string AllLabel { get; }
        public string[] Options { get; }
        public Func<BookEntry, int, bool> Match { get; }

        public CompendiumFilter(string allLabel, string[] options, Func<BookEntry, int, bool> match)
        {
            AllLabel = allLabel;
            Options = options;
            Match = match;
        }
    }
}
