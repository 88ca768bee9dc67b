/*
 * Builds a modal dialog on a Kit window panel, with body text, an optional length-limited input
 * and a right-aligned row of buttons in the foot. AddInput sets the limit and the required flag,
 * and wires every edit to Count. Count refreshes the counter text, colour and visibility, and
 * enables or disables the confirm button. Count also runs after each added button and on theme
 * changes. Buttons are reordered through DialogMath each time one is added.
 */
using System;
using System.Collections.Generic;
using GUIFramework;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
    public sealed class KitDialog : MonoBehaviour
    {
        private KitPanel _panel;
        private RectTransform _buttons;
        private KitTextField _input;
        private TextMeshProUGUI _counter;
        private KitButton _confirm;
        private int _max;
        private bool _required;
        private bool _inlineCounter;
        private readonly List<KitButton> _added = new List<KitButton>();
        /// <summary>
        /// This list runs parallel to _added and records whether each button was emphasised.
        /// </summary>
        private readonly List<bool> _primary = new List<bool>();

        public KitPanel Panel
        {
            get { return _panel; }
        }

        public RectTransform Body
        {
            get { return _panel.Content; }
        }

        public KitTextField Input
        {
            get { return _input; }
        }

        public string Value
        {
            get { return _input != null ? _input.Value : null; }
        }

        internal bool NativeDismissal { get; set; }

        internal static KitDialog Create(string title, float width)
        {
            KitPanel panel = Kit.Window(title, width, 1f);
            KitDialog d = panel.gameObject.AddComponent<KitDialog>();
            d._panel = panel;

            RectTransform foot = panel.Foot;
            RectTransform space = Parts.Rect("Space", foot);
            // The flexible spacer pushes the button row to the right end of the foot.
            space.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            d._buttons = Parts.Rect("Buttons", foot);
            Parts.Row(d._buttons.gameObject, DialogMath.ButtonGap, TextAnchor.MiddleRight);
            return d;
        }

        public TextMeshProUGUI AddText(string text, bool dim = false)
        {
            TextMeshProUGUI label = Text.Create(Body, "Text", text ?? "");
            label.textWrappingMode = TextWrappingModes.Normal;
            label.alignment = TextAlignmentOptions.Left;
            Theme.StyleText(label, TextRole.Body);
            label.color = dim ? Theme.TextDim : Theme.Text;
            return label;
        }

        // Limits both typed and preloaded length.
        public KitTextField AddInput(string value, int maxLength, string placeholder = null,
            bool required = false, bool inlineCounter = true)
        {
            // A negative limit becomes 0, which hides the counter in Count.
            _max = Math.Max(0, maxLength);
            _required = required;
            _inlineCounter = inlineCounter;

            RectTransform holder = InputHolder();
            // Preloaded text is cut to the limit before the field receives it.
            _input = AddField(holder, DialogMath.Limit(value, _max));
            _input.MaxLength = _max;
            _input.Live = true;
            _input.Placeholder = placeholder;
            // Each change re-runs Count, which updates the counter and the confirm button.
            _input.OnChanged = v => Count();

            _counter = Text.Create(inlineCounter ? holder : Body, "Counter", "");
            if (inlineCounter)
            {
                // The counter sits in a 90-wide strip 8 units from the holder's right edge, and
                // the field insets keep the typed text clear of it.
                _input.SetInsets(10f, 100f);
                RectTransform rt = _counter.rectTransform;
                rt.anchorMin = new Vector2(1f, 0f); rt.anchorMax = Vector2.one;
                rt.pivot = new Vector2(1f, 0.5f);
                rt.sizeDelta = new Vector2(90f, 0f);
                rt.anchoredPosition = new Vector2(-8f, 0f);
                _counter.alignment = TextAlignmentOptions.BaselineRight;
            }
            _counter.alignment = inlineCounter ? TextAlignmentOptions.BaselineRight : TextAlignmentOptions.Right;
            Theme.StyleText(_counter, TextRole.Meta);
            Count();
            return _input;
        }

        internal KitTextField AddPasswordInput(GuiInputField source, Action<string> submit)
        {
            _input = AddField(InputHolder(), source.text, source);
            ((GuiInputField)_input.NativeInput).OnInputSubmit.AddListener(delegate(string value) { submit(value); });
            return _input;
        }

        private RectTransform InputHolder()
        {
            RectTransform holder = Parts.Rect("Input", Body);
            Parts.Size(holder.gameObject, 0f, 38f);
            return holder;
        }

        private static KitTextField AddField(RectTransform holder, string value,
            GuiInputField passwordSource = null)
        {
            // With a password source, the field is built around that native input instead of a
            // plain Kit text field.
            KitTextField field = passwordSource == null
                ? Kit.TextField(holder, value, null) : KitTextField.Create(holder, value, null, passwordSource);
            field.Fill = true;
            field.Height = 38f;
            return field;
        }

        internal void RefreshInput(string value)
        {
            if (_input != null)
            {
                _input.Value = value;
                Count();
            }
        }

        // Dismiss actions still run callbacks.
        public KitButton AddButton(string label, Action onClick, bool primary = false, bool closes = true)
        {
            // Emphasis needs both the primary flag and a negative DialogMath.PrimaryIndex over the
            // earlier flags, and only an emphasised button becomes _confirm.
            bool emphasise = primary && DialogMath.PrimaryIndex(_primary) < 0;
            KitButton b = Kit.Button(_buttons, label, delegate
            {
                // Close runs first, but Unity's Destroy waits until the end of the frame, so
                // onClick can still read Value.
                if (closes)
                {
                    Close();
                }
                if (onClick != null)
                {
                    onClick();
                }
            }, emphasise);
            b.Fit = true;
            _added.Add(b);
            _primary.Add(emphasise);
            if (emphasise)
            {
                _confirm = b;
            }
            // After each addition, every button is re-sorted by DialogMath.ButtonOrder, which
            // returns indices into _added.
            List<int> order = DialogMath.ButtonOrder(_primary);
            for (int i = 0; i < order.Count; i++)
            {
                _added[order[i]].transform.SetSiblingIndex(i);
            }
            // A new confirm button gets its interactable state right away.
            Count();
            return b;
        }

        public void Close()
        {
            // Unity's overloaded null check makes a second Close after destruction do nothing.
            if (this != null && gameObject != null)
            {
                Destroy(gameObject);
            }
        }

        private void Count()
        {
            if (_input == null)
            {
                return;
            }
            string content = _input.Value ?? "";
            if (_counter != null)
            {
                _counter.text = DialogMath.Counter(content.Length, _max);
                // The counter turns red at the limit, and is otherwise dim when inline or faint
                // when shown under the field.
                _counter.color = DialogMath.AtLimit(content.Length, _max) ? Theme.Bad
                    : _inlineCounter ? Theme.TextDim : Theme.Faint;
                _counter.gameObject.SetActive(_max > 0);
            }
            if (_confirm != null)
            {
                // DialogMath.Accepts enables the confirm button based on the content, the limit
                // and the required flag.
                _confirm.Interactable = DialogMath.Accepts(content, _max, _required);
            }
        }

        private void OnEnable()
        {
            // Theme changes re-run Count to reapply the counter colours.
            Theme.Changed += Count;
        }

        private void OnDisable()
        {
            Theme.Changed -= Count;
        }
    }
}
