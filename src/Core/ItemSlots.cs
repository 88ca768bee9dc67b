using System;
using System.Runtime.CompilerServices;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Core;

/// Per-cell item hooks shared by every slot surface: socket markers and a refresh event.
public static class ItemSlots {
    /// <summary>
    /// Keyed weakly by cell. An entry goes away with its cell, and each cell gets at most one
    /// SocketDots.
    /// </summary>
    private static readonly ConditionalWeakTable<RectTransform, SocketDots> Dots = new ConditionalWeakTable<RectTransform, SocketDots>();
    private static Func<ItemDrop.ItemData, SocketDotRow> _socketProvider;

    /// Fires after every cell refresh with the refreshed cell and its item (null - empty cell); the cell's socket markers are already bound when it fires.
    public static event Action<Component, ItemDrop.ItemData> Refreshed;

    /// Fires when item's socket data has changed, so a tooltip showing that item can repaint in place; null means every item.
    internal static event Action<ItemDrop.ItemData> SocketDataChanged;

    /// How many times the provider under the cells has been reassigned; a per-item memo keeps a value only for the version it was built under, so the data under an unchanged prefab name can never answer across a reassignment.
    internal static int SocketProviderVersion { get; private set; }

    /// The socket-row provider for every cell; the most recent assignment wins.
    public static Func<ItemDrop.ItemData, SocketDotRow> SocketProvider {
        get { return _socketProvider; }
        set {
            // Assigning the same delegate again leaves the version and live tooltips untouched.
            if (_socketProvider == value) {
                return;
            }
            _socketProvider = value;
            SocketProviderVersion++;
            // Repaint every live tooltip.
            SocketsChanged(null);
        }
    }

    /// Tells the shared cells that item's gems changed; null repaints every live tooltip.
    public static void SocketsChanged(ItemDrop.ItemData item = null) {
        SocketDataChanged?.Invoke(item);
    }

    /// Binds a cell's socket markers to an item.
    public static void BindSockets(RectTransform cell, ItemDrop.ItemData item) {
        if (cell == null) {
            return;   // The panel has been destroyed (the restore dialog); materialising a marker node there would leak it.
        }
        if (!Dots.TryGetValue(cell, out SocketDots dots)) {
            if (item == null || _socketProvider == null) {
                return;   // Nothing renderable (and nothing already defer-bound to tear down), so no node.
            }
            dots = cell.gameObject.AddComponent<SocketDots>();
            Dots.Add(cell, dots);
        }
        // Once a marker exists it is rebound even with a null item or provider, so it can clear
        // what it showed.
        dots.Bind(cell, item);
    }

    public static void Refresh(Component slot, ItemDrop.ItemData item) {
        if (slot == null) {
            return;
        }
        BindSockets(slot.transform as RectTransform, item);
        Action<Component, ItemDrop.ItemData> handlers = Refreshed;
        if (handlers == null) {
            return;
        }
        // Handlers are called one by one, so a failing subscriber does not stop the rest. The
        // warning is keyed by exception type, so each type is logged once.
        foreach (Action<Component, ItemDrop.ItemData> handler in handlers.GetInvocationList()) {
            try {
                handler(slot, item);
            } catch (Exception e) {
                MwLog.WarnOnce("item-slot:" + e.GetType().Name, "Item slot refresh failed (" + e.GetType().Name + ")");
            }
        }
    }
}
