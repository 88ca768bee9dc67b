/*
 * Shows a floating name tip for a UI control once the pointer has rested on it or it has been
 * selected, after a real-time delay. Set attaches or updates the component. Enter and select
 * events call Begin, which arms the Ready coroutine; exit, deselect, press, click, submit and
 * disable call Hide. The static _current allows one pending or visible tip at a time, and a nested
 * control may take over from an ancestor as HoverNameRules.Replaces decides. Ready builds the
 * label under Core.Root.Transform, and Refresh sizes, scales and places it, running again after
 * theme, window or layout changes.
 */
using CyriBex.Core;

namespace CyriBex.UI
{
    // Shows a control's name in a tip after a short hover or focus delay.
    internal sealed class KitHoverName : UnityEngine.MonoBehaviour, UnityEngine.EventSystems.IPointerEnterHandler,
        UnityEngine.EventSystems.IPointerExitHandler, UnityEngine.EventSystems.ISelectHandler, UnityEngine.EventSystems.IDeselectHandler,
        UnityEngine.EventSystems.IPointerDownHandler, UnityEngine.EventSystems.IPointerClickHandler, UnityEngine.EventSystems.ISubmitHandler
    {
        /// <summary>
        /// Text of the tip; while it is null or empty, Usable is false and no tip appears.
        /// </summary>
        internal string Name;
        private UnityEngine.Coroutine _delay;
        private UnityEngine.RectTransform _label;
        /// <summary>
        /// The one instance whose tip is pending or shown across all controls; only Hide on that
        /// same instance clears it.
        /// </summary>
        private static KitHoverName _current;
        /// <summary>
        /// Selectable on the same object, possibly null; when present, the tip needs it active and
        /// interactable.
        /// </summary>
        private UnityEngine.UI.Selectable _control;
        /// <summary>
        /// Optional rect; when set, the tip is laid out beside it instead of from the button's top
        /// edge.
        /// </summary>
        private UnityEngine.RectTransform _beside;
        private UnityEngine.Coroutine _refresh;
        /// <summary>
        /// Frame of the last pointer-down, -1 before any, so the selection a click causes in that
        /// same frame does not start a tip.
        /// </summary>
        private int _pressedFrame = -1;

        internal static KitHoverName Set(UnityEngine.Component control, string name, UnityEngine.RectTransform beside = null)
        {
            // With no existing component and an empty name, nothing is added and null is returned;
            // an existing component given an empty name keeps it, and Usable becomes false.
            var hover = control.GetComponent<KitHoverName>();
            if (hover == null && string.IsNullOrEmpty(name)) return null;
            if (hover == null) hover = control.gameObject.AddComponent<KitHoverName>();
            // An unchanged name and anchor return early, so a tip already showing is not torn down
            // and rebuilt.
            if (hover.Name == name && hover._beside == beside) return hover;
            hover.Hide(); hover.Name = name; hover._beside = beside;
            hover._control = control.GetComponent<UnityEngine.UI.Selectable>();
            return hover;
        }

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData e) { Begin(); }
        /// <summary>
        /// After leaving a nested control, an ancestor whose area still holds the pointer gets its
        /// tip restarted.
        /// </summary>
        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData e) { Hide(); ResumeOuter(e); }
        public void OnSelect(UnityEngine.EventSystems.BaseEventData e)
        { if (UnityEngine.Time.frameCount != _pressedFrame) Begin(); }
        public void OnDeselect(UnityEngine.EventSystems.BaseEventData e) { Hide(); }
        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData e)
        { _pressedFrame = UnityEngine.Time.frameCount; Hide(); }
        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData e) { Hide(); }
        public void OnSubmit(UnityEngine.EventSystems.BaseEventData e) { Hide(); }
        private void OnDisable() { Hide(); }

        /// <summary>
        /// Requires an active, enabled component, a non-empty name, and, if a Selectable exists,
        /// that it is active and interactable.
        /// </summary>
        private bool Usable
        { get { return isActiveAndEnabled && !string.IsNullOrEmpty(Name) && (_control == null || (_control.IsActive() && _control.IsInteractable())); } }

        private void ResumeOuter(UnityEngine.EventSystems.PointerEventData e)
        {
            // Object under the pointer from the last raycast; a null event or an empty hit leaves
            // every ancestor's tip alone.
            var hit = e == null || e.pointerCurrentRaycast.gameObject == null ? null : e.pointerCurrentRaycast.gameObject.transform;
            if (hit == null) return;
            // The nearest ancestor with a tip whose subtree holds the hit wins, and the walk stops
            // there.
            for (var parent = transform.parent; parent != null; parent = parent.parent)
            {
                var owner = parent.GetComponent<KitHoverName>();
                if (owner != null && hit.IsChildOf(owner.transform)) { owner.Begin(); return; }
            }
        }

        private void Begin()
        {
            if (!Usable || _current == this) return;
            // HoverNameRules.Replaces is given whether the current tip's control lies inside this
            // one; a false answer leaves the current tip in place.
            if (_current != null && !HoverNameRules.Replaces(_current.transform.IsChildOf(transform))) return;
            if (_current != null) _current.Hide();
            // _current is claimed before the delay, so a pending tip already blocks or yields to
            // others.
            _current = this; _delay = StartCoroutine(Ready());
        }

        private System.Collections.IEnumerator Ready()
        {
            // Real-time wait, so a zero timeScale does not hold the tip back; _delay is cleared
            // before Hide can run below.
            yield return new UnityEngine.WaitForSecondsRealtime(HoverNameRules.Delay); _delay = null;
            // The control may have been disabled or renamed during the wait, so the check is
            // repeated.
            if (!Usable) { Hide(); yield break; }
            _label = Parts.Rect("CyriBex.HoverName", Core.Root.Transform);
            var group = _label.gameObject.AddComponent<UnityEngine.CanvasGroup>();
            // The tip takes no raycasts, so it does not pull pointer events from the control it
            // covers.
            group.blocksRaycasts = false; group.interactable = false;
            var box = RoundedBox.Attach(_label.gameObject); box.BorderOverride = 1f;
            box.Fill.raycastTarget = false;
            var text = Text.Create(_label, "Name", Name);
            // Rich text is off so the name is shown exactly as given.
            text.raycastTarget = false; text.richText = false;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
            RoundedBox.Inset(text.rectTransform, 0f);
            // Padding of 8 on each side and 4 above and below matches the +16 and +8 added in
            // Refresh.
            text.rectTransform.offsetMin = new UnityEngine.Vector2(8f, 4f);
            text.rectTransform.offsetMax = new UnityEngine.Vector2(-8f, -4f);
            _label.anchorMin = _label.anchorMax = new UnityEngine.Vector2(0.5f, 0.5f);
            // With centred anchors and a bottom-left pivot, anchoredPosition places the tip's
            // lower-left corner.
            _label.pivot = UnityEngine.Vector2.zero;
            // Hide removes both subscriptions.
            Theme.Changed += Refresh; ScreenWindows.Changed += Refresh; Refresh();
        }

        private void Refresh()
        {
            // A change made while the canvas is rebuilding is put off one frame through
            // RequestRefresh.
            if (UnityEngine.UI.CanvasUpdateRegistry.IsRebuildingLayout() || UnityEngine.UI.CanvasUpdateRegistry.IsRebuildingGraphics()) { RequestRefresh(); return; }
            if (_label == null) return;
            if (!Usable) { Hide(); return; }
            var parent = (UnityEngine.RectTransform)_label.parent;
            var area = parent.rect;
            var title = _label.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            Theme.StyleText(title, TextRole.Body); title.color = Theme.Text;
            var preferred = title.GetPreferredValues(Name);
            // Text width plus padding, capped to the parent less 8; e.g. preferred 120 gives 136,
            // but a parent 100 wide caps it at 92 and the ellipsis trims the text.
            var width = UnityEngine.Mathf.Min(preferred.x + 16f, UnityEngine.Mathf.Max(1f, area.width - 8f));
            var height = UnityEngine.Mathf.Min(preferred.y + 8f, UnityEngine.Mathf.Max(1f, area.height - 8f));
            _label.sizeDelta = new UnityEngine.Vector2(width, height);
            var button = (UnityEngine.RectTransform)transform;
            // Scales the tip to the control's size relative to the label's parent; e.g. a ratio of
            // 1.5 stays 1.5, a ratio of 3 is held at 2; the 0.0001 floor avoids a division by
            // zero.
            var relativeScale = UnityEngine.Mathf.Clamp(button.lossyScale.y / UnityEngine.Mathf.Max(0.0001f, parent.lossyScale.y), 0.5f, 2f);
            _label.localScale = UnityEngine.Vector3.one * relativeScale;
            var rect = button.rect;
            // Top-centre of the button in the parent's local space.
            var buttonPosition = ScreenWindows.In(button, button.TransformPoint(new UnityEngine.Vector3(rect.center.x, rect.yMax, 0)), parent);
            // Placement bounds keep a 4-unit margin inside the parent.
            var left = area.xMin + 4f; var right = area.xMax - 4f;
            var bottom = area.yMin + 4f; var top = area.yMax - 4f;
            if (_beside != null)
            {
                var beside = _beside.rect;
                var besideLeft = ScreenWindows.In(_beside, _beside.TransformPoint(new UnityEngine.Vector3(beside.xMin, beside.center.y)), parent).x;
                var besideRight = ScreenWindows.In(_beside, _beside.TransformPoint(new UnityEngine.Vector3(beside.xMax, beside.center.y)), parent).x;
                var buttonCentreY = ScreenWindows.In(button, button.TransformPoint((UnityEngine.Vector3)rect.center), parent).y;
                // HoverNameRules.Beside gets the anchor rect's left and right edges, the button's
                // vertical centre, the scaled tip size and the bounds.
                var placement = HoverNameRules.Beside(besideLeft, besideRight, buttonCentreY, width * relativeScale, height * relativeScale, left, bottom, right, top);
                // Less than 16 scaled units of room hides the tip instead of showing a sliver.
                if (placement.Width < 16f * relativeScale) { Hide(); return; }
                // The placed width is divided by relativeScale, because sizeDelta is applied
                // before localScale.
                _label.sizeDelta = new UnityEngine.Vector2(placement.Width / relativeScale, height);
                _label.anchoredPosition = new UnityEngine.Vector2(placement.Left, placement.Bottom);
            }
            else
            { var placement = HoverNameRules.Place(buttonPosition.x, buttonPosition.y, width * relativeScale, height * relativeScale, left, bottom, right, top); _label.anchoredPosition = new UnityEngine.Vector2(placement.Left, placement.Top); }
            // Radius and colours are reapplied on every refresh, so a theme change reaches a
            // visible tip.
            var box = _label.GetComponent<RoundedBox>(); box.RadiusOverride = Theme.RadiusTip;
            box.Fill.color = Theme.Tip; box.Border.color = Theme.Border; box.Refresh();
        }

        /// <summary>
        /// Size changes are handled one frame later rather than inside Unity's callback.
        /// </summary>
        private void OnRectTransformDimensionsChange() { RequestRefresh(); }
        /// <summary>
        /// At most one deferred refresh is queued, and none on an inactive object, where a
        /// coroutine cannot start.
        /// </summary>
        private void RequestRefresh() { if (_refresh == null && isActiveAndEnabled) _refresh = StartCoroutine(RefreshAfterLayout()); }
        private System.Collections.IEnumerator RefreshAfterLayout() { yield return null; _refresh = null; Refresh(); }
        internal static void HideCurrent() { if (_current != null) _current.Hide(); }

        internal void Hide()
        {
            // Each step checks its own state, so Hide can be called any number of times.
            if (_refresh != null) { StopCoroutine(_refresh); _refresh = null; }
            if (_delay != null) { StopCoroutine(_delay); _delay = null; }
            Theme.Changed -= Refresh; ScreenWindows.Changed -= Refresh;
            // Deactivating first hides the tip at once, since Destroy takes effect only at the end
            // of the frame.
            if (_label != null) { _label.gameObject.SetActive(false); Destroy(_label.gameObject); _label = null; }
            if (_current == this) _current = null;
        }
    }
}
