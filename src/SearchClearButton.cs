/*
 * Adds a clickable X to the right edge of a GuiInputField that empties its text. Attach creates or
 * reuses the component and records the input. Build then creates the button once, and Refresh
 * makes sure it is active. Clicking runs Clear, which sets the text to empty and calls Refresh
 * again. Build also narrows the input's text viewport so typed text stops short of the button.
 */
using System;
using GUIFramework;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorsaZo
{
    /// <summary>
    /// Draws a small "X" in the right edge of a search box; clicking it clears the field.
    /// </summary>
    internal sealed class SearchClearButton : MonoBehaviour
    {
        /// <summary>
        /// Width taken off the right side of the input's text viewport. It equals the 26-unit
        /// button plus its 4-unit inset from the right edge.
        /// </summary>
        internal const float ReservedWidth = 30f;

        private const float ButtonSize = 26f;
        private const float BarLength = 14f;
        private const float BarThickness = 2.5f;

        private GuiInputField _input;
        private GameObject _buttonGo;

        /// <summary>Adds the button to <paramref name="input"/> and returns it.</summary>
        internal static SearchClearButton Attach(GuiInputField input)
        {
            if (input == null)
            {
                return null;
            }
            SearchClearButton host = input.GetComponent<SearchClearButton>();
            if (host == null)
            {
                host = input.gameObject.AddComponent<SearchClearButton>();
            }
            // The input is set before Build, which parents the button to it and reads its
            // viewport.
            host._input = input;
            host.Build();
            host.Refresh();
            return host;
        }

        /// <summary>Re-applies active state.</summary>
        internal void Refresh()
        {
            if (_buttonGo == null || _input == null)
            {
                return;
            }
            if (!_buttonGo.activeSelf) _buttonGo.SetActive(true);
        }

        private void Build()
        {
            // Build runs at most once per component, so repeated Attach calls neither duplicate
            // the button nor shrink the viewport again.
            if (_buttonGo != null)
            {
                return;
            }

            _buttonGo = new GameObject("SearchClear",
                typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
            _buttonGo.transform.SetParent(_input.transform, false);
            _buttonGo.transform.SetAsLastSibling();

            LayoutElement layout = _buttonGo.GetComponent<LayoutElement>();
            // Ignoring layout keeps any layout group on the input from repositioning the button;
            // it stays where the anchors below put it.
            layout.ignoreLayout = true;

            RectTransform rt = _buttonGo.GetComponent<RectTransform>();
            // Anchor and pivot at the right-middle edge, with x at -4, put the 26×26 button 4
            // units inside the input's right edge and vertically centred.
            rt.anchorMin = new Vector2(1f, 0.5f);
            rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(ButtonSize, ButtonSize);
            rt.anchoredPosition = new Vector2(-4f, 0f);

            Image image = _buttonGo.GetComponent<Image>();
            image.sprite = null;
            image.type = Image.Type.Simple;
            // A nearly transparent fill with raycastTarget on makes the whole square clickable
            // while only the bars show.
            image.color = new Color(0f, 0f, 0f, 0.01f);
            image.raycastTarget = true;

            // Two 14×2.5 bars rotated by +45 and -45 degrees about the button centre cross to form
            // the X.
            CreateBar(_buttonGo.transform, 45f);
            CreateBar(_buttonGo.transform, -45f);

            Button button = _buttonGo.GetComponent<Button>();
            button.targetGraphic = image;
            // With no colour transition and no navigation, the button reacts only to pointer
            // clicks, not to keyboard or gamepad moves.
            button.transition = Selectable.Transition.None;
            Navigation nav = button.navigation;
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;
            button.onClick.AddListener(Clear);

            if (_input.textViewport != null)
            {
                // offsetMax.x is the viewport's right inset. For example, -10 becomes -40, so text
                // stops before reaching the button.
                Vector2 max = _input.textViewport.offsetMax;
                _input.textViewport.offsetMax = new Vector2(max.x - ReservedWidth, max.y);
            }
        }

        private static Image CreateBar(Transform parent, float angle)
        {
            GameObject bar = new GameObject("Bar",
                typeof(RectTransform), typeof(Image));
            bar.transform.SetParent(parent, false);
            RectTransform rt = bar.GetComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(BarLength, BarThickness);
            rt.anchoredPosition = Vector2.zero;
            rt.localEulerAngles = new Vector3(0f, 0f, angle);

            Image image = bar.GetComponent<Image>();
            image.sprite = null;
            image.type = Image.Type.Simple;
            image.color = UiTheme.AccentOrange;
            // The bars do not take raycasts, so clicks land on the button's image.
            image.raycastTarget = false;
            return image;
        }

        private void Clear()
        {
            if (_input == null)
            {
                return;
            }
            _input.text = string.Empty;
            Refresh();
        }
    }
}
