/*
 * Lets the game handle an object whose saved prefab hash matches no loaded prefab once, then skips
 * later creations for that hash. Init installs the patches and registers the seen-hash memory with
 * the ledger so that it is cleared. The memory also resets whenever ZNetScene wakes.
 */
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>
    /// Save reconciliation can preserve a reference that no loaded module supplies.
    /// The game gets to handle such a ZDO once; later attempts are skipped.
    /// </summary>
    internal static class MissingPrefabLog
    {
        private static readonly MissingPrefabRules Seen = new MissingPrefabRules();

        internal static void Init()
        {
            Harmony harmony = new Harmony("miteren.cyribex.core.missingprefab");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "missing prefab log");
            Ledger.Add("missing prefab log state", Seen.Clear);
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(ZNetScene), "Awake")]
            [HarmonyPostfix]
            private static void SceneStarted()
            {
                Seen.Clear();
            }

            [HarmonyPatch(typeof(ZNetScene), "CreateObject")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static bool BeforeCreate(bool __runOriginal, ZNetScene __instance, ZDO zdo, ref GameObject __result)
            {
                // If another prefix has already skipped the original, that decision stands.
                if (!__runOriginal || zdo == null) return __runOriginal;

                int hash = zdo.GetPrefab();
                // ShouldLog records a new hash and returns true, so the game handles it. A repeat,
                // or any new hash once the 4096-hash cap is full, returns false, and the creation
                // yields null.
                if (hash == 0 || __instance.GetPrefab(hash) != null || Seen.ShouldLog(hash))
                    return true;

                __result = null;
                return false;
            }
        }
    }
}
