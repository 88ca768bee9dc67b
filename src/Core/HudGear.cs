using System;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriBex.Core
{
    internal static class HudGear
    {
        private static Setting<bool> _hud;
        private static Panel _panel;

        /// <summary>
        /// Null while the panel is missing or hidden, so callers treat null as no gear box to keep
        /// clear of.
        /// </summary>
        internal static RectTransform Bounds => _panel != null && _panel.Showing ? _panel.Box : null;

        // Keeps the HUD setting and registers the cleanup that drops it with the panel.
        internal static void Init(Setting<bool> hud)
        {
            _hud = hud;
            // After this cleanup Refresh reads a null setting and treats the HUD as off.
            Ledger.Add("gear panel", () => { _hud = null; _panel = null; });
        }

        // Gear panel under the HUD root, hidden together with the map.
        internal static void Attach(Transform hudRoot)
        {
            var panelGo = HudShell.Stretch("CyriBex.Gear", hudRoot).gameObject;
            MapHide.Register(panelGo);
            _panel = panelGo.AddComponent<Panel>();
        }

        // The worn ItemData for one slot; a hidden hand item counts as worn.
        private static ItemDrop.ItemData Worn(Player p, GearSlot slot)
        {
            switch (slot)
            {
                case GearSlot.Weapon: return p.m_rightItem ?? p.m_hiddenRightItem;
                case GearSlot.OffHand: return p.m_leftItem ?? p.m_hiddenLeftItem;
                case GearSlot.Helmet: return p.m_helmetItem;
                case GearSlot.Chest: return p.m_chestItem;
                case GearSlot.Legs: return p.m_legItem;
                case GearSlot.Cape: return p.m_shoulderItem;
                // Every slot value not listed above, Utility included, reads the utility item.
                default: return p.m_utilityItem;
            }
        }

        // Runs after the default-order scripts, so the layout it reads is settled for the frame.
        [DefaultExecutionOrder(200)]
        private sealed class Panel : MonoBehaviour
        {
            private sealed class View
            {
                public RectTransform Rt;
                public Image Icon, Fill;
                public GameObject Track;
                public TMP_Text Name;
                public float NameWidth;
                public ItemDrop.ItemData Item;
            }

            /// <summary>
            /// One view per GearSlot, indexed by (int)slot; Awake casts 0 to 6 into GearSlot, so
            /// the enum must hold those values in this order.
            /// </summary>
            private readonly View[] _views = new View[7];
            private readonly GearBoard _board = new GearBoard();
            private RectTransform _box;
            private bool _fontDirty;
            private readonly Vector3[] _corners = new Vector3[4];

            // Newly resolved fonts make the rows draw and measure again.
            private void OnEnable() { Theme.FontsResolved += FontsChanged; }
            private void OnDisable() { Theme.FontsResolved -= FontsChanged; }
            private void FontsChanged() { _fontDirty = true; }

            internal GearBoard Board => _board;
            internal RectTransform Box => _box;
            internal bool Showing => _box != null && _box.gameObject.activeInHierarchy;

            private void Awake()
            {
                _box = Parts.Rect("Box", transform);
                _box.anchorMin = _box.anchorMax = _box.pivot = Vector2.zero;
                _box.anchoredPosition = new Vector2(30f, 24f);
                // Starting height for one row; Arrange sets the real size once the board has a
                // count.
                _box.sizeDelta = new Vector2(330f, GearRules.Height(1));
                HudShell.PanelBox(_box);
                for (int i = 0; i < _views.Length; i++) _views[i] = Make((GearSlot)i);
                // The box starts hidden and only Arrange shows it, when GearRules.Visible allows.
                _box.gameObject.SetActive(false);
            }

            // One worn-slot row: item icon well at the left, name in the middle, wear bar at the right.
            private View Make(GearSlot slot)
            {
                var rt = Parts.Rect(slot.ToString(), _box);
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0f, 1f);
                rt.sizeDelta = new Vector2(330f, 34f);
                var view = new View { Rt = rt };
                // Icon well: a 32pt square at the left of the 34pt row.
                var icon = Parts.Rect("Item", rt);
                Parts.Left(icon, 12f, 32f, 32f);
                HudShell.Box(icon, Theme.Slot, Theme.Border, Theme.RadiusSmall, 1f);
                view.Icon = Parts.Flat("Icon", icon);
                Parts.Stretch(view.Icon.rectTransform);
                view.Icon.rectTransform.offsetMin = new Vector2(2f, 2f);
                view.Icon.rectTransform.offsetMax = new Vector2(-2f, -2f);
                view.Icon.preserveAspect = true;
                // Equipped-item name at 20pt on one line, cut off past its box.
                view.Name = HudText.Create(rt, "Name", "");
                view.Name.fontSize = 20f;
                view.Name.color = Theme.Text;
                view.Name.alignment = TextAlignmentOptions.Left;
                view.Name.enableWordWrapping = false;
                view.Name.overflowMode = TextOverflowModes.Truncate;
                Parts.Left(view.Name.rectTransform, 52f, 174f, 34f);
                // Wear bar to the right of the name.
                view.Fill = HudParts.Bar(rt, "Wear", ShapeMath.ClampRadius(Theme.RadiusSmall, 84f, 8f));
                view.Track = view.Fill.transform.parent.gameObject;
                Parts.Left(view.Track.transform as RectTransform, 234f, 84f, 8f);
                rt.gameObject.SetActive(false);
                return view;
            }

            private void OnDestroy()
            {
                // Clears the static only while it still points here, so a newer panel is not
                // dropped by an older one's teardown.
                if (HudGear._panel == this) HudGear._panel = null;
            }

            private void LateUpdate()
            {
                Refresh();
            }

            internal void Refresh()
            {
                Player p = Player.m_localPlayer;
                bool on = HudGear._hud != null && HudGear._hud.Value && p != null;
                bool arranged = false;
                for (int i = 0; i < _views.Length; i++)
                {
                    GearSlot slot = (GearSlot)i;
                    // With the HUD off or no local player every slot is fed null, so all rows drop
                    // and Arrange can hide the box.
                    ItemDrop.ItemData it = on ? HudGear.Worn(p, slot) : null;
                    // A slot can be assigned an initialized item object before that item has a shared definition yet.
                    // Treat that transient object as empty so player UI never touches a missing definition.
                    if (it != null && it.m_shared == null) it = null;
                    bool dur = it != null && it.m_shared.m_useDurability;
                    // A row redraws only when the board reports a change for its slot, or when new
                    // fonts require every name to be measured again.
                    if (_board.Set(slot, it, dur, dur ? it.m_durability : 0f, dur ? it.GetMaxDurability() : 0f) || _fontDirty)
                    {
                        Draw(slot, it); arranged = true;
                    }
                }
                // Layout is recomputed only in frames where some row redrew.
                if (arranged) Arrange(on);
                // Cleared after the loop so all seven rows see the flag in the same frame.
                _fontDirty = false;
                // The panel is repositioned while it is shown; the carry panel follows it.
                if (_box.gameObject.activeSelf) Stand();
                // Called every frame, with null whenever the gear box is not shown.
                HudCarry.Place(Showing ? _box : null);
            }

            // Paints one worn row: icon, name, and the wear bar with its low-condition tint while visible.
            private void Draw(GearSlot slot, ItemDrop.ItemData it)
            {
                View view = _views[(int)slot];
                bool shown = _board.Shown(slot);
                if (view.Rt.gameObject.activeSelf != shown) view.Rt.gameObject.SetActive(shown);
                // The tooltip follows the shown item and is cleared for a hidden row.
                Kit.ItemTooltip(view.Icon, shown ? it : null);
                // Forgetting the item makes a later re-show of the same item reload its icon and
                // measure its name again.
                if (!shown) { view.Item = null; view.NameWidth = 0f; return; }
                if (view.Item != it || _fontDirty) // the icon and name measurement stay until the worn item changes
                {
                    view.Item = it;
                    var ico = ItemIcons.Get(it);
                    view.Icon.sprite = ico;
                    view.Icon.enabled = ico != null;
                    string iname = it.m_shared.m_name ?? "";
                    view.Name.text = Localization.instance != null ? Localization.instance.Localize(iname) : iname;
                    // Arrange may have changed size and wrapping, so they are reset first; the
                    // stored width is always measured at 20pt on one line.
                    view.Name.fontSize = 20f;
                    view.Name.enableWordWrapping = false;
                    view.NameWidth = view.Name.GetPreferredValues(view.Name.text).x;
                }
                bool bar = _board.Bar(slot);
                if (view.Track.activeSelf != bar) view.Track.SetActive(bar);
                if (!bar) return;
                // Filled by the condition percent, tinted when the board reports it low.
                HudParts.SetBar(view.Fill, _board.Percent(slot) / 100f);
                view.Fill.color = _board.Low(slot) ? Theme.Bad : Theme.TextDim;
            }

            // Shown slots stack down from the top, the panel resizing and each name growing to the widest
            // equipped item at a fixed width (truncating past it).
            private void Arrange(bool on)
            {
                bool box = GearRules.Visible(on, _board.Count);
                if (_box.gameObject.activeSelf != box) _box.gameObject.SetActive(box);
                if (!box) return;
                float nameMax = 0f;
                for (int i = 0; i < _views.Length; i++)
                    if (_board.Shown((GearSlot)i) && _views[i].NameWidth > nameMax) nameMax = _views[i].NameWidth;
                GearRules.NameFit fit = GearRules.Fit(nameMax);
                _box.sizeDelta = new Vector2(fit.Panel, GearRules.Height(_board.Count, fit.Row));
                int row = 0;
                for (int i = 0; i < _views.Length; i++)
                {
                    if (!_board.Shown((GearSlot)i)) continue;
                    View v = _views[i];
                    v.Rt.sizeDelta = new Vector2(fit.Panel, fit.Row);
                    v.Name.fontSize = fit.Font;
                    v.Name.enableWordWrapping = fit.Lines > 1;
                    v.Name.overflowMode = TextOverflowModes.Truncate;
                    Parts.Left(v.Name.rectTransform, 52f, fit.NameBox, fit.Row);
                    // The bar tracks the name well so it never runs under a wider name.
                    Parts.Left(v.Track.transform as RectTransform, GearRules.BarLeftFor(fit.NameBox), 84f, 8f);
                    // Row positions count only shown slots, so with just Weapon and Chest worn,
                    // Chest takes the second row.
                    v.Rt.anchoredPosition = new Vector2(0f, -GearRules.RowTop(row++, fit.Row));
                }
            }

            // Stands by the vitals' slot line when it is known, widened by the food strip while that shows,
            // and raised above any visible key hints.
            private void Stand()
            {
                var parent = (RectTransform)_box.parent;
                float? left = null, baseline = null;
                if (Vitals.Left.HasValue && Vitals.SlotsTop.HasValue)
                {
                    // Vitals gives world-space coordinates; they become offsets from the parent's
                    // bottom-left corner, the same frame as the box anchored at zero.
                    Vector3 local = parent.InverseTransformPoint(new Vector3(Vitals.Left.Value, Vitals.SlotsTop.Value, 0f));
                    left = local.x - parent.rect.xMin;
                    baseline = local.y - parent.rect.yMin;
                }
                // While the food strip shows, the width handed to the rules is 72 wider.
                float gap = HudShell.FoodShown ? 72f : 0f;
                float y = HudHintClearance.Bottom(_box, GearRules.BottomFor(left, baseline, _box.sizeDelta.x + gap));
                // A half-point tolerance stops small float drift from rewriting the position every
                // frame; x stays fixed at 30.
                if (Mathf.Abs(_box.anchoredPosition.y - y) > 0.5f)
                    _box.anchoredPosition = new Vector2(30f, y);
            }

        }
    }
}
