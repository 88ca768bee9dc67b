namespace CyriBex.Core;

using System;
using System.Collections.Generic;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Title picks the larger size and row height; Tone picks the colour, and the first line's tone
/// also tints the glyph.
/// </summary>
public struct HudSideLine
{
    public string Text;
    public HudEffectTone Tone;
    public bool Title;

    public HudSideLine(string text, HudEffectTone tone, bool title) { Text = text; Tone = tone; Title = title; }
}

// The top-right column: an icon and up to eight lines, placed beside the
// minimap when the canvas is wide enough and stacked under it otherwise.
//
// Every line is measured before Apply sizes the box, so a long line
// widens the plate (up to its cap) and wraps into extra height instead
// of running past the frame.
public static class HudMapSide
{
    private static Sprite _icon;
    private static RectTransform _plate;
    private static Image _glyph;

    private static readonly List<HudSideLine> Shown = new List<HudSideLine>();
    private static readonly List<TMP_Text> Texts = new List<TMP_Text>();
    private static readonly OwnedPart<RectTransform> Plate = new OwnedPart<RectTransform>();
    private static readonly Action<RectTransform> DestroyPlate = rt =>
    {
        if (rt != null) { HudShell.DestroyDetached(rt.gameObject); }
    };

    /// <summary>Raw weather enum name, set alongside the shown lines;
    /// null whenever nothing is being shown.</summary>
    public static string WeatherName { get; private set; }

    /// <summary>
    /// A null list clears the column. Lines with null or empty text are skipped and don't count
    /// toward the cap, so the first eight non-empty lines are kept.
    /// </summary>
    public static void Set(Sprite icon, IList<HudSideLine> lines, string weatherName = null)
    {
        _icon = icon;
        WeatherName = weatherName;
        Shown.Clear();
        if (lines != null)
        {
            for (int i = 0; i < lines.Count && Shown.Count < HudMapSideRules.MaxLines; i++)
            {
                if (!string.IsNullOrEmpty(lines[i].Text)) { Shown.Add(lines[i]); }
            }
        }
        Apply();
    }

    public static void Clear()
    {
        Shown.Clear();
        _icon = null;
        WeatherName = null;
        Apply();
    }

    public static bool Showing => Shown.Count > 0;

    // The column's own positional rect.
    public static RectTransform Bounds => _plate;

    // Measured height of the plate (zero when nothing is shown), the
    // vertical counterpart of HudLayout.Width.
    internal static float Height
    {
        // Zero both before Build and while nothing is shown, so CaptionTop falls back to its
        // default.
        get { return _plate != null && Showing ? _plate.sizeDelta.y : 0f; }
    }

    internal static void Reflow()
    {
        Apply();
        // Apply runs first so the plate is already sized. Stacked, it sits at Inset/TextTop;
        // beside the map, at Right/Top.
        if (_plate != null) { _plate.anchoredPosition = new Vector2(-HudLayoutRules.SideRight(HudLayout.Width), -HudLayoutRules.SideTop(HudLayout.Width)); }
    }

    internal static void Build(Transform root)
    {
        // Clears any earlier build first, so a rebuild never leaves a second plate, duplicate
        // Theme handlers or stale entries in Texts.
        Forget();
        if (root == null) { return; }
        _plate = Plate.Replace(() => Parts.Rect("CyriBex.MapSide", root), DestroyPlate);
        // Top-right anchor and pivot, so the negative offsets count from the canvas's top-right
        // corner.
        _plate.anchorMax = _plate.anchorMin = _plate.pivot = Vector2.one;
        _plate.anchoredPosition = new Vector2(-HudMapSideRules.Right, -HudMapSideRules.Top);
        Reflow();
        HudShell.CaptionBox(_plate);
        _glyph = Parts.Flat("Glyph", _plate);
        RectTransform g = _glyph.rectTransform;
        g.anchorMin = g.anchorMax = g.pivot = Vector2.one;
        g.anchoredPosition = new Vector2(-8f, -4f);
        g.sizeDelta = new Vector2(HudMapSideRules.Icon, HudMapSideRules.Icon);
        // All eight rows are built up front and hidden; Apply shows only as many as there are
        // lines.
        for (int i = 0; i < HudMapSideRules.MaxLines; i++)
        {
            TextMeshProUGUI text = HudText.Create(_plate, "Line" + i, "", false);
            text.alignment = TextAlignmentOptions.TopRight;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            HudText.Shadow(text);
            RectTransform rt = text.rectTransform;
            rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.one;
            text.gameObject.SetActive(false);
            Texts.Add(text);
        }
        // Theme and font changes alter the measured text sizes, so the box is laid out again.
        Theme.Changed += Apply;
        Theme.FontsResolved += Apply;
        MapHide.RegisterUnderMinimap(_plate.gameObject);
        Apply();
    }

