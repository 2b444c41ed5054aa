using BepInEx.Logging;

namespace SolnoNor
{
    /// <summary>
    /// Writes through the plug-in's BepInEx log source, which the plug-in sets when it loads.
    /// </summary>
    public class Logs
    {
        public static ManualLogSource log;

        public static void debugInfo(string msg) => log.LogDebug(msg);
        public static void Verbose(string msg) => log.LogInfo(msg);
        public static void Error(string msg) => log.LogError(msg);
    }
}
