// Test data: plugins of other mods, dropped into GAME_DIR/BepInEx/plugins for the host and the tests. They bind
// one setting of each kind Mod Configs shows, keep settings in a second file and in a static field, and open
// Mod Configs through TorsaZoAPI on a key.
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using TorsaZo;
using UnityEngine;

namespace SamplePlugins
{
    // ConfigurationManager's tag class as plugins carry their own copy of it (public fields).
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Nullable, so a tag left out of an initializer stays null and a reader can tell it from
        /// an explicit false or zero.
        /// </summary>
        public bool? Browsable;
        public bool? IsAdvanced;
        public bool? ReadOnly;
        public bool? HideSettingName;
        public string DispName;
        public int? Order;
    }

    /// <summary>
    /// Binds one bool and nothing else, a minimal plugin beside the fuller sample.
    /// </summary>
    [BepInPlugin("A.Zeta", "Zeta Tools", "2.0.0")]
    public class ZetaTools : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("General", "Verbose", false, "Log more.");
        }
    }

    [BepInPlugin("Sample.Plugin", "Sample Plugin", "1.2.0")]
    public class SamplePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Two members, against Difficulty's three, so enums of both sizes are bound below.
        /// </summary>
        public enum Light { On, Off }

        public enum Difficulty { Easy, Normal, Hard }

        /// <summary>
        /// Read again on every Update, so a key changed at runtime applies on the next frame.
        /// </summary>
        private ConfigEntry<KeyboardShortcut> _openKey;
        private ConfigFile _extra;

        private void Awake()
        {
            Config.Bind("General", "Enabled", true, "Turns the sample on.");
            // The range makes BepInEx clamp the value, so 12 set or loaded reads back as 10.
            Config.Bind("General", "Count", 5, new ConfigDescription("How many.", new AcceptableValueRange<int>(0, 10)));
            Config.Bind("General", "Speed", 1.5f, "Walking speed.");
            Config.Bind("General", "Lamp", Light.On, "A two-valued switch.");
            Config.Bind("General", "Difficulty", Difficulty.Normal, "Game difficulty.");
            // No acceptable values; the third argument carries tags that rename the entry and give
            // it an Order.
            Config.Bind("General", "Greeting", "Hello", new ConfigDescription("Text shown on start.", null,
                new ConfigurationManagerAttributes { DispName = "Greeting text", Order = 1 }));
            // Outside this list BepInEx falls back to its first item, so Purple reads back as Red.
            Config.Bind("General", "Color", "Red", new ConfigDescription("Banner color.", new AcceptableValueList<string>("Red", "Green", "Blue")));
            Config.Bind("General", "Biome", "Meadows", new ConfigDescription("Start biome.", new AcceptableValueList<string>(
                "Meadows", "BlackForest", "Swamp", "Mountain", "Plains", "Mistlands", "Ashlands", "DeepNorth")));
            Config.Bind("General", "ServerName", "Main", new ConfigDescription("Set by the server.", null,
                new ConfigurationManagerAttributes { ReadOnly = true }));
            // Empty default, with only the description meant to be shown.
            Config.Bind("General", "Notice", "", new ConfigDescription("Only this notice is shown.", null,
                new ConfigurationManagerAttributes { HideSettingName = true }));
            Config.Bind("General", "Secret", 1, new ConfigDescription("Never shown.", null,
                new ConfigurationManagerAttributes { Browsable = false }));
            Config.Bind("General", "Tuning", 0.5f, new ConfigDescription("Shown with ShowAdvancedSettings.", null,
                new ConfigurationManagerAttributes { IsAdvanced = true }));
            Config.Bind("Keys", "ToggleKey", KeyCode.F6, "Toggles the sample.");
            _openKey = Config.Bind("Keys", "OpenModConfigs", new KeyboardShortcut(KeyCode.F7), "Opens Mod Configs.");

            // With saveOnInit true the file is written on creation; Volume then lives in this
            // file, not in Config.
            _extra = new ConfigFile(Path.Combine(Paths.ConfigPath, "Sample.Plugin.Extra.cfg"), true);
            _extra.Bind("Extra", "Volume", 50, new ConfigDescription("Kept in a second file.", new AcceptableValueRange<int>(0, 100)));

            // Set in Awake, so SampleStatics is usable only after this plugin has woken.
            SampleStatics.Log = Logger;
            SampleStatics.File = new ConfigFile(Path.Combine(Paths.ConfigPath, "Sample Plugin Static.cfg"), true);
            SampleStatics.Level = SampleStatics.File.Bind("Static", "Level", 3, "Kept in a static field.");
        }

        private void Update()
        {
            // Only MainKey is tested, so the shortcut's modifier keys make no difference.
            if (Input.GetKeyDown(_openKey.Value.MainKey)) TorsaZoAPI.OpenConfigPanel();
        }
    }

    // Settings held in a static field outside the plugin class, re-read by getValues() after Mod Configs changes them.
    internal static class SampleStatics
    {
        internal static ManualLogSource Log;
        internal static ConfigFile File;
        internal static ConfigEntry<int> Level;

        /// <summary>
        /// Needs Log and Level set by SamplePlugin.Awake; before that both are null and this
        /// throws.
        /// </summary>
        private static void getValues()
        {
            Log.LogInfo("getValues: Level = " + Level.Value);
        }
    }

    /// <summary>
    /// No Awake, so it binds no settings at all.
    /// </summary>
    [BepInPlugin("Empty.Plugin", "Empty Plugin", "0.1.0")]
    public class EmptyPlugin : BaseUnityPlugin
    {
    }
}
