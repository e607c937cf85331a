// Stand-in for BepInEx's plug-in side (BepInEx: BaseUnityPlugin, BepInPlugin, BepInDependency, PluginInfo, Paths;
// BepInEx.Bootstrap: Chainloader), for building and running WeatherOverhaul off the game's BepInEx.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
    }

    // Where BepInEx keeps its folders; the host may set any of them before the plug-in loads.
    public static class Paths
    {
        private static string _root;
        private static string _config;
        private static string _plugins;

        // Unset, a BepInEx folder in the current directory.
        public static string BepInExRootPath
        {
            get => _root ?? Path.Combine(Environment.CurrentDirectory, "BepInEx");
            set => _root = value;
        }

        public static string ConfigPath
        {
            get => _config ?? Path.Combine(BepInExRootPath, "config");
            set => _config = value;
        }

        public static string PluginPath
        {
            get => _plugins ?? Path.Combine(BepInExRootPath, "plugins");
            set => _plugins = value;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException($"{GetType().FullName} has no BepInPlugin attribute");
            // A host that listed the plug-in beforehand keeps its entry; otherwise the plug-in lists itself.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info))
            {
                info = new PluginInfo { Metadata = metadata };
                Chainloader.PluginInfos[metadata.GUID] = info;
            }
            info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        // Loaded plug-ins by GUID; each BaseUnityPlugin adds itself as it is made.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
