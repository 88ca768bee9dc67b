/*
 * Holds the game-independent decisions behind afflictions: magic detection, per-kind durations,
 * the reapply lockout and a chance roll with an injectable random source.
 */
using System;
namespace CyriBex.Core
{
    public enum AfflictionKind : byte
    {
        Silenced,
        Hushed,
        Blinded
    }
    /// <summary>
    /// Pure rules for affliction magic detection, durations, reapply lockouts and chance rolls.
    /// </summary>
    public static class AfflictionRules
    {
        public const float ReapplyLockout = 8f;
        public static bool IsMagicAttack(string skillType, float attackEitr, bool hasProjectile, string projectileName, string itemName)
        {
            if (skillType == "ElementalMagic" || skillType == "BloodMagic" || attackEitr > 0f) return true;
            // A projectile name counts only when the attack has a projectile; names match
            // case-insensitively by substring.
            return MagicName(itemName) || hasProjectile && MagicName(projectileName);
        }
        private static bool MagicName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            name = name.ToLowerInvariant();
            string[] words = new[] { "spell", "staff", "heal", "fireball", "lightning", "frostbolt", "frost_bolt", "frost-bolt", "cultist_frost" };
            for (int i = 0; i < words.Length; i++) if (name.Contains(words[i])) return true;
            return false;
        }
        public static float Duration(AfflictionKind kind, bool boss)
        {
            if (!Enum.IsDefined(typeof(AfflictionKind), kind)) throw new ArgumentOutOfRangeException("kind");
            // Silenced lasts 6 s and the others 4 s; on a boss these become 3 s and 2 s.
            return (kind == AfflictionKind.Silenced ? 6f : 4f) * (boss ? .5f : 1f);
        }
        public static bool CanApply(float now, float expiredAt, bool active)
        {
            // E.g. an expiry at 100 allows reapplying from 108; an expiry of negative infinity
            // always passes.
            return !active && !float.IsNaN(now) && now >= expiredAt + ReapplyLockout;
        }
        public static bool Roll(float chance, Func<double> random)
        {
            if (random == null) throw new ArgumentNullException("random");
            // Chances at or past either end decide without calling random.
            if (float.IsNaN(chance) || chance <= 0f) return false;
            if (chance >= 1f) return true;
            double roll = random();
            // E.g. chance 0.25 succeeds for rolls in [0, 0.25), so a roll of 0.3 fails.
            return roll >= 0.0 && roll < chance;
        }
    }
}
