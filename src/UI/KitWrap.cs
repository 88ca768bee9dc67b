using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// Lays its active children out left to right in lines of LineHeight, starting a new line
    /// when the next one does not fit, and takes the height of the lines it used. Inside a scroll,
    /// Within names the visible rect so lines break at what can be seen. PreferLine asks a parent
    /// layout for the width of everything on one line.
    /// </summary>
    public sealed class KitWrap : MonoBehaviour
    {
        public float LineHeight = ChipMath.Height;
        public float GapX = ChipMath.Gap;
        public float GapY = ChipMath.Gap;
        public bool PreferLine;
        public RectTransform Within;
        LayoutElement _size;
        readonly List<RectTransform> _items = new List<RectTransform>();
        readonly List<float> _widths = new List<float>();
        readonly List<float> _x = new List<float>();
        readonly List<float> _y = new List<float>();

        internal static KitWrap Create(Transform parent)
        {
            RectTransform rect = Parts.Rect("CyriBex.Wrap", parent);
            KitWrap wrap = rect.gameObject.AddComponent<KitWrap>();
            wrap._size = rect.gameObject.AddComponent<LayoutElement>();
            wrap._size.flexibleWidth = 1f;
            return wrap;
        }

        void LateUpdate() { Place(); }

        void Place()
        {
            if (_size == null) return;
            _items.Clear(); _widths.Clear(); _x.Clear(); _y.Clear();
            foreach (Transform child in transform)
            {
                var item = child as RectTransform;
                if (item == null || !item.gameObject.activeSelf) continue;
                var element = item.GetComponent<LayoutElement>();
                if (element != null && element.ignoreLayout) continue;
                _items.Add(item);
                _widths.Add(LayoutUtility.GetPreferredWidth(item));
                _x.Add(0f); _y.Add(0f);
            }
            float own = ((RectTransform)transform).rect.width;
            float width = WrapMath.RowWidth(own, Within != null ? Within.rect.width : 0f);
            float height = WrapMath.Place(_widths, width, LineHeight, GapX, GapY, _x, _y);
            for (int i = 0; i < _items.Count; i++)
            {
                RectTransform item = _items[i];
                var corner = new Vector2(0f, 1f);
                var position = new Vector2(_x[i], -_y[i]);
                var size = new Vector2(_widths[i], LineHeight);
                // Written only on a change, since this runs every frame.
                if (item.anchorMin != corner) item.anchorMin = corner;
                if (item.anchorMax != corner) item.anchorMax = corner;
                if (item.pivot != corner) item.pivot = corner;
                if (item.anchoredPosition != position) item.anchoredPosition = position;
                if (item.sizeDelta != size) item.sizeDelta = size;
            }
            if (_size.preferredHeight != height) _size.minHeight = _size.preferredHeight = height;
            // One line: every width plus the gaps between them.
            float line = 0f;
            for (int i = 0; i < _widths.Count; i++) line += _widths[i] + (i > 0 ? GapX : 0f);
            float preferred = PreferLine ? line : -1f;
            if (_size.preferredWidth != preferred) _size.preferredWidth = preferred;
        }
    }
}
