using System;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI;

/// <summary>a padlock toggle: a 28pt rounded plate whose icon reads open while `On` is false and locked while it is
/// true. the fill follows hover and press, the border turns to the accent while locked, and a focus ring shows while
/// the button is selected. a click or a submit fires OnClick.</summary>
public class KitLockButton : Selectable, IPointerClickHandler, ISubmitHandler
{
    const float Size = 28;

    RoundedBox _box;
    Image _ring;
    LockIcon _icon;
    SelectionState _state;
    bool _on;

    public System.Action OnClick;

    /// <summary>the state you HAVE; setting it repaints</summary>
    public bool On { get => _on; set { _on = value; Paint(); } }

    internal static KitLockButton Create(Transform parent, bool on, Action onClick)
    {
        var go = new GameObject("CyriBex.LockButton", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var b = go.AddComponent<KitLockButton>();
        b.transition = Transition.None;   // every state this widget shows is one Paint draws a border and fill for
        b.OnClick = onClick;
        b._on = on;

        b._box = RoundedBox.Attach(go, false);
        b._box.RadiusOverride = Theme.Radius;
        b._box.BorderOverride = 1f;
        b._ring = RoundedBox.Ring(go.transform, "Focus");
        b._ring.enabled = false;
        // The ring reaches 2 past each edge, 32 by 32 around the 28pt plate.
        var fr = (RectTransform)b._ring.transform; fr.offsetMin = new Vector2(-2, -2); fr.offsetMax = new Vector2(2, 2);
        b.targetGraphic = b._box.Fill;

        var le = go.AddComponent<LayoutElement>();
        le.preferredWidth = le.minWidth = Size;
        le.preferredHeight = le.minHeight = Size;
        ((RectTransform)go.transform).sizeDelta = new Vector2(Size, Size);

        var icon = LockIcon.Build(go.transform);
        var ir = (RectTransform)icon.transform;
        ir.anchorMin = ir.anchorMax = new Vector2(0.5f, 0.5f);
        ir.pivot = new Vector2(0.5f, 0.5f);
        ir.anchoredPosition = Vector2.zero;
        b._icon = icon.GetComponent<LockIcon>();
        icon.SetActive(true);
        b.Paint();
        return b;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        Theme.Changed += Paint;
        // Repaints on enable, since theme changes while disabled were not heard.
        Paint();
    }

    protected override void OnDisable()
    {
        Theme.Changed -= Paint;
        base.OnDisable();
    }

    protected override void DoStateTransition(SelectionState state, bool instant)
    {
        _state = state;
        Paint();
    }

    /// <summary>
    /// Only the left button fires; right and middle clicks do nothing.
    /// </summary>
    public void OnPointerClick(PointerEventData e) { if (e.button == PointerEventData.InputButton.Left) Fire(); }
    public void OnSubmit(BaseEventData e) => Fire();

    // the click handler is ours, not Selectable's, so it checks that the button is active and interactable itself
    void Fire()
    {
        if (!this.IsActive() || !IsInteractable()) return;
        if (OnClick != null) OnClick();
    }

    void Paint()
    {
        // OnEnable runs during AddComponent, before Create has attached the box.
        if (_box == null) return;
        // Selected alone keeps the raised fill and shows the ring instead.
        bool interactive = _state == SelectionState.Highlighted || _state == SelectionState.Pressed;
        _box.Fill.color = interactive ? Theme.Track : Theme.Raised;
        _box.Border.color = _on ? Theme.Accent : Theme.Border;   // the accent border marks the locked state
        _ring.color = Theme.Accent;
        // Selectable holds one state at a time, so hover or press over a selected button hides the
        // ring.
        _ring.enabled = _state == SelectionState.Selected;
        _box.Refresh();
        // The icon reads open exactly while the button is not locked.
        if (_icon != null) _icon.Open = !_on;
    }
}
