/*
 * Implements a dropdown picker: a caption button shows the current option, and clicking it opens a
 * popup list of option rows with a dimming blocker behind it. The popup is built once, on first
 * open, and is parented to the root UI canvas rather than to the picker. It holds an optional
 * search strip, a scroll area and one button row per option. Picking a row stores the index,
 * updates the caption, closes the popup and then calls the pick callback with that index. A static
 * registry of enabled pickers means opening one list closes every other, and lets outside code ask
 * whether any list is open or close it. Pickers are built through Create, which sets up the
 * templates, options and selection that later calls read.
 */
using System;
using System.Collections.Generic;
using GUIFramework;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

namespace TorsaZo
{
    internal sealed class ModPicker : MonoBehaviour
    {
        /// <summary>
        /// Flat fills, in order: the popup panel, an unselected row, the row of the current
        /// selection, and the caption and search strip background.
        /// </summary>
        private static readonly Color PanelColor = new Color(0.10f, 0.07f, 0.04f, 1f);
        private static readonly Color RowColor = new Color(0.22f, 0.15f, 0.09f, 1f);
        private static readonly Color RowSelected = new Color(0.82f, 0.48f, 0.14f, 1f);
        private static readonly Color CaptionBg = new Color(0.14f, 0.09f, 0.05f, 1f);
        /// <summary>
        /// Registry of enabled pickers: OnEnable adds to it, and OnDisable and OnDestroy remove
        /// from it. Loops over it check each entry against null, so a destroyed picker still in the
        /// list is skipped.
        /// </summary>
        private static readonly List<ModPicker> Instances = new List<ModPicker>();

        /// <summary>
        /// Top inset of the scroll area when the search strip exists; without the strip,
        /// ListPadding is used instead.
        /// </summary>
        private const float SearchStripHeight = 46f;
        private const float ListPadding = 8f;
        private const float RowHeight = 36f;
        /// <summary>
        /// Upper bound for the popup height in ComputeListHeight; longer lists scroll inside that
        /// height.
        /// </summary>
        private const float MaxListHeight = 300f;
        /// <summary>
        /// Smallest option count at which ShouldEnableOptionSearch returns true.
        /// </summary>
        private const int OptionSearchMinCount = 8;

        private List<string> _options = new List<string>();
        private string _searchQuery = string.Empty;
        private string _searchPlaceholder = "Search...";
        private string _emptyMessage = "(No options)";
        private bool _enableSearch = true;
        /// <summary>
        /// Row count the popup is sized for, kept at 1 or more. ResizeListToContent sets it and
        /// BringToFront reads it when repositioning.
        /// </summary>
        private int _visibleRowCount = 1;
        private Button _captionButton;
        private TMP_Text _captionText;
        private GameObject _listRoot;
        private GameObject _blocker;
        private ScrollRect _scroll;
        private Transform _listContent;
        private TMP_Text _labelTemplate;
        private GuiInputField _fieldTemplate;
        private GuiInputField _searchField;
        private GuiDropdown _dropdownTemplate;
        private Button _buttonTemplate;
        private Component[] _chromeTemplates;
        private Action<int> _onPicked;
        private int _selected;
        private readonly List<GameObject> _optionRows = new List<GameObject>();
        /// <summary>
        /// Trimmed query that was last applied to the rows. OnSearchChanged compares against it to
        /// skip refiltering when only surrounding whitespace changed.
        /// </summary>
        private string _appliedListQuery = string.Empty;
        /// <summary>
        /// Placeholder row shown only when the filter hides every option. It stays null while the
        /// option list is empty.
        /// </summary>
        private GameObject _noMatchRow;
        /// <summary>
        /// The nearest ancestor ScrollRect is looked up lazily, and its enabled state at that first
        /// lookup is remembered so closing the popup never turns on a scroll that was off.
        /// </summary>
        private ScrollRect _parentScroll;
        private bool _parentScrollWasEnabled = true;

        /// <summary>
        /// Top inset reserved above the rows: 46 when search is on and a field template exists,
        /// otherwise 8. This is the same condition BuildSearchStrip checks before building the
        /// strip.
        /// </summary>
        private float ActiveSearchReserve =>
            _enableSearch && _fieldTemplate != null ? SearchStripHeight : ListPadding;

