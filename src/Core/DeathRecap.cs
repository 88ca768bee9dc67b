using System;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>
    /// What most recently damaged the local player and by how much. It is read
    /// when the hit lands rather than guessed afterwards.
    /// </summary>
    internal static class DeathRecap
    {
        internal static readonly DeathHitRing Hits = new DeathHitRing();

        /// <summary>
        /// The prefix stores the hit here, and the OnDeath prefix or the ApplyDamage postfix reads
        /// it. At most one hit is pending at a time.
        /// </summary>
        private static bool _pending;
        private static float _before;
        private static HitData _hit;

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.deathrecap");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "death recap");
            // Registers a reset that empties the ring and drops any pending hit.
            Ledger.Add("death recap", () =>
            {
                Hits.Clear();
                _pending = false;
                _hit = null;
            });
        }

        /// <summary>
        /// Records the pending hit, measured against the player's current health.
        /// The pending state is cleared either way.
        /// </summary>
        private static void Note(Character player)
        {
            HitData hit = _hit;
            float before = _before;
            // The pending state is cleared before the checks, so a hit can be recorded at most
            // once.
            _pending = false; _hit = null;
            if (hit == null || player == null) return;

            // The damage is the drop in health, rounded. For example, 100 before and 87.6 after
            // gives 12. A blocked or healed hit gives zero or less and is dropped.
            int amount = (int)Math.Round(before - player.GetHealth());
            if (amount <= 0) return;

            Character attacker = hit.GetAttacker();
            string source = null;
            if (attacker != null)
            {
                string name = attacker.GetHoverName();
                if (Localization.instance != null && !string.IsNullOrEmpty(name))
                    name = Localization.instance.Localize(name);
                source = DeathRecapRules.Named(name, attacker.GetLevel());
            }
            // An attacker with no name also falls through to the hit type. Cause returns null for
            // unlisted types, and the ring stores that as an empty source.
            if (string.IsNullOrEmpty(source))
                source = DeathRecapRules.Cause(hit.m_hitType.ToString());

            var d = hit.m_damage;
            string kind = DeathRecapRules.Kind(DeathRecapRules.Dominant(
                d.m_blunt, d.m_slash, d.m_pierce, d.m_chop, d.m_pickaxe,
                d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit));

            Hits.Add(source, kind, amount);
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPrefix, HarmonyPatch(typeof(Character), "ApplyDamage")]
            private static void Before(Character __instance, HitData hit)
            {
                // Every ApplyDamage call clears the previous hit first, so a hit on another
                // character cannot leave a stale one pending.
                _pending = false; _hit = null;
                if (__instance != Player.m_localPlayer || hit == null) return;
                _before = __instance.GetHealth();
                _hit = hit;
                _pending = true;
            }

            // The lethal hit is recorded as the death begins.
            [HarmonyPrefix, HarmonyPatch(typeof(Player), "OnDeath")]
            private static void Dying(Player __instance)
            {
                // Note clears the pending state, so the ApplyDamage postfix will not record this
                // hit a second time.
                if (!_pending || __instance != Player.m_localPlayer) return;
                Note(__instance);
            }

            // Any other hit is recorded once the damage has been applied.
            [HarmonyPostfix, HarmonyPatch(typeof(Character), "ApplyDamage")]
            private static void After(Character __instance)
            {
                if (!_pending || __instance != Player.m_localPlayer) return;
                Note(__instance);
            }

            [HarmonyPostfix, HarmonyPatch(typeof(Player), "SetLocalPlayer")]
            private static void Lived()
            {
                // A new life starts with an empty recap.
                Hits.Clear(); _pending = false; _hit = null;
            }
        }
    }
}
