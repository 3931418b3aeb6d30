// Tests of the rules, branches and error paths the jobs rest on: discovery, the game's own Settings window,
// OK while a list is open, binding pad and mouse buttons, and the mod's parsing and rounding helpers.
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using TorsaZo;
using Xunit;
using static ModConfigs.Tests.GameFolder;

namespace ModConfigs.Tests
{
    /// <summary>
    /// Each test either runs a throwaway game folder through scripted input and checks the printed
    /// widget tree and the cfg files written, or calls the mod's static helpers directly with
    /// edge-case inputs.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Discovery_sorts_plugins_orders_sections_hides_settings_and_refreshes_static_values()
        {
            using var game = new GameFolder();
            game.Write("BrareLia.ModConfigs.cfg", "[General]\nShowAdvancedSettings = false\n");
            string output = game.Play("play", "click \"Mod Configs\"", "click Caption", "show Scroll", "click \"Sample Plugin 1.2.0\"",
                "show ScrollView", "type Level_Row/SliderValue 7", "type Volume_Row/SliderValue 60");
            // Plugin names come from lines containing Option_, taking the text between the first
            // pair of quotes. The expected order is alphabetical by shown name, and each name
            // carries its version.
            Assert.Equal(new[] { "Mod Configs 1.1.1", "Sample Plugin 1.2.0", "Zeta Tools 2.0.0" },
                After(output, "show Scroll").Split('\n').Where(l => l.Contains("Option_")).Select(l => l.Split('"')[1]).ToArray());
            var page = After(output, "show ScrollView").Split('\n');
            // Sections are expected in page order, and that order isn't alphabetical: Keys and
            // General come before Extra and Static.
            Assert.Equal(new[] { "Keys", "General", "Extra", "Static" },
                page.Where(l => l.Contains("Text Section_")).Select(l => l.Split('"')[1]).ToArray());
            var labels = page.Where(l => l.Contains("Text Label")).Select(l => l.Split('"')[1]).ToList();
            // The third label in page order must read "Greeting text". Entries named Secret and
            // Tuning must not appear as labels at all.
            Assert.Equal("Greeting text", labels[2]);
            Assert.DoesNotContain("Secret", labels);
            Assert.DoesNotContain("Tuning", labels);
            // Typing 7 into the Level slider must reach the plugin's own log line and also Sample
            // Plugin Static.cfg. Volume lands in Sample.Plugin.Extra.cfg instead, so one plugin
            // page writes to more than one config file.
            Assert.Contains("[Info   :Sample Plugin] getValues: Level = 7", output);
            Assert.Equal("7", Setting(game.Read("Sample Plugin Static.cfg"), "Level"));
            Assert.Equal("60", Setting(game.Read("Sample.Plugin.Extra.cfg"), "Volume"));

            // With HideSelfFromList set to true, the mod's own entry must be missing from the
            // plugin list.
            game.Write("BrareLia.ModConfigs.cfg", "[General]\nHideSelfFromList = true\n");
            output = game.Play("play", "click \"Mod Configs\"", "click Caption", "show Scroll");
            Assert.DoesNotContain("Mod Configs 1.1.1", After(output, "show Scroll"));
        }

        [Fact]
        public void The_games_own_Settings_window_is_left_as_it_is()
        {
            using var game = new GameFolder(samplePlugins: false);
            // The vanilla Settings panel is opened, closed with Back, and then Mod Configs is
            // opened. Each show command's output is picked out separately with After.
            string output = game.Play("play", "click Settings", "show panel", "click Back", "show panel", "click \"Mod Configs\"", "show panel/Title");
            string vanilla = After(output, "show panel");
            Assert.StartsWith("Text Title \"Settings\"\n", vanilla);
            Assert.Contains("Button Graphics \"Graphics\"", vanilla);
            Assert.Contains("Button Back \"Back B\"", vanilla);
            // The second "show panel", taken after Back, must report nothing active.
            Assert.Contains("Nothing active", After(output, "show panel", 2));
            Assert.Equal("Text Title \"Mod Configs\"\n", After(output, "show panel/Title"));
        }

        [Fact]
        public void OK_does_nothing_while_an_option_list_is_open()
        {
            using var game = new GameFolder();
            // Return is pressed while the list opened by clicking Caption is still up. The panel
            // title and the Option_1 entry must stay as they were.
            string output = game.Play("play", "click \"Mod Configs\"", "click Caption", "key Return", "show panel/Title", "show Option_1");
            Assert.Equal("Text Title \"Mod Configs\"\n", After(output, "show panel/Title"));
            Assert.Equal("Button Option_1 \"Sample Plugin 1.2.0\"\n", After(output, "show Option_1"));
        }

