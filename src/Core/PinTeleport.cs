/*
 * Teleports a player to a map pin and corrects the landing height once the destination has loaded.
 * TryGo lifts the target above the pin, the best known ground and the water, starts the teleport,
 * and remembers the player and target. A prefix on Player.UpdateTeleport waits for that same
 * teleport's area to be ready. It then resamples solid ground, rewrites the target and forgets it.
 * Clear is also registered with Ledger.
 */
namespace CyriBex.Core;

using System;
using HarmonyLib;
using UnityEngine;
public static class PinTeleport
{
    static Player _traveller;
    static Vector3 _target;
    
    public static void Init()
    {
        var harmony=new Harmony("miteren.cyribex.core.pin-travel");
        LedgerTrack.Patch(harmony,"pin travel landing");
        harmony.PatchAll(typeof(Patches));
        Ledger.Add("pin travel destination",Clear);
    }
    public static bool TryGo(Player player,Vector3 target)
    {
        var zone=ZoneSystem.instance;var generator=WorldGenerator.instance;
        if(!Valid(target.x,target.y,target.z)||zone==null||generator==null)return false;
        // When no solid surface is found, the world generator's terrain height is used instead.
        float solid;float ground=zone.GetSolidHeight(target,out solid,1000)?solid:generator.GetHeight(target);
        target.y=Height(target.y,ground,zone.m_waterLevel);if(!Valid(target.x,target.y,target.z)||!player.TeleportTo(target,player.transform.rotation,true))return false;
        _traveller=player;_target=target;return true;
    }
    public static void Clear(){_traveller=null;_target=default(Vector3);}
    public static bool Valid(float x,float y,float z)
    {return Finite(x)&&Finite(y)&&Finite(z)&&Math.Abs(x)<=10000f&&Math.Abs(z)<=10000f&&y>=-1000f&&y<=10000f;}
    /// <summary>
    /// Pin 0, ground 35 and water 30 give 37.
    /// </summary>
    public static float Height(float pin,float ground,float water)
    {return Math.Max(pin,Math.Max(ground,water))+2f;}
    static bool Finite(float value){return !float.IsNaN(value)&&!float.IsInfinity(value);}
    
    static class Patches
    {
        [HarmonyPatch(typeof(Player),"UpdateTeleport")][HarmonyPrefix]
        static void BeforeTeleport(Player __instance)
        {if(__instance!=_traveller||_traveller==null)return;
            // A finished or retargeted teleport drops the remembered target, so it is not applied
            // to an unrelated teleport.
            if(!__instance.IsTeleporting()||__instance.m_teleportTargetPos!=_target){Clear();return;}
            if(ZNetScene.instance==null||!ZNetScene.instance.IsAreaReady(_target)||ZoneSystem.instance==null)return;
            float ground;if(!ZoneSystem.instance.GetSolidHeight(_target,out ground,1000))return;
            // The pin height is ignored here: the landing is two above the larger of real ground
            // and water.
            float landing=Height(ground,ground,ZoneSystem.instance.m_waterLevel);if(!Valid(_target.x,landing,_target.z))return;
            __instance.m_teleportTargetPos=new Vector3(_target.x,landing,_target.z);Clear();}
    }
}
