using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace CyriBex.Core;

/// <summary>
/// Drives the status effect list each frame. It positions the root, draws extra rows after the
/// game's own rows, shows the guardian power as the last row and sizes a backing panel behind them
/// all.
/// </summary>
internal class Effects : MonoBehaviour
{
    private Hud _hud;

    private RectTransform _plate;

    private EffectView _powerView;

    private RectTransform _power;

    private Image _powerIcon;

    private TMP_Text _powerName;

    private TMP_Text _powerTime;

    private string _shownPowerKey;

    private readonly List<RectTransform> _entries = [];

    private int _shownCooldownSecs = int.MinValue;

    private readonly Dictionary<string, EffectView> _rows = new Dictionary<string, EffectView>();

    private readonly List<string> _removed = new List<string>();

    private readonly List<HudEffectRows.Row> _draw = new List<HudEffectRows.Row>();

    internal static RectTransform Bounds { get; private set; }

    internal void Init(Hud hud)
    {
        _hud = hud;
        HudShell.Remember(hud.m_statusEffectListRoot, HudShell.Undo);
        hud.m_statusEffectListRoot.SetParent(transform, false);
        MapHide.RegisterRight(hud.m_statusEffectListRoot.gameObject, true);
        // The root pins to the top-right corner with zero size, so every row offset is measured
        // from that corner.
        hud.m_statusEffectListRoot.anchorMax = hud.m_statusEffectListRoot.pivot = hud.m_statusEffectListRoot.anchorMin = Vector2.one;
        hud.m_statusEffectListRoot.sizeDelta = Vector2.zero;
        _plate = CyriBex.UI.Parts.Rect("EffectsGlass", hud.m_statusEffectListRoot);
        Bounds = _plate;
        // The panel hangs from the same corner, pushed 8 right and 4 up so its edge sits just
        // outside the rows.
        _plate.anchorMax = _plate.pivot = _plate.anchorMin = Vector2.one;
        _plate.anchoredPosition = new Vector2(8f, 4f);
        HudShell.CaptionBox(_plate);
        // UI children draw in sibling order, so first place keeps the panel behind every row.
        _plate.SetAsFirstSibling();
        // Stays hidden until FitPlate measures a height above zero.
        _plate.gameObject.SetActive(value: false);
        _power = Object.Instantiate(hud.m_statusEffectTemplate, hud.m_statusEffectListRoot);
        _power.name = "CyriBex.Power";
        _power.gameObject.SetActive(value: false);
        HudShell.EffectSlot(_power, out _);
        _powerIcon = _power.Find("Icon").GetComponent<Image>();
        _powerName = _power.Find("Name").GetComponent<TMP_Text>();
        _powerTime = _power.Find("TimeText").GetComponent<TMP_Text>();
        _powerView = new EffectView
        {
            Rect = _power,
            Name = _powerName,
            Time = _powerTime,
            Icon = _powerIcon
        };
        // The template's cooldown child is hidden; this row shows the cooldown as text instead.
        Transform cooldown = _power.Find("Cooldown");
        if (cooldown != null)
        {
            cooldown.gameObject.SetActive(value: false);
        }
    }

    internal void Clear()
    {
        // Only drop the shared bound if it still points at this panel, so a newer instance's panel
        // stays.
        if (Bounds == _plate)
        {
            Bounds = null;
        }
        if (_plate != null)
        {
            HudShell.DestroyDetached(_plate.gameObject);
        }
        if (_power != null)
        {
            // Destroy takes effect at the end of the frame; detaching first takes the row out of
            // the list's layout at once.
            _power.SetParent(null, worldPositionStays: false);
            Object.Destroy(_power.gameObject);
        }
        foreach (EffectView value in _rows.Values)
        {
            if (value.Rect != null)
            {
                value.Rect.SetParent(null, worldPositionStays: false);
                Object.Destroy(value.Rect.gameObject);
            }
        }
        _rows.Clear();
    }

