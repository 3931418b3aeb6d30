// One test per job of ../shared/jobs.md, each played through the host as a player would (and, for the pool, in this process).
using BepInEx;
using BepInEx.Bootstrap;
using TorsaZo;
using Xunit;
using static ModConfigs.Tests.GameFolder;

namespace ModConfigs.Tests
{
    /// <summary>
    /// Each test makes its own temporary game folder and has Play type a list of commands into the
    /// host. It then checks slices of the printed output picked out by After, and values read back
    /// from the .cfg files with Setting. The folder is deleted when the using variable is disposed.
    /// The expected lines take the form Kind Name "text", followed by flags such as selected,
    /// disabled or editing.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// These commands enter the game, open the Mod Configs window, open the mod picker through
        /// Caption and choose the sample plugin. Tests that start on that plugin's page pass this
        /// array to With. Names containing spaces are quoted so that the host reads them as one
        /// target.
        /// </summary>
        private static readonly string[] OpenSamplePlugin = { "play", "click \"Mod Configs\"", "click Caption", "click \"Sample Plugin 1.2.0\"" };

        /// <summary>
        /// With returns a new array holding first's items followed by more's, and leaves both
        /// inputs unchanged. For example, the four-command prefix plus two more commands gives six
        /// commands.
        /// </summary>
        private static string[] With(string[] first, params string[] more)
        {
            var all = new string[first.Length + more.Length];
            first.CopyTo(all, 0);
            // more is copied starting at offset first.Length, so the halves do not overlap. With
            // four prefix commands and two extras, the first fill indices 0 to 3 and the extras
            // fill 4 and 5.
            more.CopyTo(all, first.Length);
            return all;
        }

        [Fact]
        public void Load_binds_the_settings_and_migrates_the_legacy_file()
        {
            // Without the sample plugins, this mod's own config and the legacy file are the only
            // configs in the folder.
            using var game = new GameFolder(samplePlugins: false);
            // The legacy file uses ShowMenuButton. The asserts below expect its false to move into
            // ShowMainMenuButton and its HideSelfFromList true to be kept. ShowPauseMenuButton is
            // expected to be true in the new file even though this file says false.
            game.Write("BrareLia.TorsaZo.cfg", "[General]\nShowMenuButton = false\nShowPauseMenuButton = false\nHideSelfFromList = true\n");
            // With no commands, stdin is closed at once, so the host only loads and then exits;
            // its load log line is still printed.
            string output = game.Play();
            Assert.Contains("[Info   :Mod Configs] Mod Configs v1.1.1 loaded (client configs).", output);
            string cfg = game.Read("BrareLia.ModConfigs.cfg");
            Assert.Equal("true", Setting(cfg, "HideSelfFromList"));
            Assert.Equal("false", Setting(cfg, "ShowMainMenuButton"));
            Assert.Equal("true", Setting(cfg, "ShowPauseMenuButton"));
            // The old key name must not be carried into the new file.
            Assert.Null(Setting(cfg, "ShowMenuButton"));
            Assert.Equal("true", Setting(cfg, "ShowAdvancedSettings"));
            Assert.Equal("true", Setting(cfg, "RememberLastMod"));
            Assert.Equal("false", Setting(cfg, "KeepGlobalPresetLabel"));
            // Setting returns the text after " = ", so a key with an empty value gives "" and a
            // missing key gives null.
            Assert.Equal("", Setting(cfg, "LastSelectedModGuid"));
        }

