// Stand-in for BepInEx 5's chainloader (BepInEx.Bootstrap): not the real BepInEx, only what this project and its
// host use. It adds each [BepInPlugin] class to one manager object, as BepInEx does.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static ManualLogSource _log;

        /// <summary>The loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>The object that holds every plugin component; it survives scene loads.</summary>
        public static GameObject ManagerObject { get; private set; }

        internal static ManualLogSource Log => _log ?? (_log = BepInEx.Logging.Logger.CreateLogSource("BepInEx"));

        /// <summary>
        /// The host's entry: finds every [BepInPlugin] class in the assemblies, lists it in PluginInfos and adds it to
        /// the manager object (which runs its Awake). A plugin that fails is logged, taken out of the list and skipped.
        /// </summary>
        public static void LoadPlugins(IEnumerable<Assembly> assemblies)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }

            var found = new List<Type>();
            foreach (var assembly in assemblies)
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    Log.LogWarning("Some types of " + assembly.GetName().Name + " could not be loaded: " + e.LoaderExceptions.FirstOrDefault()?.Message);
                    types = e.Types.Where(t => t != null).ToArray();
                }
                foreach (var type in types)
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    if (PluginInfos.ContainsKey(metadata.GUID))
                    {
                        Log.LogWarning("Skipping [" + metadata.Name + "] because a plugin with GUID " + metadata.GUID + " is already loaded");
                        continue;
                    }
                    PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = LocationOf(assembly) };
                    found.Add(type);
                }
            }

            foreach (var type in found)
            {
                var info = PluginInfos[type.GetCustomAttribute<BepInPlugin>().GUID];
                var missing = type.GetCustomAttributes<BepInDependency>()
                    .FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError("Could not load [" + info + "] because it needs " + missing.DependencyGUID + ", which is not loaded");
                    PluginInfos.Remove(info.Metadata.GUID);
                    continue;
                }
                try
                {
                    Log.LogInfo("Loading [" + info + "]");
                    info.Instance = (BaseUnityPlugin)ManagerObject.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                }
            }
            Log.LogInfo(PluginInfos.Count + " plugins loaded");
        }

        // An assembly loaded from bytes has no file; its .dll is then looked for under the plugins folder.
        private static string LocationOf(Assembly assembly)
        {
            if (!string.IsNullOrEmpty(assembly.Location))
            {
                return assembly.Location;
            }
            var file = assembly.GetName().Name + ".dll";
            return Directory.Exists(Paths.PluginPath)
                ? Directory.EnumerateFiles(Paths.PluginPath, file, SearchOption.AllDirectories).FirstOrDefault() ?? ""
                : "";
        }
    }
}
