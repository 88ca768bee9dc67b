/*
 * Builds the shortcut table's display text from ids and owners, sorts its sections with Windows
 * ahead of every other, and decides which bindings offer a clear control, working on plain strings
 * only.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// Pure behaviour of the combined shortcut table, free of Unity widgets.
    public static class KeyPageRules
    {
        public const string Windows = "Windows";
        public const string SearchKey = "core.search";

        public static string Label(string id)
        {
            if (id == "core.menu") return Lang.T("core.cyribex_settings", "CyriBex settings");
            if (id == SearchKey) return Lang.T("core.search_in_the_open_panel", "Search in the open panel");
            if (string.IsNullOrEmpty(id)) return "";
            int dot = id.IndexOf('.');
            // Everything after the first dot is kept, with separators turned to spaces:
            // "map.toggle_pins" gives "toggle pins", and then "Toggle pins" below. An id such as
            // "core." leaves nothing, so it comes back unchanged.
            string s = (dot >= 0 ? id.Substring(dot + 1) : id).Replace('_', ' ').Replace('-', ' ').Replace('.', ' ').Trim();
            if (s.Length == 0) return id;
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        public static string Section(string owner, string moduleTitle)
        {
            // Core shortcuts always land in Windows, even when a module title is given.
            if (owner == "core") return Windows;
            if (!string.IsNullOrEmpty(moduleTitle)) return moduleTitle;
            if (string.IsNullOrEmpty(owner)) return Windows;
            return char.ToUpperInvariant(owner[0]) + owner.Substring(1);
        }

        public static int Compare(string a, string b)
        {
            if (a == b) return 0;
            // Windows sorts before every other section; the rest compare ordinally, ignoring case.
            if (a == Windows) return -1;
            if (b == Windows) return 1;
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        public static bool ShowsClear(string combo, bool isFixed, bool locked)
            => !isFixed && !locked && !string.IsNullOrEmpty(combo) && !string.Equals(combo, "None", StringComparison.OrdinalIgnoreCase);
    }
}
