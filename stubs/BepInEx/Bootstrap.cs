// Stand-in for the BepInEx loader: a small working replacement, not BepInEx.
// The chainloader: loads the plug-in assemblies of one folder, orders them by BepInDependency and
// creates each plug-in on its own GameObject. Update and OnGUI then come from the engine's frames.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        internal Type m_type;

        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Chainloader
    {
        private static readonly ManualLogSource s_log = new ManualLogSource("BepInEx");

        /// <summary>
        /// The loaded plug-ins by GUID.
        /// </summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        public static void Start(string pluginDir, string configDir)
        {
            Paths.PluginPath = Path.GetFullPath(pluginDir);
            Paths.ConfigPath = Path.GetFullPath(configDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;

            var found = new Dictionary<string, PluginInfo>();
            // Only the top level of the folder is searched here; BepInEx also loads plug-ins from
            // its subfolders.
            foreach (var file in Directory.GetFiles(Paths.PluginPath, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                foreach (var t in Types(file))
                {
                    var meta = t.GetCustomAttribute<BepInPlugin>();
                    if (meta == null || t.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(t)) continue;
                    // The first plug-in found with a GUID is kept, in file-name order, whatever
                    // its version; BepInEx instead keeps the highest version and skips the others.
                    if (found.ContainsKey(meta.GUID) || PluginInfos.ContainsKey(meta.GUID))
                    {
                        s_log.LogWarning("Skipping [" + meta.Name + " " + meta.Version + "]: a plugin with GUID " + meta.GUID + " is already there.");
                        continue;
                    }
                    found[meta.GUID] = new PluginInfo { Metadata = meta, m_type = t, Dependencies = t.GetCustomAttributes<BepInDependency>().ToList() };
                }
            }
            s_log.LogInfo(found.Count + " plugins to load");

            // Dependencies first (depth first, by GUID otherwise); a cycle is cut where it is met.
            var order = new List<PluginInfo>();
            var seen = new HashSet<string>();
            void Visit(PluginInfo p)
            {
                if (!seen.Add(p.Metadata.GUID)) return;
                foreach (var d in p.Dependencies)
                {
                    if (found.TryGetValue(d.DependencyGUID, out var dep)) Visit(dep);
                }
                order.Add(p);
            }
            foreach (var guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(found[guid]);

            int loaded = 0;
            foreach (var p in order)
            {
                string why = null;
                foreach (var d in p.Dependencies.Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0))
                {
                    if (!PluginInfos.TryGetValue(d.DependencyGUID, out var dep))
                        why = found.ContainsKey(d.DependencyGUID) ? "its dependency " + d.DependencyGUID + " was not loaded" : "it needs " + d.DependencyGUID + ", which is missing";
                    else if (dep.Metadata.Version < d.MinimumVersion)
                        why = "it needs " + d.DependencyGUID + " " + d.MinimumVersion + " or later, but " + dep.Metadata.Version + " is there";
                    if (why != null) break;
                }
                if (why != null)
                {
                    s_log.LogError("Skipping [" + p + "] because " + why + ".");
                    continue;
                }
                s_log.LogInfo("Loading [" + p + "]");
                // Each plug-in gets its own GameObject named by its GUID here, whereas BepInEx
                // adds every plug-in to one shared manager object.
                var go = new GameObject(p.Metadata.GUID);
                UnityEngine.Object.DontDestroyOnLoad(go);
                PluginInfos[p.Metadata.GUID] = p;
                try
                {
                    p.Instance = (BaseUnityPlugin)go.AddComponent(p.m_type);
                    loaded++;
                }
                catch (Exception ex)
                {
                    PluginInfos.Remove(p.Metadata.GUID);
                    UnityEngine.Object.Destroy(go);
                    s_log.LogError("Error loading [" + p + "]: " + ((ex as TargetInvocationException)?.InnerException ?? ex));
                }
            }
            s_log.LogMessage("Chainloader startup complete: " + loaded + " of " + found.Count + " plugins loaded.");
        }

        private static IEnumerable<Type> Types(string file)
        {
            try
            {
                return Load(AssemblyName.GetAssemblyName(file).Name, file).GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                s_log.LogWarning("Some types of " + Path.GetFileName(file) + " could not be loaded: " + ex.LoaderExceptions.FirstOrDefault()?.Message);
                return ex.Types.Where(t => t != null);
            }
            catch (Exception ex)
            {
                s_log.LogError("Could not load " + Path.GetFileName(file) + ": " + ex.Message);
                return Type.EmptyTypes;
            }
        }

        // An assembly already loaded by name, otherwise one of that name in the plug-in folder.
        private static Assembly Resolve(object sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name).Name;
            return Load(name, Path.Combine(Paths.PluginPath, name + ".dll"));
        }

        // The assembly of that name if it is loaded already, else the file's, if there is one.
        private static Assembly Load(string name, string file)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? (File.Exists(file) ? Assembly.LoadFrom(file) : null);
        }
    }
}
