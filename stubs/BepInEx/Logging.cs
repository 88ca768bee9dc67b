// Stand-in for the BepInEx mod loader: log sources; every line goes to the console and to Logger.Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    public enum LogLevel { Error, Warning, Info, Debug }

    public static class Logger
    {
        // Every line logged so far, as printed, for the host to show at the end.
        public static readonly List<string> Lines = new List<string>();

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = "[" + level.ToString().PadRight(7) + ":" + source.PadLeft(10) + "] " + data;
            lock (Lines) Lines.Add(line);
            Console.WriteLine(line);
        }
    }

    public class ManualLogSource
    {
        private readonly string _source;

        public ManualLogSource(string sourceName) { _source = sourceName; }

        private void Log(LogLevel level, object data) => Logger.Write(level, _source, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
