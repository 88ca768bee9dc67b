/*
 * Turns consumable data into tooltip rows and reads back the game's own item tooltip text.
 * ItemTooltipConsumable adds food values and mead status effects to an ItemTooltip as stat rows
 * and bonus lines. ItemTooltipFallback calls the native GetTooltip and keeps only the lines the
 * card does not already show. A thread-static field marks the item whose native tooltip is being
 * built, which blocks a nested read while that call runs.
 */
namespace CyriBex.Core {
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Native food, Mead effects, and exact status duration rows.</summary>
internal static class ItemTooltipConsumable {
    /// <summary>
    /// Lines of the effect's tooltip that carry any of these tokens are filtered out, because
    /// amounts and timing are shown as stat rows instead.
    /// </summary>
    static readonly string[] MeadTokens = {
        "$se_ttl", "$se_shield_ttl", "$se_health_upfront", "$se_health",
        "$se_stamina_upfront", "$se_stamina", "$se_eitr_upfront", "$se_eitr"
    };

    internal static void Food(List<TooltipStat> rows, float health, float stamina, float eitr,
            float seconds, float regen, Func<string, string> label) {
        // Add skips zero amounts and Time skips non-positive durations, so a food with no eitr
        // gets no eitr row.
        Add(rows, "$item_food_health", health, label, " hp");
        Add(rows, "$item_food_stamina", stamina, label);
        Add(rows, "$item_food_eitr", eitr, label);
        Time(rows, "$item_food_duration", seconds, label, true);
        Add(rows, "$item_food_regen", regen, label, " hp/10 s");
    }

    internal static void Mead(ItemTooltip tip, StatusEffect effect, bool active = false) {
        SE_Stats status = effect as SE_Stats;
        // Starts from the effect's ttl. SE_Stats replaces it with the longest over-time span.
        float maximum = effect.m_ttl, seconds = maximum;
        bool localStats = false;

        if (status != null) {
            // Example: ttl 120 with 50 health over 10 s and no stamina or eitr gives Span values
            // 10, 0 and 0, so seconds is 10.
            seconds = EffectDuration(maximum, status.m_healthOverTime, status.m_healthOverTimeDuration,
                status.m_staminaOverTime, status.m_staminaOverTimeDuration, status.m_eitrOverTime, status.m_eitrOverTimeDuration);
            float health = status.m_healthUpFront + status.m_healthOverTime;
            float stamina = status.m_staminaUpFront + status.m_staminaOverTime;
            float eitr = status.m_eitrUpFront + status.m_eitrOverTime;
            // True when at least one of the health, stamina or eitr rows above was added.
            localStats = health != 0f || stamina != 0f || eitr != 0f;
            Add(tip.Stats, "$item_food_health", health, ItemTooltipNative.TokenLabel, " hp");
            Add(tip.Stats, "$item_food_stamina", stamina, ItemTooltipNative.TokenLabel);
            Add(tip.Stats, "$item_food_eitr", eitr, ItemTooltipNative.TokenLabel);
        }

        string name = EffectName(effect);
        string description = effect.GetTooltipString();
        // Only an exact SE_Stats with no attributes passes its own m_tooltip to Details as the
        // third argument.
        bool suppress = status != null && status.GetType() == typeof(SE_Stats)
            && effect.m_attributes == StatusEffect.StatusAttribute.None;
        List<string> fallback = ItemTooltipText.Details(description,
            line => ItemTooltipText.HasToken(line, MeadTokens), suppress ? effect.m_tooltip : null,
            ItemTooltipNative.Local, Lang.Language == LangRules.English);
        // A plain stat effect with only upfront amounts and no remaining description lines is
        // shown with an "Instant" duration.
        bool emptyEffect = suppress && fallback.Count == 0 && localStats
            && status.m_healthOverTime == 0f && status.m_staminaOverTime == 0f && status.m_eitrOverTime == 0f;
        // Nothing is left and no stat rows were added, so the raw m_tooltip is read with no token
        // filter.
        if (fallback.Count == 0 && !localStats)
            fallback = ItemTooltipText.Details(effect.m_tooltip, null, null, ItemTooltipNative.Local, Lang.Language == LangRules.English);

        // When the effect is not active, the cooldown row shows the full ttl.
        float remaining = active ? Math.Max(0f, effect.GetRemaningTime()) : maximum;
        // Elapsed time is maximum minus remaining. Example: ttl 600, remaining 570 and seconds 60
        // give 60 - 30 = 30 s of effect left.
        if (active && maximum > 0f) seconds = Math.Max(0f, seconds - (maximum - remaining));
        MeadTiming(tip.Stats, seconds, remaining, emptyEffect, ItemTooltipNative.TokenLabel);
        // Avoids repeating the card's own title as the bonus title.
        if (name == tip.Name) name = "";
        if (fallback.Count == 0) {
            if (name.Length > 0) tip.Bonuses.Add((name, ""));
            return;
        }
        // The first half gets the extra line. With 5 lines, split is 3: three go under the name
        // and two go under an empty title.
        int split = (fallback.Count + 1) / 2;
        tip.Bonuses.Add((name, string.Join(" · ", fallback.GetRange(0, split))));
        if (fallback.Count > split)
            tip.Bonuses.Add(("", string.Join(" · ", fallback.GetRange(split, fallback.Count - split))));
    }

