using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Core;

/// Reads stock tooltips back into a theme-agnostic model after the mod has had its turn.
public static class ItemTips {
    /// Invalidates a live item card when another mod changes stats from outside the game object.
    public static Func<ItemDrop.ItemData, long> Revision;
    /// Temporary hotbar placement supplied by the restore mod without making Core depend on it.
    public static Func<int, ItemDrop.ItemData> ReservedHotbarItem;
    public static Func<ItemDrop.ItemData, (ItemDrop.ItemData item, string heading, Player.Food food, StatusEffect effect)> ComparisonTarget;
    public static Func<bool> AllItemsTeleport;
    /// Returns the inventory item a candidate would replace, where another mod (the cell controller) owns that choice; null - no intended substitute, compare to nothing.
    public static Func<ItemDrop.ItemData, ItemDrop.ItemData> WornProvider;
    /// Supplies the owning mod's rarity identity colour; when null (or when it answers null) the card uses Theme.ItemName.
    public static Func<ItemDrop.ItemData, Color?> NameColorProvider;

    /// <summary>
    /// Weak keys: a binding lives only as long as its tooltip object, and each tooltip holds at
    /// most one.
    /// </summary>
    private static readonly ConditionalWeakTable<Component, Binding> Items = new ConditionalWeakTable<Component, Binding>();

    private sealed class Binding {
        internal ItemDrop.ItemData Item;
        internal bool Passive;
        internal int Quality;
    }

    /// Binds a tooltip object (cell or recipe row) to its live item so Fill and TryGet
    /// can recover it by reference, with no parsing.
    public static void Bind(Component tooltip, ItemDrop.ItemData item, bool passive = false, int quality = 0) {
        if (tooltip == null) {
            return;
        }
        // Rebinding the same item only refreshes the flags and keeps the existing Binding.
        if (Items.TryGetValue(tooltip, out Binding existing) && ReferenceEquals(existing.Item, item)) {
            existing.Passive = passive;
            existing.Quality = quality;
            return;
        }
        // A different item replaces the binding. A null item just removes it, so TryGet then
        // returns false.
        Items.Remove(tooltip);
        if (item != null) {
            Items.Add(tooltip, new Binding {
                Item = item,
                Passive = passive,
                Quality = quality
            });
        }
    }

    public static int Quality(Component tooltip) {
        return tooltip != null && Items.TryGetValue(tooltip, out Binding binding) ? binding.Quality : 0;
    }

    public static bool Passive(Component tooltip) {
        return tooltip != null && Items.TryGetValue(tooltip, out Binding binding) && binding.Passive;
    }

    internal static void Fill(UITooltip tooltip) {
        if (!TryGet(tooltip, out ItemDrop.ItemData item) || item.m_shared == null) {
            return;
        }
        tooltip.m_topic = item.m_shared.m_name;
        // The compact card is drawn from the model, so the stock text is cleared for it.
        tooltip.m_text = UsesCompactCard(item) ? "" : item.GetTooltip(-1);
    }

    /// Lets other mods add to an item card model after it is built.
    public static event Action<ItemDrop.ItemData, ItemTooltip> Building;

    /// One gate for every compact item surface: an item with a definition.
    public static bool UsesCompactCard(ItemDrop.ItemData item) {
        return item?.m_shared != null;
    }

    /// True while the native tooltip method is being asked for truthful details rather
    /// than for the card the player sees.
    public static bool ReadingNativeDetails(ItemDrop.ItemData item) {
        return ItemTooltipFallback.IsReading(item);
    }

    /// True exactly when the object under the pointer is drawing the Mead item card, so a caller that parses the native string (the restore dialog names an item by its first line) is parsing the thing that is really on screen.
    public static bool IsShowingCompactCard(Component tooltip) {
        return CompactItemTips.IsShowing(tooltip);
    }

