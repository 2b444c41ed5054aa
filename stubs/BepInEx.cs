// Stand-in for the BepInEx IL2CPP loader and its Harmony: only the members the plug-in calls.
// The host registers plug-ins in IL2CPPChainloader and ticks BasePlugin.Components.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        readonly string name;
        public ManualLogSource(string name) { this.name = name; }

        void Log(string level, object data) => Console.WriteLine($"[{level,-7}:{name}] {data}");
        public void LogDebug(object data) => Log("Debug", data);
        public void LogInfo(object data) => Log("Info", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Unity.IL2CPP
{
    public abstract class BasePlugin
    {
        // Components added by plug-ins; the host calls their Update and FixedUpdate each tick.
        public static readonly List<MonoBehaviour> Components = new();

        public ManualLogSource Log { get; }

        protected BasePlugin()
        {
            Log = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);
        }

        public abstract void Load();

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            var component = new T();
            Components.Add(component);
            return component;
        }
    }

    public class IL2CPPChainloader
    {
        public static IL2CPPChainloader Instance { get; } = new();
        public Dictionary<string, PluginInfo> Plugins { get; } = new();
    }
}

namespace HarmonyLib
{
    // BepInEx's Harmony has this attribute and Lib.Harmony lacks it; here it only marks the patch.
    [AttributeUsage(AttributeTargets.Method)]
    public class HarmonyWrapSafe : Attribute { }
}
