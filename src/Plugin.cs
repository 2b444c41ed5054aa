/*
 * On load, gives Logs the plug-in's log source, adds the monitor and network components, and
 * applies the assembly's Harmony patches.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace SolnoNor
{
    [BepInPlugin(GUID, "SolnoNor", "1.1.2")]
    public class Plugin : BasePlugin
    {
        public const string GUID = "SolnoNor.Core";

        public override void Load()
        {
            Logs.log = Log;
            SolnoNor_Moniter.current = AddComponent<SolnoNor_Moniter>();
            AddComponent<Network_Manager>();
            new Harmony(GUID).PatchAll(typeof(Plugin).Assembly);
        }
    }
}
