/*
 * Implements a navigable, clickable list row with several parts: a lead area, a label over either
 * a sub line or a need strip, a right-aligned meta count and a trailing slot. An accent bar for
 * selection, a bottom hairline and a focus ring are layered on top. By default nested layout
 * groups size the row, and LateUpdate grows its height to fit the texts or the slot. After
 * UseFixedLayout those groups are destroyed, and RefreshFixedLayout measures the text only when
 * its inputs change and writes absolute rects itself. Hover, focus, selection and the faint,
 * hairline and bad-sub flags are fields that Paint turns into colours and mark visibility, while
 * Restyle reapplies theme fonts, heights and shapes and then repaints; left clicks and submit both
 * reach OnClick through Fire.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    // One button for every list in the mod: the tech tree, items, NPCs,
    // options. Selected for a persistent "this is the one" (active tab, the open
    // skill); Hairline for the quiet rule a grouped list draws between where the
    // card's edges never show - an edge above every row makes a group read as
    // separate buttons.
    public class KitRow : Selectable, IPointerClickHandler, ISubmitHandler
    {
        Image _bg;
        HorizontalLayoutGroup _layout;
        LayoutElement _size;
        LayoutElement _textSize;
        TextMeshProUGUI _label, _sub, _meta;
        RectTransform _texts;
        HorizontalLayoutGroup _slotLayout;
        bool _hover, _focused, _selected, _hairline, _faint, _subBad;
        Image _bar, _line, _ring;
        LookStamp _look;

        // Fixed grouped rows measure the exact label/need text width, then write
        // one explicit geometry instead of running layout groups.
        bool _fixedLayout;
        float _leadSize, _slotSize;
        /// <summary>
        /// Boxed tuple of everything that affects the measured text heights; RefreshFixedLayout
        /// remeasures only when a freshly built tuple differs from it.
        /// </summary>
        object _fixedMeasure;
        float _labelHeight, _subHeight;
        KitNeedStrip _needs;
        bool _needsShown;
        /// <summary>
        /// Bumped on every SetNeeds, so a new need list forces a remeasure even when label and sub
        /// text are unchanged.
        /// </summary>
        int _needsVersion;

        public Action OnClick;
        public Action<AxisEventData> OnNavigate;
        public Action<bool> OnFocus;
        bool _forced;

        /// <summary>
        /// Needs Create to have run, since it reads the Lead, _texts, Slot and row group that
        /// Create builds.
        /// </summary>
        public void UseFixedLayout(float leadSize, float slotSize)
        {
            _fixedLayout = true; _leadSize = leadSize; _slotSize = slotSize;
            var layouts = new LayoutGroup[] { _layout, Lead.GetComponent<HorizontalLayoutGroup>(),
                _texts.GetComponent<VerticalLayoutGroup>(), _slotLayout };
            // Disabled first because Destroy only takes effect later in the frame; until then the
            // groups would still lay out children over the fixed geometry.
            foreach (var layout in layouts) { layout.enabled = false; Destroy(layout); }
            // Fixed rows place the slot button's glyph by absolute geometry,
            // so it never joins layout rebuilds.
            var button = Slot.GetComponentInChildren<KitButton>(true);
            if (button != null) button.UseFixedGlyphLayout();
            // Restyle now skips padding the destroyed row group and places everything through
            // RefreshFixedLayout.
            Restyle();
        }

        // Up and down go to the owner when it asks, instead of Unity's own navigation.
        public override void OnMove(AxisEventData data)
        {
            // Left and right, and up or down when no OnNavigate is set, keep Selectable's own
            // navigation.
            if (OnNavigate != null && (data.moveDir == MoveDirection.Up || data.moveDir == MoveDirection.Down))
                OnNavigate(data);
            else base.OnMove(data);
        }

        public bool Focused => _focused;
        /// <summary>
        /// Rows that cannot take focus are not selected, so this never moves keyboard focus onto
        /// them.
        /// </summary>
        public void Focus() { if (IsInteractable()) Select(); }
        public override bool IsInteractable() => FocusRules.Takes(base.IsInteractable(), OnClick != null);

        /// <summary>
        /// Selection only repaints: the bar and background change, the size does not.
        /// </summary>
        public bool Selected { get => _selected; set { _selected = value; Paint(); } }

        public RectTransform Lead { get; private set; } // left of the text
        public RectTransform Slot { get; private set; } // right of the text
        internal void ReserveTextFieldLabel()
        {
            // After the first call minWidth is 180, so later calls return here and add no second
            // mask.
            if (_textSize.minWidth > 0) return;
            _textSize.minWidth = _textSize.preferredWidth = 180;
            // The mask clips whatever overflows the reserved width to the row's rect.
            gameObject.AddComponent<RectMask2D>();
        }

        public string Label
        {
            get => _label.text;
            set
            {
                // Identical text skips the fixed-layout refresh and its remeasure.
                if (_label.text == value) return;
                _label.text = value;
                RefreshFixedLayout();
            }
        }
        public bool Hairline { get => _hairline; set { _hairline = value; Restyle(); } }
        public bool Faint { get => _faint; set { _faint = value; Paint(); } }

        public void SetSub(string text, bool bad = false)
        {
            // Plain sub text replaces any need strip, and null or empty text hides the sub line so
            // the row drops to one line.
            if (_needs != null) _needs.gameObject.SetActive(false);
            _needsShown = false;
            _sub.text = text ?? "";
            _sub.gameObject.SetActive(!string.IsNullOrEmpty(text));
            // Restyle is needed because TwoLine, and with it the row height, may have changed.
            _subBad = bad; Restyle();
        }

        public void SetNeeds(System.Collections.Generic.IList<KitNeed> needs, string text, bool bad = false)
        {
            // The strip is used only in fixed layout, where RefreshFixedLayout places it;
            // otherwise the plain text fallback is shown.
            bool rich = _fixedLayout && NeedStripMath.CanShow(needs);
            if (rich)
            {
                // Created on first use under the text stack and reused afterwards.
                if (_needs == null) _needs = KitNeedStrip.Create(_texts);
                _needs.gameObject.SetActive(true);
                _needs.Set(needs, bad);
                _sub.text = ""; _sub.gameObject.SetActive(false);
                _subBad = bad;
            }
            else
            {
                if (_needs != null) _needs.gameObject.SetActive(false);
                _sub.text = text ?? ""; _sub.gameObject.SetActive(!string.IsNullOrEmpty(text));
                _subBad = bad;
            }
            _needsShown = rich;
            _needsVersion++;
            Restyle();
        }
        // Right-edge count: the number that changes on click. Lives in the trailing
        // zone so it doesn't shift the name.
        public string Meta
        {
            get => _meta.text;
            // Null or empty text hides the meta label.
            set { _meta.text = value ?? ""; _meta.gameObject.SetActive(!string.IsNullOrEmpty(value)); }
        }

        /// <summary>
        /// Drives both the height Restyle picks and whether the sub text is measured in fixed
        /// layout.
        /// </summary>
        bool TwoLine => _needsShown || (_sub != null && _sub.gameObject.activeSelf);

        internal static KitRow Create(Transform parent, string label)
        {
            var go = new GameObject("CyriBex.Row", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var row = go.AddComponent<KitRow>();
            // No built-in transition: Paint sets every colour itself from the state fields.
            row.transition = Transition.None;
            row._bg = go.AddComponent<Image>();
            row._bg.type = Image.Type.Sliced;
            row._bg.raycastTarget = true; // the click target, whole width
            // Paint often makes this background fully clear; this keeps that clear mesh from being
            // culled as transparent.
            row._bg.canvasRenderer.cullTransparentMesh = false;
            row.targetGraphic = row._bg;

            row._layout = Parts.Row(go, RowMath.Gap, TextAnchor.MiddleLeft);
            row._size = go.AddComponent<LayoutElement>();

            row.Lead = Parts.Rect("Lead", go.transform);
            Parts.Row(row.Lead.gameObject, 10, TextAnchor.MiddleLeft);

            row._texts = Parts.Rect("Texts", go.transform);
            var stack = row._texts.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.childAlignment = TextAnchor.MiddleLeft;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = true;
            stack.childForceExpandHeight = false;
            row._textSize = row._texts.gameObject.AddComponent<LayoutElement>();
            row._textSize.minWidth = row._textSize.preferredWidth = 0;
            row._textSize.flexibleWidth = 1; // the slot keeps its own width
            row._label = Text.Create(row._texts, "Label", label);
            row._label.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.WrapText(row._label);
            row._sub = Text.Create(row._texts, "Sub", "");
            row._sub.alignment = TextAlignmentOptions.MidlineLeft;
            Kit.WrapText(row._sub);
            row._sub.gameObject.SetActive(false);

            row._meta = Text.Create(go.transform, "Meta", "");
            row._meta.alignment = TextAlignmentOptions.MidlineRight;
            row._meta.gameObject.SetActive(false);

            // Active state: a left accent bar - "this is the one" without painting
            // the selected row like a hover.
            row._bar = Parts.Flat("Selected", go.transform);
            Parts.Ignore(row._bar.gameObject);
            var bar = row._bar.rectTransform;
            bar.anchorMin = new Vector2(0, 0); bar.anchorMax = new Vector2(0, 1);
            // Pinned to the left edge at full height and 3 pixels wide.
            bar.pivot = new Vector2(0, 0.5f); bar.sizeDelta = new Vector2(3, 0);

            // Bottom rule for grouped rows, where the card's edges never show.
            row._line = Parts.Flat("Line", go.transform);
            Parts.Ignore(row._line.gameObject);
            var line = row._line.rectTransform;
            line.anchorMin = Vector2.zero; line.anchorMax = new Vector2(1, 0);
            // Spans the bottom edge at 1 pixel high.
            line.pivot = new Vector2(0.5f, 0); line.sizeDelta = new Vector2(0, 1);

            var slot = new GameObject("Slot", typeof(RectTransform));
            slot.transform.SetParent(go.transform, false);
            row.Slot = (RectTransform)slot.transform;
            row._slotLayout = Parts.Row(slot, 10, TextAnchor.MiddleRight);

            row._ring = RoundedBox.Ring(go.transform, "Focus");
            // Hidden until Paint finds the row both focused and interactable.
            row._ring.enabled = false;

            row.Restyle();
            return row;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Core.Theme.Changed += Restyle;
            PanelLook.Changed += Restyle;
            // Catches look changes missed while disabled; the stamp is checked against PanelLook's
            // version, the one Restyle marks.
            if (_look.Stale(PanelLook.Version)) Restyle();
        }

        protected override void OnDisable()
        {
            Core.Theme.Changed -= Restyle;
            PanelLook.Changed -= Restyle;
            // Clearing hover and focus stops a re-enabled row from coming back lifted;
            // SetFocus(false) still reports the loss to OnFocus if the row had focus.
            _hover = false;
            SetFocus(false);
            base.OnDisable();
        }

        public override void OnPointerEnter(PointerEventData e)
        {
            base.OnPointerEnter(e);
            _hover = true; Paint();
        }
        public override void OnPointerExit(PointerEventData e)
        {
            base.OnPointerExit(e);
            _hover = false; Paint();
        }

        public void OnPointerClick(PointerEventData e)
        {
            // Only the left button fires; right and middle clicks do nothing here.
            if (e.button == PointerEventData.InputButton.Left) Fire();
        }

        public override void OnSelect(BaseEventData e) { base.OnSelect(e); SetFocus(true); }
        public override void OnDeselect(BaseEventData e) { base.OnDeselect(e); SetFocus(false); }
        public void OnSubmit(BaseEventData e) => Fire();

        // Self-guards its inputs (see KitButton.Fire).
        void Fire() { if (FocusRules.Fires(IsActive() && base.IsInteractable(), OnClick != null)) OnClick(); }

        void SetFocus(bool on)
        {
            // Repeated states still repaint but skip OnFocus, which therefore sees only real
            // transitions.
            if (_focused == on) { Paint(); return; }
            _focused = on;
            Paint();
            if (OnFocus != null) OnFocus(on);
        }

        protected override void OnRectTransformDimensionsChange()
        {
            base.OnRectTransformDimensionsChange();
            // Can run while Create is still adding components, hence the _bg check; the fill
            // sprite is rebuilt because its clamped radius depends on the row's size.
            if (_bg != null && isActiveAndEnabled) Refresh();
            RefreshFixedLayout();
        }

        void Restyle()
        {
            if (_bg == null || _label == null) return;
            // Grouped hairline rows pad by the theme spacing, other rows by 10.
            int side = Mathf.RoundToInt(_hairline ? Core.Theme.Spacing : 10);
            // Fixed rows have no row group left to pad.
            if (!_fixedLayout) Parts.Pad(_layout, side, side, 0, 0);
            float height = RowMath.RowHeight(_hairline, TwoLine);
            // Setting min as well as preferred keeps LateUpdate's growth from ever going below
            // this height.
            _size.preferredHeight = _size.minHeight = height;
            _label.font = _sub.font = _meta.font = Core.Theme.BodyFont;
            Core.Theme.StyleText(_label, Core.TextRole.List);
            Core.Theme.StyleText(_sub, Core.TextRole.Meta);
            Core.Theme.StyleText(_meta, Core.TextRole.Meta);
            if (_needs != null) _needs.Restyle();
            // Comes after the text styling, since the fonts and sizes just set change the measured
            // heights.
            RefreshFixedLayout();
            Refresh();
            Paint();
            _look.Mark(PanelLook.Version);
        }

        void Refresh()
        {
            var rect = ((RectTransform)transform).rect;
            // The theme radius is clamped against the row's current width and height before the
            // sprite is fetched.
            _bg.sprite = Shapes.Fill(ShapeMath.ClampRadius(Core.Theme.Radius, rect.width, rect.height));
            if (_ring != null) _ring.sprite = Shapes.Ring(Core.Theme.Radius, 2f);
        }

        void LateUpdate()
        {
            // Fixed rows size themselves in RefreshFixedLayout instead.
            if (_fixedLayout) return;
            // The taller of the texts and the slot decides the height - a tree row
            // with a switch and a two-line name both have to fit.
            float wanted = Mathf.Max(LayoutUtility.GetPreferredHeight(_texts),
                LayoutUtility.GetPreferredHeight(Slot)) + RowMath.Pad;
            // With texts preferring 40 and the slot 24, the row wants 40 plus RowMath.Pad, but
            // never less than minHeight.
            float height = Mathf.Max(_size.minHeight, wanted);
            if (!Mathf.Approximately(_size.preferredHeight, height)) _size.preferredHeight = height;
        }

        void RefreshFixedLayout()
        {
            if (!_fixedLayout || _label == null) return;
            var rect = ((RectTransform)transform).rect;
            int side = Mathf.RoundToInt(_hairline ? Core.Theme.Spacing : 10);
            float textWidth = RowMath.FixedTextWidth(rect.width, _leadSize, _slotSize, side);
            // A zero or negative text width, as before the row has been laid out, leaves the
            // existing geometry in place.
            if (textWidth <= 0) return;
            // Compared by value once boxed, so renaming "Iron" to "Iron ore", a theme version
            // change or a new need list forces a remeasure, while a plain repaint does not.
            var measure = (textWidth, _label.text, TwoLine ? _sub.text : "", Core.Theme.Version, _hairline, _needsVersion);
            if (!object.Equals(measure, _fixedMeasure))
            {
                _fixedMeasure = measure;
                // A fixed width with unlimited height gives the wrapped text's natural height.
                _labelHeight = _label.GetPreferredValues(_label.text, textWidth, float.PositiveInfinity).y;
                _subHeight = _needsShown ? _needs.HeightAt(textWidth)
                    : (TwoLine ? _sub.GetPreferredValues(_sub.text, textWidth, float.PositiveInfinity).y : 0f);
            }
            float desired = RowMath.FixedHeight(_hairline, TwoLine, _labelHeight, _subHeight,
                _slotSize);
            // The new height goes to the layout element; the rects placed below still use this
            // frame's height, with the text heights fitted to it by FixedTextHeights.
            if (_size.preferredHeight != desired) _size.preferredHeight = desired;
            var (labelHeight, subHeight) = RowMath.FixedTextHeights(rect.height, _labelHeight, _subHeight);
            // Lead sits at the side padding and the slot at RowMath's slot left, both square and
            // vertically centred; the text block is centred by its label-plus-sub height.
            FixedRect(Lead, side, RowMath.CenteredTop(rect.height, _leadSize), _leadSize, _leadSize);
            FixedRect(Slot, RowMath.FixedSlotLeft(rect.width, _slotSize, side),
                RowMath.CenteredTop(rect.height, _slotSize), _slotSize, _slotSize);
            FixedRect(_texts, RowMath.FixedTextLeft(_leadSize, side),
                RowMath.CenteredTop(rect.height, labelHeight + subHeight),
                textWidth, labelHeight + subHeight);
            FixedRect(_label.rectTransform, 0, 0, textWidth, labelHeight);
            // The sub line and the need strip share the spot under the label.
            FixedRect(_sub.rectTransform, 0, labelHeight, textWidth, subHeight);
            if (_needsShown) FixedRect(_needs.transform as RectTransform, 0, labelHeight, textWidth, subHeight);
            // Only the first child of Lead and of Slot is sized, to the full square.
            if (Lead.childCount > 0) FixedRect(Lead.GetChild(0) as RectTransform, 0, 0, _leadSize, _leadSize);
            if (Slot.childCount > 0) FixedRect(Slot.GetChild(0) as RectTransform, 0, 0, _slotSize, _slotSize);
        }

        static void FixedRect(RectTransform rect, float left, float top, float width, float height)
        {
            // Top-left anchors and pivot make left/top offsets direct; top is negated because UI y
            // grows upward, so left 10, top 8 becomes anchoredPosition (10, -8).
            var origin = new Vector2(0, 1);
            var position = new Vector2(left, -top);
            var size = new Vector2(width, height);
            // Only values that differ are written, so repeat calls with unchanged geometry leave
            // the transform untouched.
            if (rect.anchorMin != origin) rect.anchorMin = origin;
            if (rect.anchorMax != origin) rect.anchorMax = origin;
            if (rect.pivot != origin) rect.pivot = origin;
            if (rect.anchoredPosition != position) rect.anchoredPosition = position;
            if (rect.sizeDelta != size) rect.sizeDelta = size;
        }

        void Paint()
        {
            if (_bg == null) return;
            var clear = new Color(0, 0, 0, 0);
            // Grouped rows go transparent so a row's button shape stays out of its
            // surface - each group already has its own card.
            _bg.color = _selected ? Core.Theme.AccentSoft
                : FocusRules.Lifts(_hover || _forced, _focused, _hairline) ? Core.Theme.Raised : clear;
            _label.color = _faint ? Core.Theme.Faint : Core.Theme.Text;
            _sub.color = _subBad ? Core.Theme.Bad : Core.Theme.Faint;
            _meta.color = Core.Theme.TextDim;
            // The ring shows only on a focused row that can still be used.
            if (_ring != null) PaintMark(_ring, _focused && IsInteractable(), Core.Theme.Accent);
            if (_bar != null)
            {
                PaintMark(_bar, _selected, Core.Theme.Accent);
                if (_selected) PanelLook.Mark(_bar);
            }
            if (_line != null) PaintMark(_line, _hairline, Core.Theme.Line);
        }

        // The bar's colour comes from PanelLook, so it is left alone here.
        // Fixed rows keep their marks enabled and hide them by alpha instead.
        void PaintMark(Image mark, bool visible, Color color)
        {
            if (!_fixedLayout)
            {
                RebuildSafe.SetEnabled(mark, visible);
                if (mark != _bar) mark.color = color;
                return;
            }
            RebuildSafe.SetEnabled(mark, true);
            // A hidden mark keeps its colour at alpha 0, so it stays enabled but draws nothing. In
            // this branch the bar also gets Accent or clear here, and a selected bar is then
            // handed to PanelLook.Mark by Paint.
            if (!visible) color.a = 0;
            mark.color = color;
        }
    }
}
