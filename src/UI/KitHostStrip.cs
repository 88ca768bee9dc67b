using System;
using System.Collections.Generic;
using TMPro;
using CyriBex.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.UI
{
    // Body tabs in a window's own header slot. Plugins register tabs; each tab builds its panel
    // into the window content when it is opened.
    public sealed class KitHostStrip : MonoBehaviour
    {
        static readonly List<Tab> Tabs = new List<Tab>();

        // Mounted strips, so tabs (un)registered later reach windows already built.
        static readonly List<KitHostStrip> Strips = new List<KitHostStrip>();
        readonly Dictionary<string, KitTab> _buttons = new Dictionary<string, KitTab>();
        readonly HostTabActivation _activation = new HostTabActivation();

        // Refit on Show is an offer: tabs that can resume their pages keep them, only the rest rebuild.
        float _builtHeight = -1f, _seenHeight = -1f;

        sealed class Tab
        {
            public string Id, Label, Glyph;
            public Action<RectTransform> Build;
            public Action OnHide;
            public Func<bool> Resume, Enabled, Locked, FitsHost;
            public Func<int> Badge;
            public float WindowWidth;
            public int Order, Sequence;
            public readonly HostTabEntry Entry = new HostTabEntry();
        }

        // Registration order, the tie-breaker for equal Order values.
        static int _sequence;

        // Tabs follow instances through strips and standalone windows.
        static string _last;

        // The one window opened for a tab with room of its own.
        static KitPanel _standalone;

        KitPanel _panel;
        string _active, _onlyId;
        bool _reopen, _hiding;
        KitTabStrip _tabs;
        KitWrap _tabWrap;
        LayoutElement _headSize;
        readonly List<float> _tabWidths = new List<float>();
        readonly List<LayoutElement> _tabSizes = new List<LayoutElement>();
        ContentSizeFitter _fitter;
        bool _fitterKnown;
        RefitState _restore;
        int _restoreFrame;

        static KitHostStrip Eligible() =>
            Strips.Find(s => s != null && s._onlyId == null && s._panel != null && s._panel.gameObject.activeInHierarchy);

        public static bool OpenHosted(string id)
        {
            var strip = Eligible();
            if (strip == null || !Offered().Contains(id)) return false;

            strip.Open(id);
            return true;
        }

        public static float HostedHeight()
        {
            var strip = Eligible();
            // Zero when no shared strip is visible.
            return strip == null ? 0 : strip._panel.GetComponent<RectTransform>().rect.height;
        }

        // Badge counters only; everything structural rebuilds on (re)open.
        internal static void RefreshAll()
        {
            // Snapshot, because opening a tab can add a strip to Strips while the loop runs.
            foreach (var strip in Strips.ToArray())
                if (strip != null) strip.Refresh();
        }

        // A strip that holds only this tab goes with its window; a shared strip moves on to the
        // next offered tab.
        public static void CloseHosted(string id)
        {
            // Snapshot: Open may create a standalone window, which adds a strip.
            foreach (var strip in Strips.ToArray())
                if (strip != null && strip._active == id)
                {
                    if (strip._onlyId != null)
                    {
                        // Destroy takes effect at the end of the frame; deactivating first takes
                        // the object out of layout and out of Eligible at once.
                        strip.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(strip.gameObject);
                    }
                    else
                    {
                        strip.HideActive();
                        var next = strip.OfferedHere().Find(t => t != id);
                        if (next != null) strip.Open(next);
                    }
                }
        }

        // One window per plugin - switching tabs reuses it, closing destroys it (no lingering
        // odd-sized hosts). Null for an unregistered id, so callers fall back to embedding.
        public static KitPanel OpenWindow(string id, float width = 620f)
        {
            // Ids not offered right now, disabled ones included, get null.
            if (!Offered().Contains(id)) return null;
            if (_standalone != null)
            {
                var strip = _standalone.GetComponent<KitHostStrip>();
                // The same tab asked again reuses its window.
                if (strip != null && strip._onlyId == id) return _standalone;

                // Another tab's window is replaced, never kept beside the new one.
                _standalone.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(_standalone.gameObject);
            }

            var panel = Kit.Window(null, width, 1f);
            _standalone = panel;
            // Closing destroys the window; OnDestroy then hides the tab and unmounts the strip.
            panel.AddClose(() => UnityEngine.Object.Destroy(panel.gameObject));
            Create(panel, id).Open(id);
            return panel;
        }

        List<string> OfferedHere() => HostStripRules.ForHost(Offered(), _onlyId);

        public static void Register(string id, string label, string glyph, Action<RectTransform> build,
            Action onHide = null, Func<bool> enabled = null, int order = 0, Func<bool> locked = null,
            Func<int> badge = null, Func<bool> fitsHost = null,
            float windowWidth = 620f, Func<bool> resume = null)
        {
            // An empty id or a missing builder is ignored without notice.
            if (string.IsNullOrEmpty(id) || build == null) return;

            // Registering an existing id replaces it; it gets a new Sequence, so it sorts after
            // earlier tabs with the same Order.
            Unregister(id);
            Tabs.Add(new Tab { Id = id, Label = label ?? id, Glyph = glyph, Build = build, OnHide = onHide, Resume = resume,
                Enabled = enabled, Locked = locked, Badge = badge, FitsHost = fitsHost, WindowWidth = windowWidth,
                Order = order, Sequence = _sequence++ });
            // Disabling the plugin takes its tabs with it even if it forgot to unregister.
            Tabs[Tabs.Count - 1].Entry.File("host tab " + id, () => Unregister(id));

            // Mounted strips rebuild, or a late tab waits for the next open.
            foreach (var strip in Strips.ToArray()) strip.Rebuild();
        }

        public static void Unregister(string id)
        {
            var index = Tabs.FindIndex(t => t.Id == id);
            if (index < 0) return;

            // Hide while the tab is still in Tabs, so HideTab can still find its OnHide; removing
            // first would skip the plugin cleanup.
            foreach (var strip in Strips.ToArray()) if (strip._active == id) strip.HideActive();
            Tabs[index].Entry.Withdraw();
            Tabs.RemoveAt(index);
            foreach (var strip in Strips.ToArray()) strip.Rebuild();
        }

        /// <summary>
        /// Enabled is evaluated on each call; no Enabled counts as offered.
        /// </summary>
        public static List<string> Offered() => HostStripRules.Order(Tabs.ConvertAll(t => new HostStripRules.Entry
        {
            Id = t.Id,
            Order = t.Order,
            Sequence = t.Sequence,
            Offered = t.Enabled == null || t.Enabled()
        }));

        public string Active => _active;

        // Rebuild pending from a disable/enable cycle.
        public bool ReopenPending => _reopen;

        // The window's own close-button stretch: embedding plugins park their top buttons in it.
        public RectTransform End => _panel.HeadEnd;

        internal static KitHostStrip Create(KitPanel panel, string onlyId = null)
        {
            var strip = panel.gameObject.AddComponent<KitHostStrip>();
            strip._panel = panel;
            strip._onlyId = onlyId;
            Strips.Add(strip);
            strip.Rebuild();
            return strip;
        }

        public void Open(string id = null)
        {
            var wanted = HostStripRules.Resolve(OfferedHere(), id, _last);
            if (wanted == null) return;
            var tab = Tabs.Find(t => t.Id == wanted);
            if (tab == null) return;

            // A tab with room of its own lifts out of a pane strip into its window.
            if (tab.FitsHost != null && HostStripRules.OpensInWindow(_onlyId != null, tab.FitsHost()))
            {
                HideActive();
                OpenWindow(wanted, tab.WindowWidth);
                return;
            }

            // Checked after the window test, so a tab that now needs its own window still lifts
            // out even when it is already active.
            if (wanted == _active) return;

            HideActive();
            _active = wanted;
            _last = HostStripRules.Remember(_last, wanted, _onlyId);
            Mark();

            // This open decides the height, so the refit Show pass that carries it restarts from here.
            _builtHeight = _seenHeight = _panel.GetComponent<RectTransform>().rect.height;
            tab.Build(_panel.Content);
        }

        // Path of a control below the root: escaped names, each with its ordinal among active
        // siblings of the same name, so the control can be found again after a rebuild.
        static string ControlId(Transform root, Transform control)
        {
            if (control == root) return "";
            if (control == null || !control.IsChildOf(root)) return null;

            var ordinal = 0;
            // Only active earlier siblings with the same name count, as in FindControl; both sides
            // must skip the same inactive ones or the path points at another control.
            foreach (Transform child in control.parent)
            {
                if (child == control) break;
                if (child.gameObject.activeSelf && child.name == control.name) ordinal++;
            }

            // The path starts with "/", so FindControl skips the empty first segment. For example,
            // the second active "Field" under the first "Row" gives "/Row:0/Field:1".
            return ControlId(root, control.parent) + "/" +
                Uri.EscapeDataString(control.name) + ":" + ordinal;
        }

        static Transform FindControl(Transform root, string id)
        {
            if (id == null) return null;
            foreach (var segment in id.Split('/'))
            {
                if (segment.Length == 0) continue;
                // LastIndexOf takes the ordinal after the last ':', so a ':' left inside a name
                // still parses.
                var split = segment.LastIndexOf(':');
                if (split < 0 || !int.TryParse(segment.Substring(split + 1), out var ordinal)) return null;
                var name = Uri.UnescapeDataString(segment.Substring(0, split));
                Transform child = null;
                foreach (Transform candidate in root)
                {
                    if (!candidate.gameObject.activeSelf || candidate.name != name) continue;
                    // Post-decrement picks the zero-based match: ordinal 1 takes the second active
                    // candidate with that name.
                    if (ordinal-- == 0) { child = candidate; break; }
                }
                if (child == null) return null;
                root = child;
            }
            return root;
        }

        sealed class EditState
        {
            internal string Text;
            internal int Anchor, Focus;
        }

        sealed class RefitState
        {
            internal string Tab, Focus;
            internal readonly Dictionary<string, EditState> Edits = new Dictionary<string, EditState>();
            internal readonly Dictionary<string, Vector2> Scrolls = new Dictionary<string, Vector2>();
        }

        RefitState SaveRefit()
        {
            var state = new RefitState { Tab = _active };
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (selected != null && selected.transform.IsChildOf(_panel.Content)) state.Focus = ControlId(_panel.Content, selected.transform);
            foreach (var edit in _panel.Content.GetComponentsInChildren<TMP_InputField>())
                state.Edits[ControlId(_panel.Content, edit.transform)] = new EditState
                {
                    Text = edit.text, Anchor = edit.selectionStringAnchorPosition, Focus = edit.selectionStringFocusPosition
                };
            foreach (var scroll in _panel.Content.GetComponentsInChildren<ScrollRect>())
                state.Scrolls[ControlId(_panel.Content, scroll.transform)] = scroll.normalizedPosition;
            return state;
        }

        void RestoreRefit(RefitState state, bool editing)
        {
            // Paths belong to the body of the saved tab; if Open moved the tab elsewhere, they
            // would match another body.
            if (state.Tab != _active) return;
            // The first pass puts the texts back; the later one only restores the selection of
            // fields whose text still matches. Scroll positions follow the layout rebuild.
            foreach (var entry in state.Edits)
            {
                var edit = FindControl(_panel.Content, entry.Key)?.GetComponent<TMP_InputField>();
                if (edit == null) continue;
                if (!editing) edit.text = entry.Value.Text;
                else if (edit.text == entry.Value.Text)
                {
                    edit.selectionStringAnchorPosition = entry.Value.Anchor;
                    edit.selectionStringFocusPosition = entry.Value.Focus;
                    edit.ForceLabelUpdate();
                }
            }
            // Scroll positions are normalized against content size, so the layout must settle
            // before they are set.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_panel.Content);
            foreach (var entry in state.Scrolls)
            {
                var scroll = FindControl(_panel.Content, entry.Key)?.GetComponent<ScrollRect>();
                if (scroll != null) scroll.normalizedPosition = entry.Value;
            }
            // Focus is set in the first pass only; the later pass only restores selections.
            if (editing || state.Focus == null || EventSystem.current == null) return;

            // A focused row may disappear during relayout: focus falls back to the active tab's button.
            var focus = FindControl(_panel.Content, state.Focus)?.GetComponent<Selectable>();
            if (focus == null || !focus.IsActive() || !focus.IsInteractable())
                focus = _buttons.TryGetValue(_active, out var tab) ? tab : null;
            if (focus == null) return;
            EventSystem.current.SetSelectedGameObject(focus.gameObject);
            var input = focus.GetComponent<TMP_InputField>();
            // Selecting an input field does not start editing; activation brings the caret back.
            if (input != null) input.ActivateInputField();
        }

        bool HeightSetFromOutside()
        {
            if (_onlyId != null) return false; // standalone windows fit their body
            // The flag also caches a missing fitter, so GetComponent runs at most once per strip.
            if (!_fitterKnown) { _fitterKnown = true;
                _fitter = _panel.GetComponent<ContentSizeFitter>(); }
            // Without an enabled vertical fitter the host's height is set from outside.
            return _fitter == null || !_fitter.enabled || _fitter.verticalFit == ContentSizeFitter.FitMode.Unconstrained;
        }

        void Refit()
        {
            // Also skips the height bookkeeping, so the reopen starts from the height it builds
            // at.
            if (_reopen) return; // the rebuild on (re-)enable re-fits anyway
            var height = _panel.GetComponent<RectTransform>().rect.height;

            // The host can change height after the tab was built to the old one: rebuild once
            // when HostStripLayoutRules.Refit judges the change real, not on every small move.
            var dirty = _active != null && !_hiding &&
                HeightSetFromOutside() && HostStripLayoutRules.Refit(_builtHeight, _seenHeight, height);
            // Recorded every frame, including frames that do not rebuild, so the next comparison
            // starts from the latest height.
            _seenHeight = height;
            if (!dirty) return;

            var tab = Tabs.Find(t => t.Id == _active);
            // A true Resume accepts the new height without a rebuild; false or no Resume falls
            // through to the full rebuild.
            if (tab != null && tab.Resume != null && tab.Resume())
            {
                _builtHeight = height; // the tab re-laid itself over the new area
                return;
            }

            // Save before HideActive: deactivated children drop out of GetComponentsInChildren and
            // out of the sibling ordinals, so a later save would miss every field and scroll.
            var saved = SaveRefit();
            var id = _active;
            HideActive();
            Open(id);
            RestoreRefit(saved, false);
            _restore = saved;
            // The selection pass runs in LateUpdate on the second frame or later. A refit at frame
            // 100 restores selections from frame 102.
            _restoreFrame = Time.frameCount + 2;
        }

        public void Refresh()
        {
            foreach (var entry in _buttons)
            {
                var tab = Tabs.Find(t => t.Id == entry.Key);
                if (tab == null) continue;
                entry.Value.Locked = tab.Locked != null && tab.Locked();
                entry.Value.Badge = tab.Badge != null ? tab.Badge() : 0;
            }
        }

        void Rebuild()
        {
            if (_panel == null) return;
            foreach (var button in _buttons.Values)
                if (button != null)
                {
                    button.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(button.gameObject);
                }
            // _tabSizes is rebuilt in the same order as the buttons, so LateUpdate measures the
            // current tabs only.
            _buttons.Clear(); _tabSizes.Clear();

            var slot = _panel.HeadSlot;

            // The first build stretches the slot across the head and hides the head's `Space` filler.
            if (_tabWrap == null)
            {
                var slotSize = slot.gameObject.AddComponent<LayoutElement>();
                slotSize.minWidth = slotSize.preferredWidth = 0f;
                slotSize.flexibleWidth = 1f;
                var space = _panel.Head.transform.Find("Space");
                if (space != null) space.gameObject.SetActive(false);

                _tabs = Kit.TabStrip(slot);
                _tabs.NamesWhenChosen = _onlyId == null; // standalone windows keep names resting
                _tabWrap = _tabs.Wrap;
            }

            foreach (var id in OfferedHere())
            {
                // Never null: OfferedHere is built from Tabs.
                var tab = Tabs.Find(t => t.Id == id);
                var tid = id;
                var button = _tabs.Tab(tab.Label, tab.Glyph, () => Open(tid));
                _buttons[id] = button;
                _tabSizes.Add(button.GetComponent<LayoutElement>());
            }

            // An active tab no longer offered here loses its body.
            if (_active != null && !_buttons.ContainsKey(_active)) HideActive();
            Refresh();
            Mark();
        }

        // Wrapping depends on the strip's width, which here settles during the host's layout pass -
        // so re-wrap and resize in LateUpdate (after it), and the host height fitter sees the result
        // in the same pass. Packing here measures the widths of the tabs, then treats them as
        // unbreakable units.
        void LateUpdate()
        {
            if (_tabWrap == null || _panel == null) return;
            if (_restore != null && Time.frameCount >= _restoreFrame)
            {
                var saved = _restore;
                _restore = null;
                RestoreRefit(saved, true);
            }

            // The tabs' own measured widths.
            _tabWidths.Clear();
            foreach (var size in _tabSizes)
                if (size != null) _tabWidths.Add(size.preferredWidth);

            var height = HostStripLayoutRules.Height(_tabWidths, _tabWrap.GetComponent<RectTransform>().rect.width);
            if (_headSize == null) _headSize = _panel.Head.GetComponent<LayoutElement>();
            // Writing the same height every frame would mark the layout dirty each frame; only a
            // real change is written.
            if (_headSize != null && !Mathf.Approximately(_headSize.preferredHeight, height))
                _headSize.minHeight = _headSize.preferredHeight = height;

            Refit();
        }

        void Mark()
        {
            foreach (var entry in _buttons) entry.Value.Open = entry.Key == _active;
        }

        void HideActive()
        {
            // HideActive can be reached again from inside the plugin cleanup or the body
            // callbacks; the flag makes that inner call a no-op.
            if (_hiding) return;
            // A pending selection restore refers to the body being torn down.
            _restore = null;
            // A hide reached again while one runs must not fire the plugin cleanup a second time.
            _hiding = true;
            try { HostTabRules.Hide(ref _active, DeactivateBody, HideTab, ClearBody); }
            finally { _hiding = false; }
        }

        // Deactivating takes the body out of the layout at once; clearing destroys it.
        void DeactivateBody()
        {
            if (_panel == null) return;
            foreach (Transform child in _panel.Content) child.gameObject.SetActive(false);
        }

        void ClearBody()
        {
            if (_panel == null) return;
            foreach (Transform child in _panel.Content) UnityEngine.Object.Destroy(child.gameObject);
        }

        // A cleanup must not poison the rest of the tear-down (or the next open).
        static void HideTab(string id)
        {
            var tab = Tabs.Find(t => t.Id == id);
            if (tab?.OnHide == null) return;

            // A throwing cleanup is logged, and the hide goes on to clear the body.
            try { tab.OnHide(); }
            catch (Exception e) { MwLog.Warn("host tab " + tab.Id + " cleanup failed: " + Core.LedgerRules.Reason(e)); }
        }

        void OnDisable()
        {
            _reopen = true;
            _activation.Request(Time.frameCount);
        }

        void OnEnable()
        {
            if (_reopen) _activation.Request(Time.frameCount);
        }

        // Handles activation requests outside Unity's (re)enable pass.
        internal static void Pump()
        {
            // Runs backwards with a bounds check because tab callbacks can shrink Strips during
            // the loop.
            for (var i = Strips.Count - 1; i >= 0; i--)
            {
                if (i >= Strips.Count) continue;
                var strip = Strips[i];
                if (strip == null || !strip._activation.Take(Time.frameCount)) continue;
                try
                {
                    // The active tab may resume only while it still belongs here and does not move to its own window.
                    var id = strip._active;
                    var tab = Tabs.Find(t => t.Id == id);
                    var resume = tab?.Resume;
                    if (resume != null && (!strip.OfferedHere().Contains(id) ||
                        (tab.FitsHost != null && HostStripRules.OpensInWindow(strip._onlyId != null, tab.FitsHost()))))
                        resume = null;
                    // A strip still disabled keeps _reopen set, so it reopens on its next pass
                    // while live.
                    var reopen = strip.isActiveAndEnabled && strip._reopen;
                    // Clear the flag only when the strip is live and reopens now.
                    if (reopen) strip._reopen = false;
                    if (HostTabRules.RebuildOnActivation(reopen, resume)) strip.HideActive();
                    // Unity reports a destroyed strip as null, so the rest is skipped if the hide
                    // destroyed it.
                    if (strip == null) continue;
                    strip.Mark();
                    // Open falls back to the last tab if this id is no longer offered here.
                    if (reopen && strip._active == null) strip.Open(id);
                }
                catch (Exception e) { MwLog.WarnOnce("hosttabs.pump." + e.GetType().Name, "Host tab refresh failed: " + Core.LedgerRules.Reason(e)); }
            }
        }

        void OnDestroy()
        {
            // The active tab gets its cleanup before the strip goes.
            try { HideActive(); }
            finally { Strips.Remove(this); }
        }
    }
}
