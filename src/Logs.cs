using BepInEx.Logging;

namespace SolnoNor
{
    // Writes through the plug-in's BepInEx log source, set when the plug-in loads.
    public class Logs
    {
        public static ManualLogSource log;

        public static void debugInfo(string msg) => log.LogDebug(msg);
        public static void Verbose(string msg) => log.LogInfo(msg);
        public static void Error(string msg) => log.LogError(msg);
    }
}
