using System.Globalization;

namespace CyriBex.Core
{
    public static class FoodCountdownRules
    {
        /// <summary>Time left on a mead, as the food timers show it; empty when none runs.</summary>
        public static string MeadLabel(float seconds) => VitalsMath.FoodTime(seconds);

        /// <summary>The count under a food box; empty when none is held.</summary>
        public static string StackLabel(int held) => held > 0 ? held.ToString(CultureInfo.InvariantCulture) : "";
    }
}
