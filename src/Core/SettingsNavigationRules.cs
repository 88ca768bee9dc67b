using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>What the settings window's pad map does, free of Unity.</summary>
    public static class SettingsNavigationRules
    {
        public static T FoldFocus<T>(bool padActive, string focusedRow,
            string header, IReadOnlyList<T> rows, Func<T, string> name) where T : class
        {
            if (!padActive || string.IsNullOrEmpty(header) || focusedRow != header) return null;
            foreach (var row in rows) if (name(row) == header) return row;
            return null;
        }

        // Links every element as (element, left, right, up, down). The side
        // column leads right to the first row and up to the search box; each
        // row leads left to the selected tab and up and down to the first
        // element of its neighbouring rows; the search box leads down to the
        // first row.
        public static void Link<T>(IReadOnlyList<T> side, IReadOnlyList<IReadOnlyList<T>> rows,
            T selected, T search, Action<T, T, T, T, T> link) where T : class
        {
            // Every row must hold at least one element, since each row's first one is indexed.
            // With no rows, the search box stands in for the first row.
            T first = rows.Count > 0 ? rows[0][0] : search;
            for (int i = 0; i < side.Count; i++)
                link(side[i], side[i], first,
                    i > 0 ? side[i - 1] : search,
                    side[Math.Min(i + 1, side.Count - 1)]);
            // At the edges an element leads to itself: the last in a row going right, any element
            // of the bottom row going down.
            for (int r = 0; r < rows.Count; r++)
            for (int i = 0; i < rows[r].Count; i++)
                link(rows[r][i],
                    i > 0 ? rows[r][i - 1] : selected,
                    rows[r][Math.Min(i + 1, rows[r].Count - 1)],
                    r > 0 ? rows[r - 1][0] : search,
                    r + 1 < rows.Count ? rows[r + 1][0] : rows[r][i]);
            link(search, selected, search, search, first);
        }
    }
}
