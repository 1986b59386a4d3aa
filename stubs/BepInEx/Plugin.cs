// Stand-in for the BepInEx mod loader (BepInEx, BepInEx.Bootstrap): the plugin attributes, the
// plugin base class with its config file and log source, the installed plugins and the paths.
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
            this.Version = System.Version.TryParse(Version, out Version parsed) ? parsed : new Version(0, 0);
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
            SoftDependency = 2,
        }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    // An installed plugin as the loader lists it.
    public class PluginInfo
    {
        // For a host listing a mod as installed.
        public PluginInfo(string guid, string name, string version = "1.0.0")
            : this(new BepInPlugin(guid, name, version))
        {
        }

        internal PluginInfo(BepInPlugin metadata)
        {
            Metadata = metadata;
        }

        public BepInPlugin Metadata { get; }
    }

    // Where the loader keeps its files. The config folder can be pointed elsewhere, as tests do.
    public static class Paths
    {
        private static string configPath;

        // BepInEx/config under the current directory unless set.
        public static string ConfigPath
        {
            get => configPath ?? Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            set => configPath = value;
        }
    }

    // The base of every plugin: the loader adds it to a GameObject, which runs its Awake.
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        private ConfigFile config;
        private ManualLogSource logger;

        // The plugin's own BepInPlugin attribute.
        public PluginInfo Info => Chainloader.InfoOf(GetType());

        // BepInEx/config/<GUID>.cfg under Paths.ConfigPath, read when first asked for.
        public ConfigFile Config => config ??= new ConfigFile(
            Path.Combine(Paths.ConfigPath, Info.Metadata.GUID + ".cfg"), true, Info.Metadata);

        // A log source named after the plugin.
        protected ManualLogSource Logger => logger ??= new ManualLogSource(Info.Metadata.Name);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject managerObject;

        // The plugins installed, by GUID. A host lists the other mods it has here.
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Loads a plugin as the loader does: lists it among the installed plugins and adds it to
        // the loader's GameObject, which runs its Awake.
        public static BaseUnityPlugin LoadPlugin(Type pluginType)
        {
            PluginInfo info = InfoOf(pluginType);
            PluginInfos[info.Metadata.GUID] = info;
            if (managerObject == null)
            {
                managerObject = new GameObject("BepInEx_Manager");
            }
            return (BaseUnityPlugin)managerObject.AddComponent(pluginType);
        }

        internal static PluginInfo InfoOf(Type pluginType)
        {
            var metadata = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            if (metadata == null)
            {
                throw new InvalidOperationException(pluginType.FullName + " has no BepInPlugin attribute.");
            }
            if (PluginInfos.TryGetValue(metadata.GUID, out PluginInfo listed) && listed.Metadata.Name == metadata.Name)
            {
                return listed;
            }
            return new PluginInfo(metadata);
        }
    }
}
