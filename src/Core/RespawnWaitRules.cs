/*
 * RespawnWaitRules.cs — when a long respawn wait is reported, and the line
 * that names what it is waiting for.
 */

using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public static class RespawnWaitRules
    {
        public const int NamesShown = 6;

        /// <summary>
        /// Seconds of waiting after which each report becomes due. The index is the number of
        /// reports already made.
        /// </summary>
        public static readonly double[] ReportAt = { 30d, 60d, 120d, 300d };

        public static bool Due(double waited, int made)
        {
            // For example, with made 1 and waited 75 a report is due, since 75 ≥ 60. With made 4
            // or a negative count no report is due, so one wait yields at most four reports.
            return made >= 0 && made < ReportAt.Length && waited >= ReportAt[made];
        }

        public static string Line(double waited, bool connected, bool startKnown, bool zoneLoaded,
                                  int objects, IEnumerable<string> notCreated)
        {
            // A null list counts as empty. Null and empty names are dropped before counting, so
            // "not created" counts only named objects.
            string[] missing = (notCreated ?? Enumerable.Empty<string>())
                .Where(n => !string.IsNullOrEmpty(n))
                .ToArray();
            // Most frequent names first, ties in ordinal order.
            string[] shown = missing
                .GroupBy(n => n, StringComparer.Ordinal)
                .OrderByDescending(g => g.Count())
                .ThenBy(g => g.Key, StringComparer.Ordinal)
                .Take(NamesShown)
                .Select(g => g.Count() <= 1 ? g.Key : g.Key + " x" + g.Count())
                .ToArray();

            // Names the first unmet condition, checked in order: connection, start location, zone,
            // then uncreated objects.
            string waitingFor = !connected ? "the connection"
                : !startKnown ? "the server's start location"
                : !zoneLoaded ? "the zone at the spawn point"
                : missing.Length != 0 ? "objects that are not created here"
                : "nothing this check can see";

            // The wait is truncated to whole seconds. Repeated names are grouped, so the names [a,
            // b, a] are shown as "(a x2, b)".
            return "Respawn has waited " + (int)waited + " s for " + waitingFor
                + ": connected=" + connected
                + " start=" + startKnown
                + " zone=" + zoneLoaded
                + " objects=" + objects
                + " not created=" + missing.Length
                + (shown.Length != 0 ? " (" + string.Join(", ", shown) + ")" : "");
        }
    }
}
