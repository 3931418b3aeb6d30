/*
 * Builds and shows one modal editor for a preset's name and description on top of the anchor's
 * root canvas, and tears it down again. Configure must supply the widget templates before Open can
 * build anything. Open closes any dialog already shown, then stacks a dimming blocker, a panel, a
 * title, two text fields and a Cancel/Save row, and wires up gamepad navigation. Save reads both
 * fields, closes the dialog and passes the pair to the caller's callback. The static fields hold
 * the one live dialog and the control that had focus before it, which Close hands focus back to
 * under gamepad input.
 */
using System;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorsaZo
{
    /// <summary>
    /// Modal dialog for changing a preset's name and description.
    /// </summary>
    internal static class PresetEditDialog
    {
        /// <summary>
        /// Applied with overrideSorting, so the overlay draws above canvases that use lower sorting
        /// orders.
        /// </summary>
        private const int SortingOrder = 9001;
        /// <summary>
        /// Sets the title's min and preferred width; because the panel fits its preferred size,
        /// this sets the dialog's content width, 460 plus 40 of padding.
        /// </summary>
        private const float DialogWidth = 460f;
        private const float FieldMinWidth = 80f;
        private const float ButtonFlex = 1f;

        private static readonly Color BlockerColor = new Color(0f, 0f, 0f, 0.45f);
        private static readonly Color PanelColor = new Color(0.1f, 0.07f, 0.04f, 0.98f);

        /// <summary>
        /// Templates come from Configure and stay null until it is called.
        /// </summary>
        private static GuiInputField _inputTemplate;
        private static Button _buttonTemplate;
        private static TMP_Text _labelTemplate;
        /// <summary>
        /// Non-null exactly while a dialog is shown; IsOpen and Close both rely on this.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// The control that was selected before Open; Close hands it back to gamepad focus.
        /// </summary>
        private static Selectable _opener;

        internal static bool IsOpen
        {
            get { return _root != null; }
        }
        /// <summary>Provides the game widgets needed to build the dialog.</summary>
        internal static void Configure(GuiInputField inputTemplate, Button buttonTemplate,
            TMP_Text labelTemplate)
        {
            _inputTemplate = inputTemplate;
            _buttonTemplate = buttonTemplate;
            _labelTemplate = labelTemplate;
        }

        /// <summary>Opens the editor; <paramref name="onSave"/> receives the
        /// final (name, description) pair.</summary>
        internal static void Open(Component anchor, string title, string name, string description,
            Action<string, string> onSave)
        {
            // Only one dialog can exist, so a second Open replaces the first.
            Close();
            if (anchor == null || _inputTemplate == null || _labelTemplate == null)
            {
                TorsaZoPlugin.Log.LogWarning("Preset editor unavailable: missing UI templates.");
                return;
            }

            Canvas canvas = anchor.GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return;
            }
            // Parenting to the root canvas lets the stretched overlay cover the whole screen, not
            // just a nested canvas.
            Transform host = (canvas.rootCanvas != null ? canvas.rootCanvas : canvas).transform;

            HoverHint.HideAll();
            // The Image is the full-screen blocker that catches clicks. Its own Canvas and
            // GraphicRaycaster let the overlay sort and receive pointer events on its own.
            _root = new GameObject("ModConfigsPresetEdit",
                typeof(RectTransform), typeof(Image), typeof(Canvas), typeof(GraphicRaycaster));
            _root.transform.SetParent(host, false);
            RectTransform rootRt = (RectTransform)_root.transform;
            // Zero-to-one anchors with zero offsets stretch the overlay to fill its host.
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero;
            rootRt.offsetMax = Vector2.zero;
            Canvas rootCanvas = _root.GetComponent<Canvas>();
            rootCanvas.overrideSorting = true;
            rootCanvas.sortingOrder = SortingOrder;
            Image blocker = _root.GetComponent<Image>();
            blocker.color = BlockerColor;
            blocker.raycastTarget = true;

            GameObject box = new GameObject("Box",
                typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            box.transform.SetParent(_root.transform, false);
            RectTransform boxRt = (RectTransform)box.transform;
            boxRt.anchorMin = new Vector2(0.5f, 0.5f);
            boxRt.anchorMax = new Vector2(0.5f, 0.5f);
            boxRt.pivot = new Vector2(0.5f, 0.5f);
            boxRt.anchoredPosition = Vector2.zero;
            Image boxImage = box.GetComponent<Image>();
            boxImage.raycastTarget = true;
            // If the game's panel background cannot be applied, a flat colour and a gold frame are
            // used instead.
            if (!NativeWidgetFactory.TryApplyGamePanelBackground(boxImage))
            {
                boxImage.color = PanelColor;
                NativeWidgetFactory.AddGoldFrame(box.transform, 2f);
            }

            VerticalLayoutGroup group = box.GetComponent<VerticalLayoutGroup>();
            group.padding = new RectOffset(20, 20, 16, 16);
            group.spacing = 6f;
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            ContentSizeFitter fitter = box.GetComponent<ContentSizeFitter>();
            // The panel takes its children's preferred size, so the title width and the field rows
            // set its size.
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            TMP_Text titleLabel = NativeWidgetFactory.CreateLabel(box.transform, _labelTemplate, title);
            if (titleLabel != null)
            {
                titleLabel.color = UiTheme.AccentOrange;
                titleLabel.fontStyle = FontStyles.Bold;
                LayoutElement titleLe = titleLabel.GetComponent<LayoutElement>();
                titleLe.minWidth = DialogWidth;
                titleLe.preferredWidth = DialogWidth;
            }

            GuiInputField nameInput = CreateField(box.transform, "Name", name, PresetStore.NameMaxLength);
            GuiInputField descInput = CreateField(box.transform, "Description", description, PresetStore.DescriptionMaxLength);

            Transform row = NativeWidgetFactory.CreateRow(box.transform, "PresetEditButtons");
            Button cancel = CreateButton(row, "Cancel");
            Button save = CreateButton(row, "Save");
            if (cancel != null)
            {
                cancel.onClick.AddListener(Close);
            }
            if (save != null)
            {
                save.onClick.AddListener(delegate
                {
                    // If a field failed to build, the value passed to Open is saved unchanged.
                    string nm = nameInput != null ? nameInput.text : name;
                    string desc = descInput != null ? descInput.text : description;
                    // Closing before the callback means a callback that opens another dialog is
                    // not destroyed straight away, and focus is restored first.
                    Close();
                    onSave?.Invoke(nm, desc);
                });
            }

            // Computes sizes now, so the panel is laid out before focus moves into it.
            LayoutRebuilder.ForceRebuildLayoutImmediate(boxRt);
            _root.transform.SetAsLastSibling();
            // Cancel is left out of the vertical chain and linked separately beside Save.
            GamepadSupport.LinkVertical(new Selectable[] { nameInput, descInput, save });
            LinkFooterPair(cancel, save, descInput);
            // The current selection has to be captured before focus moves to the name field.
            GameObject current = UnityEngine.EventSystems.EventSystem.current != null
                ? UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject : null;
            _opener = current != null ? current.GetComponent<Selectable>() : null;
            if (nameInput != null && UnityEngine.EventSystems.EventSystem.current != null)
            {
                UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(nameInput.gameObject);
                // With mouse or keyboard input the caret starts active so typing works at once;
                // with a gamepad the field is only selected.
                if (!GamepadSupport.IsActive)
                {
                    nameInput.ActivateInputField();
                }
            }
        }

        /// <summary>
        /// Only Save's left link changes, so its vertical links from LinkVertical stay intact.
        /// Cancel gets fresh explicit navigation: up to the field above, right to Save. Does
        /// nothing if either button is missing.
        /// </summary>
        private static void LinkFooterPair(Button cancel, Button save, Selectable above)
        {
            if (cancel == null || save == null)
            {
                return;
            }
            Navigation saveNav = save.navigation;
            saveNav.mode = Navigation.Mode.Explicit;
            saveNav.selectOnLeft = cancel;
            save.navigation = saveNav;
            cancel.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = above,
                selectOnRight = save
            };
        }

        internal static void Close()
        {
            if (_root == null)
            {
                return;
            }
            // Destroy takes effect later in the frame, but _root is cleared at once so IsOpen
            // turns false immediately.
            UnityEngine.Object.Destroy(_root);
            _root = null;
            Selectable opener = _opener;
            _opener = null;
            // Focus is handed back only when a gamepad is in use.
            if (GamepadSupport.IsActive)
            {
                GamepadSupport.Select(opener);
            }
        }

        private static GuiInputField CreateField(Transform parent, string caption, string value, int maxLength)
        {
            TMP_Text label = NativeWidgetFactory.CreateLabel(parent, _labelTemplate, caption);
            if (label != null)
            {
                label.color = UiTheme.LabelYellow;
                LayoutElement le = label.GetComponent<LayoutElement>();
                le.minHeight = 26f;
                le.preferredHeight = 28f;
            }
            Transform row = NativeWidgetFactory.CreateRow(parent, caption + "Field");
            // A null value shows as an empty field.
            GuiInputField field = NativeWidgetFactory.CreateTextField(row, _inputTemplate, value ?? string.Empty, null, 320f);
            if (field == null)
            {
                return null;
            }
            // Limits typing to the preset store's maximum length for this field.
            field.characterLimit = maxLength;
            LayoutElement rowLe = field.GetComponent<LayoutElement>();
            if (rowLe != null)
            {
                rowLe.minWidth = FieldMinWidth;
                // A preferred width of -1 leaves it unset, so the field stretches with flexible
                // width and never drops below 80.
                rowLe.preferredWidth = -1f;
                rowLe.flexibleWidth = 1f;
            }
            return field;
        }

        private static Button CreateButton(Transform row, string caption)
        {
            // Falls back to a step button when the inline button cannot be created.
            Button button = NativeWidgetFactory.CreateInlineButton(row, _buttonTemplate, caption, 140f)
                ?? NativeWidgetFactory.CreateStepButton(row, _buttonTemplate, caption);
            if (button == null)
            {
                return null;
            }
            LayoutElement le = button.GetComponent<LayoutElement>() ?? button.gameObject.AddComponent<LayoutElement>();
            le.flexibleWidth = ButtonFlex;
            // Clears any runtime listeners the button already carries, so only the handlers Open
            // adds afterwards fire.
            button.onClick.RemoveAllListeners();
            return button;
        }
    }
}
