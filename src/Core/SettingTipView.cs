/*
 * Shows a tip for a settings row in a plugin panel, either as a floating box near the row or as
 * text in the panel's footer. Each registered row gets a Target component that reports pointer
 * enter, exit, disable and destroy back to the view. Each frame, Update decides whether the
 * pointer or the selection drives the tip and waits Delay seconds after the wanted row changes. It
 * then calls Show, which places the box clear of the row and its neighbours, or falls back to the
 * footer or a strip spot. Focus-driven tips go to the footer whenever one exists.
 */
using System;
using System.Collections.Generic;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CyriBex.Core
{
    // A plugin menu panel's Setting Tips, reusing the game's hover-tip shape.
    // Rows take a targeted component; crowded or focus-driven tips go to the footer.
    internal sealed class SettingTipView : MonoBehaviour
    {
        internal sealed class Target : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
        {
            /// <summary>
            /// Set by Register; a Target with no View ignores every event.
            /// </summary>
            public SettingTipView View;
            public string Tip;

            public void OnPointerEnter(PointerEventData e)
            {
                if (View != null) View.Entered(this);
            }

            public void OnPointerExit(PointerEventData e)
            {
                if (View != null) View.Left(this);
            }

            /// <summary>
            /// Disabling counts as leaving, so a hidden row never keeps its tip; destruction also
            /// drops the Target from the view's list.
            /// </summary>
            void OnDisable()
            {
                if (View != null) View.Left(this);
            }

            void OnDestroy()
            {
                if (View != null) View.Removed(this);
            }
        }

        /// <summary>
        /// Seconds a newly wanted row must stay wanted before its tip appears. It is measured on
        /// unscaled time, so it still runs when the time scale is zero.
        /// </summary>
        const float Delay = 0.35f;
        const float Width = 340f;
        const float Inset = 8f;

        RectTransform _window;
        RectTransform _content;
        RectTransform _box;
        RectTransform _footer;
        TextMeshProUGUI _text;
        TextMeshProUGUI _footText;
        Action<float> _reserve;
        float _footHeight;
        float _footWidth;
        /// <summary>
        /// _hover is the row under the pointer, _wanted the row whose tip is requested this frame,
        /// and _shown the row whose tip is on screen.
        /// </summary>
        Target _hover;
        Target _wanted;
        Target _shown;
        GameObject _selected;
        Vector2 _pointer;
        /// <summary>
        /// True when the last input was a selection change rather than pointer movement or a click.
        /// </summary>
        bool _byFocus;
        float _since;
        readonly List<Target> _targets = new List<Target>();
        /// <summary>
        /// Scratch buffer for GetWorldCorners, shared by every view so no array is allocated per
        /// call.
        /// </summary>
        static readonly Vector3[] Corners = new Vector3[4];

        internal static SettingTipView Create(KitPanel panel, RectTransform content, Action<float> reserve,
            bool footer = true)
        {
            RectTransform window = (RectTransform)panel.transform;
            SettingTipView view = window.gameObject.AddComponent<SettingTipView>();
            view._window = window;
            view._content = content;
            view._reserve = reserve;
            // Without a footer, _footer stays null, so ShowFooter always declines and every tip
            // uses the floating box.
            if (!footer) return view;
            view._footer = panel.Foot;
            view._footHeight = SettingTips.FooterHeight;
            LayoutElement footerLayout = view._footer.GetComponent<LayoutElement>();
            footerLayout.minHeight = footerLayout.preferredHeight = view._footHeight;
            // The 16-unit side padding and 8-unit vertical padding set here are the 32 and 16 that
            // ShowFooter subtracts and adds.
            view._footer.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(16, 16, 8, 8);
            view._footText = TipParts.Label(view._footer, "SettingTip", "",
                Theme.TextSize(TextRole.Body), Theme.Text, false, false, true, TextAlignmentOptions.MidlineLeft);
            view._footText.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            view._footText.raycastTarget = false;
            return view;
        }

        // Returns the component whose Tip field the caller may rewrite.
        internal Target Add(KitRow row, string tip)
        {
            // A null row or an empty tip registers nothing and returns null.
            return Register(row == null ? null : row.gameObject, tip);
        }

        internal Target Add(GameObject row, string tip)
        {
            return Register(row, tip);
        }

        Target Register(GameObject row, string tip)
        {
            if (row == null || string.IsNullOrEmpty(tip)) return null;
            // Each call adds a fresh component, so registering the same row twice gives it two
            // Targets.
            Target target = row.AddComponent<Target>();
            target.View = this;
            target.Tip = tip;
            _targets.Add(target);
            return target;
        }

        void Update()
        {
            Mouse mouse = Mouse.current;
            EventSystem es = EventSystem.current;
            GameObject sel = es != null ? es.currentSelectedGameObject : null;
            // The release frame also counts as clicking, so a selection that changes on release is
            // not read as a focus change.
            bool clicking = mouse != null && (mouse.leftButton.isPressed || mouse.leftButton.wasReleasedThisFrame);
            if (mouse != null)
            {
                Vector2 now = mouse.position.ReadValue();
                // Moving more than one unit, or clicking, hands control back to the pointer.
                if (clicking || (now - _pointer).sqrMagnitude > 1f)
                {
                    _pointer = now;
                    _byFocus = false;
                }
            }
            if (sel != _selected)
            {
                _selected = sel;
                // A selection change not caused by a click comes from navigation, so the selected
                // row drives the tip.
                if (!clicking) _byFocus = true;
            }
            Target select = _byFocus && sel != null ? sel.GetComponentInParent<Target>() : null;
            // A selected Target that belongs to another view counts as no target.
            Target wanted = _byFocus ? (select != null && select.View == this ? select : null) : _hover;
            if (wanted != _wanted)
            {
                _wanted = wanted;
                // Each change of wanted row restarts the delay.
                _since = Time.unscaledTime;
            }
            if (_wanted == null)
            {
                Hide();
                return;
            }
            // Only a tip not yet on screen waits. Switching rows hides the old tip until the new
            // row has been wanted for Delay seconds.
            if (_shown != _wanted && Time.unscaledTime - _since < Delay)
            {
                Hide();
                return;
            }
            Show(_wanted);
        }

        void Show(Target target)
        {
            // Focus-driven tips prefer the footer when there is one.
            if (_byFocus && ShowFooter(target.Tip)) { _shown = target; return; }
            if (_box == null) Build();
            if (_shown != target || _text.text != target.Tip)
            {
                _shown = target;
                _text.text = target.Tip;
                _box.gameObject.SetActive(true);
                _box.SetAsLastSibling();
                // The forced rebuild makes the size read below match the new text in this frame.
                LayoutRebuilder.ForceRebuildLayoutImmediate(_box);
            }
            Rect bounds = Of(_content);
            Vector2 size = _box.rect.size;
            float mouseX = 0, mouseY = 0, avoidMax = 0;
            Rect avoidBounds = default;
            // In focus mode, which reaches this point only without a footer, the pointer, row
            // bounds and avoidMax all stay zero.
            if (!_byFocus)
            {
                Canvas canvas = _window.GetComponentInParent<Canvas>();
                // Screen-space overlay canvases need a null camera for this conversion; other
                // render modes use the canvas's world camera.
                Camera cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera : null;
                Vector2 local;
                if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_window, _pointer, cam, out local))
                    return;
                mouseX = local.x;
                mouseY = local.y;
                avoidBounds = Of((RectTransform)target.transform);
                RectTransform label = target.transform.Find("Texts") as RectTransform;
                // The right edge of the row's Texts child is passed with the row bounds, or the
                // row's left edge if there is no such child.
                avoidMax = label != null ? Of(label).xMax : avoidBounds.xMin;
            }
            SettingTips.TipSpot spot = SettingTips.Place(_byFocus,
                size.x, size.y,
                mouseX, mouseY,
                avoidBounds.xMin, avoidBounds.yMin, avoidBounds.xMax, avoidBounds.yMax,
                avoidMax,
                bounds.xMin + Inset, bounds.yMin + Inset,
                bounds.xMax - Inset, bounds.yMax - Inset);
            bool collides = !SettingTips.Fits(spot, size.x, size.y,
                avoidBounds.xMin, avoidBounds.yMin, avoidBounds.xMax, avoidBounds.yMax, avoidMax,
                bounds.xMin + Inset, bounds.yMin + Inset,
                bounds.xMax - Inset, bounds.yMax - Inset);
            // A spot is rejected if it fails Fits, overlaps any other active registered row, or
            // overlaps any active sibling of the target; the first hit ends both loops.
            foreach (Target sib in _targets)
            {
                if (collides) break;
                if (sib == null || sib == target || !sib.isActiveAndEnabled) continue;
                Rect row = Of((RectTransform)sib.transform);
                collides = SettingTips.Hits(spot.Left, spot.Top, size.x, size.y,
                    row.xMin, row.yMin, row.xMax, row.yMax);
            }
            Transform parent = target.transform.parent;
            for (int k = 0; !collides && parent != null && k < parent.childCount; k++)
            {
                RectTransform sib = parent.GetChild(k) as RectTransform;
                if (sib == null || sib == target.transform || !sib.gameObject.activeInHierarchy) continue;
                Rect row = Of(sib);
                collides = SettingTips.Hits(spot.Left, spot.Top, size.x, size.y,
                    row.xMin, row.yMin, row.xMax, row.yMax);
            }
            if (collides)
            {
                // On a collision the footer is tried first; only without a footer does the box
                // take the strip spot, with no further overlap checks.
                if (ShowFooter(target.Tip)) return;
                spot = SettingTips.Strip(size.x, size.y,
                    bounds.xMin + Inset, bounds.yMin + Inset,
                    bounds.xMax - Inset, bounds.yMax - Inset);
            }
            // A floating tip clears any footer text left by an earlier tip.
            if (_footText != null) _footText.text = "";
            if (!_box.gameObject.activeSelf)
            {
                _box.gameObject.SetActive(true);
                _box.SetAsLastSibling();
            }
            // Sets the box's pivot, which Build put at its top-left corner, to the chosen spot.
            _box.localPosition = new Vector3(spot.Left, spot.Top, 0f);
        }

        bool ShowFooter(string tip)
        {
            if (_footer == null) return false;
            if (_box != null) _box.gameObject.SetActive(false);
            // Width inside the footer's 16-unit side padding, never below 1.
            float innerWidth = Mathf.Max(1f, _window.rect.width - 32f);
            // Nothing is recomputed while the text, width and font size are unchanged.
            if (_footText.text == tip && _footWidth == innerWidth
                && _footText.fontSize == Theme.TextSize(TextRole.Body)) return true;
            _footWidth = innerWidth;
            _footText.fontSize = Theme.TextSize(TextRole.Body);
            _footText.text = tip;
            // The footer grows with wrapped text: a preferred height of 40 plus 16 of padding
            // gives 56, unless FooterHeight is larger.
            float height = Mathf.Max(SettingTips.FooterHeight, _footText.GetPreferredValues(tip, innerWidth, 0f).y + 16f);
            // Changes under half a unit are ignored, so rounding does not resize the footer every
            // frame.
            if (Mathf.Abs(height - _footHeight) < 0.5f) return true;
            _footHeight = height;
            LayoutElement layout = _footer.GetComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = height;
            // The owner receives the new height.
            if (_reserve != null) _reserve(height);
            return true;
        }

        Rect Of(RectTransform rt)
        {
            rt.GetWorldCorners(Corners);
            // Corners 0 and 2 are bottom-left and top-right; taking min and max keeps the rect
            // valid if the transform flips an axis.
            Vector2 a = _window.InverseTransformPoint(Corners[0]);
            Vector2 b = _window.InverseTransformPoint(Corners[2]);
            return Rect.MinMaxRect(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
        }

        void Hide()
        {
            _shown = null;
            if (_footText != null) _footText.text = "";
            if (_box != null && _box.gameObject.activeSelf) _box.gameObject.SetActive(false);
        }

        void Build()
        {
            int gap = Mathf.RoundToInt(Theme.Spacing);
            // Top origin: the limits move as the box auto-sizes around a
            // fixed pivot; centred, opposite sides drift even for one line.
            _box = TipParts.Box(_window, "CyriBex.SettingTip", Theme.Tip, Theme.Border,
                Theme.RadiusTip, 1f, new RectOffset(gap + 2, gap + 2, gap, gap));
            _box.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            CanvasGroup group = _box.gameObject.AddComponent<CanvasGroup>();
            // The box blocks no raycasts, so it never takes the pointer from the row beneath and
            // fires that row's exit.
            group.blocksRaycasts = false;
            group.interactable = false;
            _box.anchorMin = _box.anchorMax = new Vector2(0.5f, 0.5f);
            _box.pivot = new Vector2(0f, 1f);
            // Fixed width; the content size fitter below supplies the height.
            _box.sizeDelta = new Vector2(Width, 0f);
            _box.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _text = TipParts.Label(_box, "Text", "", Theme.TextSize(TextRole.Body), Theme.Text,
                false, false, true, TextAlignmentOptions.TopLeft);
            _text.raycastTarget = false;
        }

        void Entered(Target target)
        {
            _hover = target;
        }

        void Left(Target target)
        {
            // An exit from a row other than the hovered one is ignored, so an exit that arrives
            // after the next row's enter does not clear the hover.
            if (_hover == target) _hover = null;
        }

        void Removed(Target target)
        {
            Left(target);
            _targets.Remove(target);
        }
    }
}