    private void LateUpdate()
    {
        if (_hud == null || _power == null)
        {
            return;
        }
        // The list top follows the status lines and caption above it. Writing only on change
        // avoids dirtying the layout every frame.
        Vector2 vector = new Vector2(-38f, -(HudMatchRules.EffectsTop(HudStatus.LineCount) + HudStatus.CaptionExtra + HudLayout.CaptionOffset));
        if (_hud.m_statusEffectListRoot.anchoredPosition != vector)
        {
            _hud.m_statusEffectListRoot.anchoredPosition = vector;
        }
        Player localPlayer = Player.m_localPlayer;
        StatusEffect effect = null;
        float num = 0f;
        if (localPlayer != null)
        {
            localPlayer.GetGuardianPowerHUD(out effect, out num);
        }
        HudEffectRows.CopyShown(_draw);
        // When the last shown row is the selected guardian, that row stands in for the power and
        // the built-in power row is hidden.
        HudEffectRows.Row row = ((_draw.Count > 0 && _draw[_draw.Count - 1].SelectedGuardian) ? _draw[_draw.Count - 1] : null);
        // Extra rows are numbered after the game's own rows: with 3 game rows the first extra row
        // gets index 3.
        int num2 = _hud.m_statusEffects.Count;
        // Keys are gathered first because the dictionary cannot change while it is enumerated.
        _removed.Clear();
        foreach (string key in _rows.Keys)
        {
            if (HudEffectRows.Find(key) == null)
            {
                _removed.Add(key);
            }
        }
        foreach (string item in _removed)
        {
            if (_rows[item].Rect != null)
            {
                HudShell.DestroyDetached(_rows[item].Rect.gameObject);
            }
            _rows.Remove(item);
        }
        float num3 = 0f;
        // Detail text wraps to at least 240 wide, even when the panel is narrower.
        float wrap = Mathf.Max(240f, EffectMath.DetailWidth(_plate.sizeDelta.x));
        foreach (HudEffectRows.Row draw in _draw)
        {
            // num3 sums detail heights, so each later row is pushed down by all detail text above
            // it.
            num3 += Draw(draw, num2++, num3, wrap);
        }
        bool flag = effect != null && row == null;
        if (_power.gameObject.activeSelf != flag)
        {
            _power.gameObject.SetActive(flag);
        }
        // The power row counts toward the panel height only while it is visible.
        HudShell.EffectCount = num2 + (flag ? 1 : 0);
        HudShell.EffectDetails = num3;
        if (!flag)
        {
            FitPlate();
            return;
        }
        // The power row sits after every other row and below all their detail text.
        Vector2 vector2 = new Vector2(0f, EffectMath.RowY(num2, num3));
        if (_power.anchoredPosition != vector2)
        {
            _power.anchoredPosition = vector2;
        }
        if (_powerIcon.sprite != effect.m_icon)
        {
            _powerIcon.sprite = effect.m_icon;
        }
        Color color = _powerIcon.color;
        // Alpha is forced to 1 while the icon's RGB is kept.
        color.a = 1f;
        if (_powerIcon.color != color)
        {
            _powerIcon.color = color;
        }
        // A cooldown at or below zero shows in the ready colour.
        Color color2 = ((num <= 0f) ? Theme.Good : HudShell.EffectTimerColour);
        if (_powerTime.color != color2)
        {
            _powerTime.color = color2;
        }
        // Localizing and measuring happen only when the power changes, not every frame.
        if (!(_shownPowerKey == effect.m_name))
        {
            _shownPowerKey = effect.m_name;
            _powerName.text = Localization.instance.Localize(effect.m_name);
            _powerName.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, _powerName.preferredWidth);
        }
        if (!_powerTime.gameObject.activeSelf)
        {
            _powerTime.gameObject.SetActive(value: true);
        }
        // Rounded up so the text changes once per second: 12.3 s gives 13. Anything at or below 0
        // gives 0, which shows the ready text. The field starts at int.MinValue, so the first
        // frame always writes.
        int num4 = ((num > 0f) ? Mathf.CeilToInt(num) : 0);
        if (num4 != _shownCooldownSecs)
        {
            _shownCooldownSecs = num4;
            _powerTime.text = ((num4 > 0) ? StatusEffect.GetTimeString(num, false, false) : Localization.instance.Localize("$hud_ready"));
        }
        // A null tooltip becomes empty, which hides the detail and adds no height.
        HudShell.EffectDetails += DrawDetail(_powerView, Localization.instance.Localize(effect.GetTooltipString() ?? ""), wrap);
        FitPlate();
    }

    private void FitPlate()
    {
        // The list is reused so no new list is allocated every frame.
        List<RectTransform> entries = _entries;
        entries.Clear();
        entries.AddRange(_hud.m_statusEffects);
        foreach (EffectView value in _rows.Values)
        {
            if (!(value.Rect == null) && value.Rect.gameObject.activeSelf)
            {
                entries.Add(value.Rect);
            }
        }
        if (_power.gameObject.activeSelf)
        {
            entries.Add(_power);
        }
        float num = 0f;
        foreach (RectTransform item3 in entries)
        {
            Transform item = item3;
            TMP_Text component = item.Find("Name").GetComponent<TMP_Text>();
            TMP_Text component2 = item.Find("TimeText").GetComponent<TMP_Text>();
            // The widest row wins; a hidden timer adds no width.
            num = Mathf.Max(num, EffectMath.RowWidth(component.preferredWidth, component2.gameObject.activeSelf ? component2.preferredWidth : 0f));
        }
        // Any detail text widens rows to at least 280 so the wrapped text has room.
        num = Mathf.Max(num, (HudShell.EffectDetails > 0f) ? 280f : 0f);
        foreach (RectTransform item4 in entries)
        {
            LayoutRow(item4, num);
        }
        float num2 = HudGlassRules.EffectsHeight(HudShell.EffectCount, HudShell.EffectDetails);
        // The panel hides whenever its height is zero, so nothing is left to back.
        if (_plate.gameObject.activeSelf != num2 > 0f)
        {
            _plate.gameObject.SetActive(num2 > 0f);
        }
        // Adds 16 of padding beyond the widest row.
        _plate.sizeDelta = new Vector2(num + 16f, num2);
    }

    /// <summary>
    /// Child positions are measured from the row's centre, so -width/2 is its left edge. Every row
    /// gets the same width and a height of 32.
    /// </summary>
    private static void LayoutRow(RectTransform entry, float width)
    {
        Vector2 vector = new Vector2(width, 32f);
        if (entry.sizeDelta != vector)
        {
            entry.sizeDelta = vector;
        }
        RectTransform rectTransform = entry.Find("Icon") as RectTransform;
        RectTransform rectTransform2 = entry.Find("CyriBex.Slot") as RectTransform;
        // The icon centre sits 16 in from the left edge: for width 200 that is x = -84.
        Vector2 vector2 = new Vector2((0f - width) * 0.5f + 16f, 0f);
        if (rectTransform.anchoredPosition != vector2)
        {
            rectTransform.anchoredPosition = vector2;
        }
        if (rectTransform2 != null && rectTransform2.anchoredPosition != vector2)
        {
            rectTransform2.anchoredPosition = vector2;
        }
        RectTransform rectTransform3 = entry.Find("Cooldown") as RectTransform;
        if (rectTransform3 != null)
        {
            // Centre anchors give the cooldown the icon's coordinates so it lands over the icon.
            Vector2 center = new Vector2(0.5f, 0.5f);
            rectTransform3.pivot = center;
            rectTransform3.anchorMax = center;
            rectTransform3.anchorMin = center;
            rectTransform3.anchoredPosition = vector2;
        }
        TMP_Text component = entry.Find("TimeText").GetComponent<TMP_Text>();
        float num = (component.gameObject.activeSelf ? component.preferredWidth : 0f);
        // The timer starts 40 in from the left. The name goes after it, by NameLeft, using the
        // timer's width.
        float x = (0f - width) * 0.5f + 40f;
        PlaceText(component, x, num);
        PlaceText(entry.Find("Name").GetComponent<TMP_Text>(), (0f - width) * 0.5f + EffectMath.NameLeft(num));
    }

    private static void PlaceText(TMP_Text text, float x, float width = 0f)
    {
        RectTransform component = text.rectTransform;
        // A left-middle pivot makes x the text's left edge.
        component.pivot = new Vector2(0f, 0.5f);
        Vector2 vector = new Vector2(x, 0f);
        if (component.anchoredPosition != vector)
        {
            component.anchoredPosition = vector;
        }
        // A width of 0 means the text's preferred width.
        Vector2 vector2 = new Vector2((width > 0f) ? width : text.preferredWidth, 32f);
        if (component.sizeDelta != vector2)
        {
            component.sizeDelta = vector2;
        }
        text.alignment = TextAlignmentOptions.Left;
    }

    /// <summary>
    /// Shows one extra row at list position index, moved down by the detail height above it.
    /// Returns this row's own detail height.
    /// </summary>
    private float Draw(HudEffectRows.Row row, int index, float above, float wrap)
    {
        // A row is rebuilt when missing or when its object has been destroyed.
        if (!_rows.TryGetValue(row.Key, out var row2) || row2.Rect == null)
        {
            RectTransform rectTransform = Object.Instantiate(_hud.m_statusEffectTemplate, _hud.m_statusEffectListRoot);
            rectTransform.name = "CyriBex.Effect." + row.Key;
            HudShell.EffectSlot(rectTransform, out var _);
            Transform transform = rectTransform.Find("Cooldown");
            if (transform != null)
            {
                transform.gameObject.SetActive(value: false);
            }
            row2 = new EffectView
            {
                Rect = rectTransform,
                Name = rectTransform.Find("Name").GetComponent<TMP_Text>(),
                Icon = rectTransform.Find("Icon").GetComponent<Image>(),
                Time = rectTransform.Find("TimeText").GetComponent<TMP_Text>()
            };
            _rows[row.Key] = row2;
        }
        if (!row2.Rect.gameObject.activeSelf)
        {
            row2.Rect.gameObject.SetActive(value: true);
        }
        Vector2 vector = new Vector2(0f, EffectMath.RowY(index, above));
        if (row2.Rect.anchoredPosition != vector)
        {
            row2.Rect.anchoredPosition = vector;
        }
        // Named forces the first pass to size the name, even when the template already held the
        // same text.
        if (!row2.Named || row2.Name.text != row.Name)
        {
            row2.Named = true;
            if (row2.Name.text != row.Name)
            {
                row2.Name.text = row.Name;
            }
            float preferredWidth = row2.Name.preferredWidth;
            if (row2.Name.rectTransform.rect.width != preferredWidth)
            {
                row2.Name.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, preferredWidth);
            }
        }
        if (row2.Icon.sprite != row.Icon)
        {
            row2.Icon.sprite = row.Icon;
        }
        if (row2.Icon.color != Color.white)
        {
            row2.Icon.color = Color.white;
        }
        if (!row2.Time.gameObject.activeSelf)
        {
            row2.Time.gameObject.SetActive(value: true);
        }
        if (row2.Time.text != row.Time)
        {
            row2.Time.text = row.Time;
        }
        Color color = HudEffectBoard.ToneColor(row.Tone);
        if (row2.Time.color != color)
        {
            row2.Time.color = color;
        }
        return DrawDetail(row2, row.Detail, wrap);
    }

    private static float DrawDetail(EffectView view, string detail, float wrap)
    {
        // Empty or null detail hides the text and clears the cache, so a later detail is always
        // measured afresh.
        if (string.IsNullOrEmpty(detail))
        {
            if (view.Detail != null && view.Detail.gameObject.activeSelf)
            {
                view.Detail.gameObject.SetActive(value: false);
            }
            view.DetailText = null;
            view.DetailExtra = 0f;
            return 0f;
        }
        float y;
        if (view.Detail == null)
        {
            TextMeshProUGUI textMeshProUGUI = HudText.Create(view.Rect, "CyriBex.Detail", "");
            textMeshProUGUI.fontSize = 12f;
            textMeshProUGUI.color = Theme.HudDim;
            textMeshProUGUI.alignment = TextAlignmentOptions.TopLeft;
            textMeshProUGUI.textWrappingMode = TextWrappingModes.Normal;
            textMeshProUGUI.overflowMode = TextOverflowModes.Overflow;
            textMeshProUGUI.raycastTarget = false;
            HudText.Shadow(textMeshProUGUI);
            RectTransform rectTransform2 = textMeshProUGUI.rectTransform;
            // Top-right anchor and pivot, 34 below the top: the text sits under the 32-high row
            // with a gap of 2 and extends left from the row's right edge.
            rectTransform2.anchorMax = rectTransform2.pivot = rectTransform2.anchorMin = Vector2.one;
            rectTransform2.anchoredPosition = new Vector2(0f, -34f);
            view.Detail = textMeshProUGUI;
        }
        if (!view.Detail.gameObject.activeSelf)
        {
            view.Detail.gameObject.SetActive(true);
        }
        // Measuring is skipped while text and wrap width are unchanged. DetailWidth starts at -1,
        // so the first call always measures.
        if (view.DetailText == detail && view.DetailWidth == wrap)
        {
            return view.DetailExtra;
        }
        view.DetailText = detail;
        view.DetailWidth = wrap;
        if (view.Detail.text != detail)
        {
            view.Detail.text = detail;
        }
        y = view.Detail.GetPreferredValues(detail, wrap, 0f).y;
        view.Detail.rectTransform.sizeDelta = new Vector2(wrap, Mathf.Ceil(y));
        view.DetailExtra = EffectMath.DetailExtra(y);
        return view.DetailExtra;
    }

    private sealed class EffectView
    {
        public RectTransform Rect;

        public TMP_Text Name;

        public TMP_Text Time;

        public TMP_Text Detail;

        public Image Icon;

        public bool Named;

        public string DetailText;

        public float DetailExtra;

        public float DetailWidth = -1f;
    }
}