    // The game's own rule: teleportable items, a mod's override, or the world setting that lets everything through.
    internal static bool CanTeleport(ItemDrop.ItemData item) {
        // item.m_shared must not be null. The world key is read only when the other two tests
        // fail, and a missing ZoneSystem counts as not set.
        return item.m_shared.m_teleportable
            || (AllItemsTeleport?.Invoke() ?? false)
            || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.TeleportAll);
    }

    internal static void Contribute(ItemDrop.ItemData item, ItemTooltip model) {
        Building?.Invoke(item, model);
    }

    /// The compact card model for an item; null when the item has no compact card.
    public static ItemTooltip CompactModel(ItemDrop.ItemData item, int quality = 0) {
        if (!UsesCompactCard(item)) {
            return null;
        }
        return CompactItemTips.Read(item, quality);
    }

    /// Card for an active mead effect, shown without weight.
    public static ItemTooltip ActiveMead(StatusEffect effect) {
        ItemTooltip model = new ItemTooltip {
            Icon = effect.m_icon,
            Name = ItemTooltipConsumable.EffectName(effect),
            Kind = Lang.T("core.tooltip_active_effect", "Active effect"),
            ShowWeight = false
        };
        ItemTooltipConsumable.Mead(model, effect, true);
        return model;
    }

    /// Stat rows for a food the player has already eaten; null when there is none.
    public static System.Collections.Generic.List<TooltipStat> EatenFoodRows(Player.Food food) {
        if (food == null) {
            return null;
        }
        System.Collections.Generic.List<TooltipStat> rows = new System.Collections.Generic.List<TooltipStat>();
        // food.m_item and its shared data must be present.
        ItemTooltipConsumable.Food(rows, food.m_health, food.m_stamina, food.m_eitr, food.m_time, food.m_item.m_shared.m_foodRegen, ItemTooltipNative.TokenLabel);
        return rows;
    }

    /// The worn item's card under heading, with every comparable row compared against the hovered item's.
    public static ItemTooltip CompareModels(ItemTooltip hovered, ItemTooltip worn, string heading, System.Collections.Generic.List<TooltipStat> liveRows = null, bool compareWeight = true) {
        static bool Comparable(TooltipStat row) {
            // Stack size and value rows are copied into the card but never compared.
            return row.Key != "stack" && row.Key != "$item_value";
        }
        ItemTooltip comparison = new ItemTooltip {
            Icon = worn.Icon,
            Name = worn.Name,
            Quality = worn.Quality,
            Hands = worn.Hands,
            UnitWeight = worn.UnitWeight,
            ShowWeight = worn.ShowWeight,
            Weight = worn.Weight,
            WeightComparison = compareWeight && worn.ShowWeight ? hovered.Weight - worn.Weight : 0f,
            Rarity = worn.Rarity,
            RarityColor = worn.RarityColor,
            Context = heading,
            Kind = worn.Kind,
            EmptySockets = worn.EmptySockets,
            AppendedText = worn.AppendedText
        };
        comparison.Bonuses.AddRange(worn.Bonuses);
        comparison.Enchantments.AddRange(worn.Enchantments);
        comparison.Gems.AddRange(worn.Gems);
        comparison.Footer.AddRange(worn.Footer);
        // liveRows, when given, replace the worn card's rows entirely.
        System.Collections.Generic.List<TooltipStat> sourceRows = liveRows ?? worn.Stats;
        foreach (TooltipStat stat in sourceRows) {
            // The first hovered row with the same key is used. With no match the comparison is
            // against 0.
            TooltipStat current = hovered.Stats.Find(candidate => candidate.Key == stat.Key);
            TooltipStat row = new TooltipStat(stat.Key, stat.Label, stat.Value, stat.Amount, stat.HigherIsBetter, stat.Unit) { Change = stat.Change, Tinted = stat.Tinted, Range = stat.Range };
            if (Comparable(stat)) {
                // Comparison is hovered minus worn: worn 40 and hovered 52 give +12.
                row.CompareTo(current?.Amount ?? 0f);
            }
            comparison.Stats.Add(row);
        }
        foreach (TooltipStat stat in hovered.Stats) {
            // Rows that only the hovered item has get a zero worn row, so the whole hovered amount
            // shows as a gain. Zero amounts add nothing and are skipped.
            if (!Comparable(stat) || stat.Amount == 0f || sourceRows.Exists(candidate => candidate.Key == stat.Key)) {
                continue;
            }
            TooltipStat row = new TooltipStat(stat.Key, stat.Label, "0" + stat.Unit, 0f, stat.HigherIsBetter, stat.Unit);
            row.CompareTo(stat.Amount);
            comparison.Stats.Add(row);
        }
        return comparison;
    }

    /// Item's name colour from the owning mod's provider, else Theme.ItemName (the frame's neutral); a provider that fails also falls back to Theme.ItemName.
    public static Color NameColor(ItemDrop.ItemData item) {
        if (item == null || NameColorProvider == null) {
            return Theme.ItemName;
        }
        try {
            // A provider that answers null also falls back to Theme.ItemName.
            return NameColorProvider(item) ?? Theme.ItemName;
        } catch (Exception) {
            return Theme.ItemName;
        }
    }

    /// Inventory item an equipped candidate would replace, null for anything with no intended same-type comparison target.
    public static ItemDrop.ItemData Worn(ItemDrop.ItemData item) {
        if (item == null || WornProvider == null) {
            return null;
        }
        ItemDrop.ItemData value;
        try {
            value = WornProvider(item);
        } catch (Exception) {
            return null;
        }
        // A provider that returns the item itself means there is nothing to compare against.
        return !ReferenceEquals(value, item) ? value : null;
    }

    /// Recovers the bound item from any tooltip Bind has ever seen: deliberately never parses text.
    public static bool TryGet(Component tooltip, out ItemDrop.ItemData item) {
        item = null;
        // binding.Item is never null, because Bind stores no binding for a null item.
        return tooltip != null && Items.TryGetValue(tooltip, out Binding binding) && (item = binding.Item) != null;
    }
}
