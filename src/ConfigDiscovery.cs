/*
 * Builds the list of plugins and their settings shown in the configuration panel. Discover returns
 * a cached list, rebuilt after InvalidateCache or when the hide-self or show-advanced setting
 * changes. A rebuild walks every loaded plugin and gathers its own Config, files reachable through
 * fields of its class hierarchy, and files held in static fields elsewhere in its assembly. It
 * then groups the browsable entries into sorted sections. While mapping assembly files it also
 * records, per file, a static getValues method that RefreshRuntimeValues invokes after a local
 * save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;

namespace TorsaZo
{
    internal static class ConfigDiscovery
    {
        // Keys we store in the shared cfg but must never render in any view.
        private static readonly HashSet<string> HiddenConfigKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            TorsaZoPlugin.LastSelectedModGuidKey,
            "ShowMenuButton"
        };

        /// <summary>
        /// Set the first time a hidden key is skipped in this plugin's own files, so the
        /// informational log line is written at most once, not on every rebuild.
        /// </summary>
        private static bool _loggedHiddenKeyFilter;

        // ---- Discovery cache ----
        // Discover() walks every loaded plugin and clones the whole config tree, then sorts it all (LINQ).
        // Doing that on every keystroke/scroll of the live search field is the main GUI lag source, and the
        // plugin set barely ever changes. Recompute only when invalidated (rescan) or when the known
        // inputs that change the result (the two visibility settings) change.
        private static List<DiscoveredPlugin> _cache;
        /// <summary>
        /// True while _cache holds a finished build; InvalidateCache clears it and Discover sets it
        /// after each rebuild.
        /// </summary>
        private static bool _cacheValid;
        /// <summary>
        /// The hide-self and show-advanced values the cached list was built with. Discover compares
        /// them with the current settings and rebuilds on any mismatch, since both change which
        /// plugins and entries appear.
        /// </summary>
        private static bool _cachedHideSelf;
        private static bool _cachedShowAdvanced;

        /// <summary>
        /// Forces the next Discover call to rebuild. RuntimeRefreshers is left as it is; a rebuild
        /// overwrites the mappings for files it finds again.
        /// </summary>
        internal static void InvalidateCache()
        {
            _cacheValid = false;
            _cache = null;
        }

        /// <summary>
        /// Null or empty keys are never hidden, and matching ignores case, so a hidden key spelled
        /// with different capitals is still hidden.
        /// </summary>
        internal static bool IsHiddenConfigKey(string key)
        {
            return !string.IsNullOrEmpty(key) && HiddenConfigKeys.Contains(key);
        }

        /// <summary>
        /// Render-time filter: an entry with no definition is not drawn, and neither is one whose
        /// key is in HiddenConfigKeys.
        /// </summary>
        internal static bool ShouldRenderEntry(ConfigEntryBase entry)
        {
            if (entry?.Definition == null) return false;
            return !IsHiddenConfigKey(entry.Definition.Key);
        }

        // Scans every loaded plugin and collects every .cfg it uses, so mods that keep their
        // settings in a *second* file still get a panel. Sections of all those files become
        // tabs of the same panel.
        internal static List<DiscoveredPlugin> Discover()
        {
            // A missing setting object counts as false here, so a call made before those settings
            // exist still works and caches under false/false.
            bool hideSelf = TorsaZoPlugin.HideSelfFromList != null && TorsaZoPlugin.HideSelfFromList.Value;
            bool showAdvanced = TorsaZoPlugin.ShowAdvancedSettings != null && TorsaZoPlugin.ShowAdvancedSettings.Value;
            // On a hit the same list object is returned every time, so any change a caller makes
            // to it stays in the cache until the next rebuild.
            if (_cacheValid && _cache != null && _cachedHideSelf == hideSelf && _cachedShowAdvanced == showAdvanced)
                return _cache;

            // If enumerating plugins fails, DiscoverUncached returns an empty list, and it is
            // cached like any other result until invalidation or a toggle change.
            List<DiscoveredPlugin> result = DiscoverUncached();
            _cache = result;
            _cacheValid = true;
            _cachedHideSelf = hideSelf;
            _cachedShowAdvanced = showAdvanced;
            return result;
        }

        private static List<DiscoveredPlugin> DiscoverUncached()
        {
            var results = new List<DiscoveredPlugin>();
            List<KeyValuePair<string, PluginInfo>> infos;
            // Holds every plugin's own Config, compared by reference. It is filled before any
            // plugin is processed, so a field in one plugin that points at another plugin's main
            // file does not pull that file into the wrong panel.
            var builtInConfigs = new HashSet<ConfigFile>(ReferenceComparer<ConfigFile>.Instance);
            Dictionary<BaseUnityPlugin, List<ConfigFile>> assemblyConfigs;
            try
            {
                // Plugins without metadata are dropped. The rest are sorted case-insensitively by
                // name, falling back to GUID and then to the dictionary key, and this becomes the
                // order of the returned list.
                infos = Chainloader.PluginInfos
                    .Where(p => p.Value?.Metadata != null)
                    .OrderBy(p => p.Value.Metadata.Name ?? p.Value.Metadata.GUID ?? p.Key ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning("ConfigDiscovery: failed to enumerate plugins: " + ex.Message);
                return results;
            }

            foreach (KeyValuePair<string, PluginInfo> kv in infos)
            {
                // Reading Instance or Config may throw for a plugin in a bad state; such a plugin
                // then contributes no built-in file.
                try
                {
                    ConfigFile pluginConfig = kv.Value?.Instance?.Config;
                    if (pluginConfig != null) builtInConfigs.Add(pluginConfig);
                }
                catch
                {
                }
            }

            // The assembly-wide static scan runs once for all plugins, using the complete built-in
            // set from the pass above.
            assemblyConfigs = MapAssemblyConfigFiles(infos, builtInConfigs);
            foreach (KeyValuePair<string, PluginInfo> kv in infos)
            {
                PluginInfo info = kv.Value;
                string guidForLog = kv.Key ?? "(unknown)";
                try
                {
                    if (info?.Metadata == null) continue;
                    // Once metadata is known, the log label becomes Name (GUID), or the GUID alone
                    // when the name is empty.
                    guidForLog = string.IsNullOrEmpty(info.Metadata.Name)
                        ? (info.Metadata.GUID ?? kv.Key ?? "(unknown)")
                        : info.Metadata.Name + " (" + info.Metadata.GUID + ")";

                    BaseUnityPlugin plugin = info.Instance;
                    if (plugin == null) continue;
                    // This plugin's own panel is skipped while the hide-self setting is on,
                    // matched by exact GUID.
                    if (TorsaZoPlugin.HideSelfFromList.Value && info.Metadata.GUID == TorsaZoPlugin.GUID)
                        continue;

                    // The list starts with the plugin's own Config, followed by files from its
                    // instance and static fields. Files found by the assembly scan are appended
                    // next, skipping any already present.
                    List<ConfigFile> configFiles = CollectConfigFiles(plugin, builtInConfigs);
                    // Add every cfg this plugin's assembly holds in static fields.
                    List<ConfigFile> extraConfigs;
                    if (assemblyConfigs.TryGetValue(plugin, out extraConfigs))
                    {
                        foreach (ConfigFile extra in extraConfigs)
                            if (!configFiles.Contains(extra)) configFiles.Add(extra);
                    }
                    // A plugin with no reachable config file gets no panel.
                    if (configFiles.Count == 0) continue;

                    // Sections from all of the plugin's files are merged by name, ignoring case.
                    // General in one file and general in another become one tab, which keeps the
                    // first spelling seen.
                    var sectionsByName = new Dictionary<string, DiscoveredSection>(StringComparer.OrdinalIgnoreCase);
                    var seenEntries = new HashSet<ConfigEntryBase>(ReferenceComparer<ConfigEntryBase>.Instance);
                    foreach (ConfigFile cf in configFiles)
                    {
                        foreach (ConfigDefinition def in cf.Keys)
                        {
                            if (def == null) continue;
                            // Hidden keys are skipped before the entry is fetched; the one-time
                            // log fires only while this plugin itself is being processed.
                            if (IsHiddenConfigKey(def.Key))
                            {
                                if (!_loggedHiddenKeyFilter && info.Metadata.GUID == TorsaZoPlugin.GUID)
                                {
                                    _loggedHiddenKeyFilter = true;
                                    TorsaZoPlugin.Log.LogInfo("ConfigDiscovery: hiding internal key '" + def.Key + "' from UI (still stored in cfg).");
                                }
                                continue;
                            }
                            ConfigEntryBase entry = cf[def];
                            if (entry?.Definition == null) continue;
                            // A plugin may expose one file through several ConfigFile instances; dedup by entry.
                            if (!seenEntries.Add(entry)) continue;
                            // A filtered entry never reaches the section lookup, so a section
                            // whose entries are all filtered creates no empty tab.
                            if (!IsBrowsable(entry)) continue;
                            // Entries with no section name are grouped under the empty string.
                            string secName = def.Section ?? string.Empty;
                            DiscoveredSection sec;
                            if (!sectionsByName.TryGetValue(secName, out sec))
                            {
                                sec = new DiscoveredSection { Name = secName };
                                sectionsByName[secName] = sec;
                            }
                            sec.Entries.Add(entry);
                        }
                    }

                    // When every entry was hidden or filtered out, the plugin is dropped from the
                    // list.
                    if (sectionsByName.Count == 0) continue;

                    // Name falls back to the GUID, then the dictionary key, then Unknown; a
                    // missing version becomes an empty string.
                    var dp = new DiscoveredPlugin
                    {
                        Guid = info.Metadata.GUID ?? kv.Key ?? string.Empty,
                        Name = info.Metadata.Name ?? info.Metadata.GUID ?? kv.Key ?? "Unknown",
                        Version = info.Metadata.Version != null ? info.Metadata.Version.ToString() : string.Empty,
                        Plugin = plugin
                    };

                    // Sections that contain binding settings come first, then "General", then the rest by name.
                    foreach (DiscoveredSection sec in sectionsByName.Values
                        .OrderByDescending(SectionHasBinding)
                        .ThenByDescending(s => string.Equals(s.Name, "General", StringComparison.OrdinalIgnoreCase))
                        .ThenBy(s => s.Name ?? string.Empty, StringComparer.OrdinalIgnoreCase))
                    {
                        // Within a section, bindings come first, then larger Order values, then
                        // keys alphabetically ignoring case. Example: Speed (Order 5), Alpha (no
                        // Order, counted as 0) and Zoom (Order 10) sort as Zoom, Speed, Alpha. A
                        // negative Order sorts after untagged entries.
                        sec.Entries = sec.Entries
                            .OrderByDescending(ClientLocalBindings.IsBinding)
                            .ThenByDescending(GetOrder)
                            .ThenBy(e => e.Definition?.Key ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        // Sections are added in sorted order. Example: Visuals, General and a Keys
                        // section holding a binding end up as Keys, General, Visuals.
                        dp.Sections.Add(sec);
                    }

                    results.Add(dp);
                }
                catch (Exception ex)
                {
                    // A failure inside one plugin skips only that plugin; the others are still
                    // listed.
                    TorsaZoPlugin.Log.LogWarning("ConfigDiscovery: skipped plugin '" + guidForLog + "': " + ex.Message);
                }
            }

            return results;
        }

        // Gathers all ConfigFiles a plugin can reach: Config plus every declared field that is
        // a ConfigFile or a ConfigEntryBase (declared-only scan walks the plugin's class hierarchy).
        // Files that are another plugin's own Config are excluded.
        private static List<ConfigFile> CollectConfigFiles(BaseUnityPlugin plugin, HashSet<ConfigFile> builtInConfigs)
        {
            var files = new List<ConfigFile>();
            var seen = new HashSet<ConfigFile>(ReferenceComparer<ConfigFile>.Instance);

            ConfigFile cfg = plugin.Config;
            // The plugin's own Config is added without the built-in check, because it is itself in
            // that set.
            if (cfg != null && seen.Add(cfg)) files.Add(cfg);

            // Walks from the concrete class up to, but not including, BaseUnityPlugin. With
            // DeclaredOnly, each level yields only its own fields, so private fields of
            // intermediate base classes are found and BaseUnityPlugin's own fields are never read.
            for (Type t = plugin.GetType(); t != null && t != typeof(BaseUnityPlugin); t = t.BaseType)
            {
                FieldInfo[] fields;
                try
                {
                    fields = t.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                }
                catch
                {
                    // A type whose fields cannot be listed is skipped, and the loop still moves on
                    // to its base type.
                    continue;
                }

                foreach (FieldInfo fi in fields)
                {
                    ConfigFile f = null;
                    try
                    {
                        // Static fields are read with a null target, instance fields from this
                        // plugin object.
                        object target = fi.IsStatic ? null : plugin;
                        // Only fields whose declared type is ConfigFile or ConfigEntryBase (or
                        // derived) count; an entry field contributes the file that owns it. A
                        // field declared as object is not inspected even if it holds a config.
                        if (typeof(ConfigFile).IsAssignableFrom(fi.FieldType))
                            f = fi.GetValue(target) as ConfigFile;
                        else if (typeof(ConfigEntryBase).IsAssignableFrom(fi.FieldType))
                            f = (fi.GetValue(target) as ConfigEntryBase)?.ConfigFile;
                    }
                    catch
                    {
                        continue;
                    }
                    // Files that are some plugin's main Config, this plugin's included, are
                    // skipped here; repeats are dropped by reference.
                    if (f == null || builtInConfigs.Contains(f)) continue;
                    if (seen.Add(f)) files.Add(f);
                }
            }

            return files;
        }

        // Scans the statically declared ConfigFile / ConfigEntry fields of every loaded plugin *assembly*
        // and maps them back onto a plugin. This catches mods that keep a configuration object as a
        // static field outside the plugin class, which the instance scan above never sees.
        private static Dictionary<BaseUnityPlugin, List<ConfigFile>> MapAssemblyConfigFiles(IEnumerable<KeyValuePair<string, PluginInfo>> plugins, HashSet<ConfigFile> builtInConfigs)
        {
            // Keyed by plugin identity through ReferenceComparer, so Unity's own object equality
            // plays no part.
            var result = new Dictionary<BaseUnityPlugin, List<ConfigFile>>(ReferenceComparer<BaseUnityPlugin>.Instance);
            // Groups plugin instances by the assembly that defines their class, so an assembly
            // holding several plugins is scanned only once.
            var byAssembly = new Dictionary<Assembly, List<BaseUnityPlugin>>();

            foreach (KeyValuePair<string, PluginInfo> kv in plugins)
            {
                BaseUnityPlugin plugin;
                try { plugin = kv.Value?.Instance; } catch { continue; }
                if (plugin == null) continue;

                Assembly asm = plugin.GetType().Assembly;
                List<BaseUnityPlugin> owners;
                if (!byAssembly.TryGetValue(asm, out owners)) { owners = new List<BaseUnityPlugin>(); byAssembly[asm] = owners; }
                owners.Add(plugin);
            }

            foreach (KeyValuePair<Assembly, List<BaseUnityPlugin>> group in byAssembly)
            {
                List<ConfigFile> files;
                // A scan failure is logged, and only that assembly's files are lost.
                try { files = ScanAssemblyStaticConfigFiles(group.Key); }
                catch (Exception ex)
                {
                    TorsaZoPlugin.Log.LogWarning("ConfigDiscovery: failed to scan " + group.Key.GetName().Name + ": " + ex.Message);
                    continue;
                }
                if (files.Count == 0) continue;

                // The getValues lookup is lazy: it happens at most once per assembly, and only
                // after one of its files has been given an owner.
                MethodInfo refresher = null;
                bool refresherResolved = false;
                foreach (ConfigFile cf in files)
                {
                    // Main Config files already belong to their own plugin and are not attached a
                    // second time.
                    if (builtInConfigs.Contains(cf)) continue;
                    // One plugin per assembly: route straight to it. With several, match by file name; if
                    // still ambiguous, leave the file unowned rather than guessing.
                    BaseUnityPlugin owner = group.Value.Count == 1 ? group.Value[0] : MatchOwnerByFileName(group.Value, cf);
                    // A file with no clear owner is not shown and gets no refresher.
                    if (owner == null) continue;

                    List<ConfigFile> list;
                    if (!result.TryGetValue(owner, out list)) { list = new List<ConfigFile>(); result[owner] = list; }
                    if (!list.Contains(cf)) list.Add(cf);

                    if (!refresherResolved)
                    {
                        refresher = FindRuntimeRefresher(group.Key);
                        refresherResolved = true;
                    }
                    // Each attributed file is mapped to its assembly's refresher under the same
                    // lock RefreshRuntimeValues reads with. A later rebuild overwrites the mapping
                    // for the same file.
                    if (refresher != null)
                        lock (RuntimeRefreshers) RuntimeRefreshers[cf] = refresher;
                }
            }

            return result;
        }

        // Every ConfigFile reachable through a static ConfigFile / ConfigEntryBase field of a
        // non-plugin, non-generated type in the assembly.
        private static List<ConfigFile> ScanAssemblyStaticConfigFiles(Assembly assembly)
        {
            var files = new List<ConfigFile>();
            var seen = new HashSet<ConfigFile>(ReferenceComparer<ConfigFile>.Instance);

            foreach (Type t in GetLoadableTypes(assembly))
            {
                FieldInfo[] fields;
                try
                {
                    // Skips three kinds of type. Open generic types are skipped because their
                    // static fields cannot be read. Plugin classes are skipped because
                    // CollectConfigFiles already covers them per instance. Types marked
                    // compiler-generated are also skipped.
                    if (t == null || t.ContainsGenericParameters
                        || typeof(BaseUnityPlugin).IsAssignableFrom(t)
                        || t.IsDefined(typeof(CompilerGeneratedAttribute), false))
                        continue;
                    // Only static fields are read, since instance fields of non-plugin types have
                    // no object to read from.
                    fields = t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                }
                catch
                {
                    continue;
                }

                foreach (FieldInfo fi in fields)
                {
                    ConfigFile f = null;
                    try
                    {
                        if (typeof(ConfigFile).IsAssignableFrom(fi.FieldType))
                            f = fi.GetValue(null) as ConfigFile;
                        else if (typeof(ConfigEntryBase).IsAssignableFrom(fi.FieldType))
                            f = (fi.GetValue(null) as ConfigEntryBase)?.ConfigFile;
                    }
                    catch
                    {
                        continue;
                    }
                    // Deduplicated by reference, kept in the order the fields were found.
                    if (f != null && seen.Add(f)) files.Add(f);
                }
            }

            return files;
        }

        private static IEnumerable<Type> GetLoadableTypes(Assembly assembly)
        {
            // When some types fail to load, the ones that did load are still returned. Any other
            // failure yields no types, so that assembly contributes nothing.
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
            catch
            {
                return Array.Empty<Type>();
            }
        }

        // File name is normally the owner's Name or GUID.
        private static BaseUnityPlugin MatchOwnerByFileName(List<BaseUnityPlugin> owners, ConfigFile file)
        {
            string fileName;
            // A path that cannot be parsed leaves the file unowned.
            try { fileName = System.IO.Path.GetFileNameWithoutExtension(file.ConfigFilePath) ?? string.Empty; }
            catch { return null; }

            // An exact match on Name or GUID wins at once. Otherwise the first owner in list order
            // whose non-empty Name appears inside the file name is kept. Example: MyMod.Extra.cfg
            // gives MyMod.Extra; owners named Other and MyMod give no exact match, so MyMod is
            // chosen by containment.
            BaseUnityPlugin containsMatch = null;
            foreach (BaseUnityPlugin owner in owners)
            {
                BepInPlugin meta = owner.Info?.Metadata;
                if (meta == null) continue;
                if (string.Equals(fileName, meta.Name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(fileName, meta.GUID, StringComparison.OrdinalIgnoreCase))
                    return owner;
                if (containsMatch == null && !string.IsNullOrEmpty(meta.Name)
                    && fileName.IndexOf(meta.Name, StringComparison.OrdinalIgnoreCase) >= 0)
                    containsMatch = owner;
            }
            return containsMatch;
        }

        // Optional cooperation hook: a plugin assembly may expose a parameterless static `getValues()`
        // to re-read its statics after one of its files was changed here. If the assembly declares
        // more than one, none is used.
        private static readonly Dictionary<ConfigFile, MethodInfo> RuntimeRefreshers = new Dictionary<ConfigFile, MethodInfo>(ReferenceComparer<ConfigFile>.Instance);

        /// <summary>
        /// Searches every loadable type for a static, parameterless method named exactly getValues,
        /// matched case-sensitively with any return type. DeclaredOnly means each method is found
        /// only on the type that declares it. Types that throw during lookup are skipped.
        /// </summary>
        private static MethodInfo FindRuntimeRefresher(Assembly assembly)
        {
            MethodInfo refresher = null;
            foreach (Type t in GetLoadableTypes(assembly))
            {
                MethodInfo m;
                try
                {
                    if (t == null || t.ContainsGenericParameters) continue;
                    m = t.GetMethod("getValues", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                catch
                {
                    continue;
                }
                if (m == null) continue;
                if (refresher != null) return null;
                refresher = m;
            }
            return refresher;
        }

        /// <summary>
        /// Called from ConfigApply after a save. Only files attributed during assembly mapping have
        /// a refresher; for any other file this returns without doing anything.
        /// </summary>
        internal static void RefreshRuntimeValues(ConfigFile file)
        {
            if (file == null) return;
            MethodInfo refresher;
            lock (RuntimeRefreshers)
            {
                // The lookup runs under the lock, but the method is invoked after the lock is
                // released, so plugin code never runs while it is held.
                if (!RuntimeRefreshers.TryGetValue(file, out refresher)) return;
            }
            try
            {
                // The method is static and parameterless, so both the target and the argument
                // array are null.
                refresher.Invoke(null, null);
            }
            catch (Exception ex)
            {
                // Reflection wraps the called method's exception in a TargetInvocationException,
                // so the inner message is logged when present.
                TorsaZoPlugin.Log.LogWarning("ConfigDiscovery: " + refresher.DeclaringType?.FullName + "." + refresher.Name + " failed: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }

        // Hides non-browsable settings, and advanced settings unless the user opted into advanced settings.
        private static bool IsBrowsable(ConfigEntryBase entry)
        {
            // Tags are checked in turn and the first one that hides the entry decides. A null
            // Browsable or IsAdvanced has no effect, so an entry with no tags, or only neutral
            // tags, stays visible.
            if (entry?.Definition == null) return false;
            if (IsHiddenConfigKey(entry.Definition.Key)) return false;
            object[] tags = entry.Description?.Tags;
            if (tags == null) return true;

            for (int i = 0; i < tags.Length; i++)
            {
                object tag = tags[i];
                if (tag == null) continue;

                var typed = tag as ConfigurationManagerAttributes;
                if (typed != null)
                {
                    if (typed.Browsable.HasValue && !typed.Browsable.Value) return false;
                    // Because the result depends on the show-advanced setting, Discover's cache is
                    // keyed on that value.
                    if (typed.IsAdvanced.HasValue && typed.IsAdvanced.Value && !TorsaZoPlugin.ShowAdvancedSettings.Value)
                        return false;
                }
                else
                {
                    // Other plugins carry their own ConfigurationManagerAttributes copy: fields or properties.
                    if (ConfigEntryAccess.GetNullableBoolMember(tag, "Browsable") == false) return false;
                    // Comparing the bool? result with true or false means a null result leaves the
                    // entry visible.
                    if (ConfigEntryAccess.GetNullableBoolMember(tag, "IsAdvanced") == true && !TorsaZoPlugin.ShowAdvancedSettings.Value) return false;
                }
            }
            return true;
        }

        // A section is "the key-binding section" if any of its entries is a binding (keyboard shortcut or
        // KeyCode); such sections are put at the top of the tab.
        private static bool SectionHasBinding(DiscoveredSection section)
        {
            // A null section or entry list counts as having no binding. A single binding entry is
            // enough to move the whole section to the front.
            if (section?.Entries == null) return false;
            for (int i = 0; i < section.Entries.Count; i++)
            {
                if (ClientLocalBindings.IsBinding(section.Entries[i])) return true;
            }
            return false;
        }

        // ---- Attribute reading (supports any duck-typed attribute exposing Order/DispName as ints/string) ----

        private static int GetOrder(ConfigEntryBase entry)
        {
            // The first tag with a set Order decides; no tags, or none with a value, give 0.
            // Look-alike tags are read through a property first, then a field, and only when the
            // member is exactly int?, so a plain int Order is ignored. Example: tags with Order
            // null and then Order 3 yield 3.
            object[] tags = entry?.Description?.Tags;
            if (tags == null) return 0;

            for (int i = 0; i < tags.Length; i++)
            {
                object tag = tags[i];
                var typed = tag as ConfigurationManagerAttributes;
                if (typed != null && typed.Order.HasValue) return typed.Order.Value;

                // The null-conditional keeps a null tag from throwing; such a tag has no member
                // and is passed over.
                PropertyInfo prop = tag?.GetType().GetProperty("Order", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (prop != null && prop.PropertyType == typeof(int?))
                {
                    int? v = (int?)prop.GetValue(tag, null);
                    if (v.HasValue) return v.Value;
                }
                FieldInfo field = tag?.GetType().GetField("Order", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(int?))
                {
                    int? v = (int?)field.GetValue(tag);
                    if (v.HasValue) return v.Value;
                }
            }
            return 0;
        }

        internal static string GetDisplayName(ConfigEntryBase entry)
        {
            // Searches the same way as GetOrder but for a non-empty string DispName, and an empty
            // name falls through to the next tag. With no name found, the setting's key is shown,
            // or an empty string when the entry has no definition.
            object[] tags = entry?.Description?.Tags;
            if (tags != null)
            {
                for (int i = 0; i < tags.Length; i++)
                {
                    var typed = tags[i] as ConfigurationManagerAttributes;
                    if (typed != null && !string.IsNullOrEmpty(typed.DispName)) return typed.DispName;

                    PropertyInfo prop = tags[i]?.GetType().GetProperty("DispName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (prop != null && prop.PropertyType == typeof(string))
                    {
                        string v = prop.GetValue(tags[i], null) as string;
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                    FieldInfo field = tags[i]?.GetType().GetField("DispName", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (field != null && field.FieldType == typeof(string))
                    {
                        string v = field.GetValue(tags[i]) as string;
                        if (!string.IsNullOrEmpty(v)) return v;
                    }
                }
            }
            return entry?.Definition?.Key ?? string.Empty;
        }

        /// <summary>
        /// Identity comparison for the sets and dictionary keys above. RuntimeHelpers.GetHashCode
        /// ignores any Equals or GetHashCode override, so two distinct config files, entries or
        /// plugins are never treated as one.
        /// </summary>
        private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
        {
            internal static readonly ReferenceComparer<T> Instance = new ReferenceComparer<T>();
            public bool Equals(T x, T y)
            {
                return ReferenceEquals(x, y);
            }

            public int GetHashCode(T obj)
            {
                return RuntimeHelpers.GetHashCode(obj);
            }
        }
    }
}
