using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Core
{
    /// <summary>
    /// Our stand under vanilla's minimap: places the small map in the top-right corner, hides its
    /// wind marker and (when wanted) its biome name, and restyles the player markers.
    /// Own stat: the lowest point and the sides of the small map, published every frame.
    /// </summary>
    internal class MapBase : MonoBehaviour
    {
        internal static float? Bottom;
        internal static float Left; // the laid-out base's own sides
        internal static float Right;

        private RectTransform _small;
        private readonly Vector3[] _corners = new Vector3[4];
        // Every suppression we applied, so a theme that no longer wants it can be put back exactly
        // where it was - not set to "on", which would be a lie if vanilla had turned the graphic
        // off itself. Each entry records the graphic, the value to restore, and what to do.
        private readonly List<Action> _undo = new List<Action>();

        internal void Init(RectTransform small)
        {
            _small = small;
            // Recorded first, so with newest-first undo the rect is the last thing put back.
            HudShell.Remember(small, _undo);
            // Anchor and pivot sit at the top-right corner, so the map's top-right lies 30 px in
            // from each edge, 200 square.
            small.anchorMin = small.anchorMax = small.pivot = Vector2.one;
            small.anchoredPosition = new Vector2(-HudMatchRules.Inset, -HudMatchRules.Inset);
            small.sizeDelta = new Vector2(HudMatchRules.MapSize, HudMatchRules.MapSize);

            Minimap m = Minimap.instance;
            if (m != null)
            {
                if (m.m_windMarker != null)
                {
                    // Includes inactive children, so graphics that were already off are recorded
                    // off and stay off on restore.
                    foreach (Graphic g in m.m_windMarker.GetComponentsInChildren<Graphic>(true)) Suppress(g);
                }
                if (HudShell.MinimapText)
                {
                    Suppress(m.m_biomeNameSmall);
                }
                StyleMarker(m.m_smallMarker);
                StyleMarker(m.m_largeMarker);
            }
        }

        // The marker is our heading glyph, sized to it. Remembered so it can go back to vanilla's own.
        private void StyleMarker(RectTransform marker)
        {
            if (marker == null) return;
            Image graphic = marker.GetComponent<Image>();
            if (graphic == null) return;
            HudShell.Remember(marker, _undo);
            Sprite sprite = graphic.sprite;
            Color color = graphic.color;
            // The null check skips graphics destroyed before a restore.
            _undo.Add(() => { if (graphic != null) { graphic.sprite = sprite; graphic.color = color; } });
            marker.sizeDelta = new Vector2(HudMatchRules.MarkerSize, HudMatchRules.MarkerSize);
            graphic.sprite = CyriBex.UI.Glyphs.Get("heading");
            graphic.color = Theme.Accent;
        }

        private void Suppress(Graphic graphic)
        {
            if (graphic == null) return;
            bool enabled = graphic.enabled;
            graphic.enabled = false;
            _undo.Add(() => { if (graphic != null) graphic.enabled = enabled; });
        }

        // Puts back everything we changed, newest first.
        internal void Restore()
        {
            // Newest first, so a value changed twice ends at its earliest recorded state.
            for (int i = _undo.Count - 1; i >= 0; i--)
            {
                _undo[i]();
            }
            // With the list empty, a second Restore does nothing, and a null _small stops
            // LateUpdate from publishing.
            _undo.Clear();
            _small = null;
            Bottom = null;
        }

        private void OnDisable()
        {
            // A disabled base publishes no lowest point.
            Bottom = null;
        }

        private void LateUpdate()
        {
            if (_small == null)
            {
                return;
            }
            _small.GetWorldCorners(_corners);
            Bottom = _corners[0].y;
            // Corner 0 is bottom-left and corner 3 bottom-right, in world space.
            Left = _corners[0].x;
            Right = _corners[3].x;
        }
    }
}
