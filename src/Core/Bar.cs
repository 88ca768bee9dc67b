using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace CyriBex.Core;

/// <summary>
/// Labelled bar. The fill width shows value over max, a right-aligned number shows the value
/// (optionally with max) and an optional ring can flash.
/// </summary>
internal class Bar : MonoBehaviour
{
    private RectTransform _fill;

    private Image _flashBorder;

    private TMP_Text _num;

    private bool _withMax;

    private int _shown = int.MinValue;

    private int _shownMax = int.MinValue;

    private bool _numbers = true;

    internal static Bar Create(Transform parent, string name, string label, Color color, bool withMax, bool withFlash = false)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent, worldPositionStays: false);
        LayoutElement layoutElement = gameObject.AddComponent<LayoutElement>();
        layoutElement.preferredHeight = 24f;
        layoutElement.flexibleWidth = 1f;
        RectTransform rectTransform = HudShell.Stretch("Track", gameObject.transform);
        HudShell.Box(rectTransform, Theme.PanelHud, Theme.Border, 4f, 1f);
        Image image = new GameObject("Fill", typeof(RectTransform)).AddComponent<Image>();
        image.transform.SetParent(rectTransform, worldPositionStays: false);
        // First child of the track, so the fill draws under anything else the track holds.
        image.transform.SetSiblingIndex(0);
        image.raycastTarget = false;
        image.sprite = CyriBex.UI.Shapes.Fill(3f);
        image.type = Image.Type.Sliced;
        image.color = color;
        HudShell.Px(image);
        RectTransform rectTransform2 = image.rectTransform;
        rectTransform2.anchorMin = Vector2.zero;
        rectTransform2.anchorMax = Vector2.one;
        // The 1-unit inset keeps the fill inside the track's border.
        rectTransform2.offsetMin = new Vector2(1f, 1f);
        rectTransform2.offsetMax = new Vector2(-1f, -1f);
        TextMeshProUGUI textMeshProUGUI = HudText.Create(gameObject.transform, "Label", label);
        textMeshProUGUI.fontSize = 20f;
        Theme.NormalizeText(textMeshProUGUI);
        textMeshProUGUI.characterSpacing = 0f;
        textMeshProUGUI.alignment = TextAlignmentOptions.Left;
        textMeshProUGUI.color = Theme.Text;
        HudText.Shadow(textMeshProUGUI);
        RectTransform rectTransform3 = textMeshProUGUI.rectTransform;
        rectTransform3.anchorMin = Vector2.zero;
        rectTransform3.anchorMax = Vector2.one;
        rectTransform3.offsetMin = new Vector2(6f, 0f);
        rectTransform3.offsetMax = new Vector2(-6f, 0f);
        TextMeshProUGUI textMeshProUGUI2 = HudText.Create(gameObject.transform, "Num", "");
        textMeshProUGUI2.fontSize = 20f;
        Theme.NormalizeText(textMeshProUGUI2);
        textMeshProUGUI2.alignment = TextAlignmentOptions.Right;
        textMeshProUGUI2.color = Theme.Text;
        HudText.Shadow(textMeshProUGUI2);
        RectTransform rectTransform4 = textMeshProUGUI2.rectTransform;
        rectTransform4.anchorMin = Vector2.zero;
        rectTransform4.anchorMax = Vector2.one;
        rectTransform4.offsetMin = new Vector2(6f, 0f);
        rectTransform4.offsetMax = new Vector2(-6f, 0f);
        Bar bar = gameObject.AddComponent<Bar>();
        bar._fill = rectTransform2;
        bar._num = textMeshProUGUI2;
        bar._withMax = withMax;
        if (withFlash)
        {
            bar._flashBorder = CyriBex.UI.RoundedBox.Ring(rectTransform, "Flash");
            bar._flashBorder.sprite = CyriBex.UI.Shapes.Ring(4f, 2f);
            bar._flashBorder.color = Theme.Accent;
            HudShell.Px(bar._flashBorder);
            // The ring starts invisible; only Flash shows it.
            bar._flashBorder.canvasRenderer.SetAlpha(0f);
        }
        return bar;
    }

    /// <summary>
    /// Needs a bar created with withFlash, or there is no ring. Snaps the ring to full, then fades
    /// it over 0.45 s on unscaled time, so it still fades when the time scale is 0.
    /// </summary>
    internal void Flash()
    {
        _flashBorder.CrossFadeAlpha(1f, 0f, ignoreTimeScale: true);
        _flashBorder.CrossFadeAlpha(0f, 0.45f, ignoreTimeScale: true);
    }

    /// <summary>
    /// Clears the ring so a fade cut short by disabling cannot leave it part-visible.
    /// </summary>
    private void OnDisable()
    {
        if (_flashBorder != null)
        {
            _flashBorder.CrossFadeAlpha(0f, 0f, ignoreTimeScale: true);
        }
    }

    internal void Set(float value, float max)
    {
        // A max of zero or less gives an empty fill. Example: value 37.2 of max 100 fills 0.372 of
        // the track.
        float num = ((max > 0f) ? Mathf.Clamp01(value / max) : 0f);
        Vector2 vector = new Vector2(num, 1f);
        if (_fill.anchorMax != vector)
        {
            _fill.anchorMax = vector;
        }
        // Values round up, so 37.2 shows as 38. Without max, the max is compared as 0, so a change
        // of max alone never rewrites the text.
        int num2 = Mathf.CeilToInt(value);
        int num3 = (_withMax ? Mathf.CeilToInt(max) : 0);
        bool vitalsNumbers = HudShell.VitalsNumbers;
        // Text rebuilds only when the shown numbers or the numbers setting change. _shown starts
        // at int.MinValue, so the first call always writes.
        if (num2 != _shown || num3 != _shownMax || vitalsNumbers != _numbers)
        {
            _shown = num2;
            _shownMax = num3;
            _numbers = vitalsNumbers;
            _num.text = (vitalsNumbers ? (_withMax ? (num2.ToString() + " / " + num3) : num2.ToString()) : "");
        }
    }
}
