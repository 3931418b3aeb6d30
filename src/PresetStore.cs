using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using BepInEx;
using BepInEx.Configuration;

namespace TorsaZo
{
    /// <summary>
    /// Per-mod presets, one text file per plugin GUID in a folder under the BepInEx config path.
    /// Parsed files are cached for the rest of the session.
    /// </summary>
    internal static class PresetStore
    {
        internal const int SlotCount = 5;
        internal const int NameMaxLength = 20;
        internal const int DescriptionMaxLength = 120;
        private const string FolderName = "BrareLia.ModConfigs.Presets";

        private sealed class ModPresets
        {
            public int Active;
            /// <summary>
            /// Index 0 is unused; valid slots are 1..SlotCount.
            /// </summary>
            public readonly Dictionary<string, string>[] Slots = new Dictionary<string, string>[SlotCount + 1];
            public readonly string[] Names = new string[SlotCount + 1];
            public readonly string[] Descs = new string[SlotCount + 1];
        }

        /// <summary>
        /// Keyed case-insensitively, so GUIDs differing only in case share one cached entry.
        /// </summary>
        private static readonly Dictionary<string, ModPresets> Cache =
            new Dictionary<string, ModPresets>(StringComparer.OrdinalIgnoreCase);

        internal static int GetActive(string guid)
        {
            var presets = Load(guid);
            return presets == null ? 0 : presets.Active;
        }

        internal static void SetActive(string guid, int slot)
        {
            var presets = Load(guid);
            if (presets == null) return;
            presets.Active = IsValidSlot(slot) ? slot : 0;
            Write(guid, presets);
        }

        internal static bool HasSlot(string guid, int slot)
        {
            var presets = Load(guid);
            return presets != null && IsValidSlot(slot) && presets.Slots[slot] != null;
        }

        internal static string GetName(string guid, int slot)
        {
            var presets = Load(guid);
            return presets == null || !IsValidSlot(slot) ? null : presets.Names[slot];
        }

        internal static string GetDescription(string guid, int slot)
        {
            var presets = Load(guid);
            return presets == null || !IsValidSlot(slot) ? null : presets.Descs[slot];
        }

        // Player-chosen preset label, with a stable fallback for unlabeled slots.
        internal static string DisplayName(string guid, int slot)
        {
            var name = GetName(guid, slot);
            return string.IsNullOrWhiteSpace(name) ? "Preset " + slot : name;
        }

        internal static void SetMeta(string guid, int slot, string name, string description)
        {
            var presets = Load(guid);
            if (presets == null || !IsValidSlot(slot)) return;
            presets.Names[slot] = CleanMeta(name, NameMaxLength);
            presets.Descs[slot] = CleanMeta(description, DescriptionMaxLength);
            Write(guid, presets);
        }

        internal static string CleanMeta(string value, int maxLength)
        {
            // Whitespace-only input becomes null, so the slot shows its fallback name. Example: "
            // My\tPreset " becomes "My Preset". A 25-character name keeps its first 20 characters.
            if (string.IsNullOrWhiteSpace(value)) return null;
            var clean = value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
            return clean.Length <= maxLength ? clean : clean.Substring(0, maxLength);
        }

        // Shared by the per-mod and global preset files: header lines like "name1=…".
        internal static bool TryParseMetaLine(string line, string[] names, string[] descs)
        {
            // Entry rows always contain tabs and are rejected here. Example: "name3=Fast" sets
            // names[3]. Both "name=x" (no slot digits) and "name0=x" (invalid slot) return false.
            if (line.IndexOf('\t') >= 0) return false;
            string[] target;
            int prefix;
            if (line.StartsWith("name", StringComparison.OrdinalIgnoreCase)) { target = names; prefix = "name".Length; }
            else if (line.StartsWith("desc", StringComparison.OrdinalIgnoreCase)) { target = descs; prefix = "desc".Length; }
            else return false;

            int eq = line.IndexOf('=');
            int slot;
            if (eq <= prefix || !int.TryParse(line.Substring(prefix, eq - prefix), out slot) || !IsValidSlot(slot))
                return false;
            var value = Unescape(line.Substring(eq + 1));
            // An empty value clears the label instead of storing "".
            target[slot] = value.Length > 0 ? value : null;
            return true;
        }

        internal static void AppendMetaLines(StringBuilder sb, string[] names, string[] descs)
        {
            for (int slot = 1; slot <= SlotCount; slot++)
            {
                // Empty labels are omitted, so they read back as null.
                if (!string.IsNullOrEmpty(names[slot]))
                    sb.Append("name").Append(slot).Append('=').Append(Escape(names[slot])).Append('\n');
                if (!string.IsNullOrEmpty(descs[slot]))
                    sb.Append("desc").Append(slot).Append('=').Append(Escape(descs[slot])).Append('\n');
            }
        }

