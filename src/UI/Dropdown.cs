using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using CyriBex.Core;

namespace CyriBex.UI
{
    /// Dropdown that reports the picked option through OnChanged. The menu
    /// is built on each open in a layer at the root overlay, so the rows draw
    /// above every panel and stay inside the host panel's bounds.
    public class KitDropdown : Selectable, IPointerClickHandler, ISubmitHandler, ICancelHandler
    {
        private string[] _options = new string[0];
        private RoundedBox _box;
        private Image _ring;
        private LayoutElement _size;
        private TextMeshProUGUI _label;
        private Image[] _chevron;
        private int _index;
        private bool _locked;
        private bool _focused;
        private const float DimOpacity = 0.45f;
        private const int MenuPad = 4;
        private const float MenuGap = 4f;
        private const float MenuInset = 8f;
        private bool _forcedOpen;
        private GameObject _layer;
        private int _hover = -1;
        private int _stepFrame = -1;
        private static KitDropdown _open;
        private readonly List<Image> _itemBgs = new List<Image>();
        private readonly List<TextMeshProUGUI> _itemTexts = new List<TextMeshProUGUI>();
        private string _caption;
        public Action<int> OnChanged;
        /// When set, the collapsed control shows this fixed text instead of the
        /// current option. A dropdown works like any button: the caption is its
        /// verb and the menu is where the choice lives. Leaving it null keeps
        /// the control a plain value picker, where echoing the selection is the
        /// whole point of the widget.
        public string Caption
        {
            get { return _caption; }
            set { _caption = value; ShowLabel(); }
        }

        /// Minimum width of the open menu.
        public float MenuMinWidth { get; set; }
        bool _fillWidth;
        /// Take the row's width instead of the fixed one.
        public bool FillWidth { get { return _fillWidth; } set { _fillWidth = value; Restyle(); } }

        public int Index
        {
            get { return _index; }
            // Out-of-range values are clamped rather than rejected. With 5 options, 9 becomes 4
            // and -3 becomes 0. With no options the index stays 0 and the label shows an empty
            // string.
            set { _index = Mathf.Clamp(value, 0, Math.Max(0, _options.Length - 1)); ShowLabel(); }
        }
        /// True while the shared options menu is on screen.
        public bool IsOpen { get { return _layer != null; } }
        /// The instance whose menu is open right now, if any.
        internal static KitDropdown OpenOne { get { return _open != null && _open.IsOpen ? _open : null; } }

        /// Interactable ends whatever interaction is in flight, the menu
        /// included, so a closed control never strands an open one.
        public bool Interactable
        {
            get { return base.interactable; }
            set { base.interactable = value; if (!value) Close(); Paint(); }
        }
        public bool Locked
        {
            get { return _locked; }
            set { _locked = value; if (value) Close(); Paint(); }
        }

        internal static KitDropdown Create(Transform parent, string[] options, int index, Action<int> onChanged)
        {
            GameObject go = new GameObject("CyriBex.Dropdown", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            KitDropdown d = go.AddComponent<KitDropdown>();
            // The Selectable's own tint transition is switched off, so DoStateTransition and Paint
            // alone decide the colours.
            d.transition = Transition.None; // visual states come from our rounded fill
            d._options = options ?? new string[0];
            d._size = go.AddComponent<LayoutElement>();
            d._box = RoundedBox.Attach(go, false);
            d._box.BorderOverride = 1f;
            d.targetGraphic = d._box.Fill;
            d._ring = RoundedBox.Ring(go.transform, "Focus");
            RectTransform ringRt = (RectTransform)d._ring.transform;
            ringRt.offsetMin = new Vector2(-1f, -1f);
            ringRt.offsetMax = new Vector2(1f, 1f);
            d._ring.enabled = false;

            d._label = Text.Create(go.transform, "Label", "");
            d._label.alignment = TextAlignmentOptions.MidlineLeft;
            RectTransform labelRt = (RectTransform)d._label.transform;
            labelRt.anchorMin = Vector2.zero;
            labelRt.anchorMax = Vector2.one;
            labelRt.offsetMin = new Vector2(10f, 0f);
            labelRt.offsetMax = new Vector2(-28f, 0f); // leaves the chevron's lane

            d._chevron = Chevron(go.transform);
            d.OnChanged = onChanged;
            // Set through the property so the starting index is clamped to the options and the
            // label is filled.
            d.Index = index;
            d.Restyle();

            return d;
        }

        /// Two joined bars drawn as a down chevron.
        internal static Image[] Chevron(Transform parent)
        {
            GameObject holder = new GameObject("Chevron", typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            RectTransform hrt = (RectTransform)holder.transform;
            hrt.anchorMin = hrt.anchorMax = new Vector2(1f, .5f);
            hrt.sizeDelta = new Vector2(10f, 6f);
            hrt.anchoredPosition = new Vector2(-15f, 0f);

            Image[] arms = new Image[2];
            for (int i = 0; i < 2; i++)
            {
                GameObject bar = new GameObject(i == 0 ? "Left" : "Right", typeof(RectTransform));
                bar.transform.SetParent(holder.transform, false);
                Image im = bar.AddComponent<Image>();
                im.raycastTarget = false;
                RectTransform rt = (RectTransform)bar.transform;
                rt.sizeDelta = new Vector2(7f, 2f);
                rt.anchoredPosition = new Vector2(i == 0 ? -2.2f : 2.2f, 0f);
                rt.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -45f : 45f);
                arms[i] = im;
            }
            return arms;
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
            Close();
            base.OnDisable();
        }

        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            // Only the Selected state counts as focus; highlighted and pressed states draw like
            // normal.
            _focused = state == SelectionState.Selected;
            Paint();
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            Toggle();
        }

