/*
 * A focusable button that shows a bound input combination and, on left click or submit, waits for
 * the next gamepad button, key or mouse button. While waiting, Keys.Capturing is true, and Update
 * builds a combo string that it passes to Chosen. OnChosen then decides: null accepts the combo,
 * anything else shows a refusal for RefuseSeconds before reverting. Paint draws from _mode,
 * _locked and interactable; Restyle reapplies theme sizes on enable and theme change. With
 * FarmingPlanting set, modifiers follow the key as " + LeftControl" and the like; otherwise they
 * lead it as "Ctrl+".
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using TMPro;
using CyriBex.Core;

namespace CyriBex.UI
{
    // A key binder: click or submit to capture the next key; Escape cancels
    // the capture and is taken away from the windows.
    // Inherits Selectable so it takes part in focus navigation.
    public class KitKeyBinder : Selectable, IPointerClickHandler, ISubmitHandler
    {
        /// <summary>
        /// Alpha factor for fill and border while locked or not interactable.
        /// </summary>
        private const float DimOpacity = 0.45f;
        private const float RefuseSeconds = 1.5f;
        /// <summary>
        /// Built on first use by Codes.
        /// </summary>
        private static Dictionary<Key, KeyCode> _codes;

        private enum Mode { Show, Wait, Refused }
        private RoundedBox _box;
        private Image _ring;
        private LayoutElement _size;
        private TextMeshProUGUI _label;
        private string _combo = "None";
        /// <summary>
        /// Last refused combo, shown while in Refused.
        /// </summary>
        private string _tried;
        private Mode _mode = Mode.Show;
        /// <summary>
        /// Unscaled time at which Refused falls back to Show.
        /// </summary>
        private float _refusedUntil;
        /// <summary>
        /// Frame in which Begin ran; Update skips it, so an input pressed in that frame, such as
        /// the one that opened capture, is not bound.
        /// </summary>
        private int _openedFrame = -1;
        private bool _locked;
        // Also captures gamepad buttons and writes held modifiers as a suffix.
        public bool FarmingPlanting { get; set; }
        /// <summary>
        /// While true, Update stops after the refusal timeout check and captures nothing.
        /// </summary>
        private bool _display;

        // Returns the colliding action's description, or null to accept.
        public Func<string, string> OnChosen;

        public string Combo
        {
            get { return _combo; }
            // A null or empty value is stored as "None"; OnChosen is not consulted.
            set { _combo = string.IsNullOrEmpty(value) ? "None" : value; Paint(); }
        }

        public bool Waiting { get { return _mode == Mode.Wait; } }

        public bool Interactable
        {
            get { return interactable; }
            // Turning interaction off also ends any capture in progress.
            set { interactable = value; if (!value) Stop(); Paint(); }
        }

        public bool Locked
        {
            get { return _locked; }
            // Locking also ends any capture in progress.
            set { _locked = value; if (value) Stop(); Paint(); }
        }

        internal static KitKeyBinder Create(Transform parent, string combo, Func<string, string> onChosen)
        {
            var go = new GameObject("CyriBex.KeyBinder", new Type[] { typeof(RectTransform) });
            go.transform.SetParent(parent, false);
            var kb = go.AddComponent<KitKeyBinder>();
            // No transition, because Paint sets every colour itself.
            kb.transition = Selectable.Transition.None;
            kb._size = go.AddComponent<LayoutElement>();
            kb._box = RoundedBox.Attach(go, false);
            kb._box.BorderOverride = 1f;
            kb.targetGraphic = kb._box.Fill;
            kb._ring = RoundedBox.Ring(go.transform, "Focus");
            var ringRect = (RectTransform)kb._ring.transform;
            // The focus ring sits one unit outside the box on every side.
            ringRect.offsetMin = new Vector2(-1, -1);
            ringRect.offsetMax = new Vector2(1, 1);
            kb._label = Text.Create(go.transform, "Label", "");
            kb._label.alignment = TextAlignmentOptions.Center;
            var labelRect = (RectTransform)kb._label.transform;
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            kb.OnChosen = onChosen;
            // Set directly rather than through Combo, since Restyle paints right after.
            kb._combo = string.IsNullOrEmpty(combo) ? "None" : combo;
            kb.Restyle();
            return kb;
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
            // Stopping here keeps Keys.Capturing from staying true after the binder is disabled.
            Stop();
            base.OnDisable();
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) Begin();
        }

        public void OnSubmit(BaseEventData e)
        {
            // Submit while waiting does not restart capture.
            if (_mode != Mode.Wait) Begin();
        }

        public void Begin()
        {
            // Inactive, non-interactable or locked binders ignore the request.
            if (!IsActive() || !IsInteractable() || _locked) return;
            _mode = Mode.Wait;
            _openedFrame = Time.frameCount;
            Keys.Capturing = true;
            Paint();
        }

        private void Stop()
        {
            // Capturing is cleared only when leaving Wait; stopping from Refused just returns to
            // Show.
            if (_mode == Mode.Wait) Keys.Capturing = false;
            _mode = Mode.Show;
            Paint();
        }

        private void Update()
        {
            // The refusal display times out even when nothing else runs this frame.
            if (_mode == Mode.Refused && Time.unscaledTime >= _refusedUntil) { _mode = Mode.Show; Paint(); }
            if (_display || _mode != Mode.Wait || Time.frameCount == _openedFrame) return;
            // A D-pad direction counts only while LB is held.
            if (FarmingPlanting && Gamepad.current is var pad && pad != null)
            {
                // The first pressed direction, checked up, down, left, right, is combined with a
                // held LB, e.g. "UpArrow + JoystickButton4".
                string arrow = pad.dpad.up.wasPressedThisFrame ? "UpArrow" : pad.dpad.down.wasPressedThisFrame ? "DownArrow"
                    : pad.dpad.left.wasPressedThisFrame ? "LeftArrow" : pad.dpad.right.wasPressedThisFrame ? "RightArrow" : null;
                if (arrow != null && pad.leftShoulder.isPressed) { Chosen(arrow + " + JoystickButton4"); return; }

                ButtonControl[] gamepadButtons = new ButtonControl[]
                {
                    pad.buttonSouth, pad.buttonEast, pad.buttonWest, pad.buttonNorth,
                    pad.leftShoulder, pad.rightShoulder, pad.selectButton, pad.startButton,
                    pad.leftStickButton, pad.rightStickButton
                };
                for (int i = 0; i < gamepadButtons.Length; ++i)
                {
                    // Index 4 is the left shoulder, which only acts as a modifier; e.g. North with
                    // LB held gives "JoystickButton3 + JoystickButton4".
                    if (i == 4 || !gamepadButtons[i].wasPressedThisFrame) continue;
                    Chosen("JoystickButton" + i.ToString() + (pad.leftShoulder.isPressed ? " + JoystickButton4" : ""));
                    return;
                }
            }
            // Read all keys: modifiers refuse to be primary, and first press wins.
            var kb = Keyboard.current;
            if (kb == null) return;
            // Escape is checked before the key loop, so it cancels capture and cannot be bound.
            if (kb.escapeKey.wasPressedThisFrame) { WindowInput.TakeEscape(); Stop(); return; }
            foreach (var key in kb.allKeys)
            {
                // Modifiers alone never become the bound key; they are read as held state instead.
                if (key == null || !key.wasPressedThisFrame || IsModifier(key.keyCode)) continue;
                KeyCode code;
                // Keys with no KeyCode are skipped, so the first mapped key in allKeys order wins.
                if (Codes().TryGetValue(key.keyCode, out code))
                {
                    // E.g. holding Left Ctrl and Shift while pressing F gives "Ctrl+Shift+F".
                    string combo = (kb.ctrlKey.isPressed ? "Ctrl+" : "") + (kb.altKey.isPressed ? "Alt+" : "") + (kb.shiftKey.isPressed ? "Shift+" : "") + code.ToString();
                    // The same press here gives "F + LeftControl + LeftShift"; when both sides are
                    // held, the left key is named.
                    if (FarmingPlanting)
                        combo = code.ToString()
                            + (kb.leftCtrlKey.isPressed ? " + LeftControl" : kb.rightCtrlKey.isPressed ? " + RightControl" : "")
                            + (kb.leftAltKey.isPressed ? " + LeftAlt" : kb.rightAltKey.isPressed ? " + RightAlt" : "")
                            + (kb.leftShiftKey.isPressed ? " + LeftShift" : kb.rightShiftKey.isPressed ? " + RightShift" : "");
                    Chosen(combo);
                    return;
                }
            }
            // Mouse buttons are considered only when no key was taken this frame.
            var mouse = Mouse.current;
            if (mouse == null) return;
            // KeyBinderRules.MouseKey receives the middle, back and forward presses; null means
            // none of them counts.
            var button = KeyBinderRules.MouseKey(mouse.middleButton.wasPressedThisFrame, mouse.backButton.wasPressedThisFrame, mouse.forwardButton.wasPressedThisFrame);
            if (button != null) Chosen(FarmingPlanting
                ? button
                    + (kb.leftCtrlKey.isPressed ? " + LeftControl" : kb.rightCtrlKey.isPressed ? " + RightControl" : "")
                    + (kb.leftAltKey.isPressed ? " + LeftAlt" : kb.rightAltKey.isPressed ? " + RightAlt" : "")
                    + (kb.leftShiftKey.isPressed ? " + LeftShift" : kb.rightShiftKey.isPressed ? " + RightShift" : "")
                : (kb.ctrlKey.isPressed ? "Ctrl+" : "") + (kb.altKey.isPressed ? "Alt+" : "") + (kb.shiftKey.isPressed ? "Shift+" : "") + button);
        }

        private void Chosen(string combo)
        {
            // Capture ends before the callback, whatever it returns.
            Keys.Capturing = false;
            // A missing handler also yields null, so the combo is accepted.
            if (OnChosen?.Invoke(combo) == null)
            {
                _combo = combo;
                _mode = Mode.Show;
            }
            else
            {
                // A refusal keeps the previous combo and shows the tried one until the deadline.
                _tried = combo;
                _mode = Mode.Refused;
                _refusedUntil = Time.unscaledTime + RefuseSeconds;
            }
            Paint();
        }

        private static bool IsModifier(Key k)
        {
            return k == Key.LeftShift || k == Key.RightShift || k == Key.LeftCtrl
                || k == Key.RightCtrl || k == Key.LeftAlt || k == Key.RightAlt
                || k == Key.LeftMeta || k == Key.RightMeta;
        }

        // The reverse of ZInput.s_keyCodeToKeyMap.
        private static Dictionary<Key, KeyCode> Codes()
        {
            if (_codes != null) return _codes;
            _codes = new Dictionary<Key, KeyCode>();
            foreach (var pair in ZInput.s_keyCodeToKeyMap)
                if (!_codes.ContainsKey(pair.Value)) _codes[pair.Value] = pair.Key;
            return _codes;
        }

        private void Restyle()
        {
            if (_box == null || _label == null) return;
            // Fixed 220-unit width; height is the theme's control height less 8.
            _size.preferredWidth = _size.minWidth = 220;
            _size.flexibleWidth = 0;
            _size.preferredHeight = _size.minHeight = Theme.ControlHeight - 8;
            _box.RadiusOverride = Theme.Radius;
            // The ring's radius is one more than the box's, matching its one-unit outset.
            _ring.sprite = Shapes.Ring(Theme.Radius + 1f, 1f);
            _label.font = Theme.BodyFont;
            Theme.StyleText(_label, TextRole.List);
            Paint();
            _box.Refresh();
        }

        private void Paint()
        {
            if (_box == null || _label == null) return;
            // Locked and non-interactable binders are drawn dimmed with faint text.
            bool blocked = _locked || !interactable;
            float opacity = blocked ? DimOpacity : 1f;
            _box.Fill.color = Parts.Fade(Theme.Raised, opacity);
            var border = Parts.Fade(Theme.Border, opacity);
            var text = blocked ? Theme.Faint : Theme.Text;
            bool ring = false;
            // Wait and Refused replace the border and text colours and show the ring in the border
            // colour.
            if (_mode == Mode.Wait) { border = Theme.Accent; text = Theme.Accent; ring = true; }
            else if (_mode == Mode.Refused) { border = Theme.Locked; text = Theme.LockedText; ring = true; }
            _box.Border.color = border;
            _ring.enabled = ring;
            _ring.color = border;
            // The label text comes from KeyBinderRules.Shown, based on mode, combo and tried
            // combo.
            _label.text = KeyBinderRules.Shown(_mode == Mode.Wait, _mode == Mode.Refused, _combo, _tried);
            _label.color = text;
            _label.outlineWidth = 0;
        }
    }
}
