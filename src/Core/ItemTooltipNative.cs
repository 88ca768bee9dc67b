/*
 * Builds a structured ItemTooltip for one item at a chosen quality, reading the item's shared
 * data, the local player and the world level, and filling stat rows, bonus pairs and footer lines.
 * Build is the entry point. Its local helpers close over the tooltip, the item type and the skill
 * damage range, so every stat row goes through Stat and every bonus pair through Bonus. Sections
 * run in a fixed order (damage, attack costs, blocking, armor, durability, modifiers, food, stack
 * and value, resistances, status effects, footer), and that order is the row order the tooltip
 * shows. The static helpers for localizing, display casing, type naming and seed or bait detection
 * are internal, so other tooltip code can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CyriBex.Core
{
    internal static class ItemTooltipNative
    {
        /// <summary>
        /// True for weapon, armor, tool and torch types. In TypeName the armor, shield, tool and
        /// torch cases have already returned, so this check only lets the one- and two-handed
        /// weapon and bow types reach the skill-based naming.
        /// </summary>
        private static bool IsGear(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Bow
                || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Helmet
                || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.Torch
                || type == ItemDrop.ItemData.ItemType.Shoulder || type == ItemDrop.ItemData.ItemType.Tool
                || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>
        /// The quality may differ from item.m_quality, for example when previewing an upgrade. In
        /// that case weight and durability are computed from shared data rather than read from the
        /// item. A null local player is allowed: skill ranges, stamina modifiers and set counts
        /// then fall back to zero or are skipped.
        /// </summary>
        internal static ItemTooltip Build(ItemDrop.ItemData item, int quality)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            Player player = Player.m_localPlayer;
            int level = item.m_worldLevel;
            ItemDrop.ItemData.ItemType type = s.m_itemType;
            // At the item's own quality the game's non-stacked weight is used. Otherwise weight is
            // scaled from the base: m_weight 2 with scale 0.5 at quality 3 gives 2*(1+2*0.5)=4 per
            // unit, and Weight multiplies that by the stack. Hands is empty for types that are
            // neither one- nor two-handed.
            ItemTooltip tip = new ItemTooltip
            {
                Icon = ItemIcons.Get(item),
                Name = Display(Local(s.m_name)),
                Quality = CyriBex.UI.SlotMath.ShownQuality(quality, s.m_maxQuality),
                Kind = TypeName(s, GearEligibilityRules.HarvestToolOf(item)),
                Hands = type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.Shield || type == ItemDrop.ItemData.ItemType.Torch ? Lang.T("core.tooltip_one_handed", "One-handed")
                    : type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || type == ItemDrop.ItemData.ItemType.Tool || type == ItemDrop.ItemData.ItemType.Bow ? Lang.T("core.tooltip_two_handed", "Two-handed") : "",
                Weight = (quality == item.m_quality ? item.GetNonStackedWeight() : s.m_weight * (1f + (quality - 1) * s.m_scaleWeightByQuality)) * item.m_stack,
                UnitWeight = quality == item.m_quality ? item.GetNonStackedWeight() : s.m_weight * (1f + (quality - 1) * s.m_scaleWeightByQuality),
            };

            // Harvest tools are excluded from weapon, so they get attack cost rows below but no
            // damage rows.
            bool harvestTool = GearEligibilityRules.HarvestToolOf(item) != HarvestToolKind.None;
            bool weapon = !harvestTool && (type == ItemDrop.ItemData.ItemType.OneHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                || type == ItemDrop.ItemData.ItemType.Bow || type == ItemDrop.ItemData.ItemType.Torch || type == ItemDrop.ItemData.ItemType.Tool);
            bool ammoItem = IsAmmo(type);
            // Skills are fetched only for weapons or ammo when a player exists. Otherwise both
            // range bounds stay 0, and Dmg omits the range text because skills is null.
            Skills skills = (weapon || ammoItem) && player != null ? player.GetSkills() : null;
            float minSkillDamage = 0f;
            float maxSkillDamage = 0f;
            skills?.GetRandomSkillRange(out minSkillDamage, out maxSkillDamage, s.m_skillType);

            if (weapon || ammoItem)
            {
                // dmg is the game's real damage at this quality and world level. Base recomputes
                // from shared data at quality 1 and at the requested quality, so each row can show
                // how much upgrading adds.
                HitData.DamageTypes dmg = item.GetDamage(quality, level);
                HitData.DamageTypes dmgBase = Base(1);
                HitData.DamageTypes dmgUpgraded = Base(quality);
                Dmg("$inventory_damage", dmg.m_damage, dmgBase.m_damage, dmgUpgraded.m_damage);
                Dmg("$inventory_blunt", dmg.m_blunt, dmgBase.m_blunt, dmgUpgraded.m_blunt);
                Dmg("$inventory_slash", dmg.m_slash, dmgBase.m_slash, dmgUpgraded.m_slash);
                Dmg("$inventory_pierce", dmg.m_pierce, dmgBase.m_pierce, dmgUpgraded.m_pierce);
                // Chop and pickaxe damage are shown without a skill range.
                Dmg("$inventory_chop", dmg.m_chop, dmgBase.m_chop, dmgUpgraded.m_chop, false);
                Dmg("$inventory_pickaxe", dmg.m_pickaxe, dmgBase.m_pickaxe, dmgUpgraded.m_pickaxe, false);
                Dmg("$inventory_fire", dmg.m_fire, dmgBase.m_fire, dmgUpgraded.m_fire);
                Dmg("$inventory_frost", dmg.m_frost, dmgBase.m_frost, dmgUpgraded.m_frost);
                Dmg("$inventory_lightning", dmg.m_lightning, dmgBase.m_lightning, dmgUpgraded.m_lightning);
                Dmg("$inventory_poison", dmg.m_poison, dmgBase.m_poison, dmgUpgraded.m_poison);
                Dmg("$inventory_spirit", dmg.m_spirit, dmgBase.m_spirit, dmgUpgraded.m_spirit);
                // "nonplayer" is not a localization token, so an explicit label is passed;
                // otherwise Stat would localize and show the raw key.
                Dmg("nonplayer", dmg.m_nonPlayer, dmgBase.m_nonPlayer, dmgUpgraded.m_nonPlayer, label: Lang.T("core.tooltip_nonplayer_damage", "Non-player damage"));
                Num("$item_knockback", s.m_attackForce);

                // Starts from m_damages and adds m_damagesPerLevel once per level above 1 (quality
                // 3 adds it twice). For world level above zero it then raises all damage types
                // equally by level times the game's per-level gear base damage.
                HitData.DamageTypes Base(int at)
                {
                    HitData.DamageTypes damage = s.m_damages;
                    if (at > 1) { damage.Add(s.m_damagesPerLevel, at - 1); }
                    if (level > 0 && Game.instance != null) { damage.IncreaseEqually(level * Game.instance.m_worldLevelGearBaseDamage, true); }
                    return damage;
                }
            }

            if (weapon || harvestTool)
            {
                Attack attack = s.m_attack;
                if(attack != null)
                {
                    // Home items use the player's home-item modifier and other attacks use the
                    // attack stamina modifier. Shown stamina is base*(1+mod), so 10 with -0.2
                    // becomes 8. Without a player the modifier is 0.
                    float useMod = player == null ? 0f : (attack.m_isHomeItem ? player.GetEquipmentHomeItemModifier() : player.GetEquipmentAttackStaminaModifier());
                    if (attack.m_attackStamina > 0f) { Stat("$item_staminause", attack.m_attackStamina * (1f + useMod), "", false); }
                    Num("$item_eitruse", attack.m_attackEitr, "", false);
                    Num("$item_healthuse", attack.m_attackHealth, "", false);
                    Num("$item_healthhitreturn", attack.m_attackHealthReturnHit);
                    Num("$item_eitrhitreturn", attack.m_attackEitrAdd);
                    // Shares the health-use token with the flat cost row, so a separate key keeps
                    // the two rows distinguishable.
                    Num("$item_healthuse", attack.m_attackHealthPercentage, "%", false, "health-percent");
                    Num("$item_staminahold", attack.m_drawStaminaDrain, "/s", false);
                    // Both multipliers are stored as fractions and scaled to percent here; Num
                    // drops them when zero or negative.
                    Num("$item_damagemultipliertotal", 100f * attack.m_damageMultiplierByTotalHealthMissing, "%");
                    Num("$item_damagemultiplierhp", 100f * attack.m_damageMultiplierPerMissingHP, "%");
                }
                // A backstab bonus of 1 or less is not shown.
                if (weapon && s.m_backstabBonus > 1f) { Stat("$item_backstab", s.m_backstabBonus, "×", true); }
                if (s.m_tamedOnly) { Note(Local("$item_tamedonly")); }
            }

            if(weapon || type == ItemDrop.ItemData.ItemType.Shield)
            {
                // Block power of 1 or less is skipped. Without a player the base block power is
                // shown, with one the game's tooltip value. The gain compares quality-scaled
                // shared block power against quality 1.
                float block = item.GetBaseBlockPower(quality);
                if(block > 1f)
                {
                    float shownBlock = player == null ? block : item.GetBlockPowerTooltip(quality);
                    Stat("$item_blockarmor", shownBlock, "", true, ItemOutputStats.BlockArmorLabel, ItemTooltipText.Gain(s.m_blockPower + (quality - 1) * s.m_blockPowerPerLevel, s.m_blockPower));
                }
                // The deflection row's gain compares the quality value against the raw shared
                // deflection force.
                float deflection = item.GetDeflectionForce(quality);
                if(deflection > 1f) { Stat("$item_blockforce", deflection, "", true, null, ItemTooltipText.Gain(deflection, s.m_deflectionForce)); }
                if (s.m_timedBlockBonus > 1f) { Stat("$item_parrybonus", s.m_timedBlockBonus, "×", true); }
                Num("$item_parryadrenaline", s.m_perfectBlockAdrenaline);
            }

            if(type == ItemDrop.ItemData.ItemType.Helmet || type == ItemDrop.ItemData.ItemType.Chest || type == ItemDrop.ItemData.ItemType.Legs || type == ItemDrop.ItemData.ItemType.Shoulder)
            {
                // The world-level armor bonus is part of the base, so the gain only reflects the
                // quality steps: (quality-1)*m_armorPerLevel.
                float baseArmor = s.m_armor + level * (Game.instance != null ? Game.instance.m_worldLevelGearBaseAC : 0);
                Stat("$item_armor", item.GetArmor(quality, level), "", true, ItemOutputStats.ArmorLabel, ItemTooltipText.Gain(baseArmor + (quality - 1) * s.m_armorPerLevel, baseArmor));
            }
            if (s.m_useDurability)
            {
                float max = item.GetMaxDurability(quality);
                // Live durability is only known at the item's own quality; a preview quality shows
                // the item as fully repaired.
                float current = item.m_quality == quality ? item.m_durability : max;
                string total = ItemTooltipText.Number(Mathf.Round(max));
                string now = ItemTooltipText.Number(Mathf.Round(current));
                // Both sides are rounded before comparing, so a nearly full item shows just the
                // total, while a worn one shows e.g. "87/200".
                string value = now == total ? total : now + "/" + total;
                Stat("$item_durability", max, "", true, null, ItemTooltipText.Gain(s.m_maxDurability + (quality - 1) * s.m_durabilityPerLevel, s.m_maxDurability), value);
            }

            // Modifiers are stored as fractions. Exact zero is skipped, and the row shows the
            // percent with its sign. Rows passed false mark lower as better, so stamina cost
            // reductions read as improvements.
            NumPercent("$item_movement_modifier", s.m_movementModifier, label: Lang.T("core.tooltip_move_speed", "Move speed"));
            NumPercent("$item_eitrregen_modifier", s.m_eitrRegenModifier);
            NumPercent("$base_item_modifier", s.m_homeItemsStaminaModifier, false);
            NumPercent("$item_heat_modifier", s.m_heatResistanceModifier);
            NumPercent("$se_jumpstamina", s.m_jumpStaminaModifier, false);
            NumPercent("$se_attackstamina", s.m_attackStaminaModifier, false);
            NumPercent("$se_blockstamina", s.m_blockStaminaModifier, false);
            NumPercent("$se_dodgestamina", s.m_dodgeStaminaModifier, false);
            NumPercent("$se_swimstamina", s.m_swimStaminaModifier, false);
            NumPercent("$se_sneakstamina", s.m_sneakStaminaModifier, false);
            NumPercent("$se_runstamina", s.m_runStaminaModifier, false);
            Num("$item_maxadrenaline", s.m_maxAdrenaline);

            // Food rows are produced by the consumable helper, with TokenLabel supplying localized
            // labels.
            if (IsFood(s))
            {
                ItemTooltipConsumable.Food(tip.Stats, s.m_food, s.m_foodStamina, s.m_foodEitr, s.m_foodBurnTime, s.m_foodRegen, TokenLabel);
            }

            // Uses item.GetValue() as the value shown next to the stack count.
            AddStackAndValue(tip.Stats, item.m_stack, s.m_maxStackSize, item.GetValue(), TokenLabel);

            if (s.m_damageModifiers != null)
            {
                foreach (HitData.DamageModPair pair in s.m_damageModifiers)
                {
                    // Normal and Ignore modifiers are skipped. Each other pair adds a row keyed
                    // "resist-" plus the damage type, labelled with the localized type, valued
                    // with the localized modifier name, and with amount 0.
                    if (pair.m_modifier != HitData.DamageModifier.Normal && pair.m_modifier != HitData.DamageModifier.Ignore)
                    {
                        tip.Stats.Add(new TooltipStat("resist-" + pair.m_type, Label(Lang.T("core.tooltip_resistance", "{0} resistance", Local("$inventory_" + pair.m_type.ToString().ToLowerInvariant()))),
                            Label(Local("$inventory_" + pair.m_modifier.ToString().ToLowerInvariant())), 0f, true, ""));
                    }
                }
            }

            float skillLevel = player != null ? player.GetSkillLevel(s.m_skillType) : 0f;
            // Only one effect is shown, in priority order: attack, then consume, then equip.
            StatusEffect se = s.m_attackStatusEffect != null ? s.m_attackStatusEffect : (s.m_consumeStatusEffect != null ? s.m_consumeStatusEffect : s.m_equipStatusEffect);
            if(se != null)
            {
                // The level is set before the tooltip text is read, so the text reflects this
                // quality and the player's skill.
                se.SetLevel(quality, skillLevel);
                // Only the attack effect has a chance; the others count as certain. A row appears
                // only below 1, so 0.25 shows "25%".
                float statusEffectChance = se == s.m_attackStatusEffect ? s.m_attackStatusEffectChance : 1f;
                if(statusEffectChance < 1f) { Num("$item_chancetoapplyse", 100f * statusEffectChance, "%"); }

                // Non-food consumables whose effect comes from consuming use the mead layout;
                // everything else becomes a named bonus.
                if(type == ItemDrop.ItemData.ItemType.Consumable && se == s.m_consumeStatusEffect && !IsFood(s))
                {
                    ItemTooltipConsumable.Mead(tip, se, false);
                }
                else { Bonus(Local(se.m_name), se.GetTooltipString()); }
            }
            if(s.m_setStatusEffect != null && s.m_setSize > 1)
            {
                // Set bonuses need more than one piece. The equipped count is capped at the set
                // size and is 0 without a player.
                Bonus(Lang.T("core.tooltip_set", "{0} ({1}/{2} equipped)", Local(s.m_setStatusEffect.m_name), player != null ? Mathf.Min(s.m_setSize, player.GetSetCount(s.m_setName)) : 0, s.m_setSize), item.GetSetStatusEffectTooltip(quality, skillLevel));
            }
            if(s.m_fullAdrenalineSE != null) { Bonus(Local(s.m_fullAdrenalineSE.m_name), s.m_fullAdrenalineSE.GetTooltipString()); }
            // Projectile and chain tooltips go in unnamed, so Bonus keeps them only when their
            // text is non-empty.
            if (weapon && s.m_projectileToolTip) { Bonus("", item.GetProjectileTooltip(quality)); }
            if(s.m_attack != null && s.m_secondaryAttack != null) { Bonus("", item.GetChainTooltip(quality, skillLevel)); }

            if (!string.IsNullOrEmpty(s.m_dlc)) { tip.Footer.Add(Display(Local("$item_dlc"))); }
            // World level 1 shows the bare label; higher levels append the number, e.g. " 3".
            if (level > 0) { tip.Footer.Add(Display(Local("$item_newgameplusitem") + (level == 1 ? "" : " " + level))); }
            string subtitle = Display(Local(s.m_subtitle));
            if (subtitle.Length > 0) { tip.Footer.Add(subtitle); }
            if (!ItemTips.CanTeleport(item)) { tip.Footer.Add(Display(Local("$item_noteleport"))); }
            // Repair needs a known recipe. Its dedicated repair station is preferred over the
            // crafting station, and the required station level comes from the recipe.
            if (s.m_canBeReparied && ObjectDB.instance != null)
            {
                Recipe recipe = ObjectDB.instance.GetRecipe(item);
                if(recipe != null)
                {
                    CraftingStation station = recipe.m_repairStation != null ? recipe.m_repairStation : recipe.m_craftingStation;
                    if(station != null) { tip.Footer.Add(Display(Lang.T("core.tooltip_repair", "{0} {1} to repair", Local(station.m_name), recipe.m_minStationLevel))); }
                }
            }
            // A crafter ID of 0 means no recorded crafter. The name is passed through the
            // user-generated-content filter together with its ID.
            if (item.m_crafterID != 0L) { tip.Footer.Add(Lang.T("core.tooltip_crafted_by", "Crafted by {0}", CensorShittyWords.FilterUGC(item.m_crafterName, UGCType.CharacterName, item.m_crafterID))); }
            if (item.m_cheated) { tip.Footer.Add(Display(Local("$achievements_cheated_item_inventory"))); }
            string owner = ItemOrigin.OwnerOf(item);
            if (!string.IsNullOrEmpty(owner)) { tip.Footer.Add(owner); }

            // Runs last because the fallback reader receives the finished tooltip. Whether it is
            // used depends on the item kind and the owner line; otherwise the appended item's
            // tooltip is used.
            tip.AppendedText = ItemTooltipFallback.IsNeeded(tip.Kind, owner) ? ItemTooltipFallback.Read(item, quality, player, tip) : AppendedText(item, quality, player);
            return tip;

            // Damage that is approximately zero adds no row. The skill range is attached only for
            // range-bearing types when skills were fetched.
            void Dmg(string key, float amount, float before, float upgraded, bool hasSkillRange = true, string label = null)
            {
                if (Mathf.Approximately(amount, 0f)) { return; }
                string range = hasSkillRange && skills != null ? ItemTooltipText.DamageRange(amount, minSkillDamage, maxSkillDamage) : null;
                Stat(key, amount, "", true, label, ItemTooltipText.Gain(upgraded, before), null, null, false, range);
            }

            // Zero and negative amounts are skipped, so optional costs and bonuses only appear
            // when present.
            void Num(string token, float amount, string unit = "", bool higher = true, string key = null)
            {
                if (amount <= 0f) { return; }
                Stat(token, amount, unit, higher, null, 0f, null, key);
            }

            // Skips only exact zero, so negative modifiers still show. The value text is the
            // signed percent, and the row is tinted.
            void NumPercent(string token, float fraction, bool higher = true, string label = null)
            {
                if (fraction == 0f) { return; }
                Stat(token, fraction * 100f, "%", higher, label, 0f, ItemTooltipText.Signed(fraction * 100f) + "%", null, true);
            }

            // The row key defaults to the token, the label to the localized token, and the value
            // to the formatted amount plus unit. Every label goes through Label, so English rows
            // get consistent casing.
            void Stat(string token, float amount, string unit = "", bool higher = true, string label = null, float change = 0f, string value = null, string key = null, bool tinted = false, string range = null)
            {
                tip.Stats.Add(new TooltipStat(key ?? token, Label(label ?? Local(token)), value ?? ItemTooltipText.Number(amount) + unit, amount, higher, unit) { Change = change, Tinted = tinted, Range = range });
            }

            // Notes are bonuses with no name.
            void Note(string text)
            {
                tip.Bonuses.Add(("", text));
            }

            // A name equal to the tooltip title is cleared so it is not repeated. Trinket and
            // utility text is split into detail parts, and only the first part carries the name.
            // If there are no parts, the name is added alone. Other types add one localized body,
            // provided the name or the body is non-empty.
            void Bonus(string name, string text)
            {
                name = Display(name);
                if (name == tip.Name) { name = ""; }
                if (type == ItemDrop.ItemData.ItemType.Trinket || type == ItemDrop.ItemData.ItemType.Utility)
                {
                    foreach (string part in ItemTooltipText.Details(text, null, null, Local, Lang.Language == LangRules.English))
                    {
                        tip.Bonuses.Add((name, part));
                        name = "";
                    }
                    if (name.Length > 0) { tip.Bonuses.Add((name, "")); }
                    return;
                }
                string body = Display(Local(text)); if (body.Length > 0 || name.Length > 0) { tip.Bonuses.Add((name, body)); }
            }
        }

        /// <summary>
        /// Renders the tooltip of the item linked through m_appendToolTip and splits it into detail
        /// lines joined by newlines. The upgrade flag is set when previewing a quality other than
        /// the item's own. The result is empty when there is no linked item, no shared data or no
        /// player.
        /// </summary>
        private static string AppendedText(ItemDrop.ItemData item, int quality, Player player)
        {
            ItemDrop drop = item.m_shared.m_appendToolTip;
            if (drop == null || player == null || drop.m_itemData?.m_shared == null) { return ""; }
            string text = ItemDrop.ItemData.GetTooltip(drop.m_itemData, quality, quality != item.m_quality, item.m_worldLevel, -1, true);
            return string.Join("\n", ItemTooltipText.Details(text, null, null, Local, Lang.Language == LangRules.English));
        }

        /// <summary>
        /// Null or empty input gives ""; when no localization instance exists, the raw text is
        /// returned unchanged.
        /// </summary>
        internal static string Local(string text)
        {
            return string.IsNullOrEmpty(text) ? "" : (Localization.instance == null ? text : Localization.instance.Localize(text));
        }

        /// <summary>
        /// One decimal place in the invariant culture, so 12.34 gives "12.3 kg" regardless of
        /// locale.
        /// </summary>
        internal static string Weight(float weight)
        {
            return weight.ToString("0.0", CultureInfo.InvariantCulture) + " kg";
        }

        /// <summary>
        /// Strips the text to plain form; only English text is then re-cased as a name.
        /// </summary>
        internal static string Display(string text)
        {
            string plain = ItemTooltipText.Plain(text);
            return Lang.Language != LangRules.English ? plain : ItemTooltipText.Name(plain);
        }

        /// <summary>
        /// Like Display, but English labels are first normalized through ItemTooltipText.English
        /// and then cased as labels.
        /// </summary>
        internal static string Label(string text)
        {
            string plain = ItemTooltipText.Plain(text);
            return Lang.Language != LangRules.English ? plain : ItemTooltipText.Label(ItemTooltipText.English(plain));
        }

        internal static string TokenLabel(string token)
        {
            return Label(Local(token));
        }

        /// <summary>
        /// A consumable counts as food if it restores any health, stamina or eitr.
        /// </summary>
        internal static bool IsFood(ItemDrop.ItemData.SharedData s)
        {
            return s.m_itemType == ItemDrop.ItemData.ItemType.Consumable && (s.m_food > 0f || s.m_foodStamina > 0f || s.m_foodEitr > 0f);
        }

        internal static bool IsAmmo(ItemDrop.ItemData.ItemType type)
        {
            return type == ItemDrop.ItemData.ItemType.Ammo || type == ItemDrop.ItemData.ItemType.AmmoNonEquipable;
        }

        /// <summary>
        /// A stack row is added only when the item stacks, e.g. "5/50". A value row is added only
        /// for a positive value. The label delegate lets callers choose how the value token is
        /// localized.
        /// </summary>
        internal static void AddStackAndValue(List<TooltipStat> rows, int stack, int maxStack, int totalValue, Func<string, string> label)
        {
            if (maxStack > 1)
            {
                rows.Add(new TooltipStat("stack", Lang.T("core.tooltip_stack", "Stack"),
                    stack.ToString(CultureInfo.InvariantCulture) + "/" + maxStack.ToString(CultureInfo.InvariantCulture), stack, true, ""));
            }
            if (totalValue > 0)
            {
                rows.Add(new TooltipStat("$item_value", label("$item_value"), totalValue.ToString(CultureInfo.InvariantCulture), totalValue, true, ""));
            }
        }

        /// <summary>
        /// A harvest tool label wins over everything else. Then listed item types map to fixed
        /// names. Remaining weapon and bow types are named by their skill, and any other type gets
        /// "".
        /// </summary>
        internal static string TypeName(ItemDrop.ItemData.SharedData s, HarvestToolKind harvestTool)
        {
            string toolLabel = GearEligibilityRules.HarvestToolLabel(harvestTool);
            if (toolLabel != null)
            {
                return toolLabel;
            }
            switch (s.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Consumable:
                    // A consumable that is not food is a mead if it applies a status effect on
                    // consumption, otherwise a plain consumable.
                    return IsFood(s) ? Lang.T("core.tooltip_food", "Food") : (s.m_consumeStatusEffect != null ? Lang.T("core.tooltip_mead", "Mead") : Lang.T("core.tooltip_consumable", "Consumable"));
                case ItemDrop.ItemData.ItemType.Material: return IsPlantingMaterial(s) ? Lang.T("core.tooltip_seed", "Seed") : Lang.T("core.tooltip_material", "Material");
                case ItemDrop.ItemData.ItemType.Trophy: return Lang.T("core.tooltip_trophy", "Trophy");
                case ItemDrop.ItemData.ItemType.Ammo:
                case ItemDrop.ItemData.ItemType.AmmoNonEquipable:
                    // Ammo sharing the fishing rod's ammo type is bait. If the rod or its ammo
                    // type is missing, the item is plain ammo.
                    string baitType = ToolData("FishingRod")?.m_ammoType;
                    return !string.IsNullOrEmpty(baitType) && s.m_ammoType == baitType ? Lang.T("core.tooltip_bait", "Bait") : Lang.T("core.tooltip_ammo", "Ammo");
                case ItemDrop.ItemData.ItemType.Fish: return Lang.T("core.tooltip_fish", "Fish");
                case ItemDrop.ItemData.ItemType.Trinket: return Lang.T("core.tooltip_trinket", "Trinket");
                case ItemDrop.ItemData.ItemType.Utility: return Lang.T("core.tooltip_utility", "Utility");
                case ItemDrop.ItemData.ItemType.Shield: return Lang.T("core.tooltip_shield", "Shield");
                case ItemDrop.ItemData.ItemType.Helmet: return Lang.T("core.tooltip_helmet", "Helmet");
                case ItemDrop.ItemData.ItemType.Chest: return Lang.T("core.tooltip_chest_armor", "Chest armor");
                case ItemDrop.ItemData.ItemType.Legs: return Lang.T("core.tooltip_leg_armor", "Leg armor");
                case ItemDrop.ItemData.ItemType.Shoulder: return Lang.T("core.tooltip_cape", "Cape");
                case ItemDrop.ItemData.ItemType.Tool: return Lang.T("core.tooltip_tool", "Tool");
                case ItemDrop.ItemData.ItemType.Torch: return Lang.T("core.tooltip_torch", "Torch");
            }
            if (!IsGear(s.m_itemType)) { return ""; }
            switch (s.m_skillType)
            {
                case Skills.SkillType.Swords: return Lang.T("core.tooltip_sword", "Sword");
                case Skills.SkillType.Knives: return Lang.T("core.tooltip_knife", "Knife");
                case Skills.SkillType.Clubs: return Lang.T("core.tooltip_club", "Club");
                case Skills.SkillType.Polearms: return Lang.T("core.tooltip_polearm", "Polearm");
                case Skills.SkillType.Spears: return Lang.T("core.tooltip_spear", "Spear");
                case Skills.SkillType.Axes: return Lang.T("core.tooltip_axe", "Axe");
                case Skills.SkillType.Bows: return Lang.T("core.tooltip_bow", "Bow");
                case Skills.SkillType.Crossbows: return Lang.T("core.tooltip_crossbow", "Crossbow");
                case Skills.SkillType.Pickaxes: return Lang.T("core.tooltip_pickaxe", "Pickaxe");
                case Skills.SkillType.Fishing: return Lang.T("core.tooltip_fishing_rod", "Fishing rod");
                case Skills.SkillType.Unarmed: return Lang.T("core.tooltip_fist_weapon", "Fist weapon");
                case Skills.SkillType.ElementalMagic:
                // Magic skills split by hands: one-handed items are wands, others staffs.
                case Skills.SkillType.BloodMagic: return s.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon ? Lang.T("core.tooltip_wand", "Wand") : Lang.T("core.tooltip_staff", "Staff");
                default: return s.m_itemType == ItemDrop.ItemData.ItemType.Bow ? Lang.T("core.tooltip_bow", "Bow") : Lang.T("core.tooltip_weapon", "Weapon");
            }
        }

        /// <summary>
        /// Returns the shared data of a named item prefab, or null when the object database, the
        /// prefab or its ItemDrop is missing.
        /// </summary>
        private static ItemDrop.ItemData.SharedData ToolData(string prefabName)
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null) { return null; }
            GameObject prefab = db.GetItemPrefab(prefabName);
            return prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
        }

        /// <summary>
        /// An item is a seed if any plant piece in the cultivator's build table lists a required
        /// resource with the same m_name. Items are matched by name, not by reference.
        /// </summary>
        private static bool IsPlantingMaterial(ItemDrop.ItemData.SharedData shared)
        {
            PieceTable table = ToolData("Cultivator")?.m_buildPieces;
            if (table == null) { return false; }
            foreach (GameObject prefab in table.m_pieces)
            {
                if (prefab == null || prefab.GetComponent<Plant>() == null) { continue; }
                Piece.Requirement[] requirements = prefab.GetComponent<Piece>()?.m_resources;
                if (requirements == null) { continue; }
                foreach (Piece.Requirement requirement in requirements)
                {
                    if (requirement?.m_resItem != null && requirement.m_resItem.m_itemData?.m_shared?.m_name == shared.m_name) { return true; }
                }
            }
            return false;
        }
    }
}
