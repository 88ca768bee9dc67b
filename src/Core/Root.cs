/*
 * Form.cs — the shared screen-space overlay canvas that hand-built CyriBex
 * forms are parented to. Created once on first use and kept across scene
 * loads; scaled against a 1920x1080 reference.
 */
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    public static class Root
    {
        public const int SortOrder = 1800;
        private static Canvas _canvas;

        /// <summary>
        /// Built on first read. Unity's == null is also true for a destroyed canvas, so a new one
        /// is made then.
        /// </summary>
        public static Canvas Canvas
        {
            get { if (_canvas == null) _canvas = Create(); return _canvas; }
        }

        public static Transform Transform
        {
            get { return Canvas.transform; }
        }

        private static Canvas Create()
        {
            var go = LedgerTrack.Object(new GameObject("CyriBex.Root"), "CyriBex.Root");
            // Kept across scene loads so forms parented here survive them.
            Object.DontDestroyOnLoad(go);
            var c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases with a higher sorting order draw above those with a lower one.
            c.sortingOrder = SortOrder;
            var scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            // 0.5 weighs width and height equally when the screen's aspect differs from the
            // reference.
            scaler.matchWidthOrHeight = 0.5f;
            go.AddComponent<GraphicRaycaster>();
            return c;
        }
    }
}