        public void OnSubmit(BaseEventData e)
        {
            // Submit on an open menu picks the highlighted row, or the current value if nothing is
            // highlighted.
            if (IsOpen) Choose(_hover >= 0 ? _hover : _index);
            else Toggle();
        }

        bool Usable { get { return IsActive() && IsInteractable() && !_locked; } }

        public void Toggle()
        {
            if (IsOpen) Close();
            else if (Usable) Open();
        }

        void Update()
        {
            if (!IsOpen) return;
            if (ZInput.GetKeyDown(KeyCode.Escape, false) || ZInput.GetButtonDown("JoyButtonB"))
            {
                // Own the key and the act. Escape arrives in more than one
                // place in the same frame, and closing the menu must not read
                // as an exit from the still-open page behind it.
                Dismiss();
                return;
            }
            if (ZInput.GetKeyDown(KeyCode.DownArrow, false)) Step(1);
            else if (ZInput.GetKeyDown(KeyCode.UpArrow, false)) Step(-1);
        }

        /// Stepping keys are not consumed here; ZInput keys are read straight
        /// off the device, so the frame guard is what keeps one press to one step.
        void Step(int direction)
        {
            // A single arrow press can reach both Update and OnMove in one frame.
            if (_stepFrame == Time.frameCount) return;
            _stepFrame = Time.frameCount;
            SetHover(DropdownRules.NextHover(_hover, _index, _options.Length, direction));
        }

        /// Closed, left and right change the value like a slider; open, up and
        /// down move the highlight through the menu.
        public override void OnMove(AxisEventData e)
        {
            if (!IsOpen && e != null && Usable
                && (e.moveDir == MoveDirection.Left || e.moveDir == MoveDirection.Right))
            {
                // Left and right commit the new value at once and fire OnChanged, with no menu
                // shown.
                Choose((int)PadNavigationRules.Step(_index, 0f, _options.Length - 1, 1f, e.moveDir == MoveDirection.Left ? -1 : 1));
                return;
            }
            // A closed control passes every other direction to the Selectable, so focus can move
            // to neighbouring controls.
            if (!IsOpen) { base.OnMove(e); return; }
            if (e == null) return;
            if (e.moveDir == MoveDirection.Down) Step(1);
            else if (e.moveDir == MoveDirection.Up) Step(-1);
        }

        /// Close this menu AND take the escape and back inputs, so the page
        /// behind it cannot read the same press as its own close.
        internal void Dismiss()
        {
            WindowInput.TakeEscape();
            WindowInput.TakeBack();
            Close();
            // Put the selection back on the control so focus stays here.
            EventSystem es = EventSystem.current;
            // Re-selects the control only while it is active and enabled.
            if (es != null && isActiveAndEnabled) es.SetSelectedGameObject(gameObject);
        }

        public void OnCancel(BaseEventData e)
        {
            if (IsOpen) Dismiss();
        }

        void Choose(int i)
        {
            // The property clamps i, so OnChanged receives the clamped index. The handler runs
            // after Close, so it always sees this menu shut.
            Index = i;
            Close();
            if (OnChanged != null) OnChanged(_index);
        }

