using System;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// <summary>Layout math for the HUD. Bars stack in one centre column; strips of fixed
    /// slot cells sit beside them.</summary>
    public static class VitalsMath
    {
        public const float BarsWidth = 366f, BarHeight = 24f, BarGap = 6f;
        public const float Cell = 56f, CellGap = 6f, SideGap = 16f, GroupGap = 14f;
        public const float Label = 36f;
        public const int FoodCells = 3, MeadCells = 3, AmmoCells = 3;
        public const float WeaponSize = 20f, WeaponHeight = 28f, WeaponGap = 8f;

        /// <summary>Height of a bar stack with the given number of rows.</summary>
        public static float BarsHeight(int rows)
        {
            if (rows <= 0) return 0f;
            // Three rows give 72 + 12 = 84.
            return rows * BarHeight + (rows - 1) * BarGap;
        }

        public static float WeaponBottom(float barsHeight, float slotsHeight)
        {
            // Keep weapon text above both the native centre bars and the fixed right slots.
            return Math.Max(0f, slotsHeight - barsHeight) + WeaponGap;
        }

        /// <summary>Native resource bars only exist while the game has a non-zero maximum.</summary>
        public static bool Shows(float max) { return max > 0f; }

        public static int Rows(float maxEitr, float maxAdrenaline)
        {
            // Two rows always; eitr and adrenaline share a single third row.
            return 2 + (Shows(maxEitr) || Shows(maxAdrenaline) ? 1 : 0);
        }

        /// <summary>Width of a strip of cells.</summary>
        public static float StripWidth(int cells)
        {
            if (cells <= 0) return 0f;
            // Three cells give 168 + 12 = 180.
            return cells * Cell + (cells - 1) * CellGap;
        }

        /// <summary>Left edge of a fixed slot cell. Slots never compact when an individual word
        /// is shorter: other cells stay where the player learns to look.</summary>
        public static float CellLeft(int i) { return i * (Cell + CellGap); }

        public static float CentreWidth(int food, int mead)
        {
            // Three food and three mead cells give 180 + 366 + 32 + 180 = 758.
            return StripWidth(food) + BarsWidth + SideGap * 2f + StripWidth(mead);
        }

        /// <summary>Horizontal adjustment for the bar column so its left edge can reserve either a
        /// food strip or an equal blank space.</summary>
        public static float BarsOffset(int food, int mead)
        {
            // Equal strips give 0. Food 3 and mead 1 give (180 - 56) / 2 = 62.
            return (StripWidth(food) - StripWidth(mead)) * 0.5f;
        }

        /// <summary>Height of a fixed vertical ammo strip.</summary>
        public static float AmmoHeight(int count) { return StripWidth(count) + Label; }

        /// <summary>Bottom edge of a cell in a top-growing vertical strip.</summary>
        public static float AmmoBottom(int index, int count)
        {
            // Index 0 is topmost: with a count of 3, the bottoms are 124, 62 and 0.
            return (count - 1 - index) * (Cell + CellGap);
        }

        public static float AmmoBeside(float gearRight) { return gearRight + SideGap; }
        /// <summary>
        /// -(183 + 16) = -199.
        /// </summary>
        public static float FoodRight { get { return -(BarsWidth * 0.5f + SideGap); } }
        public static float CarriedLeft { get { return -FoodRight; } }
        public static float StripHeight { get { return Cell + Label; } }

        internal static string SlotShortcut(HudGroup group, int index, Func<string, string> bindingText)
        {
            // Food index 0 looks up "inventory.food_1".
            return KeyHintMath.Cap(bindingText("inventory." + group.ToString().ToLowerInvariant() + "_" + (index + 1)));
        }

        public static string FoodTime(float seconds)
        {
            if (seconds <= 0f) return "";
            // Rounds up: 0.2 gives "1s", 60 gives "1m", 61 gives "2m". Zero or negative gives an
            // empty string.
            if (seconds < 60f) return ((int)Math.Ceiling(seconds)).ToString() + "s";
            return ((int)Math.Ceiling(seconds / 60f)).ToString() + "m";
        }
    }

    /// <summary>Cached visibility rows for the active equipped weapon. Returning true means the
    /// widget must rebuild; stable values cost no allocations or text writes.</summary>
    internal sealed class WeaponHudRules
    {
        private object _weapon;
        private int _quality;
        private bool _secondary;
        private string _secondaryName, _secondaryKey;

        public static bool Visible(bool alive, bool hasWeapon, bool unarmed, bool wears, float durability)
        {
            // Weapons that do not wear show whatever their durability.
            return alive && hasWeapon && !unarmed && (!wears || durability > 0f);
        }

        public bool Set(object weapon, int quality, bool secondary, string secondaryName, string secondaryKey)
        {
            // The weapon is compared by reference; the strings are compared by value.
            if (weapon == _weapon && quality == _quality && secondary == _secondary
                && secondaryName == _secondaryName && secondaryKey == _secondaryKey) return false;
            _weapon = weapon; _quality = quality; _secondary = secondary;
            _secondaryName = secondaryName; _secondaryKey = secondaryKey;
            return true;
        }
    }
}
