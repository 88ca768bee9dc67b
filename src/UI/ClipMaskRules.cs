using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    public static class ClipMaskRules
    {
        public const int SweepFrames = 8;
        public const int MovedPasses = 1;
        public const int RedrawnPasses = 2;

        // Raises the owed count to at least the given passes; a higher owed count is kept.
        public static int Owe(int owed, int passes)
        {
            // For example, owed 2 with a moved pass of 1 stays 2.
            return owed > passes ? owed : passes;
        }

        // One owed pass is paid; the count never goes below zero.
        public static int Paid(int owed)
        {
            return owed <= 0 ? 0 : owed - 1;
        }

        public static bool Due(bool readable, bool asked, int owed, bool moved, int frame, int swept)
        {
            // Unreadable data, an explicit ask, owed passes or movement always force a pass.
            if (!readable || asked || owed > 0 || moved) return true;
            // Otherwise a sweep is due every eight frames, for example at frame 108 after a sweep
            // at 100. A frame counter below the last sweep also counts as due.
            return frame < swept || frame - swept >= SweepFrames;
        }

        // Ten numbers per mask plus six; a negative mask count counts as none.
        public static int Numbers(int masks)
        {
            // For example, 3 masks give 36 numbers.
            return (masks < 0 ? 0 : masks) * 10 + 6;
        }
    }
}
