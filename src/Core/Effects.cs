/*
 * Re-hosts the game HUD's status-effect list under this component and lays it out each frame on a
 * backing plate that sizes itself to its rows. It adds extra rows cloned from the game's effect
 * template, one per HudEffectRows entry, plus a guardian-power row. Each frame LateUpdate moves
 * the list, drops rows whose keys have vanished, draws the current rows in order, adds the power
 * row, then calls FitPlate to size the plate. Each row's parts are cached in an EffectView keyed
 * by row key, so later frames only touch properties that changed. Init must run before anything
 * else, and Clear undoes what Init and the frames created.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
namespace CyriBex.Core;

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

    /// <summary>
    /// Exposes the plate's rect to other code; it is null when no plate is registered.
    /// </summary>
    internal static RectTransform Bounds { get; private set; }

    /// <summary>
    /// Moves the list root under this object, pins it to the top-right corner with zero size, and
    /// builds the plate and the power row. The plate is made the first sibling so it draws behind
    /// every row, and it stays inactive until FitPlate finds a non-zero height.
    /// </summary>
    internal void Init(Hud hud)
    {
        _hud = hud;
        HudShell.Remember(hud.m_statusEffectListRoot, HudShell.Undo);
        hud.m_statusEffectListRoot.SetParent(transform, false);
        MapHide.RegisterRight(hud.m_statusEffectListRoot.gameObject, true);
        hud.m_statusEffectListRoot.anchorMax = hud.m_statusEffectListRoot.pivot = hud.m_statusEffectListRoot.anchorMin = Vector2.one;
        hud.m_statusEffectListRoot.sizeDelta = Vector2.zero;
        _plate = CyriBex.UI.Parts.Rect("EffectsGlass", hud.m_statusEffectListRoot);
        Bounds = _plate;
        _plate.anchorMax = _plate.pivot = _plate.anchorMin = Vector2.one;
        _plate.anchoredPosition = new Vector2(8f, 4f);
        HudShell.CaptionBox(_plate);
        _plate.SetAsFirstSibling();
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
        // The template's own cooldown child is hidden; the power row shows its cooldown as time
        // text instead.
        Transform cooldown = _power.Find("Cooldown");
        if (cooldown != null)
        {
            cooldown.gameObject.SetActive(value: false);
        }
    }

    /// <summary>
    /// Bounds is cleared only while it still points at this plate, so another instance's plate is
    /// left published. Objects are unparented before Destroy because destruction is deferred to the
    /// end of the frame, and detaching removes them from the hierarchy at once.
    /// </summary>
    internal void Clear()
    {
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

    /// <summary>
    /// Does nothing until Init has run and while the power row exists.
    /// </summary>
    private void LateUpdate()
    {
        if (_hud == null || _power == null)
        {
            return;
        }
        // The list moves down as the status caption above it gains lines; the x offset is fixed at
        // -38.
        Vector2 listPos = new Vector2(-38f, -(HudMatchRules.EffectsTop(HudStatus.LineCount) + HudStatus.CaptionExtra + HudLayout.CaptionOffset));
        if (_hud.m_statusEffectListRoot.anchoredPosition != listPos)
        {
            _hud.m_statusEffectListRoot.anchoredPosition = listPos;
        }
        Player localPlayer = Player.m_localPlayer;
        StatusEffect effect = null;
        float cooldown = 0f;
        if (localPlayer != null)
        {
            localPlayer.GetGuardianPowerHUD(out effect, out cooldown);
        }
        HudEffectRows.CopyShown(_draw);
        // When the last shown row is the selected guardian, the row list already shows the power,
        // so the separate power row is suppressed.
        HudEffectRows.Row row = ((_draw.Count > 0 && _draw[_draw.Count - 1].SelectedGuardian) ? _draw[_draw.Count - 1] : null);
        // Extra rows are indexed after the game's own status entries, so they stack below them.
        int rowIndex = _hud.m_statusEffects.Count;
        // Stale keys are collected first and removed afterwards, because a dictionary cannot be
        // changed while its keys are being enumerated. A key is stale when HudEffectRows.Find no
        // longer returns it, not merely when it is absent from this frame's list.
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
        float detailsAbove = 0f;
        // Detail text wraps at the plate-derived width, but never narrower than 240 px.
        float wrap = Mathf.Max(240f, EffectMath.DetailWidth(_plate.sizeDelta.x));
        foreach (HudEffectRows.Row draw in _draw)
        {
            // detailsAbove sums detail heights, so each later row is pushed down by all detail
            // text above it.
            detailsAbove += Draw(draw, rowIndex++, detailsAbove, wrap);
        }
        bool showPower = effect != null && row == null;
        if (_power.gameObject.activeSelf != showPower)
        {
            _power.gameObject.SetActive(showPower);
        }
        // The published count and detail height feed FitPlate's height calculation and other
        // HudShell users.
        HudShell.EffectCount = rowIndex + (showPower ? 1 : 0);
        HudShell.EffectDetails = detailsAbove;
        if (!showPower)
        {
            FitPlate();
            return;
        }
        // The power row takes the next index after all drawn rows, below their accumulated detail
        // text.
        Vector2 powerPos = new Vector2(0f, EffectMath.RowY(rowIndex, detailsAbove));
        if (_power.anchoredPosition != powerPos)
        {
            _power.anchoredPosition = powerPos;
        }
        if (_powerIcon.sprite != effect.m_icon)
        {
            _powerIcon.sprite = effect.m_icon;
        }
        // Only the alpha is forced to 1; the icon's tint colour is kept.
        Color color = _powerIcon.color;
        color.a = 1f;
        if (_powerIcon.color != color)
        {
            _powerIcon.color = color;
        }
        Color timeColor = ((cooldown <= 0f) ? Theme.Good : HudShell.EffectTimerColour);
        if (_powerTime.color != timeColor)
        {
            _powerTime.color = timeColor;
        }
        // The name is localized and re-measured only when the effect changes, not every frame.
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
        // The cooldown is rounded up to whole seconds, so 12.3 s shows as 13 and the text is
        // rebuilt only once per second. Zero or less shows the localized ready text.
        int seconds = ((cooldown > 0f) ? Mathf.CeilToInt(cooldown) : 0);
        if (seconds != _shownCooldownSecs)
        {
            _shownCooldownSecs = seconds;
            _powerTime.text = ((seconds > 0) ? StatusEffect.GetTimeString(cooldown, false, false) : Localization.instance.Localize("$hud_ready"));
        }
        // Added after the count is published, so the plate height includes the power row's tooltip
        // text.
        HudShell.EffectDetails += DrawDetail(_powerView, Localization.instance.Localize(effect.GetTooltipString() ?? ""), wrap);
        FitPlate();
    }

    /// <summary>
    /// Every visible entry is measured and all are laid out at the widest row's width, so rows line
    /// up. Each entry is expected to have Name and TimeText children, as the template provides.
    /// </summary>
    private void FitPlate()
    {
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
        float width = 0f;
        foreach (RectTransform entry in entries)
        {
            TMP_Text nameText = entry.Find("Name").GetComponent<TMP_Text>();
            TMP_Text timeText = entry.Find("TimeText").GetComponent<TMP_Text>();
            width = Mathf.Max(width, EffectMath.RowWidth(nameText.preferredWidth, timeText.gameObject.activeSelf ? timeText.preferredWidth : 0f));
        }
        // Any detail text widens the plate to at least 280 px.
        width = Mathf.Max(width, (HudShell.EffectDetails > 0f) ? 280f : 0f);
        foreach (RectTransform entry in entries)
        {
            LayoutRow(entry, width);
        }
        // A zero height hides the plate entirely; otherwise it gets 16 px of horizontal padding
        // beyond the row width.
        float height = HudGlassRules.EffectsHeight(HudShell.EffectCount, HudShell.EffectDetails);
        if (_plate.gameObject.activeSelf != height > 0f)
        {
            _plate.gameObject.SetActive(height > 0f);
        }
        _plate.sizeDelta = new Vector2(width + 16f, height);
    }

    /// <summary>
    /// Rows are 32 px tall. The icon x is measured from the row's centre, so a 200 px row puts it
    /// at -84, 16 px in from the left edge.
    /// </summary>
    private static void LayoutRow(RectTransform entry, float width)
    {
        Vector2 size = new Vector2(width, 32f);
        if (entry.sizeDelta != size)
        {
            entry.sizeDelta = size;
        }
        RectTransform icon = entry.Find("Icon") as RectTransform;
        RectTransform slot = entry.Find("CyriBex.Slot") as RectTransform;
        Vector2 iconPos = new Vector2((0f - width) * 0.5f + 16f, 0f);
        if (icon.anchoredPosition != iconPos)
        {
            icon.anchoredPosition = iconPos;
        }
        if (slot != null && slot.anchoredPosition != iconPos)
        {
            slot.anchoredPosition = iconPos;
        }
        // The cooldown overlay is re-anchored to the centre so the icon's x offset places it
        // exactly over the icon.
        RectTransform cooldown = entry.Find("Cooldown") as RectTransform;
        if (cooldown != null)
        {
            Vector2 center = new Vector2(0.5f, 0.5f);
            cooldown.pivot = center;
            cooldown.anchorMax = center;
            cooldown.anchorMin = center;
            cooldown.anchoredPosition = iconPos;
        }
        TMP_Text timeText = entry.Find("TimeText").GetComponent<TMP_Text>();
        float timeWidth = (timeText.gameObject.activeSelf ? timeText.preferredWidth : 0f);
        float x = (0f - width) * 0.5f + EffectMath.TimeLeft;
        PlaceText(timeText, x, timeWidth);
        // The name starts after the time text, using its measured width, or 0 when the time text
        // is hidden.
        PlaceText(entry.Find("Name").GetComponent<TMP_Text>(), (0f - width) * 0.5f + EffectMath.NameLeft(timeWidth));
    }

    /// <summary>
    /// The left-middle pivot makes x the text's left edge. A width of zero or less falls back to
    /// the text's preferred width.
    /// </summary>
    private static void PlaceText(TMP_Text text, float x, float width = 0f)
    {
        RectTransform rect = text.rectTransform;
        rect.pivot = new Vector2(0f, 0.5f);
        Vector2 pos = new Vector2(x, 0f);
        if (rect.anchoredPosition != pos)
        {
            rect.anchoredPosition = pos;
        }
        Vector2 size = new Vector2((width > 0f) ? width : text.preferredWidth, 32f);
        if (rect.sizeDelta != size)
        {
            rect.sizeDelta = size;
        }
        text.alignment = TextAlignmentOptions.Left;
    }

    /// <summary>
    /// Returns the row's detail height, which the caller adds to the offset of every later row.
    /// </summary>
    private float Draw(HudEffectRows.Row row, int index, float above, float wrap)
    {
        // A view is rebuilt when it is missing or its rect has been destroyed.
        if (!_rows.TryGetValue(row.Key, out var view) || view.Rect == null)
        {
            RectTransform entry = Object.Instantiate(_hud.m_statusEffectTemplate, _hud.m_statusEffectListRoot);
            entry.name = "CyriBex.Effect." + row.Key;
            HudShell.EffectSlot(entry, out var _);
            Transform cooldown = entry.Find("Cooldown");
            if (cooldown != null)
            {
                cooldown.gameObject.SetActive(value: false);
            }
            view = new EffectView
            {
                Rect = entry,
                Name = entry.Find("Name").GetComponent<TMP_Text>(),
                Icon = entry.Find("Icon").GetComponent<Image>(),
                Time = entry.Find("TimeText").GetComponent<TMP_Text>()
            };
            _rows[row.Key] = view;
        }
        if (!view.Rect.gameObject.activeSelf)
        {
            view.Rect.gameObject.SetActive(value: true);
        }
        Vector2 pos = new Vector2(0f, EffectMath.RowY(index, above));
        if (view.Rect.anchoredPosition != pos)
        {
            view.Rect.anchoredPosition = pos;
        }
        // Named forces a width measurement the first time, even when the template text already
        // matches the row name.
        if (!view.Named || view.Name.text != row.Name)
        {
            view.Named = true;
            if (view.Name.text != row.Name)
            {
                view.Name.text = row.Name;
            }
            float preferredWidth = view.Name.preferredWidth;
            if (view.Name.rectTransform.rect.width != preferredWidth)
            {
                view.Name.rectTransform.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, preferredWidth);
            }
        }
        if (view.Icon.sprite != row.Icon)
        {
            view.Icon.sprite = row.Icon;
        }
        if (view.Icon.color != Color.white)
        {
            view.Icon.color = Color.white;
        }
        if (!view.Time.gameObject.activeSelf)
        {
            view.Time.gameObject.SetActive(value: true);
        }
        if (view.Time.text != row.Time)
        {
            view.Time.text = row.Time;
        }
        Color color = HudEffectBoard.ToneColor(row.Tone);
        if (view.Time.color != color)
        {
            view.Time.color = color;
        }
        return DrawDetail(view, row.Detail, wrap);
    }

    /// <summary>
    /// Returns the vertical space the detail text adds below the row, and 0 when there is no
    /// detail.
    /// </summary>
    private static float DrawDetail(EffectView view, string detail, float wrap)
    {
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
            // Created on first use, anchored to the row's top-right corner and 34 px down, just
            // under the 32 px row.
            TextMeshProUGUI text = HudText.Create(view.Rect, "CyriBex.Detail", "");
            text.fontSize = EffectMath.DetailSize;
            text.color = Theme.HudDim;
            text.alignment = TextAlignmentOptions.TopLeft;
            text.textWrappingMode = TextWrappingModes.Normal;
            text.overflowMode = TextOverflowModes.Overflow;
            text.raycastTarget = false;
            HudText.Shadow(text);
            RectTransform rect = text.rectTransform;
            rect.anchorMax = rect.pivot = rect.anchorMin = Vector2.one;
            rect.anchoredPosition = new Vector2(0f, -34f);
            view.Detail = text;
        }
        if (!view.Detail.gameObject.activeSelf)
        {
            view.Detail.gameObject.SetActive(true);
        }
        // Measurement is skipped when both the text and the wrap width match the last call, and
        // the cached height is returned instead.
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
        // The height is measured at the wrap width with no height limit, then rounded up for the
        // rect.
        y = view.Detail.GetPreferredValues(detail, wrap, 0f).y;
        view.Detail.rectTransform.sizeDelta = new Vector2(wrap, Mathf.Ceil(y));
        view.DetailExtra = EffectMath.DetailExtra(y);
        return view.DetailExtra;
    }

    /// <summary>
    /// Holds one row's cached parts and the last detail measurement.
    /// </summary>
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

        /// <summary>
        /// Starts at -1, a width wrap never takes because it is at least 240, so the first detail
        /// is always measured.
        /// </summary>
        public float DetailWidth = -1f;
    }
}