    internal static string EffectName(StatusEffect effect) =>
        ItemTooltipNative.Display(ItemTooltipNative.Local(effect.m_name));

    /// <summary>
    /// The instant row has value 0. The cooldown row is added with higher set to false.
    /// </summary>
    internal static void MeadTiming(List<TooltipStat> rows, float duration, float cooldown, bool instant,
            Func<string, string> label) {
        if (instant)
            rows.Add(new TooltipStat("$item_food_duration", label("$item_food_duration"),
                Lang.T("core.tooltip_instant", "Instant"), 0f, true, " s"));
        else
            Time(rows, "$item_food_duration", duration, label);
        Time(rows, "mead.cooldown", cooldown,
            _ => Lang.T("core.tooltip_cooldown", "Cooldown"), false);
    }

    internal static float EffectDuration(float ttl, float health, float healthTime, float stamina,
            float staminaTime, float eitr, float eitrTime) {
        // A stat with no positive amount adds no time. A stat with no duration of its own uses
        // ttl. Otherwise ttl caps the duration when ttl is positive.
        float Span(float amount, float duration) => amount <= 0f ? 0f
            : duration <= 0f ? ttl
            : ttl > 0f ? Math.Min(ttl, duration) : duration;

        // No positive over-time amount, so the status lifetime itself is the duration.
        if (health <= 0f && stamina <= 0f && eitr <= 0f) return ttl;
        return Math.Max(Span(health, healthTime), Math.Max(Span(stamina, staminaTime), Span(eitr, eitrTime)));
    }

    internal static string Duration(float seconds) {
        // Rounds up before splitting. 61.2 becomes "1 min 2 s", 120 becomes "2 min" and 0.4
        // becomes "1 s".
        int rounded = (int)Math.Ceiling(seconds);
        int minutes = rounded / 60;
        int remainder = rounded % 60;
        if (minutes == 0) return remainder + " s";
        if (remainder != 0) return minutes + " min " + remainder + " s";
        return minutes + " min";
    }

    static void Time(List<TooltipStat> rows, string token, float seconds, Func<string, string> label, bool higher = true) {
        // The numeric value is also rounded up, so it agrees with the text.
        if (seconds > 0f) rows.Add(new TooltipStat(token, label(token), Duration(seconds),
            (float)Math.Ceiling(seconds), higher, " s"));
    }

