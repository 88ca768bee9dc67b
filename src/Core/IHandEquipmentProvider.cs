using System;

namespace CyriBex.Core;

/// <summary>The mod that gives Cyribex weapons their extra hand grips.</summary>
public interface IHandEquipmentProvider
{
    bool Enabled { get; }
    bool OffhandKind(ItemDrop.ItemData item);
    bool Fits(HandRole role, ItemDrop.ItemData main, ItemDrop.ItemData item, HandFitUse use, bool nativeFits);
    /// <summary>A scope around restoring a player's saved equipment.</summary>
    IDisposable Restoring(Player player);
    /// <summary>A scope around one native equip call asking for the given hand.</summary>
    IDisposable Request(Player player, HandRole role);
}
