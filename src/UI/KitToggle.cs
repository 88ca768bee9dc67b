using System;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// A switch: a rounded track whose knob slides between off and on, with an optional label
    /// after it. Clicks and submit flip it; SetValueWithoutNotify moves it without OnChanged.
    /// Locked shows it dimmed and refuses input, apart from Interactable.
    /// </summary>
    public sealed class KitToggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        Image _track, _knob, _ring;
        TextMeshProUGUI _label;
        SelectionState _state;
        bool _value, _locked;
        // Knob position, 0 off to 1 on; it eases toward the value.
        float _t;
        public Action<bool> OnChanged;

        public bool Value
        {
            get { return _value; }
            set { if (_value == value) return; SetValueWithoutNotify(value); if (OnChanged != null) OnChanged(value); }
        }

        public bool Interactable
        {
            get { return interactable; }
            set { interactable = value; Paint(); }
        }

        public bool Locked
        {
            get { return _locked; }
            set { if (_locked == value) return; _locked = value; Paint(); }
        }

        public void SetValueWithoutNotify(bool value)
        {
            if (_value == value) return;
            _value = value;
            // An inactive switch gets no frames to slide in, so it jumps.
            if (!isActiveAndEnabled) _t = value ? 1f : 0f;
            Place();
            Paint();
        }

        internal static KitToggle Create(Transform parent, string label, bool value, Action<bool> onChanged)
        {
            RectTransform rect = Parts.Rect("CyriBex.Toggle", parent);
            KitToggle toggle = rect.gameObject.AddComponent<KitToggle>();
            toggle.transition = Transition.None;
            toggle._value = value;
            toggle._t = value ? 1f : 0f;
            Parts.Row(rect.gameObject, 8f, TextAnchor.MiddleLeft);
            // Clear but hit, so the whole control takes the pointer.
            Image hit = rect.gameObject.AddComponent<Image>();
            hit.color = new Color(0f, 0f, 0f, 0f);
            toggle.targetGraphic = hit;

            toggle._track = Parts.Flat("Track", rect);
            toggle._track.type = Image.Type.Sliced;
            Parts.Size(toggle._track.gameObject, ToggleMath.Width, ToggleMath.Height);
            toggle._knob = Parts.Flat("Knob", toggle._track.transform);
            toggle._knob.type = Image.Type.Sliced;
            RectTransform knob = toggle._knob.rectTransform;
            knob.anchorMin = knob.anchorMax = knob.pivot = new Vector2(0f, 0.5f);
            knob.sizeDelta = new Vector2(ToggleMath.KnobWidth, ToggleMath.KnobHeight);
            // The focus halo sits 2 outside the track.
            toggle._ring = RoundedBox.Ring(toggle._track.transform, "Focus");
            RectTransform halo = toggle._ring.rectTransform;
            halo.offsetMin = new Vector2(-2f, -2f);
            halo.offsetMax = new Vector2(2f, 2f);

            if (!string.IsNullOrEmpty(label))
            {
                toggle._label = Text.Create(rect, "Label", label);
                toggle._label.alignment = TextAlignmentOptions.MidlineLeft;
            }
            toggle.OnChanged = onChanged;
            toggle.Restyle();
            return toggle;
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
            // A hidden switch rests where its value is.
            _t = _value ? 1f : 0f;
            base.OnDisable();
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            _state = state;
            Paint();
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            KitNavigation.PointerClicked(this);
            Fire();
        }

        public void OnSubmit(BaseEventData e) { Fire(); }

        void Fire()
        {
            if (IsActive() && IsInteractable() && !_locked) Value = !_value;
        }

        void Update()
        {
            float target = _value ? 1f : 0f;
            if (_t == target) return;
            _t = ToggleMath.Step(_t, _value, Time.unscaledDeltaTime);
            Place();
        }

        void Place()
        {
            if (_knob == null) return;
            float x = ToggleMath.KnobX(ToggleMath.Ease(_t), ToggleMath.Width, ToggleMath.KnobWidth, ToggleMath.Inset);
            _knob.rectTransform.anchoredPosition = new Vector2(x, 0f);
        }

        void Restyle()
        {
            // AddComponent runs OnEnable before Create has built the parts.
            if (_knob == null) return;
            _track.sprite = Shapes.Fill(ToggleMath.Radius);
            _knob.sprite = Shapes.Fill(ToggleMath.KnobRadius);
            _ring.sprite = Shapes.Ring(ToggleMath.Radius + 2f, 2f);
            if (_label != null) Theme.StyleText(_label, TextRole.Body);
            Place();
            Paint();
        }

        void Paint()
        {
            if (_knob == null) return;
            bool usable = IsInteractable() && !_locked;
            bool hover = _state == SelectionState.Highlighted || _state == SelectionState.Pressed;
            // A dimmed switch still tells on from off; hover lifts an off track.
            _track.color = !usable ? (_value ? Parts.Fade(Theme.Accent, 0.5f) : Theme.DisabledFill)
                : _value ? Theme.Accent : hover ? Theme.Border : Theme.Track;
            _knob.color = Parts.Fade(_value ? Theme.OnAccent : Theme.TextDim, usable ? 1f : 0.5f);
            // Keyboard focus shows the halo.
            _ring.color = Theme.Accent;
            _ring.enabled = usable && _state == SelectionState.Selected;
            if (_label != null) _label.color = usable ? Theme.Text : Theme.Faint;
        }
    }
}
