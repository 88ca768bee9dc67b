using System;
using CyriBex.UI;

namespace CyriBex.Core;

/// <summary>
/// Translates the Modifiers selector's chips into native difficulty presets.
/// "Default" stands for the native "Normal" preset; names outside the known
/// chips are refused rather than written.
/// </summary>
public static class ModifierRules
{
    /// <summary>The chips, in selector order.</summary>
    public static readonly string[] Chips =
    {
        "Easy", "Hard", "Hardcore", "Casual", "Hammer", "Immersive", "Default"
    };

    /// <summary>A selection name mapped to a native preset string, else null.</summary>
    public static string Preset(string chip)
    {
        // Null or empty names no preset.
        if (string.IsNullOrEmpty(chip)) return null;
        // "Default" becomes "Normal"; other names match case-insensitively and come back in the
        // chip's own casing, so "hard" gives "Hard".
        if (string.Equals(chip, "Default", StringComparison.OrdinalIgnoreCase)) return "Normal";
        foreach (var known in Chips)
            if (string.Equals(known, chip, StringComparison.OrdinalIgnoreCase)) return known;
        return null;
    }

    /// <summary>The chip a stored preset selects, else -1.</summary>
    public static int Chosen(string preset)
    {
        if (string.IsNullOrEmpty(preset)) return -1;
        // Both "Normal" and a stored "Default" select the Default chip, index 6.
        if (string.Equals(preset, "Normal", StringComparison.OrdinalIgnoreCase)
            || string.Equals(preset, "Default", StringComparison.OrdinalIgnoreCase))
            return Array.IndexOf(Chips, "Default");
        for (int i = 0; i < Chips.Length; i++)
            if (string.Equals(Chips[i], preset, StringComparison.OrdinalIgnoreCase)) return i;
        // An unknown or retired preset selects no chip.
        return -1;
    }

    /// <summary>Whether this many steps would render as a strip: two or more.</summary>
    public static bool Segmented(int steps) => steps >= 2;
}
