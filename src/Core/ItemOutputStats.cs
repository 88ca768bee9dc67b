/*
 * Builds the rows of basic item stats for a tooltip. Which stat groups apply depends on item type
 * and durability, and each quality-dependent row carries its value at the target quality plus its
 * value at an earlier quality for comparison. Food details, damage, armor, block power and
 * durability appear only when positive, and weight is always added last.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Core;

/// <summary>The muted item line plus only the derived lines it relevantly moves.</summary>
public static class ItemOutputStats
{
    /// <summary>
    /// Flags combine, e.g. a durable sword gets Damage | Block | Durability.
    /// </summary>
    [System.Flags] public enum Group { None = 0, Food = 1, Damage = 2, Armor = 4, Block = 8, Durability = 16 }
    public readonly struct Line
    {
        public readonly string Label;
        public readonly string Text;
        public readonly string Unit;
        public readonly float Before;
        public readonly float Value;
        public readonly bool Compare;
        /// <summary>
        /// Rows without a comparison repeat Value as Before, and text-only rows use 0 for both.
        /// </summary>
        internal Line(string label, float before, float value, bool compare = false, string text = null, string unit = "")
        {
            Label = label; Before = before; Value = value; Compare = compare; Text = text; Unit = unit;
        }
    }
    public static string BlockPowerLabel => Lang.T("core.block_power", "Block power");
    public static string BlockArmorLabel => Lang.T("core.tooltip_block_armor", "Block armor");
    public static string ArmorLabel => Lang.T("core.armor", "Armor");
    /// <summary>
    /// Consumables get only Food, even with durability. Other types get Durability when durable,
    /// plus armor, block or damage by type; types not listed, such as Tool or Utility, get
    /// durability at most.
    /// </summary>
    public static Group Groups(ItemDrop.ItemData.ItemType type, bool durability)
    {
        if (type == ItemDrop.ItemData.ItemType.Consumable) return Group.Food;
        Group stats = durability ? Group.Durability : Group.None;
        switch (type)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
                stats |= Group.Armor; break;
            case ItemDrop.ItemData.ItemType.Shield:
                stats |= Group.Block; break;
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Torch:
                stats |= Group.Damage | Group.Block; break;
            case ItemDrop.ItemData.ItemType.Ammo:
            case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                stats |= Group.Damage; break;
        }
        return stats;
    }

    public static List<Line> Read(ItemDrop.ItemData item, int before, int quality, int worldLevel)
    {
        var lines = new List<Line>();
        if (item == null) return lines;
        ItemDrop.ItemData.SharedData shared = item.m_shared;
        HarvestToolKind tool = GearEligibilityRules.HarvestToolOf(item);
        // A harvest tool is treated as Tool whatever its real type, so it shows only durability
        // and weight.
        var type = tool == HarvestToolKind.None ? shared.m_itemType : ItemDrop.ItemData.ItemType.Tool;
        Group stats = Groups(type, shared.m_useDurability);
        if (stats.HasFlag(Group.Food))
        {
            AddWhenPositive(shared.m_food, Localize("$item_food_health"), unit: " hp");
            AddWhenPositive(shared.m_foodStamina, Localize("$item_food_stamina"));
            AddWhenPositive(shared.m_foodEitr, Localize("$item_food_eitr"));
            if (shared.m_foodBurnTime > 0f)
                lines.Add(new Line(Localize("$item_food_duration"), 0f, 0f, text: CyriBex.UI.DurationText.Format(shared.m_foodBurnTime)));
            AddWhenPositive(shared.m_foodRegen, Localize("$item_food_regen"), unit: " hp/10 s");
            StatusEffect effect = shared.m_consumeStatusEffect;
            if (effect != null)
            {
                string name = Localize(effect.m_name);
                string duration = effect.m_ttl > 0f ? CyriBex.UI.DurationText.Format(effect.m_ttl) : null;
                lines.Add(new Line(Lang.T("core.effect", "Effect"), 0f, 0f,
                    text: CompendiumBookRules.JoinDetails(name, duration)));
            }
        }
        // Each quality-dependent stat is read at quality and at before; e.g. armor 20 at before
        // and 22 at quality gives a compared row from 20 to 22. A stat that is not positive at the
        // new quality is left out even if it was positive before.
        if (stats.HasFlag(Group.Damage))
            AddWhenPositive(item.GetDamage(quality, worldLevel).GetTotalDamage(), Lang.T("core.damage", "Damage"), item.GetDamage(before, worldLevel).GetTotalDamage());
        if (stats.HasFlag(Group.Armor))
            AddWhenPositive(item.GetArmor(quality, worldLevel), ArmorLabel, item.GetArmor(before, worldLevel));
        // Block power is read with a skill factor of 0.
        if (stats.HasFlag(Group.Block))
            AddWhenPositive(item.GetBlockPower(quality, 0f), BlockPowerLabel, item.GetBlockPower(before, 0f));
        if (stats.HasFlag(Group.Durability))
            AddWhenPositive(item.GetMaxDurability(quality), Lang.T("core.durability", "Durability"), item.GetMaxDurability(before));
        // Weight is added every time and is never compared.
        float weight = item.GetWeight(1);
        lines.Add(new Line(Lang.T("core.weight", "Weight"), weight, weight, text: null, unit: " kg"));
        return lines;

        // Empty tokens give an empty string; without a Localization instance the raw token is
        // kept, and text that still looks like a token is resolved by DisplayNameRules.
        string Localize(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            string text = Localization.instance != null ? Localization.instance.Localize(token) : token;
            return DisplayNameRules.IsToken(text) ? DisplayNameRules.Resolve(text) : text;
        }
        // A null previous marks rows such as food stats, which repeat the value as Before and are
        // not compared.
        void AddWhenPositive(float value, string label, float? previous = null, string unit = "")
        {
            if (value > 0f) lines.Add(new Line(label, previous ?? value, value, compare: previous.HasValue, unit: unit));
        }
    }
}
