using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>
    /// The decisions behind the text buttons CyriBex puts in the game's own menus.
    /// </summary>
    public static class MenuButtonRules
    {
        /// <summary>
        /// The native label they anchor to: both menus anchor onto Valheim's options entry.
        /// </summary>
        public const string Settings = "Settings";
        public const string Mods = "Mods";

        /// <summary>The pause menu's way into the suite, right under <see cref="Settings"/>.</summary>
        public const string CyriBex = "CyriBex";

        /// <summary>The label of the Compendium entry.</summary>
        public const string Compendium = "Compendium";

        /// <summary>
        /// Whether a button was pressed: released while over it, having also been down on it,
        /// or submitted. A pointer that wandered out does nothing.
        /// </summary>
        public static bool IsPressed(bool pointerDown, bool pointerOver, bool submitting)
        {
            // The submit action counts as a press even when no pointer is involved.
            return (pointerDown && pointerOver) || submitting;
        }

        // The main menu lists Mods under the native options entry.
        public static List<string> TitleOrder(IList<string> native)
        {
            return InsertAfter(native, MenuButtonRules.Settings, new[] { Mods });
        }

        // The pause menu lists the suite's entry under the native options entry.
        public static List<string> PauseOrder(IList<string> native)
        {
            return InsertAfter(native, MenuButtonRules.Settings, new[] { MenuButtonRules.CyriBex });
        }

        /// <summary>
        /// The native entries with <paramref name="added"/> anchored under
        /// <paramref name="after"/>, or at the end when there is no such entry. Copies of
        /// the added entries already in the list are dropped first, so they are never doubled.
        /// </summary>
        public static List<string> InsertAfter(IList<string> entries, string after, params string[] added)
        {
            // Copies of added entries are dropped by exact, case-sensitive match. A null list
            // yields just the added entries.
            List<string> result = new List<string>();
            if (entries != null)
                foreach (string entry in entries)
                    if (Array.IndexOf(added, entry) < 0) result.Add(entry);

            // The anchor is matched ignoring case, and the first match wins.
            // ["Settings","Quit","Mods"] with Mods gives ["Settings","Mods","Quit"].
            int anchor = result.FindIndex(e => string.Equals(e, after, StringComparison.OrdinalIgnoreCase));
            // With no anchor the added entries go last.
            result.InsertRange(anchor < 0 ? result.Count : anchor + 1, added);
            return result;
        }
    }
}
