/*
 * A row of options inside a rounded mask, with one chosen index. Create builds a masked capsule
 * and adds one cell per option, each with a fill, a label, a click relay and, after the first, a
 * left-edge divider. It then lays a border ring over the cells. Clicks reach Choose through the
 * nested Hit component, which clamps the index, repaints and notifies; setting Index also goes
 * through Choose but does not notify. Restyle reapplies fonts when the theme or panel look
 * changes, and Paint recolours the ring, dividers, fills and labels from the index and the
 * interactable state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using CyriBex.Core;

namespace CyriBex.UI
{
    /// <summary>A mutually exclusive choice drawn as one capsule of labels on a shared track.</summary>
    public sealed class KitSegmented : MonoBehaviour
    {
        /// <summary>
        /// Mask graphic that clips the fills to the rounded shape without drawing itself.
        /// </summary>
        private Image _mask;
        /// <summary>
        /// Border drawn over the cells; Restyle and Paint also use it as the sign that Create has
        /// finished.
        /// </summary>
        private Image _ring;
        /// <summary>
        /// Fills and labels hold one entry per option; dividers hold one fewer, since the first
        /// option has none.
        /// </summary>
        private readonly List<Image> _fills = new List<Image>();
        private readonly List<Image> _dividers = new List<Image>();
        private readonly List<TextMeshProUGUI> _labels = new List<TextMeshProUGUI>();
        /// <summary>
        /// Kept in range by SegmentedMath.Clamp in Create and Choose.
        /// </summary>
        private int _index;
        private bool _interactable = true;

        public Action<int> OnChanged;

        public int Count { get { return _labels.Count; } }

        public int Index { get { return _index; } set { Choose(value, false); } }

        public bool Interactable { get { return _interactable; } set { _interactable = value; Paint(); } }

        internal static KitSegmented Create(Transform parent, string[] options, int index, Action<int> onChanged)
        {
            RectTransform rect = Parts.Rect("CyriBex.Segmented", parent);
            KitSegmented group = rect.gameObject.AddComponent<KitSegmented>();
            group.OnChanged = onChanged;

            Parts.Size(rect.gameObject, 0f, SegmentedMath.Height).flexibleWidth = 0f;
            group._mask = rect.gameObject.AddComponent<Image>();
            group._mask.sprite = Shapes.Fill(SegmentedMath.Radius);
            group._mask.type = Image.Type.Sliced;
            group._mask.raycastTarget = false;
            // With showMaskGraphic off, children are clipped to the rounded sprite while the
            // sprite itself stays unseen.
            rect.gameObject.AddComponent<Mask>().showMaskGraphic = false;

            var row = Parts.Row(rect.gameObject, 0f, TextAnchor.MiddleLeft);
            // Forced width expansion lets the cells share the row's spare width.
            row.childForceExpandWidth = true;
            // A null option list yields an empty group.
            options = options ?? new string[0];
            for (int i = 0; i < options.Length; i++) group.Add(options[i], i);

            // The ring is created after the cells, so it draws above them.
            group._ring = RoundedBox.Ring(rect, "CyriBex.Border");
            group._ring.sprite = Shapes.Ring(SegmentedMath.Radius, 1f);
            // The index is set directly rather than through Choose, so no callback fires during
            // construction.
            group._index = SegmentedMath.Clamp(index, options.Length);
            group.Restyle();
            return group;
        }

        private void Add(string label, int i)
        {
            RectTransform cell = Parts.Rect("Choice" + i, transform);
            Image fill = cell.gameObject.AddComponent<Image>();
            _fills.Add(fill);
            var row = Parts.Row(cell.gameObject, 0f, TextAnchor.MiddleCenter);
            row.padding = new RectOffset(10, 10, 0, 0);
            Parts.Size(cell.gameObject, 0f, SegmentedMath.Height);
            // Hit carries the cell's index, so a click reports which option was chosen.
            cell.gameObject.AddComponent<Hit>().Init(this, i);

            _labels.Add(Text.Create(cell, "Label", label ?? ""));

            // The first cell gets no divider; later ones get a 1-unit line along their left edge,
            // so 3 options yield 2 dividers.
            if (i == 0) return;
            Image divider = Parts.Flat("Divider", cell);
            Parts.Ignore(divider.gameObject);
            RectTransform d = divider.rectTransform;
            d.anchorMin = Vector2.zero;
            d.anchorMax = new Vector2(0f, 1f);
            d.pivot = new Vector2(0f, 0.5f);
            d.sizeDelta = new Vector2(1f, 0f);
            _dividers.Add(divider);
        }

        private void Choose(int index, bool notify)
        {
            index = SegmentedMath.Clamp(index, Count);
            // Choosing the current option does nothing: no repaint and no repeat notification.
            if (index == _index) return;
            _index = index;
            Paint();
            if (notify && OnChanged != null) OnChanged(_index);
        }

        /// <summary>
        /// Clicks are dropped while the group isn't interactable or the component is disabled or
        /// inactive.
        /// </summary>
        private void Click(int index) { if (_interactable && isActiveAndEnabled) Choose(index, true); }

        private sealed class Hit : MonoBehaviour, IPointerClickHandler
        {
            private KitSegmented _owner;
            private int _index;

            public void Init(KitSegmented owner, int index) { _owner = owner; _index = index; }

            public void OnPointerClick(PointerEventData e)
            {
                // Only left clicks choose an option.
                if (e.button == PointerEventData.InputButton.Left && _owner != null) _owner.Click(_index);
            }
        }

        /// <summary>
        /// While enabled, styling follows both theme and panel-look changes.
        /// </summary>
        private void OnEnable() { Theme.Changed += Restyle; PanelLook.Changed += Restyle; Restyle(); }

        private void OnDisable() { Theme.Changed -= Restyle; PanelLook.Changed -= Restyle; }

        private void Restyle()
        {
            if (_ring == null) return;
            foreach (TextMeshProUGUI label in _labels) { label.font = Theme.BodyFont; Theme.StyleText(label, TextRole.List); }
            Paint();
        }

        // Only the chosen option is filled; a disabled group dims its ring and labels.
        private void Paint()
        {
            if (_ring == null) return;
            _ring.color = _interactable ? Theme.Border : Theme.Line;
            foreach (Image divider in _dividers) divider.color = Theme.Line;
            for (int i = 0; i < _labels.Count; i++)
            {
                // A disabled group shows no filled option, though it keeps its index.
                bool on = i == _index && _interactable;
                _fills[i].color = on ? Theme.Plate : new Color(0f, 0f, 0f, 0f);
                _labels[i].color = !_interactable ? Theme.Faint : (on ? Theme.Heading : Theme.TextDim);
            }
        }
    }
}