        internal static void Delete(string guid, int slot)
        {
            var presets = Load(guid);
            if (presets == null || !IsValidSlot(slot)) return;
            // Per-mod deletion always keeps the slot's name and description.
            presets.Slots[slot] = null;
            if (presets.Active == slot) presets.Active = 0;
            Write(guid, presets);
            TorsaZoPlugin.Log.LogInfo("Deleted preset " + slot + " for " + guid + ".");
        }

        internal static void Capture(DiscoveredPlugin plugin, int slot)
        {
            // Unlike the global capture, the mod's config files are not saved here.
            if (plugin == null || !IsValidSlot(slot)) return;
            var presets = Load(plugin.Guid);
            if (presets == null) return;

            var snapshot = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in EnumerateEntries(plugin))
            {
                try { snapshot[KeyFor(entry)] = entry.GetSerializedValue() ?? string.Empty; }
                catch (Exception ex)
                {
                    TorsaZoPlugin.Log.LogWarning("Preset capture skipped " + entry.Definition + ": " + ex.Message);
                }
            }
            presets.Slots[slot] = snapshot;
            presets.Active = slot;
            Write(plugin.Guid, presets);
            TorsaZoPlugin.Log.LogInfo("Saved " + snapshot.Count + " setting(s) to preset " + slot + " for " + plugin.Name + ".");
        }

