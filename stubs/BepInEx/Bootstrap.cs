// Stand-in for BepInEx.Bootstrap: the chain loader that loads plug-in DLLs from BepInEx/plugins and starts each plug-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static DiskLogListener _disk;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Installs BepInEx in a game folder and starts every plug-in found under BepInEx/plugins.</summary>
        public static void Start(string gameRoot)
        {
            Paths.SetRoot(gameRoot);
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            lock (Logger.Listeners)
            {
                if (_disk != null) { Logger.Listeners.Remove(_disk); _disk.Dispose(); }
                _disk = new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
                Logger.Listeners.Add(_disk);
            }
            PluginInfos.Clear();
            var log = Logger.CreateLogSource("BepInEx");
            log.LogMessage("Chainloader started");

            var found = new List<(Type Type, PluginInfo Info)>();
            // Plug-ins here start in ordinal order of their file paths, and the first copy of a
            // GUID wins; BepInEx instead orders plug-ins by their BepInDependency attributes and,
            // of duplicated GUIDs, keeps the highest version.
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly asm;
                try { asm = Load(file); }
                catch (BadImageFormatException) { continue; }    // a native library beside a plug-in
                catch (Exception e) { log.LogWarning("Could not load " + file + ": " + e.Message); continue; }
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types)
                {
                    if (t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    var meta = (BepInPlugin)Attribute.GetCustomAttribute(t, typeof(BepInPlugin));
                    if (meta == null) continue;
                    if (PluginInfos.ContainsKey(meta.GUID)) { log.LogWarning("Skipping duplicate plug-in " + meta.GUID + " in " + file); continue; }
                    var info = new PluginInfo { Metadata = meta, Location = Path.GetFullPath(file) };
                    PluginInfos[meta.GUID] = info;
                    found.Add((t, info));
                }
            }
            log.LogInfo(found.Count + " plugins to load");
            foreach (var (type, info) in found)
            {
                log.LogInfo("Loading [" + info + "]");
                try
                {
                    // Each plug-in gets a GameObject of its own, named after the plug-in; BepInEx
                    // adds every plug-in as a component of one shared manager object.
                    var go = new UnityEngine.GameObject(info.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    go.AddComponent(type);
                }
                catch (Exception e)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    log.LogError("Error loading [" + info + "]: " + (e.InnerException ?? e));
                }
            }
            log.LogMessage("Chainloader startup complete");
        }

        // An assembly of that name already in the process (a test that references the plug-in) is used as it is.
        private static Assembly Load(string file)
        {
            var name = AssemblyName.GetAssemblyName(file);
            var had = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name.Name);
            if (had != null) return had;
            try { return Assembly.Load(name); }
            catch (FileNotFoundException) { return Assembly.LoadFrom(file); }
        }
    }
}
