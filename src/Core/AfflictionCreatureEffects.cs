/*
 * Dulls the senses of non-player AI creatures while they carry the MW_Hushed or MW_Blinded status
 * effects, and stops silenced creatures from starting magic attacks. Attach adds one component per
 * creature. On the owning client, each Update compares the two status effects with two applied
 * flags: it saves the AI's hearing or sight values before overwriting them, and writes them back
 * when the effect ends. Update, OnDestroy and the teardown registered in Init all share Restore,
 * so the saved values go back whenever the component stops acting. A Harmony prefix on
 * Humanoid.StartAttack refuses the swing for a silenced creature whose chosen attack counts as
 * magic.
 */
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    // Creature-side counterpart to the player-side effects. Hushed takes away
    // hearing; Blinded shortens and narrows sight rather than removing it.
    internal sealed class AfflictionCreatureEffects : MonoBehaviour
    {
        BaseAI ai;
        Character character;
        ZNetView view;
        /// <summary>
        /// While an applied flag is set, its saved values are live. Update and Restore write back
        /// only while the flag is set, so the originals are captured once per affliction and not
        /// again every frame.
        /// </summary>
        bool hushApplied;
        bool blindApplied;
        /// <summary>
        /// Original view range and angle, captured when blindness starts and written back when it
        /// ends.
        /// </summary>
        float range;
        float angle;
        float savedHearRange;

        /// <summary>
        /// Patches, registers the patch with LedgerTrack, and adds a ledger entry that restores and
        /// destroys every live component, so undoing the feature returns creatures to their saved
        /// senses.
        /// </summary>
        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.afflictionCreatures");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "affliction creatures");
            Ledger.Add("affliction creatures", () =>
            {
                foreach (var c in Object.FindObjectsOfType<AfflictionCreatureEffects>())
                {
                    c.Restore();
                    Destroy(c);
                }
            });
        }

        // Attached to each AI-driven creature, never to players.
        internal static void Attach(Character c)
        {
            // Players, creatures without a BaseAI and creatures already carrying the component are
            // skipped, so calling Attach again for the same character adds nothing.
            if (c is Player) return;
            if (c.GetComponent<BaseAI>() == null) return;
            if (c.GetComponent<AfflictionCreatureEffects>() != null) return;
            var e = c.gameObject.AddComponent<AfflictionCreatureEffects>();
            e.character = c;
            e.ai = c.GetComponent<BaseAI>();
            e.view = c.GetComponent<ZNetView>();
        }

        void Update()
        {
            // Only the client that owns the creature's network view changes its AI. Losing
            // ownership or any reference puts back whatever was applied.
            if (ai == null || character == null || view == null || !view.IsOwner())
            {
                Restore();
                return;
            }
            bool deaf = character.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MW_Hushed"));
            bool blind = character.GetSEMan().HaveStatusEffect(StringExtensionMethods.GetStableHashCode("MW_Blinded"));
            // The original is read before the overwrite, so a hear range of 40 is saved as 40 and
            // restored as 40 when the effect ends.
            if (deaf && !hushApplied)
            {
                savedHearRange = ai.m_hearRange;
                hushApplied = true;
                ai.m_hearRange = 0f;
            }
            if (!deaf && hushApplied)
            {
                ai.m_hearRange = savedHearRange;
                hushApplied = false;
            }
            if (blind && !blindApplied)
            {
                range = ai.m_viewRange;
                angle = ai.m_viewAngle;
                blindApplied = true;
                // The flag makes this run once per blindness, so the values shrink once: a view
                // range of 30 and angle of 90 become 10.5 and 45.
                ai.m_viewRange = range * 0.35f;
                ai.m_viewAngle = angle * 0.5f;
            }
            if (!blind && blindApplied)
            {
                ai.m_viewRange = range;
                ai.m_viewAngle = angle;
                blindApplied = false;
            }
        }

        void Restore()
        {
            if (ai != null)
            {
                if (hushApplied) ai.m_hearRange = savedHearRange;
                if (blindApplied) { ai.m_viewRange = range; ai.m_viewAngle = angle; }
            }
            // Both flags are cleared even when the AI is gone, so a later Restore or Update cannot
            // write stale saved values.
            hushApplied = blindApplied = false;
        }

        void OnDestroy()
        {
            Restore();
        }

        // Humanoid.StartAttack begins a swing without asking whether the wielder
        // can cast. Respect the one central rule here rather than letting a
        // silenced creature wind up into nothing.
        static class Patches
        {
            [HarmonyPatch(typeof(Humanoid), "StartAttack")]
            [HarmonyPrefix]
            static bool Attack(Humanoid __instance, bool secondaryAttack,
                ref bool __result, bool __runOriginal = true)
            {
                // If an earlier prefix already skipped the original, returning false keeps it
                // skipped.
                if (!__runOriginal) return false;
                if (__instance is Player || !Afflictions.IsSilenced(__instance)) return true;
                var view = __instance.GetComponent<ZNetView>();
                // Only the owning client blocks the attack. Elsewhere the original runs.
                if (view == null || !view.IsOwner()) return true;
                var item = __instance.GetCurrentWeapon();
                if (item == null) return true;
                Attack a = secondaryAttack ? item.m_shared.m_secondaryAttack : item.m_shared.m_attack;
                var proj = a.m_attackProjectile;
                // The chosen attack's skill type, eitr cost, projectile and prefab name (or the
                // shared item name when there is no drop prefab) decide whether it is magic.
                // Non-magic attacks go through.
                if (!AfflictionRules.IsMagicAttack(item.m_shared.m_skillType.ToString(),
                    a.m_attackEitr, proj != null, proj != null ? proj.name : null,
                    item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name))
                    return true;
                // A false __result reports that no attack started, and returning false skips
                // StartAttack itself.
                __result = false;
                return false;
            }
        }
    }
}
