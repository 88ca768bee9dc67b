/*
 * Draws a progress bar of one of three kinds: a full bar with a border ring, a thin line, or an
 * overlay stretched over a parent button with a bright edge at the fill's end. Create builds a
 * masked track and the pieces for its kind, then calls Set and Restyle. Set moves the fill by
 * anchors alone. Restyle recolours from Theme whenever Theme.Changed fires while the component is
 * enabled.
 */
using CyriBex.Core;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.UI
{
  public sealed class KitProgress : MonoBehaviour
  {
    public enum Kind { Bar, Thin, InButton }

    Image _track, _fill, _edge, _ring;
    Kind _kind;
    bool _accent = true;
    float _fraction;
    bool _placed;

    /// <summary>
    /// A caller's cornerRadius shapes Bar and Thin, but InButton always switches to Theme.Radius.
    /// </summary>
    internal static KitProgress Create(Transform parent, Kind kind = Kind.Bar, float? cornerRadius = null)
    {
      var rect = Parts.Rect("CyriBex.Progress", parent);
      var bar = rect.gameObject.AddComponent<KitProgress>();
      bar._kind = kind;
      // The fill is a plain rectangle clipped by a Mask over the track.
      var radius = cornerRadius ?? ProgressRules.Radius(kind == Kind.Thin ? ProgressRules.ThinHeight : ProgressRules.BarHeight);
      // InButton covers its parent and becomes the first sibling, so the parent's other children
      // draw over it.
      if (kind == Kind.InButton) {
        Parts.Ignore(rect.gameObject);
        Parts.Stretch(rect);
        rect.SetAsFirstSibling();
        radius = Theme.Radius;
      } else {
        Parts.Size(rect.gameObject, 0f, kind == Kind.Thin ? ProgressRules.ThinHeight : ProgressRules.BarHeight).flexibleWidth = 1f;
      }
      bar._track = rect.gameObject.AddComponent<Image>();
      bar._track.sprite = Shapes.Fill(radius);
      bar._track.type = Image.Type.Sliced;
      bar._track.raycastTarget = false;
      // showMaskGraphic keeps the track visible as the background while the fill and edge are
      // clipped to its rounded shape.
      rect.gameObject.AddComponent<Mask>().showMaskGraphic = true;
      bar._fill = Parts.Flat("Fill", rect);
      if (kind == Kind.InButton) bar._edge = Parts.Flat("Edge", rect);

      if (kind == Kind.Bar) {
        bar._ring = RoundedBox.Ring(rect, "CyriBex.Border");
        bar._ring.sprite = Shapes.Ring(radius, 1f);
      }
      bar.Set(0f);
      bar.Restyle();
      return bar;
    }

    public bool Accent { get { return _accent; } set { _accent = value; Restyle(); } }
    public float Fraction { get { return _fraction; } }

    public void Set(float fraction)
    {
      var clamped = ProgressRules.Clamp(fraction);
      // _placed forces the first call through even when it equals the default zero; later calls
      // with the same clamped value return early.
      if (_placed && _fraction == clamped) return;
      _placed = true;
      _fraction = clamped;
      var fill = _fill.rectTransform;
      if (fill.anchorMin != Vector2.zero) fill.anchorMin = Vector2.zero;
      // Width comes from anchors only: 0.4 anchors the fill from x 0 to 0.4, and zero offsets make
      // it cover exactly that span.
      var max = new Vector2(_fraction, 1f);
      if (fill.anchorMax != max) fill.anchorMax = max;
      if (fill.offsetMin != Vector2.zero) fill.offsetMin = Vector2.zero;
      if (fill.offsetMax != Vector2.zero) fill.offsetMax = Vector2.zero;
      if (_fill.gameObject.activeSelf != _fraction > 0f) _fill.gameObject.SetActive(_fraction > 0f);
      // The edge keeps a constant width from the fill's end.
      if (_edge == null) return;
      // At 0.4, both edge anchors sit at x 0.4 with the pivot on the right, so the EdgeWidth strip
      // extends leftward inside the fill's end at full height.
      var edge = _edge.rectTransform;
      var edgeMin = new Vector2(_fraction, 0f);
      var edgePivot = new Vector2(1f, 0.5f);
      var edgeSize = new Vector2(ProgressRules.EdgeWidth, 0f);
      if (edge.anchorMin != edgeMin) edge.anchorMin = edgeMin;
      if (edge.anchorMax != max) edge.anchorMax = max;
      if (edge.pivot != edgePivot) edge.pivot = edgePivot;
      if (edge.sizeDelta != edgeSize) edge.sizeDelta = edgeSize;
      if (edge.anchoredPosition != Vector2.zero) edge.anchoredPosition = Vector2.zero;
      var showEdge = ProgressRules.ShowsEdge(_fraction);
      if (_edge.gameObject.activeSelf != showEdge) _edge.gameObject.SetActive(showEdge);
    }

    /// <summary>
    /// The handler is subscribed only while enabled, so enabling restyles once to catch any theme
    /// change missed meanwhile.
    /// </summary>
    void OnEnable() { Theme.Changed += Restyle; Restyle(); }
    void OnDisable() { Theme.Changed -= Restyle; }

    void Restyle()
    {
      if (_track == null) return;
      switch (_kind) {
        case Kind.Thin:
          _track.color = Theme.Track;
          _fill.color = _accent ? Theme.Accent : Theme.TextDim;
          break;
        case Kind.InButton:
          // The mask keeps the button's own corners, so nothing juts out
          // past the shell.
          _track.color = Theme.Slot;
          _fill.color = Theme.AccentSoft;
          _edge.color = Theme.Accent;
          break;
        default:
          _track.color = Theme.Slot;
          _fill.color = Theme.Accent;
          _ring.color = Theme.Line;
          break;
      }
    }
  }
}
