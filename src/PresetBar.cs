/*
 * Builds and drives the per-mod preset row. Create lays out the slot buttons, Delete, Save and an
 * info badge across two columns and wires their clicks, hovers and right-clicks. Bind sets which
 * mod the row acts on, and RefreshState repaints every control from what PresetStore reports for
 * that mod. Click handlers do nothing until Bind supplies a plugin. While enabled, the row listens
 * to ConfigApply.LocalChanged so the "*" marker follows settings edited elsewhere. A delete
 * confirmation deadline is the only timing state, polled each frame.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorsaZo
{
    /// <summary>
    /// The per-mod preset row in the panel header: a "Preset" caption and five slot buttons,
    /// plus Delete, Save and an info button. The active slot is shown in the accent color with a
    /// gold frame; "*" means the active preset no longer matches the current settings.
    /// Clicking a saved slot applies that preset right away; nothing is stored in a slot until Save.
    /// </summary>
    internal sealed class PresetBar : MonoBehaviour
    {
        /// <summary>
        /// Opaque background color of the info badge; alpha 1 keeps anything behind the badge from
        /// showing through.
        /// </summary>
        private static readonly Color InfoBg = new Color(0.14f, 0.09f, 0.05f, 1f);

        /// <summary>
        /// Length of the confirm window in unscaled seconds, compared against Time.unscaledTime, so
        /// a zero timeScale does not freeze it.
        /// </summary>
        private const float DeleteConfirmSeconds = 3f;
        private const string DeleteCaption = "Delete";
        private const string ConfirmCaption = "Confirm?";

        /// <summary>
        /// Shown as-is by the info badge's hover hint; it uses TextMesh Pro rich-text bold tags and
        /// \n breaks, so edits must keep the tags balanced.
        /// </summary>
        private const string HelpText = "<b>Presets</b>\nThere are two kinds of presets.\n\n<b>Global presets</b> (tabs on the left) store the settings of <b>every</b> mod at once. Click a tab to load it, and click the active tab again to unselect it. <b>Save</b> (under the tabs) stores every mod's current settings in the active tab and writes all config files. <b>Delete</b> (under Save) clears the active tab (click twice to confirm).\n\n<b>OK</b> closes and keeps your changes. <b>Cancel</b> (or Escape) closes and undoes every setting change made since you opened Mod Configs; saved presets are kept.\n\n<b>Mod presets</b> (1-5 in this row) store only the selected mod.\n• Click a number to load that preset. The active preset has a gold frame.\n• Changes apply right away but are NOT stored in a preset until you press the matching Save. A <b>*</b> means the active preset has unsaved changes.\n• Grey entries are empty. Clicking one makes it active without changing settings; press Save to fill it.\n• Click the active preset again to unselect it.\n• <b>Delete</b> clears the active mod preset (click twice to confirm).\n• Right-click any preset to give it a name (20 characters) and a short description.";

        private Button _saveButton;
        private Button _deleteButton;
        /// <summary>
        /// Parallel to _deleteTextColors: index i of one matches index i of the other, both filled
        /// once in Create.
        /// </summary>
        private TMP_Text[] _deleteTexts;
        private Color[] _deleteTextColors;
        private Button _infoButton;
        private DiscoveredPlugin _plugin;
        /// <summary>
        /// Invoked only after a saved slot is applied, never when an empty slot is merely selected.
        /// </summary>
        private Action _onPresetLoaded;

        /// <summary>
        /// Returns the live internal list, in creation order (slots 1 to 5, Delete, Save, info),
        /// skipping any control that failed to build.
        /// </summary>
        internal IList<Selectable> Selectables
        {
            get { return _selectables; }
        }

        /// <summary>
        /// The -1 sentinel means disarmed; an armed deadline is at least DeleteConfirmSeconds, so
        /// it is never negative.
        /// </summary>
        private bool DeleteArmed
        {
            get { return _deleteConfirmUntil >= 0f; }
        }

        internal static PresetBar Create(Transform slotColumn, Transform actionColumn, Button buttonTemplate,
            TMP_Text labelTemplate, Action onPresetLoaded)
        {
            // Returns null when either column is missing, so callers must handle a null bar.
            if (slotColumn == null || actionColumn == null) return null;

            Transform host = slotColumn.parent != null ? slotColumn.parent : slotColumn;
            // On an active host, AddComponent runs OnEnable at once, before any button exists;
            // RefreshState then finds only null entries and skips them.
            PresetBar bar = host.gameObject.AddComponent<PresetBar>();
            bar._onPresetLoaded = onPresetLoaded;
            // Hover tooltips copy this label's style.
            HoverHint.LabelTemplate = labelTemplate;

            TMP_Text caption = NativeWidgetFactory.CreateLabel(slotColumn, labelTemplate, "Preset");
            if (caption != null)
            {
                LayoutElement presetCaptionLayout = caption.GetComponent<LayoutElement>();
                presetCaptionLayout.minWidth = 70f;
                presetCaptionLayout.preferredWidth = 70f;
                presetCaptionLayout.flexibleWidth = 0f;
            }

            // Slot numbers start at 1 and index the arrays directly; the arrays have SlotCount + 1
            // entries and index 0 stays unused.
            for (int slot = 1; slot <= PresetStore.SlotCount; slot++)
            {
                Button button = CreateFillButton(slotColumn, buttonTemplate, slot.ToString(), 40f);
                if (button == null) continue;

                button.name = "PresetSlot_" + slot;
                NativeWidgetFactory.AddGoldFrame(button.transform, 2f);
                // The for loop has one shared variable, so without this copy every listener would
                // see the value after the loop, SlotCount + 1.
                int captured = slot;
                button.onClick.AddListener(() => bar.OnSlotClicked(captured));

                // The hint text is built on each hover, so it always reflects the current active
                // and saved state.
                HoverHint.Attach(button.gameObject, () => bar.SlotHint(captured), false);
                // Right-click names and describes the preset.
                RightClickRelay.Attach(button.gameObject, () => bar.OpenEditor(captured));
                SelectedRenameGlyph.Attach(button.gameObject, labelTemplate);

                bar._slotButtons[slot] = button;
                bar._slotTexts[slot] = button.GetComponentsInChildren<TMP_Text>(true);
                bar._selectables.Add(button);
            }

            bar._deleteButton = CreateFillButton(actionColumn, buttonTemplate, DeleteCaption, 70f);
            if (bar._deleteButton != null)
            {
                bar._deleteButton.name = "PresetDelete";
                bar._deleteButton.onClick.AddListener(bar.OnDeleteClicked);
                HoverHint.Attach(bar._deleteButton.gameObject, bar.DeleteHint, false);
                // The template's text colors are kept so that disarming restores them instead of
                // forcing a fixed color.
                bar._deleteTexts = bar._deleteButton.GetComponentsInChildren<TMP_Text>(true);
                bar._deleteTextColors = new Color[bar._deleteTexts.Length];
                for (int i = 0; i < bar._deleteTexts.Length; i++)
                    bar._deleteTextColors[i] = bar._deleteTexts[i].color;
                bar._selectables.Add(bar._deleteButton);
            }

            bar._saveButton = CreateFillButton(actionColumn, buttonTemplate, "Save", 70f);
            if (bar._saveButton != null)
            {
                bar._saveButton.name = "PresetSave";
                bar._saveButton.onClick.AddListener(bar.OnSaveClicked);
                HoverHint.Attach(bar._saveButton.gameObject, bar.SaveHint, false);
                bar._selectables.Add(bar._saveButton);
            }

            // Info button: hovering shows the help text, clicking pins it.
            bar._infoButton = CreateInfoButton(actionColumn, labelTemplate);
            if (bar._infoButton != null)
            {
                // The hint object returned here is reused, so clicking the badge toggles the
                // pinned state of the same help text.
                HoverHint hint = HoverHint.Attach(bar._infoButton.gameObject, () => HelpText, true);
                bar._infoButton.onClick.AddListener(hint.TogglePinned);
                bar._selectables.Add(bar._infoButton);
            }

            // Initial paint: with no plugin bound, every slot, Save and Delete are
            // non-interactable.
            bar.RefreshState();
            return bar;
        }

        /// <summary>
        /// Tries the inline button first and falls back to a step button; the width is fixed by min
        /// and preferred, and flexibleWidth 1 shares spare row width.
        /// </summary>
        private static Button CreateFillButton(Transform column, Button template, string caption, float minWidth)
        {
            Button button = NativeWidgetFactory.CreateInlineButton(column, template, caption, minWidth)
                            ?? NativeWidgetFactory.CreateStepButton(column, template, caption);
            if (button == null) return null;

            LayoutElement layout = button.GetComponent<LayoutElement>()
                                   ?? button.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = minWidth;
            layout.preferredWidth = minWidth;
            layout.flexibleWidth = 1f;
            // Clears runtime listeners already on the button so the handler Create adds is the
            // only one.
            button.onClick.RemoveAllListeners();
            return button;
        }

        /// <summary>
        /// Switching mods disarms Delete, so a pending confirmation cannot carry over to another
        /// mod's preset.
        /// </summary>
        internal void Bind(DiscoveredPlugin plugin)
        {
            _plugin = plugin;
            DisarmDelete();
            RefreshState();
        }

        /// <summary>
        /// Example: with slot 3 active and saved but settings changed, slot 3 shows "3*" in accent
        /// with its frame, and Save and Delete are enabled. With slot 2 active but empty, loaded is
        /// false, no "*" appears, Save stays enabled and Delete is disabled.
        /// </summary>
        internal void RefreshState()
        {
            string guid = _plugin?.Guid;
            bool bound = !string.IsNullOrEmpty(guid);
            int active = bound ? PresetStore.GetActive(guid) : 0;
            bool loaded = active > 0 && PresetStore.HasSlot(guid, active);
            bool modified = loaded && PresetStore.IsModified(_plugin, active);

            for (int slot = 1; slot <= PresetStore.SlotCount; slot++)
            {
                Button button = _slotButtons[slot];
                if (button == null) continue;

                bool isActive = slot == active;
                bool hasSlot = bound && PresetStore.HasSlot(guid, slot);
                // "*" marks the active preset when the current settings differ from it.
                string text = isActive && modified ? slot + "*" : slot.ToString();
                // Priority: active over saved over empty, so an active empty slot still shows the
                // accent color.
                Color color = isActive ? UiTheme.AccentOrange : hasSlot ? UiTheme.ValueWhite : UiTheme.PlaceholderMuted;

                TMP_Text[] texts = _slotTexts[slot];
                if (texts != null)
                {
                    for (int i = 0; i < texts.Length; i++)
                        if (texts[i] != null) { texts[i].text = text; texts[i].color = color; }
                }

                // Looks up a direct child named GoldFrame; if none exists, the frame is simply not
                // toggled.
                Transform ring = button.transform.Find("GoldFrame");
                if (ring != null) ring.gameObject.SetActive(isActive);

                // Slots stay clickable whenever a mod is bound, including empty ones, so an empty
                // slot can be chosen as the Save target.
                button.interactable = bound;
            }

            // Save needs an active slot but not a saved one, which is how an empty slot gets
            // filled.
            if (_saveButton != null)
                _saveButton.interactable = bound && active > 0;

            // Delete only has something to remove on a loaded slot.
            if (_deleteButton != null)
            {
                // Disarming here keeps "Confirm?" from staying on a button that has just become
                // disabled.
                if (!loaded) DisarmDelete();
                _deleteButton.interactable = loaded;
            }
        }

        private void Update()
        {
            // Expires an unanswered first click: the caption goes back to Delete once the window
            // passes.
            if (DeleteArmed && Time.unscaledTime > _deleteConfirmUntil)
                DisarmDelete();
        }

        /// <summary>
        /// Click once arms, click again within the window deletes. The caption carries the arming,
        /// so the player is never left to wonder whether the first click did anything.
        /// </summary>
        private void OnDeleteClicked()
        {
            if (_plugin == null) return;
            int active = PresetStore.GetActive(_plugin.Guid);
            // The state is checked again at click time because it may have changed since the last
            // repaint.
            if (active <= 0 || !PresetStore.HasSlot(_plugin.Guid, active))
            {
                DisarmDelete();
                return;
            }

            if (!DeleteArmed)
            {
                // Example: a first click at unscaled time 10 sets the deadline to 13; a second
                // click at 12 deletes, while Update disarms at any frame after 13.
                _deleteConfirmUntil = Time.unscaledTime + DeleteConfirmSeconds;
                SetDeleteCaption(ConfirmCaption, UiTheme.AccentOrange);
                return;
            }

            // Disarming first resets the caption; RefreshState then sees the slot empty and
            // disables Delete.
            DisarmDelete();
            PresetStore.Delete(_plugin.Guid, active);
            RefreshState();
        }

        private void DisarmDelete()
        {
            _deleteConfirmUntil = -1f;
            if (_deleteTexts == null) return;
            for (int i = 0; i < _deleteTexts.Length; i++)
            {
                if (_deleteTexts[i] != null)
                {
                    _deleteTexts[i].text = DeleteCaption;
                    _deleteTexts[i].color = _deleteTextColors[i];
                }
            }
        }

        private void SetDeleteCaption(string caption, Color color)
        {
            if (_deleteTexts == null) return;
            for (int i = 0; i < _deleteTexts.Length; i++)
            {
                if (_deleteTexts[i] != null)
                {
                    _deleteTexts[i].text = caption;
                    _deleteTexts[i].color = color;
                }
            }
        }

        /// <summary>
        /// Clicking a saved slot applies that preset; clicking an empty slot only makes it active.
        /// Clicking the active slot again unselects it.
        /// </summary>
        private void OnSlotClicked(int slot)
        {
            if (_plugin == null) return;

            // Any other click disarms a pending delete.
            DisarmDelete();

            // Clicking the active slot a second time unselects it; settings stay as they are.
            if (PresetStore.GetActive(_plugin.Guid) == slot)
            {
                // Active 0 means no slot is selected; the current settings are left untouched.
                PresetStore.SetActive(_plugin.Guid, 0);
                RefreshState();
                return;
            }

            if (PresetStore.HasSlot(_plugin.Guid, slot))
            {
                // Only a saved slot changes settings; the callback then lets the visible settings
                // catch up.
                PresetStore.Apply(_plugin, slot);
                // Let the visible settings catch up with the applied preset.
                _onPresetLoaded?.Invoke();
            }
            else
            {
                // An empty slot only becomes the active one, choosing where Save will write
                // without touching settings.
                PresetStore.SetActive(_plugin.Guid, slot);
            }

            RefreshState();
        }

        /// <summary>
        /// Saving stores the current settings into the active slot.
        /// </summary>
        private void OnSaveClicked()
        {
            if (_plugin == null) return;

            int slot = PresetStore.GetActive(_plugin.Guid);
            if (slot <= 0) return; // no slot picked yet - click 1-5 first

            // RefreshState repaints from the store's new contents for this slot.
            PresetStore.Capture(_plugin, slot);
            RefreshState();
        }

        private void OpenEditor(int slot)
        {
            if (_plugin == null) return;
            // The guid and slot are captured now, so the dialog's callback writes to the mod bound
            // when it opened even if Bind changes the plugin before it is confirmed.
            string guid = _plugin.Guid;
            PresetEditDialog.Open(this, $"{_plugin.Name}: preset {slot}",
                PresetStore.GetName(guid, slot), PresetStore.GetDescription(guid, slot),
                (name, description) =>
                {
                    PresetStore.SetMeta(guid, slot, name, description);
                    RefreshState();
                });
        }

        /// <summary>
        /// Builds the title line, an optional description line, one of four state sentences and the
        /// rename note. Example: slot 2 named "Fast", saved, not active, no description gives
        /// "Preset 2: &lt;b&gt;Fast&lt;/b&gt;", then "Saved. Click to load it.", then "Right-click
        /// to rename.".
        /// </summary>
        private string SlotHint(int slot)
        {
            if (_plugin == null) return null;
            string guid = _plugin.Guid;
            string name = string.IsNullOrWhiteSpace(PresetStore.GetName(guid, slot))
                ? $"Preset {slot}" : $"Preset {slot}: <b>{PresetStore.GetName(guid, slot)}</b>";
            string description = PresetStore.GetDescription(guid, slot);
            string lead = string.IsNullOrWhiteSpace(description) ? name : name + "\n" + description;

            bool active = PresetStore.GetActive(guid) == slot;
            string state = !PresetStore.HasSlot(guid, slot)
                ? (active
                    ? "Empty and active. Click again to unselect it, or press Save to store your current settings here."
                    : "Empty. Click to select it, then press Save.")
                : (active ? "Active. Click again to unselect it." : "Saved. Click to load it.");
            return lead + "\n" + state + "\nRight-click to rename.";
        }

        private string SaveHint()
        {
            int active = _plugin != null ? PresetStore.GetActive(_plugin.Guid) : 0;
            return active <= 0
                ? "Pick a preset slot (1-5) first, then press Save."
                : $"Save current settings into preset {active}.";
        }

        private string DeleteHint()
        {
            int active = _plugin != null ? PresetStore.GetActive(_plugin.Guid) : 0;
            // When _plugin is null, active is 0 and || short-circuits, so _plugin.Guid is never
            // read.
            return active <= 0 || !PresetStore.HasSlot(_plugin.Guid, active)
                ? "Load a saved preset first to delete it."
                : $"Delete preset {active}. Click twice to confirm.";
        }

        /// <summary>
        /// Repainting on enable picks up changes made while the row was hidden.
        /// </summary>
        private void OnEnable()
        {
            ConfigApply.LocalChanged += OnLocalChanged;
            RefreshState();
        }

        private void OnDisable()
        {
            ConfigApply.LocalChanged -= OnLocalChanged;
            // Disarming, hiding hints and closing the edit dialog keeps none of them hanging after
            // the panel hides.
            DisarmDelete();
            HoverHint.HideAll();
            PresetEditDialog.Close();
        }

        private void OnDestroy()
        {
            // Removing a handler that is not subscribed is a no-op for C# events, so unsubscribing
            // again after OnDisable is harmless.
            ConfigApply.LocalChanged -= OnLocalChanged;
        }

        private void OnLocalChanged(ConfigEntryBase entry)
        {
            // Events that arrive while the row is inactive are ignored; OnEnable repaints later
            // anyway.
            if (isActiveAndEnabled) RefreshState();
        }

        // ------------------------------------------------------------------
        // Controls
        // ------------------------------------------------------------------

        /// <summary>
        /// The header's info badge: a plain colored square with a gold frame and an "i" label.
        /// Click toggles the pinned help window.
        /// </summary>
        private static Button CreateInfoButton(Transform row, TMP_Text labelTemplate)
        {
            // Built from scratch instead of from the button template, so it has none of the
            // template's sprite or layout.
            GameObject go = new GameObject("PresetInfo", typeof(RectTransform), typeof(Image), typeof(Button),
                typeof(LayoutElement));
            go.transform.SetParent(row, false);

            LayoutElement le = go.GetComponent<LayoutElement>();
            // A fixed 38 by 38 square; flexibleWidth 0 keeps it from growing the way the fill
            // buttons do.
            le.minWidth = 38f;
            le.preferredWidth = 38f;
            le.minHeight = 38f;
            le.preferredHeight = 38f;
            le.flexibleWidth = 0f;

            Image background = go.GetComponent<Image>();
            // Without a sprite, a Simple Image draws a solid rectangle in its color.
            background.sprite = null;
            background.type = Image.Type.Simple;
            background.color = InfoBg;
            background.raycastTarget = true;

            NativeWidgetFactory.AddGoldFrame(go.transform, 2f);

            Button button = go.GetComponent<Button>();
            button.targetGraphic = background;
            button.transition = Selectable.Transition.ColorTint;
            ColorBlock tint = button.colors;
            tint.normalColor = Color.white;
            // The color tint is multiplied into the background color, so components above 1
            // lighten it and components below 1 darken it.
            tint.highlightedColor = new Color(1.12f, 1.08f, 1f, 1f);
            tint.pressedColor = new Color(0.9f, 0.85f, 0.78f, 1f);
            // A button keeps its selection after a click, so the selected state reuses the
            // highlight tint.
            tint.selectedColor = tint.highlightedColor;
            button.colors = tint;

            TMP_Text text;
            if (labelTemplate != null)
            {
                // A copy of the label template carries its font and style into the badge.
                GameObject textGo = Instantiate(labelTemplate.gameObject, go.transform);
                textGo.name = "Text";
                // A copied label keeps its row LayoutElement; drop it so the badge keeps its size.
                LayoutElement copiedLayout = textGo.GetComponent<LayoutElement>();
                // Destroy is deferred to the end of the frame, so the component still exists for
                // the rest of this call.
                if (copiedLayout != null) Destroy(copiedLayout);
                text = textGo.GetComponent<TMP_Text>();
            }
            else
            {
                GameObject textGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
                textGo.transform.SetParent(go.transform, false);
                text = textGo.GetComponent<TMP_Text>();
            }

            if (text != null)
            {
                // Stretches the label over the whole badge so the centered "i" sits in the middle
                // of the square.
                RectTransform rt = text.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;

                text.text = "i";
                text.fontStyle = FontStyles.Bold;
                text.fontSize = 24f;
                text.color = UiTheme.AccentOrange;
                text.alignment = TextAlignmentOptions.Center;
                // The label ignores raycasts so clicks reach the button's Image.
                text.raycastTarget = false;
            }

            return button;
        }

        /// <summary>
        /// Index 0 is unused; slot numbers 1 to SlotCount index the array directly, and entries
        /// stay null for slots whose button failed to build.
        /// </summary>
        private readonly Button[] _slotButtons = new Button[PresetStore.SlotCount + 1];
        private readonly TMP_Text[][] _slotTexts = new TMP_Text[PresetStore.SlotCount + 1][];
        private float _deleteConfirmUntil = -1f;
        private readonly List<Selectable> _selectables = new List<Selectable>();
    }
}
