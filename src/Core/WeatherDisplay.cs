using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace CyriBex.Core
{
    /// <summary>What the weather readout shows; Applied fills Environment, Name and Id.</summary>
    public struct WeatherDisplayData
    {
        public string Environment, Name, Id;
    }

    /// <summary>
    /// Today's weather as the player sees it: what is active and what follows.
    ///
    /// The provider is assigned by a mod compiled against the game. Without one, the scheduled
    /// data is empty and only the applied environment is shown.
    /// </summary>
    public static class WeatherDisplay
    {
        private static Func<string> _appliedEnvironment;

        public static Func<WeatherDisplayData> Provider { get; set; }

        /// <summary>Names an environment the built-in table does not know. Assigned by the mod that adds it.</summary>
        public static Func<string, string> EnvironmentName { get; set; }

        /// <summary>
        /// Reads the current applied environment through EnvMan until the ledger unwinds.
        /// </summary>
        internal static void Init()
        {
            _appliedEnvironment = ReadEnvironment;
            // After the ledger unwinds, Read passes a null environment, which leaves the
            // environment empty and the name and id blank.
            Ledger.Add("applied weather display", () => _appliedEnvironment = null);
        }

        /// <summary>
        /// Null when EnvMan is not up yet or has no current environment.
        /// </summary>
        private static string ReadEnvironment() => EnvMan.instance?.GetCurrentEnvironment()?.m_name;

        /// <summary>Raised when the standing weather changes for a reason other than the clock advancing.</summary>
        public static event Action Changed;

        public static void NotifyChanged() => Changed?.Invoke();

        /// <summary>
        /// The line announcing what follows, or an empty string when there is no name or no finite
        /// time to show.
        /// </summary>
        public static string ForecastLine(string name, double seconds)
        {
            // The seconds only decide whether a line is shown; the text carries the name alone.
            if (string.IsNullOrEmpty(name) || double.IsNaN(seconds) || double.IsInfinity(seconds)) return "";
            return Lang.T("core.weather_next_name", "Next: {0}", name);
        }

        /// <summary>Names the current season from the index EnvMan reports. Assigned by the mod that knows them.</summary>
        public static Func<int, string> Season { get; set; }

        public static WeatherDisplayData Read()
        {
            WeatherDisplayData data = Provider != null ? Provider()
                : default(WeatherDisplayData);
            // Applied always overwrites Environment, Name and Id, so any values the provider set
            // for those three are replaced.
            return WeatherEnvironmentRules.Applied(data, _appliedEnvironment?.Invoke(), EnvironmentName);
        }

        /// <summary>
        /// Renders a day fraction as a clock time, in 24-hour form or with AM and PM.
        /// </summary>
        public static string FormatClock(float dayFraction, bool clock24)
        {
            float hours = dayFraction * 24f;
            if (hours < 0f) hours = 0f;
            // Out-of-range fractions are not wrapped: 1.0 and 1.5 both show midnight rather than
            // 00:00 and 12:00.
            if (hours >= 24f) hours = 0f;
            int h = (int)hours;
            // Minutes are truncated, not rounded. For example, 0.75 gives 18:00 or 6:00 PM, and
            // 0.999 gives 23.976 hours, shown as 23:58.
            int m = (int)((hours - h) * 60f);

            if (clock24)
                return h.ToString("00", CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture);

            string suffix = h >= 12 ? "PM" : "AM";
            int hour = h % 12;
            // Hour 0 shows as 12 AM and hour 12 as 12 PM.
            if (hour == 0) hour = 12;
            return hour.ToString(CultureInfo.InvariantCulture) + ":" + m.ToString("00", CultureInfo.InvariantCulture) + " " + suffix;
        }
    }

    /// <summary>
    /// The environment-name rules, kept free of game references beyond the display data.
    /// </summary>
    public static class WeatherEnvironmentRules
    {
        public const string Prefix = "CyriBex_";

        /// <summary>
        /// Stamps the applied environment onto the display data: Name is set to the environment's
        /// display name, Id is set to the environment with the mod prefix stripped (or cleared when
        /// it is not a CyriBex environment). Environment is set to the raw value.
        /// </summary>
        public static WeatherDisplayData Applied(WeatherDisplayData scheduled,
                                                 string environment,
                                                 Func<string, string> customName = null)
        {
            // A null environment is stored as an empty string, so readers never see null here.
            scheduled.Environment = environment ?? "";
            scheduled.Name = Name(environment, customName);
            // Id matching is ordinal and case-sensitive, unlike the name lookup. "CyriBex_Fog"
            // gives "Fog", and "cyribex_Fog" gives an empty id.
            scheduled.Id = !string.IsNullOrEmpty(environment) &&
                           environment.StartsWith(Prefix, StringComparison.Ordinal)
                ? environment.Substring(Prefix.Length)
                : "";
            return scheduled;
        }

        /// <summary>
        /// The display name of an environment: a custom name when one is given, else the known name,
        /// else the environment's own name spaced out. Empty when there is no environment.
        /// </summary>
        public static string Name(string environment, Func<string, string> customName = null)
        {
            if (string.IsNullOrEmpty(environment)) return "";
            // A custom name wins even over an entry in the built-in table.
            string custom = customName?.Invoke(environment);
            if (!string.IsNullOrEmpty(custom)) return custom;
            // Table lookup ignores case, but the fallback keeps the original casing.
            switch (environment.ToLowerInvariant())
            {
                case "clear":
                case "twilight_clear":
                case "heath clear":
                case "mistlands_clear":
                    return "Clear";
                case "lightrain": return "Light Rain";
                case "rain": return "Rain";
                case "swamprain": return "Swamp Rain";
                case "thunderstorm":
                case "mistlands_thunder":
                    return "Thunderstorm";
                case "snow":
                case "twilight_snow":
                    return "Snow";
                case "snowstorm":
                case "twilight_snowstorm":
                    return "Snowstorm";
                case "misty": return "Mist";
                case "deepforest mist": return "Forest Mist";
                case "darklands_dark": return "Gloom";
                case "ashlands_ashrain": return "Ash Rain";
                case "ashlands_misty": return "Ashlands Mist";
                case "ashlands_storm": return "Ashlands Storm";
                case "ashlands_seastorm": return "Ashlands Sea Storm";
                default:
                    // Underscores become spaces and lower-to-upper boundaries are split, so
                    // "HeavyFog_night" becomes "Heavy Fog night".
                    return Regex.Replace(environment.Replace('_', ' '), "([a-z])([A-Z])", "$1 $2").Trim();
            }
        }
    }
}
