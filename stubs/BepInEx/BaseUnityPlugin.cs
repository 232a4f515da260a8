// Stand-in for BepInEx's plug-in base (BepInEx.BaseUnityPlugin) and its attributes: a plug-in's
// metadata, its config file under BepInEx/config/<GUID>.cfg in the working folder and its log.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            PluginInfo info;
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out info)) info = new PluginInfo(meta);
            // A copy of a loaded plug-in (Instantiate) leaves the table's instance as it was.
            if (info.Instance == null) info.Instance = this;
            Info = info;
            Logger = new ManualLogSource(meta.Name);
            // The path starts from the working folder, where BepInEx builds it from its own config
            // folder (Paths.ConfigPath) under the game's folder.
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", meta.GUID + ".cfg"), false);
        }

        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        /// <summary>
        /// Version stays the text given here, where BepInEx parses it into a System.Version.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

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
        internal PluginInfo(BepInPlugin metadata) { Metadata = metadata; }

        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; internal set; }
    }
}
