/*
 * Widens inventory grid spacing and scales each slot and its contents to a 56-unit square, keeping
 * what it changed so Restore can put it back. Grid records a grid's spacing the first time it sees
 * it, then sets 62 and sets m_width to -1. Cell runs Resize once per slot transform and stores the
 * undo action it returns. Restore runs the undo of every live slot and writes back the recorded
 * spacings. All of this state sits in static collections shared by every grid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
namespace CyriBex.UI
{
    /// <summary>
    /// Makes inventory slots drawer-sized at rest.
    /// </summary>
    public static class ItemSlotSizing
    {
        /// <summary>
        /// Spacing each grid had before the first change here; only the first value is stored, so
        /// later calls never replace the original with 62.
        /// </summary>
        private static readonly Dictionary<InventoryGrid, float> Grids = new Dictionary<InventoryGrid, float>();
        /// <summary>
        /// Undo action per scaled slot; a key being present is what stops Cell from scaling a slot
        /// twice.
        /// </summary>
        private static readonly Dictionary<Transform, System.Action> Cells = new Dictionary<Transform, System.Action>();
        /// <summary>
        /// Scratch list for pruning, since Cells cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<Transform> Dead = new List<Transform>();
        // Grid width is read at Start because InventoryGrid sizes elements from it then and never
        // again, so the widening must precede that one building.
        public static void Grid(InventoryGrid grid)
        {
            if (!Grids.ContainsKey(grid))
            {
                Grids.Add(grid, grid.m_elementSpace);
            }
            if (Mathf.Abs(grid.m_elementSpace - 62f) < 0.001f)
            {
                return;
            }
            grid.m_elementSpace = 62f;
            grid.m_width = -1;
        }
        public static void CellsIn(InventoryGrid grid)
        {
            foreach (InventoryElement element in grid.m_elements)
            {
                if (element != null)
                {
                    Cell(element.transform);
                }
            }
        }
        /// <summary>
        /// Scales one cell once. Safe to call repeatedly.
        /// </summary>
        public static void Cell(Transform slot)
        {
            if (slot == null || Cells.ContainsKey(slot))
            {
                return;
            }
            // Destroyed Unity objects compare equal to null, so entries for slots destroyed since
            // earlier calls are pruned before the new one is added.
            foreach (KeyValuePair<Transform, System.Action> item in Cells)
            {
                if (item.Key == null)
                {
                    Dead.Add(item.Key);
                }
            }
            foreach (Transform dead in Dead)
            {
                Cells.Remove(dead);
            }
            Dead.Clear();
            Cells.Add(slot, Resize(slot));
        }
        /// <summary>Restores the cells and the grid spacing changed here.</summary>
        internal static void Restore()
        {
            foreach (KeyValuePair<Transform, System.Action> pair in Cells)
            {
                if (pair.Key != null)
                {
                    // Only slots still alive are undone; destroyed ones have nothing left to
                    // restore.
                    pair.Value();
                }
            }
            Cells.Clear();
            foreach (KeyValuePair<InventoryGrid, float> pair in Grids)
            {
                if (pair.Key != null)
                {
                    pair.Key.m_elementSpace = pair.Value;
                    pair.Key.m_width = -1;
                }
            }
            Grids.Clear();
        }

        public static System.Action Resize(Transform slot)
        {
            RectTransform root = (RectTransform)slot;
            Vector2 oldSize = root.sizeDelta;
            float size = 56f;
            // Maps the slot's current width to 56, e.g. a 70-wide slot gives 0.8; widths below 1
            // count as 1 so the division stays finite.
            float factor = size / Mathf.Max(1f, root.rect.width);
            List<System.Action> undo = new List<System.Action>();
            GuiBar[] bars = slot.GetComponentsInChildren<GuiBar>(true);
            // Bar widths are captured before any rect is rescaled below.
            float[] barWidths = new float[bars.Length];
            for (int i = 0; i < bars.Length; i++)
            {
                // GuiBar.m_width caches -1 until its background has been measured; outside that
                // window the authoritative value is the RectTransform width it sets on m_bar.
                barWidths[i] = bars[i].m_width > 0f ? bars[i].m_width : bars[i].m_bar.sizeDelta.x;
            }
            // Children first: scaling the root flows down the hierarchy, so they must be measured
            // and undone against the root's restored original size rather than its intermediate.
            RectTransform[] rects = slot.GetComponentsInChildren<RectTransform>(true);
            for (int i = 0; i < rects.Length; i++)
            {
                RectTransform child = rects[i];
                if (child == root)
                {
                    continue;
                }
                Vector2 childSize = child.sizeDelta;
                Vector2 childPosition = child.anchoredPosition;
                child.sizeDelta = childSize * factor;
                child.anchoredPosition = childPosition * factor;
                // Each undo keeps the child's own original size and position and does nothing if
                // the child was destroyed meanwhile.
                undo.Add(() => { if (child != null) { child.sizeDelta = childSize; child.anchoredPosition = childPosition; } });
            }
            TMPro.TMP_Text[] labels = slot.GetComponentsInChildren<TMPro.TMP_Text>(true);
            for (int i = 0; i < labels.Length; i++)
            {
                TMPro.TMP_Text label = labels[i];
                float labelSize = label.fontSize, labelMin = label.fontSizeMin, labelMax = label.fontSizeMax;
                bool fixedText = label.name == "binding";
                label.fontSize = SlotMath.ScaledText(labelSize, factor, fixedText);
                label.fontSizeMin = SlotMath.ScaledText(labelMin, factor, fixedText);
                // The auto-size maximum is scaled too, but kept at least the new font size so the
                // range stays valid.
                label.fontSizeMax = Mathf.Max(label.fontSize, labelMax * factor);
                undo.Add(() => { if (label != null) { label.fontSize = labelSize; label.fontSizeMin = labelMin; label.fontSizeMax = labelMax; } });
            }
            for (int i = 0; i < bars.Length; i++)
            {
                GuiBar bar = bars[i];
                float width = barWidths[i];
                bar.SetWidth(width * factor);
                undo.Add(() => { if (bar != null) { bar.SetWidth(width); } });
            }
            // The root is resized last, after its children were scaled against its original width.
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, size);
            root.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, size);
            return () =>
            {
                // Changes are undone in reverse order, then the root's original sizeDelta is
                // written back.
                for (int i = undo.Count - 1; i >= 0; i--)
                {
                    undo[i]();
                }
                if (root != null)
                {
                    root.sizeDelta = oldSize;
                }
            };
        }
    }
}
