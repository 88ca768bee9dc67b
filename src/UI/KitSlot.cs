/*
 * Two code-built widgets on Unity UI and TextMeshPro: a square selectable item slot and a
 * label/value stat row. KitSlot.Create builds the slot's child graphics. Each setter stores a flag
 * or value and calls Show, which recomputes every element's visibility and colour from those
 * fields and the current Theme. Click, submit and selection events pass through FocusRules before
 * reaching OnClick, and pointer or focus changes feed a SlotPreviewState that LateUpdate keeps
 * current. KitStat renders either one rich-text line or, in column mode, a separate right-aligned
 * value text, and Place sets the row's LayoutElement height from the measured width. Both widgets
 * follow Theme.Changed only while enabled.
 */
using System;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// Square item cell that shows an icon, count, quality stars, durability bar, worn and lock
    /// marks, or an empty glyph and caption when it has no icon.
    /// </summary>
    public sealed class KitSlot : Selectable, IPointerClickHandler, ISubmitHandler
    {
        /// <summary>
        /// Fixed at creation; it sets side, corner radius, icon size and glyph lift, whether the
        /// caption shows, and the durability fill width.
        /// </summary>
        SlotSize _slotSize;
        Image _fill, _ring, _icon, _worn, _lock, _durTrack, _durFill, _star, _starEdge, _emptyGlyph;
        TextMeshProUGUI _number, _count, _stars, _name;
        /// <summary>
        /// _pointer records whether the pointer is over the slot; together with _focused it drives
        /// the preview.
        /// </summary>
        bool _chosen, _dimmed, _hit, _isWorn, _locked, _focused, _pointer;
        float? _durability;
        bool _danger;
        /// <summary>
        /// Last state reported through DoStateTransition; Show only uses it to tint the fill of
        /// danger slots.
        /// </summary>
        SelectionState _state;
        public Action OnClick;
        public Action<bool> OnHover;
        public Action<bool> OnFocus;
        public Func<bool, KitSlot> GamepadVerticalFocus { internal get; set; }
        public bool Focused { get { return _focused; } }
        readonly SlotPreviewState _preview = new SlotPreviewState();
        /// <summary>
        /// A slot with neither OnClick nor OnHover can fail IsInteractable, and then it never takes
        /// selection.
        /// </summary>
        public void Focus() { if (IsInteractable()) Select(); }
        public override bool IsInteractable()
        { return FocusRules.Takes(base.IsInteractable(), OnClick != null || OnHover != null); }
        public SlotSize Size { get { return _slotSize; } }
        public bool Danger { get { return _danger; } set {
            if (_danger == value) return; _danger = value;
            // An unchanged value returns early. Danger centres a larger empty glyph (28, no lift);
            // otherwise it returns to the 20-unit, size-dependent lift that Create uses.
            Centre((RectTransform)_emptyGlyph.transform, value ? 28 : 20, value ? 0 : SlotMath.EmptyGlyphLift(_slotSize));
            Show(); } }
        /// <summary>
        /// Setting null switches Show to the empty look: the icon, worn mark and durability bar
        /// hide, and the glyph or caption can appear.
        /// </summary>
        public Sprite Icon { get { return _icon.sprite; } set { _icon.sprite = value; Show(); } }
        public string Number { get { return _number.text; } set { _number.text = value ?? ""; } }
        public void BindSockets(ItemDrop.ItemData item) { ItemSlots.BindSockets((RectTransform)transform, item); }
        public int Count { set { _count.text = SlotMath.Count(value); } }
        /// <summary>
        /// Star graphics appear only when SlotMath.Stars returns non-empty text for this quality.
        /// </summary>
        public int Quality { set {
            _stars.text = SlotMath.Stars(value);
            _star.enabled = _starEdge.enabled = _stars.text.Length > 0; } }
        public float? Durability { get { return _durability; } set { _durability = value; Show(); } }
        public bool Worn { get { return _isWorn; } set { _isWorn = value; Show(); } }
        public bool Locked { get { return _locked; } set { _locked = value; Show(); } }
        public bool Chosen { get { return _chosen; } set { _chosen = value; Show(); } }
        public bool Dimmed { get { return _dimmed; } set { _dimmed = value; Show(); } }
        public bool Hit { get { return _hit; } set { _hit = value; Show(); } }
        /// <summary>
        /// A null or empty glyph clears the sprite, so Show hides the empty glyph; the caption
        /// shows only on sizes that allow it and while there is no icon.
        /// </summary>
        public void SetEmpty(string glyph, string name) { _emptyGlyph.sprite = string.IsNullOrEmpty(glyph) ? null : Glyphs.Get(glyph); _name.text = SectionMath.Caption(name); Show(); }
        /// <summary>
        /// Resets content and state flags but leaves Danger, Number, the empty glyph and the
        /// caption as they were.
        /// </summary>
        public void Clear() { BindSockets(null); _icon.sprite = null; _count.text = _stars.text = ""; _star.enabled = _starEdge.enabled = false;
            _durability = null; _isWorn = _locked = _chosen = _dimmed = _hit = false; Show(); }
        internal static KitSlot Create(Transform parent, SlotSize size)
        {
            // Children are added in this order and Unity UI draws later siblings on top, so the
            // ring created last sits over everything and the fill on the root sits under
            // everything.
            var rt = Parts.Rect("CyriBex.Slot", parent); var d = rt.gameObject.AddComponent<KitSlot>();
            // Transition is None because DoStateTransition is overridden and Show sets all colours
            // itself.
            d.transition = Transition.None; d._slotSize = size;
            float side = SlotMath.Side(size), radius = SlotMath.Radius(size);
            Parts.Size(rt.gameObject, side, side);
rt.sizeDelta = new Vector2(side, side);
            d._fill = rt.gameObject.AddComponent<Image>(); d._fill.sprite = Shapes.Fill(radius); d._fill.type = Image.Type.Sliced;
            d._emptyGlyph = Parts.Flat("EmptyGlyph", rt); Centre(d._emptyGlyph.rectTransform, 20, SlotMath.EmptyGlyphLift(size));
            d._name = Text.Create(rt, "Name"); d._name.alignment = TextAlignmentOptions.Bottom; d._name.overflowMode = TextOverflowModes.Ellipsis;
            // Caption strip stretched along the bottom edge, 16 high and 5 above it, ellipsised
            // when too long.
            var nameRT = d._name.rectTransform; nameRT.anchorMin = Vector2.zero; nameRT.anchorMax = new Vector2(1, 0); nameRT.pivot = new Vector2(0.5f, 0); nameRT.anchoredPosition = new Vector2(0, 5); nameRT.sizeDelta = new Vector2(0, 16);
            d._icon = Parts.Flat("Icon", rt); d._icon.preserveAspect = true; Centre(d._icon.rectTransform, SlotMath.Icon(size), 0);
            // The worn mark's anchors cover a fraction Leg/Grid of the slot from its top-left
            // corner on both axes, with zero offsets, so it scales with the slot.
            d._worn = Parts.Flat("Worn", rt); var wornRT = d._worn.rectTransform; const float wornWidth = EquipMark.Leg / EquipMark.Grid;
            wornRT.anchorMin = new Vector2(0, 1 - wornWidth); wornRT.anchorMax = new Vector2(wornWidth, 1); wornRT.offsetMin = wornRT.offsetMax = Vector2.zero;
            d._worn.sprite = Shapes.Corner(radius, EquipMark.Leg); d._worn.type = Image.Type.Simple;
            d._durTrack = Parts.Round("Durability", rt, 1);
            var durRT = d._durTrack.rectTransform; durRT.anchorMin = Vector2.zero; durRT.anchorMax = new Vector2(1, 0); durRT.pivot = new Vector2(0.5f, 0);
            // Track spans the bottom edge 6 units in from each side, from y 3 to 5, so it is 2
            // units tall; Show sets the width of the fill child.
            durRT.offsetMin = new Vector2(6, 3); durRT.offsetMax = new Vector2(-6, 5);
            d._durFill = Parts.Round("Fill", durRT, 1);
            // 9x9 lock glyph placed 4 units in from the bottom-left corner.
            d._lock = Parts.Flat("Lock", rt); d._lock.sprite = Glyphs.Get("lock"); Corner(d._lock.rectTransform, 0, 0, 4, 4, 9, 9);
            d._number = Text.Create(rt, "Number"); d._number.alignment = TextAlignmentOptions.TopLeft; Corner(d._number.rectTransform, 0, 1, 5, -3, side - 10, 13);
            d._count = Text.Create(rt, "Count"); d._count.alignment = TextAlignmentOptions.BottomRight; Corner(d._count.rectTransform, 1, 0, -5, 3, side - 10, 14);
            // The star outline, the solid star and the quality number share the top-right corner;
            // the number is shifted down by QualityNumberDrop so that it sits on the star.
            float starSize = SlotMath.QualityStar(side);
        d._starEdge = Parts.Flat("StarEdge", rt); d._starEdge.sprite = Glyphs.Get("staredge"); d._starEdge.enabled = false; Corner(d._starEdge.rectTransform, 1, 1, -1, -1, starSize, starSize);
            d._star=Parts.Flat("Star",rt);d._star.sprite=Glyphs.Get("starsolid");d._star.enabled=false;Corner(d._star.rectTransform,1,1,-1,-1,starSize,starSize);
            d._stars = Text.Create(rt, "Stars"); d._stars.alignment = TextAlignmentOptions.Center; Corner(d._stars.rectTransform, 1, 1, -1, -1 - SlotMath.QualityNumberDrop(starSize), starSize, starSize);
            d._ring = RoundedBox.Ring(rt, "CyriBex.Border"); d._ring.sprite = Shapes.Ring(radius, 1);
            // AddComponent already ran OnEnable, and so Restyle, while _fill was still null, which
            // the guard turned into a no-op; this call is the first real styling.
            d.targetGraphic = d._fill; d.Restyle();
            return d;
        }
        static void Centre(RectTransform rt, float size, float lift) { rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f); rt.anchoredPosition = new Vector2(0, lift); rt.sizeDelta = new Vector2(size, size); }
        /// <summary>
        /// Anchors and pivot go to the same corner, so x and y are offsets from it; for example
        /// (1,1,-1,-1) places the element 1 unit inside the top-right corner.
        /// </summary>
        static void Corner(RectTransform rt, float ax, float ay, float x, float y, float w, float h)
        { rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(ax, ay); rt.anchoredPosition = new Vector2(x, y); rt.sizeDelta = new Vector2(w, h); }
        /// <summary>
        /// Only the left button fires; right and middle clicks are ignored.
        /// </summary>
        public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Fire(); }
        public void OnSubmit(BaseEventData e) { Fire(); }
        /// <summary>
        /// Uses base.IsInteractable and passes the OnClick check separately, so a hover-only slot
        /// can take focus without firing.
        /// </summary>
        void Fire() { if (FocusRules.Fires(IsActive() && base.IsInteractable(), OnClick != null)) OnClick(); }
        public override void OnPointerEnter(PointerEventData e) { base.OnPointerEnter(e); _pointer = true; Preview(); }
        public override void OnPointerExit(PointerEventData e) { base.OnPointerExit(e); _pointer = false; Preview(); }
        public override void OnSelect(BaseEventData e) { base.OnSelect(e); SetFocus(true); }
        public override void OnDeselect(BaseEventData e) { base.OnDeselect(e); SetFocus(false); }
        void SetFocus(bool on)
        {
            // On an inactive slot the preview and the focus and pointer flags are cleared without
            // raising OnFocus.
            if (!isActiveAndEnabled || !gameObject.activeInHierarchy) { ClearPreview(); return; }
            if (_focused == on) return;
            _focused = on;
            // Show runs before Preview so the ring already reflects the new focus when the preview
            // updates.
            Show();
            Preview();
            if (isActiveAndEnabled && gameObject.activeInHierarchy && OnFocus != null) OnFocus(on);
        }
        /// <summary>
        /// Restyling on enable picks up theme changes made while the slot was disabled and
        /// unsubscribed.
        /// </summary>
        protected override void OnEnable() { base.OnEnable(); Theme.Changed += Restyle; Restyle(); }
        /// <summary>
        /// The preview is cleared on disable so it does not stay up for a hidden slot.
        /// </summary>
        protected override void OnDisable() { Theme.Changed -= Restyle; ClearPreview(); base.OnDisable(); }
        /// <summary>
        /// Replaces Selectable's built-in colour transition: it records the state and redraws.
        /// </summary>
        protected override void DoStateTransition(SelectionState state, bool instant) { _state = state; Show(); }
        void ClearPreview()
        {
            // Clears focus without calling OnFocus(false), so listeners are not told about this
            // reset.
            _pointer = _focused = false;
            _preview.Disable();
        }
        void Preview()
        {
            if (!isActiveAndEnabled || !gameObject.activeInHierarchy) { ClearPreview(); return; }
            _preview.Update(true, IsInteractable(), _pointer, _focused, OnHover);
        }
        void LateUpdate()
        {
            // Skipped on frames where NavigationRules reports no work. Otherwise a slot that
            // stopped being interactable, for example because its callbacks were removed, drops
            // focus before the preview refreshes.
            if (!NavigationRules.SlotNeedsFrame(OnClick != null || OnHover != null, _focused, _preview.Showing)) return;
            if (!IsInteractable()) SetFocus(false);
            Preview();
        }
        void Restyle()
        {
            // Does nothing until Create has built the children.
            if (_fill == null) return;
            Theme.StyleText(_number, TextRole.Slot); Theme.StyleText(_count, TextRole.Count); Theme.StyleText(_stars, TextRole.Quality); Theme.StyleText(_name, TextRole.Slot);
            Show();
        }
        void Show()
        {
            if (_fill == null) return;
            bool has = _icon.sprite != null;
            float alpha = SlotMath.ContentAlpha(_dimmed);
            Color fill = _danger ? Theme.Danger : Theme.Slot;
            // Only danger slots react to selection state: highlighted moves 15% toward Heading,
            // and pressed moves 20% toward OnAccent.
            if (_danger && _state == SelectionState.Highlighted) fill = Color.Lerp(fill, Theme.Heading, 0.15f);
            if (_danger && _state == SelectionState.Pressed) fill = Color.Lerp(fill, Theme.OnAccent, 0.2f);
            _fill.color = fill;
            // FocusRules.Edge picks a single ring style from the chosen, hit and focused flags;
            // only Hit and Chosen have their own colours.
            switch (FocusRules.Edge(_chosen, _hit, _focused))
            {
                case SlotEdge.Hit: _ring.color = Theme.Soft(Theme.Heading, 0.4f); break;
                case SlotEdge.Chosen: _ring.color = Theme.Accent; break;
                default: _ring.color = _danger ? Theme.OnAccent : Theme.Line; break;
            }
            _icon.enabled = has; _icon.color = new Color(1f, 1f, 1f, alpha);
            _emptyGlyph.enabled = !has && _emptyGlyph.sprite != null; _emptyGlyph.color = _danger ? Theme.OnAccent : Theme.Soft(Theme.Heading, 0.2f);
            _name.enabled = !has && SlotMath.ShowsName(_slotSize) && _name.text.Length > 0;
            _name.color = Theme.Faint; _number.color = Theme.TextDim; _count.color = Parts.Fade(Theme.Text, alpha);
            _star.color = Theme.Accent; _starEdge.color = Theme.OnAccent; _stars.color = Theme.OnAccent;
            // Auto-sizing is off, and the quality number's size is derived from the star's
            // laid-out width.
            _stars.enableAutoSizing = false; _stars.fontSize = SlotMath.QualityNumberSize(((RectTransform)_star.transform).rect.width);
            _worn.enabled = has && _isWorn; _worn.color = Theme.Worn;
            // The lock shows whether or not the slot holds an item.
            _lock.enabled = _locked; _lock.color = Theme.TextDim;
            // The bar needs both an icon and a durability value accepted by
            // SlotMath.ShowsDurability; when it is hidden, the colour and width steps below are
            // skipped.
            bool bar = has && SlotMath.ShowsDurability(_durability);
            _durTrack.enabled = _durFill.enabled = bar;
            if (!bar) return;
            _durTrack.color = Theme.Track; _durFill.color = SlotMath.Low(_durability.Value) ? Theme.Bad : Theme.Good;
            // Fill width comes from SlotMath.DurabilityFill for this size, at height 2 to match
            // the track.
            Parts.Left(_durFill.rectTransform, 0, SlotMath.DurabilityFill(_slotSize, _durability.Value), 2);
        }
    }
    /// <summary>
    /// Row showing a label with a value, optionally with a baseline or difference, and a hover
    /// highlight shown while OnHover has listeners.
    /// </summary>
    public sealed class KitStat : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        TextMeshProUGUI _text; Image _hover;
        /// <summary>
        /// Last inputs are cached so Set can skip restyles when nothing changed.
        /// </summary>
        string _label, _value, _baseline; StatMath.Tone _tone; Color? _baselineColor;
        bool _over, _singleLine, _columns, _difference; TextMeshProUGUI _valueText;
        /// <summary>
        /// -1 marks a stale width, which forces Place to remeasure, and a stale theme version,
        /// which forces text restyling.
        /// </summary>
        float _measuredWidth = -1f, _rightInset, _leftInset, _bottomInset; int _themeVersion = -1;
        public Action<bool> OnHover;
        public RectTransform Rect { get { return (RectTransform)transform; } }
        public bool SingleLine { get { return _singleLine; }
            // Single-line mode stops wrapping, adds an ellipsis and fixes the height at 25; the
            // width is marked stale so Place recalculates.
            set { if (_singleLine == value) return; _singleLine = value;
                _text.textWrappingMode = value ? TextWrappingModes.NoWrap : TextWrappingModes.Normal;
                _text.overflowMode = value ? TextOverflowModes.Ellipsis : TextOverflowModes.Overflow;
                _measuredWidth = -1f; Place(); } }

        public float RightInset { get { return _rightInset; }
            // Negative insets are clamped to 0, and an unchanged value returns early.
            set { value = Mathf.Max(0f, value); if (_rightInset == value) return; _rightInset = value; Inset(); } }

        public float LeftInset { get { return _leftInset; }
            set { value = Mathf.Max(0f, value); if (_leftInset == value) return; _leftInset = value; Inset(); } }

        public float BottomInset { get { return _bottomInset; }
            set { value = Mathf.Max(0f, value); if (_bottomInset == value) return; _bottomInset = value; Inset(); } }

        /// <summary>
        /// Applies the insets to both texts. In difference mode Place then moves the label's right
        /// edge and the value's left edge further in.
        /// </summary>
        void Inset()
        {
            var shift = new Vector2(_leftInset, _bottomInset);
            var trim = new Vector2(-_rightInset, 0);
            _text.rectTransform.offsetMin = shift; _text.rectTransform.offsetMax = trim;
            if (_valueText != null) { _valueText.rectTransform.offsetMin = shift; _valueText.rectTransform.offsetMax = trim; }
            _measuredWidth = -1f; Place();
        }

        public bool Columns { get { return _columns; }
            // The value text is created the first time columns turn on and is only hidden
            // afterwards. Turning columns on or off forces SingleLine true and a full restyle,
            // since the label's text role changes.
            set { if (_columns == value) return; _columns = value;
                if (value && _valueText == null)
                {
                    _valueText = Text.Create(Rect, "Value"); _valueText.alignment = TextAlignmentOptions.MidlineRight;
                    _valueText.richText = true; _valueText.raycastTarget = false;
                    _valueText.textWrappingMode = TextWrappingModes.NoWrap; _valueText.overflowMode = TextOverflowModes.Ellipsis;
                    Parts.Stretch(_valueText.rectTransform); _valueText.rectTransform.offsetMax = new Vector2(-_rightInset, 0);
                }
                if (_valueText != null) _valueText.gameObject.SetActive(value);
                _themeVersion = -1; SingleLine = true; Restyle(); } }

        internal static KitStat Create(Transform parent, string label, string value)
        {
            var rt = Parts.Rect("CyriBex.Stat", parent); var d = rt.gameObject.AddComponent<KitStat>();
            // Row is 25 high, and an Image on the root is the hover highlight that Paint colours.
            Parts.Size(rt.gameObject, 0, 25); d._hover = rt.gameObject.AddComponent<Image>(); d._label = label; d._value = value;
            d._text = Text.Create(rt, "Line"); d._text.alignment = TextAlignmentOptions.MidlineLeft; d._text.richText = true;
            d._text.textWrappingMode = TextWrappingModes.Normal; Parts.Stretch(d._text.rectTransform); d.Restyle(); return d;
        }

        // The tone colours the value; an explicit colour colours the baseline.
        public void Set(string value, string baseline = null, StatMath.Tone tone = StatMath.Tone.Plain, Color? baselineColor = null)
        { Set(value, baseline, tone, baselineColor, false); }

        /// <summary>
        /// Difference mode always switches the row to columns first.
        /// </summary>
        public void SetDifference(string value, string difference = null, StatMath.Tone tone = StatMath.Tone.Plain)
        { Columns = true; Set(value, difference, tone, null, true); }

        void Set(string value, string baseline, StatMath.Tone tone, Color? baselineColor, bool difference)
        {
            // Comparing the theme version means a repeated Set still restyles after a theme
            // change.
            if (_value == value && _baseline == baseline && _tone == tone
                && _baselineColor == baselineColor && _difference == difference && _themeVersion == Theme.Version) return;
            _difference = difference; _value = value; _baseline = baseline; _tone = tone; _baselineColor = baselineColor; Restyle();
        }
        /// <summary>
        /// A null label reads back as an empty string.
        /// </summary>
        public string Label { get { return _label ?? ""; } set { if (_label == value) return; _label = value; Restyle(); } }
        public void OnPointerEnter(PointerEventData e) { Hover(true); } public void OnPointerExit(PointerEventData e) { Hover(false); }
        /// <summary>
        /// Repeated enter or exit events with no change are ignored.
        /// </summary>
        void Hover(bool on) { if (_over == on) return; _over = on; Paint(); if (OnHover != null) OnHover(on); }
        void OnEnable() { Theme.Changed += Restyle; Restyle(); }
        /// <summary>
        /// Clears a lingering hover so neither the highlight nor the listener's hover state
        /// outlives the disabled row.
        /// </summary>
        void OnDisable() { Theme.Changed -= Restyle; if (_over) Hover(false); }
        /// <summary>
        /// Size changes re-run Place, which does nothing when the usable width has not changed.
        /// </summary>
        void OnRectTransformDimensionsChange() { if (_text != null) Place(); }
        void Restyle()
        {
            if (_text == null) return;
            // Fonts are restyled only when the theme version moved; the colours and text below are
            // refreshed on every call.
            if (_themeVersion != Theme.Version)
            {
                Theme.StyleText(_text, _columns ? TextRole.Meta : TextRole.List);
                if (_valueText != null) Theme.StyleText(_valueText, TextRole.List);
                _themeVersion = Theme.Version; _measuredWidth = -1f;
            }
            // Up uses Good, Down uses Bad, and any other tone uses StatValue.
            var toneColor = _tone == StatMath.Tone.Up ? Theme.Good : _tone == StatMath.Tone.Down ? Theme.Bad : Theme.StatValue;
            if (_columns)
            {
                string label = StatMath.ColumnLabel(_label);
                if (_text.text != label) _text.text = label;
                // The label is dimmed when a value is present and shown at full Text colour when
                // the value is blank.
                _text.color = string.IsNullOrWhiteSpace(_value) ? Theme.Text : Theme.TextDim;
                string marked = _difference
                    ? StatMath.DifferenceValue(_value, _baseline,
                        "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(toneColor), Theme.TextSize(TextRole.Meta))
                    : StatMath.ColumnValue(_value, _baseline,
                        "#" + ColorUtility.ToHtmlStringRGB(_baselineColor ?? Theme.TextDim));
                if (_valueText.text != marked) _valueText.text = marked;
                // In difference mode the base colour stays Text when the tone is Plain or a
                // difference string is given; otherwise the whole value takes the tone colour.
                _valueText.color = _difference && (_tone == StatMath.Tone.Plain || !string.IsNullOrEmpty(_baseline)) ? Theme.Text : toneColor;
                // Difference markup can change the value's width, so the column split is always
                // remeasured.
                if (_difference) _measuredWidth = -1f;
                Paint(); Place(); return;
            }
            string line = TypographyRules.StatLine(_label, _value, _baseline,
                "#" + UnityEngine.ColorUtility.ToHtmlStringRGB(toneColor),
                "#" + ColorUtility.ToHtmlStringRGB(_baselineColor ?? Theme.TextDim));
            // Width is only marked stale when the line actually changed, which avoids remeasuring
            // wrapped text.
            if (_text.text != line) { _text.text = line; _measuredWidth = -1f; }
            Paint(); Place();
        }
        void Paint() { _hover.color = _over && OnHover != null ? Theme.Raised : Color.clear; }
        void Place()
        {
            // A width under 1 means the row is not laid out yet; an unchanged width needs no work.
            float width = Rect.rect.width - _rightInset - _leftInset;
            if (width < 1f) return; if (_measuredWidth == width) return; _measuredWidth = width;
            if (_difference && _valueText != null)
            {
                // The value column is its text width plus 5, capped at 70% of the row: at width
                // 200, a 60-wide value takes 65, and a 180-wide value is capped at 140.
                float marked = Mathf.Min(Parts.Width(_valueText) + 5f, width * 0.7f);
                _text.rectTransform.offsetMax = new Vector2(-_rightInset - marked, 0);
                _valueText.rectTransform.offsetMin = new Vector2(_leftInset + width - marked, _bottomInset);
            }
            // Multi-line rows take the wrapped text's preferred height at this width, but never
            // less than 25.
            float height = _singleLine ? 25 : Mathf.Max(25, _text.GetPreferredValues(_text.text, width, 0).y);
            var layout = GetComponent<UnityEngine.UI.LayoutElement>(); if (layout.preferredHeight != height) layout.preferredHeight = height;
        }
    }
}
