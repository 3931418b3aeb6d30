// Stand-in for the Unity engine (UnityEngine.UI): Selectable with navigation (explicit links or the nearest
// control in the direction), Button, Toggle, Slider and Scrollbar holding and raising their values.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }

        [SerializeField] private Mode m_Mode;
        [SerializeField] private Selectable m_SelectOnUp;
        [SerializeField] private Selectable m_SelectOnDown;
        [SerializeField] private Selectable m_SelectOnLeft;
        [SerializeField] private Selectable m_SelectOnRight;

        public Mode mode { get => m_Mode; set => m_Mode = value; }
        public Selectable selectOnUp { get => m_SelectOnUp; set => m_SelectOnUp = value; }
        public Selectable selectOnDown { get => m_SelectOnDown; set => m_SelectOnDown = value; }
        public Selectable selectOnLeft { get => m_SelectOnLeft; set => m_SelectOnLeft = value; }
        public Selectable selectOnRight { get => m_SelectOnRight; set => m_SelectOnRight = value; }
    }

    [Serializable]
    public struct ColorBlock
    {
        [SerializeField] private Color m_NormalColor;
        [SerializeField] private Color m_HighlightedColor;
        [SerializeField] private Color m_PressedColor;
        [SerializeField] private Color m_SelectedColor;
        [SerializeField] private Color m_DisabledColor;

        public Color normalColor { set => m_NormalColor = value; }
        public Color highlightedColor { get => m_HighlightedColor; set => m_HighlightedColor = value; }
        public Color pressedColor { set => m_PressedColor = value; }
        public Color selectedColor { set => m_SelectedColor = value; }
        public Color disabledColor { set => m_DisabledColor = value; }
    }

    public class Selectable : UIBehaviour, IMoveHandler
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        [SerializeField] private Navigation m_Navigation = new Navigation { mode = Navigation.Mode.Automatic };
        /// <summary>
        /// Transition and colors are only stored, so nothing tints targetGraphic here; Unity tints
        /// it on hover, press and select.
        /// </summary>
        [SerializeField] private Transition m_Transition = Transition.ColorTint;
        [SerializeField] private ColorBlock m_Colors;
        [SerializeField] private Graphic m_TargetGraphic;
        [SerializeField] private bool m_Interactable = true;

        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public Transition transition { set => m_Transition = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        /// <summary>
        /// Only the control's own flag counts here; Unity also returns false under a CanvasGroup
        /// that blocks interaction.
        /// </summary>
        public bool IsInteractable() => m_Interactable;

        public virtual void OnMove(AxisEventData eventData) => Navigate(eventData.moveDir);

        internal void Navigate(MoveDirection direction)
        {
            var target = FindSelectable(direction);
            if (target != null && target.IsActive() && EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(target.gameObject);
            }
        }

        internal Selectable FindSelectable(MoveDirection direction)
        {
            switch (m_Navigation.mode)
            {
                case Navigation.Mode.None:
                    return null;
                case Navigation.Mode.Explicit:
                    return direction == MoveDirection.Up ? m_Navigation.selectOnUp
                        : direction == MoveDirection.Down ? m_Navigation.selectOnDown
                        : direction == MoveDirection.Left ? m_Navigation.selectOnLeft
                        : direction == MoveDirection.Right ? m_Navigation.selectOnRight : null;
                // Horizontal and Vertical modes land here and move all four ways; Unity limits
                // each to its own axis.
                default:
                    return Nearest(direction);
            }
        }

        // Automatic navigation: the control whose center lies most squarely in the direction.
        private Selectable Nearest(MoveDirection direction)
        {
            var dir = direction == MoveDirection.Up ? new Vector2(0f, 1f)
                : direction == MoveDirection.Down ? new Vector2(0f, -1f)
                : direction == MoveDirection.Left ? new Vector2(-1f, 0f) : new Vector2(1f, 0f);
            // Measures from this control's center; Unity starts from the point on its edge that
            // faces the direction.
            var from = Center(this);
            Selectable best = null;
            float bestScore = 0f;
            foreach (var root in Engine.SceneRoots())
            {
                foreach (var candidate in root.GetComponentsInChildren<Selectable>(false))
                {
                    if (candidate == this || !candidate.IsActive() || !candidate.IsInteractable()
                        || candidate.m_Navigation.mode == Navigation.Mode.None) continue;
                    var to = Center(candidate) - from;
                    float dot = to.x * dir.x + to.y * dir.y;
                    if (dot <= 0f) continue;
                    float score = dot / (to.x * to.x + to.y * to.y);
                    if (score > bestScore) { bestScore = score; best = candidate; }
                }
            }
            return best;
        }

        private static Vector2 Center(Selectable s) => s.transform is RectTransform rt ? rt.WorldRect.center : (Vector2)s.transform.position;
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        [SerializeField] private ButtonClickedEvent m_OnClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        public void OnSubmit(BaseEventData eventData) => Press();

        private void Press()
        {
            if (IsActive() && IsInteractable()) m_OnClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] private bool m_IsOn;

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value) return;
                // The graphic is never shown or hidden here; Unity fades it with the value.
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;

        public void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Flip();
        }

        public void OnSubmit(BaseEventData eventData) => Flip();

        private void Flip()
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        public class SliderEvent : UnityEvent<float> { }

        [SerializeField] private RectTransform m_FillRect;
        [SerializeField] private RectTransform m_HandleRect;
        [SerializeField] private Direction m_Direction;
        [SerializeField] private float m_MinValue;
        [SerializeField] private float m_MaxValue = 1f;
        [SerializeField] private bool m_WholeNumbers;
        [SerializeField] private float m_Value;
        [SerializeField] private SliderEvent m_OnValueChanged = new SliderEvent();

        public RectTransform fillRect => m_FillRect;
        public RectTransform handleRect => m_HandleRect;
        public Direction direction => m_Direction;
        /// <summary>
        /// Re-clamping after a range or wholeNumbers change raises no event here; Unity's setters
        /// raise onValueChanged when the value moves.
        /// </summary>
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value, false); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value, false); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value, false); } }
        public float value { get => m_Value; set => Set(value, true); }
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool notify)
        {
            float next = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) next = Mathf.Round(next);
            if (m_Value == next) return;
            // fillRect and handleRect are not moved here; Unity updates them on each change.
            m_Value = next;
            if (notify) m_OnValueChanged.Invoke(next);
        }

        // Left/right step the value when there is no control to move to on that side, as in Unity.
        public override void OnMove(AxisEventData eventData)
        {
            bool horizontal = m_Direction == Direction.LeftToRight || m_Direction == Direction.RightToLeft;
            var dir = eventData.moveDir;
            // Only horizontal sliders step here; Unity also steps vertical ones on up and down.
            if (horizontal && (dir == MoveDirection.Left || dir == MoveDirection.Right) && FindSelectable(dir) == null
                && IsActive() && IsInteractable())
            {
                float step = m_WholeNumbers ? 1f : (m_MaxValue - m_MinValue) * 0.1f;
                bool increase = (dir == MoveDirection.Right) == (m_Direction == Direction.LeftToRight);
                value = m_Value + (increase ? step : -step);
                return;
            }
            base.OnMove(eventData);
        }
    }

    /// <summary>
    /// Holds only a direction and a handle, with no value, size or onValueChanged, unlike Unity's
    /// Scrollbar.
    /// </summary>
    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        [SerializeField] private Direction m_Direction;
        [SerializeField] private RectTransform m_HandleRect;

        public Direction direction { set => m_Direction = value; }
        public RectTransform handleRect { set => m_HandleRect = value; }
    }
}
