/*
 * After a player successfully equips an item whose shared data has no build-piece table, placement
 * mode is cleared. The patch is registered with LedgerTrack.
 */
namespace CyriBex.Core;

using HarmonyLib;
using UnityEngine;
internal static class PlacementGuard
{
    internal static void Init()
    {
        var harmony=new Harmony("miteren.cyribex.core.placement");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony,"placement tool swaps");
    }
    static class Patches
    {
        [HarmonyPatch(typeof(Humanoid),"EquipItem")][HarmonyPostfix]
        static void Equipped(Humanoid __instance,ItemDrop.ItemData item,bool __result)
        {var player=__instance as Player;
            if(player!=null&&__result&&item!=null&&item.m_shared!=null&&item.m_shared.m_buildPieces==null)player.SetPlaceMode(null);}
    }
}
