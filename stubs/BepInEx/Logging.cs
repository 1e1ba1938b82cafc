// Stand-in for BepInEx.Logging: log sources printing "[Level  :    Source] text" lines to the console, with a static capture hook.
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
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
    }

    public class ManualLogSource : ILogSource
    {
        static readonly object consoleLock = new object();

        // Every line logged by any source: (source name, level, text). For the start and tests to capture the log.
        public static event Action<string, LogLevel, string> LogEvent;

        // When false, lines are only raised through LogEvent and not printed.
        public static bool Echo = true;

        // Lowest-priority level printed (levels are flags: Debug is the largest); Debug lines are hidden by default.
        public static LogLevel ConsoleLevels = LogLevel.Fatal | LogLevel.Error | LogLevel.Warning | LogLevel.Message | LogLevel.Info;

        // When set, every line is also appended to this file (like BepInEx's LogOutput.log).
        public static string LogFilePath;

        public string SourceName { get; }

        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public static string Format(string source, LogLevel level, string text) => $"[{level,-7}:{source,10}] {text}";

        public void Log(LogLevel level, object data)
        {
            string text = data?.ToString() ?? "null";
            if (Echo && (ConsoleLevels & level) != 0)
                lock (consoleLock) Console.Out.WriteLine(Format(SourceName, level, text));
            if (LogFilePath != null)
                lock (consoleLock) System.IO.File.AppendAllText(LogFilePath, Format(SourceName, level, text) + Environment.NewLine);
            LogEvent?.Invoke(SourceName, level, text);
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);

        public void Dispose()
        {
            Logger.Sources.Remove(this);
        }
    }

    public static class Logger
    {
        public static readonly List<ILogSource> Sources = new List<ILogSource>();
        internal static readonly ManualLogSource LogSource = CreateLogSource("BepInEx");

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        public static void Log(LogLevel level, object data) => LogSource.Log(level, data);
    }
}
