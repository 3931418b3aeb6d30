// Stand-in for the Unity engine (UnityEngine.UI): ScrollRect maps verticalNormalizedPosition (1 = top) to the
// content's place in the viewport and keeps clamped content inside its range.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }

        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        [SerializeField] private RectTransform m_Content;
        [SerializeField] private RectTransform m_Viewport;
        [SerializeField] private bool m_Horizontal = true;
        [SerializeField] private bool m_Vertical = true;
        [SerializeField] private bool m_Inertia = true;
        [SerializeField] private MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] private float m_ScrollSensitivity = 1f;
        [SerializeField] private Scrollbar m_VerticalScrollbar;
        [SerializeField] private float m_VerticalScrollbarSpacing;
        [SerializeField] private ScrollbarVisibility m_VerticalScrollbarVisibility;
        private Vector2 _velocity;

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { set => m_Horizontal = value; }
        public bool vertical { set => m_Vertical = value; }
        public bool inertia { set => m_Inertia = value; }
        public MovementType movementType { set => m_MovementType = value; }
        public float scrollSensitivity { set => m_ScrollSensitivity = value; }
        public Vector2 velocity { set => _velocity = value; }
        public Scrollbar verticalScrollbar { get => m_VerticalScrollbar; set => m_VerticalScrollbar = value; }
        public float verticalScrollbarSpacing { set => m_VerticalScrollbarSpacing = value; }
        public ScrollbarVisibility verticalScrollbarVisibility { set => m_VerticalScrollbarVisibility = value; }

        private RectTransform View => m_Viewport != null ? m_Viewport : transform as RectTransform;

        // Content bottom and height in viewport space, and the scrollable range.
        private bool Measure(out float contentMin, out float range, out Rect view)
        {
            contentMin = range = 0f;
            view = default;
            if (m_Content == null || View == null) return false;
            view = View.rect;
            var world = m_Content.WorldRect;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(View, new Vector2(world.xMin, world.yMin), null, out var min);
            contentMin = min.y;
            range = world.height - view.height;
            return true;
        }

        public float verticalNormalizedPosition
        {
            get
            {
                if (!Measure(out float contentMin, out float range, out var view)) return 0f;
                // When the content fits, this gives 1 here; Unity gives 1 or 0, depending on
                // whether the content's bottom lies below the view's.
                if (range <= 0f) return 1f;
                return (view.yMin - contentMin) / range;
            }
            set
            {
                if (!Measure(out float contentMin, out float range, out var view) || range <= 0f) return;
                float wanted = view.yMin - value * range;
                var p = m_Content.anchoredPosition;
                p.y += wanted - contentMin;
                m_Content.anchoredPosition = p;
            }
        }

        /// <summary>
        /// Both run the layout here; in Unity, CalculateLayoutInputVertical does nothing.
        /// </summary>
        public void CalculateLayoutInputVertical() => LayoutEngine.Run();
        public void SetLayoutVertical() => LayoutEngine.Run();

        public void OnScroll(PointerEventData data)
        {
            if (!IsActive() || !m_Vertical || m_ScrollSensitivity == 0f) return;
            if (Measure(out _, out float range, out _) && range > 0f)
            {
                // The result is clamped to 0..1 whatever the movement type; Unity clamps a scroll
                // only for Clamped content.
                verticalNormalizedPosition = Mathf.Clamp01(verticalNormalizedPosition + data.scrollDelta.y * m_ScrollSensitivity / range);
            }
        }

        // Clamped content stays inside its range (at the top when it fits).
        internal void Clamp()
        {
            // Elastic content snaps back at once here, as Clamped does; Unity eases it back over
            // several frames.
            if (m_MovementType == MovementType.Unrestricted || !Measure(out _, out float range, out _)) return;
            float v = verticalNormalizedPosition;
            if (range <= 0f)
            {
                var p = m_Content.anchoredPosition;
                if (p.y != 0f) { p.y = 0f; m_Content.anchoredPosition = p; }
            }
            else if (v < 0f || v > 1f)
            {
                verticalNormalizedPosition = Mathf.Clamp01(v);
            }
        }
    }
}
