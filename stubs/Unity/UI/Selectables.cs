// Stand-in for the Unity engine: UI controls (Selectable, Button, Toggle, Slider, Scrollbar, ScrollRect) as property holders with working events.
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct Navigation
    {
        public enum Mode { None, Automatic, Explicit }
        public Mode mode;
        public Selectable selectOnUp, selectOnDown, selectOnLeft, selectOnRight;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock
        {
            get
            {
                return new ColorBlock
                {
                    normalColor = Color.white,
                    highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
                    pressedColor = new Color(0.78f, 0.78f, 0.78f, 1f),
                    selectedColor = new Color(0.96f, 0.96f, 0.96f, 1f),
                    disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f),
                    colorMultiplier = 1f,
                    fadeDuration = 0.1f
                };
            }
        }
    }

    public class Selectable : UIBehaviour, IMoveHandler, IPointerDownHandler, IPointerUpHandler,
        IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        private static readonly List<Selectable> Enabled = new List<Selectable>();
        public static int allSelectableCount { get { return Enabled.Count; } }

        private bool _interactable = true;
        private bool _inside, _down, _selected;

        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;

        public bool interactable
        {
            get { return _interactable; }
            // The setter only re-tints; Unity's setter also clears the EventSystem selection when
            // the selected control becomes non-interactable.
            set { _interactable = value; Refresh(false); }
        }

        // A CanvasGroup above that is not interactable switches the control off, up to a group that ignores its parents.
        public virtual bool IsInteractable()
        {
            if (!_interactable) return false;
            for (Transform t = transform; t != null; t = t.parent)
            {
                CanvasGroup group = t.GetComponent<CanvasGroup>();
                if (group == null || !group.enabled) continue;
                if (!group.interactable) return false;
                if (group.ignoreParentGroups) break;
            }
            return true;
        }

        protected override void OnEnable()
        {
            Enabled.Add(this);
            Refresh(true);
        }

        protected override void OnDisable()
        {
            Enabled.Remove(this);
            // Unlike Unity, the selected flag is kept here and the state tint is applied; Unity
            // clears the selection flag too and resets the tint to white.
            _inside = _down = false;
            Refresh(true);
        }

        private SelectionState currentSelectionState
        {
            get
            {
                if (!IsInteractable()) return SelectionState.Disabled;
                if (_down) return SelectionState.Pressed;
                if (_selected) return SelectionState.Selected;
                if (_inside) return SelectionState.Highlighted;
                return SelectionState.Normal;
            }
        }

        private void Refresh(bool instant)
        {
            DoStateTransition(currentSelectionState, instant);
        }

        protected virtual void DoStateTransition(SelectionState state, bool instant)
        {
            if (transition != Transition.ColorTint || targetGraphic == null) return;
            Color tint = state == SelectionState.Disabled ? colors.disabledColor
                : state == SelectionState.Pressed ? colors.pressedColor
                : state == SelectionState.Selected ? colors.selectedColor
                : state == SelectionState.Highlighted ? colors.highlightedColor
                : colors.normalColor;
            targetGraphic.CrossFadeColor(tint * colors.colorMultiplier, instant ? 0f : colors.fadeDuration, true, true);
        }

        public virtual void Select()
        {
            if (EventSystem.current == null || EventSystem.current.alreadySelecting) return;
            EventSystem.current.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { _selected = true; Refresh(false); }
        public virtual void OnDeselect(BaseEventData eventData) { _selected = false; Refresh(false); }
        public virtual void OnPointerEnter(PointerEventData eventData) { _inside = true; Refresh(false); }
        public virtual void OnPointerExit(PointerEventData eventData) { _inside = false; Refresh(false); }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (IsInteractable() && navigation.mode != Navigation.Mode.None && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
            _down = true;
            Refresh(false);
        }

        public virtual void OnPointerUp(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            _down = false;
            Refresh(false);
        }

        public virtual void OnMove(AxisEventData eventData)
        {
            Selectable next = eventData.moveDir == MoveDirection.Left ? FindSelectableOnLeft()
                : eventData.moveDir == MoveDirection.Right ? FindSelectableOnRight()
                : eventData.moveDir == MoveDirection.Up ? FindSelectableOnUp()
                : eventData.moveDir == MoveDirection.Down ? FindSelectableOnDown()
                : null;
            if (next != null && next.IsActive() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(next.gameObject, eventData);
        }

        public virtual Selectable FindSelectableOnLeft() { return Find(Vector3.left, navigation.selectOnLeft); }
        public virtual Selectable FindSelectableOnRight() { return Find(Vector3.right, navigation.selectOnRight); }
        public virtual Selectable FindSelectableOnUp() { return Find(Vector3.up, navigation.selectOnUp); }
        public virtual Selectable FindSelectableOnDown() { return Find(Vector3.down, navigation.selectOnDown); }

        // Explicit: the named neighbour. Automatic: the enabled, navigable control that lies most
        // squarely and closely in that direction.
        private Selectable Find(Vector3 direction, Selectable explicitTarget)
        {
            if (navigation.mode == Navigation.Mode.Explicit) return explicitTarget;
            if (navigation.mode == Navigation.Mode.None) return null;
            // The search measures from transform positions along world directions; Unity measures
            // from the edge of this control's rect and rotates the direction with the transform.
            Vector3 from = transform.position;
            Selectable best = null;
            float bestScore = 0f;
            foreach (Selectable other in Enabled)
            {
                if (other == this || other == null || !other.IsInteractable()
                    || other.navigation.mode == Navigation.Mode.None) continue;
                Vector3 to = other.transform.position - from;
                float along = Vector3.Dot(direction, to);
                if (along <= 0f) continue;
                float score = along / to.sqrMagnitude;
                if (score > bestScore) { bestScore = score; best = other; }
            }
            return best;
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press()
        {
            if (IsActive() && IsInteractable()) onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }

        /// <summary>
        /// Unity's submit also shows the pressed tint briefly before returning to normal; here only
        /// the click event fires.
        /// </summary>
        public virtual void OnSubmit(BaseEventData eventData) { Press(); }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();
        private bool _on;

        public bool isOn
        {
            get { return _on; }
            set { Set(value, true); }
        }

        public void SetIsOnWithoutNotify(bool value) { Set(value, false); }

        private void Set(bool value, bool notify)
        {
            if (_on == value) return;
            _on = value;
            // The checkmark always switches at once here, and there is no toggle group; Unity
            // fades it over a short time by default.
            if (graphic != null) graphic.CrossFadeAlpha(value ? 1f : 0f, 0f, true);
            if (notify) onValueChanged.Invoke(value);
        }

        private void Flip()
        {
            if (IsActive() && IsInteractable()) isOn = !isOn;
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Flip();
        }

        public virtual void OnSubmit(BaseEventData eventData) { Flip(); }
    }

    public class Slider : Selectable, IDragHandler
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }

        public RectTransform fillRect, handleRect;
        public Direction direction;
        public float minValue;
        public float maxValue = 1f;
        public bool wholeNumbers;
        public SliderEvent onValueChanged = new SliderEvent();
        private float _value;

        public float value
        {
            get { return _value; }
            set { Set(value, true); }
        }

        public void SetValueWithoutNotify(float input) { Set(input, false); }

        private void Set(float input, bool sendCallback)
        {
            float v = Mathf.Clamp(input, Mathf.Min(minValue, maxValue), Mathf.Max(minValue, maxValue));
            if (wholeNumbers) v = Mathf.Round(v);
            if (v == _value) return;
            // Neither fillRect nor handleRect is moved here, and changing minValue, maxValue or
            // wholeNumbers does not re-clamp the value as Unity's setters do.
            _value = v;
            if (sendCallback) onValueChanged.Invoke(v);
        }

        // Horizontal sliders step by a tenth of the range (one for whole numbers); vertical moves navigate.
        public override void OnMove(AxisEventData eventData)
        {
            bool horizontal = direction == Direction.LeftToRight || direction == Direction.RightToLeft;
            bool along = horizontal
                ? eventData.moveDir == MoveDirection.Left || eventData.moveDir == MoveDirection.Right
                : eventData.moveDir == MoveDirection.Up || eventData.moveDir == MoveDirection.Down;
            // A move along the slider always steps it here; Unity navigates instead when a
            // neighbour is found in that direction, as with an explicit target.
            if (!along || !IsActive() || !IsInteractable()) { base.OnMove(eventData); return; }
            bool up = eventData.moveDir == MoveDirection.Right || eventData.moveDir == MoveDirection.Up;
            if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) up = !up;
            float step = wholeNumbers ? 1f : (maxValue - minValue) * 0.1f;
            value = _value + (up ? step : -step);
        }

        public override void OnPointerDown(PointerEventData eventData)
        {
            base.OnPointerDown(eventData);
            // The value jumps to the pointer even when the handle is pressed; Unity keeps the grab
            // offset on the handle.
            OnDrag(eventData);
        }

        // The value follows the pointer across the handle's (or fill's) area.
        public virtual void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            RectTransform slide = handleRect != null ? handleRect : fillRect;
            RectTransform area = slide != null && slide.parent is RectTransform p ? p : (RectTransform)transform;
            // The null camera assumes an overlay canvas, where Unity passes the press camera;
            // without a handle or fill rect, Unity leaves the value unchanged, while this stub
            // uses the slider's own rect.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(area, eventData.position, null, out Vector2 local)) return;
            Rect r = area.rect;
            bool horizontal = direction == Direction.LeftToRight || direction == Direction.RightToLeft;
            float t = horizontal ? Mathf.InverseLerp(r.xMin, r.xMax, local.x) : Mathf.InverseLerp(r.yMin, r.yMax, local.y);
            if (direction == Direction.RightToLeft || direction == Direction.TopToBottom) t = 1f - t;
            value = Mathf.Lerp(minValue, maxValue, t);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }

        public RectTransform handleRect;
        public Direction direction;
        // Where the scrolled view stands, 0..1; the ScrollRect it serves keeps it current.
        internal float value;
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Elastic, Clamped }
        public enum ScrollbarVisibility { AutoHide }
        public class ScrollRectEvent : UnityEvent<Vector2> { }

        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public Vector2 velocity;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();

        private RectTransform View { get { return viewport != null ? viewport : (RectTransform)transform; } }

        // 0 = content at its lowest (bottom shown), 1 = content at the top.
        public Vector2 normalizedPosition
        {
            // The horizontal part is always 0, and the setter ignores it.
            get { return new Vector2(0f, verticalNormalizedPosition); }
            set { verticalNormalizedPosition = value.y; }
        }

        public float verticalNormalizedPosition
        {
            get
            {
                float room = Room();
                // The result is clamped to 0..1; Unity's getter can leave that range during
                // elastic overshoot.
                return room <= 0f ? 1f : 1f - Mathf.Clamp01(content.anchoredPosition.y / room);
            }
            set
            {
                if (content == null) return;
                float room = Room();
                SetContentAnchoredPosition(new Vector2(content.anchoredPosition.x, room <= 0f ? 0f : (1f - value) * room));
            }
        }

        private float Room()
        {
            return content == null ? 0f : content.rect.height - View.rect.height;
        }

        public void StopMovement() { velocity = Vector2.zero; }

        protected virtual void SetContentAnchoredPosition(Vector2 position)
        {
            if (!horizontal) position.x = content.anchoredPosition.x;
            if (!vertical) position.y = content.anchoredPosition.y;
            if (position == content.anchoredPosition) return;
            content.anchoredPosition = position;
            if (verticalScrollbar != null) verticalScrollbar.value = verticalNormalizedPosition;
            // The scrollbar and listeners update at once; Unity does both in its late update after
            // the content has moved.
            onValueChanged.Invoke(normalizedPosition);
        }

        /// <summary>
        /// The body is empty here, so wheel input never scrolls; Unity moves the content by the
        /// scroll delta times scrollSensitivity.
        /// </summary>
        public virtual void OnScroll(PointerEventData data) { }
    }

    // The legacy text field: focused while it is the selection.
    public class InputField : Selectable
    {
        public bool isFocused { get; private set; }
        /// <summary>
        /// Focus here starts in the same call as selection; Unity activates the field on a later
        /// update.
        /// </summary>
        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); isFocused = IsInteractable(); }
        public override void OnDeselect(BaseEventData eventData) { isFocused = false; base.OnDeselect(eventData); }
    }
}