        [Fact]
        public void Menu_buttons_follow_their_settings_and_sit_after_Settings()
        {
            using var game = new GameFolder(samplePlugins: false);
            // Only ShowMainMenuButton is written here; the other keys are left to their defaults.
            game.Write("BrareLia.ModConfigs.cfg", "[General]\nShowMainMenuButton = true\n");
            // Two Down presses are expected to land on the Mod Configs entry, one more on Logout,
            // and Up goes back before A opens it. The wheel scroll brings the pause-menu toggle
            // into reach, and clicking it turns the toggle off.
            string output = game.Play("show MenuEntries", "play", "pad Down", "pad Down", "show TorsaZo", "pad Down", "show Logout", "pad Up",
                "pad JoyButtonA", "hover ScrollView", "wheel -5", "click ShowPauseMenuButton_Row/Toggle", "show MenuDialog");
            // The main menu listing must place the Mod Configs button directly between Settings
            // and Credits.
            Assert.Contains("Button Settings \"Settings\"\nButton TorsaZo \"Mod Configs\"\nButton Credits", After(output, "show MenuEntries"));
            Assert.Equal("Button TorsaZo \"Mod Configs\" selected\n", After(output, "show TorsaZo"));
            Assert.EndsWith("selected\n", After(output, "show Logout"));
            Assert.Contains("Opened BrareLia's Configs panel.", After(output, "pad JoyButtonA"));
            // Once the toggle is off, the pause dialog no longer lists the entry in the same run.
            Assert.DoesNotContain("TorsaZo", After(output, "show MenuDialog"));
            // No OK is clicked in this run, yet the file holds false once the host has exited.
            Assert.Equal("false", Setting(game.Read("BrareLia.ModConfigs.cfg"), "ShowPauseMenuButton"));
        }

        [Fact]
        public void Open_shows_the_converted_window_and_reuses_it()
        {
            using var game = new GameFolder(samplePlugins: false);
            // Mod Configs is clicked, closed with OK, then clicked again. The second open is
            // expected to log the pooled-reuse message checked below.
            string output = game.Play("play", "click \"Mod Configs\"", "show panel", "click OK", "show Title", "click \"Mod Configs\"");
            string window = After(output, "show panel");
            // The panel dump starts with the title. The two buttons carry their key hints in their
            // texts.
            Assert.StartsWith("Text Title \"Mod Configs\"\n", window);
            Assert.Contains("Button Back \"Cancel B\"", window);
            Assert.Contains("Button OK \"OK Enter\"", window);
            // The window must leave out any Graphics content and the "Q" text. It must list
            // ShowPauseMenuButton but not LastSelectedModGuid.
            Assert.DoesNotContain("Graphics", window);
            Assert.DoesNotContain("\"Q\"", window);
            Assert.Contains("Text Label \"ShowPauseMenuButton\"", window);
            Assert.DoesNotContain("LastSelectedModGuid", window);
            // "Nothing active" is what the host prints for show once the window is closed after
            // OK.
            Assert.Contains("Nothing active", After(output, "show Title"));
            Assert.Contains("Reopened pooled BrareLia's Configs panel.", output);

            // In this process: a pooled window is destroyed when the pool is discarded.
            using var inProcess = new GameFolder(samplePlugins: false);
            // This half runs the loader inside the test process. The game root is set first so
            // that Paths.PluginPath points into the fresh folder before Chainloader.Start reads
            // it.
            Paths.SetGameRoot(inProcess.Root);
            Chainloader.Start(Paths.PluginPath, typeof(TorsaZoPlugin).Assembly);
            Game.EnterGame();
            // One frame runs after entering the game and before the window is opened.
            UnityEngine.Engine.Frame();
            ConfigPanelOpener.Open();
            var pooled = Settings.instance;
            // SoftClose returns true for the instance that was just opened, which leaves it in the
            // pool rather than destroying it.
            Assert.True(ConfigPanelOpener.SoftClose(pooled));
            ConfigPanelOpener.DiscardPool();
            // A frame runs after DiscardPool, before the check below.
            UnityEngine.Engine.Frame();
            // pooled is a reference taken before the discard. This assert passes only if the
            // type's == reports the destroyed window as null.
            Assert.True(pooled == null);
        }

