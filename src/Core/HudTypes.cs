using System;

namespace CyriBex.Core
{
    public enum DockZone { TopCentre, UnderMinimap, Right, BottomCentre, BottomRight }

    // Lower-cased into key ids such as inventory.food_1.
    public enum HudGroup { Food, Mead, Ammo }

    [Flags]
    public enum HudRegion { None = 0, Top = 1, Right = 2 }

    public enum HudEffectTone { Dim, Normal, Neutral, Ready, Harmful }

    // HudGear casts 0 to 6 into these, in this order.
    public enum GearSlot { Weapon, OffHand, Helmet, Chest, Legs, Cape, Utility }
}
