// Stands in for the BepInEx loader's chainloader: finds the plug-in classes in the plug-in folders'
// assemblies and starts each on a GameObject of its own.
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
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        internal static string ConfigPath = Path.Combine("BepInEx", "config");
        internal static string LogPath;

        // The stand-in's own entry: root holds BepInEx/config and BepInEx/LogOutput.log.
        public static void Start(string root, params string[] pluginFolders)
        {
            var bepin = Path.Combine(Path.GetFullPath(root), "BepInEx");
            ConfigPath = Path.Combine(bepin, "config");
            Directory.CreateDirectory(ConfigPath);
            LogPath = Path.Combine(bepin, "LogOutput.log");
            File.WriteAllText(LogPath, "");
            var log = new ManualLogSource("BepInEx");

            var found = new List<(Type type, BepInPlugin meta)>();
            foreach (var folder in pluginFolders.Where(Directory.Exists))
                foreach (var dll in Directory.GetFiles(folder, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
                {
                    var assembly = Load(dll);
                    if (assembly == null) continue;
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                    foreach (var type in types)
                    {
                        var meta = type.GetCustomAttribute<BepInPlugin>();
                        if (meta != null && !type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && found.All(f => f.type != type))
                            found.Add((type, meta));
                    }
                }
            log.LogInfo(found.Count + " plugins to load");

            var guids = new HashSet<string>(found.Select(f => f.meta.GUID));
            // Plug-ins start in the order of their folders and sorted file names. BepInDependency
            // is not read here, unlike BepInEx, which orders plug-ins by their dependencies first.
            foreach (var (type, meta) in found)
            {
                var clash = type.GetCustomAttributes<BepInIncompatibility>().FirstOrDefault(i => guids.Contains(i.IncompatibilityGUID));
                if (clash != null)
                {
                    log.LogWarning("Could not load [" + meta.Name + " " + meta.Version + "] because it is incompatible with " + clash.IncompatibilityGUID);
                    continue;
                }
                // When a GUID repeats, the first one found is kept, whereas BepInEx keeps the
                // highest version.
                if (PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning("Skipping [" + meta.Name + "]: its GUID is already loaded"); continue; }
                log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                // Registered first: the plug-in's constructor takes its info from here, before Awake.
                PluginInfos[meta.GUID] = new PluginInfo { Location = type.Assembly.Location };
                try
                {
                    var holder = new GameObject(meta.Name);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    holder.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(meta.GUID);
                    log.LogError("Error loading [" + meta.Name + "]: " + e);
                }
            }
            log.LogInfo("Chainloader startup complete");
        }

        // An assembly already loaded, or one the program itself can load by name, is used as it is,
        // so no type exists twice; others load from the plug-in folder.
        private static Assembly Load(string path)
        {
            AssemblyName name;
            try { name = AssemblyName.GetAssemblyName(path); } catch (BadImageFormatException) { return null; }
            var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(name); } catch (IOException) { }
            return Assembly.LoadFrom(path);
        }
    }
}