        [Fact]
        public void Choose_a_mod_from_the_list_and_remember_it()
        {
            using var game = new GameFolder();
            // Typing "xyz" into the empty search field empties the list. The next type command
            // targets the field by its current text, xyz, and replaces it with zeta.
            string output = game.Play("play", "click \"Mod Configs\"", "click Caption", "show ModPickerList",
                "type \"Search mods...\" xyz", "show Scroll", "type xyz zeta", "click \"Zeta Tools 2.0.0\"", "show ScrollView", "click OK");
            // The unfiltered list starts at scroll position 1.00, with entries numbered Option_0
            // upward in the order shown.
            Assert.Equal("Input TextField \"Search mods...\"\n  Button SearchClear\nScroll Scroll position 1.00\n"
                + "  Button Option_0 \"Mod Configs 1.1.1\"\n  Button Option_1 \"Sample Plugin 1.2.0\"\n  Button Option_2 \"Zeta Tools 2.0.0\"\n",
                After(output, "show ModPickerList"));
            // When nothing matches, a single disabled row numbered -1 is shown.
            Assert.Equal("Scroll Scroll position 1.00\n  Button Option_-1 \"(No matches)\" disabled\n", After(output, "show Scroll"));
            Assert.Contains("Text Label \"Verbose\"", After(output, "show ScrollView"));
            // Choosing Zeta Tools stores its guid, A.Zeta, in this mod's config.
            Assert.Equal("A.Zeta", Setting(game.Read("BrareLia.ModConfigs.cfg"), "LastSelectedModGuid"));

            // A second run uses the same folder. Reopening is expected to show the remembered mod,
            // and JoyTabLeft steps back to Sample Plugin. The run then picks Zeta again through
            // Mod Configs' own LastSelectedMod setting.
            output = game.Play("play", "click \"Mod Configs\"", "show Caption", "pad JoyTabLeft", "show ModAndReset_Row",
                "click Caption", "click \"Mod Configs 1.1.1\"", "click LastSelectedMod_Setting/Caption", "click \"Zeta Tools 2.0.0\"", "show ScrollView");
            Assert.StartsWith("Button Caption \"Zeta Tools 2.0.0\"", After(output, "show Caption"));
            // The row shows the LB and RB glyph texts on either side of the caption, followed by
            // the reset button.
            Assert.Equal("Text ControllerGlyph_JoyTabLeft \"[LB]\"\nButton Caption \"Sample Plugin 1.2.0\""
                + " selected\nText ControllerGlyph_JoyTabRight \"[RB]\"\nButton Step_Reset to Defaults \"Reset to Defaults\"\n", After(output, "show ModAndReset_Row"));
            Assert.Contains("Text Label \"Verbose\"", After(output, "show ScrollView"));
        }

