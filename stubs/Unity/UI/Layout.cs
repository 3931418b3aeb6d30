// Stand-in for the Unity engine (UnityEngine.UI): the auto-layout components and a simple layout pass like
// Unity's (horizontal pass, then vertical): LayoutElement min/preferred/flexible sizes, Horizontal/Vertical
// layout groups with padding, spacing, child control/force expand and alignment, ContentSizeFitter.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// There is no layoutPriority: non-negative values here always replace the object's other
    /// sizes, which in Unity holds only at the default priority or above.
    /// </summary>
    public class LayoutElement : UIBehaviour
    {
        [SerializeField] private bool m_IgnoreLayout;
        [SerializeField] private float m_MinWidth = -1f;
        [SerializeField] private float m_MinHeight = -1f;
        [SerializeField] private float m_PreferredWidth = -1f;
        [SerializeField] private float m_PreferredHeight = -1f;
        [SerializeField] private float m_FlexibleWidth = -1f;
        [SerializeField] private float m_FlexibleHeight = -1f;

        public bool ignoreLayout { get => m_IgnoreLayout; set => m_IgnoreLayout = value; }
        public float minWidth { get => m_MinWidth; set => m_MinWidth = value; }
        public float minHeight { get => m_MinHeight; set => m_MinHeight = value; }
        public float preferredWidth { get => m_PreferredWidth; set => m_PreferredWidth = value; }
        public float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
        public float flexibleWidth { get => m_FlexibleWidth; set => m_FlexibleWidth = value; }
        public float flexibleHeight { get => m_FlexibleHeight; set => m_FlexibleHeight = value; }
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        [SerializeField] private RectOffset m_Padding = new RectOffset();
        [SerializeField] private TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;

        public RectOffset padding { get => m_Padding; set => m_Padding = value ?? new RectOffset(); }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        [SerializeField] private float m_Spacing;
        [SerializeField] private bool m_ChildForceExpandWidth = true;
        [SerializeField] private bool m_ChildForceExpandHeight = true;
        /// <summary>
        /// There are no childScale or reverseArrangement options; children are laid out unscaled in
        /// hierarchy order.
        /// </summary>
        [SerializeField] private bool m_ChildControlWidth = true;
        [SerializeField] private bool m_ChildControlHeight = true;

        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }
        public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set => m_ChildForceExpandHeight = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }

        internal abstract int MainAxis { get; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int MainAxis => 0;
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        internal override int MainAxis => 1;
    }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        [SerializeField] private FitMode m_HorizontalFit;
        [SerializeField] private FitMode m_VerticalFit;

        public FitMode horizontalFit { get => m_HorizontalFit; set => m_HorizontalFit = value; }
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }
    }

    public class LayoutRebuilder
    {
        private LayoutRebuilder() { }

        /// <summary>
        /// The argument is ignored and every scene root is laid out again, whereas Unity rebuilds
        /// only the given root.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) => LayoutEngine.Run();
    }

    internal static class LayoutEngine
    {
        private struct Sizes
        {
            public float min, preferred, flexible;
        }

        private static readonly Dictionary<RectTransform, Sizes> Cache = new Dictionary<RectTransform, Sizes>();
        private static bool _running;

        internal static void Run()
        {
            if (_running) return;
            _running = true;
            try
            {
                var roots = Engine.SceneRoots();
                for (int axis = 0; axis < 2; axis++)
                {
                    Cache.Clear();
                    foreach (var root in roots) Apply(root.transform, axis);
                }
                Cache.Clear();
                foreach (var root in roots)
                {
                    foreach (var scroll in root.GetComponentsInChildren<ScrollRect>(false)) scroll.Clamp();
                }
            }
            finally
            {
                _running = false;
            }
        }

        private static T Active<T>(Transform t) where T : Behaviour
        {
            var c = t.GetComponent<T>();
            return c != null && c.enabled ? c : null;
        }

        private static void Apply(Transform t, int axis)
        {
            if (!t.gameObject.activeSelf) return;
            if (t is RectTransform rt)
            {
                var fitter = Active<ContentSizeFitter>(rt);
                var fit = fitter == null ? ContentSizeFitter.FitMode.Unconstrained : axis == 0 ? fitter.horizontalFit : fitter.verticalFit;
                if (fit != ContentSizeFitter.FitMode.Unconstrained)
                {
                    var s = Measure(rt, axis);
                    rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, fit == ContentSizeFitter.FitMode.MinSize ? s.min : s.preferred);
                }
                var group = Active<HorizontalOrVerticalLayoutGroup>(rt);
                if (group != null) Arrange(group, rt, axis);
            }
            for (int i = 0; i < t.childCount; i++) Apply(t.GetChild(i), axis);
        }

        private static List<RectTransform> Children(RectTransform rt)
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < rt.childCount; i++)
            {
                if (!(rt.GetChild(i) is RectTransform child) || !child.gameObject.activeSelf) continue;
                var element = Active<LayoutElement>(child);
                if (element != null && element.ignoreLayout) continue;
                list.Add(child);
            }
            return list;
        }

        // Min, preferred and flexible size of an element on one axis, as a parent layout group sees it.
        private static Sizes Measure(RectTransform rt, int axis)
        {
            if (Cache.TryGetValue(rt, out var cached)) return cached;
            var s = new Sizes();
            var group = Active<HorizontalOrVerticalLayoutGroup>(rt);
            if (group != null)
            {
                // When a layout group is present the object's own graphics are not measured; Unity
                // takes the largest value among its layout group and graphics.
                s = MeasureGroup(group, rt, axis);
            }
            else
            {
                foreach (var c in rt.gameObject.ComponentsInternal)
                {
                    if (c is Graphic g && g.enabled) s.preferred = Mathf.Max(s.preferred, g.PreferredSize(axis));
                }
            }
            var element = Active<LayoutElement>(rt);
            if (element != null)
            {
                float min = axis == 0 ? element.minWidth : element.minHeight;
                float preferred = axis == 0 ? element.preferredWidth : element.preferredHeight;
                float flexible = axis == 0 ? element.flexibleWidth : element.flexibleHeight;
                if (min >= 0f) s.min = min;
                if (preferred >= 0f) s.preferred = preferred;
                if (flexible >= 0f) s.flexible = flexible;
            }
            s.preferred = Mathf.Max(s.preferred, s.min);
            Cache[rt] = s;
            return s;
        }

        private static Sizes ChildSizes(HorizontalOrVerticalLayoutGroup group, RectTransform child, int axis)
        {
            bool control = axis == 0 ? group.childControlWidth : group.childControlHeight;
            bool expand = axis == 0 ? group.childForceExpandWidth : group.childForceExpandHeight;
            Sizes s;
            if (control) s = Measure(child, axis);
            else s = new Sizes { min = child.sizeDelta[axis], preferred = child.sizeDelta[axis] };
            if (expand) s.flexible = Mathf.Max(s.flexible, 1f);
            return s;
        }

        private static float PaddingTotal(LayoutGroup group, int axis) => axis == 0 ? group.padding.horizontal : group.padding.vertical;

        private static Sizes MeasureGroup(HorizontalOrVerticalLayoutGroup group, RectTransform rt, int axis)
        {
            var total = new Sizes();
            var children = Children(rt);
            bool along = axis == group.MainAxis;
            for (int i = 0; i < children.Count; i++)
            {
                var c = ChildSizes(group, children[i], axis);
                if (along)
                {
                    total.min += c.min;
                    total.preferred += c.preferred;
                    total.flexible += c.flexible;
                }
                else
                {
                    total.min = Mathf.Max(total.min, c.min);
                    total.preferred = Mathf.Max(total.preferred, c.preferred);
                    total.flexible = Mathf.Max(total.flexible, c.flexible);
                }
            }
            if (along && children.Count > 1)
            {
                total.min += group.spacing * (children.Count - 1);
                total.preferred += group.spacing * (children.Count - 1);
            }
            float padding = PaddingTotal(group, axis);
            total.min += padding;
            total.preferred += padding;
            return total;
        }

        private static float Alignment(HorizontalOrVerticalLayoutGroup group, int axis) =>
            axis == 0 ? (int)group.childAlignment % 3 * 0.5f : (int)group.childAlignment / 3 * 0.5f;

        private static void Arrange(HorizontalOrVerticalLayoutGroup group, RectTransform rt, int axis)
        {
            var children = Children(rt);
            float size = rt.rect.size[axis];
            bool control = axis == 0 ? group.childControlWidth : group.childControlHeight;
            float start = axis == 0 ? group.padding.left : group.padding.top;
            float alignment = Alignment(group, axis);
            float padding = PaddingTotal(group, axis);
            if (axis == group.MainAxis)
            {
                var total = MeasureGroup(group, rt, axis);
                float lerp = total.min != total.preferred ? Mathf.Clamp01((size - total.min) / (total.preferred - total.min)) : 0f;
                float flexMultiplier = size > total.preferred && total.flexible > 0f ? (size - total.preferred) / total.flexible : 0f;
                float pos = start;
                if (total.flexible == 0f && total.preferred < size) pos = start + (size - total.preferred) * alignment;
                foreach (var child in children)
                {
                    var c = ChildSizes(group, child, axis);
                    float childSize = c.min + (c.preferred - c.min) * lerp + c.flexible * flexMultiplier;
                    if (control) Place(child, axis, pos, childSize);
                    else Place(child, axis, pos + (childSize - child.sizeDelta[axis]) * alignment, child.sizeDelta[axis]);
                    pos += childSize + group.spacing;
                }
            }
            else
            {
                float inner = size - padding;
                foreach (var child in children)
                {
                    var c = ChildSizes(group, child, axis);
                    float required = Mathf.Clamp(inner, c.min, c.flexible > 0f ? size : c.preferred);
                    float offset = start + (size - (required + padding)) * alignment;
                    if (control) Place(child, axis, offset, required);
                    else Place(child, axis, offset + (required - child.sizeDelta[axis]) * alignment, child.sizeDelta[axis]);
                }
            }
        }

        // Anchors the child to the parent's top-left corner and puts its rect at pos (from the left or the top).
        private static void Place(RectTransform child, int axis, float pos, float size)
        {
            var anchorMin = child.anchorMin;
            var anchorMax = child.anchorMax;
            anchorMin[axis] = axis == 0 ? 0f : 1f;
            anchorMax[axis] = anchorMin[axis];
            child.anchorMin = anchorMin;
            child.anchorMax = anchorMax;
            var delta = child.sizeDelta;
            delta[axis] = size;
            child.sizeDelta = delta;
            var p = child.anchoredPosition;
            p[axis] = axis == 0 ? pos + size * child.pivot.x : -pos - size * (1f - child.pivot.y);
            child.anchoredPosition = p;
        }
    }
}
