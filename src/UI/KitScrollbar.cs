using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using CyriBex.Core;

namespace CyriBex.UI
{
    /// <summary>A slim themed vertical bar along a scroll area's right edge.
    /// The grip variant draws a line of the grip's width.</summary>
    public class KitScrollbar : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler,
        IPointerDownHandler, IPointerUpHandler
    {
        public const float Width = 4f;
        /// <summary>The painted grip's breadth.</summary>
        public const float GripWidth = 6f;
        /// <summary>
        /// Width of the lane the grip variant occupies; its drawn lines stay GripWidth wide inside
        /// it.
        /// </summary>
        public static float GripLane { get { return ScrollRevealRules.GripLane(GripWidth); } }

        /// <summary>The scrollbar the scroll binds to.</summary>
        public Scrollbar Bar { get; private set; }

        private RectTransform _rect;
        private Image _track;
        private Image _handle;
        private float _inset;
        private bool _grip;
        private bool _hover;
        private bool _held;

        /// <summary>
        /// The inset shortens the bar at both ends and pulls it in from the right edge; grip
        /// selects the line-drawn variant.
        /// </summary>
        internal static KitScrollbar Create(Transform parent, float inset,
            bool grip = false)
        {
            GameObject go = new GameObject("Scrollbar", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            KitScrollbar bar = go.AddComponent<KitScrollbar>();
            bar._inset = inset;
            bar._grip = grip;
            bar._rect = (RectTransform)go.transform;
            bar._rect.anchorMin = new Vector2(1f, 0f);
            bar._rect.anchorMax = new Vector2(1f, 1f);
            // Pivot on the right edge, so the width grows leftward into the scroll area.
            bar._rect.pivot = new Vector2(1f, 0.5f);
            Image track = go.AddComponent<Image>();
            track.type = Image.Type.Sliced;

            // The grip draws its track as a separate line and hides the bar's own image.
            bar._track = grip ? Line(go.transform, "Track") : track;
            // Made transparent rather than removed: the image still takes raycasts, so pointer
            // enter and down reach this component.
            if (grip) track.color = new Color(0f, 0f, 0f, 0f);

            GameObject slide = new GameObject("Sliding", typeof(RectTransform));
            slide.transform.SetParent(go.transform, false);
            RectTransform slideRect = (RectTransform)slide.transform;
            slideRect.anchorMin = Vector2.zero;
            slideRect.anchorMax = Vector2.one;
            slideRect.offsetMin = Vector2.zero;
            slideRect.offsetMax = Vector2.zero;

            GameObject handleObject = new GameObject("Handle", typeof(RectTransform));
            handleObject.transform.SetParent(slide.transform, false);
            Image handle = handleObject.AddComponent<Image>();
            handle.type = Image.Type.Sliced;
            bar._handle = grip ? Line(handleObject.transform, "Line") : handle;
            // The transparent handle image stays the Scrollbar's target graphic and drag surface.
            if (grip) handle.color = new Color(0f, 0f, 0f, 0f);
            RectTransform handleRect = (RectTransform)handleObject.transform;
            // The Scrollbar drives the handle's anchors from its value and size; zero offsets make
            // it fill them.
            handleRect.offsetMin = Vector2.zero;
            handleRect.offsetMax = Vector2.zero;

            bar.Bar = go.AddComponent<Scrollbar>();
            // Keyboard and gamepad navigation never stops on the bar.
            bar.Bar.navigation = new Navigation { mode = Navigation.Mode.None };
            bar.Bar.handleRect = handleRect;
            bar.Bar.targetGraphic = handle;
            bar.Bar.direction = Scrollbar.Direction.BottomToTop;
            // No built-in tint, because Paint sets the handle colour from hover and hold.
            bar.Bar.transition = Selectable.Transition.None;
            bar.Restyle();
            return bar;
        }

        // A full-height line of the grip's width along the right edge; it
        // takes no raycasts.
        private static Image Line(Transform parent, string name)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform t = (RectTransform)go.transform;
            t.anchorMin = new Vector2(1f, 0f);
            t.anchorMax = new Vector2(1f, 1f);
            t.pivot = new Vector2(1f, 0.5f);
            // Both anchors share x, so the width is exactly GripWidth; a height delta of 0 spans
            // the full height.
            t.sizeDelta = new Vector2(GripWidth, 0f);
            t.anchoredPosition = Vector2.zero;
            Image image = go.AddComponent<Image>();
            image.type = Image.Type.Sliced;
            // Pointer events fall through to the transparent image beneath.
            image.raycastTarget = false;
            return image;
        }

        /// <summary>Bind to the scroll as its auto-hiding vertical bar.</summary>
        internal void Attach(ScrollRect scroll)
        {
            scroll.verticalScrollbar = Bar;
            // The bar hides itself while the content fits the viewport.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        }

        private void OnEnable()
        {
            Theme.Changed += Restyle;
            Restyle();
        }

        private void OnDisable()
        {
            Theme.Changed -= Restyle;
            // Exit and up events may not arrive while disabled, so hover and hold are cleared
            // here.
            _hover = _held = false;
        }

        public void OnPointerEnter(PointerEventData e) { _hover = true; Paint(); }

        public void OnPointerExit(PointerEventData e) { _hover = false; Paint(); }

        public void OnPointerDown(PointerEventData e) { _held = true; Paint(); }

        public void OnPointerUp(PointerEventData e) { _held = false; Paint(); }

        private void Restyle()
        {
            // OnEnable runs inside AddComponent, before Create has set the fields.
            if (_rect == null) return;
            float breadth = _grip ? GripWidth : Width;
            // With inset 3 the bar is 6 shorter than its parent, 3 clear of each end, and sits 3
            // in from the right edge.
            _rect.sizeDelta = new Vector2(_grip ? GripLane : Width, -2f * _inset);
            _rect.anchoredPosition = new Vector2(-_inset, 0f);
            _track.color = Theme.ScrollTrack;
            // Track and handle are sliced rounded rects whose corner radius is
            // half the breadth, so their ends are fully round.
            _track.sprite = Shapes.Fill(breadth / 2f);
            _handle.sprite = Shapes.Fill(breadth / 2f);
            Paint();
        }

        // The grip is dim at rest and takes the full text tone while pointed
        // at or held.
        private void Paint()
        {
            if (_handle == null) return;
            // The plain bar's handle keeps the border tone whatever the pointer does.
            _handle.color = !_grip ? Theme.Border
                : (_hover || _held) ? Theme.Text : Theme.TextDim;
        }
    }
}
