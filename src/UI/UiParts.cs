/*
 * Small helpers around Unity UI layout. SwitchQueue holds on/off requests made while busy and
 * replays the last wish for each target in first-asked order. RebuildSafe uses one shared queue to
 * defer GameObject activation and Behaviour enabling until no canvas rebuild is running, and Pump
 * applies them. RetainedListLayout tells a caller on which frames to lay out again, and Parts
 * creates and positions rect-transform children.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CyriBex.Core;

namespace CyriBex.UI
{
    // switches asked for while busy wait here, last wish per target, in first-asked order
    public sealed class SwitchQueue<T>
    {
        readonly List<T> _order = new List<T>();
        readonly Dictionary<T, KeyValuePair<bool, Action<T, bool>>> _wanted = new Dictionary<T, KeyValuePair<bool, Action<T, bool>>>();

        public int Count { get { return _order.Count; } }

        public void Set(T target, bool on, bool busy, Action<T, bool> apply)
        {
            // When not busy, the request applies at once and any queued wish for the target is
            // dropped, so a later Flush cannot undo it.
            if (!busy)
            {
                if (_wanted.Remove(target)) _order.Remove(target);
                apply(target, on);
                return;
            }
            // A repeated request while busy replaces the stored state and callback but keeps the
            // target's first position in the order.
            if (!_wanted.ContainsKey(target)) _order.Add(target);
            _wanted[target] = new KeyValuePair<bool, Action<T, bool>>(on, apply);
        }
        public void Flush(Action<Exception> failed = null)
        {
            if (_order.Count == 0) return;
            // Copies and clears before calling, so an apply that queues again lands in fresh
            // storage and is neither lost nor run in this pass.
            var order = _order.ToArray();
            var wanted = new Dictionary<T, KeyValuePair<bool, Action<T, bool>>>(_wanted);
            _order.Clear();
            _wanted.Clear();
            foreach (var target in order)
            {
                try
                {
                    var wish = wanted[target];
                    wish.Value(target, wish.Key);
                }
                catch (Exception e)
                {
                    // Each failure is passed to failed, or dropped when no handler is given, and
                    // the remaining targets still run.
                    if (failed != null) failed(e);
                }
            }
        }
        public void Clear() { _order.Clear(); _wanted.Clear(); }
    }

    // `GameObject.SetActive` throws while a layout is rebuilding
    internal static class RebuildSafe
    {
        /// <summary>
        /// One queue serves both GameObjects and Behaviours, keyed by the Unity object.
        /// </summary>
        static readonly SwitchQueue<UnityEngine.Object> Pending = new SwitchQueue<UnityEngine.Object>();
        static bool Rebuilding()
        { return CanvasUpdateRegistry.IsRebuildingLayout() || CanvasUpdateRegistry.IsRebuildingGraphics(); }
        internal static void SetActive(GameObject target, bool on)
        {
            if (target == null) return;
            // The early return is taken only when nothing is queued. Otherwise a queued opposite
            // wish could later override this request, so it still goes through Set to replace or
            // cancel that wish.
            if (target.activeSelf == on && Pending.Count == 0) return;
            Pending.Set(target, on, Rebuilding(), Activate);
        }
        internal static void SetEnabled(Behaviour target, bool on)
        {
            if (target == null) return;
            if (target.enabled == on && Pending.Count == 0) return;
            Pending.Set(target, on, Rebuilding(), Enable);
        }
        static void Activate(UnityEngine.Object target, bool on)
        {
            var go = target as GameObject;
            // Unity's null test skips objects destroyed while queued, and the state is written
            // only when it differs.
            if (go != null && go.activeSelf != on) go.SetActive(on);
        }
        static void Enable(UnityEngine.Object target, bool on)
        {
            var b = target as Behaviour;
            if (b != null && b.enabled != on) b.enabled = on;
        }

        // apply what was deferred, once the rebuild is over
        internal static void Pump()
        {
            if (Pending.Count == 0 || Rebuilding()) return;
            // No failed handler is passed, so exceptions from deferred switches are dropped.
            Pending.Flush();
        }
        internal static void Clear() { Pending.Clear(); }
    }

    public sealed class RetainedListLayout
    {
        int _changed;
        object _geometry;
        /// <summary>
        /// Starts invalid, so the first call lays out.
        /// </summary>
        bool _invalid = true;

        public void Invalidate() { _invalid = true; }

        /// <summary>
        /// Returns true on the frame the geometry changed or Invalidate was called, and on the next
        /// frame. A change at frame 10 gives true at 10 and 11 and false from 12. Geometry is
        /// compared with object.Equals, so a new reference-type object without value equality
        /// counts as a change on every call.
        /// </summary>
        public bool NeedsLayout(object geometry, int frame)
        {
            if (_invalid || !object.Equals(_geometry, geometry)) { _geometry = geometry; _changed = frame; _invalid = false; }
            // Subtracting as long cannot overflow for any pair of int frames.
            return (long)frame - (long)_changed < 2L;
        }
    }

    internal static class Parts
    {
        public static RectTransform Rect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }
        // raycast-off, so it does not block clicks
        public static Image Flat(string name, Transform parent)
        {
            var img = Rect(name, parent).gameObject.AddComponent<Image>();
            img.raycastTarget = false;
            return img;
        }
        // a solid round box
        public static Image Round(string name, Transform parent, float radius)
        {
            var img = Flat(name, parent);
            img.sprite = Shapes.Fill(radius);
            img.type = Image.Type.Sliced;
            return img;
        }

        // settable every frame, rewritten only when it changes
        public static void Pad(LayoutGroup group, int left, int right, int top, int bottom)
        {
            var p = group.padding;
            if (p != null && p.left == left && p.right == right && p.top == top && p.bottom == bottom) return;
            group.padding = new RectOffset(left, right, top, bottom);
        }
        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
        public static void Left(RectTransform rt, float x, float width, float height)
        {
            // Anchored to the middle of the left edge, with x measured rightwards from that edge.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f); rt.pivot = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(x, 0f); rt.sizeDelta = new Vector2(width, height);
        }
        public static void Right(RectTransform rt, float x, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f); rt.pivot = new Vector2(1f, 0.5f);
            // Mirrors Left, with x measured leftwards from the right edge.
            rt.anchoredPosition = new Vector2(-x, 0f); rt.sizeDelta = new Vector2(width, height);
        }
        // a child of a layout row sizes itself
        public static LayoutElement Size(GameObject go, float width, float height)
        {
            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            // A size of zero or less leaves that axis to the layout. A positive size fixes the
            // minimum and preferred size and stops that axis from stretching.
            if (width > 0f) { le.minWidth = le.preferredWidth = width; le.flexibleWidth = 0f; }
            if (height > 0f) { le.minHeight = le.preferredHeight = height; le.flexibleHeight = 0f; }
            return le;
        }
        public static void Ignore(GameObject go)
        {
            (go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>()).ignoreLayout = true;
        }
        public static HorizontalLayoutGroup Row(GameObject go, float gap, TextAnchor align = TextAnchor.MiddleLeft)
        {
            var h = go.AddComponent<HorizontalLayoutGroup>();
            h.spacing = gap; h.childAlignment = align;
            // The row sizes its children from their LayoutElements without stretching them to
            // fill.
            h.childControlWidth = h.childControlHeight = true;
            h.childForceExpandWidth = h.childForceExpandHeight = false;
            return h;
        }
        public static Color Fade(Color c, float share) { c.a *= share; return c; }
        public static float Width(TMP_Text t)
        {
            // Empty text measures zero; otherwise the preferred width is rounded up to a whole
            // unit.
            return string.IsNullOrEmpty(t.text) ? 0f : Mathf.Ceil(t.GetPreferredValues(t.text).x);
        }
    }
}
