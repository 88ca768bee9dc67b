/*
 * Chooses the key hints for the current window context. No window gives none, and typing gives a
 * single Escape hint. A gamepad gives pad hints, and otherwise each context gives its own mouse
 * hints: the inventory, the map, or any other window. Hammer tests an item name against the
 * hammer's token.
 */
using System.Collections.Generic;

namespace CyriBex.UI
{
    public static class WindowHintRules
    {
        public static bool Hammer(string name)
        {
            return name == "$item_hammer";
        }

        public static KeyHint[] Entries(WindowHintContext context, bool gamepad,
            bool typing)
        {
            if (context == WindowHintContext.None) return new KeyHint[0];
            // While typing, only the leave-field hint shows, whatever the context or device.
            if (typing) return new[] { KeyHint.Fixed("Escape", "Leave field") };
            var list = new List<KeyHint>();
            if (gamepad)
            {
                list.Add(KeyHint.Native("JoyButtonA", "Select"));
                // On a pad, only the inventory offers its native B binding. Every other window
                // shows Escape.
                list.Add(context == WindowHintContext.Inventory
                    ? KeyHint.Native("JoyButtonB", "Back")
                    : KeyHint.Fixed("Escape", "Close"));
            }
            else if (context == WindowHintContext.Inventory)
            {
                list.Add(KeyHint.Fixed("Mouse0", "Move"));
                list.Add(KeyHint.Fixed("Mouse1", "Use / equip"));
                list.Add(KeyHint.Fixed("Shift+Mouse0", "Split stack"));
                // Native entries take their key from the game binding, so the close hint follows a
                // rebound Inventory or Map key.
                list.Add(KeyHint.Native("Inventory", "Close"));
            }
            else if (context == WindowHintContext.Map)
            {
                list.Add(KeyHint.Fixed("2×LMB", "Pin"));
                list.Add(KeyHint.Fixed("Mouse0", "Cross off"));
                list.Add(KeyHint.Fixed("Mouse1", "Remove"));
                list.Add(KeyHint.Fixed("Mouse2", "Ping"));
                list.Add(KeyHint.Native("Map", "Close"));
            }
            else
            {
                list.Add(KeyHint.Fixed("Mouse0", "Select"));
                list.Add(KeyHint.Fixed("Escape", "Close"));
            }
            return list.ToArray();
        }
    }
}
