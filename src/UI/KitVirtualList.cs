using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// A list of many fixed-height rows drawn through a small pool: only the rows in view, and
    /// one spare each side, exist, placed at their index and bound again as they come into view.
    /// </summary>
    public sealed class KitVirtualList : MonoBehaviour
    {
        KitList _list;
        ScrollRect _scroll;
        Action<KitRow, int> _bind;
        int _count;
        float _height;
        readonly List<KitRow> _pool = new List<KitRow>();
        // The index each pooled row is bound to; -1 for none.
        readonly List<int> _bound = new List<int>();
        float _offset, _seen = -1f, _viewport = -1f;

        public void Set(KitList list, ScrollRect scroll, int count, float height, Action<KitRow, int> bind)
        {
            _list = list;
            _scroll = scroll;
            _count = Math.Max(0, count);
            _height = height > 0f ? height : RowMath.RowHeight(true, false);
            _bind = bind;
            RectTransform content = list.Content;
            content.sizeDelta = new Vector2(content.sizeDelta.x, VirtualListRules.ContentHeight(_count, _height));
            Refresh();
        }

        // Binds every row in view again, as after the data behind them changed.
        public void Refresh()
        {
            for (int i = 0; i < _bound.Count; i++) _bound[i] = -1;
            Moved();
        }

        // The content moved: rows that left the view are placed and bound at the ones entering it.
        public void Moved()
        {
            if (_list == null || _scroll == null) return;
            RectTransform content = _list.Content;
            RectTransform view = _scroll.viewport != null ? _scroll.viewport : (RectTransform)_scroll.transform;
            _viewport = view.rect.height;
            _seen = content.anchoredPosition.y;
            _offset = VirtualListRules.ClampOffset(_seen, _count, _viewport, _height);
            int size = VirtualListRules.PoolSize(_count, _viewport, _height);
            while (_pool.Count < size)
            {
                KitRow made = _list.AddRow("");
                // Placed by hand, so no layout group moves it.
                Parts.Ignore(made.gameObject);
                _pool.Add(made);
                _bound.Add(-1);
            }
            int first = VirtualListRules.First(_count, size, _offset, _height);
            for (int i = 0; i < _pool.Count; i++)
            {
                KitRow row = _pool[i];
                if (row == null) continue;
                bool used = i < size;
                if (row.gameObject.activeSelf != used) row.gameObject.SetActive(used);
                if (!used) { _bound[i] = -1; continue; }
                // Each pooled row keeps a fixed place in the index cycle, so a one-row move
                // rebinds one row.
                int index = first + ((i - first) % size + size) % size;
                var rect = (RectTransform)row.transform;
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = new Vector2(1f, 1f);
                rect.pivot = new Vector2(0.5f, 1f);
                rect.sizeDelta = new Vector2(0f, _height);
                rect.anchoredPosition = new Vector2(0f, -index * _height);
                if (_bound[i] == index) continue;
                _bound[i] = index;
                if (_bind != null) _bind(row, index);
            }
        }

        void LateUpdate()
        {
            if (_list == null || _scroll == null) return;
            RectTransform view = _scroll.viewport != null ? _scroll.viewport : (RectTransform)_scroll.transform;
            // Dragging and scrollbar moves arrive here; the wheel calls Moved itself.
            if (_list.Content.anchoredPosition.y != _seen || view.rect.height != _viewport) Moved();
        }
    }
}
