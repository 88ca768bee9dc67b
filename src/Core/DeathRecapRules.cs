using System;
using System.Globalization;

namespace CyriBex.Core
{
    /// <summary>Pure helpers for the death recap: the recent-hit ring and the
    /// strings it produces.</summary>
    public static class DeathRecapRules
    {
        /// <summary>
        /// An empty name returns "", which makes the caller fall back to the hit type. Level 1
        /// reads plain, and higher levels get a star, so ("Troll", 3) gives "Troll ★3".
        /// </summary>
        public static string Named(string hover, int level)
        {
            if (string.IsNullOrEmpty(hover)) return "";
            return level > 1 ? hover + " ★" + level.ToString(CultureInfo.InvariantCulture) : hover;
        }

        /// <summary>The damage type a hit carries most of, as a stable id.</summary>
        public static string Dominant(float blunt, float slash, float pierce, float chop, float pickaxe,
                                      float fire, float frost, float lightning, float poison, float spirit)
        {
            // Because best starts at zero, a hit with no positive damage returns "". The strict
            // comparison means a tie keeps the earlier id, so blunt 10 and slash 10 gives "blunt".
            float best = 0f; string chosen = "";
            Take(blunt, "blunt");
            Take(slash, "slash");
            Take(pierce, "pierce");
            Take(chop, "chop");
            Take(pickaxe, "pickaxe");
            Take(fire, "fire");
            Take(frost, "frost");
            Take(lightning, "lightning");
            Take(poison, "poison");
            Take(spirit, "spirit");

            void Take(float value, string id)
            {
                if (value > best) { best = value; chosen = id; }
            }

            return chosen;
        }

        /// <summary>
        /// An unknown id or "" gives "", which Line treats as having no damage type.
        /// </summary>
        public static string Kind(string id)
        {
            switch (id)
            {
                case "blunt": return Lang.T("core.hit_blunt", "Blunt");
                case "slash": return Lang.T("core.hit_slash", "Slash");
                case "pierce": return Lang.T("core.hit_pierce", "Pierce");
                case "chop": return Lang.T("core.hit_chop", "Chop");
                case "pickaxe": return Lang.T("core.hit_pickaxe", "Pickaxe");
                case "fire": return Lang.T("core.hit_fire", "Fire");
                case "frost": return Lang.T("core.hit_frost", "Frost");
                case "lightning": return Lang.T("core.hit_lightning", "Lightning");
                case "poison": return Lang.T("core.hit_poison", "Poison");
                case "spirit": return Lang.T("core.hit_spirit", "Spirit");
                default: return "";
            }
        }

        /// <summary>A title for the game's own <c>HitData.HitType</c> name, for the
        /// damage sources that have no attacker to name — a drowning, a fall, standing
        /// in fire. <c>null</c> for any other hit type.</summary>
        public static string Cause(string hitType)
        {
            // Matches the enum name exactly, with ordinal case.
            switch (hitType)
            {
                case "Fall": return Lang.T("core.hit_fall", "Fall");
                case "Drowning": return Lang.T("core.hit_drowning", "Drowning");
                case "Burning": return Lang.T("core.hit_burning", "Burning");
                case "Poisoned": return Lang.T("core.hit_poisoned", "Poison");
                case "Smoke": return Lang.T("core.hit_smoke", "Smoke");
                case "Water": return Lang.T("core.hit_water", "Water");
                case "Impact": return Lang.T("core.hit_impact", "Impact");
                default: return null;
            }
        }

        /// <summary>
        /// Produces one of three shapes. ("Troll", "Blunt", 12) gives "Troll · Blunt 12". With no
        /// source it gives "Blunt 12". A negative amount prints as 0.
        /// </summary>
        public static string Line(string source, string kind, int amount)
        {
            string n = Math.Max(0, amount).ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrEmpty(source)) return Lang.T("core.death_hit_plain", "{0} {1}", kind ?? "", n);
            // A source with no damage type behind it is one fact, not "source · ".
            if (string.IsNullOrEmpty(kind) || string.Equals(source, kind, StringComparison.Ordinal))
                return Lang.T("core.death_hit_source", "{0} · {1}", source, n);
            return Lang.T("core.death_hit", "{0} · {1} {2}", source, kind, n);
        }
    }

    /// <summary>Fixed ring of the most recent hits, oldest dropped first.</summary>
    public sealed class DeathHitRing
    {
        /// <summary>
        /// Holding the eight most recent hits bounds both the memory used and the recap's length.
        /// </summary>
        public const int Capacity = 8;

        private readonly string[] _source = new string[Capacity];
        private readonly string[] _kind = new string[Capacity];
        private readonly int[] _amount = new int[Capacity];
        private int _start, _count;

        public int Count { get { return _count; } }

        /// <summary>
        /// Old entries stay in the arrays; Count alone decides what is live.
        /// </summary>
        public void Clear() { _start = _count = 0; }

        /// <summary>Adds a hit, dropping the oldest once full. A non-positive
        /// amount is ignored.</summary>
        public void Add(string source, string kind, int amount)
        {
            if (amount <= 0) return;
            // This is the slot after the newest entry. Once the ring is full, that slot is the
            // oldest, so it is overwritten and the start moves on. For example, full with start 3
            // writes slot 3, and start becomes 4.
            int i = (_start + _count) % Capacity;
            _source[i] = source ?? "";
            _kind[i] = kind ?? "";
            _amount[i] = amount;
            if (_count < Capacity) _count++;
            else _start = (_start + 1) % Capacity;
        }

        /// <summary>A line by index, oldest first.</summary>
        public string Line(int index)
        {
            // Callers keep the index in 0..Count-1. Index 0 is the oldest hit.
            int i = (_start + index) % Capacity;
            return DeathRecapRules.Line(_source[i], _kind[i], _amount[i]);
        }
    }
}
