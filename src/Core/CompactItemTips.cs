/*
 * Replaces the body of Valheim's native item tooltip with a compact card for items that qualify,
 * and hands the tooltip back to native text for everything else. Harmony patches bind each hovered
 * grid item to its tooltip, empty the native text for card items and draw the card when a hover
 * starts. A hook that runs before canvases render then re-checks ownership at most once per frame,
 * redraws when anything shown has changed and positions the frame. Built card models are cached
 * per item and reused until a Stamp of the item, the local player, the language and the theme
 * stops matching. Shared static fields record which tooltip and item the card owns, and Clear
 * resets them together.
 */
using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UI = CyriBex.UI;

namespace CyriBex.Core;

/// <summary>
/// Draws a compact card inside Valheim's native tooltip frame for items that
/// use it, and restores the native tooltip for everything else.
/// </summary>
internal static class CompactItemTips
{
    /// <summary>
    /// Weakly keyed by item, so a cached model goes away with its item; each entry keeps the Stamp
    /// its model was built under.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, Cached> Models = new();
    /// <summary>
    /// Bumped on every language change; Stamp captures it, so a new language invalidates every
    /// cached model and the card on screen.
    /// </summary>
    private static int _language;
    /// <summary>
    /// Tooltip the card currently occupies, or null when native content owns it; a mismatch with
    /// UITooltip.m_current means ownership is lost.
    /// </summary>
    private static UITooltip _open;
    /// <summary>
    /// _failed holds an item whose card threw while drawing; the card is skipped for it until a
    /// different item is hovered.
    /// </summary>
    private static ItemDrop.ItemData _item, _compared, _failed;
    private static StatusEffect _comparedEffect;
    /// <summary>
    /// Frame of the last Refresh; Clear sets it to -1 so the next Place always checks again.
    /// </summary>
    private static int _checkedFrame = -1;
    /// <summary>
    /// Draw skips a redraw while both the shown item's stamp and the compared worn item's stamp
    /// still match.
    /// </summary>
    private static Stamp _showing, _comparisonStamp;
    private static (int Count, int Time) _comparisonTick;

    internal static bool IsShowing(UnityEngine.Component tooltip) =>
        _open != null && _open == tooltip;

