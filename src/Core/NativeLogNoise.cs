/*
 * Silences repetitive native log lines. A Harmony prefix on ZLog.Log returns false, which skips
 * the original call, when its object is a string that NativeLogNoiseRules flags. Everything else
 * is logged as usual.
 */
using System;
using HarmonyLib;

namespace CyriBex.Core
{
    internal static class NativeLogNoise
    {
        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.lognoise");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "native log noise");
        }

        static class Patches
        {
            [HarmonyPatch(typeof(ZLog), nameof(ZLog.Log))]
            [HarmonyPrefix]
            static bool Log(object o, bool __runOriginal = true)
            {
                // When an earlier prefix has already cancelled the call, it stays cancelled.
                if (!__runOriginal)
                    return false;
                // Objects that are not strings are always logged.
                return !(o is string line && NativeLogNoiseRules.IsNoise(line));
            }
        }
    }

    public static class NativeLogNoiseRules
    {
        // Leading-text matches only: a message containing the words but not starting with
        // them is still logged.
        static readonly string[] Starts =
        {
            "hit mine rock ",
            "Suport time ", // upstream vanilla spelling, kept verbatim
            "  but they are already the owner",
            "Activating default element ",
            "Setting selected recipe ",
            "trying to add ",
            "Starting to grow plant with rotation",
        };

        public static bool IsNoise(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;
            foreach (var start in Starts)
                if (line.StartsWith(start, StringComparison.Ordinal))
                    return true;
            // Requires " wants to pickup " somewhere after the "Player " start, as in "Player X
            // wants to pickup Y".
            return line.StartsWith("Player ", StringComparison.Ordinal) &&
                line.IndexOf(" wants to pickup ", StringComparison.Ordinal) > 0;
        }
    }
}
