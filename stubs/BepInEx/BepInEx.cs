// Stand-in for BepInEx 5: the plugin attribute, BaseUnityPlugin with its Logger, a ManualLogSource that
// writes each line to standard output with level and source as BepInEx's console shows it, and a
// chainloader that loads every DLL in BepInEx/plugins and adds each [BepInPlugin] type as a component.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin(string GUID, string Name, string Version) : Attribute
    {
        public string GUID { get; } = GUID;
        public string Name { get; } = Name;
        public string Version { get; } = Version;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin() =>
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>()?.Name ?? GetType().Name);

        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal, Error, Warning, Message, Info, Debug }

    public sealed class ManualLogSource(string sourceName)
    {
        private static readonly object Gate = new();
        public string SourceName { get; } = sourceName;

        public void Log(LogLevel level, object data)
        {
            lock (Gate) Console.Out.WriteLine($"[{level,-7}:{SourceName,10}] {data}");
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = new("BepInEx");

        /// <summary>Loads each DLL in BepInEx/plugins under the game folder and adds its plugins to the host.</summary>
        public static void Start(string gameFolder, GameObject host)
        {
            var plugins = Path.Combine(gameFolder, "BepInEx", "plugins");
            if (!Directory.Exists(plugins)) return;
            foreach (var file in Directory.GetFiles(plugins, "*.dll", SearchOption.AllDirectories))
            {
                foreach (var type in Assembly.LoadFrom(file).GetTypes())
                {
                    var plugin = type.GetCustomAttribute<BepInPlugin>();
                    if (plugin == null || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    Log.LogInfo($"Loading [{plugin.Name} {plugin.Version}]");
                    host.AddComponent(type);
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which Lib.Harmony lacks: removes the patches made under this id.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
