/*
 * Builds and drives the column of shared-preset tabs that hangs just left of the mod list page,
 * with a header, one tab per store slot, then Save and Delete. Create lays the strip out, wires
 * each tab to OnTabClicked, TabHint and OpenEditor, and records the buttons in slot-indexed arrays
 * that RefreshState later repaints from GlobalPresetStore. Store changes repaint at once, while
 * single-entry config changes only set a dirty flag that LateUpdate honours at most once per
 * RefreshInterval. LateUpdate also re-parks the strip every frame so its left edge stays inside
 * the root canvas.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TorsaZo
{
    // The shared-preset strip beside the mod list. Clicking a stored preset makes it the active one and loads it for
    // all mods; clicking an empty tab just selects it so Save can fill it; clicking the active preset again unselects
    // it. Save and Delete sit under the tabs. Right-click a tab to rename/describe it. The active tab is framed in
    // gold.
    internal sealed class GlobalPresetTabs : MonoBehaviour
    {
        internal const string StripName = "ModConfigsGlobalPresetTabs";

        private const float TabWidth = 150f;
        private const float TabHeight = 44f;
        // Horizontal gap between the strip and the mod list frame.
        private const float FrameClearance = 78f;
        private const float ScreenMargin = 8f;
        // Gap between the last tab and the Save / Delete buttons.
        private const float ActionSpacing = 10f;
        /// <summary>
        /// Minimum gap after any repaint before a dirty flag triggers the next; a repaint at t=10.0
        /// followed by a change at 10.1 is shown by the first LateUpdate at or after 10.25.
        /// </summary>
        private const float RefreshInterval = 0.25f;

        private RectTransform _rect;
        // Where the strip sits when it fits on screen.
        private Vector2 _restPosition;
        // Called after a stored preset is applied, so the menu can rebuild.
        private Action _onPresetLoaded;
        // Config changes only flag the strip; LateUpdate catches up, rate-limited to RefreshInterval.
        private bool _dirty;
        private float _nextRefresh;

        /// <summary>
        /// Holds the built tabs in slot order, then Save, then Delete. Buttons the factory failed
        /// to create are absent, so callers can link navigation into the strip without null checks.
        /// </summary>
        internal IList<Selectable> Selectables => _selectables;

        // ---- Construction ---------------------------------------------------------------------------------------

        /// <summary>Builds the vertical strip (header, preset tabs, Save and Delete) under <paramref name="page"/>.</summary>
        internal static GlobalPresetTabs Create(RectTransform page, Button buttonTemplate, TMP_Text labelTemplate,
            Action onPresetLoaded)
        {
            // Nothing is built in this case, so callers must handle a null strip.
            if (page == null || buttonTemplate == null)
            {
                return null;
            }

            // The layout group stacks the children and the fitter sets the strip's height to their
            // preferred total, so the strip grows with SlotCount.
            var go = new GameObject(StripName, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            go.transform.SetParent(page, false);

            var rect = (RectTransform)go.transform;
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(0f, 1f);
            // The anchor is the page's top-left corner but the pivot is the strip's top-right, so
            // the negative x below places the strip's right edge FrameClearance units left of the
            // page, outside it, 4 units below the top.
            rect.pivot = new Vector2(1f, 1f);
            rect.anchoredPosition = new Vector2(-FrameClearance, -4f);
            // Width is fixed to one tab; the zero height is replaced by the fitter.
            rect.sizeDelta = new Vector2(TabWidth, 0f);

            var vertical = go.GetComponent<VerticalLayoutGroup>();
            vertical.spacing = 6f;
            vertical.childAlignment = TextAnchor.UpperCenter;
            // Children are stretched to the strip width, while their heights come from the
            // LayoutElement preferred heights that SizeElement sets.
            vertical.childControlWidth = true;
            vertical.childControlHeight = true;
            vertical.childForceExpandWidth = true;
            vertical.childForceExpandHeight = false;

            var fitter = go.GetComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            var tabs = go.AddComponent<GlobalPresetTabs>();
            tabs._rect = rect;
            // Captured after positioning; KeepOnScreen resets to this value every frame, so its
            // shifts never pile up.
            tabs._restPosition = rect.anchoredPosition;
            tabs._onPresetLoaded = onPresetLoaded;

            // The header is optional: if the factory returns null the strip is still built without
            // it.
            var header = NativeWidgetFactory.CreateLabel(go.transform, labelTemplate, "All Mods");
            if (header != null)
            {
                header.color = UiTheme.AccentOrange;
                header.alignment = TextAlignmentOptions.Center;
                header.fontStyle = FontStyles.Bold;
                SizeElement(header.gameObject, 26f);
            }

            // Slots run from 1, matching the arrays sized SlotCount + 1; index 0 stays unused
            // because the store's slot 0 means no active preset.
            for (int slot = 1; slot <= GlobalPresetStore.SlotCount; slot++)
            {
                var button = CreateButton(go.transform, buttonTemplate, "Preset " + slot);
                if (button == null)
                {
                    continue;
                }
                button.name = "GlobalPreset_" + slot;
                // RefreshState looks for a child named GoldFrame under each tab and shows it only
                // on the active one.
                NativeWidgetFactory.AddGoldFrame(button.transform, 2f);

                // A for loop shares one variable across iterations, so each lambda needs its own
                // copy or every tab would see the final slot value.
                int captured = slot;
                button.onClick.AddListener(() => tabs.OnTabClicked(captured));
                HoverHint.Attach(button.gameObject, () => tabs.TabHint(captured), false);
                // Re-open lets players fix name/description typos.
                RightClickRelay.Attach(button.gameObject, () => tabs.OpenEditor(captured));
                SelectedRenameGlyph.Attach(button.gameObject, labelTemplate);

                // Inactive labels are included too. Auto-size runs from 12 up to the larger of 14
                // and the label's size, so an 18 label spans 12 to 18 and a 10 label spans 12 to
                // 14; long names stay on one line and end in an ellipsis.
                var labels = button.GetComponentsInChildren<TMP_Text>(true);
                for (int i = 0; i < labels.Length; i++)
                {
                    labels[i].enableAutoSizing = true;
                    labels[i].fontSizeMin = 12f;
                    labels[i].fontSizeMax = Mathf.Max(14f, labels[i].fontSize);
                    labels[i].textWrappingMode = TextWrappingModes.NoWrap;
                    labels[i].overflowMode = TextOverflowModes.Ellipsis;
                }

                // Stored by slot number, so RefreshState can index straight from the slot.
                tabs._tabs[slot] = button;
                tabs._tabTexts[slot] = labels;
                tabs._selectables.Add(button);
            }

            var spacer = new GameObject("ActionSpacer", typeof(RectTransform), typeof(LayoutElement));
            spacer.transform.SetParent(go.transform, false);
            // Sized as a fixed-height layout child; the group's 6-unit spacing also applies on
            // both sides of it.
            SizeElement(spacer, ActionSpacing);

            var save = CreateButton(go.transform, buttonTemplate, "Save");
            if (save != null)
            {
                save.name = "GlobalPresetSave";
                save.onClick.AddListener(SaveActive);
                HoverHint.Attach(save.gameObject, SaveHint, false);
                tabs._selectables.Add(save);
            }

            var delete = CreateButton(go.transform, buttonTemplate, "Delete");
            if (delete != null)
            {
                delete.name = GlobalPresetDeleteButton.ObjectName;
                var deleteLabels = delete.GetComponentsInChildren<TMP_Text>(true);
                // The first text found, inactive ones included, becomes the Delete caption; with
                // none, Bind runs without a caption.
                GlobalPresetDeleteButton.Bind(delete, deleteLabels.Length != 0 ? deleteLabels[0] : null);
                tabs._selectables.Add(delete);
            }

            // Adjacent links inside the strip (index i <-> i+1).
            for (int i = 0; i < tabs._selectables.Count - 1; i++)
            {
                // Each adjacent pair is linked both ways, giving n - 1 links for n selectables
                // with no wrap between the first and last.
                GuiUtils.SetNavigationDown(tabs._selectables[i], tabs._selectables[i + 1]);
                GuiUtils.SetNavigationUp(tabs._selectables[i + 1], tabs._selectables[i]);
            }

            // Paints captions, colours and frames before the strip is handed back.
            tabs.RefreshState();
            return tabs;
        }

        // Saves into the active slot, or slot 1 when none is active.
        internal static void SaveActive()
        {
            int active = GlobalPresetStore.GetActive();
            // With no active slot (0) the capture goes to slot 1, so Save always writes somewhere.
            GlobalPresetStore.Capture(active > 0 ? active : 1);
        }

        internal static string SaveHint()
        {
            int active = GlobalPresetStore.GetActive();
            // Uses the same fallback as SaveActive, so the hint names exactly the slot Save would
            // overwrite.
            return "Save every mod's current settings to global preset <b>" + GlobalPresetStore.DisplayName(active > 0 ? active : 1)
                + "</b> and write all config files.";
        }

        private static Button CreateButton(Transform parent, Button template, string caption)
        {
            // Tries an inline button at tab width first and falls back to a step button; null only
            // when both factories fail.
            var button = NativeWidgetFactory.CreateInlineButton(parent, template, caption, TabWidth)
                         ?? NativeWidgetFactory.CreateStepButton(parent, template, caption);
            if (button == null)
            {
                return null;
            }
            // Clears runtime listeners so each button runs only the handlers Create adds
            // afterwards.
            button.onClick.RemoveAllListeners();
            SizeElement(button.gameObject, TabHeight);
            return button;
        }

        private static void SizeElement(GameObject go, float height)
        {
            // Reuses an existing LayoutElement, such as the spacer's, rather than adding a second
            // one.
            var element = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            element.minWidth = TabWidth;
            element.preferredWidth = TabWidth;
            element.flexibleWidth = 0f;
            element.minHeight = height;
            element.preferredHeight = height;
        }

        // ---- State ----------------------------------------------------------------------------------------------

        /// <summary>Flags the tab labels to be recomputed on a later frame, rate-limited.</summary>
        internal void MarkDirty()
        {
            // No repaint happens here; LateUpdate performs it once the interval has passed.
            _dirty = true;
        }

        internal void RefreshState()
        {
            _dirty = false;
            // Every repaint, direct or throttled, clears the flag and restarts the interval.
            _nextRefresh = Time.unscaledTime + RefreshInterval;
            int active = GlobalPresetStore.GetActive();
            // Only the active slot can show the modified marker, and only when one is active.
            bool modified = active > 0 && GlobalPresetStore.IsModified(active);
            for (int slot = 1; slot <= GlobalPresetStore.SlotCount; slot++)
            {
                var tabButton = _tabs[slot];
                if (tabButton == null)
                {
                    continue;
                }
                bool isActive = slot == active;
                bool hasStored = GlobalPresetStore.HasSlot(slot);
                // An active, modified slot shows its display name followed by " *"; every other
                // slot shows the plain name.
                string caption = GlobalPresetStore.DisplayName(slot) + (isActive & modified ? " *" : string.Empty);
                // Active tabs are orange, stored tabs white, and empty tabs muted.
                Color color = isActive
                    ? UiTheme.AccentOrange
                    : hasStored
                        ? UiTheme.ValueWhite
                        : UiTheme.PlaceholderMuted;

                var labels = _tabTexts[slot];
                if (labels != null)
                {
                    for (int i = 0; i < labels.Length; i++)
                    {
                        if (labels[i] != null)
                        {
                            labels[i].text = caption;
                            labels[i].color = color;
                        }
                    }
                }

                var frame = tabButton.transform.Find("GoldFrame");
                if (frame != null)
                {
                    frame.gameObject.SetActive(isActive);
                }
            }
        }

        private void OnTabClicked(int slot)
        {
            // Toggle: clicking the active tab unselects it. Clicking a stored tab loads it; an empty tab just becomes
            // active so Save can store into it.
            if (GlobalPresetStore.GetActive() == slot)
            {
                // Clears the selection only; nothing is applied or deleted, so current settings
                // stay.
                GlobalPresetStore.SetActive(0);
                RefreshState();
                return;
            }

            if (GlobalPresetStore.HasSlot(slot))
            {
                GlobalPresetStore.Apply(slot);
                // The loaded callback runs only on the load path, not when an empty slot is merely
                // selected.
                _onPresetLoaded?.Invoke();
            }
            else
            {
                // An empty slot just becomes active, so the next Save captures into it.
                GlobalPresetStore.SetActive(slot);
            }
            RefreshState();
        }

        private void OpenEditor(int slot)
        {
            // The dialog's save callback writes name and description back to this slot; OnDisable
            // closes any open dialog.
            PresetEditDialog.Open(this,
                $"Global preset {slot} (all mods)",
                GlobalPresetStore.GetName(slot),
                GlobalPresetStore.GetDescription(slot),
                (name, description) => GlobalPresetStore.SetMeta(slot, name, description));
        }

        private string TabHint(int slot)
        {
            string name = GlobalPresetStore.GetName(slot);
            // Slot 3 named Raid gives "Global preset 3: <b>Raid</b>", and a blank name gives
            // "Global preset 3".
            string title = string.IsNullOrWhiteSpace(name)
                ? $"Global preset {slot}"
                : $"Global preset {slot}: <b>{name}</b>";
            string description = GlobalPresetStore.GetDescription(slot);
            string text = string.IsNullOrWhiteSpace(description) ? title : title + "\n" + description;
            bool active = GlobalPresetStore.GetActive() == slot;

            string status;
            // The status line picks one of four texts from empty or stored crossed with active or
            // not.
            if (!GlobalPresetStore.HasSlot(slot))
            {
                status = active
                    ? "Empty and active. Click again to unselect it, or press Save (under the tabs) to store every mod's settings here."
                    : "Empty. Click to select it, then press Save (under the tabs).";
            }
            else
            {
                status = active ? "Active. Click again to unselect it." : "Saved. Click to load it for all mods.";
            }

            return text + "\n" + status + "\nRight-click to rename.";
        }

        private void LateUpdate()
        {
            // Positioning runs every frame, before any throttled repaint.
            KeepOnScreen();
            if (_dirty && Time.unscaledTime >= _nextRefresh)
            {
                RefreshState();
            }
        }

        // Park the strip at its rest spot and, if its left edge then falls off the root canvas, nudge it right so the
        // tabs stay reachable.
        private void KeepOnScreen()
        {
            if (_rect == null)
            {
                return;
            }
            var canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            // Bounds come from the root canvas because a nested canvas may be smaller than the
            // screen.
            canvas = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            var canvasRect = canvas.transform as RectTransform;
            if (canvasRect == null)
            {
                return;
            }

            // The strip is reset to rest before measuring, so each frame's shift is computed fresh
            // and disappears once there is room again.
            _rect.anchoredPosition = _restPosition;

            // Overlay canvases need a null camera for these conversions.
            var canvasCamera = canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            var corners = new Vector3[4];
            _rect.GetWorldCorners(corners);
            // Corner 0 is the bottom-left world corner; it goes to screen space and then into
            // root-canvas local space.
            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(canvasCamera, corners[0]);

            // If the point cannot be converted, the strip stays at its rest position.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPoint, canvasCamera, out Vector2 local))
            {
                return;
            }

            // With canvas xMin -960, margin 8 and a left edge at -1000, overLeft is 48 and the
            // strip moves 48 right; gaps of 0.5 or less are ignored.
            float overLeft = canvasRect.rect.xMin + ScreenMargin - local.x;
            if (overLeft > 0.5f)
            {
                _rect.anchoredPosition = _restPosition + new Vector2(overLeft, 0f);
            }
        }

        // ---- Status ---------------------------------------------------------------------------------------------

        private void OnEnable()
        {
            ConfigApply.LocalChanged += OnLocalChanged;
            GlobalPresetStore.Changed += OnStoreChanged;
            // Repaints on enable because store and config changes made while disabled were not
            // received.
            RefreshState();
        }

        private void OnDisable()
        {
            ConfigApply.LocalChanged -= OnLocalChanged;
            GlobalPresetStore.Changed -= OnStoreChanged;
            PresetEditDialog.Close();
        }

        private void OnDestroy()
        {
            // Unsubscribing again is harmless: removing a delegate that is not attached leaves a
            // C# event unchanged.
            ConfigApply.LocalChanged -= OnLocalChanged;
            GlobalPresetStore.Changed -= OnStoreChanged;
        }

        private void OnLocalChanged(ConfigEntryBase entry)
        {
            // The changed entry is ignored; any local change only flags the strip for a throttled
            // repaint.
            MarkDirty();
        }

        private void OnStoreChanged()
        {
            // A disabled strip skips the repaint; OnEnable catches up later.
            if (isActiveAndEnabled)
            {
                RefreshState();
            }
        }

        // ---- Data -----------------------------------------------------------------------------------------------

        private readonly Button[] _tabs = new Button[GlobalPresetStore.SlotCount + 1];
        /// <summary>
        /// Label arrays per slot, matching _tabs, with index 0 unused.
        /// </summary>
        private readonly TMP_Text[][] _tabTexts = new TMP_Text[GlobalPresetStore.SlotCount + 1][];
        private readonly List<Selectable> _selectables = new List<Selectable>();
    }
}
