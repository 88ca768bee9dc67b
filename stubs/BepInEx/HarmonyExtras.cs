// Stand-in for the BepInEx mod loader: the loader's Harmony calls that Lib.Harmony 2.4.3 lacks, forwarded to Lib.Harmony.
// In the global namespace: the loader's Harmony has these as instance members, so they are in reach
// without `using HarmonyLib` (src calls them on a fully named HarmonyLib.Harmony too).
using System;
using HarmonyLib;

public static class LoaderHarmonyExtensions
{
    public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();

    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
