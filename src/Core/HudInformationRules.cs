using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CyriBex.Core
{
    public static class HudInformationRules
    {
        public static float CarryBottom(float? gearTop)
        {
            // The carry panel sits 8 above the gear top; a gear top of 130 gives 138, and with no
            // gear box it uses 24.
            return gearTop.HasValue ? gearTop.Value + 8f : 24f;
        }

        public static bool CarryShown(bool enabled, bool windowOpen)
        {
            return enabled && !windowOpen;
        }

        public enum WeightTone { Normal, Warning, Over }

        public static WeightTone Weight(float current, float maximum)
        {
            if (current > maximum) return WeightTone.Over;
            // Over above the maximum, and Warning from 85% of it: a maximum of 300 warns from 255.
            // With a maximum of 0, any positive weight is Over.
            return maximum > 0f && current >= maximum * 0.85f ? WeightTone.Warning : WeightTone.Normal;
        }

        public static string WeightText(float current, float maximum)
        {
            // Invariant culture keeps the decimal point, and "0.#" gives at most one decimal:
            // 12.34 becomes "12.3" and 12 becomes "12".
            return current.ToString("0.#", CultureInfo.InvariantCulture) + "/" + maximum.ToString("0.#", CultureInfo.InvariantCulture);
        }

        // The death pin is the single saved local death pin at the recorded death point; more than one match is
        // ambiguous and yields -1.
        internal static int FindDeathPin(IList<Minimap.PinData> pins, Vector3 death)
        {
            int found = -1;
            for (int i = 0; i < pins.Count; i++)
            {
                if (!MatchesDeathPin(pins[i], death)) continue;
                // A second match ends the search at once.
                if (found >= 0) return -1;
                found = i;
            }
            return found;
        }

        internal static bool MatchesDeathPin(Minimap.PinData pin, Vector3 death)
        {
            // Vector3.Equals compares components exactly, unlike Unity's approximate ==, so the
            // pin must sit exactly at the recorded point.
            return pin != null && pin.m_save && pin.m_ownerID == 0L &&
                pin.m_type == Minimap.PinType.Death && pin.m_pos.Equals(death);
        }

        // A grave counts as the last one only when its owner matches and it lies within 2m of the recorded point.
        public static bool LastGrave(bool sameOwner, float dx, float dz)
        {
            // Squared distances avoid a square root: 2m squared is 4, and dx 1.5, dz 1.3 gives
            // 3.94, which is inside.
            return sameOwner && (dx * dx + dz * dz <= 4f);
        }
    }
}