        void Open()
        {
            // A fresh layer and fresh rows are built on every open. Close destroys the whole
            // layer, so nothing is reused.
            _layer = new GameObject("CyriBex.DropdownLayer", typeof(RectTransform));
            _layer.transform.SetParent(Root.Transform, false);
            // The last sibling draws on top of everything else under the root.
            _layer.transform.SetAsLastSibling();
            LedgerTrack.Object(_layer, "dropdown layer");
            RectTransform layerRt = (RectTransform)_layer.transform;
            layerRt.anchorMin = Vector2.zero; layerRt.anchorMax = Vector2.one;
            layerRt.offsetMin = Vector2.zero; layerRt.offsetMax = Vector2.zero;
            // A fully transparent image still takes raycasts. It covers the whole layer, so any
            // click outside the menu reaches ClickAway.
            _layer.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            _layer.AddComponent<ClickAway>().Owner = this;

            GameObject menu = new GameObject("Menu", typeof(RectTransform));
            menu.transform.SetParent(_layer.transform, false);
            RoundedBox box = RoundedBox.Attach(menu, false);
            box.BorderOverride = 1f;
            box.RadiusOverride = Theme.Radius;
            box.Fill.color = Solid(Theme.Raised, Theme.PanelSolid);   // opaque
            box.Border.color = Theme.Accent;
            RectTransform menuRt = (RectTransform)menu.transform;

            float itemH = Theme.ControlHeight - 8f; // rows match the closed control's height
            // Both rectangles are measured in the layer's space, the same frame the menu is placed
            // in.
            Rect anchorRefRect = Local(layerRt, (RectTransform)transform);
            KitPanel host = GetComponentInParent<KitPanel>();
            Rect panel = host != null ? Local(layerRt, (RectTransform)host.transform) : layerRt.rect;
            // The bounds are the overlap of the host panel and the layer. With no KitPanel above
            // the control, they are the whole layer.
            Rect bounds = Rect.MinMaxRect(Mathf.Max(panel.xMin, layerRt.rect.xMin), Mathf.Max(panel.yMin, layerRt.rect.yMin), Mathf.Min(panel.xMax, layerRt.rect.xMax), Mathf.Min(panel.yMax, layerRt.rect.yMax));
            // The menu is as wide as the control, at least MenuMinWidth, and
            // fits inside the bounds.
            float w = Mathf.Min(Mathf.Max(((RectTransform)transform).rect.width, MenuMinWidth), Mathf.Max(0f, bounds.width - MenuPad * 4f));
            // Example: 5 options, rows 24 high, padding 4. The height is 5 * 24 + 8 = 128 before
            // capping.
            float menuH = DropdownRules.MenuHeight(_options.Length, itemH, MenuPad);
            float menuBodyH = DropdownRules.CappedHeight(menuH, bounds.height - MenuPad * 4f);
            // With a top-left pivot, anchoredPosition is the menu's top-left corner, which is what
            // Left and Top return.
            menuRt.pivot = new Vector2(0f, 1f); // top-left pivot
            // Centre anchors match Local, which measures from the layer's pivot; a new
            // RectTransform pivots at its centre.
            menuRt.anchorMin = menuRt.anchorMax = new Vector2(.5f, .5f);
            menuRt.sizeDelta = new Vector2(w, menuBodyH);
            menuRt.anchoredPosition = new Vector2(
                DropdownRules.Left(anchorRefRect.xMin, w, bounds.xMin + MenuInset, bounds.xMax - MenuInset),
                DropdownRules.Top(anchorRefRect.yMin, anchorRefRect.yMax, menuBodyH, bounds.yMin + MenuInset, bounds.yMax - MenuInset, MenuGap));

            // The options live in a clipped, scrolling viewport rebuilt on each
            // open; the highlighted row is scrolled into view.
            RectTransform viewport = Parts.Rect("Viewport", menuRt);
            Parts.Stretch(viewport);
            viewport.offsetMin = new Vector2(MenuPad, MenuPad);
            // The scrollbar lane is reserved only when the capped body is shorter than the full
            // list.
            viewport.offsetMax = new Vector2(-MenuPad - (menuH > menuBodyH ? KitScrollbar.GripLane : 0f), -MenuPad);
            viewport.gameObject.AddComponent<RectMask2D>();
            RectTransform items = Parts.Rect("Items", viewport);
            // Pivot at the top so the stack grows downward from the viewport's top edge.
            items.anchorMin = new Vector2(0f, 1f);
            items.anchorMax = Vector2.one;
            items.pivot = new Vector2(.5f, 1f);
            // Width follows the viewport through the stretched anchors. The ContentSizeFitter
            // drives the height.
            items.sizeDelta = Vector2.zero;
            VerticalLayoutGroup layout = items.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true; layout.childForceExpandHeight = false;
            items.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            KitPageScroll scroll = menu.AddComponent<KitPageScroll>();
            scroll.viewport = viewport;
            scroll.content = items;
            scroll.horizontal = false; scroll.vertical = true; scroll.inertia = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.RowHeight = itemH;
            KitScrollbar.Create(menu.transform, 4f, true).Attach(scroll);

            // Row i's background and text sit at index i, which is what PaintItems and SetHover
            // rely on.
            _itemBgs.Clear();
            _itemTexts.Clear();
            for (int i = 0; i < _options.Length; i++)
            {
                GameObject row = new GameObject("Item", typeof(RectTransform));
                row.transform.SetParent(items, false);
                Image rowBg = row.AddComponent<Image>();
                rowBg.type = Image.Type.Sliced; rowBg.sprite = Shapes.Fill(Theme.Radius - 1f);
                LayoutElement rowSize = row.AddComponent<LayoutElement>();
                rowSize.minHeight = rowSize.preferredHeight = itemH;
                Item child = row.AddComponent<Item>();
                child.Owner = this; child.Index = i;

                TextMeshProUGUI txt = Text.Create(row.transform, "Label", _options[i]);
                txt.alignment = TextAlignmentOptions.MidlineLeft;
                txt.font = Theme.BodyFont; Theme.StyleText(txt, TextRole.List); // body text inside a list follows the font picker
                RectTransform trt = (RectTransform)txt.transform;
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                trt.offsetMin = new Vector2(8f, 0f);
                trt.offsetMax = new Vector2(-8f, 0f);

                _itemBgs.Add(rowBg);
                _itemTexts.Add(txt);
            }

            _open = this;
            // This runs after the rows exist, so the current option is highlighted and scrolled
            // into view on open.
            SetHover(_index);
            box.Refresh();
            Paint();
        }

