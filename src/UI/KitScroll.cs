/*
 * Brings an element into view by shifting the content of each scroll view around it, and tests
 * whether the pointer is over a given tree. Reveal walks up from the target's parent. For each
 * active ScrollRect whose content holds the target, it measures the target (or its whole KitRow)
 * and the content in viewport space, gets a clamped offset from ScrollRevealRules and moves the
 * content by it. PointerOn raycasts through the current event system into a shared hit list.
 * KitPageScroll replaces wheel events with its own per-frame polling, then tells a KitVirtualList
 * on the same object that the content moved.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace CyriBex.UI
{
    /// <summary>Keeps a selected editor row in its list.</summary>
    internal static class KitScroll
    {
        /// <summary>
        /// Shared scratch buffers used by Bounds and PointerOn, so no array or list is allocated
        /// per call; calls must not overlap, since each call overwrites them.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly List<RaycastResult> Hits = new List<RaycastResult>();

        internal static void Reveal(RectTransform target)
        {
            // A destroyed or inactive target, or one outside any scroll, is
            // left where it is.
            if (target == null || !target.gameObject.activeInHierarchy
                || target.GetComponentInParent<ScrollRect>() == null) return;
            // Layout is flushed first so the world corners read below match this frame's rects
            // rather than stale ones.
            Canvas.ForceUpdateCanvases();
            // Every ancestor scroll is handled, innermost first, so a target in nested lists is
            // revealed at each level; scrolls whose content does not contain the target are
            // skipped.
            for (Transform step = target.parent; step != null; step = step.parent)
            {
                ScrollRect scroll = step.GetComponent<ScrollRect>();
                if (scroll == null || !scroll.isActiveAndEnabled || scroll.content == null
                    || !target.IsChildOf(scroll.content)) continue;
                // Without a viewport, the scroll's own rect is the frame.
                RectTransform viewport = scroll.viewport != null ? scroll.viewport
                    : (RectTransform)scroll.transform;

                // A target inside a row reveals the whole row.
                KitRow row = target.GetComponentInParent<KitRow>();
                RectTransform framed = row != null
                    && row.transform.IsChildOf(scroll.content)
                    ? (RectTransform)row.transform : target;
                // All three rects are in the viewport's local space, so the offsets computed from
                // them are local units.
                Rect inside = Bounds(viewport, framed);
                Rect scrolled = Bounds(viewport, scroll.content);
                Rect area = Visible(viewport);
                // Per axis, Offset compares the visible span with the framed span, and Clamp
                // bounds that result by the content's span; an axis the scroll can't move
                // contributes zero.
                Vector3 moved = new Vector3(
                    scroll.horizontal ? ScrollRevealRules.Clamp(ScrollRevealRules.Offset(
                        area.xMin, area.xMax, inside.xMin, inside.xMax),
                        area.xMin, area.xMax, scrolled.xMin, scrolled.xMax) : 0f,
                    scroll.vertical ? ScrollRevealRules.Clamp(ScrollRevealRules.Offset(
                        area.yMin, area.yMax, inside.yMin, inside.yMax),
                        area.yMin, area.yMax, scrolled.yMin, scrolled.yMax) : 0f, 0f);
                // A target already in place causes no move, and any running inertia is left alone.
                if (moved == Vector3.zero) continue;
                // Velocity is zeroed so inertia doesn't carry the content off the revealed
                // position.
                scroll.StopMovement();
                // TransformVector turns the viewport-local offset into world units before it is
                // added to the content's world position.
                scroll.content.position += viewport.TransformVector(moved);
            }
        }

        // The visible area is the viewport less a RectMask2D's padding.
        internal static Rect Visible(RectTransform viewport)
        {
            Rect full = viewport.rect;
            RectMask2D mask = viewport.GetComponent<RectMask2D>();
            if (mask == null) return full;
            // Padding is left, bottom, right, top: a 200 by 100 centred viewport with padding (4,
            // 2, 6, 8) gives x from -96 to 94 and y from -48 to 42.
            Vector4 p = mask.padding;
            return Rect.MinMaxRect(full.xMin + p.x, full.yMin + p.y,
                full.xMax - p.z, full.yMax - p.w);
        }

        /// <summary>True when the topmost element under the pointer belongs to
        /// this tree; with nearestScroll, its nearest scroll must also be the
        /// area itself.</summary>
        internal static bool PointerOn(Transform area, Vector2 screen,
            bool nearestScroll = false)
        {
            EventSystem events = EventSystem.current;
            if (events == null || area == null) return false;
            // The shared list is cleared before and after each raycast, so no GameObject
            // references stay in it between calls.
            Hits.Clear();
            events.RaycastAll(new PointerEventData(events) { position = screen }, Hits);
            // Only the first hit counts, since RaycastAll sorts results frontmost first; an empty
            // result means the pointer is over nothing.
            bool on = Hits.Count > 0 && Hits[0].gameObject != null
                && Hits[0].gameObject.transform.IsChildOf(area);

            // A scroll nested inside the area answers the wheel itself.
            if (on && nearestScroll)
            {
                // The nearest ScrollRect at or above the hit must be the area itself; a hit with
                // no scroll above it gives null and fails.
                Transform top = Hits[0].gameObject
                    .GetComponentInParent<ScrollRect>()?.transform;
                on = top == area;
            }
            Hits.Clear();
            return on;
        }

        /// <summary>
        /// Returns the axis-aligned box around the target's four world corners in the viewport's
        /// local space, which holds even when the target is rotated or scaled relative to the
        /// viewport.
        /// </summary>
        private static Rect Bounds(RectTransform viewport, RectTransform target)
        {
            target.GetWorldCorners(Corners);
            // Starting at the infinities lets the first corner set both bounds.
            Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
            Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
            for (int i = 0; i < Corners.Length; i++)
            {
                Vector2 p = (Vector2)viewport.InverseTransformPoint(Corners[i]);
                min = Vector2.Min(min, p);
                max = Vector2.Max(max, p);
            }
            return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
        }
    }

    /// <summary>A page's own list. It ignores the default wheel handling and
    /// moves by rows per wheel notch instead.</summary>
    internal sealed class KitPageScroll : ScrollRect
    {
        public float RowHeight = RowMath.RowHeight(true, false);
        /// <summary>Rows moved per wheel notch.</summary>
        public float Rows = 3f;

        /// <summary>
        /// The empty override drops ScrollRect's own wheel handling, so only Update moves the
        /// content on the wheel.
        /// </summary>
        public override void OnScroll(PointerEventData data) { }

        private void Update()
        {
            Mouse mouse = Mouse.current;
            if (mouse == null || content == null || !IsActive()) return;

            float movement = ScrollRevealRules.Wheel(mouse.scroll.ReadValue().y, RowHeight, Rows);
            // A zero movement returns before the raycast; with nearestScroll set, a nested scroll
            // under the pointer takes the wheel instead of this list.
            if (movement == 0f
                || !KitScroll.PointerOn(transform, mouse.position.ReadValue(), true))
                return;

            RectTransform area = viewport != null ? viewport : (RectTransform)transform;
            Vector2 contentPosition = content.anchoredPosition;
            float position = ScrollRevealRules.Moved(contentPosition.y, movement,
                content.rect.height, area.rect.height);
            // An unchanged position returns before inertia is stopped or the virtual list is told.
            if (position == contentPosition.y) return;

            // Any inertia stops before the wheel moves the content.
            StopMovement();
            // Moving through ScrollRect's own setter keeps its bounds and scrollbars in step with
            // the content.
            SetContentAnchoredPosition(new Vector2(contentPosition.x, position));
            GetComponent<KitVirtualList>()?.Moved();
        }
    }
}