        /// <summary>
        /// Builds the root object, caption, text and caret, and stores every template and option
        /// the popup needs later. Options and selection are assigned before RefreshCaption runs at
        /// the end, so the caption starts out showing the right text.
        /// </summary>
        internal static ModPicker Create(
            Transform parent,
            Button buttonTemplate,
            TMP_Text labelTemplate,
            string label,
            List<string> options,
            int selectedIndex,
            Action<int> onPicked,
            GuiInputField fieldTemplate = null,
            GuiDropdown dropdownTemplate = null,
            bool useParentAsRow = false,
            bool enableSearch = true,
            string searchPlaceholder = "Search...",
            string emptyMessage = "(No options)")
        {
            // With useParentAsRow the picker goes straight into parent. Otherwise a new row named
            // after the label is made, and a label widget is added only when the label is
            // non-empty.
            Transform rowParent;
            if (useParentAsRow)
            {
                rowParent = parent;
            }
            else
            {
                rowParent = NativeWidgetFactory.CreateRow(parent,
                    string.IsNullOrEmpty(label) ? "ModPicker" : label);
                if (!string.IsNullOrEmpty(label))
                {
                    NativeWidgetFactory.CreateLabel(rowParent, labelTemplate, label);
                }
            }

            GameObject root = new GameObject("ModPicker", typeof(RectTransform), typeof(LayoutElement));
            root.transform.SetParent(rowParent, false);
            LayoutElement le = root.GetComponent<LayoutElement>();
            // Minimum width is 180 only when there is no label and the parent is the row, and 200
            // otherwise. Preferred width is 440 only with a label; -1 leaves it unset so
            // flexibleWidth decides.
            le.minWidth = string.IsNullOrEmpty(label) && useParentAsRow ? 180f : 200f;
            le.preferredWidth = string.IsNullOrEmpty(label) ? -1f : 440f;
            le.flexibleWidth = 1f;
            le.minHeight = RowHeight;
            le.preferredHeight = 38f;

            ModPicker picker = root.AddComponent<ModPicker>();
            picker._labelTemplate = labelTemplate;
            picker._fieldTemplate = fieldTemplate;
            picker._dropdownTemplate = dropdownTemplate;
            picker._buttonTemplate = buttonTemplate;
            picker._chromeTemplates = new Component[] { dropdownTemplate, buttonTemplate, fieldTemplate };
            picker._onPicked = onPicked;
            // A null list becomes empty, and the index is clamped to a valid slot. For example, 7
            // with three options becomes 2, -3 becomes 0, and any index with no options becomes 0.
            picker._options = options ?? new List<string>();
            picker._selected = Mathf.Clamp(selectedIndex, 0, Mathf.Max(0, picker._options.Count - 1));
            picker._enableSearch = enableSearch;
            // Null or empty texts fall back to the defaults, so the search field and empty row
            // always show some text.
            picker._searchPlaceholder = string.IsNullOrEmpty(searchPlaceholder)
                ? "Search..."
                : searchPlaceholder;
            picker._emptyMessage = string.IsNullOrEmpty(emptyMessage)
                ? "(No options)"
                : emptyMessage;

            // The caption is anchored to stretch over the whole root, so it takes the size the
            // layout gives the root.
            GameObject caption = new GameObject("Caption", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            caption.transform.SetParent(root.transform, false);
            RectTransform cap = caption.GetComponent<RectTransform>();
            cap.anchorMin = Vector2.zero;
            cap.anchorMax = Vector2.one;
            cap.offsetMin = Vector2.zero;
            cap.offsetMax = Vector2.zero;

            // Flat fill + gold border.
            Image capImg = caption.GetComponent<Image>();
            capImg.sprite = null;
            capImg.overrideSprite = null;
            capImg.type = Image.Type.Simple;
            capImg.color = CaptionBg;
            capImg.raycastTarget = true;
            NativeWidgetFactory.AddGoldFrame(caption.transform, 2f);

            LayoutElement capLe = caption.GetComponent<LayoutElement>();
            capLe.flexibleWidth = 1f;
            capLe.minHeight = RowHeight;
            capLe.preferredHeight = 38f;

            picker._captionButton = caption.GetComponent<Button>();
            picker._captionButton.targetGraphic = capImg;
            picker._captionButton.transition = Selectable.Transition.ColorTint;
            ColorBlock cb = picker._captionButton.colors;
            cb.normalColor = Color.white;
            // With ColorTint the tint multiplies the image color, so components above 1 brighten
            // the caption on hover instead of darkening it.
            cb.highlightedColor = new Color(1.12f, 1.08f, 1.0f, 1f);
            cb.pressedColor = new Color(0.9f, 0.85f, 0.78f, 1f);
            cb.selectedColor = cb.highlightedColor;
            picker._captionButton.colors = cb;

            // Caption text is cloned from the label template so it shares its font and style.
            // Without a template there is no caption text, and RefreshCaption does nothing.
            if (labelTemplate != null)
            {
                GameObject capGo = UnityEngine.Object.Instantiate(labelTemplate.gameObject, caption.transform);
                capGo.name = "CaptionText";
                picker._captionText = capGo.GetComponent<TMP_Text>();
                RectTransform capText = capGo.GetComponent<RectTransform>();
                capText.anchorMin = Vector2.zero;
                capText.anchorMax = Vector2.one;
                capText.offsetMin = new Vector2(10f, 2f);
                // The right inset of 26 keeps the text clear of the caret, which sits 14 px in
                // from the right edge.
                capText.offsetMax = new Vector2(-26f, -2f);
                // The clone's LayoutElement is removed so the text follows its anchors and offsets
                // instead of taking part in layout.
                LayoutElement tle = capGo.GetComponent<LayoutElement>();
                if (tle != null)
                {
                    UnityEngine.Object.Destroy(tle);
                }
            }

            if (picker._captionText != null)
            {
                picker._captionText.color = UiTheme.ValueWhite;
                picker._captionText.alignment = TextAlignmentOptions.Left;
                picker._captionText.raycastTarget = false;
                picker._captionText.overflowMode = TextOverflowModes.Ellipsis;
                RectTransform captionTextRect = picker._captionText.rectTransform;
                captionTextRect.offsetMin = new Vector2(10f, 2f);
                captionTextRect.offsetMax = new Vector2(-26f, -2f);
            }

            picker.AddDropdownCaret(caption.transform);

            // Listeners are cleared first so ToggleList is the caption's only click handler.
            picker._captionButton.onClick.RemoveAllListeners();
            picker._captionButton.onClick.AddListener(picker.ToggleList);

            picker.RefreshCaption();
            return picker;
        }

        /// <summary>
        /// Search is offered once the option list is long enough to be tedious to scroll.
        /// </summary>
        internal static bool ShouldEnableOptionSearch(IList<string> options)
        {
            // For example, 8 options give true, 7 give false, and null gives false.
            return options != null && options.Count >= OptionSearchMinCount;
        }

        /// <summary>
        /// Exposes the caption button so outside code can include the picker in its navigation.
        /// </summary>
        internal Selectable Selectable => _captionButton;

        /// <summary>
        /// Stays false until the first open, because the popup object only exists after
        /// EnsureListRoot.
        /// </summary>
        private bool IsListOpen => _listRoot != null && _listRoot.activeSelf;

        internal static bool IsAnyOpen
        {
            get
            {
                for (int i = 0; i < Instances.Count; i++)
                {
                    if (Instances[i] != null && Instances[i].IsListOpen)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Closes the first open list found and returns true, or returns false when none is open.
        /// Opening a list closes all others, so the first one found is the one that is open.
        /// </summary>
        internal static bool TryCloseOpenList()
        {
            for (int i = 0; i < Instances.Count; i++)
            {
                ModPicker picker = Instances[i];
                if (picker != null && picker.IsListOpen)
                {
                    picker.CloseList();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Replaces the options and clamps the selection the same way Create does. Rows are rebuilt
        /// at once only while the popup is open; a closed popup gets new rows on its next open.
        /// </summary>
        internal void SetOptions(List<string> options, int selectedIndex)
        {
            _options = options ?? new List<string>();
            _selected = Mathf.Clamp(selectedIndex, 0, Mathf.Max(0, _options.Count - 1));
            RefreshCaption();
            if (_listRoot != null && _listRoot.activeSelf)
            {
                RebuildListRows();
            }
        }

        /// <summary>
        /// Works even if the popup was never built. Focus is checked before the popup is hidden, so
        /// it is still known whether the gamepad selection was inside the list. The search is
        /// cleared so the next open starts unfiltered. The parent scroll and settings navigation
        /// are released, and focus goes back to the caption only if it was in the list.
        /// </summary>
        internal void CloseList()
        {
            bool hadFocus = _listRoot != null && GamepadSupport.IsSelectedUnder(_listRoot.transform);
            ClearSearch();
            if (_listRoot != null)
            {
                _listRoot.SetActive(false);
            }
            if (_blocker != null)
            {
                _blocker.SetActive(false);
            }
            SetParentScrollEnabled(true);

            if (Settings.instance != null)
            {
                Settings.instance.BlockNavigation(false);
            }

            if (hadFocus && GamepadSupport.IsActive)
            {
                GamepadSupport.Select(_captionButton);
            }
        }

        /// <summary>
        /// Resets the stored query and, when a search field exists, empties its text too.
        /// </summary>
        private void ClearSearch()
        {
            _searchQuery = string.Empty;
            if (_searchField != null)
            {
                NativeWidgetFactory.SetInputFieldText(_searchField, string.Empty);
            }
        }

        private void ApplyPickerChrome(Image dest, Color fallbackFill)
        {
            if (dest == null)
            {
                return;
            }

            dest.sprite = null;
            dest.overrideSprite = null;
            dest.type = Image.Type.Simple;
            dest.color = fallbackFill;
            NativeWidgetFactory.AddGoldFrame(dest.transform, 2f);
        }

        /// <summary>
        /// Draws the caret as a 10x10 square turned 45 degrees, which reads as a diamond, centred
        /// vertically 14 px from the caption's right edge. Raycasting is off so clicks on it reach
        /// the caption button.
        /// </summary>
        private void AddDropdownCaret(Transform caption)
        {
            if (caption == null)
            {
                return;
            }

            GameObject caretGo = new GameObject("Caret", typeof(RectTransform), typeof(Image));
            caretGo.transform.SetParent(caption, false);
            RectTransform crt = caretGo.GetComponent<RectTransform>();
            crt.anchorMin = new Vector2(1f, 0.5f);
            crt.anchorMax = new Vector2(1f, 0.5f);
            crt.pivot = new Vector2(0.5f, 0.5f);
            crt.sizeDelta = new Vector2(10f, 10f);
            crt.anchoredPosition = new Vector2(-14f, 0f);
            crt.localEulerAngles = new Vector3(0f, 0f, 45f);

            Image caret = caretGo.GetComponent<Image>();
            caret.sprite = null;
            caret.type = Image.Type.Simple;
            caret.color = UiTheme.AccentOrange;
            caret.raycastTarget = false;
        }

        /// <summary>
        /// Shows the empty message when there are no options. Otherwise it clamps the index again,
        /// so an out-of-range selection still shows a real option.
        /// </summary>
        private void RefreshCaption()
        {
            if (_captionText == null)
            {
                return;
            }

            _captionText.text = _options.Count == 0
                ? _emptyMessage
                : _options[Mathf.Clamp(_selected, 0, _options.Count - 1)];
        }

        /// <summary>
        /// The Contains check keeps a picker from being registered twice across repeated enables.
        /// </summary>
        private void OnEnable()
        {
            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }
        }

        /// <summary>
        /// Closes the popup if it is open. Otherwise the order of steps matters. Other pickers are
        /// closed and the popup is built if needed, then the blocker and list are shown. Rows are
        /// rebuilt, which sets the visible row count, before BringToFront sizes and places the
        /// popup with that count. After that the parent scroll is disabled, the scroll layout is
        /// forced current, and the view scrolls to the selection. Navigation is wired last, once
        /// the final rows exist.
        /// </summary>
        private void ToggleList()
        {
            if (_listRoot != null && _listRoot.activeSelf)
            {
                CloseList();
                return;
            }

            CloseOtherPickers();
            EnsureListRoot();
            _blocker.SetActive(true);
            _listRoot.SetActive(true);
            RebuildListRows();
            BringToFront();
            SetParentScrollEnabled(false);
            EnsureDropdownScrollbarVisible();
            ScrollToSelected();
            WireListNavigation();

            if (GamepadSupport.IsActive)
            {
                FocusSelectedRow();
            }
        }

        /// <summary>
        /// Builds the up/down navigation chain: the search field first if it exists, then only the
        /// visible option rows in list order, so filtered-out rows are skipped. Placeholder rows
        /// are not in _optionRows, so they never join the chain.
        /// </summary>
        private void WireListNavigation()
        {
            List<Selectable> chain = new List<Selectable>(_optionRows.Count + 1);
            if (_searchField != null)
            {
                chain.Add(_searchField);
            }
            for (int i = 0; i < _optionRows.Count; i++)
            {
                if (_optionRows[i] != null && _optionRows[i].activeSelf)
                {
                    chain.Add(_optionRows[i].GetComponent<Button>());
                }
            }
            GamepadSupport.LinkVertical(chain);
        }

        /// <summary>
        /// Focuses the selected row if it is visible, otherwise the first visible row, and if none
        /// is visible falls back to the search field.
        /// </summary>
        private void FocusSelectedRow()
        {
            GameObject target = null;
            if (_selected >= 0 && _selected < _optionRows.Count &&
                _optionRows[_selected] != null && _optionRows[_selected].activeSelf)
            {
                target = _optionRows[_selected];
            }
            else
            {
                for (int i = 0; i < _optionRows.Count; i++)
                {
                    if (_optionRows[i] != null && _optionRows[i].activeSelf)
                    {
                        target = _optionRows[i];
                        break;
                    }
                }
            }
            GamepadSupport.Select(target != null ? target.GetComponent<Selectable>() : _searchField);
        }

        /// <summary>
        /// Calls CloseList on every other registered picker, open or not; CloseList copes with a
        /// closed or never-built popup.
        /// </summary>
        private void CloseOtherPickers()
        {
            for (int i = 0; i < Instances.Count; i++)
            {
                ModPicker other = Instances[i];
                if (other != null && other != this)
                {
                    other.CloseList();
                }
            }
        }

        /// <summary>
        /// The first call, whether opening or closing, looks up the ancestor ScrollRect and records
        /// whether it was enabled. Later calls enable it only if it was enabled then. For example,
        /// a parent scroll that was off at first lookup stays off after the popup closes.
        /// </summary>
        private void SetParentScrollEnabled(bool enabled)
        {
            if (_parentScroll == null)
            {
                _parentScroll = GetComponentInParent<ScrollRect>();
                if (_parentScroll != null)
                {
                    _parentScrollWasEnabled = _parentScroll.enabled;
                }
            }
            if (_parentScroll == null)
            {
                return;
            }
            _parentScroll.enabled = enabled && _parentScrollWasEnabled;
        }

        /// <summary>
        /// Scrolls by option index, with 1 at the top. For example, 5 options with index 1 selected
        /// give t = 1/4 and a position of 0.75. The call is skipped for zero or one option, which
        /// also avoids dividing by zero. Canvases are updated first so content size is current.
        /// </summary>
        private void ScrollToSelected()
        {
            if (_scroll == null || _options.Count <= 1)
            {
                return;
            }

            Canvas.ForceUpdateCanvases();
            float t = Mathf.Clamp01((float)_selected / (_options.Count - 1));
            _scroll.verticalNormalizedPosition = 1f - t;
        }

        /// <summary>
        /// Builds the blocker and the popup only once, both under the root canvas. That way they
        /// are not clipped by the picker's own masks and draw above other UI. The popup's sorting
        /// order of 9001 puts it one above the blocker's 9000.
        /// </summary>
        private void EnsureListRoot()
        {
            if (_listRoot != null)
            {
                return;
            }

            Transform parent = FindRootUiCanvasTransform();

            float searchReserve = ActiveSearchReserve;

            // Full-screen blocker
            _blocker = new GameObject("ModPickerBlocker", typeof(RectTransform), typeof(Image), typeof(Button), typeof(Canvas), typeof(GraphicRaycaster));
            _blocker.transform.SetParent(parent, false);
            Canvas bcanvas = _blocker.GetComponent<Canvas>();
            bcanvas.overrideSorting = true;
            bcanvas.sortingOrder = 9000;
            RectTransform brt = _blocker.GetComponent<RectTransform>();
            brt.anchorMin = Vector2.zero;
            brt.anchorMax = Vector2.one;
            brt.offsetMin = Vector2.zero;
            brt.offsetMax = Vector2.zero;
            Image bimg = _blocker.GetComponent<Image>();
            // A faint dim over the whole screen. Clicking anywhere outside the popup hits the
            // blocker, and its button closes the list.
            bimg.color = new Color(0f, 0f, 0f, 0.22f);
            bimg.raycastTarget = true;
            Button bbtn = _blocker.GetComponent<Button>();
            bbtn.transition = Selectable.Transition.None;
            // Navigation on the blocker is turned off so gamepad movement never lands on it.
            GamepadSupport.SetNavigationNone(bbtn);
            bbtn.onClick.AddListener(CloseList);
            _blocker.SetActive(false);

            _listRoot = new GameObject("ModPickerList", typeof(RectTransform), typeof(Image), typeof(Canvas), typeof(GraphicRaycaster));
            _listRoot.transform.SetParent(parent, false);
            Canvas canvas = _listRoot.GetComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = 9001;
            // The popup canvas takes its render mode and camera from the root canvas.
            // PositionListUnderCaption reads this camera to convert between screen and canvas
            // coordinates.
            Canvas rootCanvas = parent.GetComponent<Canvas>();
            if (rootCanvas != null)
            {
                canvas.renderMode = rootCanvas.renderMode;
                canvas.worldCamera = rootCanvas.worldCamera;
            }

            // Flat panel fill + gold border.
            Image listImg = _listRoot.GetComponent<Image>();
            listImg.sprite = null;
            listImg.overrideSprite = null;
            listImg.type = Image.Type.Simple;
            listImg.color = PanelColor;
            listImg.raycastTarget = true;
            NativeWidgetFactory.AddGoldFrame(_listRoot.transform, 3f);

            // Built before the scroll area. The strip is anchored at the top, inside the
            // searchReserve inset that the scroll area leaves free.
            BuildSearchStrip();

            // Scroll area
            GameObject scrollGo = new GameObject("Scroll", typeof(RectTransform), typeof(ScrollRect));
            scrollGo.transform.SetParent(_listRoot.transform, false);
            RectTransform srt = scrollGo.GetComponent<RectTransform>();
            srt.anchorMin = Vector2.zero;
            srt.anchorMax = Vector2.one;
            // The scroll area is inset 8 px on the sides and bottom, and by searchReserve at the
            // top, so it starts below the search strip.
            srt.offsetMin = new Vector2(ListPadding, ListPadding);
            srt.offsetMax = new Vector2(-ListPadding, -searchReserve);

            GameObject viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            viewport.transform.SetParent(scrollGo.transform, false);
            RectTransform vrt = viewport.GetComponent<RectTransform>();
            vrt.anchorMin = Vector2.zero;
            vrt.anchorMax = Vector2.one;
            vrt.offsetMin = Vector2.zero;
            // The viewport leaves 22 px on the right for the 18 px scrollbar and a small gap.
            vrt.offsetMax = new Vector2(-22f, 0f);
            Image viewImg = viewport.GetComponent<Image>();
            // A nearly transparent fill makes the viewport a raycast target, so wheel and drag
            // input also registers in the gaps between rows.
            viewImg.color = new Color(0f, 0f, 0f, 0.01f);
            viewImg.raycastTarget = true;

            GameObject content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(viewport.transform, false);
            // Content is anchored across the top with a top pivot, so it grows downward. The size
            // fitter sets its height to the rows' preferred heights plus padding of 4 and spacing
            // of 2.
            RectTransform crt = content.GetComponent<RectTransform>();
            crt.anchorMin = new Vector2(0f, 1f);
            crt.anchorMax = new Vector2(1f, 1f);
            crt.pivot = new Vector2(0.5f, 1f);
            crt.anchoredPosition = Vector2.zero;
            crt.sizeDelta = new Vector2(0f, 0f);

            VerticalLayoutGroup vlg = content.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 2f;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            vlg.childAlignment = TextAnchor.UpperLeft;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            ContentSizeFitter fitter = content.GetComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

            Scrollbar listScrollbar = CreateListScrollbar(scrollGo.transform, 18f);

            _scroll = scrollGo.GetComponent<ScrollRect>();
            _scroll.content = crt;
            _scroll.viewport = vrt;
            _scroll.horizontal = false;
            _scroll.vertical = true;
            _scroll.movementType = ScrollRect.MovementType.Clamped;
            _scroll.inertia = true;
            _scroll.verticalScrollbar = listScrollbar;
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            _scroll.verticalScrollbarSpacing = 2f;

            MouseWheelScroll.Attach(_scroll, 12f * 9f);
            ScrollToSelection.Attach(_scroll);
            GamepadSupport.SetNavigationNone(listScrollbar);

            _listContent = content.transform;
            // The popup is left hidden after building; ToggleList activates it.
            _listRoot.SetActive(false);
        }

        /// <summary>
        /// The track is anchored to the right edge, width px wide and inset 2 px top and bottom.
        /// The handle sits in a sliding area inset 2 px more. BottomToTop matches the ScrollRect's
        /// vertical position, where 1 is the top.
        /// </summary>
        private static Scrollbar CreateListScrollbar(Transform scrollParent, float width)
        {
            GameObject barGo = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            barGo.transform.SetParent(scrollParent, false);
            RectTransform brt = barGo.GetComponent<RectTransform>();
            brt.anchorMin = new Vector2(1f, 0f);
            brt.anchorMax = new Vector2(1f, 1f);
            brt.pivot = new Vector2(1f, 0.5f);
            brt.offsetMin = new Vector2(-width, 2f);
            brt.offsetMax = new Vector2(0f, -2f);
            Image track = barGo.GetComponent<Image>();
            track.sprite = null;
            track.type = Image.Type.Simple;
            track.color = new Color(0.06f, 0.04f, 0.03f, 1f);
            track.raycastTarget = true;

            GameObject areaGo = new GameObject("Sliding Area", typeof(RectTransform));
            areaGo.transform.SetParent(barGo.transform, false);
            RectTransform art = areaGo.GetComponent<RectTransform>();
            art.anchorMin = Vector2.zero;
            art.anchorMax = Vector2.one;
            art.offsetMin = new Vector2(2f, 2f);
            art.offsetMax = new Vector2(-2f, -2f);

            GameObject handleGo = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handleGo.transform.SetParent(areaGo.transform, false);
            RectTransform hrt = handleGo.GetComponent<RectTransform>();
            hrt.anchorMin = new Vector2(0f, 0f);
            hrt.anchorMax = new Vector2(1f, 1f);
            hrt.offsetMin = Vector2.zero;
            hrt.offsetMax = Vector2.zero;
            Image handle = handleGo.GetComponent<Image>();
            handle.sprite = null;
            handle.type = Image.Type.Simple;
            handle.color = UiTheme.AccentOrange;
            handle.raycastTarget = true;

            Scrollbar scrollbar = barGo.GetComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = hrt;
            scrollbar.targetGraphic = handle;
            scrollbar.transition = Selectable.Transition.None;
            scrollbar.gameObject.SetActive(true);
            return scrollbar;
        }

        /// <summary>
        /// Does nothing when search is off or there is no field template, and then no search field
        /// exists. The strip spans the width minus 8 px each side, is 38 px tall and sits 6 px
        /// below the top. It therefore ends at 44 px, inside the 46 px reserve.
        /// </summary>
        private void BuildSearchStrip()
        {
            if (!_enableSearch || _fieldTemplate == null)
            {
                return;
            }

            GameObject strip = new GameObject("Search", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(Image));
            strip.transform.SetParent(_listRoot.transform, false);
            RectTransform srt = strip.GetComponent<RectTransform>();
            srt.anchorMin = new Vector2(0f, 1f);
            srt.anchorMax = new Vector2(1f, 1f);
            srt.pivot = new Vector2(0.5f, 1f);
            srt.sizeDelta = new Vector2(-ListPadding * 2f, 38f);
            srt.anchoredPosition = new Vector2(0f, -6f);

            Image stripImg = strip.GetComponent<Image>();
            stripImg.sprite = null;
            stripImg.overrideSprite = null;
            stripImg.type = Image.Type.Simple;
            stripImg.color = CaptionBg;
            stripImg.raycastTarget = true;
            HorizontalLayoutGroup hlg = strip.GetComponent<HorizontalLayoutGroup>();
            hlg.padding = new RectOffset(2, 2, 2, 2);
            hlg.spacing = 0f;
            hlg.childAlignment = TextAnchor.MiddleCenter;
            hlg.childControlHeight = true;
            hlg.childControlWidth = true;
            hlg.childForceExpandHeight = true;
            hlg.childForceExpandWidth = true;

            // OnSearchChanged receives every text change made in the field.
            _searchField = NativeWidgetFactory.CreateSearchField(strip.transform, _fieldTemplate, _searchPlaceholder,
                new UnityAction<string>(OnSearchChanged));
            if (_searchField != null)
            {
                NativeWidgetFactory.EnsureSearchTextVisible(_searchField);
                // Lets the field fill the strip's width, with a floor of 80 px, at row height.
                LayoutElement fle = _searchField.GetComponent<LayoutElement>();
                if (fle != null)
                {
                    fle.minWidth = 80f;
                    fle.preferredWidth = -1f;
                    fle.flexibleWidth = 1f;
                    fle.minHeight = 32f;
                    fle.preferredHeight = RowHeight;
                }
            }
        }

        /// <summary>
        /// Stores the raw text but compares the trimmed form. For example, typing "ab " after "ab"
        /// returns early and leaves the rows as they are. After a real change the rows are filtered
        /// and the view jumps to the top so the first matches show.
        /// </summary>
        private void OnSearchChanged(string value)
        {
            _searchQuery = value ?? string.Empty;
            if (string.Equals(_searchQuery.Trim(), _appliedListQuery, StringComparison.Ordinal))
            {
                return;
            }

            ApplyListFilter();
            if (_scroll != null)
            {
                _scroll.verticalNormalizedPosition = 1f;
            }
        }

        /// <summary>
        /// Re-parents the blocker and popup to the current root canvas on every open, puts them
        /// last among its children and sets their sorting orders again. The popup is then placed
        /// under the caption, sized for _visibleRowCount.
        /// </summary>
        private void BringToFront()
        {
            Transform parent = FindRootUiCanvasTransform();
            if (_blocker != null)
            {
                _blocker.transform.SetParent(parent, false);
                _blocker.transform.SetAsLastSibling();
                Canvas bcanvas = _blocker.GetComponent<Canvas>();
                if (bcanvas != null)
                {
                    bcanvas.overrideSorting = true;
                    bcanvas.sortingOrder = 9000;
                }
            }
            if (_listRoot != null)
            {
                _listRoot.transform.SetParent(parent, false);
                _listRoot.transform.SetAsLastSibling();
                Canvas canvas = _listRoot.GetComponent<Canvas>();
                if (canvas != null)
                {
                    canvas.overrideSorting = true;
                    canvas.sortingOrder = 9001;
                }
                PositionListUnderCaption(_listRoot.GetComponent<RectTransform>(), _visibleRowCount);
            }
        }

        /// <summary>
        /// Looks first for the root of the picker's own canvas, then for the root canvas of the
        /// settings object, and last falls back to the top of the transform hierarchy.
        /// </summary>
        private Transform FindRootUiCanvasTransform()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null)
            {
                Canvas root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
                return root.transform;
            }

            if (Settings.instance != null)
            {
                Canvas settingsCanvas = Settings.instance.GetComponentInParent<Canvas>();
                if (settingsCanvas != null)
                {
                    Canvas root = settingsCanvas.rootCanvas != null ? settingsCanvas.rootCanvas : settingsCanvas;
                    return root.transform;
                }
            }

            return transform.root;
        }

        /// <summary>
        /// With search the height is 8 + 46 + 8 + rows x 36 + 4: 3 rows give 174, and 10 rows give
        /// 426, clamped to 300. Without search, 3 rows give 8 + 8 + 8 + 108 + 4 = 136. Row count is
        /// raised to at least 1 first.
        /// </summary>
        private float ComputeListHeight(int visibleRows)
        {
            int rows = Mathf.Max(1, visibleRows);
            float desired = ListPadding + ActiveSearchReserve + ListPadding + rows * RowHeight + 4f;
            float minimum = ListPadding + ActiveSearchReserve + ListPadding + RowHeight;
            return Mathf.Clamp(desired, minimum, MaxListHeight);
        }

        /// <summary>
        /// Stores the row count even before the popup exists, so the first BringToFront uses it.
        /// When the popup exists, it is resized and placed, and the scroll layout is refreshed.
        /// </summary>
        private void ResizeListToContent(int visibleRows)
        {
            _visibleRowCount = Mathf.Max(1, visibleRows);
            if (_listRoot == null)
            {
                return;
            }
            PositionListUnderCaption(_listRoot.GetComponent<RectTransform>(), _visibleRowCount);
            EnsureDropdownScrollbarVisible();
        }

        /// <summary>
        /// Forces the scrollbar on and last among its siblings so it draws above the viewport.
        /// Viewport and content layouts are rebuilt immediately, and the ScrollRect recalculates,
        /// so the handle size matches the new content height in the same frame. The final clamp
        /// keeps the position within 0..1.
        /// </summary>
        private void EnsureDropdownScrollbarVisible()
        {
            if (_scroll == null || _scroll.verticalScrollbar == null)
            {
                return;
            }

            Scrollbar bar = _scroll.verticalScrollbar;
            bar.gameObject.SetActive(true);
            bar.enabled = true;
            bar.transform.SetAsLastSibling();
            _scroll.verticalScrollbar = bar;
            _scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            if (_scroll.viewport != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_scroll.viewport);
            }
            if (_scroll.content != null)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(_scroll.content);
            }
            Canvas.ForceUpdateCanvases();
            _scroll.CalculateLayoutInputVertical();
            _scroll.SetLayoutVertical();
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(_scroll.verticalNormalizedPosition);
        }

        /// <summary>
        /// Takes the caption's bottom-left and top-right corners through screen space into the
        /// canvas's local space, with no camera for ScreenSpaceOverlay. Width is the caption width
        /// plus 40, at least 360: a 440 caption gives 480, and a 200 caption gives 360. The popup's
        /// top edge is centred on the caption, 8 px below its bottom.
        /// </summary>
        private void PositionListUnderCaption(RectTransform listRt, int visibleRows)
        {
            RectTransform cap = _captionButton.GetComponent<RectTransform>();
            RectTransform overlayCanvas = listRt != null ? listRt.parent as RectTransform : null;
            if (listRt == null || cap == null || overlayCanvas == null)
            {
                return;
            }

            Canvas overlay = listRt.GetComponent<Canvas>();
            Camera cam = overlay != null && overlay.renderMode != RenderMode.ScreenSpaceOverlay
                ? overlay.worldCamera
                : null;

            Vector3[] corners = new Vector3[4];
            cap.GetWorldCorners(corners);
            Vector2 leftScreen = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 rightScreen = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);

            RectTransformUtility.ScreenPointToLocalPointInRectangle(overlayCanvas, leftScreen, cam, out Vector2 leftLocal);
            RectTransformUtility.ScreenPointToLocalPointInRectangle(overlayCanvas, rightScreen, cam, out Vector2 rightLocal);

            float width = Mathf.Max(360f, Mathf.Abs(rightLocal.x - leftLocal.x) + 40f);
            float height = ComputeListHeight(visibleRows);

            listRt.anchorMin = new Vector2(0.5f, 0.5f);
            listRt.anchorMax = new Vector2(0.5f, 0.5f);
            listRt.pivot = new Vector2(0.5f, 1f);
            listRt.sizeDelta = new Vector2(width, height);
            listRt.anchoredPosition = new Vector2((leftLocal.x + rightLocal.x) * 0.5f, leftLocal.y - 8f);
        }

        /// <summary>
        /// Old rows are deactivated before Destroy, because destruction waits until the end of the
        /// frame and they would otherwise still be laid out now. With no options, a single greyed
        /// row shows the empty message, is kept out of _optionRows, and the popup is sized for one
        /// row. Otherwise each option gets a row, a hidden no-match row is added, and the current
        /// query is applied.
        /// </summary>
        private void RebuildListRows()
        {
            if (_listContent == null)
            {
                return;
            }

            for (int i = _listContent.childCount - 1; i >= 0; i--)
            {
                GameObject row = _listContent.GetChild(i).gameObject;
                row.SetActive(false);
                UnityEngine.Object.Destroy(row);
            }
            _optionRows.Clear();
            _noMatchRow = null;

            if (_options.Count == 0)
            {
                CreateRowButton(_emptyMessage, -1);
                // The query is recorded so a search text equal to it does not trigger a filter
                // pass.
                _appliedListQuery = (_searchQuery ?? string.Empty).Trim();
                ResizeListToContent(1);
                return;
            }

            for (int i = 0; i < _options.Count; i++)
            {
                _optionRows.Add(CreateRowButton(_options[i], i));
            }

            _noMatchRow = CreateRowButton("(No matches)", -1);
            _noMatchRow.SetActive(false);
            ApplyListFilter();
        }

        /// <summary>
        /// Shows rows whose text contains the trimmed query, ignoring case; an empty query shows
        /// all. For example, "ar" matches "Cart" and "ARMOR". Visibility is changed only where it
        /// differs. The no-match row shows when nothing matches, the popup is sized for at least
        /// one row, and navigation is rewired to the visible rows.
        /// </summary>
        private void ApplyListFilter()
        {
            string query = (_searchQuery ?? string.Empty).Trim();
            _appliedListQuery = query;
            if (_optionRows.Count == 0)
            {
                return;
            }

            int visible = 0;
            for (int i = 0; i < _optionRows.Count; i++)
            {
                GameObject row = _optionRows[i];
                if (row == null)
                {
                    continue;
                }
                // The row's option text is read by the same index; a row past the end of the
                // options gets null and matches only an empty query.
                string text = i < _options.Count ? _options[i] : null;
                bool match = query.Length == 0
                    || (text != null && text.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);
                if (row.activeSelf != match)
                {
                    row.SetActive(match);
                }
                if (match)
                {
                    visible++;
                }
            }

            if (_noMatchRow != null)
            {
                _noMatchRow.SetActive(visible == 0);
            }
            ResizeListToContent(Mathf.Max(1, visible));
            WireListNavigation();
        }

        /// <summary>
        /// An index of -1 marks a placeholder row: it cannot be clicked, its text is greyed, and
        /// clicking it closes the list. A real row gets the selected fill when its index equals
        /// _selected. That never holds for -1, since _selected is clamped to 0 or more.
        /// </summary>
        private GameObject CreateRowButton(string text, int index)
        {
            GameObject rowGo = new GameObject("Option_" + index, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            rowGo.transform.SetParent(_listContent, false);
            LayoutElement le = rowGo.GetComponent<LayoutElement>();
            le.minHeight = 34f;
            le.preferredHeight = RowHeight;
            le.flexibleWidth = 1f;

            // Solid backing, highlighted for the current selection.
            Image rowImg = rowGo.GetComponent<Image>();
            rowImg.sprite = null;
            rowImg.type = Image.Type.Simple;
            rowImg.color = index == _selected ? RowSelected : RowColor;
            rowImg.raycastTarget = true;

            Button btn = rowGo.GetComponent<Button>();
            btn.targetGraphic = rowImg;
            btn.transition = Selectable.Transition.ColorTint;
            btn.interactable = index >= 0;
            ColorBlock bc = btn.colors;
            bc.normalColor = Color.white;
            bc.highlightedColor = new Color(1.08f, 0.85f, 0.45f, 1f);
            bc.pressedColor = new Color(1f, 0.72f, 0.28f, 1f);
            bc.selectedColor = new Color(1f, 0.78f, 0.35f, 1f);
            bc.disabledColor = new Color(0.45f, 0.40f, 0.35f, 0.85f);
            btn.colors = bc;

            // The index is copied into a local that the click handler keeps. A real row click
            // stores the index, updates the caption and closes the popup, and only then calls the
            // callback, so the callback runs with the list already hidden.
            int captured = index;
            btn.onClick.RemoveAllListeners();
            btn.onClick.AddListener(() =>
            {
                if (captured < 0)
                {
                    CloseList();
                    return;
                }
                _selected = captured;
                RefreshCaption();
                CloseList();
                _onPicked?.Invoke(_selected);
            });

            GameObject textGo;
            TMP_Text tmp;
            // Row text is cloned from the label template for a matching look; without one, a plain
            // TextMeshPro text is made.
            if (_labelTemplate != null)
            {
                textGo = UnityEngine.Object.Instantiate(_labelTemplate.gameObject, rowGo.transform);
                tmp = textGo.GetComponent<TMP_Text>();
            }
            else
            {
                textGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
                textGo.transform.SetParent(rowGo.transform, false);
                tmp = textGo.GetComponent<TMP_Text>();
            }
            textGo.name = "Text";
            RectTransform trt = textGo.GetComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            trt.offsetMin = new Vector2(10f, 2f);
            trt.offsetMax = new Vector2(-10f, -2f);
            // As with the caption, the clone's LayoutElement is removed so the text follows its
            // anchors within the row.
            LayoutElement tle = textGo.GetComponent<LayoutElement>();
            if (tle != null)
            {
                UnityEngine.Object.Destroy(tle);
            }

            if (tmp != null)
            {
                tmp.text = text ?? string.Empty;
                tmp.color = index < 0 ? UiTheme.PlaceholderMuted : UiTheme.ValueWhite;
                tmp.alignment = TextAlignmentOptions.Left;
                tmp.raycastTarget = false;
                tmp.overflowMode = TextOverflowModes.Ellipsis;
            }

            return rowGo;
        }

        /// <summary>
        /// The popup and blocker live under the root canvas, not under the picker, so disabling the
        /// picker would not hide them. It leaves the registry and closes its list here.
        /// </summary>
        private void OnDisable()
        {
            Instances.Remove(this);
            CloseList();
        }

        /// <summary>
        /// The popup and blocker are not children of the picker, so they are destroyed here
        /// explicitly; otherwise they would stay behind on the root canvas.
        /// </summary>
        private void OnDestroy()
        {
            Instances.Remove(this);
            if (_listRoot != null)
            {
                UnityEngine.Object.Destroy(_listRoot);
            }
            if (_blocker != null)
            {
                UnityEngine.Object.Destroy(_blocker);
            }
        }
    }
}
