using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
  public class KitPanel : MonoBehaviour
  {
    RoundedBox _box;
    VerticalLayoutGroup _layout, _bodyLayout;
    LayoutElement _size;
    TextMeshProUGUI _title;
    RectTransform _head, _headSlot, _headSpace, _headEnd, _body, _foot;
    Image _headLine, _footLine, _mark;
    // A named child (not the panel's own Name) so any system that walks a
    // panel's surface layers can tell "panel chrome" apart from "a separate
    // surface".
    public const string TitleSurfaceName = "CyriBex.TitleSurface";
    bool _hud, _tooltip;
    internal Selectable DefaultFocus;
    LookStamp _look;
    float? _bodySpacing;

    float _width = 420f;

    /// <summary>
    /// Null means follow the theme at three times Theme.Spacing, picked up again on each restyle.
    /// Once set, it stays fixed.
    /// </summary>
    public float BodySpacing
    {
      get { return _bodySpacing ?? Theme.Spacing * 3f; }
      set { _bodySpacing = value; Restyle(); }
    }

    public RectTransform Content { get { return _body; } }
    public TextMeshProUGUI Title { get { return _title; } }
    /// <summary>
    /// Reading Head, HeadSlot or HeadEnd builds the head band on first use; Foot does the same for
    /// the foot.
    /// </summary>
    public RectTransform Head { get { EnsureHead(); return _head; } }
    public RectTransform HeadSlot { get { EnsureHead(); return _headSlot; } }
    public RectTransform HeadEnd { get { EnsureHead(); return _headEnd; } }
    public RectTransform Foot { get { EnsureFoot(); return _foot; } }

    public bool HasHead  { get { return _head != null; } }
    public bool HasFoot  { get { return _foot != null; } }

    public void IsolateCanvas()
    {
      // One that exists is what a prefab arrived with; another would draw in
      // a place nobody asked for.
      if (GetComponent<Canvas>() != null) return;
      // With no canvas above, nothing is added.
      var above = GetComponentInParent<Canvas>();
      if (above == null) return;
      var canvas = gameObject.AddComponent<Canvas>();
      canvas.overrideSorting = false;
      // Copies the parent's shader channels so text under the new canvas gets the same vertex
      // data.
      canvas.additionalShaderChannels = above.additionalShaderChannels;
      var raycaster = above.GetComponent<GraphicRaycaster>();
      // A nested Canvas needs its own GraphicRaycaster to receive clicks. It copies the parent's
      // settings, and none is added when the parent has none.
      if (raycaster == null) return;
      var own = gameObject.AddComponent<GraphicRaycaster>();
      own.ignoreReversedGraphics = raycaster.ignoreReversedGraphics;
      own.blockingObjects = raycaster.blockingObjects;
      own.blockingMask = raycaster.blockingMask;
    }

    public void FitTitle()
    {
      if (_title == null) return;
      var element = _title.GetComponent<LayoutElement>();
      element.minWidth = 0f;
      // Zero preferred width with flexible 1 lets the title take whatever the row leaves and wrap
      // there. The spacer stops competing for that room.
      element.preferredWidth = 0f;
      element.flexibleWidth = 1f;
      _headSpace.GetComponent<LayoutElement>().flexibleWidth = 0f;
    }

    public bool Hud
    {
      get { return _hud; }
      set { _hud = value; Restyle(); }
    }

    public bool Tooltip
    {
      get { return _tooltip; }
      set { _tooltip = value; Restyle(); }
    }

    // Dialogs usually need to know when the player abandoned them; asking
    // callers to find it through the close callback was guesswork.
    public KitButton AddClose(System.Action onClose)
    {
      // Going through HeadEnd creates the head band if the panel had none.
      var close = Kit.Button(HeadEnd, null, onClose, false);
      close.Glyph = "close";
      close.HoverName = Lang.T("core.close", "Close");
      close.Size = ButtonSize.Compact;
      close.Square = true;
      close.Ghost = true;
      return close;
    }

    internal static KitPanel Create(Transform parent, string title, float width)
    {
      var root = new GameObject("CyriBex.Panel", typeof(RectTransform));
      root.transform.SetParent(parent, false);
      var panel = root.AddComponent<KitPanel>();
      panel._width = width;

      panel._box = RoundedBox.Attach(root, false, true);
      panel._box.Panel = true;

      panel._layout = root.AddComponent<VerticalLayoutGroup>();
      panel._layout.childControlWidth = true;
      panel._layout.childControlHeight = true;
      panel._layout.childForceExpandWidth = true;
      // Children keep their own heights, and extra room is not spread across head, rules and body.
      panel._layout.childForceExpandHeight = false;

      // Horizontal is fitted too, because a HUD has no host to give it a
      // width: the bar or the dialog is wider than the stored minimum, and
      // without this the panel stops where that number says.
      panel._size = root.AddComponent<LayoutElement>();
      var sizer = root.AddComponent<ContentSizeFitter>();
      sizer.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
      sizer.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

      // Body last among the children, so it is the one that fits.
      var body = new GameObject("Body", typeof(RectTransform));
      // Body exists first so EnsureHead can insert the head at its index and EnsureFoot can append
      // after it.
      body.transform.SetParent(root.transform, false);
      panel._body = (RectTransform)body.transform;
      panel._bodyLayout = body.AddComponent<VerticalLayoutGroup>();
      panel._bodyLayout.childControlWidth = true;
      panel._bodyLayout.childControlHeight = true;
      panel._bodyLayout.childForceExpandWidth = true;
      panel._bodyLayout.childForceExpandHeight = false;
      // Only gives up space when the head or foot run out of it — asking a
      // wrapping label for more room than its width allows turns into
      // TMP's runaway wrap loop.
      body.AddComponent<LayoutElement>().flexibleHeight = 1f;

      if (!string.IsNullOrEmpty(title)) {
        panel.EnsureHead();
        panel._title = Text.Create(panel._head, "Title", title);
        panel._title.alignment = TextAlignmentOptions.Left;
        Kit.WrapText(panel._title);
        // -1 leaves the preferred width unset, so the text's own width drives it until FitTitle.
        panel._title.GetComponent<LayoutElement>().preferredWidth = -1f;
        // The title is created after Slot, Space and End, so it is moved in front of them.
        panel._title.transform.SetAsFirstSibling();
      }

      panel.Restyle();
      return panel;
    }

    // Kit.Card never pays for a head band or a rule it has no title or
    // foot to draw.
    void EnsureHead()
    {
      if (_head != null) return;
      _head = Row("Head", PanelMath.TitleRow);
      // The head takes the body's index and pushes the body down; the rule goes between them,
      // giving Head, HeadLine, Body.
      _head.SetSiblingIndex(_body.GetSiblingIndex());
      _headLine = Line("HeadLine");
      _headLine.transform.SetSiblingIndex(_head.GetSiblingIndex() + 1);
      _headSlot = Slot(_head, "Slot", false);
      _headSpace = Slot(_head, "Space", true);
      _headEnd = Slot(_head, "End", false);
      Restyle();
    }

    void LateUpdate()
    {
      if (_title == null || _head == null) return;
      // With the root layout disabled, the title shrinks its font between the List and WindowTitle
      // sizes instead of growing the head.
      var wraps = !_layout.enabled;
      if (_title.enableAutoSizing != wraps) _title.enableAutoSizing = wraps;
      if (wraps) {
        _title.fontSizeMin = Theme.TextSize(TextRole.List);
        _title.fontSizeMax = Theme.TextSize(TextRole.WindowTitle);
        return;
      }
      var head = _head.GetComponent<LayoutElement>();
      // The head grows with a wrapped title but not below its minimum: a 30-high title keeps 52,
      // and a 58-high one asks for 70.
      var height = Mathf.Max(head.minHeight, _title.preferredHeight + 12f);
      if (!Mathf.Approximately(head.preferredHeight, height)) head.preferredHeight = height;
    }

    void EnsureFoot()
    {
      if (_foot != null) return;
      // Both go after the body, giving Body, FootLine, Foot.
      _footLine = Line("FootLine");
      _foot = Row("Foot", PanelMath.FootRow);
      Restyle();
    }

    RectTransform Row(string name, float height)
    {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(transform, false);
      var layout = go.AddComponent<HorizontalLayoutGroup>();
      layout.padding = new RectOffset(16, 16, 0, 0);
      layout.spacing = PanelMath.RowGap;
      layout.childAlignment = TextAnchor.MiddleLeft;
      layout.childControlWidth = layout.childControlHeight = true;
      layout.childForceExpandWidth = layout.childForceExpandHeight = false;
      var element = go.AddComponent<LayoutElement>();
      // Fixed bands with no flexible height, so the body absorbs any spare height.
      element.minHeight = element.preferredHeight = height;
      element.flexibleHeight = 0f;
      return (RectTransform)go.transform;
    }

    static RectTransform Slot(Transform row, string name, bool stretch)
    {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(row, false);
      if (stretch) {
        // The stretch slot is a spacer that pushes End to the right edge.
        go.AddComponent<LayoutElement>().flexibleWidth = 1f;
        return (RectTransform)go.transform;
      }
      var layout = go.AddComponent<HorizontalLayoutGroup>();
      layout.spacing = PanelMath.RowGap;
      layout.childAlignment = TextAnchor.MiddleLeft;
      layout.childControlWidth = layout.childControlHeight = true;
      layout.childForceExpandWidth = layout.childForceExpandHeight = false;
      return (RectTransform)go.transform;
    }

    Image Line(string name)
    {
      var go = new GameObject(name, typeof(RectTransform));
      go.transform.SetParent(transform, false);
      var image = go.AddComponent<Image>();
      image.raycastTarget = false;
      var element = go.AddComponent<LayoutElement>();
      element.minHeight = element.preferredHeight = PanelMath.Hairline;
      element.flexibleHeight = 0f;
      return image;
    }

    void OnEnable()
    {
      KeyHints.Register(this);
      Theme.Changed += Restyle;
      PanelLook.Changed += Restyle;
      // Look changes made while disabled reached no handler, so the stamp catches them here.
      if (_look.Stale(PanelLook.Version)) Restyle();
      // OnEnable also fires inside AddComponent, before Create has attached the box. HUD panels
      // are not reported as opened.
      if (_box != null && !_hud) PanelLook.Opened(_box.Fill.transform);
    }
    void OnDisable()
    {
      KeyHints.Unregister(this);
      Theme.Changed -= Restyle;
      PanelLook.Changed -= Restyle;
    }

    void TitleMark()
    {
      var row = PanelLook.TitleRow;
      var show = _title != null && !_hud && !row.Empty && row.Place == LookPlace.Lead;
      // The mark is created only once it has to show; after that it is just toggled.
      if (_mark == null) {
        if (!show) return;
        _mark = Parts.Flat("CyriBex.TitleMark", _head);
      }
      _mark.gameObject.SetActive(show);
      if (!show) return;
      _title.transform.SetAsFirstSibling();
      // Title first, then the mark ahead of it, giving mark, title, then the slots.
      _mark.transform.SetAsFirstSibling();
      Parts.Size(_mark.gameObject, row.Width, row.Height);
      row.Fill(_mark);
      _mark.color = row.Colour(1f);
    }

    // Stands on Theme with Kit.Card and Kit.Dialog, so a theme flip moves
    // the whole mod. Kit.Style cannot: a panel is not a Selectable.
    void Restyle()
    {
      // OnEnable fires inside AddComponent, before Create has built the box and layouts, so there
      // is nothing to style yet.
      if (_box == null || _bodyLayout == null) return;
      _box.Hud = _hud;
      _box.RadiusOverride = _tooltip ? Theme.RadiusTip : Theme.RadiusWindow;
      _box.Fill.color = _hud ? Theme.PanelHud : Theme.Panel;
      _box.Border.color = Theme.Border;
      // Vertical inset belongs to the caller now: the craft tooltip wants
      // it, the field tip must not have it or the HUD grows.
      Parts.Pad(_layout, 0, 0, 0, 0);
      _layout.spacing = 0f;
      Parts.Pad(_bodyLayout, 16, 16, 14, 14);
      _bodyLayout.spacing = BodySpacing;
      _size.preferredWidth = _width;
      if (_headLine != null) _headLine.color = Theme.Line;
      if (_head != null) {
        PanelLook.Layer(_head, TitleSurfaceName, PanelLook.TitleRow, _box.RadiusOverride, 0);
        TitleMark();
      }
      if (_footLine != null) _footLine.color = Theme.Line;
      if (_title != null) {
        _title.font = Theme.HeadingFont;
        _title.fontSize = Theme.HeadingSize;
        _title.color = Theme.Heading;
        Theme.StyleText(_title, TextRole.WindowTitle);
      }
      _box.Refresh();
      // Recording the version lets OnEnable skip a restyle when nothing has changed since.
      _look.Mark(PanelLook.Version);
    }
  }
}