        /// Blends over onto under by over's alpha and returns an opaque colour,
        /// so nothing behind the menu shows through it.
        static Color Solid(Color over, Color under)
        {
            // Example: with over at alpha 0.5, the result lies halfway between under and over, at
            // full alpha.
            Color c = Color.Lerp(under, over, over.a);
            c.a = 1f;
            return c;
        }

        static readonly Vector3[] Corners = new Vector3[4];
        /// The target's rectangle in the local coordinates of space.
        static Rect Local(RectTransform space, RectTransform target)
        {
            target.GetWorldCorners(Corners);
            Vector2 min = space.InverseTransformPoint(Corners[0]), max = space.InverseTransformPoint(Corners[2]);
            // Min and max keep the rectangle ordered even if the target is rotated or its scale is
            // flipped.
            return Rect.MinMaxRect(Mathf.Min(min.x, max.x), Mathf.Min(min.y, max.y), Mathf.Max(min.x, max.x), Mathf.Max(min.y, max.y));
        }

        /// Outside click closes the menu.
        class ClickAway : MonoBehaviour, IPointerClickHandler
        {
            public KitDropdown Owner;
            public void OnPointerClick(PointerEventData e) { if (Owner != null) Owner.Close(); }
        }

        class Item : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler
        {
            public KitDropdown Owner;
            public int Index;
            public void OnPointerEnter(PointerEventData e) { Owner.SetHover(Index); }
            public void OnPointerClick(PointerEventData e) { Owner.Choose(Index); }
        }

        public void Close()
        {
            // The shared record is cleared only if it points at this instance.
            if (_open == this) _open = null;
            // This can run with nothing open; it then only resets state and repaints. Destroy
            // takes effect at the end of the frame.
            if (_layer != null) UnityEngine.Object.Destroy(_layer);
            _layer = null;
            _forcedOpen = false;
            _itemBgs.Clear();
            _itemTexts.Clear();
            Paint();
        }

        void SetHover(int i)
        {
            _hover = i;
            PaintItems();
            // The hover index may be -1, or the lists may be empty while closed, so the reveal is
            // bounds-checked.
            if (i >= 0 && i < _itemBgs.Count) KitScroll.Reveal((RectTransform)_itemBgs[i].transform);
        }

