// Stand-in for BepInEx's logging (BepInEx.Logging: ManualLogSource, Logger, LogLevel), for building and running
// WeatherOverhaul off the game's BepInEx. Lines go to the console as "[Info   :Name] text" and are kept in Logger.Lines.
using System;
using System.Collections.Generic;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void Log(LogLevel level, object data) => Logger.Write(this, level, data);

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        // Every line written, as printed, oldest first; the host or a test reads (and may clear) it.
        public static readonly List<string> Lines = new List<string>();

        // Whether lines are also printed to the console.
        public static bool ToConsole { get; set; } = true;

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(ManualLogSource source, LogLevel level, object data)
        {
            string line = $"[{level,-7}:{source.SourceName}] {data}";
            lock (Lines)
            {
                Lines.Add(line);
            }
            if (ToConsole)
            {
                Console.WriteLine(line);
            }
        }
    }
}
