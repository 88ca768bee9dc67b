/*
 * Version compatibility checks and player-facing mismatch messages. Satisfies requires identical
 * current strings and each side's current version to meet the other's minimum. TrySatisfies first
 * rejects received strings that System.Version cannot parse or that exceed 32 characters. The
 * message builders pass received text through ModuleSetRules.BoundReason and print "?" where it
 * returns null.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Core
{
    using Version = System.Version;

    public static class VersionRules
    {
        public const string ConflictMessage = "CyriBex version mismatch: the client sent two different CyriBex versions. Install the same suite package as the server.";

        /// <summary>
        /// The local current and minimum must be parseable, because new Version throws otherwise.
        /// For example, both sides at "1.4.0" pass when the minimums are "1.2.0", but fail if the
        /// received minimum is "1.5.0".
        /// </summary>
        public static bool Satisfies(string current, string minimum, string receivedCurrent, string receivedMinimum)
        {
            // Both sides must run exactly the same version, and each must
            // meet the minimum the other requires.
            return string.Equals(current, receivedCurrent, StringComparison.Ordinal)
                && new Version(current) >= new Version(receivedMinimum)
                && new Version(receivedCurrent) >= new Version(minimum);
        }

        public static bool TrySatisfies(string current, string minimum, string receivedCurrent, string receivedMinimum)
        {
            // The wire format hands free-form text to Version, whose constructor
            // throws on a malformed or oversized value: parse first, then compare.
            return Parse(receivedCurrent) != null && Parse(receivedMinimum) != null
                && Satisfies(current, minimum, receivedCurrent, receivedMinimum);
        }

        private static Version Parse(string text)
        {
            Version version;
            // The length cap bounds the input before TryParse. Null, over-long or unparsable text
            // gives null.
            return text != null && text.Length <= 32 && Version.TryParse(text, out version) ? version : null;
        }

        public static string ClientError(string displayName, string current, string receivedMinimum, string receivedCurrent)
        {
            // The message shows the server's current version passed through BoundReason, or "?"
            // when that returns null.
            return displayName + " version mismatch: the server requires exactly version "
                + (ModuleSetRules.BoundReason(receivedCurrent) ?? "?") + ". You have version " + current + ".";
        }

        public static string ExpectedModName(string name) => ModuleSetRules.BoundReason(name);

        public static string ExpectedModLine(string name, string version)
        {
            var displayName = ExpectedModName(name);
            return displayName != null
                ? "Server expects you to have " + displayName + " (Version: " + (ModuleSetRules.BoundReason(version) ?? "?") + ") installed."
                : null;
        }

        /// <summary>
        /// Returns the error of the first check with this exact name that has arrived and fails.
        /// Later checks are not consulted, and the result is null when no check qualifies.
        /// </summary>
        public static string NamedFailure<T>(IEnumerable<T> checks, string name,
            Func<T, string> nameOf, Func<T, bool> arrived, Func<T, bool> passes, Func<T, string> errorOf) where T : class
        {
            foreach (var check in checks)
                if (nameOf(check) == name && arrived(check) && !passes(check))
                    return errorOf(check);
            return null;
        }

        public static string HeldFailure(string displayName, string minimum, string current)
        {
            return displayName + " version mismatch: the server requires exactly version " + current + ". Install the same suite package as the server.";
        }
    }
}
