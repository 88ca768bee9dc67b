using System;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI;

/// <summary>a framed, scrolling vertical stack of rows. a bare list is the same box without its own paint.
/// its height is set by whoever placed the list, never by its children.</summary>
public class KitList : MonoBehaviour
{
    RoundedBox _box;
    LayoutElement _size;
    ScrollRect _scroll;
    RectTransform _viewport;
    VerticalLayoutGroup _rows;
    ContentSizeFitter _contentFit;
    KitScrollbar _bar;
    KitClipMask _mask;
    float _height;
    bool _bare;
    int _groups;
    LookStamp _look;

    // retained layout: the layout components run only while the rows or the list's geometry changed
    readonly RetainedListLayout _retained = new RetainedListLayout();
    /// <summary>
    /// -1 never equals a frame count, so the first re-create is never held back.
    /// </summary>
    int _layoutRetired = -1;
    bool _retainLayout;

    /// <summary>when set, the vertical layout group and the content size fitter are removed once the layout has
    /// settled and come back on frames where the rows or the geometry changed. turning it off restores them.</summary>
    public bool RetainLayout { get => _retainLayout;
        // Invalidate makes turning it on lay the rows out once more before the components are
        // removed; turning it off brings them back at once.
        set { if (_retainLayout == value) return; _retainLayout = value; _retained.Invalidate(); if (!value) SetContentLayout(true); } }

    /// <summary>forces the next layout pass while the layout is retained. AddRow, AddGroup and Clear call it on
    /// their own; a caller that reshapes the rows another way calls it itself.</summary>
    public void InvalidateLayout()
    {
        if (!RetainLayout) return;   // the layout runs every frame anyway
        _retained.Invalidate();
        SetContentLayout(true);
    }

    void SetContentLayout(bool value)
    {
        // Returning here leaves the components off until a later call, when the old ones are gone.
        if (value && _rows == null && _layoutRetired == Time.frameCount) return;   // the removed components linger until the frame ends
        if (value && _rows == null) CreateContentLayout();
        if (!value && _rows != null)
        {
            // Destroy only takes effect at the end of the frame, so each component is disabled
            // first to stop it acting for the rest of this one.
            _rows.enabled = false;
            Destroy(_rows);
            _rows = null;
            _contentFit.enabled = false;
            Destroy(_contentFit);
            _contentFit = null;
            _layoutRetired = Time.frameCount;
        }
        // The content clip is enabled exactly while the layout components exist; the mask is
        // touched only when that state flips.
        var clip = Content.GetComponent<KitClipContent>();
        if (clip.enabled != value)
        {
            clip.enabled = value;
            _mask.Touch();
        }
    }

    void CreateContentLayout()
    {
        _rows = Content.gameObject.AddComponent<VerticalLayoutGroup>();
        _rows.childControlWidth = _rows.childControlHeight = true;
        _rows.childForceExpandWidth = true;
        // expand would split any surplus height between the rows; the rows keep their preferred height
        _rows.childForceExpandHeight = false;
        // Restyle keeps this spacing in step when Bare changes.
        _rows.spacing = _bare ? 2f : 0f;

        // the content grows with its rows so the scroll area can move it
        _contentFit = Content.gameObject.AddComponent<ContentSizeFitter>();
        _contentFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    }

    void LateUpdate()
    {
        // while retained, the layout runs only when the rows or the geometry changed
        if (RetainLayout)
        {
            // Any change in viewport width, content size or theme version asks for a pass; with
            // none, the components stay removed.
            SetContentLayout(_retained.NeedsLayout((_viewport.rect.width, Content.rect.size, Theme.Version), Time.frameCount));
            return;
        }
        // Brings the layout back when a re-create was deferred above, or after it was removed
        // while retained.
        if (_rows == null) SetContentLayout(true);
    }

    /// <summary>no paint and no inset: for lists placed where a frame already exists</summary>
    public bool Bare { get => _bare; set { _bare = value; Restyle(); } }