    static void Add(List<TooltipStat> rows, string token, float amount, Func<string, string> label, string unit = "") {
        if (amount == 0f) return;
        // Rows are tinted and use the unit both in the text and as a separate field.
        rows.Add(new TooltipStat(token, label(token), ItemTooltipText.Number(amount) + unit, amount, true, unit) {
            Tinted = true
        });
    }
}

/// <summary>Native item card readback for targets lacking an upstream card provider.</summary>
internal static class ItemTooltipFallback {
    /// <summary>
    /// Header and property tokens seeded into the seen set, together with the keys of the card's
    /// existing stat rows.
    /// </summary>
    static readonly string[] CardTokens = {
        "$item_dlc", "$item_newgameplusitem", "$achievements_cheated_item_inventory",
        "$item_onehanded", "$item_twohanded", "$item_crafter", "$item_noteleport", "$item_value",
        "$item_weight", "$item_quality", "$item_durability", "$item_repairlevel",
        "$item_chancetoapplyse", "$item_move", "$item_equip"
    };

    /// <summary>
    /// Per thread, so the reentry guard in Read only sees reads on the same thread.
    /// </summary>
    [ThreadStatic]
    static ItemDrop.ItemData _reading;

    /// <summary>
    /// A null item never counts as being read.
    /// </summary>
    internal static bool IsReading(ItemDrop.ItemData item) => item != null && item == _reading;

    /// <summary>Whether native item details may still be needed. Empty means no other card owner won.</summary>
    internal static bool IsNeeded(string kind, string owner) =>
        string.IsNullOrEmpty(kind) || (owner != null && !owner.StartsWith("Cyribex: ", StringComparison.OrdinalIgnoreCase));

    internal static string Read(ItemDrop.ItemData item, int quality, Player player, ItemTooltip card) {
        // Returns empty with no player or while another read is running on this thread. This stops
        // GetTooltip from recursing into Read.
        if (player == null || _reading != null) return "";
        _reading = item;
        try {
            // The third argument is true when the requested quality differs from the item's own.
            string text = ItemDrop.ItemData.GetTooltip(item, quality, quality != item.m_quality,
                item.m_worldLevel);
            // Collects footer lines, bonus and enchantment titles, and each trimmed body line.
            // Clean later removes lines that match these exactly.
            HashSet<string> skipped = new HashSet<string>(card.Footer, StringComparer.Ordinal);
            foreach ((string title, string body) in card.Bonuses.Concat(
                    card.Enchantments.Select(entry => (entry.Name, entry.Effect)))) {
                skipped.Add(title);
                foreach (string line in body.Split('\n')) skipped.Add(line.Trim());
            }

            HashSet<string> seen = new HashSet<string>(CardTokens, StringComparer.Ordinal);
            foreach (TooltipStat row in card.Stats) seen.Add(row.Key);
            StatusEffect effect = item.m_shared.m_consumeStatusEffect;
            // Description, subtitle and the consume effect's text and name are passed to Details
            // as text to exclude.
            return Clean(text, item.m_shared.m_description, seen, skipped, ItemTooltipNative.Local,
                Lang.Language == LangRules.English, item.m_shared.m_subtitle,
                effect != null ? effect.GetTooltipString() + "\n" + effect.m_name : "");
        } catch (Exception e) {
            // Errors are logged once under this key and leave no native details. The finally
            // clause still clears _reading.
            MwLog.WarnOnce("items.native-tip-details", "Native item tooltip details: " + e.Message);
            return "";
        } finally { _reading = null; }
    }

    internal static string Clean(string text, string description, ISet<string> seenTokens,
            ISet<string> duplicates, Func<string, string> local, bool english, string subtitle = "",
            string effectText = "") {
        List<string> lines = ItemTooltipText.Details(text,
            line => seenTokens.Contains(ItemTooltipText.LeadingToken(line)),
            description + "\n" + subtitle + "\n" + effectText, local, english);
        // Exact, case-sensitive removal of lines already shown elsewhere on the card.
        lines.RemoveAll(duplicates.Contains);
        return string.Join("\n", lines);
    }
}
}
