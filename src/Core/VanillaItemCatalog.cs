/*
 * Records the game's item stack limits and the ArrowFire recipe ingredients as they stand before
 * other code edits them, then freezes them into read-only dictionaries. Harmony patches call
 * Capture before and after ObjectDB.Awake and CopyOtherDB, at first priority. Each call snapshots
 * stack sizes through BeforeStackEdit. The first call that finds one well-formed recipe and passes
 * TryFreeze publishes Maxima, FireMaterials, FireOutput and Revision. After that, captures do
 * nothing until the Ledger reset clears every value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace CyriBex.Core
{
    public static class VanillaItemCatalog
    {
        public static IReadOnlyDictionary<string, int> Maxima { get; private set; }
        public static IReadOnlyDictionary<string, int> FireMaterials { get; private set; }
        public static int FireOutput { get; private set; }
        // Identifies the game assembly the capture was taken from.
        public static string Revision { get; private set; }
        // Stack sizes as first seen, per shared item data.
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, int> Originals =
            new Dictionary<ItemDrop.ItemData.SharedData, int>();

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.vanillaitems");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "vanilla item catalog");
            // Capture-once must not outlive the world that produced it.
            Ledger.Add("vanilla item catalog state", () =>
            {
                FireMaterials = null;
                Maxima = null;
                FireOutput = 0;
                Revision = null;
                // Clearing Originals too makes stack sizes be read afresh from the next database
                // rather than carried over.
                Originals.Clear();
            });
        }

        // Records an item's stack size before anything edits it.
        public static void BeforeStackEdit(ItemDrop.ItemData item)
        {
            // A null item or null shared data is skipped, and shared data already recorded keep
            // their first size.
            if (item?.m_shared != null && !Originals.ContainsKey(item.m_shared))
                Originals.Add(item.m_shared, item.m_shared.m_maxStackSize);
        }

        public static void Capture(ObjectDB db)
        {
            // Maxima being set marks a completed capture, so every later call returns at once.
            if (Maxima != null || db == null || db.m_items == null)
                return;

            // Stack sizes are snapshotted before any recipe check. Even when publishing fails
            // below, a later call still finds the sizes seen first.
            foreach (var gameObject in db.m_items)
                if (gameObject != null)
                    BeforeStackEdit(gameObject.GetComponent<ItemDrop>()?.m_itemData);

            if (db.m_recipes == null)
                return;
            // Exactly one ArrowFire recipe, with a positive amount and at least one resource, is
            // required; otherwise nothing is published.
            var fires = db.m_recipes.Where(r => r != null && r.m_item != null && r.m_item.name == "ArrowFire").ToArray();
            if (fires.Length != 1 || fires[0].m_amount < 1 || fires[0].m_resources == null || fires[0].m_resources.Length == 0)
                return;
            // Only a recipe that consumes every listed material qualifies.
            if (fires[0].m_requireOnlyOneIngredient || fires[0].m_noCraftOnlyUpgrade)
                return;

            var vanilla = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var gameObject in db.m_items)
            {
                // Prefabs whose names start with MW_ are left out of the vanilla maxima.
                if (gameObject == null || gameObject.name.StartsWith("MW_", StringComparison.Ordinal))
                    continue;
                var item = gameObject.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                if (item == null)
                    continue;
                // A repeated prefab name abandons the whole capture.
                if (vanilla.ContainsKey(gameObject.name))
                    return;
                // Originals has this key because the first loop recorded the shared data of every
                // item that has any.
                vanilla.Add(gameObject.name, Originals[item]);
            }

            var materials = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var material in fires[0].m_resources)
            {
                // A null, non-positive or repeated material abandons the capture.
                if (material?.m_resItem == null || material.m_amount < 1 || materials.ContainsKey(material.m_resItem.name))
                    return;
                materials.Add(material.m_resItem.name, material.m_amount);
            }

            IReadOnlyDictionary<string, int> frozenMaterials, frozenMaxima;
            if (!VanillaItemCatalogRules.TryFreeze(fires[0].m_amount, materials, vanilla, out frozenMaterials, out frozenMaxima))
                return;
            Maxima = frozenMaxima;
            FireMaterials = frozenMaterials;
            FireOutput = fires[0].m_amount;
            // The game assembly's module version id, written as 32 hex digits without dashes.
            Revision = typeof(ObjectDB).Assembly.ManifestModule.ModuleVersionId.ToString("N");
        }

        private static class Patches
        {
            /// <summary>
            /// The prefix sees the database before Awake runs, and the postfix tries again if the
            /// prefix published nothing.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void BeforeAwake(ObjectDB __instance) { Capture(__instance); }

            [HarmonyPatch(typeof(ObjectDB), "Awake")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.First)]
            private static void AfterAwake(ObjectDB __instance) { Capture(__instance); }

            /// <summary>
            /// The prefix captures from the source database being copied, before its data reaches
            /// this instance.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void BeforeCopy(ObjectDB other) { Capture(other); }

            [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.First)]
            private static void AfterCopy(ObjectDB __instance) { Capture(__instance); }
        }
    }

    /// <summary>
    /// Validates a capture and copies it into read-only dictionaries.
    /// </summary>
    public static class VanillaItemCatalogRules
    {
        // Items whose vanilla stack limits must be known before the catalog
        // is frozen; a missing or out-of-range limit fails the freeze.
        public static readonly IReadOnlyList<string> RequiredMaterials = Array.AsReadOnly(new string[]
        {
            "Crystal", "Coal", "Stone", "Resin", "Honey", "Bronze", "Raspberry", "SurtlingCore", "Chitin",
            "SerpentScale", "Silver", "WolfFang", "Iron", "Copper", "FineWood", "Blueberries", "Thistle",
            "LeatherScraps", "DeerHide", "Feathers", "TrophyDraugr", "Wood", "Obsidian", "BoneFragments"
        });

        public static bool TryFreeze(int output, IReadOnlyDictionary<string, int> materials,
            IReadOnlyDictionary<string, int> maxima, out IReadOnlyDictionary<string, int> frozenMaterials,
            out IReadOnlyDictionary<string, int> frozenMaxima)
        {
            frozenMaterials = frozenMaxima = null;
            // Rejects an output below 1; a material count outside 1–16; any material name that is
            // empty, over 128 characters or starts with MW_; and any amount below 1. Every
            // required and every recipe material must also have a maximum in the range 1–65535.
            if (output < 1 || materials == null || materials.Count < 1 || materials.Count > 16
                || maxima == null || materials.Any(p => string.IsNullOrEmpty(p.Key)
                    || p.Key.Length > 128 || p.Key.StartsWith("MW_", StringComparison.Ordinal)
                    || p.Value < 1)
                || !RequiredMaterials.Concat(materials.Keys).All(n => maxima.TryGetValue(n, out var maximum) && maximum > 0 && maximum <= ushort.MaxValue))
                return false;
            // ToDictionary copies the inputs, so later changes to them do not reach the frozen
            // views, and the ReadOnlyDictionary wrapper blocks writes through the results.
            frozenMaterials = new ReadOnlyDictionary<string, int>(materials.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
            frozenMaxima = new ReadOnlyDictionary<string, int>(maxima.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal));
            return true;
        }
    }
}
