// Stand-in for BepInEx's chainloader: sets Paths from the game's root, opens LogOutput.log, finds the
// [BepInPlugin] classes in BepInEx/plugins/**.dll and adds each to a new GameObject kept across scenes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public static class Loader
    {
        static readonly Dictionary<Type, PluginInfo> pending = new Dictionary<Type, PluginInfo>();
        static readonly ManualLogSource log = Logging.Logger.CreateLogSource("BepInEx");

        public static readonly Dictionary<string, PluginInfo> PluginInfos = new Dictionary<string, PluginInfo>();

        internal static PluginInfo TakePending(Type type)
        {
            if (!pending.TryGetValue(type, out PluginInfo info)) return null;
            pending.Remove(type);
            return info;
        }

        public static List<BaseUnityPlugin> LoadPlugins(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            Logging.Logger.SetLogFile(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            log.LogMessage("Chainloader started");
            var plugins = new List<BaseUnityPlugin>();
            // Here plugins load only in ordinal path order. BepInEx's chainloader also sorts them
            // by declared dependencies and skips plugins whose dependencies or processes don't
            // match.
            foreach (string dll in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                Assembly asm;
                try { asm = Load(dll); }
                catch (Exception e) { log.LogWarning("Skipping " + dll + ": " + e.Message); continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
                    if (meta == null) continue;
                    if (PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning("Skipping duplicate plugin " + meta.GUID); continue; }
                    var info = new PluginInfo { Metadata = meta, Location = dll, Type = type };
                    log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
                    pending[type] = info;
                    try
                    {
                        // Each plugin gets its own GameObject here. BepInEx's chainloader adds
                        // every plugin as a component of one shared manager object.
                        var go = new GameObject(meta.GUID);
                        UnityEngine.Object.DontDestroyOnLoad(go);
                        var plugin = (BaseUnityPlugin)go.AddComponent(type);
                        PluginInfos[meta.GUID] = info;
                        plugins.Add(plugin);
                    }
                    catch (Exception e) { log.LogError("Error loading [" + meta.Name + "]: " + e); }
                    finally { pending.Remove(type); }
                }
            }
            log.LogMessage("Chainloader startup complete");
            return plugins;
        }

        /// <summary>Reuses an assembly of the same name that is already loaded (or that the host itself can load by
        /// name: its own copy of a shared library), else loads the file.</summary>
        static Assembly Load(string dll)
        {
            AssemblyName name = AssemblyName.GetAssemblyName(dll);
            Assembly loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (loaded != null) return loaded;
            try { return Assembly.Load(new AssemblyName(name.Name)); }
            catch (Exception) { return Assembly.LoadFrom(dll); }
        }
    }
}
