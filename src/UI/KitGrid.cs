/*
 * Arranges children in a vertical stack of horizontal rows, each holding up to the column count.
 * AddSlot and Next share the running count and the current row, so calls to either fill the same
 * rows. A new row starts whenever the count is a multiple of the column count.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using CyriBex.Core;

namespace CyriBex.UI
{
    public class KitGrid : MonoBehaviour
    {
        int _count; int _columns = 2; Transform _row; VerticalLayoutGroup _layout;
        internal static KitGrid Create(Transform parent, int columns)
        {
            GameObject go = new GameObject("CyriBex.Grid", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            // Columns are clamped to at least 1, so the modulo checks below never divide by zero.
            KitGrid g = go.AddComponent<KitGrid>(); g._columns = Mathf.Max(1, columns);
            g._layout = go.AddComponent<VerticalLayoutGroup>();
            g._layout.childControlWidth = g._layout.childControlHeight = true; g._layout.childForceExpandWidth = true; g._layout.childForceExpandHeight = false;
            g._layout.spacing = Theme.Spacing * 2f;
            return g;
        }
        public KitSlot AddSlot(SlotSize size)
        {
            // Once a slot is added, the spacing switches to the slot gap and rows stop stretching
            // to the grid's width.
            _layout.spacing = SlotMath.Gap; _layout.childForceExpandWidth = false;
            if (_count % _columns == 0)
            {
                RectTransform row = Parts.Rect("Row", transform);
                Parts.Row(row.gameObject, SlotMath.Gap, TextAnchor.MiddleLeft);
                _row = row;
            }
            _count++;
            KitSlot s = KitSlot.Create(_row, size); LedgerTrack.Object(s.gameObject, "kit slot");
            return s;
        }
        public Transform Next()
        {
            // With 3 columns, calls 0, 3 and 6 each start a new row, and rows made here stretch
            // their children and use the theme spacing.
            if (_count % _columns == 0)
            {
                GameObject row = new GameObject("Row", typeof(RectTransform));
                row.transform.SetParent(transform, false);
                HorizontalLayoutGroup hg = row.AddComponent<HorizontalLayoutGroup>();
                hg.childControlWidth = hg.childControlHeight = true; hg.childForceExpandWidth = true; hg.childForceExpandHeight = false; hg.spacing = Theme.Spacing * 2f;
                _row = row.transform;
            }
            _count++;
            return _row;
        }
    }
}
