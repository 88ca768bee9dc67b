using System;
using System.Collections.Generic;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core;

/// One item's sockets as the provider reports them: a colour per filled socket, then the empty ones.
public sealed class SocketDotRow
{
    public Color[] Gems;
    public int Empty;
}

/// A cell's socket markers: a row of small dots along its bottom-left edge, gems first, empty sockets dim.
internal sealed class SocketDots : MonoBehaviour
{
    const float Dot = 6f, Gap = 2f, Inset = 3f;
    readonly List<Image> _dots = new();
    RectTransform _row;

    internal void Bind(RectTransform cell, ItemDrop.ItemData item)
    {
        SocketDotRow row = item != null ? ItemSlots.SocketProvider?.Invoke(item) : null;
        int gems = row?.Gems?.Length ?? 0;
        int count = gems + Math.Max(0, row?.Empty ?? 0);
        // Nothing was drawn and nothing is to be drawn.
        if (_row == null && count == 0) return;
        if (_row == null)
        {
            _row = Parts.Rect("CyriBex.Sockets", cell);
            Parts.Ignore(_row.gameObject);
            _row.anchorMin = _row.anchorMax = _row.pivot = Vector2.zero;
            _row.anchoredPosition = new Vector2(Inset, Inset);
        }
        while (_dots.Count < count)
        {
            Image dot = Parts.Flat("Socket", _row);
            dot.sprite = Glyphs.Get("diamond");
            RectTransform rt = dot.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
            rt.anchoredPosition = new Vector2(_dots.Count * (Dot + Gap), 0f);
            rt.sizeDelta = new Vector2(Dot, Dot);
            _dots.Add(dot);
        }
        for (int i = 0; i < _dots.Count; i++)
        {
            bool shown = i < count;
            if (_dots[i].gameObject.activeSelf != shown) _dots[i].gameObject.SetActive(shown);
            if (shown) _dots[i].color = i < gems ? row.Gems[i] : Theme.TextDim;
        }
        _row.gameObject.SetActive(count > 0);
    }
}