        void PaintItems()
        {
            // The background marks the hovered row, the text colour the selected one.
            for (int i = 0; i < _itemBgs.Count; i++)
            {
                _itemBgs[i].color = i == _hover ? Theme.AccentSoft : new Color(0f, 0f, 0f, 0f);
                _itemTexts[i].color = i == _index ? Theme.Accent : Theme.Text;
            }
        }

        void ShowLabel()
        {
            // An empty caption counts as unset and falls back to the current option.
            if (_label != null) _label.text = !string.IsNullOrEmpty(_caption)
                ? _caption
                : (_options.Length != 0 ? _options[_index] : "");
        }

        /// The closed field has one look regardless of how many options it
        /// holds: a drop down control is a field with a menu, not a
        /// segmented switch.
        void Restyle()
        {
            // AddComponent runs OnEnable before Create has set these fields, so early calls must
            // return.
            if (_box == null || _label == null) return;
            // For FillWidth, a zero minimum with flexible width 1 lets the row's layout stretch
            // the control. Otherwise it stays 220 wide.
            _size.preferredWidth = _size.minWidth = _fillWidth ? 0f : 220f;
            _size.flexibleWidth = _fillWidth ? 1f : 0f;
            _size.preferredHeight = Theme.ControlHeight - 8f;
            _size.minHeight = Theme.ControlHeight - 8f;
            _box.RadiusOverride = Theme.Radius;
            _ring.sprite = Shapes.Ring(Theme.Radius + 1f, 1f);
            _label.font = Theme.BodyFont;
            Theme.StyleText(_label, TextRole.List);
            Paint();
            _box.Refresh();
        }

        void Paint()
        {
            // Selectable's own enable path can trigger a state transition before Create has set
            // these fields.
            if (_box == null || _label == null || _chevron == null) return;
            bool disabled = _locked || !interactable;
            float op = disabled ? DimOpacity : 1f;
            // A disabled control never shows focus, even while selected or open.
            bool focus = !disabled
                && (_focused || IsOpen || _forcedOpen);
            // Focus shows as a ring around the control and an accent border.
            _box.Fill.color = Parts.Fade(Theme.Raised, op);
            _box.Border.color = focus ? Theme.Accent : Parts.Fade(Theme.Border, op);
            _ring.enabled = focus;
            _ring.color = Theme.Accent;
            _label.color = disabled ? Theme.RowDimText : Theme.Text;
            foreach (Image arm in _chevron) arm.color = Parts.Fade(Theme.TextDim, op);
        }
    }

    /// Layout and navigation arithmetic for the dropdown menu.
    public static class DropdownRules
    {
        public static float MenuHeight(int options, float item, float pad)
        {
            // A negative count is treated as zero, leaving only the padding.
            return Math.Max(0, options) * item + 2f * pad;
        }

        public static float CappedHeight(float content, float available)
        {
            // Never negative, so a tiny bounds area gives a zero-height menu.
            return Math.Max(0f, Math.Min(content, available));
        }

        /// Opens below the box when it fits, else above, else clamps into the bounds.
        public static float Top(float boxBottom, float boxTop, float height, float boundsBottom, float boundsTop, float gap)
        {
            // The value returned is the menu's top edge. Example: box from 100 to 130, height 128,
            // gap 4, bounds from -200 to 300. Below gives 96, and 96 - 128 is at least -200, so
            // the menu opens at 96.
            float below = boxBottom - gap;
            if (below - height >= boundsBottom) return below;
            float above = boxTop + gap + height;
            if (above <= boundsTop) return above;
            // If neither side fits, the top stays at or below the bounds' top, and clamps so the
            // bottom stays in bounds where possible.
            return Math.Min(boundsTop, Math.Max(boundsBottom + height, below));
        }

        public static float Left(float boxLeft, float width, float boundsLeft, float boundsRight)
        {
            // When the width exceeds the bounds, the left bound wins, so the left edge stays
            // visible.
            return Math.Max(boundsLeft, Math.Min(boxLeft, boundsRight - width));
        }

        public static int NextHover(int hover, int current, int count, int direction)
        {
            // An empty list has no row to highlight.
            if (count <= 0) return -1;
            int from = hover >= 0 && hover < count ? hover : current;
            if (from < 0 || from >= count) from = 0;
            // Steps clamp at the ends and never wrap. Example: count 5, hover -1, current 2, down
            // gives 3. From 4, down stays at 4.
            int step = direction < 0 ? -1 : direction > 0 ? 1 : 0;
            int next = from + step;
            if (next < 0) return 0;
            if (next >= count) return count - 1;
            return next;
        }
    }
}
