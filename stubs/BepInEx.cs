// Stand-in for BepInEx 5 (BepInEx, .Configuration, .Logging, .Bootstrap): a plug-in gets its settings file and log
// source as it is made, and Chainloader.Load loads the plug-ins of an assembly as BepInEx's chainloader would: one
// whose hard dependencies are not loaded is left out, the others each get an object of their own that scene loads
// keep, and are listed in PluginInfos.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID, Name, Version;
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID;
        public DependencyFlags Flags;

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine("BepInEx", "config", meta.GUID + ".cfg"));
            Logger = new ManualLogSource(meta.Name);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();

        public static void Load(Assembly assembly)
        {
            // Plug-ins are taken in the order GetTypes gives them, not sorted by their
            // dependencies as BepInEx sorts them, so a plug-in whose hard dependency is declared
            // later in the same assembly is left out here.
            foreach (var type in assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t)))
            {
                var meta = type.GetCustomAttribute<BepInPlugin>();
                var missing = type.GetCustomAttributes<BepInDependency>().FirstOrDefault(d =>
                    d.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Console.WriteLine($"[Error  :   BepInEx] {meta.Name} needs {missing.DependencyGUID}, which is not loaded");
                    continue;
                }
                var host = new GameObject(meta.GUID);
                UnityEngine.Object.DontDestroyOnLoad(host);
                var info = PluginInfos[meta.GUID] = new PluginInfo();
                info.Instance = (BaseUnityPlugin)host.AddComponent(type);
            }
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    // Settings come from the file in BepInEx's form ([Section], then Key = Value) when it exists, else the defaults.
    public class ConfigFile
    {
        private readonly Dictionary<string, string> _values = new();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                var eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) _values[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>
        /// This stub ignores the description and never writes the file, and each call makes a fresh
        /// entry from the file or the default; BepInEx saves the file and returns the existing
        /// entry when a key is bound again.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (_values.TryGetValue(section + "/" + key, out var raw))
                entry.Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), raw, true)
                    : (T)Convert.ChangeType(raw, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string _name;
        public ManualLogSource(string sourceName) => _name = sourceName;
        public void LogInfo(object data) => Console.WriteLine($"[Info   :{_name}] {data}");
    }
}
