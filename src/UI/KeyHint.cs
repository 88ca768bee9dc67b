/*
 * Describes key hints and turns them into display text. A KeyHint holds either a fixed cap or a
 * binding ID, plus a label; Native builds a binding ID with a native: prefix. KeyHintMath.Format
 * resolves bound hints through a lookup the caller supplies, then shortens key names with Cap. It
 * drops hints that have no label or an empty caption, leaving caption and label pairs. Signature
 * joins those pairs into one string for change detection, and the constants and width helpers size
 * the drawn strip.
 */
using System.Collections.Generic;
namespace CyriBex.UI
{
    /// <summary>
    /// A key cap beside its action. Prefer BindId so inventory, configuration and native inputs
    /// remain one canonical source.
    /// </summary>
    public sealed class KeyHint
    {
        /// <summary>A fixed cap, for presentation-only inputs never saved anywhere.</summary>
        public string Cap { get; private set; }
        /// <summary>Inventory-owned binding ID, looked up at refresh time.</summary>
        public string BindId { get; private set; }
        public string Label { get; private set; }
        public static KeyHint Fixed(string cap, string label) => new KeyHint { Cap = cap, Label = label };
        public static KeyHint Bound(string bindId, string label) => new KeyHint { BindId = bindId, Label = label };
        /// <summary>A Valheim VirtualAxes entry, looked up the same way as a native action name.</summary>
        public static KeyHint Native(string action, string label) => Bound("native:" + action, label);
    }
    /// <summary>Pure formatter for testability.</summary>
    public static class KeyHintMath
    {
        /// <summary>Acknowledged GUIManager fallback for a missing key binding.</summary>
        public const string MissingBinding = "MISSING KEY BINDING";
        // Gap separates actions. PairGap separates one action's cap from its label.
        public const float Gap = 18f;
        public const float PairGap = 6f;
        public const float CapHeight = 26f;
        public const float CapPad = 10f;
        public const float CapSize = 16f;
        public const float CapRadius = 6f;
        public const float CapGap = 3f;
        public const float LabelSize = 18f;
        public const float StripHeight = 44f;
        public const float StripPad = 16f;
        public const float StripCentre = 50f;
        public const float BarBottom = 28f;
        public const float CapBorder = 2f;
        public const float CapEdgeGray = 0.5f;
        public const float CapFillGray = 0.1f;
        public const float CapFillAlpha = 0.9f;
        /// <summary>Mouse button caps spelled as chip captions.</summary>
        public static string ChipCap(string cap)
        {
            // Null becomes empty; each replacement runs over the whole string, so every LMB in it
            // becomes Mouse-1.
            return (cap ?? "").Replace("LMB", "Mouse-1").Replace("RMB", "Mouse-2").Replace("MMB", "Mouse-3");
        }
        /// <summary>
        /// A cap is its text width plus padding on both sides, but never narrower than it is tall;
        /// e.g. text 4 gives max(26, 24) = 26, and text 30 gives 50.
        /// </summary>
        public static float CapWidth(float text) => global::System.Math.Max(CapHeight, text + CapPad * 2f);
        public static float RowWidth(IList<float> caps, IList<float> labels)
        {
            float width = 0f;
            // Only indices present in both lists count, and a null list counts as empty.
            int pairs = global::System.Math.Min(caps == null ? 0 : caps.Count, labels == null ? 0 : labels.Count);
            for (int i = 0; i < pairs; i++)
            {
                // A zero-width label adds neither itself nor PairGap, and every pair after the
                // first adds Gap; e.g. caps 30 and 6 with labels 40 and 0 give (50 + 6 + 40) + (26
                // + 18) = 140.
                width += CapWidth(caps[i]) + (labels[i] > 0f ? PairGap + labels[i] : 0f);
                if (i > 0)
                {
                    width += Gap;
                }
            }
            return width;
        }
        /// <summary>Split a combination caption. Exposed separately for rendering.</summary>
        public static string[] Caps(string combo)
        {
            if (string.IsNullOrEmpty(combo) || combo == "None")
            {
                return new string[0];
            }
            // Each part is trimmed and shortened as in Cap, e.g. "LeftShift + Mouse0" gives Shift
            // and LMB.
            string[] parts = combo.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Part(parts[i].Trim());
            }
            return parts;
        }
        /// <summary>A combination caption with its parts shortened and joined by spaces.</summary>
        public static string Cap(string combo)
        {
            if (string.IsNullOrEmpty(combo))
            {
                return "";
            }
            string[] parts = combo.Split('+');
            for (int i = 0; i < parts.Length; i++)
            {
                parts[i] = Part(parts[i].Trim());
            }
            // Example: "LeftControl+Alpha1" becomes "Ctrl 1".
            return string.Join(" ", parts);
        }
        private static string Part(string key)
        {
            switch (key)
            {
                case "Delete": return "Del";
                case "Escape": return "Esc";
                case "Return": return "Enter";
                case "Mouse0": return "LMB";
                case "Mouse1": return "RMB";
                case "Mouse2": return "MMB";
                // Dash-numbered mouse names, such as those ChipCap produces, map back to the same
                // short forms; their numbers run one higher than Unity's Mouse0 to Mouse2.
                case "Mouse-1": return "LMB";
                case "Mouse-2": return "RMB";
                case "Mouse-3": return "MMB";
                case "LeftShift": case "RightShift": return "Shift";
                case "LeftControl": case "RightControl": return "Ctrl";
                case "LeftAlt": case "RightAlt": return "Alt";
                case "BackQuote": return "`";
                case "PageUp": return "PgUp";
                case "PageDown": return "PgDn";
            }
            // Unity digit key names such as Alpha7 and Keypad3 become 7 and Num 3; the length
            // checks limit this to a single trailing digit.
            if (key.Length == 6 && key.StartsWith("Alpha", global::System.StringComparison.Ordinal)
                && char.IsDigit(key[5]))
            {
                return key.Substring(5);
            }
            if (key.Length == 7 && key.StartsWith("Keypad", global::System.StringComparison.Ordinal)
                && char.IsDigit(key[6]))
            {
                return "Num " + key.Substring(6);
            }
            return key;
        }
        /// <summary>Components of a labelled strip.</summary>
        public static List<string[]> Format(IEnumerable<KeyHint> entries,
            global::System.Func<string, string> lookup)
        {
            List<string[]> rows = new List<string[]>();
            if (entries == null)
            {
                return rows;
            }
            foreach (KeyHint entry in entries)
            {
                if (entry == null || string.IsNullOrEmpty(entry.Label))
                {
                    continue;
                }
                // A bound hint ignores Cap and uses the lookup; with no lookup its caption is
                // empty, so it is dropped below.
                string combo = entry.BindId != null
                    ? Cap(lookup != null ? lookup(entry.BindId) : null)
                    : Cap(entry.Cap);
                if (combo.Length == 0)
                {
                    continue;
                }
                rows.Add(new[] { combo, entry.Label });
            }
            return rows;
        }
        /// <summary>For change detection without re-allocating strings elsewhere.</summary>
        public static string Signature(List<string[]> rows)
        {
            string[] parts = new string[rows.Count];
            for (int i = 0; i < rows.Count; i++)
            {
                // Unit and record separator characters keep different caption and label splits
                // from giving the same signature, as long as neither text contains them.
                parts[i] = rows[i][0] + "\x1f" + rows[i][1];
            }
            return string.Join("\x1e", parts);
        }
    }
}
