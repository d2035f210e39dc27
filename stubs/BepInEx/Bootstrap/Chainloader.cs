// Stand-in for BepInEx's Chainloader: loads plugin DLLs, orders their plugins by dependency and starts each on the manager object.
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
        private static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private static GameObject _manager;

        /// <summary>The plugins loaded, by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Forgets every plugin loaded (the host resets the engine, which destroys their objects).</summary>
        public static void Reset()
        {
            PluginInfos.Clear();
            _manager = null;
        }

        /// <summary>Loads these DLLs (an assembly already loaded under the same name is used as it is),
        /// then starts their plugins, each after the ones it depends on.</summary>
        public static void LoadPlugins(params string[] dllPaths)
        {
            Dictionary<string, PluginInfo> found = new Dictionary<string, PluginInfo>();
            Dictionary<string, Type> types = new Dictionary<string, Type>();
            foreach (string path in dllPaths)
            {
                Assembly assembly;
                try
                {
                    assembly = LoadAssembly(Path.GetFullPath(path));
                }
                catch (Exception ex)
                {
                    Log.LogError("Could not load " + path + ": " + ex.Message);
                    continue;
                }
                foreach (Type type in TypesOf(assembly))
                {
                    BepInPlugin metadata = type.GetCustomAttribute<BepInPlugin>();
                    // Only BepInPlugin and BepInDependency are read here; BepInProcess and
                    // BepInIncompatibility, which BepInEx honours, are not checked.
                    if (metadata == null || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                    {
                        continue;
                    }
                    // Of two plugins with one GUID, the first one found is kept here; BepInEx
                    // keeps the one with the highest version.
                    if (PluginInfos.ContainsKey(metadata.GUID) || found.ContainsKey(metadata.GUID))
                    {
                        Log.LogWarning("Skipping [" + metadata.Name + " " + metadata.Version + "]: a plugin with the GUID " + metadata.GUID + " is loaded already.");
                        continue;
                    }
                    found[metadata.GUID] = new PluginInfo { Metadata = metadata };
                    types[metadata.GUID] = type;
                }
            }

            List<string> order = new List<string>();
            HashSet<string> seen = new HashSet<string>();
            foreach (string guid in found.Keys)
            {
                Visit(guid, types, seen, order);
            }

            foreach (string guid in order)
            {
                PluginInfo info = found[guid];
                Type type = types[guid];
                // A hard dependency is checked only by its GUID; BepInEx also holds the loaded
                // plugin to the dependency's minimum version.
                BepInDependency missing = type.GetCustomAttributes<BepInDependency>()
                    .FirstOrDefault(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !PluginInfos.ContainsKey(d.DependencyGUID));
                if (missing != null)
                {
                    Log.LogError("Could not load [" + info + "] because it needs " + missing.DependencyGUID + ", which is not loaded.");
                    continue;
                }
                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[guid] = info;
                try
                {
                    if (_manager == null)
                    {
                        _manager = new GameObject("BepInEx_Manager");
                    }
                    info.Instance = (BaseUnityPlugin)_manager.AddComponent(type);
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(guid);
                    Log.LogError("Error loading [" + info + "]: " + (ex.InnerException ?? ex));
                }
            }
        }

        private static void Visit(string guid, Dictionary<string, Type> types, HashSet<string> seen, List<string> order)
        {
            if (!seen.Add(guid))
            {
                return;
            }
            foreach (BepInDependency dependency in types[guid].GetCustomAttributes<BepInDependency>())
            {
                if (types.ContainsKey(dependency.DependencyGUID))
                {
                    Visit(dependency.DependencyGUID, types, seen, order);
                }
            }
            order.Add(guid);
        }

        private static Assembly LoadAssembly(string path)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(path);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null)
            {
                return loaded;
            }
            try
            {
                return Assembly.Load(name);
            }
            catch (FileNotFoundException)
            {
                return Assembly.LoadFrom(path);
            }
        }

        private static IEnumerable<Type> TypesOf(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }
    }
}
