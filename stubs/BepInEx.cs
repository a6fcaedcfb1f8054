/*
 * Stand-in for the BepInEx 5 mod loader, which cannot be had here: only the members the plug-in
 * calls. A plug-in gets its logger and its config file from its [BepInPlugin] attribute; the
 * config file reads "[Section]" and "Key = Value" lines, and Bind hands back the file's value or
 * the default. The chainloader creates one plug-in type and calls its Awake.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID; this.Name = Name; this.Version = Version;
        }
    }

    public abstract class BaseUnityPlugin
    {
        protected ManualLogSource Logger { get; }
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Bootstrap.Chainloader.ConfigFile ?? Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }

    public static class Paths
    {
        // The loader's config folder; a plug-in's file is <GUID>.cfg in it.
        public static string ConfigPath = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Console.WriteLine("[Info   :" + SourceName + "] " + data);
        public void LogWarning(object data) => Console.WriteLine("[Warning:" + SourceName + "] " + data);
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public sealed class ConfigFile
    {
        // "Section.Key" to the text after "=", as read from the file.
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public ConfigFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) values[section + "." + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (values.TryGetValue(section + "." + key, out var text))
                entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            return entry;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // The config file the plug-in being created reads; null means <GUID>.cfg in Paths.ConfigPath.
        internal static string ConfigFile;

        // Creates the plug-in and calls its Awake, as the loader does at the game's start.
        public static BaseUnityPlugin Load(Type pluginType, string configFile)
        {
            ConfigFile = configFile;
            try
            {
                var plugin = (BaseUnityPlugin)Activator.CreateInstance(pluginType, true);
                pluginType.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(plugin, null);
                return plugin;
            }
            finally { ConfigFile = null; }
        }
    }
}
