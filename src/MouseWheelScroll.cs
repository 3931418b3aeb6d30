using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TorsaZo
{
    /// <summary>
    /// Mouse-wheel scrolling for a panel's ScrollRect. One wheel notch moves the content by a
    /// fixed number of pixels, converted to a normalized step over the scrollable range
    /// (content height minus viewport height). The wheel is only handled while the pointer is
    /// over this scroll view.
    /// </summary>
    internal sealed class MouseWheelScroll : MonoBehaviour
    {
        private ScrollRect _scroll;
        private float _pixelsPerNotch = 160f;
        private PointerEventData _pointer;
        private readonly List<RaycastResult> _hits = new List<RaycastResult>();

        internal static void Attach(ScrollRect scroll, float pixelsPerNotch)
        {
            if (scroll == null) return;

            // Reusing an existing component keeps repeated Attach calls from stacking handlers.
            MouseWheelScroll instance = scroll.GetComponent<MouseWheelScroll>()
                                        ?? scroll.gameObject.AddComponent<MouseWheelScroll>();
            instance._scroll = scroll;
            instance._pixelsPerNotch = pixelsPerNotch;

            // The ScrollRect's own wheel handling is switched off; this component does it instead.
            scroll.scrollSensitivity = 0f;
        }

        private void Update()
        {
            if (_scroll == null || !_scroll.isActiveAndEnabled || _scroll.content == null
                || _scroll.viewport == null)
                return;

            Vector2 delta = Input.mouseScrollDelta;
            // The larger axis wins, so sideways wheel input also scrolls vertically.
            float raw = Mathf.Abs(delta.y) >= Mathf.Abs(delta.x) ? delta.y : delta.x;
            float notches = ToNotches(raw);
            if (Mathf.Approximately(notches, 0f)) return;

            // Only our panel's wheel - other ScrollRects keep owning theirs.
            if (!PointerIsOverThisScroll()) return;

            float range = _scroll.content.rect.height - _scroll.viewport.rect.height;
            if (range <= 1f) return; // content fits, nothing to scroll

            // Example: 160 pixels per notch over an 800-pixel range moves 0.2 per notch. Positive
            // wheel deltas raise the position toward the top.
            float target = _scroll.verticalNormalizedPosition + notches * _pixelsPerNotch / range;
            _scroll.verticalNormalizedPosition = Mathf.Clamp01(target);
            // Clearing velocity stops leftover inertia from drifting past the new position.
            _scroll.velocity = Vector2.zero;
        }

        private bool PointerIsOverThisScroll()
        {
            EventSystem eventSystem = EventSystem.current;
            if (eventSystem == null) return false;

            if (_pointer == null || _pointer.position != (Vector2)Input.mousePosition)
                _pointer = new PointerEventData(eventSystem);
            _pointer.position = Input.mousePosition;

            _hits.Clear();
            eventSystem.RaycastAll(_pointer, _hits);
            if (_hits.Count == 0) return false;

            // Only the first raycast hit counts, so UI in front of this scroll view blocks it.
            Transform top = _hits[0].gameObject.transform;
            return top == _scroll.transform || top.IsChildOf(_scroll.transform);
        }

        /// <summary>
        /// Normalizes a raw wheel delta to notches; large raw values are treated as
        /// 120-units-per-notch deltas.
        /// </summary>
        private static float ToNotches(float raw)
        {
            float magnitude = Mathf.Abs(raw);
            if (magnitude < 0.001f) return 0f;
            // Raw values of 10 or more count as 120 units per notch, so 240 gives 2 and -120 gives
            // -1. Smaller values are taken as notches already.
            if (magnitude >= 10f) magnitude /= 120f;
            return Mathf.Sign(raw) * magnitude;
        }
    }
}
