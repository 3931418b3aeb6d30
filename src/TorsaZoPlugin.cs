/*
 * Sets up the BepInEx plugin. On Awake it publishes its instance and logger, migrates a legacy
 * config filename and a legacy single menu-button key, and binds the General options. It then
 * wires option changes to menu refresh and discovery cache invalidation, and applies every Harmony
 * patch in the assembly; OnDestroy removes those patches again. Other classes read the static
 * ConfigEntry fields and Log, which are null until Awake has assigned them.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace TorsaZo
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class TorsaZoPlugin : BaseUnityPlugin
    {
        public const string GUID = "BrareLia.ModConfigs";
        // Former legacy GUID; kept only to migrate the old config filename.
        private const string LegacyGuid = "BrareLia.TorsaZo";
        public const string NAME = "Mod Configs";
        public const string VERSION = "1.1.1";

        internal const string MenuButtonName = "TorsaZo";
        internal const string MenuButtonCaption = "Mod Configs";
        internal const string PanelTitle = MenuButtonCaption;

        internal static ConfigEntry<bool> ShowMainMenuButton;
        internal static ConfigEntry<bool> ShowPauseMenuButton;
        internal static ConfigEntry<bool> ShowAdvancedSettings;
        internal static ConfigEntry<bool> HideSelfFromList;
        internal static ConfigEntry<bool> RememberLastMod;
        internal static ConfigEntry<bool> KeepGlobalPresetLabel;
        /// <summary>
        /// Shared key string for the LastSelectedModGuid entry bound in Awake.
        /// </summary>
        internal const string LastSelectedModGuidKey = "LastSelectedModGuid";
        internal static ConfigEntry<string> LastSelectedModGuid;

        internal static TorsaZoPlugin Instance { get; private set; }
        internal static ManualLogSource Log { get; private set; }

        private Harmony _harmony;

        private void Awake()
        {
            // Instance and Log are assigned first because the migration helpers below already log
            // through Log.
            Instance = this;
            Log = Logger;

            // Runs before any Bind call. It copies the old file only when no new file exists, so
            // an existing new config is never overwritten.
            TryMigrateLegacyConfigFile();

            ShowMainMenuButton = Config.Bind("General", "ShowMainMenuButton", false,
                "Show Mod Configs on the main menu (title screen).");
            ShowPauseMenuButton = Config.Bind("General", "ShowPauseMenuButton", true,
                "Show Mod Configs on the in-game pause menu.");
            // Must run after both button entries are bound, since it writes their values; a null
            // entry would throw and be swallowed by its catch.
            TryMigrateLegacyShowMenuButton();
            ShowAdvancedSettings = Config.Bind("General", "ShowAdvancedSettings", true,
                "Show settings marked as advanced (ConfigurationManagerAttributes.IsAdvanced).");
            HideSelfFromList = Config.Bind("General", "HideSelfFromList", false,
                "Hide this mod's own settings from the in-game config panel.");
            RememberLastMod = Config.Bind("General", "RememberLastMod", true,
                "When enabled, reopen Mod Configs on the last mod you had selected.");
            KeepGlobalPresetLabel = Config.Bind("General", "KeepGlobalPresetLabel", false,
                "When deleting a global preset, keep its name and description.");
            // Browsable false hides this entry from configuration manager style lists; it holds
            // remembered state rather than a user option.
            LastSelectedModGuid = Config.Bind("General", LastSelectedModGuidKey, "",
                new ConfigDescription(
                    "GUID of the last mod opened in Mod Configs (remembered between sessions).",
                    null,
                    new ConfigurationManagerAttributes { Browsable = false }));

            // Visibility options refresh the menu buttons at once. The advanced and self-hiding
            // options change which entries are discovered, so the discovery cache is dropped.
            ShowMainMenuButton.SettingChanged += (_, __) => PauseMenuButton.Refresh();
            ShowPauseMenuButton.SettingChanged += (_, __) => PauseMenuButton.Refresh();
            ShowAdvancedSettings.SettingChanged += (_, __) => ConfigDiscovery.InvalidateCache();
            HideSelfFromList.SettingChanged += (_, __) => ConfigDiscovery.InvalidateCache();
            ConfigPanelOpener.DiscardPool();

            _harmony = new Harmony(GUID);
            // PatchAll applies every HarmonyPatch class in this assembly, including the Settings
            // patches, under the GUID as Harmony id.
            _harmony.PatchAll();

            Log.LogInfo(NAME + " v" + VERSION + " loaded (client configs).");
        }

        private void TryMigrateLegacyConfigFile()
        {
            try
            {
                string cfgDir = Paths.ConfigPath;
                string newPath = System.IO.Path.Combine(cfgDir, GUID + ".cfg");
                string legacyPath = System.IO.Path.Combine(cfgDir, LegacyGuid + ".cfg");
                // Example: with only the legacy file present, it is copied (not moved) to the new
                // name; if both exist, nothing changes. Failures are logged as warnings and
                // startup continues.
                if (System.IO.File.Exists(legacyPath) && !System.IO.File.Exists(newPath))
                {
                    System.IO.File.Copy(legacyPath, newPath);
                    Log.LogInfo("Migrated config from " + LegacyGuid + ".cfg to " + GUID + ".cfg");
                }
            }
            catch (Exception e)
            {
                Log.LogWarning("Legacy config migration failed: " + e.Message);
            }
        }

        private void TryMigrateLegacyShowMenuButton()
        {
            try
            {
                var legacy = new ConfigDefinition("General", "ShowMenuButton");
                if (!Config.ContainsKey(legacy))
                    return;

                // Binding the legacy key reads its stored value. Only a stored false changes the
                // new options, setting the main menu button off and the pause menu button on; true
                // leaves them as they are. The key is then removed and the file saved, so this
                // runs once.
                bool wasEnabled = Config.Bind("General", "ShowMenuButton", true,
                    "Deprecated. Use ShowMainMenuButton / ShowPauseMenuButton.").Value;
                if (!wasEnabled)
                {
                    ShowMainMenuButton.Value = false;
                    ShowPauseMenuButton.Value = true;
                }

                Config.Remove(legacy);
                Config.Save();
            }
            catch
            {
                // ignore
            }
        }

        private void OnDestroy()
        {
            // Removes only patches made with this Harmony id; the null check covers an Awake that
            // failed before creating it.
            _harmony?.UnpatchSelf();
        }
    }
}
