/*
 * Feeds the compass with short-lived ping and shout markers, and links the local player's grave to
 * its death pin so that the pin is removed when that grave's ZDO is destroyed. Harmony postfixes
 * on chat, tombstone setup, ZDO destruction and local-player change drive one shared
 * CompassSignalRules store, which is read back through Gather. Grave linking writes the death
 * position into the tombstone's ZDO and a token into the player's custom data under a
 * world-and-position key. ClearGravePin needs both to agree before it touches the map.
 * ConsoleRules remaps the console's native colour tags.
 */
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections.Generic;

namespace CyriBex.Core;

internal static class CompassEvents
{
    internal static readonly CompassSignalRules Signals=new();

    /// <summary>
    /// All patches share one Harmony id. The ledger entry empties the signal store at teardown.
    /// </summary>
    internal static void Init()
    {
        var harmony=new Harmony("miteren.cyribex.core.compassevents");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony,"compass events");Ledger.Add("compass events",Signals.Clear);
    }

    /// <summary>
    /// This is the ZDO key where LinkGrave stores the death point and where ClearGravePin reads it
    /// back.
    /// </summary>
    const string DeathPosition="cyribex.core.grave-pin-position";

    /// <summary>
    /// The key is built by GravePinRules.CharacterKey from the world UID and the exact death
    /// coordinates. It needs ZNet.instance to be non-null.
    /// </summary>
    static string PinKey(Vector3 death)=>GravePinRules.CharacterKey(
        ZNet.instance.GetWorldUID(),death.x,death.y,death.z);

    static void ClearGravePin(ZDO grave)
    {
        var player=Player.m_localPlayer;
        var profile=Game.instance!=null?Game.instance.GetPlayerProfile():null;
        var map=Minimap.instance;
        // Returns early unless the local player owns the grave, the grave carries a stored death
        // position, and the player's claim for that position is linked to this grave's stable id.
        // It also returns early when any game singleton is missing.
        if(grave==null||player==null||ZNet.instance==null||profile==null||map==null||
            grave.GetLong(ZDOVars.s_owner,0L)!=profile.GetPlayerID()||
            !grave.GetVec3(DeathPosition,out Vector3 death)||
            !player.m_customData.TryGetValue(PinKey(death),out string claim)||
            !GravePinRules.Linked(claim,StableObjectId.Read(grave)))return;
        int index=HudInformationRules.FindDeathPin(map.m_pins,death);
        // If no pin is found at that point, the claim is still dropped.
        if(index>=0)map.RemovePin(map.m_pins[index]);
        player.m_customData.Remove(PinKey(death));
    }

    static class Patches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Chat),"AddInworldText")]
        static void ChatMessage(Chat __instance,long senderID,Vector3 position,Talker.Type type,
            UserInfo user,string text)
        {
            // Pings map to 12 and shouts to 7. Every other talker type gets -1, which Receive
            // discards.
            int kind=type==Talker.Type.Ping?12:type==Talker.Type.Shout?7:
                -1;
            // The local player's own messages count as self and are ignored. With no ZNet, every
            // message is treated as self. The lifetime comes from the chat's world-text TTL.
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
            // Only the client that owns the tombstone's view records a claim, and only for the
            // local player's own death point.
            if(player==null||ZNet.instance==null||profile==null||map==null||
                ownerUID!=profile.GetPlayerID()||!profile.HaveDeathPoint()||view==null||!view.IsOwner())return;
            Vector3 death=profile.GetDeathPoint();string key=CompassEvents.PinKey(death);
            // If a death pin already matches this point, any old claim is removed and no link is
            // made.
            if(map.m_pins.Exists(pin=>HudInformationRules.MatchesDeathPin(pin,death))){player.m_customData.Remove(key);return;}
            // An id of 0 means no stable id was obtained, so the grave is left unlinked.
            var zdo=view.GetZDO();long objectId=StableObjectId.Ensure(zdo);if(objectId==0L)return;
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

// Short-lived compass signals and console colour mapping
    /// <summary>
    /// Holds at most Capacity signals, no more than one per sender, in arrival order.
    /// </summary>
    public sealed class CompassSignalRules
    {
        public const int Capacity = 16;

        public struct Signal
        {
            public long Sender; public int Type; public string Name;
            public float X, Z, Until;
        }
        private readonly List<Signal> _signals = new List<Signal>();

        public void Clear()
        {
            _signals.Clear();
        }

        /// <summary>
        /// Drops self messages, types other than 7 and 12, and non-positive lifetimes. Each sender
        /// keeps only its newest signal, and expired entries are pruned first. When 16 still
        /// remain, the oldest at index 0 is evicted. For example, now 10 with ttl 4 gives Until 14,
        /// and that signal is gone at any now of 14 or more.
        /// </summary>
        public void Receive(long sender, bool self, int type, string name, float x, float z, float now, float ttl)
        {
            if (self || (type != 7 && type != 12 || ttl <= 0f)) return;
            _signals.RemoveAll(s => s.Sender == sender || s.Until <= now);
            if (_signals.Count == Capacity) _signals.RemoveAt(0);
            // Angle brackets become spaces so the name can form no rich-text tag, and the name is
            // cut to 64 characters.
            var clean = (name ?? "").Replace('<', ' ').Replace('>', ' ');
            if (clean.Length > 64) clean = clean.Substring(0, 64);
            _signals.Add(new Signal { Sender = sender, Type = type, Name = clean, X = x, Z = z, Until = now + ttl });
        }

        /// <summary>
        /// Prunes expired signals, then appends each remaining one to the caller's list with its X
        /// and Z offset from the eye. The list is not cleared first.
        /// </summary>
        public void Gather(float now, float eyeX, float eyeZ, List<CompassPinRules.Sighting> pins)
        {
            _signals.RemoveAll(s => s.Until <= now);
            foreach (var s in _signals)
                pins.Add(new CompassPinRules.Sighting { Type = s.Type, Name = s.Name, Dx = s.X - eyeX, Dz = s.Z - eyeZ });
        }
    }

    internal static class ConsoleRules
    {
        /// <summary>
        /// Only these five exact tags match, case-sensitively. Any other colour tag passes through
        /// unchanged.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex NativeColour =
            new System.Text.RegularExpressions.Regex(@"<color=(orange|#8b0000|#888888|#FFFFFFFF|#FFFFFFBF)>");

        // Map the console's native colour tags to the given colours.
        internal static string Colours(string text, string body, string dim, string accent, string error)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return NativeColour.Replace(text, delegate (System.Text.RegularExpressions.Match match)
            {
                switch (match.Groups[1].Value)
                {
                    case "#8b0000": return "<color=" + error + ">";
                    case "orange": return "<color=" + accent + ">";
                    case "#FFFFFFFF": return "<color=" + body + ">";
                    // Both #888888 and #FFFFFFBF fall through to the dim colour.
                    default: return "<color=" + dim + ">";
                }
            });
        }
    }
