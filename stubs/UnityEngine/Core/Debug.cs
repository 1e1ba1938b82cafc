// Stand-in for UnityEngine.Debug and Application/Screen/Cursor/SystemInfo/PlayerPrefs: console logging, paths, flags.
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
        public static bool isDebugBuild => true;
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

        public static void Log(object message, Object context) => Emit(LogType.Log, message);

        public static void LogFormat(string format, params object[] args) => Emit(LogType.Log, string.Format(format, args));

        public static void LogWarning(object message) => Emit(LogType.Warning, message);

        public static void LogWarning(object message, Object context) => Emit(LogType.Warning, message);

        public static void LogWarningFormat(string format, params object[] args) => Emit(LogType.Warning, string.Format(format, args));

        public static void LogError(object message) => Emit(LogType.Error, message);

        public static void LogError(object message, Object context) => Emit(LogType.Error, message);

        public static void LogErrorFormat(string format, params object[] args) => Emit(LogType.Error, string.Format(format, args));

        public static void LogException(Exception exception)
        {
            var lines = (exception.StackTrace ?? "").Split('\n').Where(l => !l.Contains("System.Reflection.") && !l.Contains("System.RuntimeMethodHandle")).Select(l => l.TrimEnd('\r'));
            string stack = string.Join("\n", lines).TrimEnd();
            Emit(LogType.Exception, exception.GetType().Name + ": " + exception.Message + (stack.Length > 0 ? "\n" + stack : ""), exception);
        }

        public static void LogException(Exception exception, Object context) => LogException(exception);

        public static void LogAssertion(object message) => Emit(LogType.Assert, message);

        public static void Assert(bool condition)
        {
            if (!condition) Emit(LogType.Assert, "Assertion failed");
        }

        public static void Assert(bool condition, object message)
        {
            if (!condition) Emit(LogType.Assert, message);
        }

        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f, bool depthTest = true)
        {
        }

        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f, bool depthTest = true)
        {
        }

        public static void Break()
        {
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
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool isBatchMode { get; set; } = true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "1.0.0";
        public static string unityVersion => "2021.3.33f1";
        public static string productName { get; set; } = "Risk of Rain 2";
        public static string companyName { get; set; } = "Hopoo Games";
        public static string identifier => "com.hopoogames.riskofrain2";
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.LinuxPlayer;
        public static SystemLanguage systemLanguage => SystemLanguage.English;
        public static string dataPath => Dir("Risk of Rain 2_Data");
        public static string persistentDataPath => Dir("persistent");
        public static string streamingAssetsPath => Dir(Path.Combine("Risk of Rain 2_Data", "StreamingAssets"));
        public static string temporaryCachePath => Dir("cache");
        public static bool isMobilePlatform => false;
        public static bool isConsolePlatform => false;

        public static void Quit() => Quit(0);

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

        public static void OpenURL(string url)
        {
        }
    }

    public enum SystemLanguage
    {
        English = 10,
        Korean = 23,
        Unknown = 42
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
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; } = true;
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;

        public static void SetResolution(int w, int h, bool full)
        {
            width = w;
            height = h;
            fullScreen = full;
        }
    }

    public enum CursorLockMode
    {
        None,
        Locked,
        Confined
    }

    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class SystemInfo
    {
        public static string deviceName => "standin";
        public static string deviceUniqueIdentifier => "standin-0000";
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => 8192;
        public static int graphicsMemorySize => 0;
        public static string graphicsDeviceName => "Null Device";
        public static bool supportsComputeShaders => false;
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static void SetInt(string key, int value) => values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => values.TryGetValue(key, out var v) && v is int i ? i : defaultValue;
        public static void SetFloat(string key, float value) => values[key] = value;
        public static float GetFloat(string key, float defaultValue = 0f) => values.TryGetValue(key, out var v) && v is float f ? f : defaultValue;
        public static void SetString(string key, string value) => values[key] = value;
        public static string GetString(string key, string defaultValue = "") => values.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => values.ContainsKey(key);
        public static void DeleteKey(string key) => values.Remove(key);
        public static void DeleteAll() => values.Clear();
        public static void Save()
        {
        }
    }
}
