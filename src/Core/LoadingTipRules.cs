using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    /// <summary>
    /// CyriBex' tips on Valheim's loading screen. One table: a gate, then the sentence
    /// it admits. The table holds the English text; the shown line is looked up from it.
    /// </summary>
    public static class LoadingTipRules
    {
        /// <summary>
        /// Pairs of entries: an even slot holds the gate key, or null for a tip that is always
        /// shown, and the odd slot after it holds the English sentence. Entries must stay in pairs,
        /// or the last text loses its gate.
        /// </summary>
        private static readonly string[] Table =
        {
            // Never gated.
            null, "F8 opens the CyriBex settings.",
            "crafting.automation_chests", "Crafting and building also use the materials in chests near you.",
            "crafting.crafting_panel", "The Recycle tab of the crafting window gives back part of what an item cost.",
            "crafting.nearby_repair", "Shift and click with the hammer repairs every piece in range.",
            "inventory.chest_preview", "Pointing at a chest shows what is inside it without opening it.",
            "inventory.drop_needs_ctrl", "Hold the drop key, Ctrl by default, to drop an item you drag out of the inventory.",
            "inventory.pickup", "Loose items near you glide to you when they fit in your inventory.",
            "farming.area_harvest", "Alt-interact picks matching ready plants, stones and other pickables nearby.",
            "farming.plant_return", "The cultivator can remove a planted crop and gives back what it cost.",
            "world.unowned_beds", "At night you can sleep in a bed nobody has claimed without claiming it.",
        };

        /// <summary>
        /// Counts pairs, not strings: 11 pairs are 22 strings, so Count is 11.
        /// </summary>
        public static int Count { get { return Table.Length / 2; } }

        /// <summary>The key that gates the tip, or null for one that is never gated.</summary>
        public static string Setting(int index) { return Table[index * 2]; }

        /// <summary>The English sentence.</summary>
        public static string Text(int index) { return Table[index * 2 + 1]; }

        /// <summary>The line the player reads, in their language where one is available.</summary>
        public static string TextShown(int index)
        {
            // The language key is built from the English sentence, so rewording a tip also changes
            // the key its translation is looked up under.
            return Lang.Derived("core.loading_tip." + LangRules.Slug(Text(index)), Text(index));
        }

        /// <summary>Every tip the player has switched on, already in their language.</summary>
        public static List<string> Shown(Func<string, bool> on)
        {
            List<string> result = new List<string>();
            for (int i = 0; i < Count; i++)
            {
                // An ungated tip is always listed. With a null switch function, only ungated tips
                // are listed.
                if (Setting(i) == null || (on != null && on(Setting(i))))
                    result.Add(TextShown(i));
            }
            return result;
        }

        /// <summary>
        /// Put the switched-on tips into Valheim's deck and take out those switched off,
        /// without touching the game's own tips.
        ///
        /// A tip whose shown line changed since it was put in has its old line removed.
        /// A tip already in the deck is not added a second time.
        /// </summary>
        public static bool Sync(IList<string> tips, IList<string> shown)
        {
            if (tips == null)
                return false;
            bool changed = false;
            for (int i = 0; i < Count; i++)
            {
                string line = TextShown(i);
                // Put is sized from Table. Static initialisers run in textual order, so Table must
                // stay declared before Put.
                string put = Put[i];
                if (put != null && put != line)
                {
                    // List.Remove takes out one copy per call, so this loops until every copy of
                    // the old line is gone.
                    while (tips.Remove(put))
                        changed = true;
                }

                // The check is against the shown, translated line, so the shown list must hold
                // TextShown output, as Shown() returns.
                if (shown != null && shown.Contains(line))
                {
                    if (!tips.Contains(line))
                    {
                        tips.Add(line);
                        changed = true;
                    }

                    // The line is recorded even when the deck already held it, so a later
                    // switch-off removes that copy as well.
                    Put[i] = line;
                }
                else
                {
                    while (tips.Remove(line))
                        changed = true;

                    Put[i] = null;
                }
            }

            return changed;
        }

        /// <summary>One line of a tip file, trimmed; blank lines read as empty.</summary>
        public static string Line(string native)
        {
            // Null, empty and whitespace-only lines all read as "".
            return string.IsNullOrWhiteSpace(native) ? "" : native.Trim();
        }

        // The line this class put in the deck last, per table entry.
        private static readonly string[] Put = new string[Table.Length / 2];
    }
}
