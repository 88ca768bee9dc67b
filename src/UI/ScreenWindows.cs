using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.UI
{
    /// <summary>
    /// The kit windows on screen, for whatever must keep clear of them, and a point carried from
    /// one canvas into another rect's space. Changed is raised when a window comes, goes, or
    /// something on screen changed size.
    /// </summary>
    public static class ScreenWindows
    {
        static readonly List<RectTransform> Windows = new List<RectTransform>();

        public static event Action Changed;

        public static void Add(RectTransform window)
        {
            if (window == null || Windows.Contains(window)) return;
            Windows.Add(window);
            Invalidate();
        }

        public static void Remove(RectTransform window)
        {
            if (Windows.Remove(window)) Invalidate();
        }

        // Destroyed windows drop out before counting.
        public static int Count
        {
            get { Windows.RemoveAll(w => w == null); return Windows.Count; }
        }

        public static RectTransform Shown(int index) { return Windows[index]; }

        public static void Invalidate()
        {
            if (Changed != null) Changed();
        }

        // A world point of `from` as a local point of `into`, through the screen, so the two may
        // sit on different canvases.
        public static Vector2 In(RectTransform from, Vector3 world, RectTransform into)
        {
            Vector2 screen = RectTransformUtility.WorldToScreenPoint(CameraOf(from), world);
            Vector2 local;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(into, screen, CameraOf(into), out local);
            return local;
        }

        // An overlay canvas draws without a camera.
        static Camera CameraOf(RectTransform rect)
        {
            Canvas canvas = rect != null ? rect.GetComponentInParent<Canvas>() : null;
            return canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        }
    }
}
