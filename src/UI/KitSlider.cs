using System;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI;

public class KitSlider : MonoBehaviour
{
    // Editorial treatment: the other Kit controls keep their framed bars, but a slider reads as
    // an instrument scale. The element has no frame at all: a hairline track with an accent fill
    // and a squared cursor. Nothing is boxed merely for being interactive.
    private const float DimOpacity = 0.45f;

    // Narrower than framed bars, and no longer fixed: the readout is part of the control, so it
    // could be clipped when widened dialogs give the host more room. SizeValue() widens the
    // control to fit whichever readout will appear (value or ZeroLabel), so the string is
    // visible whatever the dialog width.
    private const float Width = 220f;
    private const float MinTrackWidth = 100f;
    private Control _slider;
    private LayoutElement _size;
    private HorizontalLayoutGroup _layout;
    private RoundedBox _bar;
    private Image _fill;
    private RoundedBox _handle;
    private TextMeshProUGUI _value;
    private LayoutElement _valueSize;
    private float _min, _max, _step;
    private bool _interactable = true;
    private bool _locked;
    private string _unit;
    private bool _forcedFocus;
    private string _zero;
    private readonly SliderDrag _drag = new();
    public Action<float> OnChanged;
    public bool Live;

    public string Unit
    {
        get => _unit;
        set
        {
            // Equal values skip the text measuring in SizeValue.
            if (_unit == value) return;
            _unit = value;
            SizeValue();
            ShowValue();
        }
    }
    public string ZeroLabel
    {
        get => _zero;
        set
        {
            if (_zero == value) return;
            _zero = value;
            SizeValue();
            ShowValue();
        }
    }

    public float Value
    {
        get => _slider.value;
        set
        {
            var snapped = SliderMath.Snap(value, _min, _max, _step);
            // The drag state decides whether an outside assignment reaches the display. This
            // setter never raises OnChanged.
            if (_drag.AcceptRefresh(snapped))
                SetDisplayValue(snapped);
        }
    }
    public bool Interactable
    {
        get => _slider.interactable;
        set
        {
            // The requested state is kept apart from the effective one, so clearing Locked
            // restores it.
            _interactable = value;
            ApplyInteractability();
        }
    }
    /// <summary>
    /// Shown dimmed and read-only, independently of Interactable.
    /// </summary>
    public bool Locked
    {
        get => _locked;
        set
        {
            _locked = value;
            ApplyInteractability();
        }
    }

    private void ApplyInteractability()
    {
        // Locked wins over Interactable. The Interactable getter returns this combined state, so
        // setting it to true while locked still reads back false.
        _slider.interactable = _interactable && !_locked;
        if (!_slider.interactable)
            CancelDrag();
        Paint();
    }

