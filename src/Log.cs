// The mod's log: forwards to the plug-in's BepInEx log source once Init has run, to the console before.
using BepInEx.Logging;

namespace EvriNia
{
    public static class Log
    {
        private static ManualLogSource logSource;

        public static void Init(ManualLogSource source)
        {
            logSource = source;
        }

        public static void Message(object data)
        {
            if (logSource != null) logSource.LogMessage(data);
            else System.Console.WriteLine("[Message] " + data);
        }

        public static void Info(object data)
        {
            if (logSource != null) logSource.LogInfo(data);
            else System.Console.WriteLine("[Info] " + data);
        }

        public static void Warning(object data)
        {
            if (logSource != null) logSource.LogWarning(data);
            else System.Console.WriteLine("[Warning] " + data);
        }

        public static void Error(object data)
        {
            if (logSource != null) logSource.LogError(data);
            else System.Console.WriteLine("[Error] " + data);
        }
    }
}
