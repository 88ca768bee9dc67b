/*
 * Wraps Valheim's equip and unequip calls so callers get the native success flag, any exception,
 * and the equipped state and hand actually stored afterwards. One optional provider, registered on
 * the shared Current instance, can steer which hand an equip targets and override hand-fit
 * decisions; without one, the native behaviour stands. Hand roles are read back by identity
 * against the player's main, off and hidden hand items.
 */
using System;
using UnityEngine;

namespace CyriBex.Core;

/// <summary>Handedness state crossing Valheim's native equipment APIs.</summary>
public readonly struct EquipmentState
{
    public readonly bool Equipped;
    public readonly HandRole Hand;
    public EquipmentState(bool equipped, HandRole hand) { Equipped = equipped; Hand = hand; }
}

/// <summary>Native success alongside the role actually stored by Valheim.</summary>
public readonly struct EquipResult
{
    public readonly bool Succeeded;
    public readonly bool Equipped;
    public readonly HandRole Hand;
    public readonly EquipFailure Failure;
    public readonly Exception Error;
    private EquipResult(bool success, bool equipped, HandRole hand, Exception error)
    {
        Succeeded = success; Equipped = equipped; Hand = hand; Error = error;
        // An exception outranks the success flag, so a thrown call reports Exception even if the
        // equipment state changed.
        Failure = error != null ? EquipFailure.Exception
                : success ? EquipFailure.None : EquipFailure.Rejected;
    }
    /// <summary>
    /// equipped and hand run after action whatever its outcome, so they must not rely on action
    /// having completed.
    /// </summary>
    public static EquipResult Capture(Func<bool> action, Func<bool> equipped, Func<HandRole> hand)
    {
        bool success = false;
        Exception error = null;
        try { success = action(); }
        catch (Exception e) { error = e; }
        // Read the stored equipment state even when native logic has thrown.
        return new EquipResult(success, equipped(), hand(), error);
    }
}

/// <summary>Source of additional visual hand grips used by Cyribex weapons.</summary>
public sealed class HandEquipment
{
    /// <summary>
    /// Process-wide instance that holds at most one provider.
    /// </summary>
    public static HandEquipment Current { get; } = new();
    IHandEquipmentProvider _provider;
    public bool Enabled => _provider != null && _provider.Enabled;
    public bool Available => _provider != null;

    public IDisposable Register(IHandEquipmentProvider provider)
    {
        if (provider == null) throw new ArgumentNullException(nameof(provider));
        // A second registration is refused; disposing the returned handle clears the slot, and
        // only the first disposal has any effect.
        if (_provider != null) throw new InvalidOperationException(
            "A hand equipment provider is already registered");
        _provider = provider;
        return new Removal(() => _provider = null);
    }

    /// <summary>
    /// False whenever there is no provider or it is disabled.
    /// </summary>
    public bool OffhandKind(ItemDrop.ItemData item) => Enabled && _provider.OffhandKind(item);

    // Without a provider, Valheim's native verdict stands.
    public bool Fits(HandRole role, ItemDrop.ItemData main, ItemDrop.ItemData item,
                     HandFitUse use, bool nativeFits) =>
        _provider != null ? _provider.Fits(role, main, item, use, nativeFits) : nativeFits;

    /// <summary>The provider's restoring scope, or a no-op without a provider.</summary>
    public IDisposable Restoring(Player player) =>
        _provider?.Restoring(player) ?? new Removal(null);

    /// <summary>
    /// A null player or item yields the default state.
    /// </summary>
    public EquipmentState Read(Player player, ItemDrop.ItemData item)
    {
        return player == null || item == null ? default
            : new EquipmentState(player.IsItemEquiped(item), ReadHand(player, item));
    }

    public EquipResult Equip(Player player, ItemDrop.ItemData item,
                             HandRole role = HandRole.Native, bool effects = true)
    {
        return EquipResult.Capture(() =>
        {
            // The provider's request scope covers only EquipItem and is disposed before the state
            // is read back; a null scope is ignored by using.
            using (_provider?.Request(player, role))
                return player.EquipItem(item, effects);
        }, () => player.IsItemEquiped(item),
           () => ReadHand(player, item));
    }

    public EquipResult Unequip(Player player, ItemDrop.ItemData item, bool effects = true)
    {
        return EquipResult.Capture(() =>
        {
            // The pending equip action is removed first, and success is judged by the item no
            // longer being equipped.
            player.RemoveEquipAction(item);
            player.UnequipItem(item, effects);
            return !player.IsItemEquiped(item);
        }, () => player.IsItemEquiped(item),
           () => ReadHand(player, item));
    }

    public static HandRole ReadHand(Player player, ItemDrop.ItemData item) =>
        ReadHand(item, player.m_rightItem, player.m_leftItem,
                 player.m_hiddenRightItem, player.m_hiddenLeftItem);

    public static HandRole ReadHand(ItemDrop.ItemData item, ItemDrop.ItemData main,
                                    ItemDrop.ItemData off,
                                    ItemDrop.ItemData hiddenMain = null,
                                    ItemDrop.ItemData hiddenOff = null)
    {
        // Main is checked before off, so an item present in both reads as Main; a null item is
        // always Native.
        if (item != null && (item == main || item == hiddenMain)) return HandRole.Main;
        if (item != null && (item == off || item == hiddenOff)) return HandRole.Off;
        return HandRole.Native;
    }

    sealed class Removal : IDisposable
    {
        Action _remove;
        internal Removal(Action remove) => _remove = remove;
        /// <summary>
        /// The action is taken out before it is invoked, so repeat disposals do nothing.
        /// </summary>
        public void Dispose() { var a = _remove; _remove = null; a?.Invoke(); }
    }
}
