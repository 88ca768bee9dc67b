// Stand-in for the Unity engine: UI auto layout (preferred sizes, layout groups, fitters, rebuilds) in a plain two-pass form.
using System.Collections.Generic;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Unity's interface also declares CalculateLayoutInputHorizontal and
    /// CalculateLayoutInputVertical; this stub has no input pass, so sizes are read on demand.
    /// </summary>
    public interface ILayoutElement
    {
        float minWidth { get; }
        float preferredWidth { get; }
        float flexibleWidth { get; }
        float minHeight { get; }
        float preferredHeight { get; }
        float flexibleHeight { get; }
        int layoutPriority { get; }
    }

    public interface ILayoutController
    {
        void SetLayoutHorizontal();
        void SetLayoutVertical();
    }

    public interface ILayoutIgnorer
    {
        bool ignoreLayout { get; }
    }

    public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
    {
        private bool _ignore;
        private float _minW = -1f, _minH = -1f, _prefW = -1f, _prefH = -1f, _flexW = -1f, _flexH = -1f;
        private int _priority = 1;

        public bool ignoreLayout { get { return _ignore; } set { _ignore = value; Dirty(); } }
        public float minWidth { get { return _minW; } set { _minW = value; Dirty(); } }
        public float minHeight { get { return _minH; } set { _minH = value; Dirty(); } }
        public float preferredWidth { get { return _prefW; } set { _prefW = value; Dirty(); } }
        public float preferredHeight { get { return _prefH; } set { _prefH = value; Dirty(); } }
        public float flexibleWidth { get { return _flexW; } set { _flexW = value; Dirty(); } }
        public float flexibleHeight { get { return _flexH; } set { _flexH = value; Dirty(); } }
        public int layoutPriority { get { return _priority; } set { _priority = value; Dirty(); } }

        private void Dirty() { LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
        protected override void OnEnable() { Dirty(); }
        protected override void OnDisable() { Dirty(); }
    }

    public static class LayoutUtility
    {
        /// <summary>
        /// These min and flexible getters are internal here, while Unity's LayoutUtility makes them
        /// public.
        /// </summary>
        internal static float GetMinWidth(RectTransform rect) { return Get(rect, e => e.minWidth, 0f); }
        internal static float GetMinHeight(RectTransform rect) { return Get(rect, e => e.minHeight, 0f); }
        public static float GetPreferredWidth(RectTransform rect) { return Mathf.Max(GetMinWidth(rect), Get(rect, e => e.preferredWidth, 0f)); }
        public static float GetPreferredHeight(RectTransform rect) { return Mathf.Max(GetMinHeight(rect), Get(rect, e => e.preferredHeight, 0f)); }
        internal static float GetFlexibleWidth(RectTransform rect) { return Get(rect, e => e.flexibleWidth, 0f); }
        internal static float GetFlexibleHeight(RectTransform rect) { return Get(rect, e => e.flexibleHeight, 0f); }

        internal static float Preferred(RectTransform rect, int axis) { return axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect); }
        internal static float Flexible(RectTransform rect, int axis) { return axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect); }

        // The highest-priority enabled element that sets the value wins; equal priorities take the largest.
        private static float Get(RectTransform rect, System.Func<ILayoutElement, float> read, float fallback)
        {
            if (rect == null) return 0f;
            float best = fallback;
            int priority = int.MinValue;
            foreach (Component c in rect.GetComponents<Component>())
            {
                if (!(c is ILayoutElement e) || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
                float v = read(e);
                if (v < 0f) continue;
                if (e.layoutPriority > priority) { priority = e.layoutPriority; best = v; }
                else if (e.layoutPriority == priority && v > best) best = v;
            }
            return best;
        }

        internal static bool Ignored(Transform t)
        {
            foreach (Component c in t.GetComponents<Component>())
                if (c is ILayoutIgnorer i && (!(c is Behaviour b) || b.isActiveAndEnabled) && i.ignoreLayout) return true;
            return false;
        }
    }

    public static class LayoutRebuilder
    {
        private sealed class Pending : ICanvasElement
        {
            public RectTransform Rect;
        }

        static LayoutRebuilder()
        {
            Canvas.willRenderCanvases += RebuildQueued;
        }

        /// Lays out the tree under the rectangle now: widths first, then heights.
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
        {
            if (layoutRoot == null) return;
            Pass(layoutRoot, 0);
            Pass(layoutRoot, 1);
        }

        public static void MarkLayoutForRebuild(RectTransform rect)
        {
            if (rect == null) return;
            // This climbs through any parent with an enabled layout controller, a
            // ContentSizeFitter included; Unity climbs only through parents that hold an enabled
            // layout group.
            for (Transform up = rect.parent; up is RectTransform parent && Controls(parent); up = up.parent) rect = parent;
            List<ICanvasElement> queue = CanvasUpdateRegistry.instance.m_LayoutRebuildQueue;
            foreach (ICanvasElement e in queue)
                if (e is Pending p && p.Rect == rect) return;
            queue.Add(new Pending { Rect = rect });
        }

        private static bool Controls(RectTransform rect)
        {
            foreach (Component c in rect.GetComponents<Component>())
                if (c is ILayoutController && (!(c is Behaviour b) || b.isActiveAndEnabled)) return true;
            return false;
        }

        private static void RebuildQueued()
        {
            List<ICanvasElement> queue = CanvasUpdateRegistry.instance.m_LayoutRebuildQueue;
            if (queue.Count == 0) return;
            // Roots are rebuilt in queue order here; Unity sorts its layout queue by depth first.
            ICanvasElement[] due = queue.ToArray();
            queue.Clear();
            CanvasUpdateRegistry.s_rebuildingLayout = true;
            try
            {
                foreach (ICanvasElement e in due)
                    if (e is Pending p && p.Rect != null) ForceRebuildLayoutImmediate(p.Rect);
            }
            finally
            {
                CanvasUpdateRegistry.s_rebuildingLayout = false;
            }
        }

        private static void Pass(RectTransform rect, int axis)
        {
            if (!rect.gameObject.activeInHierarchy) return;
            // The object's own size is fitted before its group lays out the children.
            var controllers = new List<Component>(rect.GetComponents<Component>());
            controllers.RemoveAll(c => !(c is ILayoutController) || (c is Behaviour b && !b.isActiveAndEnabled));
            controllers.Sort((x, y) => (y is ContentSizeFitter).CompareTo(x is ContentSizeFitter));
            foreach (ILayoutController controller in controllers)
            {
                if (axis == 0) controller.SetLayoutHorizontal();
                else controller.SetLayoutVertical();
            }
            // This recurses into every child; Unity descends only from objects that have an
            // enabled layout controller.
            for (int i = 0; i < rect.childCount; i++)
                if (rect.GetChild(i) is RectTransform child) Pass(child, axis);
        }

        internal static void SetSize(RectTransform rect, int axis, float size)
        {
            rect.SetSizeWithCurrentAnchors(axis == 0 ? RectTransform.Axis.Horizontal : RectTransform.Axis.Vertical, size);
        }
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        /// <summary>
        /// Assigning these fields queues no rebuild, unlike Unity's properties, which mark the
        /// layout dirty on change.
        /// </summary>
        public FitMode horizontalFit;
        public FitMode verticalFit;

        protected override void OnEnable() { LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
        protected override void OnDisable() { LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
        protected override void OnRectTransformDimensionsChange() { LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }

        public void SetLayoutHorizontal() { Fit(0, horizontalFit); }
        public void SetLayoutVertical() { Fit(1, verticalFit); }

        private void Fit(int axis, FitMode mode)
        {
            RectTransform rect = transform as RectTransform;
            if (mode == FitMode.Unconstrained || rect == null) return;
            float size = mode == FitMode.MinSize
                ? (axis == 0 ? LayoutUtility.GetMinWidth(rect) : LayoutUtility.GetMinHeight(rect))
                : LayoutUtility.Preferred(rect, axis);
            LayoutRebuilder.SetSize(rect, axis, size);
        }
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutController
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment = TextAnchor.UpperLeft;

        protected RectTransform rectTransform { get { return transform as RectTransform; } }

        protected override void OnEnable() { LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
        protected override void OnDisable() { LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }
        protected override void OnRectTransformDimensionsChange() { LayoutRebuilder.MarkLayoutForRebuild(transform as RectTransform); }

        protected List<RectTransform> rectChildren
        {
            get
            {
                var list = new List<RectTransform>();
                for (int i = 0; i < transform.childCount; i++)
                {
                    Transform t = transform.GetChild(i);
                    if (t is RectTransform r && t.gameObject.activeInHierarchy && !LayoutUtility.Ignored(t)) list.Add(r);
                }
                return list;
            }
        }

        protected abstract float Size(int axis);
        /// <summary>
        /// The minimum is only the padding here, so a MinSize fit shrinks to the padding; Unity
        /// adds the children's minimum sizes.
        /// </summary>
        public virtual float minWidth { get { return padding.left + padding.right; } }
        public virtual float minHeight { get { return padding.top + padding.bottom; } }
        public virtual float preferredWidth { get { return Size(0); } }
        public virtual float preferredHeight { get { return Size(1); } }
        /// <summary>
        /// A group reports no flexible size here; Unity reports its children's total flexible size.
        /// </summary>
        public virtual float flexibleWidth { get { return -1f; } }
        public virtual float flexibleHeight { get { return -1f; } }
        public virtual int layoutPriority { get { return 0; } }
        public abstract void SetLayoutHorizontal();
        public abstract void SetLayoutVertical();

        // 0 = start (left/top), 0.5 = centre, 1 = end, from childAlignment.
        protected float Alignment(int axis)
        {
            string a = childAlignment.ToString();
            if (axis == 0) return a.EndsWith("Left") ? 0f : a.EndsWith("Right") ? 1f : 0.5f;
            return a.StartsWith("Upper") ? 0f : a.StartsWith("Lower") ? 1f : 0.5f;
        }

        // Places a child by its top-left corner, measured from the group's top-left.
        protected void Place(RectTransform child, int axis, float at, float size)
        {
            Vector2 min = child.anchorMin, max = child.anchorMax, delta = child.sizeDelta, pos = child.anchoredPosition;
            if (axis == 0) { min.x = max.x = 0f; delta.x = size; pos.x = at + size * child.pivot.x; }
            else { min.y = max.y = 1f; delta.y = size; pos.y = -(at + size * (1f - child.pivot.y)); }
            child.anchorMin = min;
            child.anchorMax = max;
            child.sizeDelta = delta;
            child.anchoredPosition = pos;
        }

        protected float Start(int axis) { return axis == 0 ? padding.left : padding.top; }
        protected float Inner(int axis)
        {
            Rect r = rectTransform.rect;
            return axis == 0 ? r.width - padding.left - padding.right : r.height - padding.top - padding.bottom;
        }
        protected float Pad(int axis) { return axis == 0 ? padding.left + padding.right : padding.top + padding.bottom; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true;
        public bool childControlWidth = true, childControlHeight = true;
        public bool reverseArrangement;

        protected abstract int MainAxis { get; }

        private float ChildSize(RectTransform child, int axis)
        {
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            Rect r = child.rect;
            return control ? LayoutUtility.Preferred(child, axis) : (axis == 0 ? r.width : r.height);
        }

        protected override float Size(int axis)
        {
            List<RectTransform> children = rectChildren;
            float total = 0f;
            foreach (RectTransform c in children)
            {
                float s = ChildSize(c, axis);
                total = axis == MainAxis ? total + s : Mathf.Max(total, s);
            }
            if (axis == MainAxis && children.Count > 1) total += spacing * (children.Count - 1);
            return total + Pad(axis);
        }

        public override void SetLayoutHorizontal() { Lay(0); }
        public override void SetLayoutVertical() { Lay(1); }

        private void Lay(int axis)
        {
            List<RectTransform> children = rectChildren;
            if (reverseArrangement) children.Reverse();
            bool control = axis == 0 ? childControlWidth : childControlHeight;
            bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
            float inner = Inner(axis);
            if (axis != MainAxis)
            {
                foreach (RectTransform c in children)
                {
                    float size = control && (expand || LayoutUtility.Flexible(c, axis) > 0f)
                        ? inner : ChildSize(c, axis);
                    Place(c, axis, Start(axis) + (inner - size) * Alignment(axis), size);
                }
                return;
            }
            float used = 0f, flexible = 0f;
            foreach (RectTransform c in children)
            {
                used += ChildSize(c, axis);
                flexible += expand ? Mathf.Max(1f, LayoutUtility.Flexible(c, axis)) : LayoutUtility.Flexible(c, axis);
            }
            if (children.Count > 1) used += spacing * (children.Count - 1);
            // Controlled children never go below their preferred size and overflow a short group;
            // Unity shrinks them toward their minimum sizes.
            float spare = Mathf.Max(0f, inner - used);
            float at = Start(axis) + (flexible > 0f ? 0f : spare * Alignment(axis));
            foreach (RectTransform c in children)
            {
                float size = ChildSize(c, axis);
                float share = expand ? Mathf.Max(1f, LayoutUtility.Flexible(c, axis)) : LayoutUtility.Flexible(c, axis);
                float extra = flexible > 0f ? spare * share / flexible : 0f;
                if (control) { size += extra; Place(c, axis, at, size); at += size + spacing; }
                else { Place(c, axis, at + extra * 0.5f, size); at += size + extra + spacing; }
            }
        }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis { get { return 0; } }
    }

    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis { get { return 1; } }
    }
}