    internal static KitSlider Create(Transform parent, float min, float max, float value, float step, Action<float> onChanged)
    {
        var go = new GameObject("CyriBex.Slider", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var kit = go.AddComponent<KitSlider>();
        // Reversed bounds are swapped, so (10, 0) gives a range of 0 to 10.
        kit._min = Math.Min(min, max);
        kit._max = Math.Max(min, max);
        kit._step = step;
        kit._size = go.AddComponent<LayoutElement>();
        kit._layout = go.AddComponent<HorizontalLayoutGroup>();
        kit._layout.childAlignment = TextAnchor.MiddleRight;
        kit._layout.childControlWidth = true;
        kit._layout.childControlHeight = true;
        kit._layout.childForceExpandWidth = false;
        kit._layout.childForceExpandHeight = false;

        // The track is as tall as the control itself. Its thin bar and the handle are inset
        // within it, meaning that the whole row is the drag target rather than one fiddly sliver.
        var track = new GameObject("Track", typeof(RectTransform));
        track.transform.SetParent(go.transform, false);
        var trackSize = track.AddComponent<LayoutElement>();
        trackSize.flexibleWidth = 1;
        trackSize.preferredHeight = 24;
        trackSize.minHeight = 24;
        // Alpha 0 hides the track graphic, but it stays a raycast target, so the whole 24-high row
        // takes the pointer.
        var trackGraphic = track.AddComponent<Image>();
        trackGraphic.color = new Color(0f, 0f, 0f, 0);

        var bar = new GameObject("Bar", typeof(RectTransform));
        bar.transform.SetParent(track.transform, false);
        var barRect = (RectTransform)bar.transform;
        barRect.anchorMin = new Vector2(0, 0.5f);
        barRect.anchorMax = new Vector2(1, 0.5f);
        barRect.sizeDelta = new Vector2(0, 4);
        // Rounded like the other bars in the kit.
        kit._bar = RoundedBox.Attach(bar, false);
        kit._bar.Fill.raycastTarget = false;
        kit._bar.BorderOverride = 1f;
        kit._bar.RadiusOverride = 2f;

        var fill = new GameObject("Fill", typeof(RectTransform));
        fill.transform.SetParent(bar.transform, false);
        kit._fill = fill.AddComponent<Image>();
        kit._fill.type = Image.Type.Sliced;
        kit._fill.raycastTarget = false;
        var fillRect = (RectTransform)fill.transform;
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;

        var area = new GameObject("Handle Area", typeof(RectTransform));
        area.transform.SetParent(track.transform, false);
        var areaRect = (RectTransform)area.transform;
        areaRect.anchorMin = Vector2.zero;
        areaRect.anchorMax = Vector2.one;
        areaRect.offsetMin = new Vector2(1.5f, 0);
        areaRect.offsetMax = new Vector2(-1.5f, 0);

        // Sized within the area rather than filling it: anchored to its full width, a solid
        // handle would cover the whole bar, as was seen in practice.
        var handle = new GameObject("Handle", typeof(RectTransform));
        handle.transform.SetParent(area.transform, false);
        var handleRect = (RectTransform)handle.transform;
        handleRect.sizeDelta = new Vector2(24, 0);
        handle.AddComponent<Image>().color = Color.clear;

        // A bordered cursor filling the control would read as a divider between two columns,
        // which is what the surrounding frames were doing. A slim one carries the thumb's
        // grabbability: by padding in, but without the competing horizontal line.
        var cursor = new GameObject("Cursor", typeof(RectTransform));
        cursor.transform.SetParent(handle.transform, false);
        var cursorRect = (RectTransform)cursor.transform;
        cursorRect.anchorMin = cursorRect.anchorMax = new Vector2(0.5f, 0.5f);
        cursorRect.sizeDelta = new Vector2(3, 14);
        kit._handle = RoundedBox.Attach(cursor, false);
        kit._handle.Fill.raycastTarget = false;
        kit._handle.BorderOverride = 1f;
        kit._handle.RadiusOverride = 0f;

        kit._slider = track.AddComponent<Control>();
        kit._slider.Owner = kit;
        kit._slider.transition = Selectable.Transition.None;
        kit._slider.targetGraphic = trackGraphic;
        kit._slider.fillRect = fillRect;
        kit._slider.handleRect = handleRect;
        kit._slider.direction = Slider.Direction.LeftToRight;
        kit._slider.minValue = kit._min;
        kit._slider.maxValue = kit._max;
        // wholeNumbers is set only for a step of about 1. Any other step, such as 2 or 0.25,
        // relies on SliderMath.Snap.
        kit._slider.wholeNumbers = step >= 1f && Math.Abs(step - 1f) < 0.0001f;
        kit._slider.value = SliderMath.Snap(value, kit._min, kit._max, step);
        kit._slider.onValueChanged.AddListener(kit.Changed);

        kit._value = Text.Create(go.transform, "Value");
        kit._value.alignment = TextAlignmentOptions.Right;
        kit._valueSize = kit._value.gameObject.AddComponent<LayoutElement>();
        kit.OnChanged = onChanged;
        kit.Restyle();
        kit.ShowValue();
        return kit;
    }

    private void Changed(float v)
    {
        var snapped = SliderMath.Snap(v, _min, _max, _step);
        SetDisplayValue(snapped);
        // While a drag is held and Live is off, changes only repaint the readout. The final value
        // is reported once, from OnPointerUp or CancelDrag through _drag.End.
        if (_drag.Active && !Live) return;
        OnChanged?.Invoke(snapped);
    }

    private void SetDisplayValue(float value)
    {
        // SetValueWithoutNotify keeps onValueChanged from firing, so Changed is not re-entered and
        // OnChanged is not raised for values set in code.
        _slider.SetValueWithoutNotify(value);
        ShowValue();
    }

    private void CancelDrag()
    {
        if (!_drag.Active) return;
        // The value left by the drag is passed in, and the drag state returns the value to show.
        // OnChanged fires only when it reports a change.
        var changed = _drag.End(_slider.value, _slider.interactable, out var restored);
        SetDisplayValue(restored);
        if (changed) OnChanged?.Invoke(restored);
    }

    private void ShowValue()
    {
        if (_value != null)
            _value.text = SliderMath.Label(_slider.value, _step, _unit, _zero);
    }

    // Wide enough for both readouts, and that widens the control, not the value alone: the
    // container sells its size from its own preferred width, which is what clipped the value.
    private void SizeValue()
    {
        if (_value == null) return;
        var width = SliderMath.ValueBoxWidth(_min, _max, _step, _unit, _zero,
            label => _value.GetPreferredValues(label).x);
        _valueSize.minWidth = _valueSize.preferredWidth = width;
        // The track keeps at least 100 plus the 10 spacing. For example, a 130-wide readout gives
        // max(220, 240) = 240.
        _size.minWidth = _size.preferredWidth = Math.Max(Width, MinTrackWidth + 10f + width);
    }

    private void OnEnable()
    {
        // Only enabled sliders follow theme changes. The Restyle call catches up on any change
        // missed while disabled.
        Theme.Changed += Restyle;
        Restyle();
    }
    private void OnDisable()
    {
        Theme.Changed -= Restyle;
        // A disabled slider gets no pointer-up, so an open drag is ended here.
        CancelDrag();
    }

    private void OnApplicationFocus(bool focused)
    {
        // Losing application focus ends the drag the same way.
        if (!focused) CancelDrag();
    }

    internal class Control : Slider
    {
        public KitSlider Owner;
        public bool Focused { get; private set; }
        public bool Highlighted { get; private set; }

        public override void OnPointerDown(PointerEventData e)
        {
            // Only the left button starts a drag, and only when the drag state accepts this
            // pointer. A rejected press skips the base call, so the value does not jump.
            if (e.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable() ||
                !Owner._drag.Begin(e.pointerId, value)) return;
            base.OnPointerDown(e);
        }

        public override void OnDrag(PointerEventData e)
        {
            // Drags from any pointer other than the owning one are ignored.
            if (Owner._drag.Owns(e.pointerId)) base.OnDrag(e);
        }

        public override void OnPointerUp(PointerEventData e)
        {
            base.OnPointerUp(e);
            if (e.button != PointerEventData.InputButton.Left || !Owner._drag.Owns(e.pointerId))
                return;
            // Interactability is checked again at release, because it may have changed mid-drag.
            var interactable = IsActive() && IsInteractable();
            if (Owner._drag.End(value, interactable, out var restored))
                Owner.OnChanged?.Invoke(restored);
            else
                Owner.SetDisplayValue(restored);
        }

        public override void OnMove(AxisEventData e)
        {
            // Gamepad moves are ignored while a pointer drag is active.
            if (Owner != null && Owner._drag.Active) return;
            if (e != null && IsActive() && IsInteractable() && Owner != null &&
                (e.moveDir == MoveDirection.Left || e.moveDir == MoveDirection.Right))
            {
                // Assigning value raises onValueChanged, so Changed snaps the result and reports
                // it at once. Left steps by -1, right by +1.
                value = PadNavigationRules.Step(
                    value,
                    minValue,
                    maxValue,
                    Owner._step,
                    e.moveDir == MoveDirection.Left ? -1 : 1);
                return;
            }
            base.OnMove(e);
        }

        /// <summary>
        /// The base transition is not called, since transition is None. The state is only recorded,
        /// and Paint draws it. Selected also counts as highlighted.
        /// </summary>
        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            Focused = state == SelectionState.Selected;
            Highlighted = state == SelectionState.Highlighted ||
                state == SelectionState.Pressed || Focused;
            if (Owner != null) Owner.Paint();
        }
    }