        [Fact]
        public void Edit_settings_with_the_widget_of_each_kind_and_save_them_at_once()
        {
            using var game = new GameFolder();
            // Count first gets 42, then abc. The settings search is first set to "enabled", then
            // replaced through its current text with "lamp", so each search shows the row clicked
            // next.
            string output = game.Play(With(OpenSamplePlugin, "show ScrollView",
                "type Count_Row/SliderValue 42", "type Count_Row/SliderValue abc", "show Count_Row", "slide Speed_Row/Slider 3.25",
                "type Greeting_text_Row/TextField Hi there", "click Color_Row/Caption", "show ModPickerList", "click Blue",
                "hover ScrollView", "wheel -2", "click Difficulty_Row/Caption", "click Hard",
                "click Biome_Row/Caption", "click Plains", "click Biome_Row/Caption", "show Scroll", "click ModPickerBlocker",
                "type \"Search settings...\" enabled", "click Enabled_Row/Toggle", "type enabled lamp", "click Lamp_Row/Toggle"));
            string page = After(output, "show ScrollView");
            Assert.Contains("Text Label \"Lamp\"\n  Toggle Toggle on\n", page);
            Assert.Contains("Text Label \"ServerName\"\n  Input TextField \"Main\" disabled\n", page);
            Assert.Contains("Text Description \"Only this notice is shown.\"", page);
            // The page must show sliders with these exact values and ranges. The notice setting
            // shows only its description, without a "Notice" label.
            Assert.Contains("Slider Slider 1.5 [0..4.5]", page);
            Assert.Contains("Slider Slider 3 [-47..53]", page);
            Assert.DoesNotContain("\"Notice\"", page);
            // Typing 42 is clamped to the maximum of 10. Typing abc afterwards leaves 10 in both
            // the slider and the box.
            Assert.Equal("Text Label \"Count\"\nSlider Slider 10 [0..10]\nInput SliderValue \"10\" selected\n", After(output, "show Count_Row"));
            Assert.DoesNotContain("Search...", After(output, "show ModPickerList"));
            // Reopening the Biome picker after choosing Plains is expected to start at position
            // 0.43 rather than at the top.
            Assert.StartsWith("Scroll Scroll position 0.43\n", After(output, "show Scroll"));
            string cfg = game.Read("Sample.Plugin.cfg");
            // Count, Speed, Greeting, Difficulty and Color were set without clicking OK, and are
            // all in the file by the time the host exits.
            Assert.Equal("10", Setting(cfg, "Count"));
            Assert.Equal("3.25", Setting(cfg, "Speed"));
            Assert.Equal("Hi there", Setting(cfg, "Greeting"));
            Assert.Equal("Hard", Setting(cfg, "Difficulty"));
            Assert.Equal("Blue", Setting(cfg, "Color"));
            Assert.Equal("false", Setting(cfg, "Enabled"));
            // Clicking Lamp's toggle writes Off, while the bool Enabled writes false.
            Assert.Equal("Off", Setting(cfg, "Lamp"));
        }

        [Fact]
        public void Rebind_a_key_or_a_shortcut_and_cancel_with_Escape()
        {
            using var game = new GameFolder();
            // Each rebind click starts a key capture for that row. The capture for OpenModConfigs
            // takes a modifier combination. Escape is pressed during a capture, and the run then
            // checks the value after OK and reopening.
            string output = game.Play(With(OpenSamplePlugin, "click ToggleKey_Row/Step_Rebind", "show ToggleKey_Row/Value", "key K",
                "show ToggleKey_Setting/Value", "wait 1.1", "show ToggleKey_Row", "click OpenModConfigs_Row/Step_Rebind", "key LeftControl+J",
                "click ToggleKey_Row/Step_Rebind", "key Escape", "show panel/Title", "wait 1.1", "show OpenModConfigs_Row/Value",
                "click ToggleKey_Row/Step_Rebind", "key J", "click OK", "click \"Mod Configs\"", "show ToggleKey_Row/Value"));
            // While a capture is waiting, the row's value text shows the prompt instead of the
            // key.
            Assert.Equal("Text Value \"Press key or button… (Esc / B cancel)\"\n", After(output, "show ToggleKey_Row/Value"));
            // Right after K is pressed, the value reads "Saved: K". After about a second it shows
            // plain "K".
            Assert.Equal("Text Value \"Saved: K\"\n", After(output, "show ToggleKey_Setting/Value"));
            Assert.Contains("Text Value \"K\"", After(output, "show ToggleKey_Row"));
            // Escape during a capture cancels only the capture; the window stays open.
            Assert.Equal("Text Title \"Mod Configs\"\n", After(output, "show panel/Title"));
            Assert.Equal("Text Value \"LeftControl+J\"\n", After(output, "show OpenModConfigs_Row/Value"));
            // The second occurrence is the show after OK and reopening, so J survived the close.
            Assert.Equal("Text Value \"J\"\n", After(output, "show ToggleKey_Row/Value", 2));
            string cfg = game.Read("Sample.Plugin.cfg");
            Assert.Equal("J", Setting(cfg, "ToggleKey"));
            // The screen shows LeftControl+J, but the file stores the main key first and the
            // modifier after it.
            Assert.Equal("J + LeftControl", Setting(cfg, "OpenModConfigs"));
        }

