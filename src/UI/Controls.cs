/*
 * Builds a framed single-line text field for the kit's rows and a helper that attaches tooltips to
 * rows. KitTextField wraps a TMP_InputField: the private Field subclass in the normal case, or a
 * GuiInputField when a password source is given. Create assembles the frame, mask, text,
 * placeholder and input, then activates the object, which triggers Restyle through OnEnable.
 * Selection, pointer and submit events on Field decide when typing starts. The static Typing
 * property and every field share one last-focus frame counter. Paint derives all colours from the
 * lock, interactable and focus state.
 */
using System;
using GUIFramework;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// A framed one-line field navigated by a gamepad like every other control.
    /// </summary>
    public class KitTextField : MonoBehaviour
    {
        /// <summary>
        /// Gets the field's text either on every keystroke (Live) or once when editing ends; Create
        /// sets it from its onChanged argument.
        /// </summary>
        public Action<string> OnChanged;
        /// <summary>
        /// Raised from the input's onSubmit event and carries no value.
        /// </summary>
        public Action OnSubmitted;

        /// <summary>
        /// Report every keystroke rather than the finished value.
        /// </summary>
        public bool Live;

        /// <summary>
        /// Alpha applied to the fill and border while the field is locked or not interactable.
        /// </summary>
        private const float DimOpacity = 0.45f;

        /// <summary>
        /// Kept apart from Interactable so Paint can dim a locked field; the Locked setter also
        /// turns interaction off.
        /// </summary>
        private bool _locked;
        private bool _fill;
        private bool _selected;
        /// <summary>
        /// Used as both the minimum and the preferred layout height.
        /// </summary>
        private float _height = 30f;
        private TMP_InputField _input;
        private RoundedBox _box;
        private Image _ring;
        private LayoutElement _size;
        private TextMeshProUGUI _text;
        private TextMeshProUGUI _hint;
        private RectTransform _area;

        private bool _forcedFocus;

        /// <summary>
        /// Grow to the slot instead of holding the metric width.
        /// </summary>
        public bool Fill
        {
            get { return _fill; }
            // Restyle returns early until Create has assigned the input, so this setter is
            // harmless during construction.
            set { _fill = value; Restyle(); }
        }

        public float Height
        {
            get { return _height; }
            set { _height = value; Restyle(); }
        }

        public int MaxLength
        {
            get { return _input.characterLimit; }
            // A negative limit is clamped to 0, which TMP treats as no limit.
            set { _input.characterLimit = Math.Max(0, value); }
        }

        /// <summary>
        /// Insets the input area without changing the metric width.
        /// </summary>
        public void SetInsets(float left, float right)
        {
            // Replaces the 10-unit insets that Create sets, e.g. SetInsets(4, 24) leaves the text
            // area 4 units from the left edge and 24 from the right.
            _area.offsetMin = new Vector2(left, 0f);
            _area.offsetMax = new Vector2(-right, 0f);
        }

        /// <summary>
        /// Reports whether a kit text field is being edited. It reads the EventSystem's selected
        /// object and looks only for the Field subclass, so password fields built on GuiInputField
        /// never count here.
        /// </summary>
        public static bool Typing
        {
            get
            {
                GameObject selected = EventSystem.current != null
                    ? EventSystem.current.currentSelectedGameObject : null;
                Field field = selected != null ? selected.GetComponent<Field>() : null;
                bool editing = field != null && field.IsActive() && field.IsInteractable()
                    && !field.readOnly && (field.EditingRequested || field.isFocused);
                // Stamps the shared frame so TypingRules can compare the last editing frame with
                // the current one.
                if (editing) { _lastFocusFrame = Time.frameCount; }
                return TypingRules.Typing(_lastFocusFrame, Time.frameCount, field != null, editing);
            }
        }

        /// <summary>
        /// Shared by every field; -1 means no typing has been seen yet. Typing, BeginTyping,
        /// EndTyping and Update all write it.
        /// </summary>
        private static int _lastFocusFrame = -1;

        /// <summary>
        /// Selects the input and opens it for typing. Nothing happens if the input is inactive,
        /// non-interactable or read-only.
        /// </summary>
        public void Focus()
        {
            if (!_input.IsActive() || !_input.IsInteractable() || _input.readOnly) { return; }
            _input.Select();
            GuiInputField game = _input as GuiInputField;
            // A GuiInputField only needs activation; no other path reaches the cast below.
            if (game != null) { game.ActivateInputField(); return; }

            ((Field)_input).BeginTyping();
            // BeginTyping runs first so that Typing already reports editing before isFocused turns
            // true.
            _input.ActivateInputField();
        }

        internal TMP_InputField NativeInput
        {
            get { return _input; }
        }

        public string Value
        {
            get { return _input.text; }
            // Does not raise onValueChanged, so setting the value from code never calls OnChanged;
            // null is stored as an empty string.
            set { _input.SetTextWithoutNotify(value ?? ""); }
        }

        public string Placeholder
        {
            get { return _hint.text; }
            set { _hint.text = value ?? ""; }
        }

        public bool Interactable
        {
            get { return _input.interactable; }
            set { _input.interactable = value; Paint(); }
        }

        public bool Locked
        {
            get { return _locked; }
            // Unlocking sets interactable back to true, even if it was false before the lock.
            set { _locked = value; _input.interactable = !value; Paint(); }
        }

        private class Field : TMP_InputField
        {
            public KitTextField Owner;
            /// <summary>
            /// Marks a request to type made before the input reports isFocused; Typing treats it as
            /// editing.
            /// </summary>
            internal bool EditingRequested;

            internal void BeginTyping()
            {
                if (readOnly) { return; }
                EditingRequested = true;
                _lastFocusFrame = Time.frameCount;
            }

            internal void EndTyping()
            {
                // Stamps the frame only if editing was underway, so Typing still sees that editing
                // was recent in the frame the field is left.
                if (EditingRequested || isFocused) { _lastFocusFrame = Time.frameCount; }
                EditingRequested = false;
            }

            protected override void DoStateTransition(SelectionState state, bool instant)
            {
                base.DoStateTransition(state, instant);
                // Colour transitions are off (Transition.None), so this hook repaints from the
                // owner's state on every state change.
                if (Owner != null) { Owner.Paint(); }
            }

            // A pad only selects the field; any other selection opens it for typing.
            public override void OnSelect(BaseEventData e)
            {
                // With a gamepad active, selecting only highlights the field, and Submit is needed
                // to start typing.
                shouldActivateOnSelect = !KitNavigation.PadActive;
                base.OnSelect(e);
                if (shouldActivateOnSelect && IsActive() && IsInteractable()) { BeginTyping(); }
                // Lights the border through Paint even while the field is not focused.
                if (Owner != null) { Owner._selected = true; Owner.Paint(); }
            }

            public override void OnPointerDown(PointerEventData e)
            {
                // Only the left button starts typing.
                if (e.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
                {
                    BeginTyping();
                }
                base.OnPointerDown(e);
            }

            public override void OnPointerClick(PointerEventData e)
            {
                if (e.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable())
                {
                    BeginTyping();
                }
                base.OnPointerClick(e);
            }

            public override void OnSubmit(BaseEventData e)
            {
                // Lets a pad user who has only selected the field open it with Submit.
                if (!isFocused && IsActive() && IsInteractable()) { BeginTyping(); }
                base.OnSubmit(e);
            }

            public override void OnDeselect(BaseEventData e)
            {
                // Ends typing before the base deselect, so the frame stamp sees the state from
                // before focus was lost.
                EndTyping();
                base.OnDeselect(e);
                if (Owner != null) { Owner._selected = false; Owner.Paint(); }
            }

            protected override void OnDisable()
            {
                EndTyping();
                // No Paint here, because OnEnable calls Restyle, which repaints when the field
                // comes back.
                if (Owner != null) { Owner._selected = false; }
                base.OnDisable();
            }
        }

        /// <summary>
        /// Build one as a row's slot.
        /// </summary>
        internal static KitTextField Create(Transform parent, string value, Action<string> onChanged,
            GuiInputField passwordSource = null)
        {
            // Stays inactive until the end of Create, so the components' OnEnable callbacks do not
            // run before their references are set.
            GameObject go = new GameObject("CyriBex.TextField", typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            KitTextField f = go.AddComponent<KitTextField>();
            f._size = go.AddComponent<LayoutElement>();
            f._box = RoundedBox.Attach(go, false);
            f._box.BorderOverride = 1f;
            f._ring = RoundedBox.Ring(go.transform, "Focus");
            RectTransform ring = (RectTransform)f._ring.transform;
            // The ring sits one unit outside the box on each side; its sprite radius in Restyle is
            // larger by one to match.
            ring.offsetMin = new Vector2(-1f, -1f);
            ring.offsetMax = new Vector2(1f, 1f);
            f._ring.enabled = false;

            // The viewport is the input area, so the mask follows it on every resize.
            GameObject area = new GameObject("Text Area", typeof(RectTransform));
            area.transform.SetParent(go.transform, false);
            area.AddComponent<RectMask2D>();
            RectTransform rt = (RectTransform)area.transform;
            f._area = rt;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            // Default 10-unit side insets, which SetInsets can change later.
            rt.offsetMin = new Vector2(10f, 0f);
            rt.offsetMax = new Vector2(-10f, 0f);

            f._text = Text.Create(area.transform, "Text", "");
            f._text.alignment = TextAlignmentOptions.Left;
            RectTransform tr = (RectTransform)f._text.transform;
            tr.anchorMin = Vector2.zero;
            tr.anchorMax = Vector2.one;
            tr.offsetMin = Vector2.zero;
            tr.offsetMax = Vector2.zero;

            f._hint = Text.Create(area.transform, "Placeholder", "");
            f._hint.alignment = TextAlignmentOptions.Left;
            RectTransform hr = (RectTransform)f._hint.transform;
            hr.anchorMin = Vector2.zero;
            hr.anchorMax = Vector2.one;
            hr.offsetMin = Vector2.zero;
            hr.offsetMax = Vector2.zero;

            if (passwordSource == null)
            {
                Field native = go.AddComponent<Field>();
                native.Owner = f;
                f._input = native;
            }
            else
            {
                // A password field copies its protection settings from the source field.
                GuiInputField shared = go.AddComponent<GuiInputField>();
                shared.contentType = TMP_InputField.ContentType.Password;
                shared.asteriskChar = passwordSource.asteriskChar;
                shared.characterLimit = passwordSource.characterLimit;
                shared.VirtualKeyboardTitle = passwordSource.VirtualKeyboardTitle;
                shared.VirtualKeyboardOnActivate = passwordSource.VirtualKeyboardOnActivate;
                shared.CaretOnGamepadUsage = passwordSource.CaretOnGamepadUsage;
                // A new submit event, so this field does not share listeners with the source
                // field.
                shared.OnInputSubmit = new OnInputSubmitEvent();
                f._input = shared;
            }
            f._size.layoutPriority = TextFieldRules.SlotPriority(f._input.layoutPriority);
            // Visual states come from Paint, not from the Selectable transition.
            f._input.transition = Selectable.Transition.None;
            f._input.targetGraphic = f._box.Fill;
            f._input.textViewport = rt;
            f._input.textComponent = f._text;
            f._input.placeholder = f._hint;
            f._input.lineType = TMP_InputField.LineType.SingleLine;
            f._input.richText = false;
            f._input.caretWidth = 1;
            f._input.customCaretColor = true;
            // Set before the listeners are added, so the initial value fires no OnChanged.
            f._input.text = value ?? "";

            f._input.onEndEdit.AddListener(v =>
            {
                // Only the Field subclass keeps typing state.
                if (f._input is Field n) { n.EndTyping(); }
                // Rest the scroll at the start of the value.
                f._text.rectTransform.anchoredPosition = Vector2.zero;
                // Unless live, the finished line is reported here.
                if (!f.Live && f.OnChanged != null) { f.OnChanged(v); }
            });
            f._input.onValueChanged.AddListener(v =>
            {
                if (f.Live && f.OnChanged != null) { f.OnChanged(v); }
            });
            f._input.onSubmit.AddListener(v => { if (f.OnSubmitted != null) { f.OnSubmitted(); } });
            // The listeners above read f.OnChanged when they run, so assigning it last still takes
            // effect and later reassignments replace it.
            f.OnChanged = onChanged;

            // Inside a row's slot, the label claims the reserved line above the field.
            KitRow row = parent != null ? parent.GetComponentInParent<KitRow>(true) : null;
            // Asks the row to reserve a label line only when the field is inside that row's slot.
            if (row != null && parent.IsChildOf(row.Slot)) { row.ReserveTextFieldLabel(); }
            // Activation calls OnEnable, which subscribes to theme changes and restyles once.
            go.SetActive(true);
            f.Restyle();
            return f;
        }

        private void OnEnable()
        {
            // Subscribes only while enabled, and restyles on enable to pick up theme changes
            // missed while disabled.
            Theme.Changed += Restyle;
            Restyle();
        }

        private void OnDisable() { Theme.Changed -= Restyle; }

        private void Restyle()
        {
            if (_input == null) { return; }
            // A filling field leaves the layout group and stretches to its parent instead.
            _size.ignoreLayout = _fill;
            if (_fill) { Parts.Stretch((RectTransform)transform); }
            // The width comes from TextFieldRules, and flexibleWidth 0 keeps the layout from
            // widening it.
            _size.minWidth = _size.preferredWidth = TextFieldRules.SlotWidth(_fill);
            _size.flexibleWidth = 0f;
            _size.preferredHeight = _height;
            _size.minHeight = _height;
            _box.RadiusOverride = Theme.Radius;
            _ring.sprite = Shapes.Ring(Theme.Radius + 1f, 1f);
            _text.font = Theme.BodyFont;
            _hint.font = Theme.BodyFont;
            Theme.StyleText(_hint, TextRole.List);
            _hint.color = Theme.Faint;
            _input.fontAsset = Theme.BodyFont;
            Theme.StyleText(_text, TextRole.List);
            _input.pointSize = Theme.TextSize(TextRole.List);
            Paint();
            _box.Refresh();
        }

        // The fill carries the resting tone, the border turns to the accent while focused.
        private void Paint()
        {
            if (_box == null || _input == null) { return; }
            // A locked field is dimmed even though the Locked setter has already turned
            // interaction off.
            bool dim = _locked || !_input.interactable;
            float alpha = dim ? DimOpacity : 1f;
            // The border takes the accent for focus, selection, or a selected GuiInputField, and
            // never while dimmed.
            bool lit = !dim && (_forcedFocus || _input.isFocused || _selected || GameInputSelected);
            _box.Fill.color = Parts.Fade(Theme.Slot, alpha);
            _box.Border.color = lit ? Theme.Accent : Parts.Fade(Theme.Border, alpha);
            // Focus is shown only through the border colour, so the ring stays hidden.
            _ring.enabled = false;
            _text.color = dim ? Theme.Faint : Theme.Text;
            _input.caretColor = Theme.Accent;
            _input.selectionColor = Theme.AccentSoft;
        }

        /// <summary>
        /// Polls focus every frame because TMP does not raise an event for it. Paint runs only when
        /// the lit state flips, and _wasFocused starts false.
        /// </summary>
        private void Update()
        {
            bool typing = _input != null && _input.IsActive() && _input.IsInteractable()
                && !_input.readOnly && _input.isFocused;
            if (typing) { _lastFocusFrame = Time.frameCount; }
            bool lit = typing || GameInputSelected;
            if (lit != _wasFocused)
            {
                _wasFocused = lit;
                Paint();
            }
        }

        private bool _wasFocused;

        /// <summary>
        /// True only for password fields built on GuiInputField whose own object is currently
        /// selected.
        /// </summary>
        private bool GameInputSelected
        {
            get
            {
                return _input is GuiInputField
                    && EventSystem.current != null
                    && EventSystem.current.currentSelectedGameObject == gameObject;
            }
        }
    }

    /// <summary>
    /// Routes tooltips into the host's reserved tip space.
    /// </summary>
    public sealed class KitTips
    {
        private readonly SettingTipView _view;

        private KitTips(SettingTipView view) { _view = view; }

        /// <summary>
        /// Returns null when either argument is null, so callers must check the result.
        /// </summary>
        public static KitTips For(KitPanel panel, RectTransform bounds)
        {
            if (panel == null || bounds == null) { return null; }
            return new KitTips(SettingTipView.Create(panel, bounds, null));
        }

        public void Add(GameObject row, string tip)
        {
            if (row == null || string.IsNullOrEmpty(tip)) { return; }
            // Rows that have no Graphic get a transparent Image so the row can receive pointer
            // raycasts for its tooltip.
            if (row.GetComponent<Graphic>() == null)
            {
                Graphic catcher = row.AddComponent<Image>();
                catcher.color = Color.clear;
                catcher.raycastTarget = true;
                catcher.canvasRenderer.cullTransparentMesh = false;
            }
            _view.Add(row, tip);
        }
    }
}
