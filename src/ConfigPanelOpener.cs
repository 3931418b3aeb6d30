using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TorsaZo;

/// <summary>
/// Opens our mirrored settings panel as its own live Valheim <c>Settings</c> instance.
/// We instantiate the game's prefab, act as Valheim's settings instance while it is open,
/// then restore the singleton and active state when it closes.
/// <para>
/// Our instance is tracked by instance ID alone.
/// </para>
/// <para>
/// Closed panels are kept alive and pooled. Reopening reuses the prepared instance instead
/// of destroying and rebuilding the whole tree. Menu close state is bound to that instance
/// only while it is active.
/// </para>
/// </summary>
internal static class ConfigPanelOpener
{
    /// <summary>
    /// The single pooled panel. It is kept after a soft close so a reopen skips rebuilding the
    /// tree.
    /// </summary>
    private static Settings _pooledSettings;
    private static GameObject _pooledGo;

    // Tracked by instance ID alone.
    private static readonly HashSet<int> OurInstanceIds = new();

    /// <summary>
    /// Private static singleton of Settings. If the field is not found, setting and clearing it do
    /// nothing.
    /// </summary>
    private static readonly FieldInfo SettingsInstanceField =
        typeof(Settings).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Static);

    internal static bool IsOpening { get; private set; }

    internal static void MarkInstance(Settings settings)
    {
        if (settings == null) return;
        OurInstanceIds.Add(settings.GetInstanceID());
    }

    internal static bool IsOurInstance(Settings settings)
    {
        if (settings == null) return false;
        return OurInstanceIds.Contains(settings.GetInstanceID());
    }

    /// <summary>Stop tracking <paramref name="settings"/> (root destroyed elsewhere).</summary>
    internal static void ForgetInstance(Settings settings)
    {
        if (settings == null) return;
        OurInstanceIds.Remove(settings.GetInstanceID());
        if (_pooledSettings != null && ReferenceEquals(_pooledSettings, settings))
        {
            _pooledSettings = null;
            _pooledGo = null;
        }
    }

    internal static void Open()
    {
        try
        {
            // Only one Settings panel at a time, whether it is the game's or ours.
            if (Settings.instance != null) return;

            if (TryOpenPooled()) return;

            var prefab = FindSettingsPrefab();
            if (prefab == null)
            {
                TorsaZoPlugin.Log.LogWarning("Could not find Settings prefab (Menu / FejdStartup). Cannot open config panel.");
                return;
            }

            Transform parent = null;
            if (Menu.instance != null) parent = Menu.instance.transform;
            else if (FejdStartup.instance != null) parent = FejdStartup.instance.transform;

            // Instantiate runs Awake on the new object synchronously, so IsOpening is true for
            // exactly that window. The finally resets it even if Instantiate throws.
            IsOpening = true;
            GameObject instance;
            try { instance = UnityEngine.Object.Instantiate(prefab, parent); }
            finally { IsOpening = false; }

            var settings = instance != null ? instance.GetComponent<Settings>() : null;
            if (settings != null)
            {
                // Marked before conversion so IsOurInstance is already true while the panel is
                // converted.
                MarkInstance(settings);
                RememberPool(settings);
                ModConfigPanel.ConvertSettingsInstance(settings);
                ModConfigPanel.EnforceConvertedLayout(settings);
            }

            BindMenuState(instance);
            TorsaZoPlugin.Log.LogInfo("Opened BrareLia's Configs panel.");
        }
        catch (Exception ex)
        {
            IsOpening = false;
            TorsaZoPlugin.Log.LogWarning($"Failed to open config panel: {ex}");
        }
    }

    /// <summary>
    /// Deactivates and pools our instance instead of destroying it.
    /// Returns false so the caller falls back to destroying the instance.
    /// </summary>
    internal static bool SoftClose(Settings settings)
    {
        if (settings == null || !IsOurInstance(settings)) return false;
        try
        {
            RememberPool(settings);

            // Release the menu only if it still points at this panel, so another settings panel it
            // tracks is left untouched.
            if (Menu.instance != null && Menu.instance.m_settingsInstance == settings.gameObject)
            {
                Menu.instance.m_settingsInstance = null;
                Menu.instance.m_closeMenuState = Menu.CloseMenuState.CanBeClosed;
            }

            // The singleton is cleared before deactivation so the next Open does not see a panel
            // as already open.
            ClearSettingsSingleton(settings);
            settings.gameObject.SetActive(false);
            PauseMenuButton.Refresh();

            TorsaZoPlugin.Log.LogInfo("Soft-closed BrareLia's Configs panel (pooled).");
            return true;
        }
        catch (Exception ex)
        {
            TorsaZoPlugin.Log.LogWarning($"Soft-close failed: {ex.Message}");
            return false;
        }
    }

    private static bool TryOpenPooled()
    {
        if (_pooledSettings == null || _pooledGo == null) return false;
        if (!_pooledSettings)
        {
            // Destroyed outside our path.
            _pooledSettings = null;
            _pooledGo = null;
            return false;
        }

        // Adding to the HashSet twice has no effect.
        MarkInstance(_pooledSettings);

        // Turn the object off while the singleton is set and the panel is prepared,
        // then return with it active.
        bool wasActive = _pooledGo.activeSelf;
        // Setting the singleton and preparing the panel while it is inactive means its enable-time
        // code runs only after both are done.
        if (wasActive) _pooledGo.SetActive(false);
        SetSettingsSingleton(_pooledSettings);
        ModConfigPanel.PreparePooledReopen(_pooledSettings);
        _pooledGo.SetActive(true);
        // Navigation is wired after activation, once the controls are active in the hierarchy.
        ModConfigPanel.WirePooledNavigation(_pooledSettings);

        BindMenuState(_pooledGo);
        TorsaZoPlugin.Log.LogInfo("Reopened pooled BrareLia's Configs panel.");
        return true;
    }

    /// <summary>Destroy the pooled instance.</summary>
    internal static void DiscardPool()
    {
        // Kept in locals because ForgetInstance clears the pool fields.
        var pooledSettings = _pooledSettings;
        var pooledGo = _pooledGo;
        if (pooledGo != null)
        {
            try
            {
                if (pooledSettings != null)
                {
                    ForgetInstance(pooledSettings);
                    ModConfigPanel.ForgetInitialized(pooledSettings);
                }
                // Destroy is deferred to the end of the frame. The fields are cleared regardless.
                UnityEngine.Object.Destroy(pooledGo);
            }
            catch (Exception ex)
            {
                TorsaZoPlugin.Log.LogWarning($"Failed to discard pooled panel: {ex.Message}");
            }
        }
        _pooledSettings = null;
        _pooledGo = null;
    }

    private static void RememberPool(Settings settings)
    {
        if (settings == null) return;
        _pooledSettings = settings;
        _pooledGo = settings.gameObject;
    }

    private static void BindMenuState(GameObject instance)
    {
        if (Menu.instance != null && instance != null)
        {
            Menu.instance.m_settingsInstance = instance;
            Menu.instance.m_closeMenuState = Menu.CloseMenuState.SettingsOpen;
        }
    }

    private static void SetSettingsSingleton(Settings settings)
    {
        if (SettingsInstanceField != null)
            SettingsInstanceField.SetValue(null, settings);
    }

    private static void ClearSettingsSingleton(Settings settings)
    {
        if (SettingsInstanceField == null) return;
        var current = SettingsInstanceField.GetValue(null) as Settings;
        // Clears the singleton only if it is ours or already empty, never someone else's instance.
        if (current == null || ReferenceEquals(current, settings))
            SettingsInstanceField.SetValue(null, null);
    }

    private static GameObject FindSettingsPrefab()
    {
        if (Menu.instance != null && Menu.instance.m_settingsPrefab != null)
            return Menu.instance.m_settingsPrefab;
        if (FejdStartup.instance != null && FejdStartup.instance.m_settingsPrefab != null)
            return FejdStartup.instance.m_settingsPrefab;
        return null;
    }
}
