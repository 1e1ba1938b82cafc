// Stand-in for UnityEngine.Debug and Application/Screen/SystemInfo: console logging, paths, flags.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public static class Debug
    {
        [ThreadStatic] static bool raising;

        static void Emit(LogType type, object message, Exception e = null)
        {
            string text = message?.ToString() ?? "Null";
            var w = type == LogType.Log || type == LogType.Warning ? Console.Out : Console.Error;
            w.WriteLine(text);
            if (raising) return;
            raising = true;
            try
            {
                // Log, warning and error calls hand the log events an empty stack trace, whereas
                // Unity passes the caller's stack; only LogException passes the exception's own
                // trace.
                Application.RaiseLog(text, e?.StackTrace ?? "", type);
            }
            catch
            {
            }
            finally
            {
                raising = false;
            }
        }

        public static void Log(object message) => Emit(LogType.Log, message);

        public static void LogWarning(object message) => Emit(LogType.Warning, message);

        public static void LogError(object message) => Emit(LogType.Error, message);

        public static void LogException(Exception exception)
        {
            // Frames from System.Reflection and RuntimeMethodHandle are dropped, since behaviour
            // messages run through reflection; Unity shows the exception's trace without this
            // filtering.
            var lines = (exception.StackTrace ?? "").Split('\n').Where(l => !l.Contains("System.Reflection.") && !l.Contains("System.RuntimeMethodHandle")).Select(l => l.TrimEnd('\r'));
            string stack = string.Join("\n", lines).TrimEnd();
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message + (stack.Length > 0 ? "\n" + stack : ""), exception);
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        internal static bool quitRequestedFlag;
        static string baseDir;

        public static event LogCallback logMessageReceived;
        public static event LogCallback logMessageReceivedThreaded;
        public static event Action quitting;
        public static event Func<bool> wantsToQuit;
        public static event Action onQuitRequested;

        public static bool quitRequested => quitRequestedFlag;
        public static int quitExitCode { get; private set; }

        internal static void RaiseLog(string text, string stack, LogType type)
        {
            logMessageReceived?.Invoke(text, stack, type);
            logMessageReceivedThreaded?.Invoke(text, stack, type);
        }

        public static string workingDirectory
        {
            get
            {
                if (baseDir == null) baseDir = Path.Combine(Path.GetTempPath(), "unity_standin_" + System.Diagnostics.Process.GetCurrentProcess().Id);
                return baseDir;
            }
            set => baseDir = value;
        }

        static string Dir(string sub)
        {
            string p = Path.Combine(workingDirectory, sub);
            Directory.CreateDirectory(p);
            return p;
        }

        public static bool isPlaying => true;
        public static bool isBatchMode { get; set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0.0";
        public static string productName { get; set; } = "Risk of Rain 2";
        public static string companyName { get; set; } = "Hopoo Games";
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static string dataPath => Dir("Risk of Rain 2_Data");
        public static string streamingAssetsPath => Dir(Path.Combine("Risk of Rain 2_Data", "StreamingAssets"));

        public static void Quit() => Quit(0);

        /// <summary>
        /// Unlike Unity, which ends the player, this only records the exit code and raises quitting
        /// (on the first call only) and onQuitRequested, and the process keeps running.
        /// </summary>
        public static void Quit(int exitCode)
        {
            if (wantsToQuit != null)
            {
                foreach (Func<bool> f in wantsToQuit.GetInvocationList())
                {
                    if (!f()) return;
                }
            }
            quitExitCode = exitCode;
            bool first = !quitRequestedFlag;
            quitRequestedFlag = true;
            if (first)
            {
                try
                {
                    quitting?.Invoke();
                }
                catch (Exception e)
                {
                    EngineLoop.LogException(e);
                }
                onQuitRequested?.Invoke();
            }
        }
    }

    public enum FullScreenMode
    {
        ExclusiveFullScreen,
        FullScreenWindow,
        MaximizedWindow,
        Windowed
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are settable here, while in Unity they are read-only.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
    }

    public static class SystemInfo
    {
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }
}
