/*
 * After a local edit, this saves the entry's config file, runs any getValues refresher
 * ConfigDiscovery mapped to that file, then raises LocalChanged. A failed save or a failing
 * listener is only logged as a warning, so the later steps still run.
 */
using System;
using BepInEx.Configuration;

namespace TorsaZo
{
    internal static class ConfigApply
    {
        internal static event Action<ConfigEntryBase> LocalChanged;

        internal static void PersistAfterLocalChange(ConfigEntryBase entry)
        {
            if (entry == null) return;

            try
            {
                entry.ConfigFile?.Save();
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning("Failed to save config: " + ex.Message);
            }

            ConfigDiscovery.RefreshRuntimeValues(entry.ConfigFile);

            try
            {
                LocalChanged?.Invoke(entry);
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning("Config change listener failed: " + ex.Message);
            }
        }
    }
}
