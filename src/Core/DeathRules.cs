using System;
using System.Collections.Generic;
using System.Globalization;

namespace CyriBex.Core
{
    // Pure rules for the death presentation. The integration code reads Valheim
    // state; this file never touches Unity.
    public static class DeathRules
    {
        /// <summary>Width the card is centred on.</summary>
        public const float CardWidth = 520f;
        /// <summary>Title size: large enough to be the moment of a death screen.</summary>
        public const float TitleSize = 64f;
        /// <summary>Vertical position of the card's title.</summary>
        public const float Top = 300f;
        /// <summary>How long the card lingers beyond its hold.</summary>
        public const float Linger = 2f;

        public static bool Shows(bool enabled, bool restyle, bool headless)
        {
            return enabled && restyle && !headless;
        }

        /// <summary>Compass bearing from one point to another, as a cardinal/ordinal
        /// word, or "" when the two coincide (nowhere to point to). The angle is
        /// rounded into one of eight 45-degree sectors.</summary>
        public static string Direction(float dx, float dz)
        {
            // Offsets under a millimetre-scale threshold count as the same spot.
            if (Math.Abs(dx) < 0.001f && Math.Abs(dz) < 0.001f) return "";
            // Atan2(dx, dz) measures clockwise from +z, so +z reads as north and +x as east. For
            // example, dx = 1 and dz = 1 gives 45°, which is north-east.
            double deg = Math.Atan2(dx, dz) * 180.0 / Math.PI;
            if (deg < 0) deg += 360.0;
            // Each wind covers ±22.5° around its centre. For example, 350° / 45 rounds to 8, and
            // the modulo wraps that back to north.
            int i = (int)Math.Round(deg / 45.0) % 8;
            return Winds[i];
        }
        static readonly string[] Winds = { "north", "north-east", "east", "south-east",
                                            "south", "south-west", "west", "north-west" };

        /// <summary>The skill outcome as the player experiences it: reset, kept, or
        /// the share lost.</summary>
        /// <param name="lowered">True when any skill fell.</param>
        public static string Skills(bool reset, bool lowered, float share)
        {
            if (reset) return Lang.T("core.reset", "Reset");
            // A reset takes precedence over any share.
            if (!lowered || share <= 0f) return Lang.T("core.kept", "Kept");
            // The share is a fraction, so 0.1 reads "−10%". The sign is the Unicode minus, not a
            // hyphen.
            return "−" + Math.Round(share * 100f).ToString(CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>Whether the death cost any skill: a reset, or a positive loss.</summary>
        public static bool SkillsLost(bool reset, bool lowered, float share)
        {
            // True exactly when Skills does not read "Kept".
            return reset || (lowered && share > 0f);
        }

        /// <summary>Distance and bearing to the body, marked when it is pinned.</summary>
        public static string Grave(float dx, float dz, bool pinned)
        {
            string label = CompassPinRules.FormatDistance(CompassPinRules.Distance(dx, dz));
            string dir = Direction(dx, dz);
            // The bearing is omitted when the body lies where the player stands.
            if (dir.Length > 0) label += " " + dir;
            return pinned ? Lang.T("core.grave_pinned", "{0} · pinned", label) : label;
        }

        public static string Respawn(bool bed)
        {
            return bed ? Lang.T("core.bed", "Bed") : Lang.T("core.start", "Start");
        }

        /// <summary>The day, the biome the body fell in, and the thing that killed it, as one
        /// line. The biome and the killer are left out when not given.</summary>
        public static string Where(int day, string biome, string killer = null, int level = 1)
        {
            const string sep = " · ";
            // Where(12, "Meadows", "Greydwarf", 2) gives "Day 12 · Meadows · Greydwarf ★2". Level
            // 1 adds no star.
            string s = "Day " + day.ToString(CultureInfo.InvariantCulture);
            if (!string.IsNullOrEmpty(biome)) s += sep + biome;
            if (!string.IsNullOrEmpty(killer))
                s += sep + killer + (level > 1 ? " ★" + level.ToString() : "");
            return s;
        }

        /// <summary>The display label for one outcome row. Unknown keys pass through
        /// untranslated rather than blanking the row.</summary>
        public static string RowText(string label)
        {
            // The keys are the English ids that Rows emits, and they are translated only for
            // display.
            switch (label)
            {
                case "Skills": return Lang.T("core.death_skills", "Skills");
                case "Grave": return Lang.T("core.death_grave", "Grave");
                case "Kept": return Lang.T("core.death_kept", "Kept");
                case "Respawn": return Lang.T("core.death_respawn", "Respawn");
                default: return label;
            }
        }

        /// <summary>The outcome rows, in reading order. An empty kept value reads as
        /// "Nothing".</summary>
        public static List<KeyValuePair<string, string>> Rows(string skills, string grave, string kept, string respawn)
        {
            // The list order is the display order. Only Kept substitutes a word for empty; the
            // other rows stay blank.
            return new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Skills", skills ?? ""),
                new KeyValuePair<string, string>("Grave", grave ?? ""),
                new KeyValuePair<string, string>("Kept", string.IsNullOrEmpty(kept) ? Lang.T("core.nothing", "Nothing") : kept),
                new KeyValuePair<string, string>("Respawn", respawn ?? ""),
            };
        }

        /// <summary>Fraction of the hold elapsed, in 0..1, clamped so an overshoot
        /// cannot draw past full.</summary>
        public static float Fraction(float elapsed, float total)
        {
            // A zero or negative hold reads as already complete, which also avoids dividing by
            // zero.
            if (total <= 0f) return 1f;
            return ProgressRules.Clamp(elapsed / total);
        }

        /// <summary>Whole seconds left, rounded up so the dial never reads zero while time
        /// remains.</summary>
        public static string Countdown(float elapsed, float total)
        {
            // For example, 2.3 s left shows "3", and an overshoot shows "0".
            return Math.Max(0, (int)Math.Ceiling(total - elapsed))
                .ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>True when the card should close: the player is alive again and a
        /// second has passed, or the hold and its linger have long elapsed. The deadline
        /// is a hard ceiling so the card cannot stay up indefinitely.</summary>
        public static bool Done(float elapsed, float total, bool alive)
        {
            // Once alive, the card closes after 1 s whatever the hold. While dead, a 5 s hold
            // closes only after 37 s.
            const float graceMax = 30f;
            if (alive && elapsed > 1f) return true;
            return elapsed > total + Linger + graceMax;
        }
    }
}
