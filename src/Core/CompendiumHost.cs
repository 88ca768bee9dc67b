/*
 * Runs the reference book as a tabbed page hosted by KitHostStrip. Panels register tabs. Build
 * draws the shared chrome and then calls Show, which draws the active tab from cached per-tab
 * snapshots. When the index is dirty, or the player, database, scene or language has changed, Show
 * clears the page and starts LoadAndShow instead. That coroutine reads every enabled catalog tab
 * within a per-frame time budget, rebuilds the index and calls Show again. Invalidate bumps a
 * revision counter that stops any load still running. CompendiumHostedPage applies a width and
 * height fit one frame after each page is laid out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CyriBex.UI;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriBex.Core
{
    /// The reference book as one more KitHostStrip consumer beside Inventory and Crafting.
    /// Panels register a tab; the host owns the chrome, the search box and the navigation, so
    /// whoever fills a page is told nothing about pages.
    public static class CompendiumHost
    {
        /// <summary>
        /// Handed to KitHostStrip both at registration and when the book opens in its own window.
        /// </summary>
        public const float WindowWidth = 790f;
        public const float BodyHeight = 780f;

        /// <summary>
        /// One registered page. A null Read marks a static page. Snapshot caches Read's discovered
        /// entries until an invalidation or a context change sets it back to null.
        /// </summary>
        private sealed class Tab
        {
            public string Id, Label;
            public Action<RectTransform> Build;
            public Action OnHide;
            public Func<bool> Enabled;
            public Func<List<BookEntry>> Read;
            public Func<IEnumerable<BookEntry>> ReadSteps;
            public bool FitPages;
            public List<BookEntry> Snapshot;
        }

        /// <summary>
        /// Registration order is the order the chips are drawn in, and the order Show falls back
        /// through when the asked-for tab is missing or disabled.
        /// </summary>
        private static readonly List<Tab> Tabs = new List<Tab>();
        private static readonly Dictionary<BookKind, Action<Transform, BookEntry>> EntryDetails =
            new Dictionary<BookKind, Action<Transform, BookEntry>>();
        /// <summary>
        /// Chips of the enabled tabs from the latest Build, keyed by tab id. Hide clears it so
        /// later counts and highlights never touch chips of a torn-down page.
        /// </summary>
        private static readonly Dictionary<string, KitChip> Buttons = new Dictionary<string, KitChip>();
        private static RectTransform _body;
        /// <summary>
        /// _active is the tab whose page is drawn, _last the tab to reopen, and _requested a tab
        /// asked for by Open before Build has run.
        /// </summary>
        private static string _active, _last, _requested;
        /// <summary>
        /// _dirty starts true, so the first Show of a session always goes through LoadAndShow.
        /// </summary>
        private static bool _registered, _dirty = true;
        /// <summary>
        /// Raised by every Invalidate. A running LoadAndShow compares it after each yielded frame
        /// and stops when it has moved.
        /// </summary>
        private static int _revision;
        /// <summary>
        /// The coroutine runs on the page's CompendiumHostedPage, so it can only be stopped while
        /// _body still exists.
        /// </summary>
        private static Coroutine _loading;
        /// <summary>
        /// The player, database, scene and language the Index was last read for, compared by
        /// ContextChanged.
        /// </summary>
        private static Player _player;
        private static ObjectDB _database;
        private static ZNetScene _scene;
        private static string _language;
        /// <summary>
        /// One search text shared by every tab. Hide leaves it alone, so reopening the book
        /// restores the same search.
        /// </summary>
        internal static string Query = "";
        /// Every discovered entry of the enabled catalog tabs, read once per invalidation.
        internal static List<BookEntry> Index = new List<BookEntry>();
        /// <summary>
        /// Ids of known, non-reference entries from the last ReadIndex, so only those can count
        /// toward the New badge.
        /// </summary>
        private static readonly HashSet<string> KnownIds = new HashSet<string>(StringComparer.Ordinal);
        internal static bool NewOnly, MarkedOnly;
        private static KitChip _fresh, _marked;
        private static TMP_Text _seen;
        /// <summary>
        /// The standalone panel's fitter whose vertical fit Build overrode, plus its original mode,
        /// so RestoreStandalone can put the mode back.
        /// </summary>
        private static ContentSizeFitter _standaloneFitter;
        private static ContentSizeFitter.FitMode _standaloneFit;

        /// Registers how an entry of the given kind builds its detail. Keyed by kind alone, so
        /// any panel may offer any kind's row.
        public static void AddEntryDetail(BookKind kind, Action<Transform, BookEntry> build)
        {
            EntryDetails[kind] = build;
            // Records, under a key naming the kind, an action that removes this builder again.
            Ledger.Add("compendium detail " + kind, () => EntryDetails.Remove(kind));
        }

        internal static bool BuildEntryDetail(Transform parent, BookEntry entry)
        {
            // The detail is loaded even when no builder exists for the kind. A false result then
            // tells the caller that nothing was drawn.
            entry.LoadDetail();
            if (!EntryDetails.TryGetValue(entry.Kind, out Action<Transform, BookEntry> build))
                return false;
            build(parent, entry);
            return true;
        }

        // True when the player, database, scene or language differs from the one the Index
        // was read for.
        private static bool ContextChanged()
        {
            // Without a Localization instance the language reads as null, so a language recorded
            // as null still matches.
            return _player != Player.m_localPlayer || _database != ObjectDB.instance ||
                   _scene != ZNetScene.instance || _language != Localization.instance?.GetSelectedLanguage();
        }

        private static int NewCount()
        {
            // Counts unread entries only among KnownIds. Entries of disabled tabs and
            // reference-only entries never raise the badge.
            return NewEntryRules.UnreadCount(NewEntryRules.Load(Data), KnownIds);
        }

        public static bool IsOpen => _body != null && _body.gameObject.activeInHierarchy;
        public static string ActiveTab => IsOpen ? _active : null;
        /// <summary>
        /// Null when there is no local player, and the rule methods that take it receive that null
        /// as it is.
        /// </summary>
        internal static IDictionary<string, string> Data => Player.m_localPlayer?.m_customData;

        /// The page's entries narrowed by the search and the Marked switch, then to the unread
        /// ones when New is on.
        public static List<BookEntry> View(IEnumerable<BookEntry> entries)
        {
            List<BookEntry> picked = CompendiumBookRules.View(entries, Query, MarkedOnly, CompendiumBookRules.Load(Data));
            // With New on, the entries already narrowed are reordered by the store's unseen ids,
            // passed in the reverse of their stored order.
            return NewOnly ? CompendiumBookRules.NewView(picked, NewEntryRules.Load(Data).Where(e => !e.Seen).Select(e => e.Id).Reverse()) : picked;
        }

        /// Marks an entry as read and refreshes the New count.
        public static void MarkRead(string id)
        {
            NewEntryRules.MarkSeen(Data, id);
            RefreshBadges();
        }

        /// Drops every tab's snapshot and the cached details and reindexes on the next show;
        /// an open book is redrawn at once.
        public static void Invalidate()
        {
            _dirty = true;
            // Any LoadAndShow in flight sees the new revision at its next yield and stops. Show
            // then starts a fresh one, because _dirty is set.
            _revision++;
            CompendiumData.ClearDetails();
            foreach (var t in Tabs) t.Snapshot = null;
            // A null _active falls back to _last, so a book opened but not yet showing a tab still
            // redraws the last one.
            if (IsOpen) Show(_active ?? _last);
        }

        /// Same as Invalidate.
        public static void RefreshEntries() => Invalidate();

        private static void ReadIndex()
        {
            // Clean and in the same context: the cached Index stands.
            if (!_dirty && !ContextChanged()) return;
            // New player/world/display context: discard provider objects earned from the old one.
            if (ContextChanged())
            {
                foreach (var t in Tabs) t.Snapshot = null;
                CompendiumData.ClearCatalog();
            }
            _player = Player.m_localPlayer;
            _database = ObjectDB.instance;
            _scene = ZNetScene.instance;
            _language = Localization.instance?.GetSelectedLanguage();
            _dirty = false;
            // Goes through Entries, which fills any null Snapshot of an enabled tab. One pass
            // therefore builds the Index and caches every tab's list.
            Index = CompendiumBookRules.Discovered(Tabs
                .Where(t => t.Read != null && (t.Enabled == null || t.Enabled()))
                .SelectMany(t => Entries(t.Id)));
            foreach (var t in Tabs)
            {
                // Only catalog tabs that have a drawn chip get a count.
                if (t.Read != null && Buttons.TryGetValue(t.Id, out KitChip b)) b.SetCount(Entries(t.Id).Count);
            }
            if (_seen != null) _seen.text = Index.Count.ToString();
            var known = Index.Where(e => e.Known && !e.ReferenceOnly)
                .Select(e => e.Id).ToArray();
            KnownIds.Clear();
            KnownIds.UnionWith(known);
            // Records the known ids with the in-game day from EnvMan, or day 0 when no environment
            // exists.
            NewEntryRules.Observe(Data, known, EnvMan.instance != null ? EnvMan.instance.GetDay() : 0);
        }

        /// Builds a catalog tab's page through the shared book tabs.
        public static void BuildCatalog(RectTransform body, string tabId, string selectedId = null) =>
            CompendiumBookTabs.BuildCatalog(body, tabId, selectedId);

        /// Builds a reference tab's page, with its groups, filters and guide, through the shared
        /// book tabs.
        public static void BuildReference(RectTransform body, string tabId,
            Func<List<BookEntry>> read,
            (string Key, string Label)[] groups,
            CompendiumFilter[] filters, string guideTitle, Action<Transform> guide) =>
            CompendiumBookTabs.BuildReference(body, tabId, read, groups, filters, guideTitle,
                guide);

        /// A tab's discovered entries, read once and kept until invalidated; empty for a
        /// disabled tab or one without a read.
        public static List<BookEntry> Entries(string tabId)
        {
            Tab t = Tabs.Find(x => x.Id == tabId);
            // A fresh empty list each call, so a caller may change it without affecting any cache.
            if (t?.Read == null || (t.Enabled != null && !t.Enabled())) return new List<BookEntry>();
            // The snapshot is read on first use and returned as the same list afterwards. Callers
            // share it until Invalidate or a context change clears it.
            return t.Snapshot ?? (t.Snapshot = CompendiumBookRules.Discovered(t.Read()));
        }

        // A static tab: its page is built without reading a catalog.
        public static void AddTab(string id, string label, Action<RectTransform> build,
            Action onHide = null, Func<bool> enabled = null)
        {
            // A null read marks the tab static, and the full overload then forces FitPages on.
            AddTab(id, label, build, onHide, null, enabled, false, null);
        }

        /// A catalog tab: read names what it offers, and its snapshot is kept until
        /// Invalidate. readSteps, when given, lets the read be spread across frames.
        public static void AddTab(string id, string label, Action<RectTransform> build,
            Action onHide, Func<List<BookEntry>> read,
            Func<bool> enabled = null, bool fitPages = false,
            Func<IEnumerable<BookEntry>> readSteps = null)
        {
            // A tab without an id or a builder is dropped without notice.
            if (string.IsNullOrEmpty(id) || build == null) return;
            // Re-registering an id replaces the earlier tab. RemoveTab also invalidates the index
            // and redraws an open book.
            RemoveTab(id);
            Tabs.Add(new Tab { Id = id, Label = label, Build = build, OnHide = onHide,
                Enabled = enabled, Read = read, ReadSteps = readSteps,
                FitPages = fitPages || read == null });
            Ledger.Add("compendium tab " + id, () => RemoveTab(id));

            // The strip registration happens once for all tabs. The rollback below clears
            // _registered, so the next AddTab registers again.
            if (_registered) return;
            _registered = true;
            // The book shows in the strip only while any tab exists. NewCount feeds its badge, and
            // PageFits lets the strip judge whether the page can host it.
            KitHostStrip.Register("compendium", "Compendium", "book", Build, Hide,
                () => Tabs.Count > 0, 10, null, NewCount, PageFits, WindowWidth);
            // Records one action that hides the book and resets the index, search text and
            // switches, as well as the registration flag.
            Ledger.Add("compendium host state", () =>
            {
                Hide();
                _registered = false;
                Index.Clear();
                KnownIds.Clear();
                Query = "";
                NewOnly = MarkedOnly = false;
            });
        }

        public static void RemoveTab(string id)
        {
            // Hiding first lets the removed tab's OnHide run while the tab still exists.
            if (_active == id) HideActive();
            Tabs.RemoveAll(t => t.Id == id);
            CompendiumBookTabs.ForgetCatalog(id);
            Invalidate();
            // Cleared after Invalidate, so providers are discarded even when the book is closed
            // and Invalidate redrew nothing.
            CompendiumData.ClearCatalog();
        }

        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open(null);
        }

        public static void Open(string tabId)
        {
            // Kept for Build, which runs only when the strip builds the page and then consumes
            // this request.
            _requested = tabId;
            // Already open: a null tab keeps the last page.
            if (IsOpen) Show(tabId ?? _last);
            else
            {
                // Opens the inventory so the book can be hosted beside it.
                if (InventoryGui.instance != null && Player.m_localPlayer != null)
                    InventoryGui.instance.Show(null);
                // Its own window when the page is too small or no host takes it.
                if (!PageFits() || !KitHostStrip.OpenHosted("compendium"))
                    KitHostStrip.OpenWindow("compendium", WindowWidth);
            }
        }

        public static void Close()
        {
            KitHostStrip.CloseHosted("compendium");
            Hide();
        }

        private static bool PageFits()
        {
            // A root that is not a RectTransform counts as zero height, which PageFits judges
            // against the hosted height.
            float pageHeight = Root.Transform is RectTransform page ? page.rect.height : 0f;
            return CompendiumLayoutRules.FitsHost(KitHostStrip.HostedHeight(), pageHeight);
        }

        /// Called by KitHostStrip in whichever container holds the page.
        private static void Build(RectTransform parent)
        {
            // Added once per root, so a later Build does not stack a second screen watcher.
            if (Root.Transform.GetComponent<CompendiumScreenSize>() == null)
            {
                var screen = Root.Transform.gameObject.AddComponent<CompendiumScreenSize>();
                Ledger.Add("compendium screen size", () => Object.Destroy(screen));
            }

            // The host owns the sizing of its own panel. A panel that fits to its content
            // makes every switch of tab a different height, so what is listed has to scroll
            // instead, measured against a frame that does not move.
            var panel = parent.GetComponentInParent<KitPanel>();
            var fitter = panel == null ? null : panel.GetComponent<ContentSizeFitter>();
            // Restored before anything is captured. Otherwise a second Build would record the
            // already Unconstrained mode as the original and keep it for good.
            RestoreStandalone();
            if (fitter != null && fitter.enabled)
            {
                _standaloneFitter = fitter;
                _standaloneFit = fitter.verticalFit;
                fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;
                FitStandalone();
            }

            RectTransform stack = TipParts.Stack(parent, "Compendium", true, 10f, null);
            Kit.Label(stack, "Title", "Compendium").font = Theme.HeadingFont;
            // The seen counter appears only when every enabled tab is a catalog tab. A static page
            // would make the count misleading.
            if (Tabs.Where(t => t.Enabled == null || t.Enabled()).All(t => t.Read != null))
            {
                _seen = Kit.Label(stack, "Seen", Index.Count.ToString());
                _seen.color = Theme.TextDim;
            }
            KitSearch search = Kit.Search(stack, Lang.T("core.search", "Search"), q =>
            {
                Query = q;
                Show(_active ?? _last);
            });
            Parts.Size(search.gameObject, 250f, 0f);
            // Puts the kept query back into the new box.
            search.Query = Query;

            KitWrap wrap = Kit.Wrap(parent);
            KitPanel ownPanel = parent.GetComponentInParent<KitPanel>();
            // Bounds the chip wrap by the panel it sits in, when there is one.
            if (ownPanel != null)
                wrap.Within = (RectTransform)ownPanel.transform;
            Buttons.Clear();
            foreach (Tab t in Tabs.Where(t => t.Enabled == null || t.Enabled()))
            {
                string id = t.Id;
                var chip = Kit.Chip(wrap.transform, t.Label, () => Show(id));
                // A count appears only once the tab's snapshot has been read. Until then ReadIndex
                // sets it.
                if (t.Snapshot != null) chip.SetCount(t.Snapshot.Count);
                Buttons[id] = chip;
            }
            // Switches over what the panels read, not tabs of their own.
            _fresh = Kit.Chip(wrap.transform, Lang.T("core.new", "New"), () =>
            {
                NewOnly = !NewOnly;
                RefreshBadges();
                // Show keeps the switches while the tab stays the same, so this redraws the same
                // page with the toggled filter.
                Show(_active);
            });
            _marked = Kit.Chip(wrap.transform, Lang.T("core.marked", "Marked"), () =>
            {
                MarkedOnly = !MarkedOnly;
                RefreshBadges();
                Show(_active);
            });
            // Sets the New count and the on states right after the switch chips are made.
            RefreshBadges();

            _body = TipParts.Stack(parent, "Page", false, 0f, null);
            // Fills the rest of the shared frame.
            LayoutElement fill = _body.gameObject.GetComponent<LayoutElement>()
                                 ?? _body.gameObject.AddComponent<LayoutElement>();
            // Zero minimum and preferred height with a flexible height of 1: the page takes all
            // the height left below the chrome, whatever the content.
            fill.minHeight = fill.preferredHeight = 0f;
            fill.flexibleHeight = 1f;

            // A listing wider than its page is clipped at the frame rather than running over
            // whatever window it happens to stand above.
            _body.gameObject.AddComponent<RectMask2D>();
            _body.gameObject.AddComponent<CompendiumHostedPage>();

            // ResolveTab chooses among the enabled chip ids, given the requested tab or else the
            // last one. _requested is then cleared, so a later Build falls back to _last.
            Show(CompendiumBookRules.ResolveTab(Buttons.Keys.ToList(), _requested ?? _last));
            _requested = null;
        }

        private static void HideActive()
        {
            // _active is cleared before OnHide runs, so the callback and anything it triggers see
            // no active tab.
            Tab t = Tabs.Find(x => x.Id == _active);
            _active = null;
            t?.OnHide?.Invoke();
        }

        internal static void RefreshBadges()
        {
            if (_fresh != null)
            {
                _fresh.SetCount(NewCount());
                _fresh.On = NewOnly;
            }
            if (_marked != null) _marked.On = MarkedOnly;
            // Lets the strip redraw its badges, including the New count supplied by NewCount.
            KitHostStrip.RefreshAll();
        }

        private static void Hide()
        {
            // The load is stopped while _body still exists, because CancelLoading needs the page
            // component to stop it.
            CancelLoading();
            HideActive();
            RestoreStandalone();
            _body = null;
            Buttons.Clear();
        }

        /// The standalone's height follows the screen, not its content: an Unconstrained fitter
        /// took the panel's height from the active page, so a long page ran off the bottom and a
        /// short one left the title and search box floating apart. Runs on open and on a screen
        /// change while it is open.
        internal static void FitStandalone()
        {
            if (_standaloneFitter == null || Root.Transform == null) return;
            var rt = (RectTransform)_standaloneFitter.transform;
            // Computes the height from the root's height, not the page content. It is only set
            // when it differs, so repeated calls do not dirty the layout.
            float height = CompendiumLayoutRules.StandaloneHeight(((RectTransform)Root.Transform).rect.height);
            if (!Mathf.Approximately(rt.rect.height, height)) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        }

        private static void RestoreStandalone()
        {
            if (_standaloneFitter != null) _standaloneFitter.verticalFit = _standaloneFit;
            _standaloneFitter = null;
        }

        /// Stops the preparation coroutine, if one is running.
        private static void CancelLoading()
        {
            // With _body gone the coroutine cannot be reached, so it is only forgotten.
            if (_loading != null && _body != null)
                _body.GetComponent<CompendiumHostedPage>().StopCoroutine(_loading);
            _loading = null;
        }

        private static IEnumerator LoadAndShow(string id)
        {
            // Waits one frame, so the cleared page is drawn before any reading starts.
            yield return null;
            int revision = _revision;
            // Forces the ReadIndex at the end to rebuild. The context fields are updated just
            // before it, so ContextChanged alone would report no change.
            _dirty = true;
            // Clear providers BEFORE reading; clearing after would discard data this same
            // pass had read.
            if (ContextChanged())
            {
                foreach (var t in Tabs) t.Snapshot = null;
                CompendiumData.ClearCatalog();
            }
            // Each frame reads for 2 ms at most. For example, a read that takes 5 ms in total is
            // spread over about three frames.
            const double frameBudgetMs = 2.0;
            var clock = Stopwatch.StartNew();
            // A copy of the list, because tabs may be added or removed during the yields below.
            foreach (Tab tab in Tabs.ToArray())
            {
                if (tab.Read == null || (tab.Enabled != null && !tab.Enabled()) ||
                    tab.Snapshot != null)
                    continue;
                var provided = new List<BookEntry>();
                // Read builds its whole list inside one step, so only ReadSteps lets a large
                // catalog spread its cost across frames.
                IEnumerable<BookEntry> steps = tab.ReadSteps == null
                    ? tab.Read()
                    : tab.ReadSteps();
                // Each item Budget yields here is a point where the budget ran out. The frame
                // ends, the revision is checked and the clock starts over.
                foreach (object _ in CompendiumBuildRules.Budget(steps,
                    entry => { if (entry != null) provided.Add(entry); },
                    () => clock.Elapsed.TotalMilliseconds >= frameBudgetMs))
                {
                    yield return null;
                    if (revision != _revision) yield break;
                    clock.Restart();
                }
                // Null entries were skipped as they arrived, so the snapshot holds only the
                // discovered ones among real entries.
                tab.Snapshot = CompendiumBookRules.Discovered(provided);
                yield return null;
                if (revision != _revision) yield break;
                clock.Restart();
            }
            // Steps through CompendiumData.PrepareSources under the same budget, ignoring what it
            // yields.
            foreach (object _ in CompendiumBuildRules.Budget(CompendiumData.PrepareSources(),
                _ => { }, () => clock.Elapsed.TotalMilliseconds >= frameBudgetMs))
            {
                yield return null;
                if (revision != _revision) yield break;
                clock.Restart();
            }
            _player = Player.m_localPlayer;
            _database = ObjectDB.instance;
            _scene = ZNetScene.instance;
            _language = Localization.instance?.GetSelectedLanguage();
            // Every enabled catalog tab now has a snapshot, so this ReadIndex merges the snapshots
            // without reading any tab again.
            ReadIndex();
            // Cleared first, because Show calls CancelLoading and would otherwise stop this very
            // coroutine.
            _loading = null;
            Show(id);
        }

        private static void Show(string id)
        {
            // Nothing is drawn before Build has made the page.
            if (_body == null) return;
            CancelLoading();
            // A null id keeps the previous _last.
            _last = id ?? _last;

            if (_dirty || ContextChanged())
            {
                // _active is not cleared here, so the same tab stays the one Show compares against
                // once loading finishes.
                Tabs.Find(t => t.Id == _active)?.OnHide?.Invoke();
                foreach (Transform n in _body)
                {
                    n.gameObject.SetActive(false);
                    Object.Destroy(n.gameObject);
                }
                // Whatever load was running was stopped by CancelLoading above, so only one
                // LoadAndShow runs at a time.
                _loading = _body.GetComponent<CompendiumHostedPage>().StartCoroutine(
                    LoadAndShow(id));
                return;
            }

            Tab t = Tabs.Find(x => x.Id == id)
                    ?? Tabs.FirstOrDefault(x => x.Enabled == null || x.Enabled());
            if (t == null) return;

            // The New and Marked switches are reset on a change of tab, and turned off on a
            // page without a catalog to consume them.
            if (_active != t.Id)
            {
                NewOnly = MarkedOnly = false;
            }
            // Static pages consume neither switch, so both are forced off even when the tab has
            // not changed.
            if (t.Read == null)
            {
                NewOnly = MarkedOnly = false;
            }
            HideActive();
            // Hidden before destroyed: destroy is deferred, so a child still in the loop and
            // active for a frame reads as two columns of one page.
            foreach (Transform child in _body.Cast<Transform>().ToArray())
            {
                child.gameObject.SetActive(false);
                // Detached as well, so layout on the page no longer counts the child during the
                // frame before it is destroyed.
                child.SetParent(null, false);
                Object.Destroy(child.gameObject);
            }
            _active = _last = t.Id;
            // Highlights the chip of the shown tab. A tab without a drawn chip leaves none
            // highlighted.
            foreach (var kv in Buttons) kv.Value.On = kv.Key == t.Id;
            RefreshBadges();
            // An active search replaces the tab's own page with the shared search results.
            if (CyriBex.UI.SearchRules.Active(Query))
                CompendiumBookTabs.BuildSearch(_body);
            else t.Build(_body);
            var page = _body.GetComponent<CompendiumHostedPage>() ?? _body.gameObject.AddComponent<CompendiumHostedPage>();
            // Search results never use the tab's FitPages. The fit itself waits for the next
            // frame, after layout.
            page.FitPages = t.FitPages && !CyriBex.UI.SearchRules.Active(Query);
            page.FitNow();
        }

        /// Forwards a left click to OnClick.
        internal class Click : MonoBehaviour, IPointerClickHandler
        {
            public Action OnClick;

            public void OnPointerClick(PointerEventData e)
            {
                // Other mouse buttons are ignored.
                if (e.button == PointerEventData.InputButton.Left) OnClick?.Invoke();
            }
        }
    }

    internal sealed class CompendiumScreenSize : MonoBehaviour
    {
        /// <summary>
        /// Sits on the root, so a change of screen size refits the standalone panel while the book
        /// is open.
        /// </summary>
        private void OnRectTransformDimensionsChange() => CompendiumHost.FitStandalone();
    }

    internal sealed class CompendiumHostedPage : MonoBehaviour
    {
        internal bool FitPages;
        private Coroutine _fit;
        private readonly List<KitRow> _rows = new List<KitRow>();
        private readonly List<KitReqCell> _cells = new List<KitReqCell>();
        private readonly List<TMP_Text> _texts = new List<TMP_Text>();

        internal void FitNow()
        {
            // Only one fit is pending at a time. An inactive page cannot start coroutines, so it
            // skips the fit until something calls FitNow again.
            if (_fit == null && isActiveAndEnabled) _fit = StartCoroutine(FitAfterLayout());
        }

        private void OnRectTransformDimensionsChange() => FitNow();
        /// <summary>
        /// Coroutines stop when the object is disabled, so the handle is cleared and the next
        /// FitNow can start a new fit.
        /// </summary>
        private void OnDisable() => _fit = null;

        private IEnumerator FitAfterLayout()
        {
            yield return null;
            Apply();
            _fit = null;
        }

        private void Apply()
        {
            CompendiumHost.FitStandalone();
            if (FitPages) Fit(transform);
            // The lists are reused between passes. Each call refills them with the active
            // components under the page only.
            GetComponentsInChildren(false, _rows);
            foreach (KitRow row in _rows)
            {
                ShrinkWidth(row.transform);
                // The inner Texts column is shrunk too, when a row has one.
                ShrinkWidth(row.transform.Find("Texts"));
            }
            GetComponentsInChildren(false, _cells);
            foreach (KitReqCell cell in _cells)
            {
                ShrinkWidth(cell.transform);
                ShrinkWidth(cell.transform.Find("Texts"));
            }
            GetComponentsInChildren(false, _texts);
            foreach (TMP_Text text in _texts)
            {
                string source = text.text;
                // Text still holding a name token is replaced by its resolved name in place, so a
                // later pass finds nothing left to resolve.
                if (DisplayNameRules.IsToken(source))
                    text.text = DisplayNameRules.Resolve(source);
            }
        }

        // Rows and requirement cells take their longest cell as a minimum width, which a
        // clipped page cannot hold. Each row, cell and Texts column gets a zero minimum and
        // preferred width and a flexible width instead.
        private static void ShrinkWidth(Transform node)
        {
            if (node == null) return;
            LayoutElement element = node.GetComponent<LayoutElement>()
                                    ?? node.gameObject.AddComponent<LayoutElement>();
            if (element.minWidth != 0f) element.minWidth = 0;
            if (element.preferredWidth != 0f) element.preferredWidth = 0;
            if (element.flexibleWidth != 1f) element.flexibleWidth = 1f;
        }

        private static void Fit(Transform node)
        {
            // Stops at a columns driver and at any subtree without a KitList, leaving their sizing
            // untouched.
            if (node.GetComponent<CompendiumBookTabs.ColumnsDriver>() != null ||
                node.GetComponentsInChildren<KitList>().Length == 0) return;
            LayoutElement element = node.GetComponent<LayoutElement>()
                                    ?? node.gameObject.AddComponent<LayoutElement>();
            element.minWidth = element.preferredWidth = 0f;
            element.flexibleWidth = 1f;
            element.minHeight = element.preferredHeight = 0f;
            element.flexibleHeight = 1f;
            // A KitList gets the flexible sizing itself, but its children keep their own.
            if (node.GetComponent<KitList>() != null) return;
            foreach (Transform child in node) Fit(child);
        }
    }
}
