using System;
using System.Globalization;

namespace CyriBex.Core
{
    /// <summary>
    /// Text and geometry of the pause menu: the suite's own two-column page, drawn over
    /// the game's dimmed world.
    /// </summary>
    public static class PauseRules
    {
        /// <summary>The two cards' shared width.</summary>
        public const float CardWidth = 400f;

        /// <summary>The gap between the two cards.</summary>
        public const float CardGap = 20f;

        /// <summary>The page's gap from the screen edge.</summary>
        public const float Margin = 40f;

        /// <summary>The Players card holds four rows before it scrolls.</summary>
        public const int PlayerRows = 4;

        /// <summary>Status-card value, e.g. "0.1.14 · 3 mods". Caller passes the suite version.</summary>
        public static string SuiteValue(string version, int mods)
        {
            // A null version concatenates as empty: " · 3 mods".
            return version + " · " + ModCount(mods);
        }

        /// <summary>"3 mods", or "1 mod"; a negative count reads as 0.</summary>
        public static string ModCount(int mods)
        {
            // Only exactly 1 takes the singular; -2 reads "0 mods".
            return mods == 1 ? Lang.T("core.one_mod", "1 mod") : Lang.T("core.mods", "{0} mods", Math.Max(0, mods).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The time of day, minutes rounded down: dayFraction 0.6583 reads 15:47 -
        /// <c>0.6583 × 1440 = 947 min</c>.
        /// </summary>
        public static string Clock(float dayFraction)
        {
            // Only the fractional day counts: 1.25 and -0.75 both read 6:00. The 0.0001 nudge
            // keeps a product just under a whole minute, such as 359.9999 for 0.25, from reading
            // 5:59. The % 1440 keeps the value below 24:00.
            int minutes = (int)Math.Floor((dayFraction - (float)Math.Floor(dayFraction)) * 24f * 60f + 0.0001f) % 1440;
            // Minutes are padded to two digits and hours are not: 0.0132 reads 0:19.
            return (minutes / 60).ToString(CultureInfo.InvariantCulture) + ":" + (minutes % 60).ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>"3 · 0:19": the day and the clock joined by a middot.</summary>
        public static string DayLine(int day, float dayFraction)
        {
            return day.ToString(CultureInfo.InvariantCulture) + " · " + Clock(dayFraction);
        }

        /// <summary>"World · Day 3": the caption word passes as an argument, so a caller can give it in another language.</summary>
        public static string Caption(string world, int day, string dayWord = "Day")
        {
            return world + " · " + dayWord + " " + day.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Relative age of a save: "Just now" / "N min ago" / "N h ago".</summary>
        public static string SavedAgo(double seconds)
        {
            // Negative, NaN and infinite ages show nothing.
            if (seconds < 0 || double.IsNaN(seconds) || double.IsInfinity(seconds)) return "";
            if (seconds < 60) return Lang.T("core.just_now", "Just now");
            // Minutes and hours truncate: 119 s reads "1 min ago", 7199 s reads "1 h ago".
            if (seconds < 3600) return Lang.T("core.min_ago", "{0} min ago", ((int)(seconds / 60)).ToString(CultureInfo.InvariantCulture));
            return Lang.T("core.h_ago", "{0} h ago", ((int)(seconds / 3600)).ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The Players card's second column: our own row is "You", rows we cannot place say nothing.</summary>
        public static string PlayerMeta(bool self, bool sharesPosition, float metres)
        {
            if (self) return Lang.T("core.you", "You");
            return sharesPosition ? CompassPinRules.FormatDistance(metres) : "";
        }

        /// <summary>
        /// The same column with more readings: the server's own row is "Host", and rows
        /// carry their network ping once one is known. The distance comes first and the
        /// ping second; a row with neither says nothing.
        /// </summary>
        public static string PlayerMeta(bool self, bool sharesPosition, float metres, bool host, int? ping)
        {
            // Host outranks self, distance and ping.
            if (host) return Lang.T("core.host", "Host");
            string distance = PlayerMeta(self, sharesPosition, metres);
            // The distance reads "350m" / "11.0km"; this column puts a space before the unit.
            if (!self && distance.EndsWith("m", StringComparison.Ordinal))
                distance = distance.Insert(distance.Length - (distance.EndsWith("km", StringComparison.Ordinal) ? 2 : 1), " ");
            // A negative ping counts as unknown.
            if (!ping.HasValue || ping.Value < 0) return distance;
            // A row without a distance shows the ping alone, for example "42 ms".
            return (distance.Length > 0 ? distance + " · " : "") + ping.Value.ToString(CultureInfo.InvariantCulture) + " ms";
        }

        /// <summary>The player count; a negative count reads as 0.</summary>
        public static string PlayerCount(int players)
        {
            return Math.Max(0, players).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>Whether the Players card has rows to scroll into.</summary>
        public static bool PlayersScroll(int players)
        {
            // Five players scroll; four do not.
            return players > PlayerRows;
        }
    }

    /// <summary>
    /// When the pause page holds the game paused.
    /// </summary>
    public static class MenuPauseRules
    {
        /// <summary>
        /// Whether the page holds: only with a player and a network in a single-player
        /// game with no peers.
        /// </summary>
        public static bool Holds(bool hasPlayer, bool hasNet, bool singlePlayer, int peers)
        {
            // Any peer, or a missing player or network, means the page never pauses.
            return hasPlayer && hasNet && singlePlayer && peers == 0;
        }

        /// <summary>
        /// Whether a held page is released: not while the escape menu is open.
        /// </summary>
        public static bool Release(bool held, bool escOpen)
        {
            // A page that did not hold is never released.
            return held && !escOpen;
        }
    }
}