    public RectTransform Content { get; private set; }
    public float Height { get => _height; set { _height = value; Restyle(); } }

    internal static KitList Create(Transform parent, float height)
    {
        var go = new GameObject("CyriBex.List", typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var list = go.AddComponent<KitList>();
        // The field, not the property: Restyle would run before any of the parts exist.
        list._height = height;
        list._box = RoundedBox.Attach(go, false);
        list._size = go.AddComponent<LayoutElement>();
        list._size.flexibleWidth = 1;

        var vp = new GameObject("Viewport", typeof(RectTransform));
        vp.transform.SetParent(go.transform, false);
        // the viewport clips with its own mask component instead of Image plus Mask; Restyle insets it inside the border
        list._mask = vp.AddComponent<KitClipMask>();
        list._viewport = (RectTransform)vp.transform;
        list._viewport.anchorMin = Vector2.zero;
        list._viewport.anchorMax = Vector2.one;

        // the rows live on a child of the viewport, not on the viewport itself: a ScrollRect moves
        // content.localPosition directly, and the clip must not move with its own content
        var cgo = new GameObject("Rows", typeof(RectTransform));
        cgo.transform.SetParent(vp.transform, false);
        list.Content = (RectTransform)cgo.transform;
        list.Content.anchorMin = new Vector2(0f, 1f);
        list.Content.anchorMax = new Vector2(1f, 1f);
        list.Content.pivot = new Vector2(0.5f, 1f);
        // Stretched along the top with its pivot there, the content grows downward, and at y 0 the
        // first row sits at the viewport's top edge.
        list.Content.offsetMin = list.Content.offsetMax = Vector2.zero;

        list.CreateContentLayout();
        list._mask.Content = list.Content;

        // the clip follows the content through its own component, whose enable is toggled together with the layout
        cgo.AddComponent<KitClipContent>().Mask = list._mask;

        list._bar = KitScrollbar.Create(go.transform, 1f + Theme.Spacing, false);

        list._scroll = go.AddComponent<KitPageScroll>();
        list._scroll.viewport = list._viewport;
        list._scroll.content = list.Content;
        list._scroll.horizontal = false;
        list._scroll.vertical = true;
        // Clamped stops at both ends with no elastic overscroll.
        list._scroll.movementType = ScrollRect.MovementType.Clamped;
        list._bar.Attach(list._scroll);

        list.Restyle();
        return list;
    }

    /// <summary>redraws the mask after rows move without any of its own geometry changing: a row expanding or
    /// collapsing shifts its siblings. a rect edit would fire on its own; a direct position write does not</summary>
    public void Touch()
    {
        if (_mask != null) _mask.Touch();
    }

    /// <summary>passes through to the mask's EveryPass; false while there is no mask</summary>
    public bool EveryPass { get => _mask != null && _mask.EveryPass; set { if (_mask != null) _mask.EveryPass = value; } }

    /// <summary>hands the rows to a virtual list that binds only the visible slice; the native row layout steps out</summary>
    public KitVirtualList VirtualRows(int count, Action<KitRow, int> bind, float height = 48f)
    {
        // The layout components are only disabled, not destroyed; a second call reuses the virtual
        // list already on the object.
        if (_rows != null) _rows.enabled = false;
        var fit = Content.GetComponent<ContentSizeFitter>();
        if (fit != null) fit.enabled = false;
        var v = GetComponent<KitVirtualList>() ?? gameObject.AddComponent<KitVirtualList>();
        v.Set(this, _scroll, count, height, bind);
        return v;
    }

    /// <summary>appends one row and returns it; the caller binds the row. the row is tracked on the ledger as "kit row"</summary>
    public KitRow AddRow(string label) { InvalidateLayout(); var r = KitRow.Create(Content, label); Core.LedgerTrack.Object(r.gameObject, "kit row"); return r; }

    /// <summary>one settings group: a body sized by its position in the list, with the section stretched along the body's bottom edge</summary>
    public KitSection AddGroup(string label, int count)
    {
        InvalidateLayout();
        var body = Parts.Rect("CyriBex.Group", Content);
        // Only the first group after Create or Clear gets the first-group height; the count goes
        // up after the check.
        Parts.Size(body.gameObject, 0, RowMath.GroupHeight(_groups++ == 0));

        var section = Kit.Section(body, label, RowMath.Count(count), false);
        Parts.Ignore(section.gameObject);
        var sr = section.Rect; sr.anchorMin = Vector2.zero; sr.anchorMax = new Vector2(1f, 0f); sr.pivot = new Vector2(0.5f, 0f);
        // The section runs 10 in from each side and spans 3 to 21 above the body's bottom, 18
        // tall.
        sr.offsetMin = new Vector2(10, 3); sr.offsetMax = new Vector2(-10, 21);
        return section;
    }

    /// <summary>clears the rows and the group count; the caller re-adds whatever is current</summary>
    public void Clear()
    {
        InvalidateLayout();
        // Destroyed children stay under Content until the frame ends, so rows added in the same
        // frame come after them; the loop is not disturbed, as nothing is detached yet.
        foreach (Transform c in Content) Destroy(c.gameObject);
        _groups = 0;
    }

    /// <summary>a hairline between row groups</summary>
    public void AddDivider()
    {
        var go = new GameObject("CyriBex.Divider", typeof(RectTransform));
        go.transform.SetParent(Content, false);
        var le = go.AddComponent<LayoutElement>();
        // With the 1px line centred (-0.5 to 0.5) and 6 in from each side, a divider is 9 tall.
        le.preferredHeight = 9;
        le.minHeight = 9;

        var line = new GameObject("Line", typeof(RectTransform));
        line.transform.SetParent(go.transform, false);
        Graphic img = line.AddComponent<Image>();   // the divider is one line in the stroke color
        img.color = Theme.Line;
        img.raycastTarget = false;
        var lr = (RectTransform)line.transform;
        lr.anchorMin = new Vector2(0, 0.5f);
        lr.anchorMax = new Vector2(1, 0.5f);
        lr.offsetMin = new Vector2(6, -0.5f);
        lr.offsetMax = new Vector2(-6, 0.5f);
    }

    void OnEnable()
    {
        Theme.Changed += Restyle;
        // Theme changes while disabled are missed by the handler; the stamp catches them here.
        if (_look.Stale(Theme.Version)) Restyle();
    }

    void OnDisable()
    {
        Theme.Changed -= Restyle;
    }

    void Restyle()
    {
        // AddComponent runs OnEnable before Create assigns the parts, and Bare or Height can be
        // set early; Create calls Restyle once everything exists.
        if (_box == null) return;
        InvalidateLayout();   // the inset and spacing below change the row layout
        _size.preferredHeight = _height;
        _size.minHeight = _height;

        _box.RadiusOverride = Theme.RadiusWindow;
        _box.BorderOverride = 1f;   // a fixed 1px line, never a scaled border
        var clear = new Color(0, 0, 0, 0);
        _box.Fill.color = _bare ? clear : Theme.Slot;
        _box.Border.color = _bare ? clear : Theme.Line;
        // the content stays inside the border and clear of the rounded corners, so a row never paints over the
        // stroke; bare lists paint nothing and keep no inset
        float inset = _bare ? 0 : Mathf.Max(1 + Theme.Spacing, PanelMath.CornerInset(Theme.RadiusWindow, 1));
        _viewport.offsetMin = new Vector2(inset, inset);
        // The right edge also leaves 12 for the scrollbar zone.
        _viewport.offsetMax = new Vector2(-(inset + 12f), -inset);   // clear of the scrollbar zone

        if (_rows != null) _rows.spacing = _bare ? 2f : 0f;
        // one wheel notch scrolls one row's height
        _scroll.scrollSensitivity = Theme.ControlHeight;
        _box.Refresh();
        _look.Mark(Theme.Version);
    }
}
