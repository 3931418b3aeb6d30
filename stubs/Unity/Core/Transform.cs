// Stand-in for the Unity engine (UnityEngine.CoreModule / UIModule): the Transform hierarchy and RectTransform
// geometry as in Unity (anchors, pivot, anchoredPosition, sizeDelta, offsets); world space is screen pixels,
// with the root canvas covering the screen. Rotation is stored but ignored.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        [SerializeField] private Vector3 m_LocalPosition;
        [SerializeField] private Vector3 m_LocalScale = new Vector3(1f, 1f, 1f);
        [SerializeField] private Vector3 m_LocalEuler;
        [SerializeField] private Quaternion m_LocalRotation = Quaternion.identity;

        internal Transform() { }

        public Transform parent => _parent;

        public Transform root
        {
            get
            {
                var t = this;
                while (t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public int GetSiblingIndex() => _parent != null ? _parent._children.IndexOf(this) : 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(Math.Max(0, Math.Min(index, _parent._children.Count)), this);
            Engine.Changed();
        }

        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            SetParentNoActivation(parent, worldPositionStays);
            Engine.UpdateActivation(gameObject);
        }

        /// <summary>
        /// worldPositionStays is ignored: the local position, scale and rotation stay as they were,
        /// so the world position follows the new parent, whereas Unity with true rewrites the local
        /// values to keep the world pose.
        /// </summary>
        internal void SetParentNoActivation(Transform parent, bool worldPositionStays)
        {
            if (_parent == parent) return;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            Engine.Changed();
        }

        internal void DetachFromParent()
        {
            _parent?._children.Remove(this);
            _parent = null;
        }

        public Transform Find(string n)
        {
            var current = this;
            foreach (var part in n.Split('/'))
            {
                Transform next = null;
                foreach (var child in current._children)
                {
                    if (child.name == part) { next = child; break; }
                }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t._parent)
            {
                if (t == parent) return true;
            }
            return false;
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set => m_LocalScale = value;
        }

        public Vector3 lossyScale
        {
            get
            {
                var s = m_LocalScale;
                for (var p = _parent; p != null; p = p._parent)
                {
                    s = new Vector3(s.x * p.m_LocalScale.x, s.y * p.m_LocalScale.y, s.z * p.m_LocalScale.z);
                }
                return s;
            }
        }

        public Vector3 localEulerAngles
        {
            set => m_LocalEuler = value;
        }

        public Quaternion localRotation
        {
            set => m_LocalRotation = value;
        }

        internal virtual Vector3 LocalPosition
        {
            get => m_LocalPosition;
            set => m_LocalPosition = value;
        }

        public Vector3 position
        {
            get
            {
                if (this is RectTransform rt && rt.IsScreenRoot)
                {
                    var half = new Vector3(Engine.ScreenSize.x * 0.5f, Engine.ScreenSize.y * 0.5f, 0f);
                    return _parent != null ? _parent.position + half : half;
                }
                if (_parent == null) return LocalPosition;
                var scale = _parent.lossyScale;
                var local = LocalPosition;
                return _parent.position + new Vector3(local.x * scale.x, local.y * scale.y, local.z * scale.z);
            }
            set
            {
                if (_parent == null) { LocalPosition = value; return; }
                var origin = _parent.position;
                var scale = _parent.lossyScale;
                LocalPosition = new Vector3(
                    (value.x - origin.x) / NonZero(scale.x),
                    (value.y - origin.y) / NonZero(scale.y),
                    (value.z - origin.z) / NonZero(scale.z));
            }
        }

        private static float NonZero(float f) => f == 0f ? 1f : f;
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        [SerializeField] private Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] private Vector2 m_AnchoredPosition;
        [SerializeField] private Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] private Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        internal RectTransform() { }

        public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
        public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
        public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }

        // The root canvas (a Canvas with no RectTransform parent) covers the screen.
        internal bool IsScreenRoot => !(parent is RectTransform) && GetComponent<Canvas>() != null;

        private Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

        public Rect rect
        {
            get
            {
                if (IsScreenRoot)
                {
                    return new Rect(-Engine.ScreenSize.x * 0.5f, -Engine.ScreenSize.y * 0.5f, Engine.ScreenSize.x, Engine.ScreenSize.y);
                }
                var parentSize = ParentRect.size;
                float w = parentSize.x * (m_AnchorMax.x - m_AnchorMin.x) + m_SizeDelta.x;
                float h = parentSize.y * (m_AnchorMax.y - m_AnchorMin.y) + m_SizeDelta.y;
                return new Rect(-m_Pivot.x * w, -m_Pivot.y * h, w, h);
            }
        }

        internal override Vector3 LocalPosition
        {
            get
            {
                var p = ParentRect;
                float x = p.xMin + p.width * Mathf.Lerp(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x) + m_AnchoredPosition.x;
                float y = p.yMin + p.height * Mathf.Lerp(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y) + m_AnchoredPosition.y;
                return new Vector3(x, y, 0f);
            }
            set
            {
                var current = LocalPosition;
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + value.x - current.x, m_AnchoredPosition.y + value.y - current.y);
            }
        }

        public Vector2 offsetMin
        {
            get => new Vector2(m_AnchoredPosition.x - m_SizeDelta.x * m_Pivot.x, m_AnchoredPosition.y - m_SizeDelta.y * m_Pivot.y);
            set
            {
                var current = offsetMin;
                var offset = new Vector2(value.x - current.x, value.y - current.y);
                m_SizeDelta = new Vector2(m_SizeDelta.x - offset.x, m_SizeDelta.y - offset.y);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + offset.x * (1f - m_Pivot.x), m_AnchoredPosition.y + offset.y * (1f - m_Pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(m_AnchoredPosition.x + m_SizeDelta.x * (1f - m_Pivot.x), m_AnchoredPosition.y + m_SizeDelta.y * (1f - m_Pivot.y));
            set
            {
                var current = offsetMax;
                var offset = new Vector2(value.x - current.x, value.y - current.y);
                m_SizeDelta = new Vector2(m_SizeDelta.x + offset.x, m_SizeDelta.y + offset.y);
                m_AnchoredPosition = new Vector2(m_AnchoredPosition.x + offset.x * m_Pivot.x, m_AnchoredPosition.y + offset.y * m_Pivot.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var delta = m_SizeDelta;
            delta[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = delta;
        }

        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            var p = position;
            var s = lossyScale;
            fourCornersArray[0] = new Vector3(p.x + r.xMin * s.x, p.y + r.yMin * s.y, p.z);
            fourCornersArray[1] = new Vector3(p.x + r.xMin * s.x, p.y + r.yMax * s.y, p.z);
            fourCornersArray[2] = new Vector3(p.x + r.xMax * s.x, p.y + r.yMax * s.y, p.z);
            fourCornersArray[3] = new Vector3(p.x + r.xMax * s.x, p.y + r.yMin * s.y, p.z);
        }

        // The rect in screen pixels.
        internal Rect WorldRect
        {
            get
            {
                var corners = new Vector3[4];
                GetWorldCorners(corners);
                return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
            }
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>
        /// The camera argument is ignored and the world point's x and y are returned as they stand;
        /// Unity projects the point through the camera when one is given.
        /// </summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => new Vector2(worldPoint.x, worldPoint.y);

        /// <summary>
        /// This stub always returns true and ignores the camera: the point is offset from the
        /// rect's pivot in screen pixels and divided by its lossy scale, with a zero scale counted
        /// as 1. Unity returns false when the point cannot be projected onto the rect's plane.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            var origin = rect.position;
            var scale = rect.lossyScale;
            localPoint = new Vector2((screenPoint.x - origin.x) / (scale.x == 0f ? 1f : scale.x), (screenPoint.y - origin.y) / (scale.y == 0f ? 1f : scale.y));
            return true;
        }

        /// <summary>
        /// Unity bounds the child together with all its RectTransform descendants; this stub uses
        /// only the child's own rect, gives empty Bounds when the child is a plain Transform, and
        /// casts root to RectTransform, which throws if root is a plain Transform.
        /// </summary>
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            if (!(child is RectTransform rt)) return new Bounds();
            var world = rt.WorldRect;
            ScreenPointToLocalPointInRectangle((RectTransform)root, new Vector2(world.xMin, world.yMin), null, out var min);
            ScreenPointToLocalPointInRectangle((RectTransform)root, new Vector2(world.xMax, world.yMax), null, out var max);
            var center = new Vector3((min.x + max.x) * 0.5f, (min.y + max.y) * 0.5f, 0f);
            var size = new Vector3(max.x - min.x, max.y - min.y, 0f);
            return new Bounds(center, size);
        }
    }
}