        [Fact]
        public void Search_filters_the_settings_and_Back_while_typing_clears_it()
        {
            using var game = new GameFolder();
            // The first type command targets the field by its placeholder, and the second targets
            // it by its text, kept. Later, "click speed" focuses the field by its text before
            // Escape is pressed.
            string output = game.Play(With(OpenSamplePlugin, "type \"Search settings...\" kept", "show ScrollView", "type kept zzz",
                "show ScrollView/Viewport", "click SearchClear", "show SettingsSearch_Row", "type \"Search settings...\" speed", "click speed",
                "key Escape", "show SettingsSearch_Row/TextField", "show panel/Title"));
            string filtered = After(output, "show ScrollView");
            // The filter "kept" keeps matching rows in the Extra and Static sections and drops the
            // General section completely.
            Assert.Contains("Text Section_Extra \"Extra\"\n  Text Label \"Volume\"", filtered);
            Assert.Contains("Text Section_Static \"Static\"\n  Text Label \"Level\"", filtered);
            Assert.DoesNotContain("General", filtered);
            // A search with no hits replaces the content with a single message row.
            Assert.Equal("Text Section_No_settings_match_your_search. \"No settings match your search.\"\n", After(output, "show ScrollView/Viewport"));
            Assert.StartsWith("Input TextField \"Search settings...\"\n", After(output, "show SettingsSearch_Row"));
            // Escape while the search field is focused clears the field and keeps it selected. The
            // title check below shows that the window stays open.
            Assert.Equal("Input TextField \"Search settings...\" selected\n  Button SearchClear\n", After(output, "show SettingsSearch_Row/TextField"));
            Assert.Equal("Text Title \"Mod Configs\"\n", After(output, "show panel/Title"));
        }

        [Fact]
        public void Reset_to_defaults_restores_every_writable_setting()
        {
            using var game = new GameFolder();
            string output = game.Play(With(OpenSamplePlugin, "type Count_Row/SliderValue 8", "type Greeting_text_Row/TextField Yo",
                "click \"Reset to Defaults\"", "show Count_Row"));
            // Resetting Count and Greeting is reported as 14 settings reset for the sample plugin.
            Assert.Contains("Reset 14 setting(s) to defaults for Sample Plugin.", output);
            // Count's default is 5, and both the slider and its box show it.
            Assert.Equal("Text Label \"Count\"\nSlider Slider 5 [0..10]\nInput SliderValue \"5\"\n", After(output, "show Count_Row"));
            string cfg = game.Read("Sample.Plugin.cfg");
            Assert.Equal("5", Setting(cfg, "Count"));
            Assert.Equal("Hello", Setting(cfg, "Greeting"));
        }

