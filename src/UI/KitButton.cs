/*
 * Two themed, keyboard-usable Unity UI controls built on Selectable: a button with optional glyph,
 * progress and toggle look, and a chip segment with an optional count. Each is assembled in code
 * by its static Create, which attaches a rounded box, a row layout and TextMeshPro text, then
 * calls Restyle. Restyle works out sizes, radii and text styles and ends by calling Paint, which
 * only sets colors. While enabled, each control listens to Theme.Changed so a theme switch re-runs
 * Restyle. Selectable state changes are caught in DoStateTransition and passed to Paint, and left
 * clicks and submit both go through Fire, which calls OnClick only when the control is active and
 * interactable.
 */
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    public class KitButton : Selectable, IPointerClickHandler, ISubmitHandler
    {
        /// <summary>
        /// The five looks Paint chooses between; Current maps the Selectable state to one of them
        /// unless _forced holds a value.
        /// </summary>
        internal enum ButtonVisual
        {
            Normal,
            Hover,
            Pressed,
            Focus,
            Disabled
        }

        RoundedBox _box;
        Image _ring;
        TextMeshProUGUI _label;
        Image _glyph;
        HorizontalLayoutGroup _layout;
        LayoutElement _size;
        SelectionState _state;
        /// <summary>
        /// _sized records that Size was set explicitly, which turns off Restyle's compact fallback
        /// inside a KitRow; _fixedGlyphLayout means _layout has been destroyed.
        /// </summary>
        bool _primary, _quietPrimary, _on, _ghost, _square, _fit, _sized, _fixedGlyphLayout;
        float _fixedWidth, _fixedHeight, _glyphSize;
        ButtonSize _buttonSize;
        KitProgress _progress;
        KitHoverName _hoverName;
        /// <summary>
        /// When this has a value, Current returns it whatever the selection state is.
        /// </summary>
        ButtonVisual? _forced;
        public System.Action OnClick;

        /// <summary>
        /// Disabling the layout before Destroy keeps it from arranging children until Unity removes
        /// it at the end of the frame. From then on Restyle centers the glyph by its anchors and no
        /// longer touches _layout. Nothing here clears the flag again.
        /// </summary>
        internal void UseFixedGlyphLayout()
        {
            _fixedGlyphLayout = true;
            _layout.enabled = false;
            Destroy(_layout);
            Restyle();
        }

        // Drops the accent fill from the primary look, keeping the accent outline.
        public bool QuietPrimary
        {
            get => _quietPrimary;
            // The equality check skips a repaint when the value is unchanged; the same guard
            // appears in the other setters that call Paint or Restyle.
            set { if (_quietPrimary == value) return; _quietPrimary = value; Paint(); }
        }

        public string HoverName
        {
            // Reads as an empty string until a hover name has been set.
            get => _hoverName != null ? _hoverName.Name : "";
            // The returned instance is kept so that disabling, clicking or becoming disabled can
            // hide it.
            set => _hoverName = KitHoverName.Set(this, value);
        }

        // Toggle state: on shows the soft accent treatment.
        public bool On
        {
            get => _on;
            set { if (_on == value) return; _on = value; Paint(); }
        }

        public bool Selected
        {
            get => _on;
            // Goes through On, so Paint runs only when the value actually changes.
            set => On = value;
        }

        // Role for the centered label. Null derives it from the button size.
        TextRole? _labelRole;
        /// <summary>
        /// A role change needs Restyle rather than Paint because it changes the text style, not
        /// only the color.
        /// </summary>
        public TextRole? LabelRole { get => _labelRole; set { if (_labelRole == value) return; _labelRole = value; Restyle(); } }

        public string Label
        {
            get => _label.text;
            // An empty label is deactivated so the row layout leaves out its width and spacing, as
            // with a glyph-only button.
            set { _label.text = value; _label.gameObject.SetActive(!string.IsNullOrEmpty(value)); Restyle(); }
        }

        public bool Interactable
        {
            get => interactable;
            // Setting Selectable.interactable triggers a state transition, so the Disabled look is
            // painted through DoStateTransition.
            set => interactable = value;
        }

        public ButtonSize Size
        {
            get => _buttonSize;
            // An explicit size also sets _fit, so a sized button hugs its content; setting Fit to
            // false afterwards undoes only that part.
            set { _buttonSize = value; _sized = true; _fit = true; Restyle(); }
        }

        public bool Compact
        {
            get => _buttonSize == ButtonSize.Compact;
            // Setting false picks Default, not whatever size was set before Compact.
            set => Size = value ? ButtonSize.Compact : ButtonSize.Default;
        }

        // Width equal to height for a single-glyph toolbar button.
        public bool Square
        {
            get => _square;
            set { _square = value; Restyle(); }
        }

        // Transparent resting fill, shown only on hover, for dense toolbars.
        public bool Ghost
        {
            get => _ghost;
            set { _ghost = value; Paint(); }
        }

        // Hugs its content instead of stretching to share a row's width.
        public bool Fit
        {
            get => _fit;
            set { _fit = value; Restyle(); }
        }

        public float FixedWidth
        {
            get => _fixedWidth;
            // Zero or less means no override, because Restyle only uses values above 0.
            set { if (_fixedWidth == value) return; _fixedWidth = value; Restyle(); }
        }

        public float FixedHeight
        {
            get => _fixedHeight;
            set { if (_fixedHeight == value) return; _fixedHeight = value; Restyle(); }
        }

        public float GlyphSize
        {
            get => _glyphSize;
            // Zero falls back to ButtonMath.Glyph in both sizing paths of Restyle.
            set { if (_glyphSize == value) return; _glyphSize = value; Restyle(); }
        }

        bool _glyphUsesTextColor;
        public bool GlyphUsesTextColor
        {
            get => _glyphUsesTextColor;
            // When true the glyph takes the label color instead of the separate glyph color that
            // Colors returns.
            set { if (_glyphUsesTextColor == value) return; _glyphUsesTextColor = value; Paint(); }
        }

        // Named atlas glyph before the label, empty to clear.
        public string Glyph
        {
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    if (_glyph != null) _glyph.gameObject.SetActive(false);
                }
                else
                {
                    // The glyph image is created once on first use and afterwards is only shown,
                    // hidden or given a new sprite.
                    if (_glyph == null)
                    {
                        _glyph = Parts.Flat("Glyph", transform);
                        // Taking the label's sibling index pushes the label one place later, so
                        // the row lays out the glyph first.
                        _glyph.transform.SetSiblingIndex(_label.transform.GetSiblingIndex());
                    }
                    _glyph.gameObject.SetActive(true);
                    _glyph.sprite = Glyphs.Get(value);
                }
                Restyle();
            }
        }

        // Progress of an action in flight. Null stops it, otherwise a 0..1 fraction.
        public void SetProgress(float? fraction)
        {
            // Working is captured before any change so Paint runs only when the working state
            // flips.
            bool was = Working;
            if (!fraction.HasValue)
            {
                // Stopping while idle does nothing.
                if (!was) return;
                if (_progress != null) _progress.gameObject.SetActive(false);
            }
            else
            {
                if (_progress == null)
                    _progress = KitProgress.Create(transform, KitProgress.Kind.InButton);
                if (!_progress.gameObject.activeSelf) _progress.gameObject.SetActive(true);
                _progress.Set(fraction.Value);
                if (was) return; // already working, the colors are unchanged
            }
            // Reached only when work starts or stops, switching between the working palette and
            // the state palette.
            Paint();
        }

        /// <summary>
        /// Working is defined by the progress bar being active, with no separate flag.
        /// </summary>
        bool Working => _progress != null && _progress.gameObject.activeSelf;

        // A themed, keyboard-activatable button: Normal resting fill with a hairline
        // border, the accent fill reserved for the single primary action.
        internal static KitButton Create(Transform parent, string label, System.Action onClick, bool primary)
        {
            var go = new GameObject("CyriBex.Button", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var button = go.AddComponent<KitButton>();
            // With no Selectable transition, Unity does not tint targetGraphic; all colors come
            // from Paint.
            button.transition = Transition.None;
            button.OnClick = onClick;
            button._primary = primary;
            button._box = RoundedBox.Attach(go);
            // A one-pixel outline.
            button._box.BorderOverride = 1f;
            // The focus ring starts hidden, and the 2-pixel offsets on each side place it just
            // outside the box, matching the Ring(Radius + 2, 2) sprite that Restyle assigns.
            button._ring = RoundedBox.Ring(go.transform, "Focus");
            button._ring.enabled = false;
            var halo = button._ring.transform as RectTransform;
            halo.offsetMin = new Vector2(-2, -2);
            halo.offsetMax = new Vector2(2, 2);
            button.targetGraphic = button._box.Fill;
            button._size = go.AddComponent<LayoutElement>();
            // The spacing passed here is 0; Restyle sets the real padding and spacing from the
            // size.
            button._layout = Parts.Row(go, 0, TextAnchor.MiddleCenter);
            button._label = Text.Create(go.transform, "Label", label);
            button._label.alignment = TextAlignmentOptions.Center;
            button._label.gameObject.SetActive(!string.IsNullOrEmpty(label));
            // If AddComponent ran OnEnable at once, Restyle returned early because _box was still
            // null, so the first real styling happens here.
            button.Restyle();
            return button;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // Recolors and re-sizes the button on a live theme change.
            Theme.Changed += Restyle;
            Restyle();
        }

        protected override void OnDisable()
        {
            if (_hoverName != null) _hoverName.Hide();
            // Removing the handler balances the one added in OnEnable, so each enable adds exactly
            // one subscription.
            Theme.Changed -= Restyle;
            base.OnDisable();
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            // The base method is not called; the state is stored for Current and the instant flag
            // is ignored.
            _state = state;
            if (state == SelectionState.Disabled && _hoverName != null) _hoverName.Hide();
            Paint();
        }

        // Left-button press.
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            KitNavigation.PointerClicked(this);
            Fire();
        }

        /// <summary>
        /// Submit takes the same path as a click but has no button check.
        /// </summary>
        public void OnSubmit(BaseEventData e) => Fire();

        void Fire()
        {
            // The hover name is hidden even when the click is then ignored.
            if (_hoverName != null) _hoverName.Hide();
            if (IsActive() && IsInteractable() && OnClick != null)
                OnClick();
        }

        void Restyle()
        {
            // Guards calls that arrive before Create has finished, such as OnEnable during
            // AddComponent or a Theme.Changed event.
            if (_box == null || _label == null) return;
            // Inside a row with no explicit size, step down to the compact scale.
            bool inRow = !_sized && GetComponentInParent<KitRow>() != null;
            var size = inRow ? ButtonSize.Compact : _buttonSize;
            // An explicit height wins over the size scale; FixedHeight 28 gives a minimum and
            // preferred height of 28 at any size.
            float height = _fixedHeight > 0 ? _fixedHeight : ButtonMath.Height(size);
            _size.minHeight = _size.preferredHeight = height;
            if (_glyph != null)
            {
                float glyph = _glyphSize > 0 ? _glyphSize : ButtonMath.Glyph;
                Parts.Size(_glyph.gameObject, glyph, glyph);
            }
            // A square button has no side padding, so its content centers in a height-by-height
            // box.
            int pad = _square ? 0 : Mathf.RoundToInt(ButtonMath.PadX(size));
            if (!_fixedGlyphLayout)
            {
                Parts.Pad(_layout, pad, pad, 0, 0);
                _layout.spacing = ButtonMath.Gap(size);
            }
            else if (_glyph != null)
            {
                var rect = _glyph.rectTransform;
                rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.anchoredPosition = Vector2.zero;
                rect.sizeDelta = Vector2.one * (_glyphSize > 0 ? _glyphSize : ButtonMath.Glyph);
            }
            // Width precedence is fixed width, then square (width equals the computed height),
            // then fit, then the default width.
            if (_fixedWidth > 0)
            {
                _size.minWidth = _size.preferredWidth = _fixedWidth;
                _size.flexibleWidth = 0;
            }
            else if (_square)
            {
                _size.minWidth = _size.preferredWidth = height;
                _size.flexibleWidth = 0;
            }
            else if (_fit)
            {
                // A width of -1 hugs the label plus side padding.
                _size.minWidth = _size.preferredWidth = -1;
                _size.flexibleWidth = 0;
            }
            else
            {
                // Inside a row a fixed narrow width, elsewhere stretch to share the width.
                _size.minWidth = -1;
                _size.preferredWidth = inRow ? ButtonMath.RowWidth : ButtonMath.LegacyWidth;
                _size.flexibleWidth = inRow ? 0 : 1;
            }
            // The radius is re-read on every Restyle so a theme change reshapes the box and the
            // ring.
            _box.RadiusOverride = Theme.Radius;
            // The keyboard-focus halo: a heavy ring just outside the border.
            _ring.sprite = Shapes.Ring(Theme.Radius + 2, 2);
            _label.font = Theme.BodyFont;
            // An explicit role wins; otherwise Compact uses List and every other size uses Body.
            Theme.StyleText(_label, _labelRole ?? (size == ButtonSize.Compact ? TextRole.List : TextRole.Body));
            // Without an explicit role, a large button reads at the theme size.
            if (!_labelRole.HasValue && size == ButtonSize.Large)
                _label.fontSize = Theme.FontSize;
            // Paint runs before _box.Refresh, so the refresh sees the new colors.
            Paint();
            _box.Refresh();
        }

        ButtonVisual Current()
        {
            // Any state not listed, including Normal, maps to ButtonVisual.Normal.
            if (_forced.HasValue) return _forced.Value;
            switch (_state)
            {
                case SelectionState.Highlighted: return ButtonVisual.Hover;
                case SelectionState.Pressed:     return ButtonVisual.Pressed;
                case SelectionState.Selected:    return ButtonVisual.Focus;
                case SelectionState.Disabled:    return ButtonVisual.Disabled;
                default:                         return ButtonVisual.Normal;
            }
        }

        // The button's color decision as one testable function. `working` wins over
        // the state visual.
        internal static void Colors(bool primary, bool on, bool ghost, bool working, ButtonVisual visual,
            out Color fill, out Color text, out Color border, out Color glyph, out Color highlight, out bool ring)
        {
            Color clear = new Color(0, 0, 0, 0);
            // The base palette is chosen first, and primary takes precedence over on. A primary
            // ghost button still gets the accent fill.
            fill = ghost ? clear : Theme.Raised;
            text = Theme.Text;
            border = Theme.Border;
            glyph = Theme.TextDim;
            if (primary) { fill = Theme.Accent; border = Theme.Accent; text = glyph = Theme.OnAccent; }
            else if (on) { fill = Theme.AccentSoft; border = Theme.Accent; glyph = Theme.Accent; }
            // Working skips every state adjustment, Disabled included, so a disabled button in
            // progress keeps a clear fill with an accent border.
            if (working) { fill = clear; border = Theme.Accent; text = Theme.Text; glyph = Theme.TextDim; }
            else switch (visual)
            {
                case ButtonVisual.Hover:
                    // The hover fill moves 25% of the way from the accent toward the heading
                    // color; an on button keeps its soft accent fill.
                    if (primary) fill = border = Color.Lerp(Theme.Accent, Theme.Heading, 0.25f);
                    else if (!on) fill = Theme.Track;
                    break;
                case ButtonVisual.Pressed:
                    if (primary) fill = border = Color.Lerp(Theme.Accent, Theme.OnAccent, 0.2f);
                    else if (!on) fill = Theme.Border;
                    break;
                case ButtonVisual.Disabled:
                    // Disabled clears the fill and dims the text and glyph whatever primary, on or
                    // ghost say.
                    fill = clear; border = Theme.Line; text = glyph = Theme.Faint;
                    break;
            }
            // The keyboard-focus highlight is the accent.
            highlight = Theme.Accent;
            // Focus changes only the ring; since this is set after the working branch, a focused
            // working button still shows the ring.
            ring = visual == ButtonVisual.Focus;
        }

        void Paint()
        {
            if (_box == null || _label == null) return;
            var visual = Current();
            // A quiet primary is passed in as not primary, so it gets the plain or on palette.
            Colors(_primary && !_quietPrimary, _on, _ghost, Working, visual, out var fill, out var text, out var border, out var glyph, out var highlight, out bool ring);
            // Quiet primary uses the plain fill but keeps the accent outline.
            if (_primary && _quietPrimary && visual != ButtonVisual.Disabled) border = Theme.Accent;
            _box.Fill.color = fill;
            _box.Border.color = border;
            _label.color = text;
            if (_glyph != null) _glyph.color = _glyphUsesTextColor ? text : glyph;
            _label.outlineWidth = 0; // never the extra-bold outline
            // The ring is recolored and toggled on every paint, so focus shows and hides without a
            // Restyle.
            if (_ring != null) { _ring.color = highlight; _ring.enabled = ring; }
        }
    }

    // Selectable segment: a bordered plate with a label and an optional count.
    public sealed class KitChip : Selectable, IPointerClickHandler, ISubmitHandler
    {
        RoundedBox _box;
        Image _plate;
        Image _stroke;
        TextMeshProUGUI _label;
        TextMeshProUGUI _count;
        SelectionState _state;
        bool _on;
        /// <summary>
        /// These are OR-ed into the hover and focus tests in Paint, but they have no effect while
        /// the chip is disabled.
        /// </summary>
        bool _forceHover, _forceFocus;
        public System.Action OnClick;

        // A read-only summary chip: a dark fill with a grey 2px border.
        bool _readout;
        /// <summary>
        /// There is no equality guard, so every assignment repaints.
        /// </summary>
        public bool Readout { get => _readout; set { _readout = value; Paint(); } }

        public bool On
        {
            get => _on;
            set { if (_on == value) return; _on = value; Paint(); }
        }

        public string Label
        {
            get => _label.text;
            // Null is stored as an empty string, and unlike KitButton the label object is never
            // hidden.
            set => _label.text = value ?? "";
        }

        // Trailing count cue, hidden when empty.
        public void SetCount(int? count)
        {
            // ChipMath.Count turns the count into text; an empty result hides the count text so it
            // takes no room in the row.
            string cue = ChipMath.Count(count);
            _count.text = cue;
            _count.gameObject.SetActive(cue.Length > 0);
        }

        internal static KitChip Create(Transform parent, string label, System.Action onClick)
        {
            var rect = Parts.Rect("CyriBex.Chip", parent);
            var chip = rect.gameObject.AddComponent<KitChip>();
            chip.transition = Transition.None;
            chip.OnClick = onClick;
            chip._box = RoundedBox.Attach(rect.gameObject);
            // The body keeps ChipMath's radius, while the plate and edge sprites follow
            // Theme.Radius in Restyle.
            chip._box.RadiusOverride = ChipMath.Radius;
            chip._box.BorderOverride = ChipMath.Border;
            // A plate and its edge, inset one pixel inside the body.
            chip._plate = Parts.Round("Plate", rect, 6);
            Parts.Ignore(chip._plate.gameObject);
            // The plate and its edge sit one pixel inside the body on every side, so the body
            // border can show around them.
            RoundedBox.Inset(chip._plate.rectTransform, 1);
            chip._stroke = RoundedBox.Ring(rect, "PlateEdge");
            RoundedBox.Inset(chip._stroke.rectTransform, 1);
            chip.targetGraphic = chip._box.Fill;
            Parts.Size(rect.gameObject, 0, ChipMath.Height);
            var row = Parts.Row(rect.gameObject, ChipMath.Gap, TextAnchor.MiddleCenter);
            // The 10-pixel side padding is fixed and does not follow the theme.
            row.padding = new RectOffset(10, 10, 0, 0);
            chip._label = Text.Create(rect, "Label", label ?? "");
            chip._count = Text.Create(rect, "Count", "");
            chip._count.gameObject.SetActive(false);
            // Called for the same reason as in KitButton.Create: an early OnEnable found _box
            // still null.
            chip.Restyle();
            return chip;
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            Theme.Changed += Restyle;
            Restyle();
        }

        protected override void OnDisable()
        {
            Theme.Changed -= Restyle;
            base.OnDisable();
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            // The base method is not called, so the chip is never tinted; the state feeds Paint
            // directly.
            _state = state;
            Paint();
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            KitNavigation.PointerClicked(this);
            Fire();
        }

        // Submit while focused.
        public void OnSubmit(BaseEventData e) => Fire();

        void Fire()
        {
            if (IsActive() && IsInteractable() && OnClick != null)
                OnClick();
        }

        void Restyle()
        {
            // Guards theme events or an early OnEnable that arrive before Create has set the
            // fields.
            if (_box == null || _label == null) return;
            _label.font = _count.font = Theme.BodyFont;
            Theme.StyleText(_label, TextRole.List);
            Theme.StyleText(_count, TextRole.Meta);
            _plate.sprite = Shapes.Fill(Theme.Radius);
            _stroke.sprite = Shapes.Ring(Theme.Radius, 1);
            Paint();
            _box.Refresh();
        }

        // `plate` border lights while on or focused; the body carries the hover and
        // fill colors.
        void Paint()
        {
            if (_box == null || _label == null) return;
            bool disabled = _state == SelectionState.Disabled;
            // Pressed counts as hover, and a disabled chip shows neither hover nor focus.
            bool hover = !disabled && (_forceHover || _state == SelectionState.Highlighted || _state == SelectionState.Pressed);
            bool focus = !disabled && (_forceFocus || _state == SelectionState.Selected);
            var clear = new Color(0, 0, 0, 0);
            // The plate is visible only while the chip is on.
            _plate.enabled = _on;
            _plate.color = Theme.Plate;
            _stroke.enabled = _on || focus;
            // The edge shows when the chip is on or focused, and focus decides its color.
            _stroke.color = focus ? Theme.Text : Theme.PlateBorder;
            // A readout always uses its own dark fill; an on chip keeps the body clear so the
            // plate shows through.
            _box.Fill.color = _readout ? new Color(0.1f, 0.10f, 0.12f, 0.9f)
                : _on ? clear : (hover ? Theme.Raised : clear);
            _box.Border.color = _readout ? new Color(0.5f, 0.5f, 0.5f, 1)
                : disabled ? Theme.Line : _on || focus ? clear : Theme.Border;
            float border = _readout ? 2f : 1f;
            // The box is refreshed only when the width really changes; turning Readout on takes it
            // from 1 to 2.
            if (!UnityEngine.Mathf.Approximately(_box.BorderOverride, border))
            {
                _box.BorderOverride = border;
                _box.Refresh();
            }
            _label.color = _readout ? Theme.Text
                : disabled ? Theme.Faint : _on ? Theme.Heading : (hover || focus ? Theme.Text : Theme.TextDim);
            _count.color = Theme.Faint;
        }
    }
}
