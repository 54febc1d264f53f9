/*
 * Wraps the BepInEx log source passed to Init, and every call drops its message until Init has
 * run. Debug writes at info level, and only while the config entry given to Init is on. That entry
 * is read at each call, so changing the setting takes effect at once.
 */
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ShipwrightAndTransport
{
    // Debug lines reach the log only when the Debug/Log setting is on.
    internal static class Log
    {
        private static ManualLogSource source;
        private static ConfigEntry<bool> debug;

        internal static void Init(ManualLogSource logSource, ConfigEntry<bool> debugLog)
        {
            source = logSource;
            debug = debugLog;
        }

        internal static bool Verbose { get { return debug != null && debug.Value; } }

        internal static void Debug(string message) { if (Verbose && source != null) source.LogInfo(message); }
        internal static void Info(string message) { if (source != null) source.LogInfo(message); }
        internal static void Warn(string message) { if (source != null) source.LogWarning(message); }
        internal static void Error(string message) { if (source != null) source.LogError(message); }
    }
}
