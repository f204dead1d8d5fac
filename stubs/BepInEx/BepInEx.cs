// Stand-in for BepInEx: the plugin base class with its logger and config file, the plugin
// attributes, Paths, the chainloader that adds plugins to a manager object, and HarmonyX's
// UnpatchSelf over Lib.Harmony.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        /// <summary>
        /// The Version argument is ignored and no Version property is stored in this stub, whereas
        /// BepInEx's BepInPlugin parses the string and exposes it as a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public static class Paths
    {
        /// <summary>Set by the host; the folder that holds every plugin's .cfg file.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(Info.Name);
            Directory.CreateDirectory(Paths.ConfigPath);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, Info.GUID + ".cfg"), false);
        }

        public BepInPlugin Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void LogInfo(object data) => Debug.Log($"[Info   :{SourceName}] {data}");
        public void LogWarning(object data) => Debug.LogWarning($"[Warning:{SourceName}] {data}");
        public void LogError(object data) => Debug.LogError($"[Error  :{SourceName}] {data}");
    }
}

namespace BepInEx.Bootstrap
{
    /// <summary>
    /// Loads plugins as BepInEx does: every BaseUnityPlugin type carrying BepInPlugin is added to
    /// one manager GameObject, after the plugins it hard-depends on; one with a missing hard
    /// dependency is skipped.
    /// </summary>
    public static class Chainloader
    {
        public static GameObject ManagerObject { get; private set; }
        public static Dictionary<string, BaseUnityPlugin> PluginInfos { get; } = new Dictionary<string, BaseUnityPlugin>();

        public static void Start(params Assembly[] assemblies)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                PluginInfos.Clear();
            }
            var pending = assemblies.SelectMany(a => a.GetTypes())
                .Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract && t.GetCustomAttribute<BepInPlugin>() != null)
                .ToList();
            while (pending.Count > 0)
            {
                var ready = pending.FirstOrDefault(t => HardDependencies(t).All(PluginInfos.ContainsKey));
                if (ready == null) break;
                pending.Remove(ready);
                var plugin = (BaseUnityPlugin)ManagerObject.AddComponent(ready);
                PluginInfos[plugin.Info.GUID] = plugin;
            }
            foreach (var skipped in pending)
                Debug.LogError($"[Error  :BepInEx] Could not load {skipped.Name}: missing dependencies {string.Join(", ", HardDependencies(skipped))}");
        }

        private static IEnumerable<string> HardDependencies(Type type) => type.GetCustomAttributes<BepInDependency>()
            .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0).Select(d => d.DependencyGUID);

        /// <summary>Destroys the manager object, so every plugin gets OnDestroy.</summary>
        public static void Stop()
        {
            if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
            ManagerObject = null;
            PluginInfos.Clear();
        }
    }
}

namespace HarmonyLib
{
    /// <summary>HarmonyX's UnpatchSelf, which Lib.Harmony lacks.</summary>
    public static class HarmonyXExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
