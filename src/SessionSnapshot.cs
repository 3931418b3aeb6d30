/*
 * Captures the serialized value of each config entry across discovered plugins so the values can
 * be written back later. Begin fills a shared static dictionary, Commit empties it, and Revert
 * restores only entries whose value has since changed and then empties it too, so a snapshot is
 * restored at most once. While restoring, automatic saving is paused per file, and each touched
 * file is saved and refreshed once at the end.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace TorsaZo
{
    // Whole-session Cancel: values captured by Begin are restored by Revert unless
    // Commit has discarded them.
    internal static class SessionSnapshot
    {
        // One serialized value per entry, captured by Begin.
        private static readonly Dictionary<ConfigEntryBase, string> Values = new Dictionary<ConfigEntryBase, string>();

        internal static void Begin()
        {
            // Clearing first keeps entries from an earlier session out of the new snapshot.
            Values.Clear();
            var plugins = ConfigDiscovery.Discover();
            for (int p = 0; p < plugins.Count; p++)
            {
                foreach (var entry in PresetStore.EnumerateEntries(plugins[p]))
                {
                    // A null value is stored as an empty string; an entry that throws is left out
                    // and will not be restored.
                    try { Values[entry] = entry.GetSerializedValue() ?? string.Empty; }
                    catch (Exception ex)
                    {
                        TorsaZoPlugin.Log.LogWarning("Snapshot skipped " + entry.Definition + ": " + ex.Message);
                    }
                }
            }
        }

        internal static void Commit()
        {
            Values.Clear();
        }

        internal static int Revert()
        {
            if (Values.Count == 0) return 0;
            var savedFiles = new Dictionary<ConfigFile, bool>();
            int reverted = 0;
            try
            {
                foreach (var kv in Values)
                {
                    var entry = kv.Key;
                    // Read-only entries are skipped and not counted.
                    if (entry == null || ConfigEntryAccess.IsReadOnly(entry)) continue;
                    try
                    {
                        // Unchanged entries are skipped without touching their file.
                        if (string.Equals(entry.GetSerializedValue(), kv.Value, StringComparison.Ordinal))
                            continue;
                        var file = entry.ConfigFile;
                        // A file's original auto-save flag is recorded once, before its first
                        // write, so each following set does not trigger its own save.
                        if (file != null && !savedFiles.ContainsKey(file))
                        {
                            savedFiles[file] = file.SaveOnConfigSet;
                            file.SaveOnConfigSet = false;
                        }
                        entry.SetSerializedValue(kv.Value);
                        reverted++;
                    }
                    catch (Exception ex)
                    {
                        TorsaZoPlugin.Log.LogWarning("Cancel could not restore " + entry.Definition + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                // Running this in finally restores the flags even if the loop throws; a failed
                // save is logged and the refresh still runs.
                foreach (var kv in savedFiles)
                {
                    kv.Key.SaveOnConfigSet = kv.Value;
                    try { kv.Key.Save(); }
                    catch (Exception ex) { TorsaZoPlugin.Log.LogWarning("Failed to save config: " + ex.Message); }
                    ConfigDiscovery.RefreshRuntimeValues(kv.Key);
                }
                Values.Clear();
            }
            if (reverted > 0)
                TorsaZoPlugin.Log.LogInfo("Cancel restored " + reverted + " setting(s).");
            // Example: three captured entries, one unchanged, one read-only and one edited, return
            // 1.
            return reverted;
        }
    }
}
