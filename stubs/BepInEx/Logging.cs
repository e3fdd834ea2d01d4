// Stand-in for the BepInEx loader: a small working replacement, not BepInEx.
// Log sources; every line lands in Logger.Lines and on stdout, engine Debug.Log* lines too.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16
    }

    public static class Logger
    {
        /// <summary>
        /// Every line logged so far, as "[Level  : Source] text".
        /// </summary>
        public static readonly List<string> Lines = new List<string>();
        /// <summary>
        /// Whether each line is also written to stdout as it comes.
        /// </summary>
        public static bool Echo { get; set; } = true;

        static Logger()
        {
            Application.logMessageReceived += (condition, stackTrace, type) =>
                Write(type == LogType.Warning ? LogLevel.Warning : type == LogType.Log ? LogLevel.Info : LogLevel.Error, "Unity Log", condition);
        }

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            var line = $"[{level,-7}: {source}] {data}";
            lock (Lines)
            {
                Lines.Add(line);
            }
            if (Echo) System.Console.WriteLine(line);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
    }
}
