using System;

namespace CyriBex.Core
{
    /// <summary>
    /// The boss stones a world has cleared, as bits - and the loot tier they unlock.
    /// </summary>
    public static class LootProgression
    {
        /// <summary>
        /// Each bit is a position in BossKeys: bit 1 is "defeated_gdking", bit 3 "defeated_dragon",
        /// bit 6 "defeated_fader".
        /// </summary>
        public const int Elder = 1 << 1;
        public const int Moder = 1 << 3;
        public const int Yagluth = 1 << 4;
        public const int Queen = 1 << 5;
        public const int Fader = 1 << 6;

        /// <summary>
        /// The global keys of the boss stones, in order.
        /// </summary>
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass", "defeated_dragon",
            "defeated_goblinking", "defeated_queen", "defeated_fader", "defeated_frozenking_p3",
        };

        /// <summary>
        /// This is 8, the number of stone keys.
        /// </summary>
        public static int BossLimit { get { return BossKeys.Length; } }

        /// <summary>Every stone the world answers as beaten, as bits.</summary>
        public static int Bosses(Func<string, bool> worldKey)
        {
            int bosses = 0;
            for (int i = 0; i < BossKeys.Length; i++)
                if (worldKey != null && worldKey(BossKeys[i])) bosses |= 1 << i;
            return bosses;
        }

        /// <summary>How many stones a world reads as cleared.</summary>
        public static int BossCount(int bosses)
        {
            int cleared = 0;
            // Bits at or above BossLimit are ignored.
            for (int i = 0; i < BossKeys.Length; i++) if ((bosses & 1 << i) != 0) cleared++;
            return cleared;
        }

        /// <summary>
        /// The highest tier the run can reach: one more than the number of bosses beaten
        /// in order from the first.
        /// </summary>
        public static int UnlockedTier(int bosses)
        {
            // Bits 0,1,2 set (7) give tier 4; 0b101 (5) stops at the gap and gives 2. The loop
            // stops at BossLimit, so the tier never exceeds 8 and the last key's bit is never
            // read.
            int tier = 1;
            while (tier < BossKeys.Length && (bosses & 1 << (tier - 1)) != 0) tier++;
            return tier;
        }
    }
}