        [Fact]
        public void Mod_presets_save_load_mark_changes_rename_and_delete()
        {
            using var game = new GameFolder();
            // Slot 2 is saved, Count is then changed, and clicking slot 1 and then slot 2 reloads
            // slot 2. Right-click opens the edit box for the name and description. The two delete
            // sequences test the timed confirmation.
            string output = game.Play(With(OpenSamplePlugin, "show PresetSave", "click PresetSlot_2", "click PresetSave", "type Count_Row/SliderValue 9",
                "show PresetSlot_2", "click PresetSlot_1", "click PresetSlot_2", "show Count_Row", "rclick PresetSlot_2",
                "type NameField_Row/TextField A very long preset name here", "type DescriptionField_Row/TextField Fast", "click ModConfigsPresetEdit/Step_Save",
                "hover PresetSlot_2", "show ModConfigsHint", "click PresetDelete", "show PresetDelete", "wait 3.5", "show Presets_Row/PresetDelete",
                "click PresetDelete", "click Confirm?", "show Presets_Row"));
            // Save stays disabled until a slot is chosen.
            Assert.Equal("Button PresetSave \"Save\" disabled\n", After(output, "show PresetSave"));
            // The star appears once a setting differs from the saved slot.
            Assert.Equal("Button PresetSlot_2 \"2*\"\n", After(output, "show PresetSlot_2"));
            // Reloading slot 2 brings Count back from 9 to the saved 5.
            Assert.Contains("Slider Slider 5 [0..10]", After(output, "show Count_Row"));
            // The name is cut to its first 20 characters: "A very long preset n" is 20 long.
            Assert.Equal("Text Text \"Preset 2: A very long preset n / Fast / Active. Click again to unselect it. / Right-click to rename.\"\n",
                After(output, "show ModConfigsHint"));
            // The first Delete click turns the button into a confirm prompt.
            Assert.Equal("Button PresetDelete \"Confirm?\" selected\n", After(output, "show PresetDelete"));
            // After 3.5 seconds the prompt has gone back to Delete.
            Assert.Equal("Button PresetDelete \"Delete\" selected\n", After(output, "show Presets_Row/PresetDelete"));
            Assert.Contains("Deleted preset 2 for Sample.Plugin.", output);
            Assert.Contains("Button PresetSlot_2 \"2\"", After(output, "show Presets_Row"));
            string file = game.Read("BrareLia.ModConfigs.Presets/Sample.Plugin.txt");
            // After the delete, the file keeps the slot's name and description, clears the active
            // slot to 0, and drops the slot's section.
            Assert.StartsWith("active=0\nname2=A very long preset n\ndesc2=Fast\n", file);
            Assert.DoesNotContain("[Preset2]", file);

            output = game.Play(With(OpenSamplePlugin, "hover PresetSlot_2", "show ModConfigsHint"));
            // A fresh run still shows the kept name, with the slot marked Empty.
            Assert.StartsWith("Text Text \"Preset 2: A very long preset n / Fast / Empty.", After(output, "show ModConfigsHint"));
        }

        [Fact]
        public void Global_presets_cover_every_mod_and_can_keep_their_label()
        {
            using var game = new GameFolder();
            // KeepGlobalPresetLabel makes a global slot keep its name after its contents are
            // deleted.
            game.Write("BrareLia.ModConfigs.cfg", "[General]\nKeepGlobalPresetLabel = true\n");
            string output = game.Play(With(OpenSamplePlugin, "click GlobalPreset_1", "click GlobalPresetSave", "type Count_Row/SliderValue 2",
                "wait 0.5", "show GlobalPreset_1", "rclick GlobalPreset_1", "type NameField_Row/TextField Night", "click ModConfigsPresetEdit/Step_Save",
                "click GlobalPreset_2", "click GlobalPresetSave", "click GlobalPreset_1", "click GlobalPresetDelete", "click GlobalPreset_2", "click GlobalPresetDelete",
                "show GlobalPresetDelete", "click Confirm?",
                "click GlobalPreset_2", "click GlobalPreset_1", "show Count_Row", "click GlobalPresetDelete", "click Confirm?", "show ModConfigsGlobalPresetTabs"));
            // A global save covers every loaded mod: here 21 settings from 3 mods.
            Assert.Contains("Saved 21 setting(s) from 3 mod(s) to global preset 1.", output);
            // The star marks that Count changed after the save.
            Assert.Equal("Button GlobalPreset_1 \"Preset 1 *\"\n", After(output, "show GlobalPreset_1"));
            Assert.Equal("Button GlobalPresetDelete \"Confirm?\" selected\n", After(output, "show GlobalPresetDelete"));
            // Choosing slot 1 again loads it, bringing Count back to 5.
            Assert.Contains("Slider Slider 5 [0..10]", After(output, "show Count_Row"));
            Assert.Contains("Deleted global preset 1.", output);
            Assert.Contains("Button GlobalPreset_1 \"Night\"", After(output, "show ModConfigsGlobalPresetTabs"));
            // After the last delete confirmation, slot 1 shows its kept label and Delete is
            // disabled.
            Assert.Contains("Button GlobalPresetDelete \"Delete\" disabled", After(output, "show ModConfigsGlobalPresetTabs"));
            // Only the active marker and slot 1's name are left in the global file.
            Assert.Equal("active=0\nname1=Night\n", game.Read("BrareLia.ModConfigs.Presets/_Global.txt"));
            // A new run still shows the kept label.
            Assert.Equal("Button GlobalPreset_1 \"Night\"\n", After(game.Play("play", "click \"Mod Configs\"", "show GlobalPreset_1"), "show GlobalPreset_1"));
        }

