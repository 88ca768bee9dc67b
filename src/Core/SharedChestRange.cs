/*
 * Holds one shared chest range setting, clamped to 5–64, and folds retired per-module values into
 * it. A module binds the live setting with Bind and passes a retired value read by TakeRetired to
 * Offer. Whichever of the two comes second triggers Settle, which merges once and writes only if
 * the result differs from what is stored. Changed is raised whenever the bound setting changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;

namespace CyriBex.Core
{
    // One automation radius, published once. Core owns the storage and the
    // merge law; consuming modules bind their own setting.
    public static class SharedChestRange
    {
        public const float Default = 30f;
        public const float Min = 5f;
        public const float Max = 64f;
        public const float OldInventoryDefault = 20f;
        public const float OldCraftingDefault = 30f;
        public const string CraftingKey = "automation_chest_range";

        static Setting<float> _setting;
        static float? _offer;
        static bool _inventoryInstalled;
        static bool _probed;

        public static event Action Changed;

        public static bool InventoryInstalled
        {
            get
            {
                // Assemblies are scanned only on the first read and the result is cached, so an
                // assembly loaded later is not seen.
                if (_probed) return _inventoryInstalled;
                _probed = true;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    if (!assembly.GetName().Name.StartsWith(
                        "cyribex.inventory", StringComparison.OrdinalIgnoreCase)) continue;
                    _inventoryInstalled = true;
                    break;
                }
                return _inventoryInstalled;
            }
        }

        public static float? Value
        {
            // Null until a setting is bound.
            get { return _setting == null ? null : (float?)Clamp(_setting.Value); }
        }

        public static float Clamp(float value)
        {
            // NaN falls back to Default; otherwise 100 becomes 64 and 2 becomes 5.
            if (float.IsNaN(value)) return Default;
            return Math.Max(Min, Math.Min(Max, value));
        }

        // Two distinct retired-style entries are a migration conflict, not a
        // request to shrink either area. One retired entry is authoritative.
        public static float Merge(float inventory, float crafting)
        {
            // A value counts as retired-style when it differs from every default it could have
            // had: 20 or 30 for inventory, 30 for crafting. Inventory 45 with crafting 30 gives
            // 45; inventory 20 with crafting 50 gives 50; 40 and 50 give 50; both at their
            // defaults give 30.
            bool inventoryRetired = !Near(inventory, OldInventoryDefault) && !Near(inventory, Default);
            bool craftingRetired = !Near(crafting, Default);
            if (inventoryRetired && craftingRetired) return Clamp(Math.Max(inventory, crafting));
            if (inventoryRetired) return Clamp(inventory);
            if (craftingRetired) return Clamp(crafting);
            return Default;
        }

        public static float? Resolve(float stored, float retiredCrafting)
        {
            float merged = Merge(stored, retiredCrafting);
            // Null means the stored value already equals the merge, so nothing needs writing.
            return Near(merged, stored) ? (float?)null : merged;
        }

        static bool Near(float a, float b)
        {
            return Math.Abs(a - b) < 0.001f;
        }

        public static void Bind(Setting<float> setting)
        {
            _setting = setting;
            _setting.Changed += Raise;
            // Applies any offer made before binding.
            Settle();
        }

        public static void Unbind()
        {
            if (_setting != null) _setting.Changed -= Raise;
            _setting = null;
            // A pending offer is discarded along with the binding.
            _offer = null;
        }

        public static void Offer(float retired)
        {
            _offer = retired;
            Settle();
        }

        static void Raise()
        {
            Action changed = Changed;
            if (changed != null) changed();
        }

        static void Settle()
        {
            if (_setting == null || _offer == null) return;
            float retired = _offer.Value;
            // Cleared before use, so each offer is applied at most once.
            _offer = null;
            float? merged = Resolve(_setting.Local, retired);
            if (merged != null) _setting.TrySetLocal(merged.Value, out _);
        }

        public static float? TakeRetired(ConfigFile config, string key)
        {
            if (config == null || string.IsNullOrEmpty(key)) return null;
            // Reads, by reflection, the non-public BepInEx property that keeps file entries with
            // no bound definition; a missing property leaves orphans null.
            PropertyInfo info = typeof(ConfigFile).GetProperty("OrphanedEntries",
                BindingFlags.Instance | BindingFlags.NonPublic);
            Dictionary<ConfigDefinition, string> orphans = info != null
                ? info.GetValue(config, null) as Dictionary<ConfigDefinition, string> : null;
            string stored;
            float value = 0f;
            bool found = orphans != null && orphans.TryGetValue(
                new ConfigDefinition("Settings", key), out stored)
                && float.TryParse(stored, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            // The retired entry is dropped whether or not its value parsed.
            Settings.DropRetired(config, key);
            return found ? (float?)value : null;
        }
    }
}
