// Stand-in for the Unity engine's input system: keyboard, mouse and gamepad whose control states the host or a test sets.
using System;
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash,
        LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End,
        Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public class Keyboard
    {
        /// <summary>
        /// Always present and settable here; Unity's current is null with no keyboard and has no
        /// public setter.
        /// </summary>
        public static Keyboard current { get; set; } = new Keyboard();

        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public IReadOnlyList<KeyControl> allKeys { get; }

        public Keyboard()
        {
            var all = new List<KeyControl>();
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None) continue;
                // Control names are lower-cased here (e.g. "leftctrl"), where Unity's are camel
                // case ("leftCtrl").
                var control = new KeyControl("/Keyboard/" + k.ToString().ToLowerInvariant(), k);
                _keys[k] = control;
                all.Add(control);
            }
            allKeys = all;
            ctrlKey = new EitherControl("/Keyboard/ctrl", this[Key.LeftCtrl], this[Key.RightCtrl]);
            altKey = new EitherControl("/Keyboard/alt", this[Key.LeftAlt], this[Key.RightAlt]);
            shiftKey = new EitherControl("/Keyboard/shift", this[Key.LeftShift], this[Key.RightShift]);
        }

        /// <summary>
        /// Key.None gives null here; Unity throws ArgumentOutOfRangeException for a key outside the
        /// keyboard.
        /// </summary>
        public KeyControl this[Key key] { get { return _keys.TryGetValue(key, out KeyControl c) ? c : null; } }
        public KeyControl escapeKey { get { return this[Key.Escape]; } }
        public KeyControl leftCtrlKey { get { return this[Key.LeftCtrl]; } }
        public KeyControl rightCtrlKey { get { return this[Key.RightCtrl]; } }
        public KeyControl leftAltKey { get { return this[Key.LeftAlt]; } }
        public KeyControl rightAltKey { get { return this[Key.RightAlt]; } }
        public KeyControl leftShiftKey { get { return this[Key.LeftShift]; } }
        public KeyControl rightShiftKey { get { return this[Key.RightShift]; } }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public ButtonControl shiftKey { get; }
    }

    public class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();

        public Vector2Control position { get; } = new Vector2Control("/Mouse/position");
        public Vector2Control scroll { get; } = new Vector2Control("/Mouse/scroll");
        public ButtonControl leftButton { get; } = new ButtonControl("/Mouse/leftButton");
        public ButtonControl middleButton { get; } = new ButtonControl("/Mouse/middleButton");
        public ButtonControl backButton { get; } = new ButtonControl("/Mouse/backButton");
        public ButtonControl forwardButton { get; } = new ButtonControl("/Mouse/forwardButton");
    }

    /// No pad is plugged in until the host or a test sets one.
    public class Gamepad
    {
        public static Gamepad current { get; set; }

        public DpadControl dpad { get; } = new DpadControl("/Gamepad/dpad");
        public ButtonControl buttonSouth { get; } = new ButtonControl("/Gamepad/buttonSouth");
        public ButtonControl buttonEast { get; } = new ButtonControl("/Gamepad/buttonEast");
        public ButtonControl buttonWest { get; } = new ButtonControl("/Gamepad/buttonWest");
        public ButtonControl buttonNorth { get; } = new ButtonControl("/Gamepad/buttonNorth");
        public ButtonControl leftShoulder { get; } = new ButtonControl("/Gamepad/leftShoulder");
        public ButtonControl rightShoulder { get; } = new ButtonControl("/Gamepad/rightShoulder");
        public ButtonControl selectButton { get; } = new ButtonControl("/Gamepad/select");
        public ButtonControl startButton { get; } = new ButtonControl("/Gamepad/start");
        public ButtonControl leftStickButton { get; } = new ButtonControl("/Gamepad/leftStickPress");
        public ButtonControl rightStickButton { get; } = new ButtonControl("/Gamepad/rightStickPress");
    }

    public abstract class InputControl
    {
        protected InputControl(string path) { this.path = path; }
        public string path { get; }
    }

    public struct InputBinding
    {
        public enum DisplayStringOptions { DontIncludeInteractions = 1 }

        public InputBinding(string path) : this() { this.path = path; }
        public string path { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
        public string effectivePath { get { return path; } }

        /// The control's name from the path, e.g. "<Keyboard>/f8" shows as "F8".
        public string ToDisplayString(DisplayStringOptions options = 0)
        {
            // Unity takes display names from the device layout and honours the options; this stub
            // only capitalises the last path segment.
            string p = effectivePath ?? "";
            string last = p.Substring(p.LastIndexOf('/') + 1);
            return last.Length == 0 ? "" : char.ToUpperInvariant(last[0]) + last.Substring(1);
        }
    }

    public class InputAction
    {
        private readonly List<InputBinding> _bindings = new List<InputBinding>();

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            if (!string.IsNullOrEmpty(binding)) _bindings.Add(new InputBinding(binding));
        }

        public string name { get; }
        public IReadOnlyList<InputBinding> bindings { get { return _bindings; } }
    }

    public static class InputControlPath
    {
        /// Paths match when their device and control names agree, ignoring case and the <> around the device.
        public static bool Matches(string expected, InputControl control)
        {
            if (expected == null || control == null) return false;
            // Unity also resolves wildcards, usages and derived layouts; here the stripped strings
            // must simply be equal.
            return string.Equals(Plain(expected), Plain(control.path), StringComparison.OrdinalIgnoreCase);
        }

        private static string Plain(string path)
        {
            return path.Replace("<", "").Replace(">", "").TrimStart('/');
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    /// Press and Release set the state. A change counts as "this frame" for the first frame
    /// that reads it, provided that is the frame it happened in or the next one.
    public class ButtonControl : InputControl
    {
        public ButtonControl(string path) : base(path) { }

        private bool _down;
        private bool _pending;
        private int _changedAt = -1, _seenAt = -1;

        public void Press() { Change(true); }
        public void Release() { Change(false); }

        private void Change(bool down)
        {
            if (_down == down) return;
            _down = down;
            _pending = true;
            _changedAt = Time.frameCount;
        }

        /// <summary>
        /// The edge here depends on when it is first read; Unity decides wasPressedThisFrame from
        /// the input update's state alone, so all reads in a frame agree.
        /// </summary>
        private int Edge()
        {
            if (_pending)
            {
                _pending = false;
                _seenAt = Time.frameCount <= _changedAt + 1 ? Time.frameCount : -1;
            }
            return _seenAt;
        }

        public virtual bool isPressed { get { return _down; } }
        public virtual bool wasPressedThisFrame { get { return Edge() == Time.frameCount && _down; } }
        public virtual bool wasReleasedThisFrame { get { return Edge() == Time.frameCount && !_down; } }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl(string path, Key key) : base(path) { keyCode = key; }
        public Key keyCode { get; }
    }

    internal sealed class EitherControl : ButtonControl
    {
        private readonly ButtonControl _a, _b;
        public EitherControl(string path, ButtonControl a, ButtonControl b) : base(path) { _a = a; _b = b; }
        public override bool isPressed { get { return _a.isPressed || _b.isPressed; } }
        /// <summary>
        /// When both keys go down in the same frame this gives false here, while Unity's combined
        /// control reports the press.
        /// </summary>
        public override bool wasPressedThisFrame { get { return (_a.wasPressedThisFrame && !_b.isPressed) || (_b.wasPressedThisFrame && !_a.isPressed); } }
        public override bool wasReleasedThisFrame { get { return (_a.wasReleasedThisFrame || _b.wasReleasedThisFrame) && !isPressed; } }
    }

    public class Vector2Control : InputControl
    {
        public Vector2Control(string path) : base(path) { }
        private Vector2 _value;
        public Vector2 ReadValue() { return _value; }
        /// <summary>
        /// The value stays until set again; Unity's mouse scroll is a per-frame delta that returns
        /// to zero.
        /// </summary>
        public void Set(Vector2 value) { _value = value; }
    }

    public class DpadControl : InputControl
    {
        public DpadControl(string path) : base(path)
        {
            up = new ButtonControl(path + "/up");
            down = new ButtonControl(path + "/down");
            left = new ButtonControl(path + "/left");
            right = new ButtonControl(path + "/right");
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// Turns the device state into UI events each frame: the mouse over raycast targets gives
    /// enter/exit, down/up/click and scroll; arrows or the d-pad move the selection, Enter or the
    /// south button submits, Escape or the east button cancels.
    public class InputSystemUIInputModule : BaseInputModule
    {
        private GameObject _hover, _pressed, _clickTarget, _dragTarget;
        private Vector2 _last;

        private void Update()
        {
            EventSystem events = EventSystem.current;
            if (events == null) return;
            Mouse mouse = Mouse.current;
            if (mouse != null) Pointer(events, mouse);
            Keys(events);
        }

        private void Pointer(EventSystem events, Mouse mouse)
        {
            var hits = new List<RaycastResult>();
            var data = new PointerEventData(events) { position = mouse.position.ReadValue(), pointerId = -1 };
            events.RaycastAll(data, hits);
            data.pointerCurrentRaycast = hits.Count > 0 ? hits[0] : new RaycastResult();
            GameObject over = data.pointerCurrentRaycast.gameObject;
            if (over != _hover)
            {
                ExecuteEvents.ExecuteHierarchy(_hover, data, ExecuteEvents.pointerExitHandler);
                _hover = over;
                ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerEnterHandler);
            }
            if (mouse.leftButton.wasPressedThisFrame)
            {
                _pressed = ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.pointerDownHandler);
                _clickTarget = ExecuteEvents.GetEventHandler<IPointerClickHandler>(over);
                _dragTarget = ExecuteEvents.GetEventHandler<IDragHandler>(over);
                if (_pressed == null && over == null) events.SetSelectedGameObject(null, data);
            }
            else if (mouse.leftButton.isPressed && data.position != _last)
                ExecuteEvents.Execute(_dragTarget, data, ExecuteEvents.dragHandler);
            _last = data.position;
            if (mouse.leftButton.wasReleasedThisFrame)
            {
                ExecuteEvents.Execute(_pressed, data, ExecuteEvents.pointerUpHandler);
                if (_clickTarget != null && _clickTarget == ExecuteEvents.GetEventHandler<IPointerClickHandler>(over))
                    ExecuteEvents.Execute(_clickTarget, data, ExecuteEvents.pointerClickHandler);
                _pressed = _clickTarget = _dragTarget = null;
            }
            if (mouse.scroll.ReadValue() != Vector2.zero)
                ExecuteEvents.ExecuteHierarchy(over, data, ExecuteEvents.scrollHandler);
        }

        private static void Keys(EventSystem events)
        {
            GameObject selected = events.currentSelectedGameObject;
            if (selected == null) return;
            Keyboard kb = Keyboard.current;
            Gamepad pad = Gamepad.current;
            MoveDirection dir =
                Down(kb?[Key.LeftArrow], pad?.dpad.left) ? MoveDirection.Left
                : Down(kb?[Key.RightArrow], pad?.dpad.right) ? MoveDirection.Right
                : Down(kb?[Key.UpArrow], pad?.dpad.up) ? MoveDirection.Up
                : Down(kb?[Key.DownArrow], pad?.dpad.down) ? MoveDirection.Down
                : MoveDirection.None;
            if (dir != MoveDirection.None)
                ExecuteEvents.Execute(selected, new AxisEventData(events) { moveDir = dir }, ExecuteEvents.moveHandler);
            if (Down(kb?[Key.Enter], pad?.buttonSouth))
                ExecuteEvents.Execute(events.currentSelectedGameObject, new BaseEventData(events), ExecuteEvents.submitHandler);
            if (Down(kb?[Key.Escape], pad?.buttonEast))
                ExecuteEvents.Execute(events.currentSelectedGameObject, new BaseEventData(events), ExecuteEvents.cancelHandler);
        }

        private static bool Down(ButtonControl key, ButtonControl button)
        {
            return (key != null && key.wasPressedThisFrame) || (button != null && button.wasPressedThisFrame);
        }
    }
}