        [Fact]
        public void Pad_buttons_and_mouse_side_buttons_can_be_bound()
        {
            using var game = new GameFolder();
            // Each Step_Rebind click is followed by the input it captures. Pad button X is stored
            // as JoystickButton2, and mouse button 3 as Mouse3.
            game.Play("play", "click \"Mod Configs\"", "click Caption", "click \"Sample Plugin 1.2.0\"", "click ToggleKey_Row/Step_Rebind",
                "pad JoyButtonX", "click OpenModConfigs_Row/Step_Rebind", "key Mouse3");
            string cfg = game.Read("Sample.Plugin.cfg");
            Assert.Equal("JoystickButton2", Setting(cfg, "ToggleKey"));
            Assert.Equal("Mouse3", Setting(cfg, "OpenModConfigs"));
        }

        [Fact]
        public void Preset_files_escape_values_and_read_only_valid_meta_lines()
        {
            // The value mixes a tab, a backslash and a newline, and it must come back unchanged
            // after escaping and unescaping.
            string value = "a\tb\\c\nd";
            Assert.Equal(value, PresetStore.Unescape(PresetStore.Escape(value)));
            // The arrays hold SlotCount + 1 entries, so slot numbers index them directly; desc2
            // fills index 2, and its escaped \n becomes a real newline.
            var names = new string[PresetStore.SlotCount + 1];
            var descs = new string[PresetStore.SlotCount + 1];
            Assert.True(PresetStore.TryParseMetaLine("desc2=Fast\\ncar", names, descs));
            Assert.Equal("Fast\ncar", descs[2]);
            // Slot 9 is rejected, and so is a tab-separated line that has no '=' form.
            Assert.False(PresetStore.TryParseMetaLine("name9=Out of range", names, descs));
            Assert.False(PresetStore.TryParseMetaLine("name\tKey\tvalue", names, descs));
            // CleanMeta trims the text, turns the newline into a space and cuts it to the given
            // length: "Abcdef" with 3 gives "Abc". Text that is only whitespace gives null.
            Assert.Equal("Two lines", PresetStore.CleanMeta("  Two\nlines ", 20));
            Assert.Equal("Abc", PresetStore.CleanMeta("Abcdef", 3));
            Assert.Null(PresetStore.CleanMeta(" \t ", 20));
        }

        [Fact]
        public void Read_only_tags_from_any_attribute_class_and_explicit_ReadOnly_wins()
        {
            // A unique temp path keeps runs from sharing a file, and the finally block deletes it
            // even when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), "modconfigs-" + System.Guid.NewGuid().ToString("N") + ".cfg");
            try
            {
                var file = new ConfigFile(path, false);
                // IsAdminOnly alone makes an entry read-only, but an explicit ReadOnly = false
                // overrides it.
                var admin = file.Bind("A", "Admin", 1, new ConfigDescription("", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
                var allowed = file.Bind("A", "Allowed", 1, new ConfigDescription("", null,
                    new ConfigurationManagerAttributes { IsAdminOnly = true, ReadOnly = false }));
                // DuckTag is not a ConfigurationManagerAttributes; it only has members with
                // matching names.
                var duck = file.Bind("A", "Duck", 1, new ConfigDescription("", null, new DuckTag { ReadOnly = true, HideSettingName = true }));
                Assert.True(ConfigEntryAccess.IsReadOnly(admin));
                Assert.False(ConfigEntryAccess.IsReadOnly(allowed));
                Assert.True(ConfigEntryAccess.IsReadOnly(duck));
                Assert.True(ConfigEntryAccess.HidesSettingName(duck));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// ReadOnly is a property and HideSettingName is a field, so a lookup by name has to cover
        /// both kinds of member.
        /// </summary>
        private sealed class DuckTag
        {
            public bool? ReadOnly { get; set; }
            public bool? HideSettingName;
        }

        [Fact]
        public void Slider_steps_are_round_tenths_of_the_range()
        {
            // A whole-number range gives a step of 1, even over 0 to 1000. Decimal ranges give
            // round steps: 0–1 gives 0.1, 0–4.5 gives 0.5, 0–300 gives 20, and 0–0.001 still gives
            // 0.01.
            Assert.Equal(1f, SliderStep.NiceStep(0f, 1000f, true));
            Assert.Equal(0.1f, SliderStep.NiceStep(0f, 1f, false), 5);
            Assert.Equal(0.5f, SliderStep.NiceStep(0f, 4.5f, false), 5);
            Assert.Equal(20f, SliderStep.NiceStep(0f, 300f, false), 5);
            Assert.Equal(0.01f, SliderStep.NiceStep(0f, 0.001f, false), 5);
        }

        [Fact]
        public void Descriptions_lose_server_sync_wording()
        {
            // The sync note is removed together with its surrounding space in each of three forms:
            // a bracketed suffix, a parenthesised prefix, or a "ServerSync - " prefix.
            Assert.Equal("Max speed", NativeWidgetFactory.StripServerSyncWording("Max speed [Synced with Server]"));
            Assert.Equal("Volume", NativeWidgetFactory.StripServerSyncWording("(Not Synced with Server) Volume"));
            Assert.Equal("Volume", NativeWidgetFactory.StripServerSyncWording("ServerSync - Volume"));
        }
    }
}
