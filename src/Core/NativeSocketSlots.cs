/*
 * Rebinds quality stars and socket views for inventory grid and hotbar cells, but only when
 * something that affects them has changed. Each grid or bar keeps a Pass that compares the
 * inventory, the first cell object, the cell count, the socket provider version and an inventory
 * revision. The revision is a counter raised by the inventory's change event. When any of these
 * differ, items are placed by grid position into a reusable buffer, each cell is bound, and the
 * buffer is cleared.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core;

// Belt and grid slots update per drag and per busy turn, so one inventory event
// enumerates the storage once.
internal static class NativeSocketSlots
{
    static readonly ConditionalWeakTable<Inventory, InventoryRevision> Revisions = new();
    static readonly ConditionalWeakTable<InventoryGrid, Pass> Grids = new();
    static readonly ConditionalWeakTable<HotkeyBar, Pass> Bars = new();
    /// <summary>
    /// Subscribes to the inventory's change event once, on the first lookup for that inventory.
    /// </summary>
    static readonly ConditionalWeakTable<Inventory, InventoryRevision>.CreateValueCallback Watch =
        static inventory => new InventoryRevision(inventory);

    private sealed class InventoryRevision
    {
        internal int Value;
        internal InventoryRevision(Inventory inventory) => inventory.m_onChanged += Changed;
        private void Changed() => Value++;
    }

    private sealed class Pass
    {
        private Inventory _inventory;
        /// <summary>
        /// A new first cell object means the element list was rebuilt, which also forces a rebind.
        /// </summary>
        private object _firstCell;
        private int _revision;
        private int _provider;
        private int _count;
        internal ItemDrop.ItemData[] Items = Array.Empty<ItemDrop.ItemData>();

        internal bool Changed(Inventory inventory, object firstCell, int count)
        {
            int revision = Revisions.GetValue(inventory, Watch).Value;
            int provider = ItemSlots.SocketProviderVersion;
            if (ReferenceEquals(_inventory, inventory) && ReferenceEquals(_firstCell, firstCell)
                && _revision == revision && _provider == provider && _count == count)
                return false;
            _inventory = inventory;
            _firstCell = firstCell;
            _count = count;
            _revision = revision;
            _provider = provider;
            // The buffer only grows, and it is reused across passes.
            if (Items.Length < count) Items = new ItemDrop.ItemData[count];
            return true;
        }
    }

    internal static void Grid(InventoryGrid grid)
    {
        var inventory = grid.m_inventory;
        var cells = grid.m_elements;
        if (inventory == null || cells.Count == 0) return;
        var pass = Grids.GetOrCreateValue(grid);
        if (!pass.Changed(inventory, cells[0], cells.Count)) return;
        for (int i = 0; i < cells.Count; i++)
            NativeQualityStars.Bind(cells[i].m_quality);
        if (ItemSlots.SocketProvider == null) return;
        int width = inventory.GetWidth();
        foreach (var item in inventory.GetAllItems())
        {
            // Row-major cell index: with a width of 8, an item at (3, 2) lands in cell 2*8+3 = 19.
            int cell = item.m_gridPos.y * width + item.m_gridPos.x;
            if (cell >= 0 && cell < cells.Count) pass.Items[cell] = item;
        }
        for (int i = 0; i < cells.Count; i++)
            ItemSlots.BindSockets((RectTransform)cells[i].transform,
                cells[i].m_used ? pass.Items[i] : null);
        // Cleared so items from this pass cannot carry over into cells that are empty on the next
        // one.
        Array.Clear(pass.Items, 0, cells.Count);
    }

    internal static void Hotbar(HotkeyBar bar, Player player)
    {
        var cells = bar.m_elements;
        if (player == null || cells.Count == 0) return;
        var pass = Bars.GetOrCreateValue(bar);
        if (!pass.Changed(player.GetInventory(), cells[0], cells.Count)) return;
        foreach (var item in bar.m_items)
        {
            int cell = item.m_gridPos.x;
            // Only the first inventory row maps onto hotbar cells, by column.
            if (item.m_gridPos.y == 0 && cell >= 0 && cell < cells.Count) pass.Items[cell] = item;
        }
        for (int i = 0; i < cells.Count; i++)
        {
            var item = cells[i].m_used ? pass.Items[i] : null;
            NativeQualityStars.BindBar(cells[i].m_go.transform, item);
            ItemSlots.Refresh(cells[i].m_go.transform, item);
        }
        Array.Clear(pass.Items, 0, cells.Count);
    }
}
