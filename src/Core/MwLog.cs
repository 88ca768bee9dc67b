using BepInEx.Logging;

namespace CyriBex.Core
{
    /// <summary>
    /// The suite's one logger. CyriBex owns the <c>CyriBex</c> BepInEx log
    /// source, so every module logs through here and it appears as one channel.
    /// </summary>
    public static class MwLog
    {
        private static readonly ManualLogSource Source =
            BepInEx.Logging.Logger.CreateLogSource("CyriBex");

        /// <summary>
        /// There are separate memories, so one key can log one warning and one error.
        /// </summary>
        private static readonly LogOnceRules Warned = new LogOnceRules();
        private static readonly LogOnceRules Errored = new LogOnceRules();

        public static void Debug(object message) { Source.LogDebug(message); }
        public static void Info(object message) { Source.LogInfo(message); }
        public static void Warn(object message) { Source.LogWarning(message); }
        public static void Error(object message) { Source.LogError(message); }

        public static void WarnOnce(string key, object message)
        {
            // A key that was evicted from the 256-key memory can warn again.
            if (!Warned.Add(key)) return;
            Warn(message);
        }

        /// <summary>
        /// An error that may be raised many times for the same cause; it is written
        /// once per key.
        /// </summary>
        public static void ErrorOnce(string key, object message)
        {
            if (!Errored.Add(key)) return;
            Error(message);
        }

        /// <summary>
        /// Start a fresh diagnostic window, so the next world logs its own
        /// warnings and errors again.
        /// </summary>
        internal static void ClearOnce()
        {
            // Both memories are emptied together, so the next world repeats warnings and errors
            // alike.
            Warned.Clear();
            Errored.Clear();
        }
    }
}
