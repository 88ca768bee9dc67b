/*
 * Draws a horizontal meter: an optional 16x16 glyph, a 4-high rounded track with a fill sized by a
 * fraction, and a value label to its right. Create builds the children and Set stores the fraction
 * and text. Restyle reapplies theme colours whenever the theme changes while the meter is enabled,
 * then calls Place. Place computes the widths from TrackWidth, MaxWidth and the label's text width
 * and reports the total as the LayoutElement's min and preferred width.
 */
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI;

/// <summary>A numeric meter: optional glyph, a track and a value label.</summary>
public sealed class KitMeter : MonoBehaviour
{
    private Image _glyph, _track, _fill;
    private TextMeshProUGUI _text;
    private LayoutElement _size;
    private float _trackWidth = 90f;
    private float _fraction;
    /// <summary>
    /// Infinity means no ceiling, so the value label keeps its full text width.
    /// </summary>
    private float _maxWidth = float.PositiveInfinity;

    internal static KitMeter Create(Transform parent, string glyph)
    {
        var rect = Parts.Rect("CyriBex.Meter", parent);
        var meter = rect.gameObject.AddComponent<KitMeter>();
        meter._size = Parts.Size(rect.gameObject, 0f, 20f);
        // A null or empty glyph name creates no glyph, and the track then starts at x = 0.
        if (!string.IsNullOrEmpty(glyph))
        {
            meter._glyph = Parts.Flat("Glyph", rect);
            meter._glyph.sprite = Glyphs.Get(glyph);
        }
        meter._track = Parts.Round("Track", rect, 2f);
        meter._fill = Parts.Round("Fill", meter._track.transform, 2f);
        meter._text = Text.Create(rect, "Value", "");
        meter._text.alignment = TextAlignmentOptions.MidlineLeft;
        meter.Restyle();
        return meter;
    }

    public float TrackWidth { get { return _trackWidth; } set { _trackWidth = Mathf.Max(0f, value); Place(); } }

    /// <summary>Changes fraction and value together.</summary>
    public void Set(float fraction, string text)
    {
        _fraction = fraction;
        _text.text = text ?? "";
        Restyle();
    }

    /// <summary>An explicit width ceiling for the meter.</summary>
    public float MaxWidth { get { return _maxWidth; } set { _maxWidth = Mathf.Max(0f, value); Place(); } }

    private void OnEnable() { Theme.Changed += Restyle; Restyle(); }
    private void OnDisable() { Theme.Changed -= Restyle; }

    private void Restyle()
    {
        // OnEnable can run inside AddComponent before Create has built the children, so styling
        // waits until the track exists.
        if (_track == null) return;
        _text.font = Theme.BodyFont;
        Theme.StyleText(_text, TextRole.Meta);
        _text.color = Theme.Text;
        if (_glyph != null) _glyph.color = Theme.TextDim;
        _track.color = Theme.Track;
        // The fill switches to the Bad colour when MeterMath.Over reports the fraction as over.
        _fill.color = MeterMath.Over(_fraction) ? Theme.Bad : Theme.TextDim;
        Place();
    }

    private void Place()
    {
        if (_track == null) return;
        var left = 0f;
        if (_glyph != null)
        {
            Parts.Left(_glyph.rectTransform, 0f, 16f, 16f);
            left = MeterMath.Lead;
        }
        // The label gets its text width plus 2, capped by the room MaxWidth leaves after the glyph
        // lead and the gap. For example, with no glyph and MaxWidth 100, the cap is 100 minus the
        // gap.
        var valueWidth = Mathf.Min(Parts.Width(_text) + 2f, Mathf.Max(0f, _maxWidth - left - MeterMath.Gap));
        var track = MeterMath.FitTrack(_maxWidth, _glyph != null, _trackWidth, valueWidth);
        Parts.Left(_track.rectTransform, left, track, 4f);
        Parts.Left(_fill.rectTransform, 0f, MeterMath.Fill(track, _fraction), 4f);
        // The fill is hidden at a zero or negative fraction so no stray sliver shows.
        _fill.enabled = _fraction > 0f;
        _text.overflowMode = TextOverflowModes.Ellipsis;
        Parts.Left(_text.rectTransform, left + track + MeterMath.Gap, valueWidth, 20f);
        _size.minWidth = _size.preferredWidth = MeterMath.Width(_glyph != null, track, valueWidth);
        _size.flexibleWidth = 0f;
    }
}
