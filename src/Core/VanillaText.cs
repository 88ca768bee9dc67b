/*
 * A Harmony prefix on ZLog.Log(object) replaces the argument with Fixed when it is exactly the
 * string Typo. Any other message, or an object that is not a string, passes through unchanged.
 */
using System;
using HarmonyLib;

namespace CyriBex.Core
{
    internal static class VanillaText
    {
        internal const string Typo = "Im still nto the owner";
        internal const string Fixed = "I'm still not the owner";

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.vanillatext");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "vanilla log spelling");
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(ZLog), "Log", new Type[] { typeof(object) })]
            [HarmonyPrefix]
            private static void Log(ref object o)
            {
                var text = o as string;
                // The length test is a quick reject before the full string comparison.
                if (text != null && text.Length == Typo.Length && text == Typo)
                    o = Fixed;
            }
        }
    }
}
