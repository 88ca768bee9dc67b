using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Core;

/// Speaker-independent item card model, ready for the mod's own typography.
public sealed class ItemTooltip {
    public Sprite Icon { get; internal set; }
    public string Name { get; internal set; }
    public int Quality { get; internal set; }
    /// Comparison heading.
    public string Context { get; set; }
    public string Kind { get; set; }
    public string Hands { get; internal set; }
    public float Weight { get; internal set; }
    public float UnitWeight { get; internal set; }
    /// <summary>
    /// Defaults to shown. ActiveMead turns it off for effect cards.
    /// </summary>
    public bool ShowWeight { get; internal set; } = true;
    /// <summary>
    /// Hovered weight minus this card's weight, set only on comparison cards.
    /// </summary>
    public float WeightComparison { get; internal set; }
    public string Rarity { get; set; }
    public Color? RarityColor { get; set; }
    public List<TooltipStat> Stats { get; } = new List<TooltipStat>();
    public List<(string Name, string Effect)> Bonuses { get; } = new List<(string, string)>();
    public List<(string Name, string Effect, string Color)> Enchantments { get; } = new List<(string, string, string)>();
    public List<string> Gems { get; } = new List<string>();
    public int EmptySockets { get; set; }
    /// Trailing text appended after the card's rows.
    public string AppendedText { get; internal set; }
    public List<string> Footer { get; } = new List<string>();
}

/// Exact stock row, adjusted only for quality multipliers the game itself applies.
public sealed class TooltipStat {
    /// <summary>
    /// unit defaults to an empty string and is never null unless a caller passes null.
    /// </summary>
    public TooltipStat(string key, string label, string value, float amount, bool higherIsBetter, string unit = "") {
        Key = key;
        Label = label;
        Value = value;
        Amount = amount;
        HigherIsBetter = higherIsBetter;
        Unit = unit;
    }
    public string Key { get; }
    public string Label { get; }
    public string Value { get; }
    public string Range { get; internal set; }
    public float Amount { get; }
    public bool HigherIsBetter { get; }
    public float Change { get; internal set; }
    /// <summary>
    /// Zero until CompareTo runs. After that it is the candidate's amount minus Amount.
    /// </summary>
    public float Comparison { get; private set; }
    public string Unit { get; }
    public bool Tinted { get; internal set; }

    public void ScaleUpgrade(float multiplier) {
        // The native row only exposes percentage text; composing another projection is the same relative transformation.
        Change = ((1f + Change / 100f) * multiplier - 1f) * 100f;
    }

    public void CompareTo(float candidate) {
        Comparison = candidate - Amount;
    }
}