    internal static void Forget()
    {
        Theme.Changed -= Apply;
        Theme.FontsResolved -= Apply;
        // The text objects live under the plate and go with it.
        Texts.Clear();
        Plate.Drop(DestroyPlate);
        _plate = null;
        _glyph = null;
    }

    // Drops the shown lines as well as the built objects.
    internal static void Reset()
    {
        Shown.Clear();
        _icon = null;
        WeatherName = null;
        Forget();
    }

    private static Color ToneColour(HudEffectTone tone)
    {
        switch (tone)
        {
            case HudEffectTone.Harmful:
                return Theme.Bad;
            case HudEffectTone.Ready:
                return Theme.Good;
            case HudEffectTone.Neutral:
                return Theme.Text;
            default:
                // Any tone other than the three listed draws dim.
                return Theme.HudDim;
        }
    }

    private static void Apply()
    {
        // Does nothing before Build.
        if (_plate == null) { return; }
        bool shown = Shown.Count > 0;
        // Screen windows are invalidated only when visibility or size actually changes.
        if (_plate.gameObject.activeSelf != shown) { _plate.gameObject.SetActive(shown); ScreenWindows.Invalidate(); }
        if (!shown) { return; }
        float y = 4f;
        float longest = 0f;
        // Stacked under the minimap the column may run wider; beside it,
        // it stops short of the compass.
        float maxWidth = HudLayoutRules.StackSide(HudLayout.Width)
            ? HudMatchRules.TextWidth
            : Mathf.Max(HudMapSideRules.Width, HudLayout.Width * 0.5f - 300f - HudMapSideRules.CompassMargin - HudMapSideRules.Right);
        // Room to the right of the text for the glyph.
        float inset = 40f;
        // Measure every row before placing any of them, so the widest
        // line decides the box width.
        for (int i = 0; i < Shown.Count && i < Texts.Count; i++)
        {
            TMP_Text text = Texts[i];
            text.fontSize = Shown[i].Title ? HudMapSideRules.TitleSize : HudMapSideRules.LineSize;
            longest = Mathf.Max(longest, text.GetPreferredValues(Shown[i].Text).x);
        }
        // Inset plus 8 px of padding. Example: a widest line of 150.3 px gives 151 + 48 = 199,
        // capped at maxWidth; textWidth is then 151.
        float width = Mathf.Min(maxWidth, Mathf.Ceil(longest) + inset + 8f);
        // Kept at least 1 px even when maxWidth is under 48.
        float textWidth = Mathf.Max(1f, width - inset - 8f);
        for (int i = 0; i < Texts.Count; i++)
        {
            TMP_Text text = Texts[i];
            bool active = i < Shown.Count;
            // Each write is guarded, so an unchanged line doesn't dirty TextMeshPro again.
            if (text.gameObject.activeSelf != active) { text.gameObject.SetActive(active); }
            if (!active) { continue; }
            HudSideLine line = Shown[i];
            float height = line.Title ? HudMapSideRules.TitleHeight : HudMapSideRules.LineHeight;
            float size = line.Title ? HudMapSideRules.TitleSize : HudMapSideRules.LineSize;
            if (text.fontSize != size) { text.fontSize = size; }
            Color want = ToneColour(line.Tone);
            if (text.color != want) { text.color = want; }
            if (text.text != line.Text) { text.text = line.Text; }
            // The line is measured at the final text width so a wrapped line adds height;
            // DockRules.MeasuredHeight combines that with the fixed row height.
            height = DockRules.MeasuredHeight(height, text.GetPreferredValues(line.Text, textWidth, float.PositiveInfinity).y);
            RectTransform rt = text.rectTransform;
            // The text's right edge sits 40 px in, clear of the 24 px glyph placed 8 px from the
            // edge.
            rt.anchoredPosition = new Vector2(-inset, -y);
            rt.sizeDelta = new Vector2(textWidth, height);
            y += height;
        }
        if (_glyph != null)
        {
            if (_glyph.sprite != _icon) { _glyph.sprite = _icon; }
            // Shown[0] exists here because an empty list returned earlier.
            Color want = ToneColour(Shown[0].Tone);
            if (_glyph.color != want) { _glyph.color = want; }
            if (_glyph.enabled != (_icon != null)) { _glyph.enabled = _icon != null; }
        }
        // Adds the 4 px bottom pad to match y's 4 px start.
        Vector2 plateSize = new Vector2(width, y + 4f);
        if (_plate.sizeDelta != plateSize) { _plate.sizeDelta = plateSize; ScreenWindows.Invalidate(); }
    }
}
