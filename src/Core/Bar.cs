/*
 * Draws one horizontal HUD meter: a framed track, a coloured fill, a left label and a right
 * number, with an optional accent ring that can be flashed. Create builds the whole hierarchy in
 * code and returns the Bar component. Set is the per-update entry point: it resizes the fill and
 * rewrites the number text only when the rounded values or the numbers setting change.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace CyriBex.Core;

/// <summary>
/// The fields start null and are filled in by Create, so a Bar added any other way has no parts to
/// drive.
/// </summary>
internal class Bar : MonoBehaviour
{
    private RectTransform _fill;

    private Image _flashBorder;

    private TMP_Text _num;

    private bool _withMax;

    /// <summary>
    /// Both caches start at int.MinValue, which no rounded value reaches in normal use, so the
    /// first Set always writes the text.
    /// </summary>
    private int _shown = int.MinValue;

    private int _shownMax = int.MinValue;

    private bool _numbers = true;

    /// <summary>
    /// Builds a 24 px tall row that stretches to fill the width of its layout parent. The label and
    /// number both span the full row with 6 px insets, and differ only in alignment.
    /// </summary>
    internal static Bar Create(Transform parent, string name, string label, Color color, bool withMax, bool withFlash = false)
    {
        GameObject root = new GameObject(name, typeof(RectTransform));
        root.transform.SetParent(parent, worldPositionStays: false);
        LayoutElement layoutElement = root.AddComponent<LayoutElement>();
        layoutElement.preferredHeight = 24f;
        layoutElement.flexibleWidth = 1f;
        RectTransform track = HudShell.Stretch("Track", root.transform);
        HudShell.Box(track, Theme.PanelHud, Theme.Border, 4f, 1f);
        Image fill = new GameObject("Fill", typeof(RectTransform)).AddComponent<Image>();
        fill.transform.SetParent(track, worldPositionStays: false);
        // Made the first child of the track so it draws behind anything else the track holds.
        fill.transform.SetSiblingIndex(0);
        fill.raycastTarget = false;
        fill.sprite = CyriBex.UI.Shapes.Fill(3f);
        fill.type = Image.Type.Sliced;
        fill.color = color;
        HudShell.Px(fill);
        RectTransform fillRect = fill.rectTransform;
        // The fill spans the track inside a 1 px inset; Set then changes only anchorMax.x to show
        // the fraction.
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        fillRect.offsetMin = new Vector2(1f, 1f);
        fillRect.offsetMax = new Vector2(-1f, -1f);
        TextMeshProUGUI labelText = HudText.Create(root.transform, "Label", label);
        labelText.fontSize = 20f;
        Theme.NormalizeText(labelText);
        labelText.characterSpacing = 0f;
        labelText.alignment = TextAlignmentOptions.Left;
        labelText.color = Theme.Text;
        HudText.Shadow(labelText);
        RectTransform labelRect = labelText.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(6f, 0f);
        labelRect.offsetMax = new Vector2(-6f, 0f);
        TextMeshProUGUI number = HudText.Create(root.transform, "Num", "");
        number.fontSize = 20f;
        Theme.NormalizeText(number);
        number.alignment = TextAlignmentOptions.Right;
        number.color = Theme.Text;
        HudText.Shadow(number);
        RectTransform numberRect = number.rectTransform;
        numberRect.anchorMin = Vector2.zero;
        numberRect.anchorMax = Vector2.one;
        numberRect.offsetMin = new Vector2(6f, 0f);
        numberRect.offsetMax = new Vector2(-6f, 0f);
        Bar bar = root.AddComponent<Bar>();
        bar._fill = fillRect;
        bar._num = number;
        bar._withMax = withMax;
        // The ring exists only when withFlash is true, and starts fully transparent.
        if (withFlash)
        {
            bar._flashBorder = CyriBex.UI.RoundedBox.Ring(track, "Flash");
            bar._flashBorder.sprite = CyriBex.UI.Shapes.Ring(4f, 2f);
            bar._flashBorder.color = Theme.Accent;
            HudShell.Px(bar._flashBorder);
            bar._flashBorder.canvasRenderer.SetAlpha(0f);
        }
        return bar;
    }

    /// <summary>
    /// Snaps the ring to full opacity, then fades it out over 0.45 s of unscaled time, so it still
    /// runs while the game is paused.
    /// </summary>
    internal void Flash()
    {
        _flashBorder.CrossFadeAlpha(1f, 0f, ignoreTimeScale: true);
        _flashBorder.CrossFadeAlpha(0f, 0.45f, ignoreTimeScale: true);
    }

    /// <summary>
    /// Makes the ring invisible at once, so a fade cut off by disabling does not leave it showing.
    /// </summary>
    private void OnDisable()
    {
        if (_flashBorder != null)
        {
            _flashBorder.CrossFadeAlpha(0f, 0f, ignoreTimeScale: true);
        }
    }

    /// <summary>
    /// Value 30 with max 120 gives a fill of 0.25. A max of zero or less gives an empty bar, and a
    /// value above max is clamped to full.
    /// </summary>
    internal void Set(float value, float max)
    {
        float fraction = ((max > 0f) ? Mathf.Clamp01(value / max) : 0f);
        Vector2 fillMax = new Vector2(fraction, 1f);
        if (_fill.anchorMax != fillMax)
        {
            _fill.anchorMax = fillMax;
        }
        // Rounding up keeps any positive remainder visible, so 0.2 shows as 1, not 0.
        int shown = Mathf.CeilToInt(value);
        // Without a max the cached max stays 0, so a changing max never forces a text rewrite.
        int shownMax = (_withMax ? Mathf.CeilToInt(max) : 0);
        bool vitalsNumbers = HudShell.VitalsNumbers;
        if (shown != _shown || shownMax != _shownMax || vitalsNumbers != _numbers)
        {
            _shown = shown;
            _shownMax = shownMax;
            _numbers = vitalsNumbers;
            _num.text = (vitalsNumbers ? (_withMax ? (shown.ToString() + " / " + shownMax) : shown.ToString()) : "");
        }
    }
}
