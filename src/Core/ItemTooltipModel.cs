using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace CyriBex.Core;

internal static class ItemTooltipRules {
    internal enum HoverAction { Keep, DrawCompact, RestoreNative }

    /// The compact/native routing decision for one hovered item, pulled out of the Hud transpiler so tooltip integration stops needing a live game to test.
    internal static HoverAction RouteHover(bool compactOpen, bool compactItem) {
        // A compact item is always drawn compact. A non-compact item restores native only while
        // the compact card is open, and otherwise nothing changes.
        if (compactItem) {
            return HoverAction.DrawCompact;
        }
        return compactOpen ? HoverAction.RestoreNative : HoverAction.Keep;
    }
}

/// The text surgery that turns native item tooltips into the plain data models, kept free of Unity scene state and the game's field reflection so the load-bearing string rules are testable without launching the game.
internal static class ItemTooltipText {
    /// The stock multiplication sign.
    internal const string Times = "×";
    /// <summary>
    /// A leading token ends at the first colon, space or tab.
    /// </summary>
    private static readonly char[] TokenEnd = new[] { ':', ' ', '\t' };
    private static readonly Regex Break = new Regex(@"<br\s*/?>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Only the listed rich-text tags and hex colour tags are removed; other angle-bracket text
    /// stays. The lookahead needs the name to end at whitespace, '=' or '&gt;', so "b" never
    /// matches "&lt;br&gt;" (Break handles that first).
    /// </summary>
    private static readonly Regex Markup = new Regex(@"</?(?:#[\da-f]{3,8}|color|size|font|font-weight|style|alpha|mark|voffset|indent|line-height|align|material|cspace|mspace|pos|width|margin|margin-left|margin-right|link|sprite|b|i|u|s|sub|sup|noparse|uppercase|lowercase|allcaps|smallcaps|nobr)(?=[\s=>])[^>]*>", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Removes one parenthesised group on a single line that holds $item_total or $item_current,
    /// plus the spaces before it: "Health 20 ($item_total 3)" becomes "Health 20".
    /// </summary>
    private static readonly Regex Total = new Regex(@"[ \t]*\([^()\r\n]*\$item_(?:total|current)\b[^()\r\n]*\)", RegexOptions.CultureInvariant);
    /// <summary>
    /// Whole words only, with an optional s, ed or ing ending, so "armours" and "travelling" match.
    /// </summary>
    private static readonly Regex British = new Regex(@"\b(?:armour|colour|defence|offence|metre|centimetre|litre|favour|neighbour|behaviour|centre|travelling|cancelled|grey)(?:s|ed|ing)?\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly (string From, string To)[] Spellings = {
        ("armour", "armor"), ("colour", "color"), ("defence", "defense"), ("offence", "offense"),
        ("metre", "meter"), ("centimetre", "centimeter"), ("litre", "liter"), ("favour", "favor"),
        ("neighbour", "neighbor"), ("behaviour", "behavior"), ("centre", "center"), ("travelling", "traveling"),
        ("cancelled", "canceled"), ("grey", "gray")
    };
    /// <summary>
    /// A label containing any of these marks is treated as a sentence and keeps its casing.
    /// </summary>
    private static readonly char[] LabelBreaks = new[] { '.', ',', '\'', '’', '!', '?' };

    internal static string Plain(string text) {
        // Null is treated as empty, and line breaks become newlines before the tags are stripped.
        text = Break.Replace(text ?? "", "\n");
        return Markup.Replace(text, "").Trim();
    }

    internal static string WithoutTotals(string text) {
        return Total.Replace(Plain(text), "");
    }

    internal static string LeadingToken(string line) {
        int split = line.IndexOfAny(TokenEnd);
        // A line with no separator is its own token.
        return split < 0 ? line : line.Substring(0, split);
    }

    internal static bool HasToken(string line, params string[] tokens) {
        return Array.IndexOf(tokens, LeadingToken(line)) >= 0;
    }

    /// Converts stock StringBuilder lines to ordinary text. The repeat marker for
    /// consumables ($item_total, $item_current) is not a strength value and is left out.
    internal static List<string> Details(string text, Predicate<string> skip = null, string description = null, Func<string, string> local = null, bool english = false) {
        List<string> rows = new List<string>();
        HashSet<string> descriptions = new HashSet<string>(StringComparer.Ordinal);
        if (!string.IsNullOrEmpty(description)) {
            foreach (string line in Plain(description).Split('\n')) {
                descriptions.Add(line.Trim());
            }
            // Compare in the same spelling the caller will add next to them.
            if (local != null) {
                foreach (string line in Plain(local(description)).Split('\n')) {
                    descriptions.Add(line.Trim());
                }
            }
        }
        // StringBuilder appends "×" to consumables to show repetition; it is not a potion strength and must not become a table row.
        foreach (string source in WithoutTotals(text).Split('\n')) {
            string raw = source.Trim();
            // Lines equal to a description line, in raw or localised form, are dropped after
            // trimming.
            if (raw.Length == 0 || descriptions.Contains(raw)) {
                continue;
            }
            if (skip != null && skip(raw)) {
                continue;
            }
            // Plain runs again after localising, since translated text can carry its own markup.
            string line = Plain(local != null ? local(raw) : raw);
            if (english) {
                line = English(line);
                int split = line.IndexOf(':');
                // "ARMOUR: 20" becomes "ARMOR: 20" through English, then "Armor: 20" through
                // Label. Only a leading part of up to three words with no punctuation is
                // relabelled.
                if (split > 0 && char.IsLetter(line[0]) && IsShortLabel(line.Substring(0, split).TrimEnd())) {
                    line = Label(line.Substring(0, split).TrimEnd()) + line.Substring(split);
                }
            }
            // Duplicate rows are dropped; the first keeps its place.
            if (line.Length > 0 && !rows.Contains(line)) {
                rows.Add(line);
            }
        }
        return rows;
    }

    internal static string English(string text) {
        // Token sources are translated first; a word is admitted only when every official word in it has the same list of spellings.
        return British.Replace(text, match => {
            foreach ((string From, string To) in Spellings) {
                // Case is carried over: "Colours" becomes "Colors" and "GREY" becomes "GRAY".
                if (match.Value.StartsWith(From, StringComparison.OrdinalIgnoreCase)) {
                    string replaced = To + match.Value.Substring(From.Length);
                    if (match.Value == match.Value.ToUpperInvariant()) {
                        return replaced.ToUpperInvariant();
                    }
                    return char.IsUpper(match.Value[0]) ? char.ToUpperInvariant(replaced[0]) + replaced.Substring(1) : replaced;
                }
            }
            return match.Value;
        });
    }

    internal static string Name(string text) { return English(text); }

    internal static bool IsShortLabel(string text) {
        return !string.IsNullOrEmpty(text) && text.IndexOfAny(LabelBreaks) < 0 && text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length <= 3;
    }

    internal static string Label(string text) {
        if (string.IsNullOrEmpty(text)) {
            return "";
        }
        string lower = text.ToLowerInvariant();
        // "FIRE DAMAGE" becomes "Fire damage".
        return char.ToUpperInvariant(lower[0]) + lower.Substring(1);
    }

    internal static string Number(float value) {
        // Stock damage and stat values have at most display precision.
        return value.ToString("0.##", CultureInfo.InvariantCulture);
    }

    internal static string Signed(float value) {
        // Stock material notes use U+2212 for negative values and omit a plus sign for
        // zero; a model that can distinguish upgrades must keep that sign information.
        return value.ToString("+0.##;−0.##;0", CultureInfo.InvariantCulture);
    }

    internal static string DamageRange(float amount, float min, float max) {
        // Stock displays the varied range that the game actually rolls: [min, max],
        // scaled by damage modifiers and rounded - never coordinate-prefixed ("n") or
        // single-unit (GetDamageString's "r1-r2").
        return "(" + Mathf.RoundToInt(amount * min) + "-" + Mathf.RoundToInt(amount * max) + ")";
    }

    internal static float Gain(float value, float before) {
        // Do not turn "nothing before, something now" into an arbitrary percentage; the comparison label already carries that fact.
        return before != 0f ? (value - before) / Mathf.Abs(before) * 100f : 0f;
    }

}
