using System;

namespace CyriBex.Core
{
    using Version = System.Version;

    /// <summary>
    /// Whether the build a player is running is one they have not yet seen.
    ///
    /// Named versions are compared rather than merely distinguished. A players folder restored from a
    /// backup remembers a later build than the one being played; that is the same seen state, not an
    /// unseen build on every launch.
    /// </summary>
    public static class VersionSeenRules
    {
        public static bool Unseen(string current, string seen)
        {
            Version now = Parse(current);
            // An unreadable current build never counts as unseen.
            if (now == null) return false;
            Version prior = Parse(seen);
            // A missing or unreadable seen value counts as unseen.
            return prior == null || now > prior;
        }

        /// <summary>
        /// The game's own notice while it is showing, plus an unseen build when there are notes for it.
        /// </summary>
        public static bool MarkLit(bool gameLit, bool hasNotes, string current, string seen)
        {
            return gameLit || (hasNotes && Unseen(current, seen));
        }

        private static Version Parse(string text)
        {
            if (!Version.TryParse(text, out Version parsed)) return null;
            // Version.TryParse leaves absent parts at -1. Clamping them to 0 makes "1.0" and
            // "1.0.0" equal, so writing one form and reading back the other is not a new build.
            return new Version(parsed.Major, parsed.Minor,
                               Math.Max(0, parsed.Build), Math.Max(0, parsed.Revision));
        }
    }
}
