using System;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// <summary>Sizing from a resolution.</summary>
    public static class CursorRules
    {
        /// <param name="size">Size in pixels at a 1080-pixel screen height.</param>
        public static int Pixels(float size, int screenHeight)
        {
            // Scaled by height over 1080, rounded, then clamped to 16–128. 32 at 1440 gives 42.67,
            // so 43. 32 at 480 gives 14.2, clamped to 16.
            return Math.Max(16, Math.Min(128, (int)Math.Round(size * screenHeight / 1080f)));
        }
    }

    /// <summary>The uploadable sizes, kept apart from the game so the set is checkable.</summary>
    public static class CursorSize
    {
        /// <summary>The closest size the game uploads.</summary>
        public static int Nearest(int pixels)
        {
            // A strict less-than keeps the smaller size on a tie: 40 gives 32, 80 gives 64. The
            // long cast keeps the subtraction from overflowing for extreme inputs.
            int best = 32;
            foreach (int size in new[] { 48, 64, 96, 128 })
                if (Math.Abs((long)size - pixels) < Math.Abs((long)best - pixels)) best = size;
            return best;
        }
    }

}