        [Fact]
        public void Cancel_undoes_the_session_after_closing_what_is_open_and_OK_keeps_it()
        {
            using var game = new GameFolder();
            // Escape closes the open picker, and a second Escape closes the preset edit box. Pad B
            // then cancels the window. A reopened session sets Count to 3 and keeps it with OK.
            string output = game.Play(With(OpenSamplePlugin, "type Count_Row/SliderValue 7", "click Color_Row/Caption", "key Escape",
                "show ModPickerList", "rclick PresetSlot_1", "key Escape", "show ModConfigsPresetEdit", "show panel/Title", "pad JoyButtonB", "show Title", "click \"Mod Configs\"", "type Count_Row/SliderValue 3", "click OK"));
            Assert.Contains("Nothing active", After(output, "show ModPickerList"));
            Assert.Contains("Nothing active", After(output, "show ModConfigsPresetEdit"));
            Assert.Equal("Text Title \"Mod Configs\"\n", After(output, "show panel/Title"));
            // Neither Escape press restores any setting.
            Assert.DoesNotContain("Cancel restored", After(output, "key Escape") + After(output, "key Escape", 2));
            // Only Count changed in that session, so one setting is restored.
            Assert.Contains("Cancel restored 1 setting(s).", After(output, "pad JoyButtonB"));
            Assert.Contains("Nothing active", After(output, "show Title"));
            // The file holds the value confirmed with OK, not the 7 that was undone.
            Assert.Equal("3", Setting(game.Read("Sample.Plugin.cfg"), "Count"));
        }

        [Fact]
        public void Hover_hints_show_next_to_the_control_and_hide_when_the_pointer_leaves()
        {
            using var game = new GameFolder(samplePlugins: false);
            // PresetSave is hovered while no slot is chosen. Title is hovered so that the pointer
            // leaves every control. PresetInfo is clicked before Title is hovered again.
            string output = game.Play("play", "click \"Mod Configs\"", "hover PresetSave", "show ModConfigsHint", "hover Title", "show ModConfigsHint/Text",
                "hover Cancel", "show ModConfigsHint/Text", "click PresetInfo", "hover Title", "show ModConfigsHint/Text");
            Assert.Equal("Text Text \"Pick a preset slot (1-5) first, then press Save.\"\n", After(output, "show ModConfigsHint"));
            // Moving onto Title hides the hint.
            Assert.Contains("Nothing active", After(output, "show ModConfigsHint/Text"));
            // The second occurrence is the Cancel button's hint.
            Assert.Equal("Text Text \"Close and undo every setting change made since opening Mod Configs. Saved presets are kept.\"\n",
                After(output, "show ModConfigsHint/Text", 2));
            // After PresetInfo is clicked, its text is still shown while the pointer is over
            // Title.
            Assert.StartsWith("Text Text \"Presets / There are two kinds of presets.", After(output, "show ModConfigsHint/Text", 3));
        }

