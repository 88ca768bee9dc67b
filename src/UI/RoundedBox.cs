/*
 * A rounded-rectangle component for a UI object: a fill image, an outline ring child and an
 * optional drop shadow. Attach builds the parts. Refresh sizes the sprites from the rect and the
 * theme, handing panels to PanelLook.Apply. A size change only sets a flag, and Update refreshes
 * on a later frame once no canvas rebuild is running.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using CyriBex.Core;

namespace CyriBex.UI
{
    public class RoundedBox : MonoBehaviour
    {
        public Image Fill, Border, Shadow;
        public float RadiusOverride, BorderOverride;
        public bool Panel;
        public bool Hud;
        bool _resize;
        /// <summary>
        /// Both short forms build an undecorated box on the host's own Image.
        /// </summary>
        public static RoundedBox Attach(GameObject host) { return Attach(host, false, false); }
        public static RoundedBox Attach(GameObject host, bool innerEdge) { return Attach(host, false, false); }
        public static RoundedBox Attach(GameObject host, bool innerEdge, bool decorated)
        {
            var box = host.AddComponent<RoundedBox>();
            if (decorated)
            {
                box.Fill = Ring(host.transform, "Fill");
                box.Fill.raycastTarget = true;
                box.Shadow = Ring(host.transform, "Shadow");
                box.Shadow.transform.SetAsFirstSibling();
            }
            else
            {
                box.Fill = host.GetComponent<Image>();
                if (box.Fill == null) box.Fill = host.AddComponent<Image>();
            }
            box.Fill.type = Image.Type.Sliced;
            // Named OutlineName, so PanelLook.Apply finds and reuses this ring instead of adding a
            // second.
            box.Border = Ring(box.Fill.transform, PanelLook.OutlineName);
            return box;
        }
        /// <summary>
        /// Creates a stretched, layout-ignored image child that does not receive clicks. PanelLook
        /// builds its decoration children with it too.
        /// </summary>
        internal static Image Ring(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            var img = go.AddComponent<Image>();
            img.type = Image.Type.Sliced;
            img.raycastTarget = false;
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return img;
        }
        public static void Inset(RectTransform rt, float inset)
        {
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(inset, inset);
            rt.offsetMax = new Vector2(-inset, -inset);
        }
        public void Refresh()
        {
            // Sprites are not changed during a canvas rebuild; the flag makes Update retry
            // afterwards.
            if (CanvasUpdateRegistry.IsRebuildingLayout() || CanvasUpdateRegistry.IsRebuildingGraphics()) { _resize = true; return; }
            if (Fill == null || Border == null) return;
            var size = ((RectTransform)transform).rect;
            var borderWidth = BorderOverride > 0f ? BorderOverride : Theme.BorderWidth;
            // An override above zero wins. Otherwise panels use the window radius and other boxes
            // the general radius, and the result is clamped to the rect.
            var radius = ShapeMath.ClampRadius(RadiusOverride > 0f ? RadiusOverride : Panel ? Theme.RadiusWindow : Theme.Radius, size.width, size.height);
            Fill.sprite = Shapes.Fill(radius);
            HudShell.Px(Fill);
            // For panels, Apply sets the fill colour, the decorations and the outline ring sprite.
            // Other boxes only get a ring sprite here.
            if (Panel) PanelLook.Apply(Fill, radius, borderWidth, Hud);
            else { Border.sprite = Shapes.Ring(radius, borderWidth); }
            HudShell.Px(Border);
            if (Shadow != null)
            {
                Shadow.enabled = !Hud;
                Shadow.sprite = Shapes.Shadow();
                Shadow.color = Theme.Shadow;
                // The shadow extends 36 units beyond each side and is shifted 8 units down, so it
                // reaches 44 below the box and 28 above.
                int spread = 36;
                var srt = (RectTransform)Shadow.transform;
                srt.offsetMin = new Vector2(-spread, -spread - 8f);
                srt.offsetMax = new Vector2(spread, spread - 8f);
            }
        }
        /// <summary>
        /// Only marks the box; the work waits for Update.
        /// </summary>
        void OnRectTransformDimensionsChange() { _resize = true; }
        void Update()
        {
            if (!_resize || CanvasUpdateRegistry.IsRebuildingLayout() || CanvasUpdateRegistry.IsRebuildingGraphics()) return;
            _resize = false;
            Refresh();
        }
    }
}