        internal static void Apply(DiscoveredPlugin plugin, int slot)
        {
            if (plugin == null || !IsValidSlot(slot)) return;
            var presets = Load(plugin.Guid);
            // The slot index was validated above, so the array access is in range.
            var snapshot = presets == null ? null : presets.Slots[slot];
            if (snapshot == null) return;

            // See GlobalPresetStore.Apply for why each ConfigFile is saved once.
            var savedFiles = new Dictionary<ConfigFile, bool>();
            int applied = 0;
            try
            {
                foreach (var entry in EnumerateEntries(plugin))
                {
                    string serialized;
                    if (!snapshot.TryGetValue(KeyFor(entry), out serialized)) continue;
                    var file = entry.ConfigFile;
                    // The original flag is recorded once per file so the finally block restores it
                    // rather than false.
                    if (file != null && !savedFiles.ContainsKey(file))
                    {
                        savedFiles[file] = file.SaveOnConfigSet;
                        file.SaveOnConfigSet = false;
                    }
                    try
                    {
                        // Skip values that are unchanged.
                        if (!string.Equals(entry.GetSerializedValue(), serialized, StringComparison.Ordinal))
                            entry.SetSerializedValue(serialized);
                        applied++;
                    }
                    catch (Exception ex)
                    {
                        TorsaZoPlugin.Log.LogWarning("Preset apply skipped " + entry.Definition + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                foreach (var kv in savedFiles)
                {
                    kv.Key.SaveOnConfigSet = kv.Value;
                    try { kv.Key.Save(); }
                    catch (Exception ex) { TorsaZoPlugin.Log.LogWarning("Failed to save config: " + ex.Message); }
                    ConfigDiscovery.RefreshRuntimeValues(kv.Key);
                }
            }

            // The slot becomes active even if some entries failed.
            presets.Active = slot;
            Write(plugin.Guid, presets);
            TorsaZoPlugin.Log.LogInfo("Loaded preset " + slot + " (" + applied + " setting(s)) for " + plugin.Name + ".");
        }

        internal static bool IsModified(DiscoveredPlugin plugin, int slot)
        {
            if (plugin == null || !IsValidSlot(slot)) return false;
            var presets = Load(plugin.Guid);
            var snapshot = presets == null ? null : presets.Slots[slot];
            if (snapshot == null) return false;
            foreach (var entry in EnumerateEntries(plugin))
            {
                string expected;
                // Entries without a stored value cannot make the preset count as modified.
                if (!snapshot.TryGetValue(KeyFor(entry), out expected)) continue;
                string actual;
                try { actual = entry.GetSerializedValue() ?? string.Empty; }
                catch { continue; }
                if (!string.Equals(actual, expected, StringComparison.Ordinal)) return true;
            }
            return false;
        }

        internal static IEnumerable<ConfigEntryBase> EnumerateEntries(DiscoveredPlugin plugin)
        {
            // Lazy iterator. Entries with no definition, hidden keys, or read-only/admin-only
            // flags are never captured, applied or compared.
            for (int s = 0; s < plugin.Sections.Count; s++)
            {
                var entries = plugin.Sections[s].Entries;
                for (int i = 0; i < entries.Count; i++)
                {
                    var entry = entries[i];
                    if (entry?.Definition == null
                        || ConfigDiscovery.IsHiddenConfigKey(entry.Definition.Key)
                        || ConfigEntryAccess.IsReadOnly(entry))
                        continue;
                    yield return entry;
                }
            }
        }

        internal static bool IsValidSlot(int slot)
        {
            return slot >= 1 && slot <= SlotCount;
        }

        internal static string KeyFor(ConfigEntryBase entry)
        {
            // A null section becomes empty. Example: section "General", key "Speed" gives
            // "General\tSpeed". Write splits this at the first tab.
            return (entry.Definition.Section ?? string.Empty) + "\t" + entry.Definition.Key;
        }

        internal static string FolderPath
        {
            get { return Path.Combine(Paths.ConfigPath, FolderName); }
        }

        private static string PathFor(string guid)
        {
            // Replace characters that are not valid in a file name.
            var safe = new StringBuilder(guid.Length);
            // The invalid set is platform-dependent. GUIDs that differ only in replaced characters
            // map to the same file.
            var invalid = Path.GetInvalidFileNameChars();
            foreach (var c in guid) safe.Append(Array.IndexOf(invalid, c) < 0 ? c : '_');
            return Path.Combine(FolderPath, safe + ".txt");
        }

        private static ModPresets Load(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            ModPresets cached;
            if (Cache.TryGetValue(guid, out cached)) return cached;

            var presets = new ModPresets();
            // Remember empties too.
            Cache[guid] = presets;
            var path = PathFor(guid);
            if (!File.Exists(path)) return presets;
            try
            {
                Dictionary<string, string> current = null;
                foreach (var raw in File.ReadAllLines(path, Encoding.UTF8))
                {
                    var line = raw.TrimEnd('\r');
                    if (line.Length == 0) continue;
                    if (line.StartsWith("active=", StringComparison.OrdinalIgnoreCase))
                    {
                        int activeSlot;
                        int.TryParse(line.Substring("active=".Length), out activeSlot);
                        presets.Active = IsValidSlot(activeSlot) ? activeSlot : 0;
                    }
                    else if (TryParseMetaLine(line, presets.Names, presets.Descs))
                    {
                        continue;
                    }
                    else if (line.StartsWith("[Preset", StringComparison.OrdinalIgnoreCase) && line.EndsWith("]"))
                    {
                        current = null;
                        int slot;
                        if (int.TryParse(line.Substring("[Preset".Length, line.Length - "[Preset".Length - 1), out slot) && IsValidSlot(slot))
                        {
                            current = new Dictionary<string, string>(StringComparer.Ordinal);
                            presets.Slots[slot] = current;
                        }
                    }
                    else if (current != null)
                    {
                        var parts = line.Split('\t');
                        // Rows must have exactly three fields; anything else is dropped.
                        if (parts.Length == 3)
                            current[Unescape(parts[0]) + "\t" + Unescape(parts[1])] = Unescape(parts[2]);
                    }
                }
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning("Failed to read presets for " + guid + ": " + ex.Message);
            }
            return presets;
        }

        private static void Write(string guid, ModPresets presets)
        {
            try
            {
                var path = PathFor(guid);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var sb = new StringBuilder();
                sb.Append("active=").Append(presets.Active).Append('\n');
                AppendMetaLines(sb, presets.Names, presets.Descs);
                for (int slot = 1; slot <= SlotCount; slot++)
                {
                    var snapshot = presets.Slots[slot];
                    if (snapshot == null) continue;
                    sb.Append("[Preset").Append(slot).Append("]\n");
                    foreach (var kv in snapshot)
                    {
                        // A key with no tab is written with an empty section.
                        int tab = kv.Key.IndexOf('\t');
                        var section = tab < 0 ? string.Empty : kv.Key.Substring(0, tab);
                        var key = tab < 0 ? kv.Key : kv.Key.Substring(tab + 1);
                        sb.Append(Escape(section)).Append('\t').Append(Escape(key)).Append('\t').Append(Escape(kv.Value)).Append('\n');
                    }
                }
                File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning("Failed to write presets for " + guid + ": " + ex.Message);
            }
        }

        internal static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            // Backslashes are escaped first so the ones added for tabs and newlines are not
            // doubled. Example: a real tab becomes backslash-t, and a literal backslash becomes
            // two.
            return value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\r", "\\r").Replace("\n", "\\n");
        }

        internal static string Unescape(string value)
        {
            // Null becomes empty. Strings without a backslash are returned unchanged.
            if (string.IsNullOrEmpty(value) || value.IndexOf('\\') < 0) return value ?? string.Empty;
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                var c = value[i];
                // A trailing lone backslash is kept as is.
                if (c != '\\' || i + 1 >= value.Length) { sb.Append(c); continue; }
                var escaped = value[++i];
                switch (escaped)
                {
                    case '\\': sb.Append('\\'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'n': sb.Append('\n'); break;
                    // An unknown escape drops the backslash, so "\x" reads as "x".
                    default: sb.Append(escaped); break;
                }
            }
            return sb.ToString();
        }
    }
}