        [Fact]
        public void Gamepad_moves_through_the_panel_steps_sliders_and_opens_the_value_box()
        {
            using var game = new GameFolder();
            // From the pause menu, two Down presses and A open the window with the first mod
            // selected. JoyTabRight steps to the sample plugin, and Down moves on through the
            // preset slots into the rows. Right steps the slider, A opens its value box, and B
            // closes it.
            string output = game.Play("play", "pad Down", "pad Down", "pad JoyButtonA", "show Caption", "pad JoyTabRight", "pad Down", "show PresetSlot_3", "show ModConfigsHint",
                "pad Down", "pad Down", "pad Down", "pad Down", "pad Down", "pad Down", "pad Down", "show Count_Row", "pad Right", "pad Right",
                "pad JoyButtonA", "show Count_Setting", "pad JoyButtonB", "show Count_Row/Slider", "show ScrollView", "pad JoyTabRight", "show Caption");
            Assert.Equal("Button Caption \"Mod Configs 1.1.1\" selected\n", After(output, "show Caption"));
            // While selected, slot 3 shows the Y glyph hint next to its number.
            Assert.Equal("Button PresetSlot_3 \"3 [Y]\" selected\n", After(output, "show PresetSlot_3"));
            Assert.StartsWith("Text Text \"Preset 3 / Empty.", After(output, "show ModConfigsHint"));
            Assert.Contains("Slider Slider 5 [0..10] selected", After(output, "show Count_Row"));
            // Two Right presses step Count from 5 to 7. A opens the box in editing state.
            Assert.Contains("Slider Slider 7 [0..10]\nInput SliderValue \"7\" editing selected", After(output, "show Count_Setting"));
            // B closes the box and returns the selection to the slider.
            Assert.Equal("Slider Slider 7 [0..10] selected\n", After(output, "show Count_Row/Slider"));
            // Only the first line, the scroll view's own position, is checked: the page has moved
            // away from 1.00.
            Assert.DoesNotContain("position 1.00", After(output, "show ScrollView").Split('\n')[0]);
            // The stepped value is in the file without any OK.
            Assert.Equal("7", Setting(game.Read("Sample.Plugin.cfg"), "Count"));
            // A second JoyTabRight moves from Sample Plugin on to Zeta Tools.
            Assert.Equal("Button Caption \"Zeta Tools 2.0.0\" selected\n", After(output, "show Caption", 2));
        }

        [Fact]
        public void Mouse_wheel_scrolls_only_the_list_under_the_pointer()
        {
            using var game = new GameFolder();
            // The wheel is turned once over Title and once over the settings list. The Biome
            // picker is then opened and the wheel is turned over its list.
            string output = game.Play(With(OpenSamplePlugin, "hover Title", "wheel -1", "show ScrollView/Viewport/Content/Section_Keys",
                "hover ScrollView", "wheel -1", "show ScrollView", "click Biome_Row/Caption", "hover ModPickerList/Scroll", "wheel -1", "show Scroll"));
            // With the pointer on Title, the wheel leaves the Keys section still present in the
            // content.
            Assert.Contains("Text Section_Keys", After(output, "show ScrollView/Viewport/Content/Section_Keys"));
            // Over the settings list, one wheel step moves it to about 0.8.
            Assert.StartsWith("Scroll ScrollView position 0.8", After(output, "show ScrollView"));
            Assert.StartsWith("Scroll Scroll position 0.", After(output, "show Scroll"));
            // The wheel moves the picker's own list away from 1.00.
            Assert.DoesNotContain("position 1.00", After(output, "show Scroll"));
        }

        [Fact]
        public void Another_mod_opens_the_window_through_TorsaZoAPI()
        {
            using var game = new GameFolder();
            // By the test's name, F7 is handled by another mod that opens the window through
            // TorsaZoAPI. Only the log line and the title are checked here.
            string output = game.Play("key F7", "show panel/Title");
            Assert.Contains("Opened BrareLia's Configs panel.", After(output, "key F7"));
            Assert.Equal("Text Title \"Mod Configs\"\n", After(output, "show panel/Title"));
        }
    }
}
