using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core;

internal static class CompassEvents
{
    internal static readonly CompassSignalRules Signals=new();

    internal static void Init()
    {
        var harmony=new Harmony("miteren.cyribex.core.compassevents");
        harmony.PatchAll(typeof(Patches));
        // Patches and signals are registered for teardown.
        LedgerTrack.Patch(harmony,"compass events");Ledger.Add("compass events",Signals.Clear);
    }

    const string DeathPosition="cyribex.core.grave-pin-position";

    /// <summary>
    /// The world UID is part of the key, so deaths at the same spot in different worlds keep
    /// separate claims.
    /// </summary>
    static string PinKey(Vector3 death)=>GravePinRules.CharacterKey(
        ZNet.instance.GetWorldUID(),death.x,death.y,death.z);

    static void ClearGravePin(ZDO grave)
    {
        var player=Player.m_localPlayer;
        var profile=Game.instance!=null?Game.instance.GetPlayerProfile():null;
        var map=Minimap.instance;
        // Only a grave owned by the local profile, carrying a stored death position, and matching
        // the player's claim by stable id clears the pin. Other graves leave it alone.
        if(grave==null||player==null||ZNet.instance==null||profile==null||map==null||
            grave.GetLong(ZDOVars.s_owner,0L)!=profile.GetPlayerID()||
            !grave.GetVec3(DeathPosition,out Vector3 death)||
            !player.m_customData.TryGetValue(PinKey(death),out string claim)||
            !GravePinRules.Linked(claim,StableObjectId.Read(grave)))return;
        int index=HudInformationRules.FindDeathPin(map.m_pins,death);
        if(index>=0)map.RemovePin(map.m_pins[index]);
        // The claim is removed even when no matching pin is left.
        player.m_customData.Remove(PinKey(death));
    }

    static class Patches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Chat),"AddInworldText")]
        static void ChatMessage(Chat __instance,long senderID,Vector3 position,Talker.Type type,
            UserInfo user,string text)
        {
            int kind=type==Talker.Type.Ping?12:type==Talker.Type.Shout?7:
                -1;
            // With no network instance every message counts as local.
            Signals.Receive(senderID,ZNet.instance==null||senderID==ZNet.instance.LocalPlayerCharacterID.UserID,kind,
                user.GetDisplayName(),position.x,position.z,Time.time,__instance.m_worldTextTTL);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(TombStone),"Setup")]
        static void LinkGrave(TombStone __instance,long ownerUID)
        {
            var player=Player.m_localPlayer;
            var profile=Game.instance!=null?Game.instance.GetPlayerProfile():null;
            var map=Minimap.instance;
            var view=__instance.GetComponent<ZNetView>();
            // Only the owning view links the local player's own grave, and only when a death point
            // exists.
            if(player==null||ZNet.instance==null||profile==null||map==null||
                ownerUID!=profile.GetPlayerID()||!profile.HaveDeathPoint()||view==null||!view.IsOwner())return;
            Vector3 death=profile.GetDeathPoint();string key=CompassEvents.PinKey(death);
            // When a pin already matches the death point, any stored claim is dropped and no link
            // is made.
            if(map.m_pins.Exists(pin=>HudInformationRules.MatchesDeathPin(pin,death))){player.m_customData.Remove(key);return;}
            // An id of 0 means no stable id, so nothing is linked.
            var zdo=view.GetZDO();long objectId=StableObjectId.Ensure(zdo);if(objectId==0L)return;
            // Stored on the grave so ClearGravePin can rebuild the claim key from the grave alone.
            zdo.Set(DeathPosition,death);
            player.m_customData[key]=GravePinRules.Token(objectId);
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene),"OnZDODestroyed")]
        static void Destroyed(ZDO zdo)=>CompassEvents.ClearGravePin(zdo);

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Player),"SetLocalPlayer")]
        static void PlayerChanged()=>Signals.Clear();
    }
}
