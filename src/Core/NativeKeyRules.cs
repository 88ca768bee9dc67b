using System;

namespace CyriBex.Core
{
    // NativeKeyRules - the binding rules between the CyriBex keys and the
    // game's own, so a bind can be checked against what the game already reads.
    public static class NativeKeyRules
    {
        // a key the game always reads itself, whatever CyriBex holds for it.
        public static string HardCoded(string key)
        {
            if (key == null) return null;
            // Matching ignores case, so "f1" and "F1" name the same key.
            switch (key.ToUpperInvariant())
            {
                case "F1": return "camera control";
                case "F2": return "connection panel";
                case "F3": return "HUD control";
                case "F5": return "console";
                case "F9": return "controller layout";
                case "F11": return "camera / start menu";
                case "J": return "join code";
            }
            return null;
        }

        // a key read off the GUI while it is open.
        public static string DirectUi(string key)
        {
            if (key == null) return null;
            switch (key.ToUpperInvariant())
            {
                case "ESCAPE": return "menu close";
                case "TAB": return "tab switch";
                case "RETURN":
                case "KEYPADENTER": return "stack split confirm";
                case "LEFTARROW":
                case "RIGHTARROW": return "stack split amount";
                case "DOWNARROW":
                case "UPARROW": return "menu list";
                case "F": return "build menu search";
                case "BACKQUOTE": return "radial menu";
            }
            return null;
        }

        // keys the game reads only while cheats are on.
        public static string Cheat(string key)
        {
            if (key == null) return null;
            switch (key.ToUpperInvariant())
            {
                case "Z": return "debug fly";
                case "B": return "debug free building";
                case "K": return "debug kill enemies";
                case "L": return "debug remove drops";
            }
            return null;
        }

        // shift combinations the game reads itself.
        public static string Modified(KeyCombo combo)
        {
            // Only Shift is tested here; other modifiers held along with it do not change the
            // answer.
            if (combo.IsNone || !combo.Shift) return null;
            switch (combo.Key.ToUpperInvariant())
            {
                case "N": return "music skip";
                case "C": return "camera control";
            }
            return null;
        }

        // a controller button.
        public static bool Controller(string key)
            => key != null
            && key.StartsWith("Joystick", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Rules are tried in a fixed order and the first claim wins: hard-coded and GUI keys,
        /// controller buttons, cheat keys only while cheats are on, Shift combos, then the button
        /// lookup. Null means nothing claims the combo.
        /// </summary>
        public static string User(KeyCombo combo, bool cheats, Func<KeyCombo, string> button)
        {
            if (combo.IsNone) return null;
            string blocker = HardCoded(combo.Key) ?? DirectUi(combo.Key);
            if (blocker != null) return blocker;
            if (Controller(combo.Key)) return "controller button";
            if (cheats) { blocker = Cheat(combo.Key); if (blocker != null) return blocker; }
            blocker = Modified(combo);
            if (blocker != null) return blocker;
            // The button lookup sees only combos without a modifier. With no lookup given, only
            // the fixed rules apply.
            return combo.HasModifier || button == null ? null : button(combo);
        }

        // true when the combo is taken by a game button and by nothing else.
        public static bool OnlyButton(KeyCombo combo, bool cheats, Func<KeyCombo, string> button)
        {
            // Follows the order in User, so this is true exactly when User's answer would come
            // from the button lookup.
            if (combo.IsNone || combo.HasModifier || button == null) return false;
            if (HardCoded(combo.Key) != null || DirectUi(combo.Key) != null || Controller(combo.Key)) return false;
            if (cheats && Cheat(combo.Key) != null) return false;
            return Modified(combo) == null && button(combo) != null;
        }

        /// <summary>
        /// Any non-null description counts as taken.
        /// </summary>
        public static bool Native(KeyCombo combo, bool cheats, Func<KeyCombo, string> button)
            => User(combo, cheats, button) != null;
    }
}
