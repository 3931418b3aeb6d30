/*
 * Displays one shared tooltip panel for every control that carries a hint. Pointer enter or
 * selection calls Show, which reads the control's text callback, builds or reparents the single
 * static panel under the control's root canvas, sizes it and places it just below the control's
 * bottom-left corner. Pointer exit or deselection calls Hide, which acts only when this instance
 * is the current _owner and is not pinned. A pin set through TogglePinned lasts until it is
 * toggled off, another hint shows, HideAll runs or the owner is disabled. Attach must run first so
 * the control has a text source.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorsaZo
{
    /// <summary>
    /// Shows an informational panel next to any UI element it is attached to.
    /// </summary>
    internal sealed class HoverHint : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        ISelectHandler, IDeselectHandler
    {
        /// <summary>
        /// Width the text is laid out at. With the 12-unit side padding, the panel comes out 344
        /// units wide, or 484 when wide.
        /// </summary>
        private const float PanelWidth = 320f;
        private const float WideWidth = 460f;
        private const int SortingOrder = 9002;
        private const float PanelFontSize = 18f;
        /// <summary>
        /// Minimum gap in canvas units between the panel and the canvas's left, right and bottom
        /// edges. Offset is the drop below the control's bottom edge.
        /// </summary>
        private const float Margin = 8f;
        private const float Offset = 6f;

        private static readonly Color PanelColor = new Color(0.1f, 0.07f, 0.04f, 0.97f);

        /// <summary>Label component cloned for the panel text.</summary>
        internal static TMP_Text LabelTemplate;

        /// <summary>
        /// These are static, so every HoverHint shares one panel, its text and its layout element.
        /// _owner is the instance whose content is on display, or null when nothing owns the panel.
        /// </summary>
        private static GameObject _panel;
        private static TMP_Text _panelText;
        private static LayoutElement _panelTextLe;
        private static HoverHint _owner;

        /// <summary>
        /// Per-control state: the content callback evaluated on each Show, whether to use
        /// WideWidth, and whether the panel should survive pointer exit and deselect.
        /// </summary>
        private Func<string> _text;
        private bool _wide;
        private bool _pinned;

        /// <summary>Attach a hint to a control and return the component.</summary>
        internal static HoverHint Attach(GameObject target, Func<string> text, bool wide = false)
        {
            // Reuses an existing component, so attaching twice just replaces the callback and the
            // width choice.
            HoverHint hint = target.GetComponent<HoverHint>() ?? target.AddComponent<HoverHint>();
            hint._text = text;
            hint._wide = wide;
            return hint;
        }

        /// <summary>
        /// Hides the shared hint panel and clears any pinning.
        /// </summary>
        internal static void HideAll()
        {
            // Clearing the owner's pin first means a later exit or toggle on that control does not
            // treat it as still pinned.
            if (_owner != null)
            {
                _owner._pinned = false;
            }
            _owner = null;
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
        }

        /// <summary>Toggles the persistent (pinned) state of the panel.</summary>
        internal void TogglePinned()
        {
            // Unpinning must come before Hide, which ignores the call while _pinned is set.
            if (_pinned)
            {
                _pinned = false;
                Hide();
                return;
            }
            // The pin is set before Show so the panel stays up through the pointer exit that
            // follows.
            _pinned = true;
            Show();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            Show();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Hide();
        }

        public void OnSelect(BaseEventData eventData)
        {
            Show();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            Hide();
        }

        private void OnDisable()
        {
            // Only the owning instance tears the panel down. Disabling any other hint leaves the
            // current panel alone.
            if (ReferenceEquals(_owner, this))
            {
                HideAll();
            }
        }

        private void Show()
        {
            // Content is read on every show, so the callback's latest value is displayed. Null or
            // empty content leaves the panel and ownership as they were.
            string content = _text?.Invoke();
            if (string.IsNullOrEmpty(content))
            {
                return;
            }

            // Taking the panel from another control clears that control's pin. If that control
            // shows again later, a pointer exit hides it normally.
            if (_owner != null && !ReferenceEquals(_owner, this))
            {
                _owner._pinned = false;
            }

            RectTransform canvasRt = FindRootCanvas();
            if (canvasRt == null || !EnsurePanel(canvasRt))
            {
                return;
            }

            // Ownership is claimed only after the panel exists, so a failed canvas lookup leaves
            // the previous owner in place.
            _owner = this;
            _panelText.text = content;
            // The text's preferred width sets the width the layout group gives it. This fixes the
            // wrap width before the fitter sizes the panel.
            _panelTextLe.preferredWidth = _wide ? WideWidth : PanelWidth;
            _panel.transform.SetAsLastSibling();
            _panel.SetActive(true);

            RectTransform panelRt = (RectTransform)_panel.transform;
            // The second pass lets the fitter's height reflect text wrapped at the width settled
            // by the first, so Position reads a current panelRt.rect.size.
            LayoutRebuilder.ForceRebuildLayoutImmediate(panelRt);
            LayoutRebuilder.ForceRebuildLayoutImmediate(panelRt);
            Position(panelRt, canvasRt);
        }

        private void Hide()
        {
            // Pinned panels and panels owned by another control are left untouched. Exiting one
            // control after another has shown therefore does not hide the newer content.
            if (_pinned || !ReferenceEquals(_owner, this))
            {
                return;
            }
            _owner = null;
            if (_panel != null)
            {
                _panel.SetActive(false);
            }
        }

        private RectTransform FindRootCanvas()
        {
            // GetComponentInParent also checks this object itself. A control outside any canvas
            // gets null, and Show then does nothing.
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null)
            {
                return null;
            }
            // Nested canvases report their outermost canvas through rootCanvas, and the panel
            // always lives under that one.
            Canvas root = canvas.rootCanvas != null ? canvas.rootCanvas : canvas;
            return root.transform as RectTransform;
        }

        private static bool EnsurePanel(RectTransform canvasRt)
        {
            // Unity's null check treats a destroyed panel as null, so a panel lost with its canvas
            // is rebuilt. A live panel is just moved under the current root canvas, keeping its
            // local layout values.
            if (_panel != null)
            {
                if (_panel.transform.parent != canvasRt)
                {
                    _panel.transform.SetParent(canvasRt, false);
                }
                return true;
            }

            // The panel carries its own Canvas so that overrideSorting with SortingOrder can draw
            // it above the rest of the root canvas.
            _panel = new GameObject("ModConfigsHint",
                typeof(RectTransform), typeof(Image), typeof(Canvas),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            _panel.transform.SetParent(canvasRt, false);

            Canvas canvas = _panel.GetComponent<Canvas>();
            canvas.overrideSorting = true;
            canvas.sortingOrder = SortingOrder;

            Image image = _panel.GetComponent<Image>();
            image.sprite = null;
            image.type = Image.Type.Simple;
            image.color = PanelColor;
            // Neither the panel nor its text takes raycasts, so the panel never intercepts pointer
            // events aimed at controls beneath it, including the hovered one.
            image.raycastTarget = false;
            NativeWidgetFactory.AddGoldFrame(_panel.transform, 2f);

            VerticalLayoutGroup group = _panel.GetComponent<VerticalLayoutGroup>();
            // Padding is 12 left and right and 10 top and bottom. The group sizes the text to its
            // preferred size without stretching it, and the fitter makes the panel exactly the
            // text plus padding.
            group.padding = new RectOffset(12, 12, 10, 10);
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;

            ContentSizeFitter fitter = _panel.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            GameObject textGo;
            // Cloning LabelTemplate carries over its font and material; otherwise a bare
            // TextMeshProUGUI is created. Either way the style is overwritten below, and
            // SetActive(true) covers a template that was inactive.
            if (LabelTemplate != null)
            {
                textGo = UnityEngine.Object.Instantiate(LabelTemplate.gameObject, _panel.transform);
            }
            else
            {
                textGo = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
                textGo.transform.SetParent(_panel.transform, false);
            }
            textGo.name = "Text";
            textGo.SetActive(true);
            _panelText = textGo.GetComponent<TMP_Text>();
            _panelText.color = UiTheme.ValueWhite;
            _panelText.fontSize = PanelFontSize;
            _panelText.alignment = TextAlignmentOptions.TopLeft;
            _panelText.textWrappingMode = TextWrappingModes.Normal;
            // Overflow lets text extend past the text rect instead of being cut off; the panel's
            // height comes from the fitter anyway.
            _panelText.overflowMode = TextOverflowModes.Overflow;
            _panelText.richText = true;
            _panelText.raycastTarget = false;

            // The -1 values leave those LayoutElement entries unset, so the text's own minimum and
            // preferred height apply. Only preferredWidth is set, on each Show.
            _panelTextLe = textGo.GetComponent<LayoutElement>() ?? textGo.AddComponent<LayoutElement>();
            _panelTextLe.minWidth = -1f;
            _panelTextLe.minHeight = -1f;
            _panelTextLe.preferredHeight = -1f;
            _panelTextLe.flexibleWidth = 0f;
            _panelTextLe.flexibleHeight = 0f;

            // The panel is built hidden; Show fills in the text before activating it.
            _panel.SetActive(false);
            return true;
        }

        private void Position(RectTransform panelRt, RectTransform canvasRt)
        {
            RectTransform target = transform as RectTransform;
            if (target == null)
            {
                return;
            }

            Canvas canvas = canvasRt.GetComponent<Canvas>();
            // Screen Space Overlay canvases convert with a null camera; other render modes use the
            // canvas's world camera.
            Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;

            Vector3[] corners = new Vector3[4];
            // corners[0] is the control's bottom-left corner in world space. It is converted to
            // screen space and then into the root canvas's local space.
            target.GetWorldCorners(corners);
            Vector2 bottomLeft = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt, bottomLeft, cam, out local);

            panelRt.anchorMin = new Vector2(0.5f, 0.5f);
            panelRt.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-left pivot makes (x, y) the panel's top-left corner, so the panel hangs down
            // and to the right from the control's bottom-left.
            panelRt.pivot = new Vector2(0f, 1f);

            Rect canvasRect = canvasRt.rect;
            Vector2 size = panelRt.rect.size;
            // Example: canvas rect x runs from -960 to 960, panel is 344 wide, local.x is 800. Min
            // gives 960-344-8 = 608, and Max against -952 keeps 608, so the right edge sits 8
            // units inside the canvas. If the panel is wider than the canvas, the left clamp wins.
            float x = Mathf.Min(local.x, canvasRect.xMax - size.x - Margin);
            x = Mathf.Max(x, canvasRect.xMin + Margin);

            float y = local.y - Offset;
            // Only the bottom edge is clamped. Example: yMin -540, height 100, local.y -500. y
            // starts at -506, and -606 is below -532, so y becomes -432 and the panel sits 8 units
            // above the bottom.
            if (y - size.y < canvasRect.yMin + Margin)
            {
                y = canvasRect.yMin + Margin + size.y;
            }

            panelRt.anchoredPosition = new Vector2(x, y);
        }
    }
}
