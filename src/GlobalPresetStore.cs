/*
 * Keeps the global presets in memory and in one file in PresetStore's folder. Each preset maps a
 * plugin GUID joined with PresetStore's entry key to a serialized value. Every internal method
 * first reaches EnsureLoaded, which parses the file once. SetActive, SetMeta, Delete, Capture and
 * Apply then call WriteAndNotify, which rewrites the whole file and raises Changed. Capture
 * snapshots the current values of every discovered plugin's entries, Apply writes them back, and
 * IsModified compares the live values against a slot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx.Configuration;

namespace TorsaZo
{
    // Presets that cover every supported mod's settings at once. They share
    // PresetStore's slot format (1..5) and mirror its capture/apply rules, but store
    // all mods in one file instead of one file per mod.
    internal static class GlobalPresetStore
    {
        internal const int SlotCount = PresetStore.SlotCount;

        /// <summary>
        /// Raised after every write. Exceptions thrown by listeners are logged and not passed back
        /// to the caller.
        /// </summary>
        internal static event Action Changed;

        // Loaded lazily and then kept in memory.
        private static readonly Dictionary<string, string>[] Slots = new Dictionary<string, string>[SlotCount + 1];
        /// <summary>
        /// Names and Descs are sized SlotCount + 1 like Slots, so a slot number indexes them
        /// directly. Write only visits indexes 1..SlotCount.
        /// </summary>
        private static readonly string[] Names = new string[SlotCount + 1];
        private static readonly string[] Descs = new string[SlotCount + 1];
        /// <summary>
        /// Set before the file is read, so a failed or partial read is never retried.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Zero means no preset is active. It is set by SetActive with an invalid slot, by deleting
        /// the active slot, or by an unparsable active= line.
        /// </summary>
        private static int _active;

        private const string FileName = "_Global.txt";

        internal static int GetActive()
        {
            EnsureLoaded();
            return _active;
        }

        internal static void SetActive(int slot)
        {
            EnsureLoaded();
            // An invalid slot clears the active preset instead of being rejected, and the file is
            // still rewritten.
            _active = PresetStore.IsValidSlot(slot) ? slot : 0;
            WriteAndNotify();
        }

        internal static bool HasSlot(int slot)
        {
            EnsureLoaded();
            return PresetStore.IsValidSlot(slot) && Slots[slot] != null;
        }

        internal static string GetName(int slot)
        {
            EnsureLoaded();
            return PresetStore.IsValidSlot(slot) ? Names[slot] : null;
        }

        internal static string GetDescription(int slot)
        {
            EnsureLoaded();
            return PresetStore.IsValidSlot(slot) ? Descs[slot] : null;
        }

        internal static string DisplayName(int slot)
        {
            var name = GetName(slot);
            return string.IsNullOrWhiteSpace(name) ? "Preset " + slot : name;
        }

        internal static void SetMeta(int slot, string name, string description)
        {
            EnsureLoaded();
            if (!PresetStore.IsValidSlot(slot)) return;
            Names[slot] = PresetStore.CleanMeta(name, PresetStore.NameMaxLength);
            Descs[slot] = PresetStore.CleanMeta(description, PresetStore.DescriptionMaxLength);
            WriteAndNotify();
        }

        internal static void Delete(int slot)
        {
            EnsureLoaded();
            if (!PresetStore.IsValidSlot(slot)) return;
            Slots[slot] = null;
            // Labels survive only when KeepGlobalPresetLabel exists and is true; a null config
            // entry counts as not keeping them.
            if (TorsaZoPlugin.KeepGlobalPresetLabel?.Value != true)
            {
                Names[slot] = null;
                Descs[slot] = null;
            }
            if (_active == slot) _active = 0;
            WriteAndNotify();
            TorsaZoPlugin.Log.LogInfo("Deleted global preset " + slot + ".");
        }

        internal static void Capture(int slot)
        {
            EnsureLoaded();
            if (!PresetStore.IsValidSlot(slot)) return;

            var snapshot = new Dictionary<string, string>(StringComparer.Ordinal);
            var dirtyFiles = new HashSet<ConfigFile>();
            var plugins = ConfigDiscovery.Discover();
            for (int p = 0; p < plugins.Count; p++)
            {
                var plugin = plugins[p];
                foreach (var entry in PresetStore.EnumerateEntries(plugin))
                {
                    try
                    {
                        // A null serialized value is stored as an empty string, matching the way
                        // IsModified reads live values.
                        snapshot[KeyFor(plugin, entry)] = entry.GetSerializedValue() ?? string.Empty;
                        if (entry.ConfigFile != null) dirtyFiles.Add(entry.ConfigFile);
                    }
                    catch (Exception ex)
                    {
                        // A failing entry is skipped and the rest are still captured. Its file is
                        // not added by that entry, because the Add comes after the read.
                        TorsaZoPlugin.Log.LogWarning("Global preset capture skipped " + entry.Definition + ": " + ex.Message);
                    }
                }
            }

            // Persist the captured files' live values before storing the slot.
            foreach (var file in dirtyFiles)
            {
                try { file.Save(); }
                catch (Exception ex) { TorsaZoPlugin.Log.LogWarning("Failed to save config: " + ex.Message); }
            }

            // The slot is replaced as a whole, so entries that are no longer discovered are
            // dropped from it.
            Slots[slot] = snapshot;
            _active = slot;
            WriteAndNotify();
            TorsaZoPlugin.Log.LogInfo("Saved " + snapshot.Count + " setting(s) from " + plugins.Count + " mod(s) to global preset " + slot + ".");
        }

        internal static void Apply(int slot)
        {
            EnsureLoaded();
            // A missing slot returns without changing the active preset or writing anything.
            if (!HasSlot(slot)) return;
            var snapshot = Slots[slot];

            // Saving is suspended per file while values are set, and each file is
            // written once at the end.
            var savedFiles = new Dictionary<ConfigFile, bool>();
            int applied = 0;
            try
            {
                var plugins = ConfigDiscovery.Discover();
                for (int p = 0; p < plugins.Count; p++)
                {
                    var plugin = plugins[p];
                    foreach (var entry in PresetStore.EnumerateEntries(plugin))
                    {
                        string serialized;
                        // Entries absent from the snapshot are left untouched. Snapshot keys for
                        // plugins that are not currently discovered are ignored.
                        if (!snapshot.TryGetValue(KeyFor(plugin, entry), out serialized)) continue;
                        var file = entry.ConfigFile;
                        if (file != null && !savedFiles.ContainsKey(file))
                        {
                            // The original SaveOnConfigSet is recorded the first time a file is
                            // seen. This only happens for files with at least one matched entry,
                            // so other files are neither touched nor saved.
                            savedFiles[file] = file.SaveOnConfigSet;
                            file.SaveOnConfigSet = false;
                        }
                        try
                        {
                            // Skip values that are unchanged.
                            if (!string.Equals(entry.GetSerializedValue(), serialized, StringComparison.Ordinal))
                                entry.SetSerializedValue(serialized);
                            // Counts every matched entry, including unchanged ones, so the log
                            // reports matches and not actual changes.
                            applied++;
                        }
                        catch (Exception ex)
                        {
                            TorsaZoPlugin.Log.LogWarning("Global preset apply skipped " + entry.Definition + ": " + ex.Message);
                        }
                    }
                }
            }
            finally
            {
                // Runs even if discovery or enumeration throws, so each file's SaveOnConfigSet is
                // restored. Each file is then saved once and its runtime values refreshed.
                foreach (var kv in savedFiles)
                {
                    kv.Key.SaveOnConfigSet = kv.Value;
                    try { kv.Key.Save(); }
                    catch (Exception ex) { TorsaZoPlugin.Log.LogWarning("Failed to save config: " + ex.Message); }
                    ConfigDiscovery.RefreshRuntimeValues(kv.Key);
                }
            }

            // The preset becomes active even when some entries failed to apply.
            _active = slot;
            WriteAndNotify();
            TorsaZoPlugin.Log.LogInfo("Loaded global preset " + slot + " (" + applied + " setting(s)).");
        }

        internal static bool IsModified(int slot)
        {
            // Returns true on the first mismatch. Entries whose value cannot be read are skipped
            // and do not count as modified.
            if (!HasSlot(slot)) return false;
            var snapshot = Slots[slot];
            var plugins = ConfigDiscovery.Discover();
            for (int p = 0; p < plugins.Count; p++)
            {
                var plugin = plugins[p];
                foreach (var entry in PresetStore.EnumerateEntries(plugin))
                {
                    string expected;
                    if (!snapshot.TryGetValue(KeyFor(plugin, entry), out expected)) continue;
                    string actual;
                    try { actual = entry.GetSerializedValue() ?? string.Empty; }
                    catch { continue; }
                    if (!string.Equals(actual, expected, StringComparison.Ordinal)) return true;
                }
            }
            return false;
        }

        private static string KeyFor(DiscoveredPlugin plugin, ConfigEntryBase entry)
        {
            // Write splits this key at its first two tabs and skips any key that yields fewer than
            // three parts, so the combined key needs at least two tabs to be persisted.
            return plugin.Guid + "\t" + PresetStore.KeyFor(entry);
        }

        private static string FilePath
        {
            get { return Path.Combine(PresetStore.FolderPath, FileName); }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            var path = FilePath;
            if (!File.Exists(path)) return;
            try
            {
                Dictionary<string, string> current = null;
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Strips a carriage return left at the end of a line so the prefix and bracket
                    // checks below still match.
                    var line = raw.TrimEnd('\r');
                    if (line.Length == 0) continue;
                    if (line.StartsWith("active=", StringComparison.OrdinalIgnoreCase))
                    {
                        int activeSlot;
                        // A failed parse leaves activeSlot at 0, which makes the active preset 0.
                        int.TryParse(line.Substring("active=".Length), out activeSlot);
                        _active = PresetStore.IsValidSlot(activeSlot) ? activeSlot : 0;
                    }
                    else if (PresetStore.TryParseMetaLine(line, Names, Descs))
                    {
                        continue;
                    }
                    else if (line.StartsWith("[Preset", StringComparison.OrdinalIgnoreCase) && line.EndsWith("]"))
                    {
                        // Reset first, so rows following a malformed or out-of-range header are
                        // discarded rather than merged into the previous slot. For example,
                        // "[Preset3]" yields the substring "3" and opens slot 3.
                        current = null;
                        int slot;
                        if (int.TryParse(line.Substring("[Preset".Length, line.Length - "[Preset".Length - 1), out slot) && PresetStore.IsValidSlot(slot))
                        {
                            current = new Dictionary<string, string>(StringComparer.Ordinal);
                            Slots[slot] = current;
                        }
                    }
                    else if (current != null)
                    {
                        var parts = line.Split('\t');
                        // Rows need exactly four tab-separated fields. The first three are
                        // unescaped and rejoined with tabs to rebuild the in-memory key that Write
                        // split apart.
                        if (parts.Length == 4)
                            current[PresetStore.Unescape(parts[0]) + "\t" + PresetStore.Unescape(parts[1]) + "\t" + PresetStore.Unescape(parts[2])] = PresetStore.Unescape(parts[3]);
                    }
                }
            }
            catch (Exception ex)
            {
                // Whatever was parsed before the failure is kept. Because _loaded is already true,
                // the next Write overwrites the file with that partial state.
                TorsaZoPlugin.Log.LogWarning("Failed to read global presets: " + ex.Message);
            }
        }

        private static void WriteAndNotify()
        {
            // Write logs and swallows its own errors, so listeners are notified even when the file
            // could not be saved.
            Write();
            try
            {
                // The delegate is copied to a local so the null check and the invocation see the
                // same list of listeners.
                var changed = Changed;
                if (changed != null) changed();
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning("Global preset listener failed: " + ex.Message);
            }
        }

        private static void Write()
        {
            try
            {
                var path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var sb = new StringBuilder();
                // Layout order is the active= line, then the meta lines, then one [PresetN]
                // section per stored slot. EnsureLoaded reads this layout back.
                sb.Append("active=").Append(_active).Append('\n');
                PresetStore.AppendMetaLines(sb, Names, Descs);
                for (int slot = 1; slot <= SlotCount; slot++)
                {
                    var snapshot = Slots[slot];
                    if (snapshot == null) continue;
                    sb.Append("[Preset").Append(slot).Append("]\n");
                    foreach (var kv in snapshot)
                    {
                        var parts = kv.Key.Split(new[] { '\t' }, 3);
                        if (parts.Length != 3) continue;
                        sb.Append(PresetStore.Escape(parts[0])).Append('\t').Append(PresetStore.Escape(parts[1])).Append('\t')
                            .Append(PresetStore.Escape(parts[2])).Append('\t').Append(PresetStore.Escape(kv.Value)).Append('\n');
                    }
                }
                // Written as UTF-8 without a byte order mark, replacing the whole file each time.
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning("Failed to write global presets: " + ex.Message);
            }
        }
    }
}