    internal static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.core.itemtips");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "compact item tips");
        Lang.Changed += LanguageChanged;
        Canvas.willRenderCanvases += Place;
        Ledger.Add("compact item tips", () =>
        {
            Canvas.willRenderCanvases -= Place;
            Lang.Changed -= LanguageChanged;
            // A hot unload must not leave the vanilla background behind a
            // disabled Cyribex child after the frame system has gone.
            if (_open != null && UITooltip.m_current == _open)
            {
                var restored = Background();
                if (restored != null) UI.ItemTipFrame.Restore(restored);
            }
            Clear();
            _failed = null;
        });
    }

    private static void LanguageChanged() { _language++; }

    private static RectTransform Background()
    {
        var tooltip = UITooltip.m_tooltip;
        return tooltip != null && tooltip.transform.childCount > 0
            ? tooltip.transform.GetChild(0) as RectTransform : null;
    }

    /// <summary>
    /// Each frame: drop ownership if the live tooltip changed or vanished, stop when no tooltip is
    /// visible, run Refresh at most once per frame, then position the frame only while the card
    /// owns this tooltip.
    /// </summary>
    private static void Place()
    {
        var tooltip = UITooltip.m_current;
        var native = UITooltip.m_tooltip;
        if (_open is not null && (_open != tooltip || tooltip == null || native == null)) Clear();
        if (tooltip == null || native == null || !native.activeInHierarchy) return;
        if (_open == null && _checkedFrame == Time.frameCount) return;
        var background = Background();
        if (background == null) { Clear(); return; }
        if (_checkedFrame != Time.frameCount)
        {
            _checkedFrame = Time.frameCount;
            Refresh(tooltip, background);
        }
        if (_open != tooltip) return;
        // Placement errors are logged once and leave the card up; they do not mark the item as
        // failed.
        try { UI.ItemTipFrame.Place(background, tooltip.transform as RectTransform); }
        catch (Exception e) { MwLog.WarnOnce("items.compact-tip-place", "Compact tooltip placement: " + e.Message); }
    }

    /// <summary>
    /// ItemTooltipRules.RouteHover chooses the action from whether the card already owns this
    /// tooltip and whether the item qualifies; any action other than drawing or restoring changes
    /// nothing.
    /// </summary>
    private static void Refresh(UITooltip tooltip, RectTransform background)
    {
        bool adopted = _open == tooltip;
        // The result is ignored; item stays null for a tooltip bound to no item, which then takes
        // the restore branch.
        ItemTips.TryGet(tooltip, out ItemDrop.ItemData item);
        // Hovering a different item lifts the failure mark, so a failed item gets a new attempt
        // after the pointer has moved away and back.
        if (_failed != null && item != _failed) _failed = null;
        var action = ItemTooltipRules.RouteHover(adopted,
            ItemTips.UsesCompactCard(item) && item != _failed);
        if (action == ItemTooltipRules.HoverAction.DrawCompact)
        {
            // A tooltip the card did not own yet is always drawn in full.
            Draw(tooltip, background, item, !adopted);
            return;
        }
        if (action != ItemTooltipRules.HoverAction.RestoreNative) return;
        Clear();
        UI.ItemTipFrame.Restore(background);
        // Restoring only swaps the background back, so native item text is rebuilt here; a tooltip
        // with no item and no topic or text would be an empty box and is hidden instead.
        if (item?.m_shared != null)
        {
            ItemTips.Fill(tooltip);
            tooltip.UpdateTextElements();
        }
        else if (string.IsNullOrEmpty(tooltip.m_topic) && string.IsNullOrEmpty(tooltip.m_text))
            UITooltip.HideTooltip();
    }

    /// <summary>
    /// Resets all ownership and redraw state except _failed, which callers manage themselves.
    /// </summary>
    private static void Clear() { _open = null; _item = null; _compared = null; _comparedEffect = null; _showing = default; _comparisonStamp = default; _comparisonTick = default; _checkedFrame = -1; }

    /// <summary>
    /// A positive quality bound to the tooltip wins; e.g. bound 0 and item quality 3 gives 3.
    /// </summary>
    private static int Quality(UITooltip tooltip, ItemDrop.ItemData item)
    {
        int quality = ItemTips.Quality(tooltip);
        return quality > 0 ? quality : item.m_quality;
    }

    internal static ItemTooltip Read(ItemDrop.ItemData item, int quality)
    {
        int useQuality = quality > 0 ? quality : item.m_quality;
        return Model(item, useQuality, new Stamp(item, useQuality));
    }

    /// <summary>
    /// Rebuilds through ItemTooltipNative.Build and ItemTips.Contribute only when no model is
    /// cached or the stamp differs; otherwise the same model instance is returned.
    /// </summary>
    private static ItemTooltip Model(ItemDrop.ItemData item, int quality, Stamp stamp)
    {
        Cached cached = Models.GetOrCreateValue(item);
        if (cached.Model == null || !cached.Stamp.Equals(stamp))
        {
            var built = ItemTooltipNative.Build(item, quality);
            ItemTips.Contribute(item, built);
            cached.Stamp = stamp;
            cached.Model = built;
        }
        return cached.Model;
    }

    /// <summary>
    /// force bypasses the unchanged check. The comparison is a worn item that itself uses the card,
    /// otherwise an active mead effect, otherwise none.
    /// </summary>
    private static void Draw(UITooltip tooltip, RectTransform background, ItemDrop.ItemData item, bool force)
    {
        try
        {
            int quality = Quality(tooltip, item);
            var stamp = new Stamp(item, quality);
            var comparisonTick = ComparisonTick(item);
            // Skip redrawing while nothing the card shows has changed.
            if (!force && item == _item && _showing.Equals(stamp) &&
                comparisonTick == _comparisonTick &&
                (_compared == null || _comparisonStamp.Equals(new Stamp(_compared, _compared.m_quality))))
                return;
            var tip = Model(item, quality, stamp);
            // With no ComparisonTarget the tuple is all defaults and no comparison is built.
            var (worn, relation, eaten, activeMead) = ItemTips.ComparisonTarget?.Invoke(item) ?? default;
            var wornStamp = default(Stamp);
            ItemTooltip compare = null;
            if (ItemTips.UsesCompactCard(worn))
            {
                wornStamp = new Stamp(worn, worn.m_quality);
                var wornModel = Model(worn, worn.m_quality, wornStamp);
                compare = ItemTips.CompareModels(tip, wornModel, relation,
                    ItemTips.EatenFoodRows(eaten),
                    // Food rows belong to the eaten food; nothing inverts.
                    item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable);
            }
            // A held mead's effect supplies rows when the slot is empty.
            else if (activeMead != null)
                compare = ItemTips.CompareModels(tip, ItemTips.ActiveMead(activeMead), relation, null, false);
            UI.CompactTipCard.Draw(background, tip, compare);
            _item = item;
            _open = tooltip;
            _showing = stamp;
            _compared = compare != null ? worn : null;
            _comparedEffect = activeMead;
            _comparisonStamp = wornStamp;
            // Recomputed after the fields above are set, because ComparisonTick reads them; the
            // value taken at the start reflected the previous state.
            _comparisonTick = ComparisonTick(item);
        }
        catch (Exception e)
        {
            // Fall back to the native tooltip and skip the compact card for
            // this item until another item is hovered.
            MwLog.WarnOnce("items.compact-tip", "Compact item tooltip: " + e.Message);
            // Clear first so the card gives up the tooltip, then mark the item and refill the
            // native topic and text directly.
            Clear();
            _failed = item;
            UI.ItemTipFrame.Restore(background);
            tooltip.m_topic = item.m_shared.m_name;
            tooltip.m_text = item.GetTooltip();
            tooltip.UpdateTextElements();
        }
    }

    /// <summary>
    /// Yields a value that changes whenever a consumable's comparison should be redrawn;
    /// non-consumables, a missing ComparisonTarget or no local player give (0, 0).
    /// </summary>
    private static (int Count, int Time) ComparisonTick(ItemDrop.ItemData item)
    {
        if (ItemTips.ComparisonTarget == null || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable)
            return default;
        Player player = Player.m_localPlayer;
        if (player == null) return default;
        if (ItemTooltipNative.IsFood(item.m_shared))
        {
            // Food: the eaten food count plus, while this item is already shown against a
            // comparison and any food is eaten, whole seconds of game time, so the card redraws
            // every second.
            int stored = player.GetFoods().Count;
            bool counting = item == _item && _compared != null;
            return (stored, counting && stored > 0 ? (int)Time.time : 0);
        }
        if (item.m_shared.m_consumeStatusEffect == null) return default;
        // Status-effect consumables: the active effect count plus the compared effect's remaining
        // time rounded up, e.g. 12.3 s gives 13.
        int active = player.GetSEMan()?.GetStatusEffects().Count ?? 0;
        int seconds = item == _item && _comparedEffect != null
            ? Mathf.CeilToInt(_comparedEffect.GetRemaningTime())
            : 0;
        return (active, seconds);
    }

    /// <summary>
    /// Snapshot of everything the card depends on, taken at construction; two stamps are equal only
    /// when all three tuples match.
    /// </summary>
    private readonly struct Stamp(ItemDrop.ItemData item, int quality) : IEquatable<Stamp>
    {
        /// <summary>
        /// Index of the named source in the player's modifier values, or -1 when it is not listed,
        /// which FoodDetails treats as no modifier.
        /// </summary>
        private static readonly int HomeStamina =
            Array.IndexOf(Player.s_equipmentModifierSources, "m_homeItemsStaminaModifier");
        private static readonly int AttackStamina =
            Array.IndexOf(Player.s_equipmentModifierSources, "m_attackStaminaModifier");

        private readonly (
            int, int, int, int, float, bool, bool, bool) _item =
            (quality, item.m_variant, item.m_stack, item.m_worldLevel,
             item.m_durability, item.m_equipped, ItemTips.CanTeleport(item),
             (item.m_cheated));
        private readonly (
            ItemDrop.ItemData.SharedData, long, string, float, float,
            float, int) _details = FoodDetails(item);
        /// <summary>
        /// A different local player, a language or theme change or a new external revision each
        /// invalidate the stamp.
        /// </summary>
        private readonly (Player, int, int, long) _context =
            (Player.m_localPlayer, _language, Theme.Version,
             ItemTips.Revision?.Invoke(item) ?? 0);

        /// <summary>
        /// Player-dependent values are 0 without a local player; the stamina modifier uses the
        /// home-item source for home items, the attack source otherwise, and is 0 without an attack
        /// or a valid index.
        /// </summary>
        private static (
            ItemDrop.ItemData.SharedData, long, string, float, float,
            float, int) FoodDetails(
            ItemDrop.ItemData item)
        {
            var shared = item.m_shared;
            Player player = Player.m_localPlayer;
            var attack = shared.m_attack;
            float[] modifiers = player != null && attack != null
                ? player.m_equipmentModifierValues : null;
            int source = attack != null && attack.m_isHomeItem
                ? HomeStamina : AttackStamina;
            float stamina = modifiers != null && source >= 0 &&
                            source < modifiers.Length ? modifiers[source] : 0f;
            return (shared, item.m_crafterID, item.m_crafterName,
                    player != null ? player.GetSkillLevel(shared.m_skillType) : 0f,
                    player != null ? player.GetSkillFactor(Skills.SkillType.Blocking) : 0f,
                    stamina,
                    player != null && shared.m_setStatusEffect != null
                        ? player.GetSetCount(shared.m_setName) : 0);
        }

        public bool Equals(Stamp other) =>
            _item.Equals(other._item) && _details.Equals(other._details) &&
            _context.Equals(other._context);
    }

    private sealed class Cached { internal Stamp Stamp; internal ItemTooltip Model; }
    private static class Patches
    {
        /// <summary>
        /// Keeps the original skipped if another prefix already skipped it; for card items that
        /// have not failed, shows only the name with empty text at the grid anchor and skips the
        /// native text build.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGrid), "CreateItemTooltip")]
        [HarmonyPrefix]
        private static bool BindGrid(InventoryGrid __instance, ItemDrop.ItemData item, UITooltip tooltip, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            ItemTips.Bind(tooltip, item, false, 0);
            if (!ItemTips.UsesCompactCard(item) || item == _failed) return true;
            tooltip.Set(item.m_shared.m_name, "", __instance.m_tooltipAnchor);
            return false;
        }

        /// <summary>
        /// Runs last among prefixes, so the tooltip is filled from its bound item just before the
        /// native hover logic.
        /// </summary>
        [HarmonyPatch(typeof(UITooltip), "OnHoverStart", typeof(GameObject))]
        [HarmonyPrefix, HarmonyPriority(Priority.Last)]
        private static void ItemHover(UITooltip __instance) => ItemTips.Fill(__instance);

        // Another prefix can skip the original entirely. Leave native
        // ownership unchanged when it does, rather than drawing a card for a
        // different item or restoring over the other patch.
        [HarmonyPatch(typeof(UITooltip), "OnHoverStart", typeof(GameObject))]
        [HarmonyPostfix, HarmonyPriority(Priority.Normal)]
        private static void Hover(UITooltip __instance, bool __runOriginal)
        {
            if (!__runOriginal) return;
            RectTransform background = Background();
            if (background == null || UITooltip.m_current != __instance) return;
            // Clear wipes ownership, so remember it first; only a tooltip the card held needs the
            // native background back.
            bool held = _open != null;
            Clear();
            if (!ItemTips.TryGet(__instance, out ItemDrop.ItemData item) || !ItemTips.UsesCompactCard(item))
            {
                if (held) UI.ItemTipFrame.Restore(background);
                return;
            }
            _failed = null;
            Draw(__instance, background, item, force: true);
        }
    }
}
