/*
 * Adds a character counter to the game's text prompt and colours trader prices the player cannot
 * afford, through Harmony postfixes on prompt requests and store list fills and again whenever the
 * skin switches. Original price colours are kept in a map so Restore can put them back and remove
 * the counter. The ledger entry runs that restore at teardown and unsubscribes from the switch
 * event. A failure in any path is logged once under its own key instead of propagating.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriBex.Core;

// Small modal and vendor surfaces on the kit language.
internal static class SmallSkins
{
    private const string CounterName = "CyriBex.Counter";

    /// <summary>
    /// Holds each price label's colour from before tinting, recorded once so repeated fills keep
    /// the true original.
    /// </summary>
    private static readonly Dictionary<TMP_Text, Color> PriceColours = new Dictionary<TMP_Text, Color>();

    private static readonly AccessTools.FieldRef<StoreGui, List<GameObject>>
        Items = AccessTools.FieldRefAccess<StoreGui, List<GameObject>>("m_itemList");

    /// <summary>
    /// Reusable buffer for keys of destroyed labels, since entries cannot be removed from the
    /// dictionary while iterating it.
    /// </summary>
    private static readonly List<TMP_Text> Dead = new List<TMP_Text>();

    internal static void Init()
    {
        if (Application.isBatchMode) return;
        TraderSkin.Init();
        var harmony = new Harmony("miteren.cyribex.core.smallskins");
        // If any patch fails, those already applied are undone before rethrowing, so no partial
        // patch set stays active.
        try
        {
            harmony.PatchAll(typeof(Patches));
        }
        catch
        {
            harmony.UnpatchSelf();
            throw;
        }
        LedgerTrack.Patch(harmony, "text counter and trader prices");
        VanillaSkin.Switched += Follow;
        Ledger.Add("text counter", () =>
        {
            VanillaSkin.Switched -= Follow;
            Restore();
        });
    }

    /// <summary>
    /// Runs on a skin switch: it reverts everything when the rules no longer apply, and otherwise
    /// reskins whichever prompt or store is open right now.
    /// </summary>
    private static void Follow()
    {
        if (!SmallSkinRules.Applies(VanillaSkin.On))
        {
            Restore();
            return;
        }
        try
        {
            if (WindowInput.GamePromptVisible()) Counter(TextInput.instance);
            if (StoreGui.IsVisible()) Prices(StoreGui.instance);
        }
        catch (Exception e)
        {
            MwLog.WarnOnce("small-skins", "Small skins unavailable: " + e.Message);
        }
    }

    private static void Restore()
    {
        TextPromptSkin.Close();
        var field = Field(TextInput.instance);
        var counter = field != null ? field.transform.Find(CounterName) : null;
        if (counter != null) Object.Destroy(counter.gameObject);
        foreach (var pair in PriceColours)
            if (pair.Key != null) pair.Key.color = pair.Value;
        PriceColours.Clear();
    }

    private static TMP_InputField Field(TextInput input)
    {
        if (input == null) return null;
        // The input reference is read by reflection and its TMP_InputField fetched from that
        // component; any missing piece yields null.
        var field = AccessTools.Field(typeof(TextInput), "m_inputField");
        var component = field != null ? field.GetValue(input) as Component : null;
        return component != null ? component.GetComponent<TMP_InputField>() : null;
    }

    private static void Counter(TextInput input)
    {
        var field = Field(input);
        if (field == null) return;
        // An existing counter child is reused, so repeated requests do not stack labels.
        var existing = field.transform.Find(CounterName);
        var counter = existing != null ? existing.GetComponent<TextCounter>() : null;
        if (counter == null)
        {
            var label = Text.Create(field.transform, CounterName, "");
            label.alignment = TextAlignmentOptions.MidlineRight;
            label.fontSize = 14;
            label.raycastTarget = false;
            var rect = label.rectTransform;
            // Anchored to the field's right edge at full height, 90 wide and inset 8 from the
            // right.
            rect.anchorMin = new Vector2(1, 0);
            rect.anchorMax = new Vector2(1, 1);
            rect.pivot = new Vector2(1, 0.5f);
            rect.sizeDelta = new Vector2(90, 0);
            rect.anchoredPosition = new Vector2(-8, 0);
            counter = label.gameObject.AddComponent<TextCounter>();
            counter.Label = label;
        }
        counter.Field = field;
        counter.Refresh();
        TextPromptSkin.Show(input, field);
    }

    private static void Prices(StoreGui store)
    {
        var player = Player.m_localPlayer;
        if (store == null || player == null || store.m_coinPrefab == null) return;
        // Funds are the count of the store's coin item in the player's inventory.
        var funds = player.GetInventory().CountItems(
            store.m_coinPrefab.m_itemData.m_shared.m_name, -1, true);
        Dead.Clear();
        // Labels destroyed by Unity compare equal to null, so their entries are dropped before the
        // new fill is processed.
        foreach (var pair in PriceColours)
            if (pair.Key == null) Dead.Add(pair.Key);
        foreach (var stale in Dead) PriceColours.Remove(stale);
        foreach (var item in Items(store))
        {
            if (item == null) continue;
            var node = Utils.FindChild(item.transform, "price", Utils.IterativeSearchType.DepthFirst);
            var label = node != null ? node.GetComponent<TMP_Text>() : null;
            int price;
            // Only labels whose text parses as a whole number are tinted, for example "120" but
            // not "120 coins".
            if (label == null || !int.TryParse(label.text, out price)) continue;
            if (!PriceColours.ContainsKey(label)) PriceColours[label] = label.color;
            // Prices rated bad for the current funds get the bad colour, and all others get the
            // normal text colour.
            label.color = TraderRules.Tone(TraderRules.Affordable(price, funds)) == PriceTone.Bad
                ? Theme.Bad : Theme.Text;
        }
    }

    private sealed class TextCounter : MonoBehaviour
    {
        internal TMP_Text Label;
        internal TMP_InputField Field;
        /// <summary>
        /// Both start at -1 so the first Refresh always writes the label.
        /// </summary>
        private int _length = -1;
        private int _limit = -1;

        private void Update()
        {
            Refresh();
        }

        internal void Refresh()
        {
            if (Field == null || Label == null) return;
            var length = Field.text != null ? Field.text.Length : 0;
            var limit = Field.characterLimit;
            // Skips the work on each frame unless the length or the limit changed.
            if (length == _length && limit == _limit) return;
            _length = length;
            _limit = limit;
            Label.text = DialogMath.Counter(length, limit);
            Label.color = DialogMath.AtLimit(length, limit) ? Theme.Bad : Theme.TextDim;
        }
    }

    [HarmonyPatch]
    private static class Patches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(TextInput), "RequestText")]
        private static void Requested(TextInput __instance)
        {
            // Checked again here because the postfix runs on every prompt request, whether or not
            // the skin applies.
            if (!SmallSkinRules.Applies(VanillaSkin.On)) return;
            try
            {
                Counter(__instance);
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("text-counter", "Text counter unavailable: " + e.Message);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(StoreGui), "FillList")]
        private static void Filled(StoreGui __instance)
        {
            if (!SmallSkinRules.Applies(VanillaSkin.On)) return;
            try
            {
                Prices(__instance);
            }
            catch (Exception e)
            {
                MwLog.WarnOnce("trader-prices", "Trader prices unavailable: " + e.Message);
            }
        }
    }
}
