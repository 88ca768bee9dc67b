/*
 * Decides whether an item counts as a scythe or shovel harvest tool, and whether a single,
 * non-expendable item may roll a higher rarity; attack flags are checked before prefab names.
 */
using System;

namespace CyriBex.Core;

/// <summary>Gear eligibility rules.</summary>
public static class GearEligibilityRules
{
    public static HarvestToolKind ClassifyHarvestTool(
        string prefab, bool harvest = false, bool snowShovel = false,
        string attackAnimation = null)
    {
        // The harvest flag wins over everything else, a snow-shovel attack counts only with the
        // "shovel" animation, and otherwise the prefab name is matched ignoring case.
        if (harvest) return HarvestToolKind.Scythe;
        if (snowShovel && attackAnimation == "shovel") return HarvestToolKind.Shovel;
        if (string.Equals(prefab, "Scythe", StringComparison.OrdinalIgnoreCase))
            return HarvestToolKind.Scythe;
        if (string.Equals(prefab, "Shovel", StringComparison.OrdinalIgnoreCase))
            return HarvestToolKind.Shovel;
        return HarvestToolKind.None;
    }

    public static HarvestToolKind HarvestToolOf(ItemDrop.ItemData item, string prefab = null)
    {
        var attack = item?.m_shared?.m_attack;
        var kind = ClassifyHarvestTool(prefab,
            attack?.m_harvest ?? false, attack?.m_snowShovel ?? false, attack?.m_attackAnimation);
        // An explicit prefab that classifies as nothing is final; only a null prefab falls back to
        // the name of the drop prefab.
        if (kind != HarvestToolKind.None || prefab != null) return kind;
        // Fall back to the name of the item's drop prefab.
        var asset = item?.m_dropPrefab;
        return asset == null
            ? HarvestToolKind.None
            : ClassifyHarvestTool(asset.name);
    }

    public static string HarvestToolLabel(HarvestToolKind kind) => kind switch
    {
        HarvestToolKind.Scythe => Lang.T("core.tooltip_scythe", "Scythe"),
        HarvestToolKind.Shovel => Lang.T("core.tooltip_shovel", "Shovel"),
        _ => null,
    };

    /// <summary>
    /// itemType is not consulted: an item is expendable when it uses durability and drains above
    /// zero.
    /// </summary>
    public static bool IsExpendable(string itemType, bool useDurability, float durabilityDrain) =>
        useDurability && durabilityDrain > 0f;

    /// <summary>Whether a quality-1 item may be offered as a higher-quality inventory rarity.</summary>
    public static bool CanRollRarity(string itemType, int maxStack,
                                     bool useDurability, float durabilityDrain,
                                     HarvestToolKind harvestTool = HarvestToolKind.None)
    {
        // Stackable or expendable items never roll, e.g. a Torch with drain 1 is refused; a
        // harvest tool qualifies whatever its type.
        if (maxStack != 1 || IsExpendable(itemType, useDurability, durabilityDrain)) return false;
        if (harvestTool != HarvestToolKind.None) return true;
        switch (itemType)
        {
            case "OneHandedWeapon": case "TwoHandedWeapon": case "TwoHandedWeaponLeft":
            case "Bow": case "Shield": case "Helmet": case "Chest": case "Torch":
            case "Legs": case "Tool": case "Shoulder": case "Utility": case "Trinket":
                return true;
            default: return false;
        }
    }
}
