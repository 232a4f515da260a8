// Stand-in for BepInEx's chainloader (BepInEx.Bootstrap.Chainloader), the host's part: the manager
// object, loading plug-in assemblies (dependencies first) and the table of loaded plug-ins.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        static readonly ManualLogSource Log = new ManualLogSource("BepInEx");

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static GameObject ManagerObject { get; private set; }

        public static void Initialize()
        {
            if (ManagerObject != null) return;
            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
        }

        // Loads each assembly and adds its plug-ins to the manager object, each after the plug-ins it
        // depends on; a plug-in whose hard dependency is missing is not loaded.
        public static void Start(params string[] dllPaths)
        {
            Initialize();
            var found = new Dictionary<string, Type>();
            foreach (string path in dllPaths)
                foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    // A later type with the same GUID silently replaces an earlier one; BepInEx
                    // keeps the newest version and warns about the rest.
                    if (meta != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type)) found[meta.GUID] = type;
                }
            var seen = new HashSet<string>();
            foreach (string guid in found.Keys) Load(guid, found, seen);
        }

        static void Load(string guid, Dictionary<string, Type> found, HashSet<string> seen)
        {
            if (!seen.Add(guid)) return;
            Type type = found[guid];
            var meta = type.GetCustomAttribute<BepInPlugin>();
            if (PluginInfos.ContainsKey(guid)) { Log.LogWarning("Skipping [" + meta.Name + "]: " + guid + " is already loaded."); return; }
            foreach (var dep in type.GetCustomAttributes<BepInDependency>())
            {
                if (found.ContainsKey(dep.DependencyGUID)) Load(dep.DependencyGUID, found, seen);
                // Only the dependency's presence is checked and its minimum version is ignored,
                // unlike BepInEx, which refuses a plug-in whose dependency is too old.
                if (dep.Flags == BepInDependency.DependencyFlags.HardDependency && !PluginInfos.ContainsKey(dep.DependencyGUID))
                {
                    Log.LogError("Could not load [" + meta.Name + "]: it needs " + dep.DependencyGUID + ", which is not loaded.");
                    return;
                }
            }
            Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            PluginInfos[guid] = new PluginInfo(meta);
            try { ManagerObject.AddComponent(type); }
            catch (Exception e) { Log.LogError("Error loading [" + meta.Name + "]: " + e); }
        }
    }
}
