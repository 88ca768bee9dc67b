/*
 * Builds a stepper row of a minus button, a centred value text, a plus button and, when a max
 * label is given, a max button. Every value change goes through Set, which clamps to the current
 * range, redraws through Show and calls OnChanged only for button presses that change the value.
 * The Value setter and SetRange re-clamp without notifying. While enabled, theme changes re-run
 * Restyle, which reapplies the font and text style and then redraws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// Small numeric chooser: decrement, a live value, increment, and an optional maximum. Clamped to its range.
    /// </summary>
    public sealed class KitStepper : MonoBehaviour
    {
        private KitButton _minus;
        private KitButton _plus;
        /// <summary>
        /// Stays null when Create gets a null or empty maxLabel, so MaxVisible and Show both check
        /// it before use.
        /// </summary>
        private KitButton _maxButton;
        private TextMeshProUGUI _text;
        private int _value;
        private int _min;
        private int _max;
        private bool _interactable = true;

        /// <summary>
        /// Called only from the button callbacks, and only when the clamped value differs from the
        /// old one; setting Value in code never fires it.
        /// </summary>
        public Action<int> OnChanged;

        public bool MaxVisible
        {
            get { return _maxButton != null && _maxButton.gameObject.activeSelf; }
            set { if (_maxButton != null) _maxButton.gameObject.SetActive(value); }
        }

        public int Value
        {
            get { return _value; }
            set { Set(value, false); }
        }

        public bool Interactable
        {
            get { return _interactable; }
            set
            {
                _interactable = value;
                Show();
            }
        }

        /// <summary>
        /// A max below min is raised to min, so SetRange(5, 2) leaves a single-value range of 5 to
        /// 5 and re-clamps the current value into it without notifying.
        /// </summary>
        public void SetRange(int min, int max)
        {
            _min = min;
            _max = Math.Max(min, max);
            Set(_value, false);
            Show();
        }

        internal static KitStepper Create(Transform parent, int value, int min, int max, Action<int> onChanged, string maxLabel)
        {
            RectTransform r = Parts.Rect("CyriBex.Stepper", parent);
            KitStepper s = r.gameObject.AddComponent<KitStepper>();
            s.OnChanged = onChanged;
            s._min = min;
            s._max = Math.Max(min, max);
            s._value = StepperMath.Clamp(value, s._min, s._max);

            Parts.Row(r.gameObject, StepperMath.Gap, TextAnchor.MiddleLeft);

            // The lambdas read s._value, s._min and s._max when clicked, so later SetRange calls
            // affect what the buttons step from and to.
            s._minus = Kit.Button(r, null, () => s.Set(StepperMath.Step(s._value, -1, s._min, s._max), true), false);
            s._minus.Glyph = "minus";
            s._minus.HoverName = Lang.T("core.decrease", "Decrease");
            s._minus.Square = true;

            s._text = Text.Create(r, "Value", "");
            s._text.alignment = TextAlignmentOptions.Center;
            Parts.Size(s._text.gameObject, StepperMath.ValueWidth, 0f);

            s._plus = Kit.Button(r, null, () => s.Set(StepperMath.Step(s._value, +1, s._min, s._max), true), false);
            s._plus.Glyph = "plus";
            s._plus.HoverName = Lang.T("core.increase", "Increase");
            s._plus.Square = true;

            if (!string.IsNullOrEmpty(maxLabel))
            {
                // Jumps straight to the upper bound and notifies only if the value was not already
                // there.
                s._maxButton = Kit.Button(r, maxLabel, () => s.Set(s._max, true), false);
                s._maxButton.Fit = true;
            }

            s.Restyle();
            return s;
        }

        private void Set(int value, bool notify)
        {
            value = StepperMath.Clamp(value, _min, _max);
            // The comparison must happen before the assignment; a click that clamps back to the
            // current value leaves changed false and skips OnChanged.
            bool changed = value != _value;
            _value = value;
            Show();
            if (changed && notify && OnChanged != null) OnChanged(_value);
        }

        /// <summary>
        /// AddComponent in Create runs this before _text exists, so Restyle returns early at first;
        /// Create calls Restyle itself once the parts are built.
        /// </summary>
        private void OnEnable()
        {
            Theme.Changed += Restyle;
            Restyle();
        }

        private void OnDisable()
        {
            Theme.Changed -= Restyle;
        }

        private void Restyle()
        {
            if (_text == null) return;
            _text.font = Theme.BodyFont;
            Theme.StyleText(_text, TextRole.List);
            Show();
        }

        private void Show()
        {
            if (_text == null) return;
            // Invariant culture keeps the digits and minus sign the same whatever the user's
            // locale.
            _text.text = _value.ToString(CultureInfo.InvariantCulture);
            _text.color = _interactable ? Theme.Text : Theme.Faint;
            // The enabled state of each button is recomputed from the value on every redraw, and
            // Interactable = false disables all of them regardless of the value.
            _minus.Interactable = _interactable && StepperMath.CanDown(_value, _min);
            _plus.Interactable = _interactable && StepperMath.CanUp(_value, _max);
            if (_maxButton != null) _maxButton.Interactable = _interactable && StepperMath.CanUp(_value, _max);
        }
    }
}
