// Stand-in for BepInEx 5 (BepInEx.Bootstrap): the chainloader that finds the plugins and creates each one on its
// own GameObject. The host calls Start.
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
        // The PluginInfo the chainloader is creating a component for; BaseUnityPlugin's constructor takes it.
        [ThreadStatic] private static PluginInfo _pending;
        [ThreadStatic] private static Type _pendingType;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Host part: loads every *.dll under pluginDirectory plus the given assemblies, then creates each plugin.
        public static void Start(string pluginDirectory, params Assembly[] alsoLoad)
        {
            ManualLogSource log = InternalLog.Source;
            var assemblies = new List<Assembly>();
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (Assembly assembly in alsoLoad ?? Array.Empty<Assembly>())
            {
                if (assembly != null && names.Add(assembly.GetName().Name))
                    assemblies.Add(assembly);
            }

            if (!string.IsNullOrEmpty(pluginDirectory) && Directory.Exists(pluginDirectory))
            {
                string[] files = Directory.GetFiles(pluginDirectory, "*.dll", SearchOption.AllDirectories);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    try
                    {
                        string name = AssemblyName.GetAssemblyName(file).Name;
                        if (names.Contains(name))
                            continue;
                        // An assembly the program already has (BepInEx, UnityEngine, ... copied next to a plugin)
                        // is not loaded a second time.
                        Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                            .FirstOrDefault(a => string.Equals(a.GetName().Name, name, StringComparison.OrdinalIgnoreCase));
                        if (assembly == null && IsPlatformAssembly(name))
                            assembly = Assembly.Load(new AssemblyName(name));
                        if (assembly == null)
                            assembly = Assembly.LoadFrom(file);
                        names.Add(name);
                        assemblies.Add(assembly);
                    }
                    catch (Exception e)
                    {
                        // Not a .NET assembly, or it cannot be loaded: skip it.
                        log.LogDebug("Skipping " + file + ": " + e.Message);
                    }
                }
            }

            var found = new List<(Type Type, PluginInfo Info)>();
            var guids = new HashSet<string>(PluginInfos.Keys);
            foreach (Assembly assembly in assemblies)
            {
                foreach (Type type in LoadableTypes(assembly))
                {
                    BepInPlugin metadata;
                    try
                    {
                        if (!type.IsClass || type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type))
                            continue;
                        metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin), false);
                    }
                    catch
                    {
                        continue;
                    }
                    if (metadata == null)
                        continue;
                    var info = new PluginInfo { Metadata = metadata, Location = SafeLocation(assembly) };
                    if (string.IsNullOrEmpty(metadata.GUID))
                    {
                        log.LogWarning($"Skipping [{info}] because it has no GUID.");
                        continue;
                    }
                    // Here the first plugin found with a GUID wins; BepInEx keeps the highest
                    // version among plugins sharing a GUID.
                    if (!guids.Add(metadata.GUID))
                    {
                        log.LogWarning($"Skipping [{info}] because a plugin with the same GUID ({metadata.GUID}) is already loaded.");
                        continue;
                    }
                    found.Add((type, info));
                }
            }

            // Plugins are created in file and type order here. BepInEx sorts them by their
            // BepInDependency attributes and skips a plugin whose hard dependency is absent, and
            // this stub reads neither those attributes nor BepInProcess.
            foreach (var (type, info) in found)
            {
                PluginInfos[info.Metadata.GUID] = info;
                log.LogInfo($"Loading [{info}]");
                try
                {
                    _pending = info;
                    _pendingType = type;
                    // Each plugin gets its own GameObject named by its GUID; BepInEx 5 adds every
                    // plugin to one shared manager GameObject.
                    var gameObject = new GameObject(info.Metadata.GUID);
                    var plugin = (BaseUnityPlugin)gameObject.AddComponent(type);
                    if (plugin == null)
                        throw new InvalidOperationException("AddComponent returned no component.");
                    info.Instance = plugin;
                }
                catch (Exception e)
                {
                    while (e is TargetInvocationException && e.InnerException != null)
                        e = e.InnerException;
                    log.LogError($"Error loading [{info}]: {e}");
                    PluginInfos.Remove(info.Metadata.GUID);
                }
                finally
                {
                    _pending = null;
                    _pendingType = null;
                }
            }

            log.LogMessage("Chainloader startup complete");
        }

        internal static PluginInfo TakePending(Type pluginType)
        {
            if (_pending == null || _pendingType != pluginType)
                return null;
            PluginInfo info = _pending;
            _pending = null;
            _pendingType = null;
            return info;
        }

        // True when the program's own dependencies (the default load context's list) include the assembly.
        private static bool IsPlatformAssembly(string name)
        {
            if (!(AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES") is string list))
                return false;
            return list.Split(Path.PathSeparator).Any(path =>
                string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase));
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
            catch
            {
                return Array.Empty<Type>();
            }
        }

        private static string SafeLocation(Assembly assembly)
        {
            try { return assembly.Location; }
            catch { return string.Empty; }
        }
    }
}
