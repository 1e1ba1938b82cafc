// The mod's log: forwards to the plug-in's BepInEx log source that Init sets.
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

        public static void Info(object data)
        {
            logSource.LogInfo(data);
        }

        public static void Warning(object data)
        {
            logSource.LogWarning(data);
        }

        public static void Error(object data)
        {
            logSource.LogError(data);
        }
    }
}
