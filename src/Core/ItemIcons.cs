/*
 * Looks up item icons from item data alone: the item's current icon when it has icons and a
 * non-negative variant, or the first icon of shared prefab data, otherwise null.
 */
using UnityEngine;

namespace CyriBex.Core;

/// <summary>Resolves item icons without depending on their live UI widgets.</summary>
public static class ItemIcons
{
    public static Sprite Get(ItemDrop.ItemData item)
    {
        if (item?.m_shared?.m_icons == null || item.m_variant < 0) return null;
        return item.GetIcon();
    }

    public static Sprite Default(ItemDrop prefab) =>
        Default(prefab != null ? prefab.m_itemData?.m_shared : null);

    public static Sprite Default(ItemDrop.ItemData.SharedData shared)
    {
        var icons = shared?.m_icons;
        return icons != null && icons.Length > 0 ? icons[0] : null;
    }
}
