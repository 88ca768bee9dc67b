using System;
using UnityEngine;

namespace CyriBex.Core;

/// <summary>The three back packs, and what one is worth while it is worn.</summary>
public static class PackRules
{
    public struct Pack
    {
        public readonly string Prefab, Title;
        public readonly int Rows, Carry;
        public Pack(string prefab, string title, int rows, int carry)
        { Prefab = prefab; Title = title; Rows = rows; Carry = carry; }
    }

    public const int MaxRows = 3;

    /// <summary>
    /// Rows stay within 1..MaxRows, and carry is 25 per row.
    /// </summary>
    public static readonly Pack[] All =
    {
        new("MW_BackpackHide", "Hide pack", 1, 25),
        new("MW_BackpackTroll", "Troll-hide pack", 2, 50),
        new("MW_BackpackLox", "Lox-hide pack", 3, 75),
    };

    /// <summary>
    /// Ordinal, case-sensitive match on the prefab name; null matches nothing.
    /// </summary>
    public static bool TryGet(string prefab, out Pack pack)
    {
        foreach (var candidate in All)
            if (string.Equals(candidate.Prefab, prefab, StringComparison.Ordinal))
            { pack = candidate; return true; }
        // A miss leaves null names and zero rows and carry.
        pack = default;
        return false;
    }

    public static bool Is(string prefab) => TryGet(prefab, out _);

    /// <summary>The rows this prefab stands for, or none at all for anything else.</summary>
    public static int Rows(string prefab) => TryGet(prefab, out var p) ? p.Rows : 0;

    /// <summary>
    /// The rows a loaded character earns for what it carries: when the pack is
    /// registered, or when it is both marked and equipped.
    /// </summary>
    public static int RestoreRows(string prefab, bool marked, bool equipped, bool registered)
        => !registered && !(marked && equipped) ? 0 : Rows(prefab);

    /// <summary>The effect's description, for a pack of this many rows.</summary>
    public static string Description(Pack pack) => pack.Rows == 1
        ? Lang.T("core.pack_text_one", "Worn on the back. Adds {0} row to the bag and {1} carry weight.", pack.Rows, pack.Carry)
        : Lang.T("core.pack_text", "Worn on the back. Adds {0} rows to the bag and {1} carry weight.", pack.Rows, pack.Carry);
}
