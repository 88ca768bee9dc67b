/*
 * Defines the three affliction status effects and the Harmony hooks that grant and gate them.
 * Register adds one template per kind to ObjectDB whenever it wakes or copies another database.
 * OnHit only stamps an affliction hash onto a HitData. When the game later tries to add an MW_
 * effect, Admit checks the attacker recorded for the current RPC_Damage call and the expiry times
 * written by AfflictionEffect.Stop. Stop, the damage hooks and Admit therefore all share the
 * Expiry and Attackers maps.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
namespace CyriBex.Core
{
    /// <summary>
    /// Affliction status effects. Each kind has its own 8s reapply lockout after
    /// it expires; boss durations are halved.
    /// </summary>
    public static class Afflictions
    {
        /// <summary>
        /// Base for the three kinds; Kind selects the duration and the expiry slot written when the
        /// effect ends.
        /// </summary>
        public class AfflictionEffect : StatusEffect
        {
            public AfflictionKind Kind;
            public override void Stop()
            {
                base.Stop();
                if (this.m_character == null) return;
                Dictionary<AfflictionKind, float> ledger;
                if (!Expiry.TryGetValue(this.m_character, out ledger)) Expiry[this.m_character] = ledger = new Dictionary<AfflictionKind, float>();
                // Records when this kind ended on this character, which Admit reads for the
                // lockout; the inner map is created on the first expiry.
                ledger[this.Kind] = Time.time;
            }
            public override void Setup(Character character)
            {
                base.Setup(character);
                AfflictionCreatureEffects.Attach(character);
                // Sets the duration for this target, replacing the template's non-boss value.
                this.m_ttl = AfflictionRules.Duration(this.Kind, character.IsBoss());
            }
        }
        public class MW_Hushed : AfflictionEffect { }
        public class MW_Silenced : AfflictionEffect { }
        public class MW_Blinded : AfflictionEffect { }
        private static readonly List<StatusEffect> Templates = new List<StatusEffect>();
        /// <summary>
        /// Per character and kind, the Time.time at which that affliction last stopped.
        /// </summary>
        private static readonly Dictionary<Character, Dictionary<AfflictionKind, float>> Expiry = new Dictionary<Character, Dictionary<AfflictionKind, float>>();
        /// <summary>
        /// Attacker of the RPC_Damage call in progress for each target, present only between its
        /// prefix and finalizer.
        /// </summary>
        private static readonly Dictionary<Character, Character> Attackers = new Dictionary<Character, Character>();
        public static void Init()
        {
            AfflictionPlayerEffects.Init(); AfflictionCreatureEffects.Init();
            Harmony harmony = new Harmony("miteren.cyribex.core.afflictions");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "afflictions");
            Ledger.Add("afflictions", () =>
            {
                // Teardown takes the templates back out of ObjectDB, destroys them and clears both
                // maps.
                if (ObjectDB.instance != null)
                    foreach (StatusEffect template in Templates) ObjectDB.instance.m_StatusEffects.Remove(template);
                foreach (StatusEffect template in Templates) UnityEngine.Object.Destroy(template);
                Templates.Clear(); Expiry.Clear(); Attackers.Clear();
            });
        }
        public static void OnHit(HitData hit, AfflictionKind kind, float chance, Character attacker)
        {
            // A hit that already carries a status effect keeps it; an affliction never replaces
            // it.
            if (hit == null || attacker == null || hit.m_statusEffectHash != 0) return;
            // Hashes the kind's name with the MW_ prefix, e.g. MW_Silenced, matching the template
            // names Register uses.
            if (AfflictionRules.Roll(chance, () => UnityEngine.Random.value)) hit.m_statusEffectHash = ("MW_" + kind).GetStableHashCode();
        }
        public static bool IsSilenced(Character character)
        {
            return character != null && character.GetSEMan() != null && character.GetSEMan().HaveStatusEffect("MW_Silenced".GetStableHashCode());
        }
        private static void Register(ObjectDB db)
        {
            if (db == null || db.m_StatusEffects == null) return;
            foreach (AfflictionKind kind in Enum.GetValues(typeof(AfflictionKind)))
            {
                string name = "MW_" + kind.ToString();
                // A template already present under this name is left in place, so repeated Awake
                // and CopyOtherDB calls add no duplicates.
                if (db.m_StatusEffects.Exists(s => s != null && s.name == name)) continue;
                AfflictionEffect effect = kind == AfflictionKind.Silenced ? (AfflictionEffect)ScriptableObject.CreateInstance<MW_Silenced>() :
                    (kind == AfflictionKind.Hushed ? (AfflictionEffect)ScriptableObject.CreateInstance<MW_Hushed>() : (AfflictionEffect)ScriptableObject.CreateInstance<MW_Blinded>());
                effect.name = name; effect.Kind = kind; effect.m_name = kind.ToString();
                effect.m_tooltip = kind == AfflictionKind.Silenced ? Lang.T("core.magic_suppressed", "Magic suppressed") :
                    (kind == AfflictionKind.Hushed ? Lang.T("core.hearing_suppressed", "Hearing suppressed") : Lang.T("core.vision_obscured", "Vision obscured"));
                effect.m_ttl = AfflictionRules.Duration(kind, false);
                // Borrows the icon of the first status effect that has one.
                StatusEffect sample = db.m_StatusEffects.Find(s => s != null && s.m_icon != null);
                if (sample != null) effect.m_icon = sample.m_icon;
                SafeRegister.Add(db.m_StatusEffects, effect); Templates.Add(effect);
            }
        }
        private static class Patches
        {
        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyPrefix]
        private static void Hit(Character __instance, HitData hit)
        {
            // Records who is hitting this target so Admit, reached while the damage is applied,
            // can recognise player-on-player hits.
            if (__instance != null && hit != null) Attackers[__instance] = hit.GetAttacker();
        }
        [HarmonyPatch(typeof(Character), "RPC_Damage"), HarmonyFinalizer]
        private static void HitEnd(Character __instance) { Attackers.Remove(__instance); }
        [HarmonyPatch(typeof(SEMan), "AddStatusEffect", new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) }), HarmonyPrefix]
        private static bool Admit(SEMan __instance, Character ___m_character, int nameHash, bool __runOriginal = true)
        {
            if (!__runOriginal) return false;
            foreach (AfflictionKind kind in Enum.GetValues(typeof(AfflictionKind)))
                if (nameHash == ("MW_" + kind).GetStableHashCode())
                {
                    Character target = ___m_character;
                    if (target == null || __instance == null) return true;
                    Character attacker;
                    Attackers.TryGetValue(target, out attacker);
                    Player defender = target as Player;
                    if (defender != null && attacker is Player)
                        if (!defender.IsPVPEnabled() || !((Player)attacker).IsPVPEnabled()) return false;
                    // With no recorded expiry the value stays at negative infinity, which always
                    // clears the lockout.
                    float expired = float.NegativeInfinity;
                    Dictionary<AfflictionKind, float> ledger;
                    float seen;
                    if (Expiry.TryGetValue(target, out ledger) && ledger.TryGetValue(kind, out seen)) expired = seen;
                    // Refused while the same kind is active or still within the lockout after it
                    // last ended.
                    return AfflictionRules.CanApply(Time.time, expired, __instance.HaveStatusEffect(nameHash));
                }
            // Status effects other than the three afflictions pass through untouched.
            return true;
        }
        [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
        private static void Awake(ObjectDB __instance) { SafeRegister.Run("Afflictions", () => Afflictions.Register(__instance)); }
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB"), HarmonyPostfix]
        private static void Copy(ObjectDB __instance) { SafeRegister.Run("Afflictions", () => Afflictions.Register(__instance)); }
        }
    }
}
