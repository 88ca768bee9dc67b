/*
 * Food, mead and ammo slot counts, each clamped in the constructor to between 1 and 5, so 0
 * becomes 1 and 7 becomes 5.
 */
using System;
namespace CyriBex.Core
{
    /// <summary>Slot counts per HUD group, each clamped to between one and five.</summary>
    public readonly struct SlotCounts
    {
        public readonly int Food;
        public readonly int Mead;
        public readonly int Ammo;

        public SlotCounts(int food, int mead, int ammo)
        {
            Food = Clamp(food); Mead = Clamp(mead); Ammo = Clamp(ammo);
        }

        public static int Clamp(int count) { return Math.Max(1, Math.Min(5, count)); }
        public static SlotCounts Default { get { return new SlotCounts(3, 3, 3); } }
        public int Count(HudGroup group)
        {
            // Any group other than Mead or Food gets the ammo count.
            switch (group) { case HudGroup.Mead: return Mead; case HudGroup.Food: return Food; default: return Ammo; }
        }
    }
}