    private void Restyle()
    {
        // AddComponent runs OnEnable before Create has assigned the fields. This guard skips that
        // first call.
        if (_slider == null) return;
        _size.flexibleWidth = 0;
        _size.preferredHeight = Theme.ControlHeight - 8;
        _layout.spacing = 10;
        Theme.StyleText(_value, TextRole.Body);
        SizeValue();
        _fill.sprite = Shapes.Fill(2f);
        Paint();
        _bar.Refresh();
        _handle.Refresh();
    }

    // Colour states follow rather than drive the widget's own transitions: the track has
    // none (bright proportional shapes would read as live state rather than filter state),
    // but the handle carries the focus cue. The bar stays quiet; the cursor shows feedback.
    private void Paint()
    {
        // Paint can be reached from state transitions and setters before Create has built every
        // part.
        if (_bar == null || _slider == null || _value == null) return;
        var unavailable = _locked || !_slider.interactable;
        var opacity = unavailable ? DimOpacity : 1f;
        _bar.Fill.color = Parts.Fade(Theme.Track, opacity);
        // No rim: at this size a Highlight-coloured edge outlined the whole bar in the
        // accent in-game, indistinguishable from a focused control. The plain track is
        // legible without it.
        _bar.Border.color = new Color(0f, 0f, 0f, 0);
        _fill.color = Parts.Fade(Theme.Accent, opacity);
        // The accent cursor marks focus or hover. A dimmed slider never shows it.
        var focused = !unavailable && (_forcedFocus || _slider.Highlighted);
        _handle.Fill.color = Parts.Fade(focused ? Theme.Accent : Theme.Text, opacity);
        _handle.Border.color = new Color(0f, 0f, 0f, 0);
        _value.color = unavailable ? Theme.Faint : Theme.Text;
    }
}
