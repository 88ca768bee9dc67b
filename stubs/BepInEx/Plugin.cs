// Stand-in for the BepInEx mod loader: paths, the plug-in base class and attribute, the loaded plug-in table.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

        // The host points the loader at a game folder; configs go to <folder>/BepInEx/config.
        public static void SetRoot(string folder)
        {
            ConfigPath = Path.Combine(Path.GetFullPath(folder), "BepInEx", "config");
            Directory.CreateDirectory(ConfigPath);
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public Bootstrap.PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new Bootstrap.PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public static class Chainloader
    {
        // The host adds each plug-in it starts: PluginInfos[plugin.Info.Metadata.GUID] = plugin.Info.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
