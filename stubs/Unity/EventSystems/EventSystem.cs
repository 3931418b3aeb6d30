// Stand-in for the Unity engine (UnityEngine.UI: EventSystems): the selection, raycasts against active
// raycastTarget graphics (topmost first), and a small input module: pointer enter/exit/click/scroll go to the
// topmost hit and bubble to the first object that handles them; pad moves and submit go to the selection.
using System;
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler { void OnDeselect(BaseEventData eventData); }
    public interface IMoveHandler { void OnMove(AxisEventData eventData); }
    public interface ISubmitHandler { void OnSubmit(BaseEventData eventData); }
    public interface IScrollHandler { void OnScroll(PointerEventData eventData); }

    public enum MoveDirection { Left = 0, Up = 1, Right = 2, Down = 3, None = 4 }

    public enum EventTriggerType
    {
        PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerUp = 3, PointerClick = 4, Drag = 5, Drop = 6,
        Scroll = 7, UpdateSelected = 8, Select = 9, Deselect = 10, Move = 11, InitializePotentialDrag = 12,
        BeginDrag = 13, EndDrag = 14, Submit = 15, Cancel = 16
    }

    public class BaseEventData
    {
        /// <summary>
        /// The event system argument is dropped, and there is no used flag or Use method, unlike
        /// Unity's BaseEventData.
        /// </summary>
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }

        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }

        public Vector2 position { get; set; }
        /// <summary>
        /// button can only be set inside this assembly and scrollDelta is an internal field, while
        /// Unity's PointerEventData exposes both publicly.
        /// </summary>
        public InputButton button { get; internal set; }
        internal Vector2 scrollDelta;
    }

    public class AxisEventData : BaseEventData
    {
        internal AxisEventData(EventSystem eventSystem, MoveDirection direction) : base(eventSystem) { moveDir = direction; }

        public MoveDirection moveDir { get; }
    }

    public struct RaycastResult
    {
        internal RaycastResult(GameObject hit) { gameObject = hit; }

        public GameObject gameObject { get; }
    }

    public class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
    }

    public class EventTrigger : MonoBehaviour
    {
        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
        }

        [SerializeField] private List<Entry> m_Delegates = new List<Entry>();

        public List<Entry> triggers => m_Delegates;
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        private GameObject _selected;
        private GameObject _hovered;
        private bool _sendNavigationEvents = true;

        public static EventSystem current => _current;
        public GameObject currentSelectedGameObject => _selected;

        public bool sendNavigationEvents
        {
            get => _sendNavigationEvents;
            set => _sendNavigationEvents = value;
        }

        /// <summary>
        /// The last system enabled becomes current, and disabling it leaves none current even if
        /// another is enabled; Unity keeps a list of enabled systems and falls back to the next
        /// one.
        /// </summary>
        private void OnEnable() { _current = this; }

        private void OnDisable()
        {
            if (_current == this) _current = null;
        }

        public void SetSelectedGameObject(GameObject selected)
        {
            if (_selected == selected) return;
            var data = new BaseEventData(this);
            var previous = _selected;
            // The new object is stored before OnDeselect runs, so deselect handlers already see it
            // as the selection; Unity stores it between the two calls and rejects nested calls
            // during a change.
            _selected = selected;
            if (previous != null) Execute<IDeselectHandler>(previous, h => h.OnDeselect(data));
            if (selected != null) Execute<ISelectHandler>(selected, h => h.OnSelect(data));
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            var hits = new List<(Graphic graphic, int order, int index)>();
            int index = 0;
            // Every graphic in the scene can be hit, whether or not its canvas has a
            // GraphicRaycaster, unlike Unity.
            foreach (var root in Engine.SceneRoots()) CollectHits(root.transform, eventData.position, hits, ref index);
            hits.Sort((a, b) => a.order != b.order ? b.order.CompareTo(a.order) : b.index.CompareTo(a.index));
            foreach (var hit in hits) raycastResults.Add(new RaycastResult(hit.graphic.gameObject));
        }

        private static void CollectHits(Transform t, Vector2 point, List<(Graphic, int, int)> hits, ref int index)
        {
            if (!t.gameObject.activeSelf) return;
            index++;
            foreach (var c in t.gameObject.ComponentsInternal)
            {
                if (c is Graphic g && g.enabled && g.raycastTarget && g.transform is RectTransform rt
                    && rt.WorldRect.Contains(point) && !Clipped(rt, point))
                {
                    var canvas = g.GetComponentInParent<Canvas>();
                    hits.Add((g, canvas != null ? canvas.EffectiveOrder : 0, index));
                }
            }
            for (int i = 0; i < t.childCount; i++) CollectHits(t.GetChild(i), point, hits, ref index);
        }

        // RectMask2D ancestors clip raycasts to their rect.
        private static bool Clipped(RectTransform rt, Vector2 point)
        {
            for (var t = rt.parent; t != null; t = t.parent)
            {
                var mask = t.GetComponent<RectMask2D>();
                if (mask != null && mask.enabled && t is RectTransform mrt && !mrt.WorldRect.Contains(point)) return true;
            }
            return false;
        }

        internal GameObject TopHit(Vector2 point)
        {
            var results = new List<RaycastResult>();
            RaycastAll(new PointerEventData(this) { position = point }, results);
            return results.Count > 0 ? results[0].gameObject : null;
        }

        // The input module: runs in this component's Update like Unity's.
        private void Update()
        {
            Vector2 point = Input.mousePosition;
            var hit = TopHit(point);
            if (hit != _hovered) UpdateHover(hit, point);

            // The click is sent on the press frame here; Unity sends OnPointerClick on release,
            // and only if the pointer is still over the pressed object.
            if (Input.GetMouseButtonDown(0)) Press(hit, point, PointerEventData.InputButton.Left);
            if (Input.GetMouseButtonDown(1)) Press(hit, point, PointerEventData.InputButton.Right);

            var scroll = Input.mouseScrollDelta;
            if (scroll.y != 0f && hit != null)
            {
                var data = new PointerEventData(this) { position = point, scrollDelta = scroll };
                ExecuteFirst<IScrollHandler>(hit, h => h.OnScroll(data));
            }

            if (!_sendNavigationEvents || _selected == null || !_selected.activeInHierarchy) return;
            foreach (var move in Engine.Moves)
            {
                if (_selected == null) break;
                var axis = new AxisEventData(this, move);
                Execute<IMoveHandler>(_selected, h => h.OnMove(axis));
            }
            if (Input.GetKeyDown(KeyCode.JoystickButton0) && _selected != null)
            {
                var data = new BaseEventData(this);
                Execute<ISubmitHandler>(_selected, h => h.OnSubmit(data));
            }
        }

        private void UpdateHover(GameObject hit, Vector2 point)
        {
            var data = new PointerEventData(this) { position = point };
            var oldChain = Chain(_hovered);
            var newChain = Chain(hit);
            _hovered = hit;
            foreach (var go in oldChain)
            {
                if (!newChain.Contains(go)) Execute<IPointerExitHandler>(go, h => h.OnPointerExit(data));
            }
            foreach (var go in newChain)
            {
                if (!oldChain.Contains(go)) Execute<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
            }
        }

        private static List<GameObject> Chain(GameObject go)
        {
            var chain = new List<GameObject>();
            for (var t = go != null && !go.destroyed ? go.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }

        // A left press selects the Selectable under the pointer (or clears the selection), then the click goes to
        // the first object up the chain that handles clicks.
        private void Press(GameObject hit, Vector2 point, PointerEventData.InputButton button)
        {
            var data = new PointerEventData(this) { position = point, button = button };
            if (button == PointerEventData.InputButton.Left)
            {
                var selectable = hit != null ? hit.GetComponentInParent<Selectable>() : null;
                if (selectable != null && selectable.IsInteractable() && selectable.navigation.mode != Navigation.Mode.None)
                {
                    SetSelectedGameObject(selectable.gameObject);
                }
                else if (selectable == null || selectable.gameObject != _selected)
                {
                    SetSelectedGameObject(null);
                }
            }
            if (hit != null) ExecuteFirst<IPointerClickHandler>(hit, h => h.OnPointerClick(data));
        }

        private static void ExecuteFirst<T>(GameObject start, Action<T> call) where T : class
        {
            for (var t = start.transform; t != null; t = t.parent)
            {
                // The first object with any T component ends the search even if that component is
                // disabled, so nothing is called; Unity's ExecuteHierarchy moves on to the next
                // ancestor with an enabled handler.
                if (t.gameObject.GetComponent<T>() != null)
                {
                    Execute(t.gameObject, call);
                    return;
                }
            }
        }

        // Like ExecuteEvents.Execute: every enabled component of the object that implements the handler.
        internal static void Execute<T>(GameObject target, Action<T> call) where T : class
        {
            foreach (var c in target.ComponentsInternal.ToArray())
            {
                if (c is T handler && (!(c is Behaviour b) || b.isActiveAndEnabled))
                {
                    try { call(handler); }
                    catch (Exception e) { Engine.LogException(e); }
                }
            }
        }
    }
}
