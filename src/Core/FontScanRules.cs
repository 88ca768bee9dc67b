namespace CyriBex.Core
{
    // Pure rules for when to look for the game's fonts again.
    public static class FontScanRules
    {
        /// <summary>Seconds between scans within one scene.</summary>
        public const float RetrySeconds = 1f;

        /// <summary>Whether to scan: never once both faces are found, always in a new
        /// scene, and otherwise once the retry time has passed or the clock went back.</summary>
        public static bool ShouldScan(bool bodyFound, bool headingFound, int lastScanScene, int scene, float lastScanTime, float now)
        {
            // Once both faces are found, scanning stops until the caller resets the flags.
            if (bodyFound && headingFound) return false;
            if (lastScanScene != scene) return true;
            // A clock that went backwards, such as a timer reset, triggers a scan at once rather
            // than waiting. With the last scan at 5.0, scanning resumes at 6.0.
            return now - lastScanTime >= RetrySeconds || now < lastScanTime;
        }
    }
}
