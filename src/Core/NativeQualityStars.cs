/*
 * Draws a themed star behind each shown item-quality number: the number sits on a solid accent
 * star with an outline, pinned to the slot's top-right corner. Each quality text gets its star
 * images through a weak table, so they are found again on later calls and the entry goes away with
 * the text. BindBar first makes or updates a quality label on a hotbar slot and then hands it to
 * Bind, which builds the star images once and afterwards only syncs colours and visibility.
 */
using System.Runtime.CompilerServices;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Text = CyriBex.UI.Text;

namespace CyriBex.Core;

internal static class NativeQualityStars
{
    static readonly ConditionalWeakTable<TMP_Text, Mark> Marks = new();

    internal const string BarLabel = "CyriBex.Quality";

    sealed class Mark
    {
        internal Image Star, Edge;
        internal string Text;
        internal bool Shown;
    }

    /// <summary>
    /// Anchors and pivots at the top-right corner, so the square of the given side hangs one unit
    /// in from the corner and drop moves it further down.
    /// </summary>
    static void Pin(RectTransform rt, float side, float drop)
    {
        rt.anchorMax = rt.pivot = Vector2.one; rt.anchorMin = Vector2.one;
        rt.anchoredPosition = new Vector2(-1f, -1f - drop);
        rt.sizeDelta = new Vector2(side, side);
    }

    internal static void BindBar(Transform slot, ItemDrop.ItemData item)
    {
        if (slot == null) return;
        // Quality 0 stands for a slot with nothing to show, and an empty slot counts the same.
        int q = item == null ? 0 : SlotMath.ShownQuality(item.m_quality, item.m_shared.m_maxQuality);
        var owned = slot.Find(BarLabel);
        var quality = owned != null ? owned.GetComponent<TMP_Text>() : null;
        if (quality == null)
        {
            // No label is created until there is a quality to show, so empty hotbar slots stay
            // bare.
            if (q == 0) return;
            var t = Text.Create(slot, BarLabel, "");
            Theme.StyleText(t, TextRole.Quality);
            Parts.Ignore(t.gameObject);
            var rt = t.rectTransform;
            rt.anchorMax = rt.pivot = Vector2.one; rt.anchorMin = Vector2.one;
            rt.anchoredPosition = new Vector2(-4f, -3f);
            rt.sizeDelta = new Vector2(24f, 12f);
            quality = t;
        }
        quality.text = SlotMath.Stars(q);
        quality.enabled = q > 0;
        Bind(quality);
    }

    internal static void Bind(TMP_Text quality)
    {
        if (quality == null) return;
        bool shown = quality.enabled && quality.gameObject.activeInHierarchy
                     && !string.IsNullOrEmpty(quality.text);
        // A mark is created only once its text is shown, so hidden texts cost nothing.
        if (!Marks.TryGetValue(quality, out var mark))
        {
            if (!shown) return;
            mark = new Mark();
            Marks.Add(quality, mark);
        }
        if (mark.Star == null)
        {
            if (!shown) return;
            var parent = quality.transform.parent as RectTransform;
            if (parent == null) return;
            // A parent with no width yet, as before layout, falls back to 56 for sizing the star.
            float side = SlotMath.QualityStar(parent.rect.width > 0f ? parent.rect.width : 56f);
            mark.Edge = Parts.Flat("CyriBex.QualityStarEdge", parent);
            mark.Edge.sprite = Glyphs.Get("staredge");
            Parts.Ignore(mark.Edge.gameObject);
            // Each image takes the text's sibling index and pushes the text one place later, so
            // the order becomes edge, star, then text, and the number draws on top.
            mark.Edge.transform.SetSiblingIndex(quality.transform.GetSiblingIndex());
            Pin(mark.Edge.rectTransform, side, 0f);
            mark.Star = Parts.Flat("CyriBex.QualityStar", parent);
            mark.Star.sprite = Glyphs.Get("starsolid");
            Parts.Ignore(mark.Star.gameObject);
            mark.Star.transform.SetSiblingIndex(quality.transform.GetSiblingIndex());
            Pin(mark.Star.rectTransform, side, 0f);
            Pin(quality.rectTransform, side, SlotMath.QualityNumberDrop(side));
            quality.alignment = TextAlignmentOptions.Center;
            quality.enableAutoSizing = false;
            quality.fontSize = SlotMath.QualityNumberSize(side);
            mark.Text = null;
        }
        if (shown)
        {
            // Colours are written only when they differ, which avoids needless graphic updates on
            // every call.
            if (quality.color != Theme.OnAccent) quality.color = Theme.OnAccent;
            if (mark.Star.color != Theme.Accent) mark.Star.color = Theme.Accent;
            if (mark.Edge.color != Theme.OnAccent) mark.Edge.color = Theme.OnAccent;
        }
        // Visibility is touched only when the shown state or the text has changed since the last
        // call.
        if (mark.Shown == shown && mark.Text == quality.text) return;
        mark.Shown = shown;
        mark.Text = quality.text;
        mark.Star.enabled = mark.Edge.enabled = shown;
    }
}
