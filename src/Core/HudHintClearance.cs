/*
 * Works out how high a bottom-anchored panel must sit to clear the visible key hints over its
 * horizontal span, measuring hint rectangles once per frame into a static list that every caller
 * shares.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    internal static class HudHintClearance
    {
        private static readonly Vector3[] Corners = new Vector3[4];
        private static readonly List<HudHintRect> Bounds = new List<HudHintRect>(128);
        private static int _measuredFrame = -1;

        internal static float Bottom(RectTransform panel, float baseline)
        {
            var parent = (RectTransform)panel.parent;
            parent.GetWorldCorners(Corners);
            // A height 40% of the way up the parent from its bottom is passed to HintTop as a
            // limit; a parent spanning y 0 to 1000 gives 400.
            float lower = Corners[0].y + (Corners[1].y - Corners[0].y) * 0.4f;
            // Corners is a shared buffer that Measure also overwrites, so the panel's left and
            // right edges are copied out before any measuring.
            panel.GetWorldCorners(Corners);
            float left = Corners[0].x;
            float right = Corners[2].x;

            if (_measuredFrame != Time.frameCount)
            {
                _measuredFrame = Time.frameCount;
                Bounds.Clear();
                // The vanilla and own key hints are measured once per frame; inactive roots are skipped.
                if (KeyHints.instance != null) Measure(KeyHints.instance.gameObject);
                Measure(CyriBex.UI.KeyHints.HintRoot);
            }
            float? overlap = HudMatchRules.HintTop(Bounds, left, right, lower);
            // The hint top, if any, is turned from world y into an offset above the parent rect's
            // bottom, the same space the baseline uses.
            float? localTop = overlap.HasValue
                ? parent.InverseTransformPoint(new Vector3(0f, overlap.Value, 0f)).y - parent.rect.yMin
                : (float?)null;
            return HudMatchRules.AboveHints(baseline, localTop);
        }

        private static void Measure(GameObject root)
        {
            if (root == null || !root.activeInHierarchy) return;
            foreach (Graphic g in HintGraphics.Of(root))
            {
                // Graphics that are nearly transparent, by their own or inherited alpha, are
                // skipped so that faded hints do not push the panel up.
                if (g == null || !g.isActiveAndEnabled || g.color.a < 0.05f || g.canvasRenderer.GetInheritedAlpha() < 0.05f) continue;
                // The key hint is a TMP label; skip it while empty so its inactive-frame rect cannot reserve screen space.
                var tmp = g as TMP_Text;
                if (tmp != null && string.IsNullOrEmpty(tmp.text)) continue;
                g.rectTransform.GetWorldCorners(Corners);
                Bounds.Add(new HudHintRect(Corners[0].x, Corners[2].x, Corners[0].y, Corners[1].y));
            }
        }
    }
}
