/*
 * Converts inventory items to and from OverflowRules.Record. Record saves a one-unit clone and
 * stores the count and grid position separately. Item rebuilds the item from the current prefab
 * and copies back the saved per-instance fields. Write emits a version, a ushort count and each
 * item.
 */
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public static class InventoryItemRecords
    {
        const int ItemVersion = 110;

        public static OverflowRules.Record Record(ItemDrop.ItemData item, string id, int maximum)
        {
            var copy = item.Clone();
            // Keys are reinserted in ordinal order, so equal custom data is rebuilt in the same
            // order whatever order it was filled in.
            copy.m_customData = copy.m_customData
                .OrderBy(p => p.Key, System.StringComparer.Ordinal)
                .ToDictionary(p => p.Key, p => p.Value, System.StringComparer.Ordinal);
            // The real count travels in Record.Count.
            copy.m_stack = 1;
            var package = new ZPackage();
            copy.Save(package);
            return new OverflowRules.Record
            {
                Id = id,
                Count = item.m_stack,
                X = item.m_gridPos.x,
                Y = item.m_gridPos.y,
                Maximum = maximum,
                Data = package.GetArray()
            };
        }

        public static ItemDrop.ItemData Item(OverflowRules.Record record) { return Item(record, false); }
        /// <summary>
        /// With requireComplete set, bytes left over after the item are rejected. A missing
        /// ObjectDB or prefab throws rather than building an item.
        /// </summary>
        internal static ItemDrop.ItemData Item(OverflowRules.Record record, bool requireComplete)
        {
            var package = new ZPackage(record.Data);
            var loaded = ItemDrop.ItemData.Load(package, (Version.Item)ItemVersion);
            if (requireComplete && package.GetPos() != package.Size())
                throw new System.IO.InvalidDataException("Trailing container item data");
            var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(loaded.Item1);
            var drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (drop == null)
                throw new System.InvalidOperationException("Inventory prefab unavailable; custody retained");
            // Shared data comes from the prefab's template; only the fields below come from the
            // save.
            var item = drop.m_itemData.Clone();
            var saved = loaded.Item2;
            item.m_durability = saved.m_durability;
            item.m_equipped = saved.m_equipped;
            item.m_quality = saved.m_quality;
            item.m_variant = saved.m_variant;
            item.m_crafterID = saved.m_crafterID;
            item.m_crafterName = saved.m_crafterName;
            item.m_customData = saved.m_customData;
            item.m_worldLevel = saved.m_worldLevel;
            item.m_pickedUp = saved.m_pickedUp;
            item.m_cheated = saved.m_cheated;
            item.m_dropPrefab = prefab;
            item.m_stack = record.Count;
            item.m_gridPos = new Vector2i(record.X, record.Y);
            return item;
        }

        public static void Write(ZPackage package, List<OverflowRules.Record> records)
        {
            // All records are converted before anything is written, so a failure leaves the
            // package untouched.
            var items = records.Select(Item).ToArray();
            package.Write(ItemVersion);
            package.Write((ushort)items.Length);
            foreach (var item in items) item.Save(package);
        }
    }
}
