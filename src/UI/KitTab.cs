/*
 * Draws a clickable tab header as a Selectable that does its own coloring instead of Unity's
 * transitions. Restyle recomputes fonts, text roles, padding, badge, width and height from the
 * mode flags (strip, host, compact host or standalone), then calls Paint. Paint first lets FitIcon
 * override the layout for icon-only strip tabs, then colors the tab from its open, locked, hover
 * and focus state; strip tabs use PaintStrip instead. DoStateTransition stores each Selectable
 * state and repaints. Theme and PanelLook change events are subscribed only while the tab is
 * enabled.
 */
using System;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    /// <summary>
    /// Tab header: a label with an optional glyph, lock and count badge, drawn standalone,
    /// hosted, or as a strip tab.
    /// </summary>
    public class KitTab : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public const float Pad = 10f;

        private TextMeshProUGUI _label;
        private TextMeshProUGUI _badgeText;
        private Image _plate;
        private Image _stroke;
        private Image _glyph;
        private Image _lock;
        private Image _badge;
        private HorizontalLayoutGroup _layout;
        private LayoutElement _size;
        private LayoutElement _badgeSize;
        /// <summary>
        /// Last state passed to DoStateTransition; Paint and PaintStrip read it to choose hover,
        /// pressed, focus or disabled colors.
        /// </summary>
        private SelectionState _state;

        private bool _open;
        private bool _locked;
        private bool _host;
        private bool _compactHost;
        private bool _strip;
        private bool _nameWhenChosen;
        private int _count;
        /// <summary>
        /// Paint and PaintStrip OR these into the hover and focus checks, so a true value paints
        /// that look whatever the pointer is doing.
        /// </summary>
        private bool _forceHover;
        private bool _forceFocus;

        public Action OnClick;

        private TextRole? _labelRole;

        public TextRole? LabelRole
        {
            get { return _labelRole; }
            set
            {
                // Null means Restyle picks the role from the mode flags; the equality check avoids
                // a needless restyle.
                if (_labelRole == value) return;
                _labelRole = value;
                Restyle();
            }
        }

        public string Label
        {
            get { return _label.text; }
            set { _label.text = value; Restyle(); }
        }

        public bool Open
        {
            get { return _open; }
            set
            {
                // Only repaints: opening changes colors, and through FitIcon also the label
                // visibility and width of NameWhenChosen tabs.
                if (_open == value) return;
                _open = value;
                Paint();
            }
        }

        public bool Locked
        {
            get { return _locked; }
            set { _locked = value; Restyle(); }
        }

        /// <summary>Count shown on the tab's badge; never negative.</summary>
        public int Badge
        {
            get { return _count; }
            set
            {
                // A negative count is stored as 0; whether anything shows depends on the text
                // TabMath.BadgeText returns, since an empty string hides the badge.
                _count = Math.Max(0, value);
                Restyle();
            }
        }

        /// <summary>True when this tab is hosted; the width and height follow.</summary>
        public bool Host
        {
            get { return _host; }
            set { _host = value; Restyle(); }
        }

        /// <summary>
        /// Write-only; makes the tab use the strip padding and height and the Caption role, and
        /// widens it in Restyle.
        /// </summary>
        internal bool CompactHost
        {
            set
            {
                _compactHost = value;
                Restyle();
            }
        }

        /// <summary>Strip tabs: 16px glyph, strip padding, gap and height.</summary>
        public bool Strip
        {
            get { return _strip; }
            set
            {
                if (_strip == value) return;
                _strip = value;
                Restyle();
            }
        }

        /// <summary>Strip tabs with an icon: the chosen tab shows icon and name;
        /// inactive tabs show only the icon and move the name to hover.</summary>
        internal bool NameWhenChosen
        {
            get { return _nameWhenChosen; }
            set
            {
                if (_nameWhenChosen == value) return;
                _nameWhenChosen = value;
                Restyle();
            }
        }

        public string Glyph
        {
            set
            {
                // A null or empty name hides the glyph; Restyle follows because the width depends
                // on whether the glyph is shown.
                bool shown = !string.IsNullOrEmpty(value);
                _glyph.gameObject.SetActive(shown);
                if (shown) _glyph.sprite = Glyphs.Get(value);
                Restyle();
            }
        }

        internal static KitTab Create(Transform parent, string label, Action onClick)
        {
            GameObject go = new GameObject("CyriBex.Tab", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            KitTab tab = go.AddComponent<KitTab>();
            tab.transition = Transition.None;
            tab.OnClick = onClick;

            // A fully transparent Image gives the tab a hit area for pointer events and is the
            // Selectable's target graphic.
            Image hit = go.AddComponent<Image>();
            hit.color = new Color(0f, 0f, 0f, 0f);
            tab.targetGraphic = hit;

            tab._size = go.AddComponent<LayoutElement>();
            tab._layout = Parts.Row(go, TabMath.Gap, TextAnchor.MiddleCenter);

            tab._plate = Parts.Round("Plate", go.transform, 6f);
            Parts.Ignore(tab._plate.gameObject);
            // Plate and ring are both inset by 1, so the fill and its outline cover the same area.
            RoundedBox.Inset(tab._plate.rectTransform, 1f);
            tab._stroke = RoundedBox.Ring(go.transform, "PlateEdge");
            RoundedBox.Inset(tab._stroke.rectTransform, 1f);

            tab._glyph = Parts.Flat("Glyph", go.transform);
            Parts.Size(tab._glyph.gameObject, TabMath.Glyph, TabMath.Glyph);
            // Hidden until a name is set through Glyph.
            tab._glyph.gameObject.SetActive(false);

            tab._label = Text.Create(go.transform, "Label", label);
            tab._label.alignment = TextAlignmentOptions.Center;

            tab._lock = Parts.Flat("Lock", go.transform);
            tab._lock.sprite = Glyphs.Get("lock");
            Parts.Size(tab._lock.gameObject, TabMath.Lock, TabMath.Lock);

            tab._badge = Parts.Round("Badge", go.transform, 4f);
            tab._badgeSize = Parts.Size(tab._badge.gameObject, 16f, 16f);
            tab._badgeText = Text.Create(tab._badge.transform, "Count", "");
            tab._badgeText.alignment = TextAlignmentOptions.Center;
            Parts.Stretch(tab._badgeText.rectTransform);

            tab.Restyle();
            return tab;
        }

        /// <summary>
        /// During AddComponent in Create this runs before _label and _size exist, so Restyle's
        /// guard returns early; Create calls Restyle once the parts are built.
        /// </summary>
        protected override void OnEnable()
        {
            base.OnEnable();
            Theme.Changed += Restyle;
            PanelLook.Changed += Restyle;
            Restyle();
        }

        protected override void OnDisable()
        {
            Theme.Changed -= Restyle;
            PanelLook.Changed -= Restyle;
            base.OnDisable();
        }

        /// <summary>
        /// Transition is None, so this override only records the state and lets Paint do all the
        /// coloring.
        /// </summary>
        protected override void DoStateTransition(SelectionState state, bool instant)
        {
            _state = state;
            Paint();
        }

        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) Fire();
        }

        public void OnSubmit(BaseEventData e)
        {
            Fire();
        }

        private void Fire()
        {
            // Both click and submit end here; disabled or inactive tabs and tabs without a handler
            // do nothing.
            if (IsActive() && IsInteractable() && OnClick != null) OnClick();
        }

        private void Restyle()
        {
            if (_label == null || _size == null) return;
            _label.font = _badgeText.font = Theme.BodyFont;
            // Caption hosted, List standalone, Tab on a strip, unless a role is set.
            Theme.StyleText(_label, _labelRole ?? (_strip ? TextRole.Tab : _compactHost || _host ? TextRole.Caption : TextRole.List));
            Theme.StyleText(_badgeText, TextRole.Section);
            // Strip and compact-host tabs share the strip padding; the others take their padding
            // from TabMath.TabPad, which depends on Host.
            int pad = Mathf.RoundToInt(_strip || _compactHost ? TabStripRules.Pad : TabMath.TabPad(_host));
            Parts.Pad(_layout, pad, pad, 0, 0);
            // Only strip tabs change spacing; other tabs keep the TabMath.Gap set in Create.
            if (_strip) _layout.spacing = TabStripRules.Gap;
            _lock.gameObject.SetActive(_locked);

            string badge = TabMath.BadgeText(_count);
            _badgeText.text = badge;
            _badge.gameObject.SetActive(badge.Length > 0);
            // A hidden badge adds no width. The badge itself is at least 16 wide, so a one-digit
            // count stays square.
            float badgeWidth = badge.Length > 0 ? TabMath.BadgeWidth(Parts.Width(_badgeText)) : 0f;
            _badgeSize.minWidth = _badgeSize.preferredWidth = Mathf.Max(16f, badgeWidth);
            if (_strip)
            {
                if (_glyph.gameObject.activeSelf) Parts.Size(_glyph.gameObject, TabStripRules.Glyph, TabStripRules.Glyph);
                _size.preferredWidth = TabStripRules.Width(Parts.Width(_label), _glyph.gameObject.activeSelf, _locked, badgeWidth);
            }
            else
            {
                _size.preferredWidth = TabMath.Width(_host, Parts.Width(_label), _glyph.gameObject.activeSelf, _locked, badgeWidth);
                // Adds the difference between the host strip padding and the normal tab padding on
                // both sides, so the width matches the wider padding.
                if (_compactHost) _size.preferredWidth += 2f * (HostStripLayoutRules.Pad - TabMath.TabPad(_host));
            }
            // Setting min equal to preferred keeps the layout from squeezing the tab below its
            // content width.
            _size.minWidth = _size.preferredWidth;
            _size.minHeight = _size.preferredHeight = _strip || _compactHost ? TabStripRules.Height : TabMath.TabHeight(_host);

            _plate.sprite = Shapes.Fill(Theme.Radius);
            _stroke.sprite = Shapes.Ring(Theme.Radius, 1f);
            // Paint runs last so FitIcon and the state colors override the sizes and padding set
            // above.
            Paint();
        }

        // Inactive strip tabs are icon-only with the name on hover; the chosen tab shows icon
        // and name.
        private void FitIcon()
        {
            // Runs at the start of every Paint, so toggling Open re-lays out the tab. An unchosen
            // tab hides its label and pads by half of (strip height minus glyph size) on each
            // side; for example, height 28 and glyph 16 would give 6.
            if (!_nameWhenChosen || _label == null || _size == null) return;
            bool chosen = _open;
            _label.gameObject.SetActive(chosen);
            int pad = chosen ? Mathf.RoundToInt(TabStripRules.Pad) : Mathf.RoundToInt((TabStripRules.Height - TabStripRules.Glyph) * 0.5f);
            Parts.Pad(_layout, pad, pad, 0, 0);
            _layout.spacing = TabStripRules.Gap;
            // The unchosen tab gets its label text as the hover name; the chosen tab gets null,
            // since its name is already visible.
            Kit.HoverName(this, chosen ? null : _label.text);
            float badgeWidth = TabMath.BadgeText(_count).Length > 0 ? TabMath.BadgeWidth(Parts.Width(_badgeText)) : 0f;
            if (_glyph.gameObject.activeSelf) Parts.Size(_glyph.gameObject, TabStripRules.Glyph, TabStripRules.Glyph);
            _size.preferredWidth = TabStripRules.IconWidth(chosen ? Parts.Width(_label) : 0f, chosen, _locked, badgeWidth);
            _size.minWidth = _size.preferredWidth;
        }

        private void Paint()
        {
            if (_label == null) return;
            FitIcon();
            if (_strip)
            {
                PaintStrip();
                _badge.color = Theme.Accent;
                _badgeText.color = Theme.OnAccent;
                return;
            }

            // Pressing counts as hover, so a pressed tab keeps the hover look.
            bool hover = _forceHover || _state == SelectionState.Highlighted || _state == SelectionState.Pressed;
            bool focus = _forceFocus || _state == SelectionState.Selected;
            // Locked or already open tabs get no hover highlight.
            bool highlight = hover && !_locked && !_open;

            _plate.enabled = _open || highlight;
            // An open tab gets the full plate; a hovered closed tab gets the plate color softened
            // by 0.5.
            _plate.color = _open ? Theme.Plate : Theme.Soft(Theme.Plate, 0.5f);

            _stroke.enabled = _open || focus || highlight;
            // Focus wins over open for the outline color, and open wins over the softened hover
            // outline.
            _stroke.color = focus ? Theme.Text : _open ? Theme.PlateBorder : Theme.Soft(Theme.PlateBorder, 0.5f);

            // Priority is locked, then open, then hover or focus, then dim.
            Color label = _locked ? Theme.Faint : _open ? Theme.Heading : hover || focus ? Theme.Text : Theme.TextDim;
            _label.color = label;
            _glyph.color = label;
            _lock.color = Theme.Faint;
            _badge.color = Theme.Accent;
            _badgeText.color = Theme.OnAccent;
        }

        private void PaintStrip()
        {
            // Checks run in order disabled, hover, pressed, focus, so hover wins over pressed
            // here, unlike the non-strip paint.
            KitButton.ButtonVisual visual = KitButton.ButtonVisual.Normal;
            if (_state == SelectionState.Disabled) visual = KitButton.ButtonVisual.Disabled;
            else if (_forceHover || _state == SelectionState.Highlighted) visual = KitButton.ButtonVisual.Hover;
            else if (_state == SelectionState.Pressed) visual = KitButton.ButtonVisual.Pressed;
            else if (_forceFocus || _state == SelectionState.Selected) visual = KitButton.ButtonVisual.Focus;
            // Strip tabs reuse the button palette, with Open passed as the chosen flag.
            KitButton.Colors(false, _open, false, false, visual, out var body, out var text, out var border, out var icon, out var focusBorder, out var focused);
            // Locked tabs fade their label and icon unless the disabled colors already apply.
            if (_locked && visual != KitButton.ButtonVisual.Disabled) text = icon = Theme.Faint;
            // Unlike standalone tabs, strip tabs always show their plate and outline.
            _plate.enabled = true;
            _plate.color = body;
            _stroke.enabled = true;
            _stroke.color = focused ? focusBorder : border;
            _label.color = text;
            _glyph.color = icon;
            _lock.color = Theme.Faint;
        }
    }
}
