/*
 * Builds and runs a settings tab that edits the configuration entries of discovered plugins,
 * showing one plugin's page at a time. TryBuild locates native widget templates and creates a
 * pinned header with the mod picker, reset button, preset bar and settings search. It then builds
 * the page or defers it; page building goes through RebuildSelectedModUi, which either builds
 * synchronously or starts a PageBuild that Update advances in time-boxed slices. Every page row is
 * recorded as a FilterRow holding its GameObjects and an index range into the shared _selectables
 * list, and both the search filter and the explicit gamepad navigation applied in LateUpdate read
 * that list. A static _openInstance lets other code mark the page stale, refresh it, or let an
 * input edit swallow a back press, and widget callbacks write values back to the entries as they
 * change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Configuration;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;

/// <summary>
/// Settings UI: lazy per-page build (one mod at a time), persistent widget templates,
/// and lightweight show/hide switching. At boot only the controller scripts are active;
/// a page is created the first time you select it and reused while you stay in the tab.
/// </summary>
namespace TorsaZo
{
    internal sealed class ModConfigTab : MonoBehaviour, ISettingsTab
    {
        /// <summary>
        /// Raw text of the settings search box as last typed; _appliedSearchQuery holds the trimmed
        /// form the rows were last filtered with, so a change that trims to the same text is
        /// ignored.
        /// </summary>
        private string _settingsSearchQuery = string.Empty;

        private Settings _settings;
        private Transform _content;
        private Transform _pinnedHeader;
        private ModPicker _modPicker;
        private Button _resetDefaultsButton;
        private PresetBar _presetBar;
        private GlobalPresetTabs _globalTabs;
        private GuiInputField _settingsSearchField;
        private TMP_Text _labelTemplate;
        private Toggle _toggleTemplate;
        private Slider _sliderTemplate;
        private GuiDropdown _dropdownTemplate;
        private GuiInputField _inputFieldTemplate;
        private Button _buttonTemplate;

        /// <summary>
        /// All selectables of the tab in creation order. The first _fixedSelectableCount entries
        /// are header controls gathered by CollectFixedSelectables; the rest belong to page rows,
        /// and each FilterRow refers to its controls by an index range into this list, so entries
        /// may only be appended while a page is being built.
        /// </summary>
        private readonly List<Selectable> _selectables = new List<Selectable>();
        /// <summary>
        /// Every GameObject created for the current page, including section headers, setting blocks
        /// and the loading and no-match rows, so ClearDynamicRows can destroy them together.
        /// BuildEntryRow also reads the count before and after creating a widget to learn which
        /// blocks belong to that row.
        /// </summary>
        private readonly List<GameObject> _dynamicRows = new List<GameObject>();
        /// <summary>
        /// Selectables reachable after filtering: the fixed header controls followed by the
        /// controls of each row that passes the search, in page order.
        /// </summary>
        private readonly List<Selectable> _visibleSelectables = new List<Selectable>();
        /// <summary>
        /// One entry per section built so far, in page order; ContinuePageBuild uses its last
        /// element to find where a suspended build stopped.
        /// </summary>
        private List<FilterSection> _filterSections = new List<FilterSection>();
        private GameObject _noMatchHeader;
        /// <summary>
        /// Number of leading header controls in _selectables, taken right after
        /// CollectFixedSelectables so the filter can copy them into _visibleSelectables before any
        /// row.
        /// </summary>
        private int _fixedSelectableCount;
        private string _appliedSearchQuery = string.Empty;
        private Button _backButton;
        private Button _okButton;
        /// <summary>
        /// Set to request a navigation rebuild; LateUpdate consumes it at most once per frame, so
        /// many requests within one frame cost a single ApplyNavigation.
        /// </summary>
        private bool _navDirty;
        private ControllerGlyph _prevModGlyph;
        private ControllerGlyph _nextModGlyph;
        /// <summary>
        /// -1 means unknown and forces the next UpdateModGlyphs to apply visibility; 0 is hidden
        /// and 1 shown. OnTabOpen resets it to -1.
        /// </summary>
        private int _modGlyphState = -1;
        private List<DiscoveredPlugin> _plugins = new List<DiscoveredPlugin>();
        /// <summary>
        /// Index into _plugins. With no plugins it stays 0 while the picker shows one placeholder
        /// option, so lookups go through SelectedPluginOrNull or explicit range checks.
        /// </summary>
        private int _selectedModIndex;
        /// <summary>
        /// True right after a full build (TryBuild, Initialize, RefreshForReopen or
        /// PrepareSoftReopen); the next OnEnable then skips rebuilding, and OnTabOpen reuses the
        /// page once unless it is stale, clearing the flag either way.
        /// </summary>
        private bool _uiFresh;
        /// <summary>
        /// The enabled instance the static helpers act on; set in OnEnable and cleared in OnDisable
        /// only when it still points at this component.
        /// </summary>
        private static ModConfigTab _openInstance;

        // gamepad buttons that cycle mods
        private const string PrevModButton = "JoyTabLeft";
        private const string NextModButton = "JoyTabRight";

        /// <summary>
        /// UIGamePad components under the settings back button, looked up lazily and looked up
        /// again while the cache is empty.
        /// </summary>
        private UIGamePad[] _backPads;
        /// <summary>
        /// Last input field seen focused and the frame it was seen on; both survive the loss of
        /// focus, so a back press shortly afterwards can still be treated as ending that edit.
        /// </summary>
        private GuiInputField _editingField;
        private int _editingFrame = -1;
        /// <summary>
        /// Frame on which ConsumeBack last handled back, kept static so BackHandledThisFrame can be
        /// asked without an instance.
        /// </summary>
        private static int _backHandledFrame = -1;
        // milliseconds per frame
        private const double BuildBudgetMs = 4.0;
        /// <summary>
        /// During an incremental build, navigation is rebuilt on slices 0, 10, 20 and so on rather
        /// than on every frame.
        /// </summary>
        private const int BuildNavRefreshFrames = 10;
        private readonly Stopwatch _buildClock = new Stopwatch();
        /// <summary>
        /// Set when the selected mod changes; the GUID is written later by PersistGuidIfDirty, when
        /// a build finishes, a pending switch is flushed or the component is disabled.
        /// </summary>
        private bool _guidDirty;
        /// <summary>
        /// Marks the built page as out of date, so the next OnTabOpen rebuilds it instead of
        /// reusing it.
        /// </summary>
        private bool _pageStale;
        // suspended per-section build
        private PageBuild _pageBuild;
        // loading marker
        private GameObject _loadingRow;

        public event Action<string, int> SharedSettingChanged;

        /// <summary>
        /// Only raises the flag; the actual rebuild waits for the next OnTabOpen. Does nothing when
        /// no instance is registered.
        /// </summary>
        internal static void MarkOpenInstanceStale()
        {
            if (_openInstance != null)
                _openInstance._pageStale = true;
        }

        /// <summary>
        /// Rebuilds the page of the enabled instance right away; since the instance is active this
        /// normally starts an incremental build. Exceptions are logged so the caller carries on.
        /// </summary>
        internal static void RefreshOpenInstance()
        {
            if (_openInstance == null || !_openInstance.isActiveAndEnabled)
                return;

            try
            {
                _openInstance.RebuildSelectedModUi();
            }
            catch (Exception e)
            {
                TorsaZoPlugin.Log.LogWarning("Failed to refresh config UI: " + e.Message);
            }
        }

        /// <summary>
        /// Registers this instance for the static helpers and re-enables the back pads. The page is
        /// rebuilt unless a full build just happened or TryBuild has not yet created the content
        /// root.
        /// </summary>
        private void OnEnable()
        {
            _openInstance = this;
            SetBackPadsEnabled(true);

            // build just finished, skip
            if (_uiFresh || _content == null)
                return;

            try
            {
                RebuildSelectedModUi();
            }
            catch (Exception e)
            {
                TorsaZoPlugin.Log.LogWarning("Failed to refresh config UI on enable: " + e.Message);
            }
        }

        /// <summary>
        /// If an incremental build is still running, the page is partial: the build is dropped, the
        /// search text cleared and the page marked stale so the next OnTabOpen rebuilds it from
        /// scratch. Any pending mod GUID is saved before the tab goes away.
        /// </summary>
        private void OnDisable()
        {
            if (ReferenceEquals(_openInstance, this))
                _openInstance = null;

            if (_pageBuild != null)
            {
                CancelPageBuild();
                ClearSettingsSearch();
                _pageStale = true;
            }

            PersistGuidIfDirty();
            SetBackPadsEnabled(true);
        }

        /// <summary>
        /// Looks up native widget templates first because every widget, header controls included,
        /// is cloned from them. Returns false only when the dropdown, toggle, slider and button
        /// templates are all missing; the input and label templates alone are not enough. Plugins
        /// are discovered and the saved selection restored before BuildModSelector, so the picker
        /// opens on that mod.
        /// </summary>
        internal bool TryBuild(Settings settings, RectTransform page)
        {
            _settings = settings;
            _dropdownTemplate = NativeWidgetFactory.FindDropdownTemplate(settings);
            _sliderTemplate = NativeWidgetFactory.FindSliderTemplate(settings);
            _toggleTemplate = NativeWidgetFactory.FindToggleTemplate(settings);
            _buttonTemplate = NativeWidgetFactory.FindButtonTemplate(settings);
            _inputFieldTemplate = NativeWidgetFactory.FindInputFieldTemplate(settings);
            _labelTemplate = NativeWidgetFactory.FindLabelTemplate(settings, _toggleTemplate, _sliderTemplate);

            if (_dropdownTemplate == null && _toggleTemplate == null && _sliderTemplate == null && _buttonTemplate == null)
            {
                TorsaZoPlugin.Log.LogWarning("No native widget templates found.");
                return false;
            }

            TorsaZoPlugin.Log.LogInfo(
                $"Widget templates: dropdown={_dropdownTemplate != null}, toggle={_toggleTemplate != null}, " +
                $"slider={_sliderTemplate != null}, button={_buttonTemplate != null}, " +
                $"input={_inputFieldTemplate != null}");

            // The header is pinned above the scroll area, so the picker, presets and search stay
            // in place while the settings scroll.
            _pinnedHeader = NativeWidgetFactory.CreatePinnedHeader(page, 142f);
            NativeWidgetFactory.CreateScrollableContent(page, out _content, 150f, 12f);

            // share native widget theme with field edit dialogs
            PresetEditDialog.Configure(_inputFieldTemplate, _buttonTemplate, _labelTemplate);

            _plugins = DiscoverOrEmpty();
            RestoreSelectedModIndex();
            BuildModSelector();

            // The preset tabs get RebuildSelectedModUi as their callback, so applying one
            // refreshes the shown page.
            _globalTabs = GlobalPresetTabs.Create(
                page, _buttonTemplate, _labelTemplate, RebuildSelectedModUi);

            // boot: main page only, mod page on first open
            if (isActiveAndEnabled)
                RebuildSelectedModUi();
            else
                _pageStale = true;

            // The fallback focus target resolves lazily: the mod picker when it exists, otherwise
            // the reset button.
            GamepadFocusKeeper.Attach(
                page.gameObject,
                settings.transform,
                () => _modPicker != null ? _modPicker.Selectable : _resetDefaultsButton);

            // Marks the build as fresh, so the first OnEnable or OnTabOpen after boot does not
            // rebuild again.
            _uiFresh = true;
            return true;
        }

        public void Initialize()
        {
            // Skips the work when a build just ran; otherwise it rediscovers plugins, keeps the
            // picker in step with the list and rebuilds.
            if (_uiFresh)
                return;

            _plugins = DiscoverOrEmpty();
            RestoreSelectedModIndex();
            RefreshModDropdownOptions();
            RebuildSelectedModUi();
            _uiFresh = true;
        }

        /// <summary>Keep the built content for the next tab open instead of rebuilding it.</summary>
        internal void PrepareSoftReopen()
        {
            // A stale page still forces OnTabOpen to rebuild despite this flag.
            _uiFresh = true;
        }

        internal void RefreshForReopen()
        {
            // Plugins are discovered again because the set may differ from the last open; the
            // index is restored against the new list before the options and the page are rebuilt.
            _plugins = DiscoverOrEmpty();
            RestoreSelectedModIndex();
            RefreshModDropdownOptions();
            RebuildSelectedModUi();
            _uiFresh = true;
        }

        /// <summary>
        /// Returns a non-null list in every case; a failed or null discovery yields an empty list,
        /// which leads to the empty-state page.
        /// </summary>
        private static List<DiscoveredPlugin> DiscoverOrEmpty()
        {
            try
            {
                return ConfigDiscovery.Discover() ?? new List<DiscoveredPlugin>();
            }
            catch (Exception e)
            {
                TorsaZoPlugin.Log.LogWarning("Config discovery failed; showing empty mod list: " + e.Message);
                return new List<DiscoveredPlugin>();
            }
        }

        public void OnTabOpen(Button backButton, Button okButton)
        {
            try
            {
                // Everything runs inside one try block, so a failure while opening is logged
                // instead of breaking the tab switch.
                SessionSnapshot.Begin();
                ModConfigPanel.StripSettingsChrome(_settings);

                // A fresh, non-stale page is reused as is; both branches clear _uiFresh so later
                // enables rebuild normally.
                if (_uiFresh && !_pageStale)
                    _uiFresh = false;
                else
                {
                    _uiFresh = false;
                    RebuildSelectedModUi();
                }

                // The footer buttons are stored for ApplyNavigation, which links the last page
                // group and the tabs to them.
                _backButton = backButton;
                _okButton = okButton;
                // Forces LateUpdate to reapply mod glyph visibility even if the gamepad state did
                // not change.
                _modGlyphState = -1;

                RequestNavigation();
                GamepadSupport.ConfigureFromFooter(_settings);
                SetBackPadsEnabled(true);

                // The focus fallback is requested only while gamepad input is active.
                if (GamepadSupport.IsActive)
                {
                    var keeper = GetComponent<GamepadFocusKeeper>();
                    if (keeper != null)
                        keeper.FocusFallback();
                }
            }
            catch (Exception e)
            {
                TorsaZoPlugin.Log.LogWarning("OnTabOpen failed: " + e.Message);
            }
        }

        private void RequestNavigation()
        {
            _navDirty = true;
        }

        /// <summary>
        /// True only during the frame in which ConsumeBack handled a back press.
        /// </summary>
        internal static bool BackHandledThisFrame => _backHandledFrame == Time.frameCount;

        private static bool GuiInputFieldIsKeyboardOpen()
        {
            try
            {
                // Any exception while reading the keyboard state counts as the keyboard being
                // closed.
                return GuiInputField.VirtualKeyboardOpen;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs in both Update and LateUpdate. It only overwrites the remembered field when one is
        /// focused, so the last field and frame persist after focus moves away.
        /// </summary>
        private void RememberEditingField()
        {
            var focused = FocusedInputField();

            if (focused == null)
                return;

            _editingField = focused;
            _editingFrame = Time.frameCount;
        }

        /// <summary>
        /// Decides which input field a back press should close. A focused field wins. Otherwise the
        /// remembered field counts if it is still active and either the virtual keyboard is open,
        /// or it was seen this frame or last and the current selection is empty, inside the field
        /// or an ancestor of it. Example: a field remembered on frame 100 with no selection is
        /// returned on frame 101 and gives null on frame 102.
        /// </summary>
        private GuiInputField EditingField()
        {
            var focused = FocusedInputField();

            if (focused != null)
                return focused;

            if (_editingField == null || !_editingField.isActiveAndEnabled)
                return null;

            // virtual keyboard up
            if (GuiInputFieldIsKeyboardOpen())
                return _editingField;

            // focus just switched to slider
            if (_editingFrame != Time.frameCount && _editingFrame != Time.frameCount - 1)
                return null;

            var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (current == null || current.transform.IsChildOf(_editingField.transform) || _editingField.transform.IsChildOf(current.transform))
                return _editingField;

            return null;
        }

        private void SetBackPadsEnabled(bool enabled)
        {
            // Back pads are found once under the back button, including inactive children; the
            // lookup repeats while nothing is cached, for example before _settings is set.
            if (_backPads == null || _backPads.Length == 0)
            {
                if (_settings != null && _settings.m_backButton != null)
                    _backPads = _settings.m_backButton.GetComponentsInChildren<UIGamePad>(true);
            }

            if (_backPads == null)
                return;

            for (var i = 0; i < _backPads.Length; i++)
            {
                var backPad = _backPads[i];
                // Only components whose state differs are written.
                if (backPad != null && backPad.enabled != enabled)
                    backPad.enabled = enabled;
            }
        }

        /// <summary>
        /// Advances any incremental build first, then handles gamepad mod cycling. Cycling needs an
        /// active gamepad, at least two plugins and the picker, and stays idle while a keybind is
        /// being captured, a picker popup is open or the preset dialog is shown.
        /// </summary>
        private void Update()
        {
            RememberEditingField();
            UpdatePageSwitch();

            if (!GamepadSupport.IsActive || _plugins.Count < 2 || _modPicker == null)
                return;

            if (KeybindCapture.IsListening || KeybindCapture.CommittedThisFrame || ModPicker.IsAnyOpen || PresetEditDialog.IsOpen)
                return;

            var delta = 0;
            if (GamepadSupport.GetButtonDown(PrevModButton))
                delta = -1;
            else if (GamepadSupport.GetButtonDown(NextModButton))
                delta = 1;

            if (delta == 0)
                return;

            // Wraps in both directions: with 5 plugins, index 0 and delta -1 give (0-1+5)%5 = 4,
            // and index 4 with +1 gives 0. The picker options are reset with the new index before
            // OnModChanged starts the build.
            var next = (_selectedModIndex + delta + _plugins.Count) % _plugins.Count;
            _modPicker.SetOptions(BuildModOptionNames(), next);
            OnModChanged(next);
        }

        /// <summary>
        /// Navigation is applied here, after Update has added or filtered rows, and only after a
        /// forced canvas update so layout is current when the links are computed.
        /// </summary>
        private void LateUpdate()
        {
            RememberEditingField();
            UpdateModGlyphs();

            if (!_navDirty || !isActiveAndEnabled)
                return;

            _navDirty = false;
            Canvas.ForceUpdateCanvases();
            ApplyNavigation();
        }

        private void UpdateModGlyphs()
        {
            // The glyphs show under the same gamepad and plugin-count conditions that let Update
            // cycle mods; the components are touched only when the wanted state changes.
            var want = GamepadSupport.IsActive && _plugins.Count > 1 ? 1 : 0;
            if (want == _modGlyphState)
                return;

            _modGlyphState = want;
            if (_prevModGlyph != null)
                _prevModGlyph.SetVisible(want == 1);
            if (_nextModGlyph != null)
                _nextModGlyph.SetVisible(want == 1);
        }

        public void OnOkAsync(OkActionCompletedHandler okActionCompletedCallback)
        {
            // Completes at once without applying anything; entry values are written from the
            // widget callbacks as they change.
            if (okActionCompletedCallback != null)
                okActionCompletedCallback();
        }

        public void OnBack()
        {
        }

        public void OnSharedSettingChanged(string setting, int value)
        {
        }

        public void Terminate()
        {
        }

        /// <summary>
        /// Creates the pinned header controls once: a mod column with the picker and cycle glyphs
        /// next to the reset button, a preset row and the settings search row. Without a pinned
        /// header they go into the scroll content; with neither, nothing is built and the tab has
        /// no picker.
        /// </summary>
        private void BuildModSelector()
        {
            var headerParent = _pinnedHeader != null ? _pinnedHeader : _content;
            if (headerParent == null)
            {
                TorsaZoPlugin.Log.LogWarning("Mod picker skipped — missing header parent.");
                return;
            }

            var options = BuildModOptionNames();

            // Clamps to the option list, which holds at least the placeholder; with 3 options, an
            // index of 7 becomes 2.
            _selectedModIndex = Mathf.Clamp(_selectedModIndex, 0, Mathf.Max(0, options.Count - 1));

            NativeWidgetFactory.CreateHeaderColumns(
                headerParent, "ModAndReset",
                out var modColumn, out var resetColumn);

            _modPicker = ModPicker.Create(
                modColumn,
                _buttonTemplate,
                _labelTemplate,
                null,
                options,
                _selectedModIndex,
                OnModChanged,
                _inputFieldTemplate,
                _dropdownTemplate,
                true,
                true,
                "Search mods...",
                "(No mod configs found)");

            if (_modPicker?.Selectable != null)
                _selectables.Add(_modPicker.Selectable);

            _prevModGlyph = ControllerGlyph.Create(modColumn, PrevModButton, _labelTemplate);
            // The glyphs are moved to the two ends of the mod column, around the picker.
            if (_prevModGlyph) _prevModGlyph.transform.SetAsFirstSibling();
            _nextModGlyph = ControllerGlyph.Create(modColumn, NextModButton, _labelTemplate);
            if (_nextModGlyph) _nextModGlyph.transform.SetAsLastSibling();

            _resetDefaultsButton = NativeWidgetFactory.CreateInlineButton(
                resetColumn, _buttonTemplate, "Reset to Defaults", 180f);
            // Falls back to a step button when the inline button cannot be created from the
            // template.
            if (_resetDefaultsButton == null)
            {
                _resetDefaultsButton = NativeWidgetFactory.CreateStepButton(
                    resetColumn, _buttonTemplate, "Reset to Defaults");
            }

            if (_resetDefaultsButton != null)
            {
                var layout = _resetDefaultsButton.GetComponent<LayoutElement>();
                if (layout != null)
                    layout.flexibleWidth = 1f;

                // Existing runtime listeners are removed, so reset is the only runtime action on
                // this button.
                _resetDefaultsButton.onClick.RemoveAllListeners();
                _resetDefaultsButton.onClick.AddListener(ResetSelectedModToDefaults);
                _selectables.Add(_resetDefaultsButton);
            }

            NativeWidgetFactory.CreateHeaderColumns(
                headerParent, "Presets",
                out var presetColumn, out var actionColumn);

            _presetBar = PresetBar.Create(
                presetColumn, actionColumn, _buttonTemplate, _labelTemplate, RebuildSelectedModUi);
            if (_presetBar != null)
            {
                // The preset bar is bound to the selected plugin, or to null when there is none.
                _presetBar.Bind(SelectedPluginOrNull());
                _selectables.AddRange(_presetBar.Selectables);
            }

            var searchRow = NativeWidgetFactory.CreateRow(headerParent, "SettingsSearch");
            _settingsSearchField = NativeWidgetFactory.CreateSearchField(
                searchRow, _inputFieldTemplate, "Search settings...", OnSettingsSearchChanged);
            if (_settingsSearchField != null)
                _selectables.Add(_settingsSearchField);

            TorsaZoPlugin.Log.LogInfo($"Mod picker ready with {_plugins.Count} mod(s).");
        }

        /// <summary>
        /// Filters only when the trimmed text differs from what was last applied; with "fov"
        /// applied, typing "fov " does nothing.
        /// </summary>
        private void OnSettingsSearchChanged(string value)
        {
            _settingsSearchQuery = value ?? string.Empty;
            if (string.Equals(_settingsSearchQuery.Trim(), _appliedSearchQuery, StringComparison.Ordinal))
                return;

            ApplySettingsFilter();
        }

        /// <summary>
        /// Resets the stored query and the visible text; callers reapply the filter or rebuild
        /// themselves.
        /// </summary>
        private void ClearSettingsSearch()
        {
            _settingsSearchQuery = string.Empty;
            if (_settingsSearchField != null)
                NativeWidgetFactory.SetInputFieldText(_settingsSearchField, string.Empty);
        }

        /// <summary>
        /// Returns true when a back press was used to end an input edit. It returns false when no
        /// instance is enabled or no field is being edited, leaving the press to the caller.
        /// </summary>
        internal static bool TryConsumeBack()
        {
            if (_openInstance == null || !_openInstance.isActiveAndEnabled)
                return false;

            return _openInstance.ConsumeBack();
        }

        private bool ConsumeBack()
        {
            var editing = EditingField();
            if (editing == null || !editing.isActiveAndEnabled)
                return false;

            // The frame is recorded first, so BackHandledThisFrame reports the press to other
            // handlers during this frame.
            _backHandledFrame = Time.frameCount;
            editing.DeactivateInputField(false);
            _editingField = null;
            _editingFrame = -1;

            // Backing out of the search box also empties it and shows every row again, then keeps
            // gamepad focus on the box.
            if (ReferenceEquals(editing, _settingsSearchField))
            {
                ClearSettingsSearch();
                ApplySettingsFilter();

                if (GamepadSupport.IsActive)
                    GamepadSupport.Select(editing);

                return true;
            }

            // For a slider's value box, gamepad focus returns to the slider it belongs to; other
            // fields keep focus themselves.
            var slider = SliderValueLink.SliderFor(editing);
            if (GamepadSupport.IsActive)
                GamepadSupport.Select(slider != null ? slider : (Selectable)editing);

            return true;
        }

        private GuiInputField FocusedInputField()
        {
            // Only selections under the settings hierarchy count. The field may be the selected
            // object or one of its ancestors, and it must report isFocused.
            var current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (current == null || _settings == null || !current.transform.IsChildOf(_settings.transform))
                return null;

            var field = current.GetComponent<GuiInputField>() ?? current.GetComponentInParent<GuiInputField>();
            return field != null && field.isFocused ? field : null;
        }

        /// <summary>
        /// Each option reads as the plugin name and version. A single placeholder is used when
        /// there are no plugins, so the option count can be 1 while _plugins is empty.
        /// </summary>
        private List<string> BuildModOptionNames()
        {
            var options = new List<string>();
            for (var i = 0; i < _plugins.Count; i++)
                options.Add(_plugins[i].Name + " " + _plugins[i].Version);

            if (options.Count == 0)
                options.Add("(No mod configs found)");

            return options;
        }

        private void RefreshModDropdownOptions()
        {
            // A no-op until BuildModSelector has created the picker.
            if (_modPicker == null)
                return;

            var options = BuildModOptionNames();
            // Clamps the index against the new list, then rebinds the preset bar to whatever
            // plugin the clamped index now points at.
            _selectedModIndex = Mathf.Clamp(_selectedModIndex, 0, Mathf.Max(0, options.Count - 1));
            _modPicker.SetOptions(options, _selectedModIndex);
            _presetBar?.Bind(SelectedPluginOrNull());
        }

        private DiscoveredPlugin SelectedPluginOrNull()
        {
            if (_selectedModIndex < 0 || _selectedModIndex >= _plugins.Count)
                return null;

            return _plugins[_selectedModIndex];
        }

        /// <summary>
        /// The GUID is only marked dirty here and written when the build completes, so cycling
        /// through mods faster than builds finish does not save on every step. While active, the
        /// page rebuilds incrementally with resetView, which clears the search and scrolls to the
        /// top; while inactive, RebuildSelectedModUi takes the synchronous path.
        /// </summary>
        private void OnModChanged(int index)
        {
            _selectedModIndex = index;
            _guidDirty = true;
            _presetBar?.Bind(SelectedPluginOrNull());

            // inactive: build synchronously
            if (!isActiveAndEnabled)
            {
                RebuildSelectedModUi();
                return;
            }

            StartPageBuild(resetView: true);
        }

        /// <summary>
        /// Matches the stored GUID case-insensitively against the discovered plugins; returns -1
        /// when nothing is stored or that plugin is not present.
        /// </summary>
        private int IndexForSavedModGuid()
        {
            var saved = TorsaZoPlugin.LastSelectedModGuid?.Value;
            if (string.IsNullOrEmpty(saved))
                return -1;

            for (var i = 0; i < _plugins.Count; i++)
            {
                if (string.Equals(_plugins[i].Guid, saved, StringComparison.OrdinalIgnoreCase))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Prefers the stored GUID when remembering is on and the GUID resolves. Otherwise it keeps
        /// the current index clamped into range, and it uses 0 for an empty list.
        /// </summary>
        private void RestoreSelectedModIndex()
        {
            if (_plugins.Count == 0)
            {
                _selectedModIndex = 0;
                return;
            }

            if (TorsaZoPlugin.RememberLastMod?.Value == true)
            {
                var saved = IndexForSavedModGuid();
                if (saved >= 0)
                {
                    _selectedModIndex = saved;
                    return;
                }
            }

            _selectedModIndex = Mathf.Clamp(_selectedModIndex, 0, _plugins.Count - 1);
        }

        /// <summary>
        /// Writes only when remembering is enabled and the index is valid, and saves the config
        /// file immediately.
        /// </summary>
        private void PersistSelectedModGuid()
        {
            if (TorsaZoPlugin.RememberLastMod?.Value != true)
                return;

            if (_plugins.Count == 0 || _selectedModIndex < 0 || _selectedModIndex >= _plugins.Count)
                return;

            TorsaZoPlugin.LastSelectedModGuid.Value = _plugins[_selectedModIndex].Guid;
            TorsaZoPlugin.Instance?.Config?.Save();
        }

        /// <summary>
        /// Unlike PersistSelectedModGuid, this ignores the remember setting, because it backs the
        /// explicit "Last selected mod" picker.
        /// </summary>
        private void PersistRememberedModGuid(int index)
        {
            if (_plugins.Count == 0 || index < 0 || index >= _plugins.Count)
                return;

            TorsaZoPlugin.LastSelectedModGuid.Value = _plugins[index].Guid;
            TorsaZoPlugin.Instance?.Config?.Save();
        }

        /// <summary>
        /// Skips null and read-only entries. Reference and Nullable types take their default as is,
        /// even null; a value type with a null default gets a fresh instance, so an int reads 0 and
        /// a bool false. A failing entry is logged and the rest still reset. The log counts only
        /// successes, and the page is rebuilt afterwards to show the new values.
        /// </summary>
        private void ResetSelectedModToDefaults()
        {
            if (_plugins.Count == 0 || _selectedModIndex < 0 || _selectedModIndex >= _plugins.Count)
                return;

            var plugin = _plugins[_selectedModIndex];
            var count = 0;

            for (var s = 0; s < plugin.Sections.Count; s++)
            {
                var section = plugin.Sections[s];
                for (var i = 0; i < section.Entries.Count; i++)
                {
                    var entry = section.Entries[i];
                    if (entry == null || ConfigEntryAccess.IsReadOnly(entry))
                        continue;

                    try
                    {
                        var def = entry.DefaultValue;
                        if (def != null || entry.SettingType.IsClass || Nullable.GetUnderlyingType(entry.SettingType) != null)
                        {
                            entry.BoxedValue = def;
                        }
                        else
                        {
                            entry.BoxedValue = Activator.CreateInstance(entry.SettingType);
                        }

                        Save(entry);
                        count++;
                    }
                    catch (Exception e)
                    {
                        TorsaZoPlugin.Log.LogWarning($"Reset failed for {entry.Definition}: {e.Message}");
                    }
                }
            }

            TorsaZoPlugin.Log.LogInfo($"Reset {count} setting(s) to defaults for {plugin.Name}.");
            RebuildSelectedModUi();
        }

        /// <summary>
        /// Active with a content root and a selected plugin: start an incremental build. Otherwise,
        /// as at boot while hidden or with no plugins, build synchronously.
        /// </summary>
        private void RebuildSelectedModUi()
        {
            // build continues over frames in Update
            if (isActiveAndEnabled && _content != null && SelectedPluginOrNull() != null)
            {
                StartPageBuild(resetView: false);
                return;
            }

            RebuildSelectedModUiNow();
        }

        /// <summary>One-shot build for empty state and boot (not per controller-click).</summary>
        private void RebuildSelectedModUiNow()
        {
            // Drops any running incremental build and flushes a pending GUID before the rows are
            // destroyed.
            FlushPendingSwitch();
            _pageStale = false;
            ClearDynamicRows();
            _selectables.Clear();
            _presetBar?.RefreshState();
            _globalTabs?.MarkDirty();
            // Header controls go in first, so the SelectableStart indices of page rows follow
            // them.
            CollectFixedSelectables(_selectables);
            _fixedSelectableCount = _selectables.Count;

            // Empty state: a single message row, then the filter, so the visible list and
            // navigation are reset.
            if (_plugins.Count == 0 || _selectedModIndex < 0 || _selectedModIndex >= _plugins.Count)
            {
                var empty = NativeWidgetFactory.CreateSectionHeader(_content, _labelTemplate, "No configurable mods loaded.");
                if (empty != null)
                    _dynamicRows.Add(empty.gameObject);
                ApplySettingsFilter();
                return;
            }

            var plugin = _plugins[_selectedModIndex];

            for (var s = 0; s < plugin.Sections.Count; s++)
            {
                var section = plugin.Sections[s];
                var visibleEntries = VisibleEntries(plugin, section);
                var filterSection = BuildSectionHeader(section);

                for (var i = 0; i < visibleEntries.Count; i++)
                    BuildEntryRow(plugin, section, visibleEntries[i], filterSection);
            }

            // The no-match row comes after every section, so it sits at the bottom; it stays
            // hidden until a search matches nothing.
            CreateNoMatchHeader();
            ApplySettingsFilter();
        }

        /// <summary>
        /// The order used here is the order header controls take in _selectables and
        /// _visibleSelectables: global tabs, picker, reset, presets, search.
        /// </summary>
        private void CollectFixedSelectables(List<Selectable> dest)
        {
            if (_globalTabs != null)
                dest.AddRange(_globalTabs.Selectables);
            if (_modPicker?.Selectable != null)
                dest.Add(_modPicker.Selectable);
            if (_resetDefaultsButton != null)
                dest.Add(_resetDefaultsButton);
            if (_presetBar != null)
                dest.AddRange(_presetBar.Selectables);
            if (_settingsSearchField != null)
                dest.Add(_settingsSearchField);
        }

        /// <summary>
        /// Keeps the entries ShouldRenderEntry accepts. In this plugin's own General section it
        /// drops the stored mod GUID, because CreateRememberedModPicker shows a picker for that
        /// value instead.
        /// </summary>
        private static List<ConfigEntryBase> VisibleEntries(DiscoveredPlugin plugin, DiscoveredSection section)
        {
            var entries = new List<ConfigEntryBase>();
            for (var i = 0; i < section.Entries.Count; i++)
            {
                var entry = section.Entries[i];
                if (!ConfigDiscovery.ShouldRenderEntry(entry))
                    continue;

                if (IsOwnPluginGeneralSection(plugin, section))
                {
                    if (string.Equals(entry.Definition.Key, TorsaZoPlugin.LastSelectedModGuidKey, StringComparison.OrdinalIgnoreCase))
                        continue;
                }

                entries.Add(entry);
            }

            return entries;
        }

        private FilterSection BuildSectionHeader(DiscoveredSection section)
        {
            var filterSection = new FilterSection();
            // The section is registered even if its header cannot be created, so its rows are
            // still filtered and navigated.
            _filterSections.Add(filterSection);

            var header = NativeWidgetFactory.CreateSectionHeader(_content, _labelTemplate, section.Name);
            if (header != null)
            {
                _dynamicRows.Add(header.gameObject);
                filterSection.Header = header.gameObject;
            }

            return filterSection;
        }

        /// <summary>
        /// Brackets widget creation. The haystack is built first, SelectableStart and SelectableEnd
        /// mark the controls added meanwhile, and every GameObject appended to _dynamicRows
        /// meanwhile becomes one of the row's blocks. If creation throws halfway, whatever was
        /// built is still recorded, so filtering and cleanup still reach it.
        /// </summary>
        private void BuildEntryRow(DiscoveredPlugin plugin, DiscoveredSection section, ConfigEntryBase entry, FilterSection filterSection)
        {
            var row = new FilterRow
            {
                Haystack = BuildSearchHaystack(entry, section.Name),
                SelectableStart = _selectables.Count
            };

            var dynamicStart = _dynamicRows.Count;

            try
            {
                CreateEntryWidget(entry);

                // This plugin's RememberLastMod row is followed by the last-selected-mod picker;
                // the picker's block joins the same FilterRow, so it hides and shows with that
                // row.
                if (IsOwnPluginGeneralSection(plugin, section)
                    && string.Equals(entry.Definition.Key, "RememberLastMod", StringComparison.OrdinalIgnoreCase))
                {
                    CreateRememberedModPicker();
                }
            }
            catch (Exception e)
            {
                TorsaZoPlugin.Log.LogWarning(
                    $"Failed to create widget for {plugin.Guid}/{entry.Definition}: {e.Message}");
            }

            for (var i = dynamicStart; i < _dynamicRows.Count; i++)
                row.Blocks.Add(_dynamicRows[i]);

            row.SelectableEnd = _selectables.Count;
            filterSection.Rows.Add(row);
        }

        private void CreateNoMatchHeader()
        {
            // Created inactive; ApplySettingsFilter turns it on only when filtering leaves no
            // visible row.
            var header = NativeWidgetFactory.CreateSectionHeader(_content, _labelTemplate, "No settings match your search.");
            if (header != null)
            {
                _dynamicRows.Add(header.gameObject);
                _noMatchHeader = header.gameObject;
                _noMatchHeader.SetActive(false);
            }
        }

        // per-section incremental build
        private void UpdatePageSwitch()
        {
            if (_pageBuild != null)
                ContinuePageBuild();
        }

        /// <summary>
        /// Restarts building for the selected plugin, and builds synchronously instead when there
        /// is no plugin or no content root. resetView, used on mod changes, clears the search and
        /// scrolls to the top; plain rebuilds keep both.
        /// </summary>
        private void StartPageBuild(bool resetView)
        {
            CancelPageBuild();

            var plugin = SelectedPluginOrNull();
            if (plugin == null || _content == null)
            {
                RebuildSelectedModUiNow();
                return;
            }

            if (resetView)
            {
                ClearSettingsSearch();
                ScrollListToTop();
            }

            _pageStale = false;
            ClearDynamicRows();
            _selectables.Clear();
            CollectFixedSelectables(_selectables);
            _fixedSelectableCount = _selectables.Count;

            // Records the query in effect, so the slices filter their new rows with it until
            // ApplySettingsFilter replaces it.
            _appliedSearchQuery = (_settingsSearchQuery ?? string.Empty).Trim();
            _visibleSelectables.Clear();
            _visibleSelectables.AddRange(_selectables);

            // The loading row is added before the first slice, and that slice runs at once, so
            // part of the page appears this frame.
            CreateLoadingRow();

            _pageBuild = new PageBuild { Plugin = plugin };
            ContinuePageBuild();
        }

        /// <summary>
        /// Resumes at the last FilterSection and its current row count, because a slice can stop
        /// midway through a section; only rows from that point on are filtered afterwards. Each
        /// slice builds at least one row even when over budget, then continues until BuildBudgetMs
        /// elapses.
        /// </summary>
        private void ContinuePageBuild()
        {
            var build = _pageBuild;
            var sections = build.Plugin.Sections;
            var sectionStart = Mathf.Max(0, _filterSections.Count - 1);
            var rowStart = _filterSections.Count > 0 ? _filterSections[sectionStart].Rows.Count : 0;

            _buildClock.Restart();
            var didWork = false;

            // A section with no visible entries costs a header and an index step without counting
            // as work. Example: with section A holding 3 entries, a slow first slice builds A's
            // header and first row and then stops; the next slice resumes at A's second row.
            while (build.SectionIndex < sections.Count
                   && (!didWork || _buildClock.Elapsed.TotalMilliseconds < BuildBudgetMs))
            {
                var section = sections[build.SectionIndex];

                if (build.Current == null)
                {
                    build.Visible = VisibleEntries(build.Plugin, section);
                    build.Current = BuildSectionHeader(section);
                    build.EntryIndex = 0;
                }

                if (build.EntryIndex < build.Visible.Count)
                {
                    BuildEntryRow(build.Plugin, section, build.Visible[build.EntryIndex], build.Current);
                    build.EntryIndex++;
                    didWork = true;
                }
                else
                {
                    build.SectionIndex++;
                    build.Current = null;
                }
            }

            // Unfinished: filter just the new rows, and move the loading row back to the end,
            // since rows were appended after it. Navigation is rebuilt on every tenth slice, and
            // the next Update continues.
            if (build.SectionIndex < sections.Count)
            {
                FilterNewRows(sectionStart, rowStart);

                if (_loadingRow != null)
                    _loadingRow.transform.SetAsLastSibling();

                if (build.Frames % BuildNavRefreshFrames == 0)
                    _navDirty = true;

                build.Frames++;
                return;
            }

            // Finished: remove the loading row, add the no-match row, refresh preset and tab
            // state, and save a pending GUID. It then runs a full filter, which also rebuilds the
            // visible list and requests navigation.
            CancelPageBuild();

            CreateNoMatchHeader();
            _presetBar?.RefreshState();
            _globalTabs?.MarkDirty();
            PersistGuidIfDirty();
            ApplySettingsFilter();
            _pageStale = false;
        }

        private void CancelPageBuild()
        {
            // Stops the build and removes the loading row; rows already built stay.
            _pageBuild = null;
            RemoveLoadingRow();
        }

        private void CreateLoadingRow()
        {
            RemoveLoadingRow();
            var loading = NativeWidgetFactory.CreateSectionHeader(_content, _labelTemplate, "Loading settings...");
            if (loading != null)
            {
                _loadingRow = loading.gameObject;
                _dynamicRows.Add(_loadingRow);
            }
        }

        private void RemoveLoadingRow()
        {
            if (_loadingRow == null)
                return;

            // Removed from _dynamicRows so ClearDynamicRows will not touch it again. It is hidden
            // before Destroy because destruction is deferred until later in the frame.
            _dynamicRows.Remove(_loadingRow);
            _loadingRow.SetActive(false);
            Destroy(_loadingRow);
            _loadingRow = null;
        }

        // carry pending state before switch
        private void FlushPendingSwitch()
        {
            // The search is cleared only when a build was interrupted.
            var hadBuild = _pageBuild != null;
            CancelPageBuild();
            if (hadBuild)
                ClearSettingsSearch();
            PersistGuidIfDirty();
        }

        private void PersistGuidIfDirty()
        {
            if (!_guidDirty)
                return;

            _guidDirty = false;
            PersistSelectedModGuid();
        }

        private void ScrollListToTop()
        {
            // Resets the content's vertical anchored position to 0 and stops scroll inertia, so
            // the list does not keep moving afterwards.
            if (!(_content is RectTransform rect))
                return;

            rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, 0f);
            var scrollRect = _content.GetComponentInParent<ScrollRect>();
            if (scrollRect != null)
                scrollRect.velocity = Vector2.zero;
        }

        /// <summary>
        /// Reapplies the current query to every row. An empty trimmed query shows all rows and
        /// headers; otherwise a header stays visible only when at least one of its rows matches.
        /// The visible list is rebuilt from scratch: fixed header controls first, then the controls
        /// of each visible row in page order.
        /// </summary>
        private void ApplySettingsFilter()
        {
            var query = (_settingsSearchQuery ?? string.Empty).Trim();
            _appliedSearchQuery = query;
            var filtering = query.Length > 0;
            var visibleRows = 0;

            _visibleSelectables.Clear();
            for (var i = 0; i < _fixedSelectableCount && i < _selectables.Count; i++)
                _visibleSelectables.Add(_selectables[i]);

            for (var s = 0; s < _filterSections.Count; s++)
            {
                var section = _filterSections[s];
                // Counts restart here; FilterNewRows only adds to them.
                section.VisibleCount = 0;

                for (var r = 0; r < section.Rows.Count; r++)
                {
                    if (ApplyRowFilter(section.Rows[r], filtering, query))
                    {
                        section.VisibleCount++;
                        visibleRows++;
                    }
                }

                ApplySectionHeaderFilter(section, filtering);
            }

            if (_noMatchHeader != null)
                _noMatchHeader.SetActive(filtering && visibleRows == 0);

            RequestNavigation();
        }

        /// <summary>
        /// Filters only the rows a build slice just added, using the applied query. It starts at
        /// rowStart in sectionStart and at row 0 in later sections. Counts are not reset, so totals
        /// from earlier slices carry over, and headers are updated for the same sections.
        /// </summary>
        private void FilterNewRows(int sectionStart, int rowStart)
        {
            var query = _appliedSearchQuery ?? string.Empty;
            var filtering = query.Length > 0;

            for (var s = sectionStart; s < _filterSections.Count; s++)
            {
                var section = _filterSections[s];
                var firstRow = s == sectionStart ? rowStart : 0;
                for (var r = firstRow; r < section.Rows.Count; r++)
                {
                    if (ApplyRowFilter(section.Rows[r], filtering, query))
                        section.VisibleCount++;
                }

                ApplySectionHeaderFilter(section, filtering);
            }
        }

        /// <summary>
        /// Matches case-insensitively against the row's haystack and toggles only the blocks whose
        /// state differs. A visible row appends its controls to _visibleSelectables; for example,
        /// the query "speed" keeps a row keyed RunSpeed.
        /// </summary>
        private bool ApplyRowFilter(FilterRow row, bool filtering, string query)
        {
            var visible = !filtering || ContainsIgnoreCase(row.Haystack, query);

            for (var i = 0; i < row.Blocks.Count; i++)
            {
                if (row.Blocks[i] != null && row.Blocks[i].activeSelf != visible)
                    row.Blocks[i].SetActive(visible);
            }

            if (!visible)
                return false;

            for (var i = row.SelectableStart; i < row.SelectableEnd && i < _selectables.Count; i++)
                _visibleSelectables.Add(_selectables[i]);

            return true;
        }

        private static void ApplySectionHeaderFilter(FilterSection section, bool filtering)
        {
            // While filtering, a header whose section has no visible rows is hidden.
            var visible = !filtering || section.VisibleCount > 0;
            if (section.Header != null && section.Header.activeSelf != visible)
                section.Header.SetActive(visible);
        }

        private static string BuildSearchHaystack(ConfigEntryBase entry, string sectionName)
        {
            // Section, key, display name and description are joined by newlines, so a query
            // matches within one field and spans two only if it contains a newline itself.
            return string.Join("\n", new[]
            {
                sectionName ?? string.Empty,
                entry?.Definition?.Key ?? string.Empty,
                ConfigDiscovery.GetDisplayName(entry) ?? string.Empty,
                ResolveEntryDescription(entry) ?? string.Empty
            });
        }

        private static bool ContainsIgnoreCase(string haystack, string needle)
        {
            // An empty haystack never matches; callers only reach this with a non-empty query.
            return !string.IsNullOrEmpty(haystack)
                   && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsOwnPluginGeneralSection(DiscoveredPlugin plugin, DiscoveredSection section)
        {
            // Case-insensitive match of this plugin's own GUID and a section named General.
            return plugin != null
                && string.Equals(plugin.Guid, TorsaZoPlugin.GUID, StringComparison.OrdinalIgnoreCase)
                && string.Equals(section.Name, "General", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Offers the stored GUID as a mod picker inside the settings, starting on the stored mod
        /// when it resolves and otherwise on the clamped current selection. Picking writes the GUID
        /// even when remembering is off. When remembering is on, the page also switches to the
        /// picked mod, which starts a new build that replaces the current rows, this picker
        /// included.
        /// </summary>
        private void CreateRememberedModPicker()
        {
            var options = BuildModOptionNames();
            var saved = IndexForSavedModGuid();
            var index = saved >= 0 ? saved : Mathf.Clamp(_selectedModIndex, 0, Mathf.Max(0, options.Count - 1));

            var block = NativeWidgetFactory.CreateSettingBlock(_content, "LastSelectedMod");
            _dynamicRows.Add(block.gameObject);

            var picker = ModPicker.Create(
                block,
                _buttonTemplate,
                _labelTemplate,
                "Last selected mod",
                options,
                index,
                selected =>
                {
                    PersistRememberedModGuid(selected);
                    if (TorsaZoPlugin.RememberLastMod?.Value == true && selected >= 0 && selected < _plugins.Count)
                    {
                        _selectedModIndex = selected;
                        RefreshModDropdownOptions();
                        OnModChanged(selected);
                    }
                },
                _inputFieldTemplate,
                _dropdownTemplate,
                false,
                true,
                "Search mods...",
                "(No mod configs found)");

            if (picker?.Selectable != null)
                _selectables.Add(picker.Selectable);

            NativeWidgetFactory.CreateDescription(block, _labelTemplate, "Mod opened by default when you return to Mod Configs.");
        }

        /// <summary>
        /// Chooses one control per entry, in this order: description only when the name is hidden,
        /// keybind, toggle for bool-like values, numeric slider or stepper, enum picker, picker for
        /// strings with an acceptable-value list, and a text field for everything else. Every
        /// branch except the hidden-name one adds the description and greys out the entry's
        /// controls when it is read-only.
        /// </summary>
        private void CreateEntryWidget(ConfigEntryBase entry)
        {
            if (!ConfigDiscovery.ShouldRenderEntry(entry))
                return;

            // VisibleEntries filters this key only in this plugin's own General section; this
            // check stops it in any section.
            if (string.Equals(entry.Definition.Key, TorsaZoPlugin.LastSelectedModGuidKey, StringComparison.OrdinalIgnoreCase))
            {
                TorsaZoPlugin.Log.LogWarning("LastSelectedModGuid reached widget creation; skipping raw GUID field.");
                return;
            }

            var label = ConfigDiscovery.GetDisplayName(entry);
            var type = entry.SettingType;
            var description = ResolveEntryDescription(entry);
            var readOnly = ConfigEntryAccess.IsReadOnly(entry);
            // Controls added from here on belong to this entry; ApplyReadOnlyToTracked disables
            // them as a group.
            var selectableStart = _selectables.Count;

            var block = NativeWidgetFactory.CreateSettingBlock(_content, label);

            // A hidden-name entry shows only its description. minHeight 0 lets the block shrink to
            // that text, and no selectable is added.
            if (ConfigEntryAccess.HidesSettingName(entry))
            {
                var layout = block.GetComponent<LayoutElement>();
                if (layout != null)
                    layout.minHeight = 0f;

                _dynamicRows.Add(block.gameObject);
                NativeWidgetFactory.CreateDescription(block, _labelTemplate, description);
                return;
            }

            _dynamicRows.Add(block.gameObject);

            if (ClientLocalBindings.IsBinding(entry))
            {
                CreateKeybindControl(entry, label, block, readOnly);
                NativeWidgetFactory.CreateDescription(block, _labelTemplate, description);
                ApplyReadOnlyToTracked(selectableStart, readOnly);
                return;
            }

            // Checked before the enum branch, so a two-value on/off enum becomes a toggle; it
            // needs a toggle template, and without one the entry falls through to later branches.
            // Callbacks check read-only at change time as well as at build time.
            if (TryGetBoolLike(entry, out var boolValue, out var boolSetter) && _toggleTemplate != null)
            {
                var toggle = NativeWidgetFactory.CreateToggle(block, _toggleTemplate, _labelTemplate, label, value =>
                {
                    if (ConfigEntryAccess.IsReadOnly(entry))
                        return;
                    boolSetter(value);
                    Save(entry);
                });
                // Sets the initial state without the callback, so showing a value does not save
                // it.
                toggle.SetIsOnWithoutNotify(boolValue);
                Track(toggle);
                NativeWidgetFactory.CreateDescription(block, _labelTemplate, description);
                ApplyReadOnlyToTracked(selectableStart, readOnly);
                return;
            }

            if (IsNumericSettingType(type, out var wholeNumbers))
            {
                CreateNumericControl(entry, label, wholeNumbers, block, readOnly);
                NativeWidgetFactory.CreateDescription(block, _labelTemplate, description);
                ApplyReadOnlyToTracked(selectableStart, readOnly);
                return;
            }

            if (type.IsEnum)
            {
                var values = Enum.GetValues(type);
                var names = new List<string>();
                var current = 0;
                var boxed = entry.BoxedValue;

                // The display index is the one whose value equals the stored value; a value
                // matching no defined member leaves index 0 selected without writing it.
                for (var i = 0; i < values.Length; i++)
                {
                    names.Add(values.GetValue(i).ToString());
                    if (Equals(values.GetValue(i), boxed))
                        current = i;
                }

                CreateOptionPicker(block, label, names, current, index =>
                {
                    if (ConfigEntryAccess.IsReadOnly(entry))
                        return;
                    if (index < 0 || index >= values.Length)
                        return;
                    entry.BoxedValue = values.GetValue(index);
                    Save(entry);
                });
                NativeWidgetFactory.CreateDescription(block, _labelTemplate, description);
                ApplyReadOnlyToTracked(selectableStart, readOnly);
                return;
            }

            if (type == typeof(string) && entry.Description?.AcceptableValues is AcceptableValueList<string> allowed)
            {
                var options = new List<string>(allowed.AcceptableValues);
                // A stored string outside the list shows the first option without writing it.
                var current = options.IndexOf(entry.BoxedValue as string ?? string.Empty);
                if (current < 0)
                    current = 0;

                CreateOptionPicker(block, label, options, current, index =>
                {
                    if (ConfigEntryAccess.IsReadOnly(entry))
                        return;
                    if (index < 0 || index >= options.Count)
                        return;
                    entry.BoxedValue = options[index];
                    Save(entry);
                });
                NativeWidgetFactory.CreateDescription(block, _labelTemplate, description);
                ApplyReadOnlyToTracked(selectableStart, readOnly);
                return;
            }

            CreateEditableTextEntry(entry, label, block, readOnly);
            NativeWidgetFactory.CreateDescription(block, _labelTemplate, description);
            ApplyReadOnlyToTracked(selectableStart, readOnly);
        }

        /// <summary>
        /// Disables every control added since selectableStart; a no-op for writable entries.
        /// </summary>
        private void ApplyReadOnlyToTracked(int selectableStart, bool readOnly)
        {
            if (!readOnly)
                return;

            for (var i = selectableStart; i < _selectables.Count; i++)
                NativeWidgetFactory.SetInteractable(_selectables[i], false);
        }

        /// <summary>
        /// Uses the entry's own description when it is not blank, else the first
        /// ConfigurationManagerAttributes tag with a non-blank Description, else null.
        /// </summary>
        private static string ResolveEntryDescription(ConfigEntryBase entry)
        {
            var fromDescription = entry?.Description?.Description;
            if (!string.IsNullOrWhiteSpace(fromDescription))
                return fromDescription;

            var tags = entry?.Description?.Tags;
            if (tags == null)
                return null;

            for (var i = 0; i < tags.Length; i++)
            {
                if (tags[i] is ConfigurationManagerAttributes cma && !string.IsNullOrWhiteSpace(cma.Description))
                    return cma.Description;
            }

            return null;
        }

        private void CreateOptionPicker(
            Transform block,
            string label,
            List<string> options,
            int currentIndex,
            Action<int> onPicked)
        {
            // The mod picker widget doubles as a generic option list;
            // ModPicker.ShouldEnableOptionSearch decides per list whether it offers a search box.
            var picker = ModPicker.Create(
                block,
                _buttonTemplate,
                _labelTemplate,
                label,
                options,
                currentIndex,
                onPicked,
                _inputFieldTemplate,
                _dropdownTemplate,
                false,
                ModPicker.ShouldEnableOptionSearch(options),
                "Search...",
                "(No options)");

            if (picker?.Selectable != null)
                Track(picker.Selectable);
        }

        /// <summary>
        /// Shows the serialized value, or ToString when that is null. Strings are stored as typed;
        /// other types go through SetSerializedValue, whose parse failures ApplyTextEntryValue logs
        /// without saving.
        /// </summary>
        private void CreateEditableTextEntry(ConfigEntryBase entry, string label, Transform parent, bool readOnly)
        {
            if (string.Equals(entry?.Definition?.Key, TorsaZoPlugin.LastSelectedModGuidKey, StringComparison.OrdinalIgnoreCase))
                return;

            var serialized = entry.GetSerializedValue()
                ?? (entry.BoxedValue != null ? entry.BoxedValue.ToString() : string.Empty);

            var row = NativeWidgetFactory.CreateRow(parent, label);
            NativeWidgetFactory.CreateLabel(row, _labelTemplate, label);

            var input = NativeWidgetFactory.CreateTextField(row, _inputFieldTemplate, serialized, text =>
            {
                if (ConfigEntryAccess.IsReadOnly(entry))
                    return;
                ApplyTextEntryValue(entry, text);
            }, 320f);

            if (input != null)
            {
                _selectables.Add(input);
                if (readOnly)
                {
                    input.readOnly = true;
                    NativeWidgetFactory.SetInteractable(input, false);
                }
            }
        }

        /// <summary>
        /// Null text counts as empty. Save runs only when the assignment succeeds, since an
        /// exception skips straight to the log.
        /// </summary>
        private static void ApplyTextEntryValue(ConfigEntryBase entry, string text)
        {
            if (entry == null || ConfigEntryAccess.IsReadOnly(entry))
                return;

            if (text == null)
                text = string.Empty;

            try
            {
                if (entry.SettingType == typeof(string))
                    entry.BoxedValue = text;
                else
                    entry.SetSerializedValue(text);

                Save(entry);
            }
            catch (Exception e)
            {
                TorsaZoPlugin.Log.LogWarning($"Failed to apply text value for {entry.Definition}: {e.Message}");
            }
        }

        private void CreateKeybindControl(ConfigEntryBase entry, string label, Transform parent, bool readOnly)
        {
            // Shows "None" when neither a serialized value nor a boxed value exists.
            var serialized = entry.GetSerializedValue()
                ?? (entry.BoxedValue != null ? entry.BoxedValue.ToString() : "None");

            var row = NativeWidgetFactory.CreateRow(parent, label);
            NativeWidgetFactory.CreateLabel(row, _labelTemplate, label);

            var valueText = NativeWidgetFactory.CreateValueText(row, _labelTemplate, serialized);
            if (valueText != null)
            {
                valueText.alignment = TextAlignmentOptions.MidlineLeft;
                var valueLayout = valueText.GetComponent<LayoutElement>();
                if (valueLayout != null)
                {
                    valueLayout.minWidth = 140f;
                    valueLayout.preferredWidth = 200f;
                    valueLayout.flexibleWidth = 1f;
                }
            }

            var rebindButton = NativeWidgetFactory.CreateInlineButton(row, _buttonTemplate, "Rebind", 140f);
            if (rebindButton == null)
            {
                rebindButton = NativeWidgetFactory.CreateStepButton(row, _buttonTemplate, "Rebind");
            }

            // The capture component is attached only for writable entries; read-only ones keep a
            // disabled button.
            if (!readOnly)
            {
                var capture = row.gameObject.AddComponent<KeybindCapture>();
                capture.Bind(entry, rebindButton, valueText);
            }
            else
            {
                NativeWidgetFactory.SetInteractable(rebindButton, false);
            }

            // Tracked even when disabled; IsNavigable later leaves it out of navigation.
            if (rebindButton != null)
                _selectables.Add(rebindButton);
        }

        /// <summary>
        /// Builds a slider when a slider template exists. It falls back to a minus/plus stepper
        /// when there is no template or slider setup throws. Either way, apply boxes changes back
        /// to the entry's underlying numeric type.
        /// </summary>
        private void CreateNumericControl(
            ConfigEntryBase entry,
            string label,
            bool wholeNumbers,
            Transform parent,
            bool readOnly)
        {
            GetNumericRange(entry, wholeNumbers, out var min, out var max, out var value, out _);
            // Nullable setting types are written as their underlying type.
            var underlying = Nullable.GetUnderlyingType(entry.SettingType) ?? entry.SettingType;

            UnityAction<float> apply = v =>
            {
                if (ConfigEntryAccess.IsReadOnly(entry))
                    return;
                entry.BoxedValue = BoxNumeric(underlying, v);
                Save(entry);
            };

            if (_sliderTemplate != null)
            {
                try
                {
                    var slider = NativeWidgetFactory.CreateSlider(
                        parent,
                        _sliderTemplate,
                        _labelTemplate,
                        _inputFieldTemplate,
                        label,
                        min,
                        max,
                        wholeNumbers,
                        apply,
                        out var valueText,
                        out var valueInput,
                        out var wrapper);

                    // In every branch only the slider itself joins _selectables; its value box is
                    // taken out of navigation and reached through SliderValueLink instead.
                    if (slider != null && wrapper != null)
                    {
                        SliderStep.Attach(slider);
                        // Set without notification, so displaying the current value does not save
                        // it.
                        slider.SetValueWithoutNotify(value);

                        var formatted = FormatNumber(value, wholeNumbers);
                        if (valueInput != null)
                        {
                            NativeWidgetFactory.SetInputFieldText(valueInput, formatted);
                            GamepadSupport.SetNavigationNone(valueInput);
                            if (!readOnly)
                            {
                                WireSliderValueInput(slider, valueInput, min, max, wholeNumbers, apply);
                                SliderValueLink.Attach(slider, valueInput);
                            }
                            else
                            {
                                valueInput.readOnly = true;
                                valueInput.interactable = false;
                            }

                            _selectables.Add(slider);
                        }
                        else if (valueText != null)
                        {
                            valueText.text = formatted;
                            if (!readOnly)
                            {
                                // A plain value label just mirrors the slider.
                                slider.onValueChanged.AddListener(v =>
                                {
                                    valueText.text = FormatNumber(v, wholeNumbers);
                                });
                            }
                            _selectables.Add(slider);
                        }
                        else
                        {
                            _selectables.Add(slider);
                        }

                        return;
                    }
                }
                catch (Exception e)
                {
                    TorsaZoPlugin.Log.LogWarning(
                        $"Slider failed for {entry.Definition}, using stepper: {e.Message}");
                }
            }

            NativeWidgetFactory.CreateNumericStepper(
                parent,
                _buttonTemplate,
                _labelTemplate,
                label,
                value,
                min,
                max,
                wholeNumbers,
                apply,
                out var decreaseButton,
                out var increaseButton,
                out _,
                out _);

            if (decreaseButton != null)
                _selectables.Add(decreaseButton);
            if (increaseButton != null)
                _selectables.Add(increaseButton);
        }

        /// <summary>
        /// Keeps the value box and the slider in step. Slider moves rewrite the text. On end of
        /// edit the text is parsed; invalid input restores the slider's value, and valid input is
        /// clamped and, for whole numbers, rounded, then set on the slider without notification and
        /// applied once. Example: in a whole-number range of 0 to 100, "150" becomes 100 and is
        /// saved, while "12.5" fails the integer parse and the old value is shown again.
        /// </summary>
        private void WireSliderValueInput(
            Slider slider,
            GuiInputField valueInput,
            float min,
            float max,
            bool wholeNumbers,
            UnityAction<float> apply)
        {
            if (slider == null || valueInput == null)
                return;

            slider.onValueChanged.AddListener(v =>
            {
                NativeWidgetFactory.SetInputFieldText(valueInput, FormatNumber(v, wholeNumbers));
            });

            valueInput.onEndEdit.AddListener(text =>
            {
                if (!TryParseSliderInput(text, wholeNumbers, out var parsed))
                {
                    NativeWidgetFactory.SetInputFieldText(valueInput, FormatNumber(slider.value, wholeNumbers));
                    return;
                }

                var clamped = Mathf.Clamp(parsed, min, max);
                if (wholeNumbers)
                    clamped = Mathf.Round(clamped);

                slider.SetValueWithoutNotify(clamped);
                apply?.Invoke(clamped);
                NativeWidgetFactory.SetInputFieldText(valueInput, FormatNumber(clamped, wholeNumbers));
            });
        }

        /// <summary>
        /// Tries the invariant culture, then the current culture, so both "1.5" and, under a
        /// comma-decimal culture, "1,5" give 1.5. Whole-number input must parse as an int, so "2.0"
        /// is rejected.
        /// </summary>
        private static bool TryParseSliderInput(string text, bool wholeNumbers, out float value)
        {
            value = 0f;
            if (string.IsNullOrWhiteSpace(text))
                return false;

            text = text.Trim();
            if (wholeNumbers)
            {
                if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)
                    || int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out i))
                {
                    value = i;
                    return true;
                }

                return false;
            }

            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                   || float.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }

        /// <summary>
        /// Nullable types are unwrapped first. The listed integer types give whole numbers, and
        /// float, double and decimal give fractions; any other type, ulong included, is not treated
        /// as numeric.
        /// </summary>
        private static bool IsNumericSettingType(Type type, out bool wholeNumbers)
        {
            wholeNumbers = false;
            if (type == null)
                return false;

            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte)
                || type == typeof(uint) || type == typeof(ushort) || type == typeof(sbyte))
            {
                wholeNumbers = true;
                return true;
            }

            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal))
            {
                wholeNumbers = false;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Converts the slider's float back to the setting type, rounding for integer types and
        /// clamping the small ones to their range: 300.4 as a byte gives 255, -3 as a uint gives 0,
        /// and -200 as an sbyte gives -128. Unlisted types get the float itself.
        /// </summary>
        private static object BoxNumeric(Type type, float value)
        {
            if (type == typeof(int))
                return Mathf.RoundToInt(value);
            if (type == typeof(long))
                return (long)Mathf.Round(value);
            if (type == typeof(short))
                return (short)Mathf.RoundToInt(value);
            if (type == typeof(byte))
                return (byte)Mathf.Clamp(Mathf.RoundToInt(value), 0, 255);
            if (type == typeof(uint))
                return (uint)Mathf.Max(0, Mathf.RoundToInt(value));
            if (type == typeof(ushort))
                return (ushort)Mathf.Clamp(Mathf.RoundToInt(value), 0, 65535);
            if (type == typeof(sbyte))
                return (sbyte)Mathf.Clamp(Mathf.RoundToInt(value), -128, 127);
            if (type == typeof(double))
                return (double)value;
            if (type == typeof(decimal))
                return (decimal)value;
            return value;
        }

        /// <summary>
        /// The stored value is read first, then a declared AcceptableValueRange of float, int or
        /// double sets the bounds. Without one, whole numbers get min(0, v-50) to max(v+50, 10), so
        /// v=200 gives 0 to 250 and v=-30 gives -80 to 20. Fractions get a span of max(1, 2|v|), so
        /// v=0.5 gives 0 to 1.5 and v=-2 gives -6 to 2.
        /// </summary>
        private static void GetNumericRange(
            ConfigEntryBase entry,
            bool wholeNumbers,
            out float min,
            out float max,
            out float value,
            out bool hadRange)
        {
            hadRange = false;
            value = 0f;

            if (entry.BoxedValue != null)
                value = Convert.ToSingle(entry.BoxedValue, CultureInfo.InvariantCulture);

            min = wholeNumbers ? 0f : 0f;
            max = wholeNumbers ? 100f : 1f;

            if (entry.Description?.AcceptableValues is AcceptableValueRange<float> fr)
            {
                min = fr.MinValue;
                max = fr.MaxValue;
                hadRange = true;
            }
            else if (entry.Description?.AcceptableValues is AcceptableValueRange<int> ir)
            {
                min = ir.MinValue;
                max = ir.MaxValue;
                hadRange = true;
            }
            else if (entry.Description?.AcceptableValues is AcceptableValueRange<double> dr)
            {
                min = (float)dr.MinValue;
                max = (float)dr.MaxValue;
                hadRange = true;
            }
            else if (wholeNumbers)
            {
                min = Mathf.Min(0f, value - 50f);
                max = Mathf.Max(Mathf.Max(value + 50f, value + 10f), 10f);
            }
            else
            {
                var span = Mathf.Max(1f, Mathf.Abs(value) * 2f);
                min = value >= 0f ? 0f : value - span;
                max = value + span;
                if (Mathf.Approximately(min, max))
                    max = min + 1f;
            }

            // Widens the range to include the stored value; a declared range of 0 to 10 with a
            // stored 15 becomes 0 to 15, so the slider can show the real value.
            if (value < min)
                min = value;
            if (value > max)
                max = value;
        }

        /// <summary>
        /// bool entries are read and written through the typed entry. An enum qualifies only with
        /// exactly two names, one reading as on (On, True, Enabled, Yes) and one as off (Off,
        /// False, Disabled, No), all compared case-insensitively. {Off, On} maps to off index 0 and
        /// on index 1, while {Yes, Maybe} has no off name and is rejected.
        /// </summary>
        private static bool TryGetBoolLike(ConfigEntryBase entry, out bool value, out Action<bool> setter)
        {
            value = false;
            setter = null;

            var type = entry.SettingType;
            if (type == typeof(bool))
            {
                var typed = (ConfigEntry<bool>)entry;
                value = typed.Value;
                setter = v => typed.Value = v;
                return true;
            }

            if (!type.IsEnum)
                return false;

            var names = Enum.GetNames(type);
            if (names.Length != 2)
                return false;

            var onIndex = IndexOfBoolName(names, true);
            var offIndex = IndexOfBoolName(names, false);
            if (onIndex < 0 || offIndex < 0)
                return false;

            var values = Enum.GetValues(type);
            value = Equals(entry.BoxedValue, values.GetValue(onIndex));
            setter = v => entry.BoxedValue = values.GetValue(v ? onIndex : offIndex);
            return true;
        }

        /// <summary>
        /// Returns the index of the first matching name, or -1 when none matches.
        /// </summary>
        private static int IndexOfBoolName(string[] names, bool on)
        {
            for (var i = 0; i < names.Length; i++)
            {
                var n = names[i];
                if (on)
                {
                    if (n.Equals("On", StringComparison.OrdinalIgnoreCase)
                        || n.Equals("True", StringComparison.OrdinalIgnoreCase)
                        || n.Equals("Enabled", StringComparison.OrdinalIgnoreCase)
                        || n.Equals("Yes", StringComparison.OrdinalIgnoreCase))
                        return i;
                }
                else if (n.Equals("Off", StringComparison.OrdinalIgnoreCase)
                         || n.Equals("False", StringComparison.OrdinalIgnoreCase)
                         || n.Equals("Disabled", StringComparison.OrdinalIgnoreCase)
                         || n.Equals("No", StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Fractions print with at most two decimals in the invariant culture, so 1.234 shows as
        /// 1.23 and 3 as 3; whole numbers are rounded to an integer first, so 7.6 shows as 8.
        /// </summary>
        private static string FormatNumber(float value, bool wholeNumbers)
        {
            if (!wholeNumbers)
                return value.ToString("0.##", CultureInfo.InvariantCulture);

            return Mathf.RoundToInt(value).ToString(CultureInfo.InvariantCulture);
        }

        private void Track(Selectable selectable)
        {
            if (selectable == null)
                return;

            _selectables.Add(selectable);
        }

        /// <summary>
        /// Objects are deactivated before the deferred Destroy, so they drop out of layout at once.
        /// The filter sections and the no-match and loading references are reset too, since those
        /// objects were among the destroyed rows.
        /// </summary>
        private void ClearDynamicRows()
        {
            for (var i = 0; i < _dynamicRows.Count; i++)
            {
                if (_dynamicRows[i] != null)
                {
                    _dynamicRows[i].SetActive(false);
                    Destroy(_dynamicRows[i]);
                }
            }
            _dynamicRows.Clear();
            _filterSections.Clear();
            _noMatchHeader = null;
            _loadingRow = null;
        }

        /// <summary>
        /// Explicit focus order only — one path (no automatic + duplicate manual pass).
        /// Order: persistent tabs → mod picker/reset/presets/search → settings per mod → back/ok.
        /// </summary>
        private void ApplyNavigation()
        {
            // Builds groups only from navigable controls, meaning active, enabled and interactable
            // ones, so filtered-out rows and read-only controls are skipped. The tabs form a
            // vertical column; then come horizontal groups for picker and reset, presets, search
            // and each visible setting row, then the footer. Up and down go to the closest control
            // in the neighbouring group, and the last group leads down to the footer.
            var persistent = new List<Selectable>();
            if (_globalTabs != null)
                AddNavigable(persistent, _globalTabs.Selectables);

            var sections = new List<List<Selectable>>();
            var header = new List<Selectable>();
            AddNavigable(header, _modPicker != null ? _modPicker.Selectable : null);
            AddNavigable(header, _resetDefaultsButton);
            if (header.Count > 0)
                sections.Add(header);

            if (_presetBar != null)
            {
                var presetSelectables = new List<Selectable>();
                AddNavigable(presetSelectables, _presetBar.Selectables);
                if (presetSelectables.Count > 0)
                    sections.Add(presetSelectables);
            }

            if (IsNavigable(_settingsSearchField))
                sections.Add(new List<Selectable> { _settingsSearchField });

            for (var s = 0; s < _filterSections.Count; s++)
            {
                var section = _filterSections[s];
                for (var r = 0; r < section.Rows.Count; r++)
                {
                    var row = section.Rows[r];
                    var rowSelectables = new List<Selectable>();
                    for (var i = row.SelectableStart; i < row.SelectableEnd && i < _selectables.Count; i++)
                        AddNavigable(rowSelectables, _selectables[i]);

                    if (rowSelectables.Count > 0)
                        sections.Add(rowSelectables);
                }
            }

            var footer = new List<Selectable>();
            AddNavigable(footer, _backButton);
            AddNavigable(footer, _okButton);

            // The first control of each group forms the candidate list a tab's right move picks
            // from.
            var columnEntries = new List<Selectable>(sections.Count);
            for (var s = 0; s < sections.Count; s++)
                columnEntries.Add(sections[s][0]);

            var footerEntry = footer.Count > 0 ? footer[0] : null;
            var lastTab = persistent.Count > 0 ? persistent[persistent.Count - 1] : null;

            // tabs: vertical column, right leads into the page
            for (var i = 0; i < persistent.Count; i++)
            {
                Selectable up = i > 0 ? persistent[i - 1] : null;
                Selectable down = i < persistent.Count - 1 ? persistent[i + 1] : footerEntry;
                Selectable right = GamepadSupport.Closest(columnEntries, persistent[i], true) ?? footerEntry;
                GamepadSupport.SetExplicit(persistent[i], up, down, null, right);
            }

            for (var s = 0; s < sections.Count; s++)
            {
                var list = sections[s];
                var sectionUp = s > 0 ? sections[s - 1] : null;
                var sectionDown = s < sections.Count - 1 ? sections[s + 1] : footer;

                for (var i = 0; i < list.Count; i++)
                {
                    var selectable = list[i];
                    var isSlider = selectable is Slider;
                    Selectable left = null;
                    Selectable right = null;

                    // Pointing left and right at the slider itself keeps horizontal input on the
                    // slider instead of moving focus to a neighbour.
                    if (isSlider)
                    {
                        left = selectable;
                        right = selectable;
                    }
                    else
                    {
                        // The leftmost control of a group leads left to the closest tab.
                        left = i > 0 ? list[i - 1] : GamepadSupport.Closest(persistent, selectable, true);
                        if (i < list.Count - 1)
                            right = list[i + 1];
                    }

                    GamepadSupport.SetExplicit(
                        selectable,
                        GamepadSupport.Closest(sectionUp, selectable, false),
                        GamepadSupport.Closest(sectionDown, selectable, false),
                        left,
                        right);
                }
            }

            // footer: up into the page, left to the tabs
            var lastColumn = sections.Count > 0 ? sections[sections.Count - 1] : null;
            for (var i = 0; i < footer.Count; i++)
            {
                var selectable = footer[i];
                // With no page group, moving up from the footer goes to the last tab.
                var up = GamepadSupport.Closest(lastColumn, selectable, false) ?? lastTab;

                Selectable left = i > 0 ? footer[i - 1] : lastTab;
                Selectable right = i < footer.Count - 1 ? footer[i + 1] : null;
                GamepadSupport.SetExplicit(selectable, up, null, left, right);
            }
        }

        private static bool IsNavigable(Selectable selectable)
        {
            return selectable != null && selectable.isActiveAndEnabled && selectable.interactable;
        }

        private static void AddNavigable(List<Selectable> dest, Selectable selectable)
        {
            if (IsNavigable(selectable))
                dest.Add(selectable);
        }

        private static void AddNavigable(List<Selectable> dest, IList<Selectable> source)
        {
            if (source == null)
                return;

            for (var i = 0; i < source.Count; i++)
                AddNavigable(dest, source[i]);
        }

        /// <summary>
        /// One page section: its header object, its rows, and the count of rows passing the current
        /// filter, which ApplySettingsFilter resets and FilterNewRows adds to.
        /// </summary>
        private sealed class FilterSection
        {
            public GameObject Header;
            public int VisibleCount;
            public readonly List<FilterRow> Rows = new List<FilterRow>();
        }

        private sealed class FilterRow
        {
            public string Haystack;
            /// <summary>
            /// Start of the half-open range [SelectableStart, SelectableEnd) in _selectables that
            /// holds this row's controls; an empty range means the row has none.
            /// </summary>
            public int SelectableStart;
            public int SelectableEnd;
            /// <summary>
            /// Every GameObject created for the row, shown and hidden together by the filter.
            /// </summary>
            public readonly List<GameObject> Blocks = new List<GameObject>();
        }

        // suspended per-section build
        private sealed class PageBuild
        {
            public DiscoveredPlugin Plugin;
            /// <summary>
            /// Index of the section being built; the build is finished when it reaches the section
            /// count.
            /// </summary>
            public int SectionIndex;
            /// <summary>
            /// Next index into Visible for the current section.
            /// </summary>
            public int EntryIndex;
            public List<ConfigEntryBase> Visible;
            /// <summary>
            /// Null until the current section's header is built, and reset to null when moving on
            /// to the next section.
            /// </summary>
            public FilterSection Current;
            /// <summary>
            /// Number of slices run so far; drives the navigation refresh on every tenth slice.
            /// </summary>
            public int Frames;
        }

        /// <summary>
        /// Read-only entries are not persisted; the rest go to ConfigApply.PersistAfterLocalChange.
        /// </summary>
        private static void Save(ConfigEntryBase entry)
        {
            if (ConfigEntryAccess.IsReadOnly(entry))
                return;

            ConfigApply.PersistAfterLocalChange(entry);
        }
    }
}
