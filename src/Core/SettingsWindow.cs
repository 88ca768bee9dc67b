using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core
{
    // The configuration menu. Two-pane: the pages down the side, one page's rows beside them.
    public static class SettingsWindow
    {
        private static KitPanel _window;
        private static KitList _side;
        private static RectTransform _rows;
        private static ScrollRect _scroll;
        private static TextMeshProUGUI _pageTitle;
        private static KitButton _reset;
        private static KitButton _back;
        private static KitButton _close;
        private static string _pageId;
        private static SettingsPage _foreign;
        private static KitSearch _search;
        private static SettingTipView _tips;
        private static bool _gamePaused;
        private static bool _buildingRows;
        private static KitToast _adminToast;
        private static bool _adminsListed;
        private static bool _first;

        private const string OtherId = "other";
        private const string KeysId = "keys";
        private const string GeneralView = "general";
        private const string HudView = "hud";
        private const string CoreId = "core";

        public static bool IsOpen => _window != null;

        // Whether the native menu may act on a cancel press while this window is or was just open.
        internal static bool AllowNativeMenuCancel(bool pressed, Menu menu)
        {
            return PauseCancel.Allow(pressed, menu, Time.frameCount);
        }

        // The module whose rows are showing: the foreign page's, or the open page id. Used to leave the
        // scroll alone when the page that was open still is.
        public static string PageModule => _foreign != null ? _foreign.Module : _pageId;

        // The opener for the menu keybind.
        public static void Toggle()
        {
            if (IsOpen) Close();
            else Open(null);
        }

        // Hooks the menu shortcut.
        public static void Register()
        {
            Keys.MenuRequested += Toggle;
        }

        // A module that has a page under other mods opens straight to that page.
        public static void Open(string module)
        {
            // No window is built in batch mode.
            if (Application.isBatchMode) return;
            List<ViewPage> pages = ViewPages();
            // With no pages to show, nothing opens.
            if (pages.Count == 0) return;
            SettingsPage target = module != null ? OtherMods.Pages.FirstOrDefault(p => p.Module == module) : null;

            if (!IsOpen)
            {
                Build();
                // Handlers are added only when a new window is built. Reopening while the window
                // is open skips this step, so handlers are never doubled, and Cleanup removes
                // them.
                AdminRoster.Changed += RefreshAdminRows;
                AdminRoster.Replied += AdminReply;
                ModuleSetParity.PresenceChanged += AdminPresenceChanged;
                HoldGamePause();
                // Reopen on the other-mods page that was open, unless a specific module was asked for.
                if (module == null && _foreign != null && OtherMods.Pages.Contains(_foreign)) target = _foreign;
            }
            if (target != null) Show(OtherId, target);
            else Show(SettingsViewRules.Resolve(pages, module, _pageId));
        }

        public static void Close()
        {
            if (_window != null) UnityEngine.Object.Destroy(_window.gameObject);
            Cleanup();
        }

        private static void Cleanup()
        {
            AdminRoster.Changed -= RefreshAdminRows;
            AdminRoster.Replied -= AdminReply;
            ModuleSetParity.PresenceChanged -= AdminPresenceChanged;
            AdminRoster.SetWatching(false);
            _adminToast = null;
            // The release reads the native menu's active state before Pause.Restore runs below.
            ReleaseGamePause();
            // The frame of the close is recorded for AllowNativeMenuCancel.
            PauseCancel.Close(Time.frameCount);
            Pause.Restore();
            Unsubscribe();
            _window = null;
            _side = null;
            _rows = null;
            _scroll = null;
            _pageTitle = null;
            _close = null;
            _back = null;
            _reset = null;
            _search = null;
            _tips = null;
            // A reopened window starts with no search running.
            _query = "";
            SideRows.Clear();
            ContentRows.Clear();
        }

        // The panel with its version label, search and close, and the body: the side list, a rule, and the
        // content column with its head and scroll. The tip strip at the foot resizes the body to fit.
        private static void Build()
        {
            _window = Kit.Window("CyriBex", SettingsViewRules.Width, 1);
            Menu menu = Menu.instance;
            PauseCancel.Open(menu);
            if (menu != null && menu.m_root != null) Pause.Block(menu.m_root);
            _window.gameObject.AddComponent<Watcher>();
            TextMeshProUGUI version = CyriBex.UI.Text.Create(_window.HeadSlot, "Version", "1.0.1");
            version.fontSize = Theme.TextSize(TextRole.Meta);
            version.color = Theme.Faint;
            HeadEnd();
            float height = SettingsViewRules.BodyHeight(52, 1, 14, 97);
            RectTransform body = Parts.Rect("Body", _window.Content);
            Parts.Row(body.gameObject, ClipBand, TextAnchor.UpperLeft).childForceExpandHeight = true;
            Parts.Size(body.gameObject, 0, height);
            _side = Kit.List(body, height);
            _side.Bare = true;
            Parts.Size(_side.gameObject, SettingsViewRules.Side, 0);
            Image rule = Parts.Flat("Rule", body);
            rule.color = Theme.Line;
            Parts.Size(rule.gameObject, 1, 0);
            RectTransform main = Parts.Rect("Main", body);
            VerticalLayoutGroup layout = main.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            main.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            PageHead(main);
            _rows = Scroll(main);
            KitList sidebar = _side;
            _tips = SettingTipView.Create(_window, (RectTransform)_scroll.transform, footHeight =>
            {
                // The strip can report a size after the window is gone. Destroyed Unity objects
                // compare equal to null, and the local sidebar is used because Cleanup clears
                // _side.
                if (body == null || sidebar == null) return;
                // Each resize passes the foot's measured height plus 1 as the fourth argument.
                float bodyHeight = SettingsViewRules.BodyHeight(52, 1, 14, footHeight + 1);
                Parts.Size(body.gameObject, 0, bodyHeight);
                sidebar.Height = bodyHeight;
            }, true);
        }

        // Pauses the game while the window is open where the menu pause rules allow it. The release only
        // unpauses when this window held the pause and the rules allow it with the native menu's state.
        private static void HoldGamePause()
        {
            if (_gamePaused) return;
            ZNet net = ZNet.instance;
            if (!MenuPauseRules.Holds(Player.m_localPlayer != null, net != null, ZNet.IsSinglePlayer,
                    net != null ? net.GetPeerConnections() : 0) || Game.IsPaused())
            {
                return;
            }
            Game.Pause();
            _gamePaused = true;
        }

        private static void ReleaseGamePause()
        {
            // The flag is cleared before the release decision, so a repeated Cleanup passes
            // wasHeld as false and can't unpause a second time.
            bool wasHeld = _gamePaused;
            _gamePaused = false;
            Menu menu = Menu.instance;
            bool menuOpen = menu != null && menu.m_root != null && menu.m_root.gameObject.activeSelf;
            if (MenuPauseRules.Release(wasHeld, menuOpen)) Game.Unpause();
        }


        // Search sits in the header's right end, out of the rows' way, with the close button after it.
        private static void HeadEnd()
        {
            _search = Kit.Search(_window.HeadEnd, Lang.T("core.search_settings", "Search settings"), q =>
            {
                // A null query counts as empty.
                _query = q ?? "";
                BuildSide();
                BuildRows();
                // New results start from the top.
                ResetScroll();
            });
            _search.HitCount = q => SettingSearchRules.Total(Searchable(), q);
            Parts.Size(_search.gameObject, SettingsViewRules.Search, 0);
            _close = _window.AddClose(Close);
        }

        // The title and the two utilities, laid at the head of the content column rather than in the
        // frame's slots, so they share the column's geometry with the rows.
        private static void PageHead(Transform parent)
        {
            RectTransform head = Parts.Rect("PageHead", parent);
            Parts.Row(head.gameObject, 8, TextAnchor.MiddleLeft);
            Parts.Size(head.gameObject, 0, SettingsViewRules.PageHead);
            _back = Kit.Button(head, Lang.T("core.other_mods", "Other mods"), () => Show(OtherId), false);
            _back.Glyph = "left";
            _back.Size = ButtonSize.Compact;
            _back.Ghost = true;
            _back.Fit = true;
            _pageTitle = CyriBex.UI.Text.Create(head, "Title", "");
            Theme.StyleText(_pageTitle, TextRole.Subheading);
            _pageTitle.color = Theme.Heading;
            _pageTitle.alignment = TextAlignmentOptions.MidlineLeft;
            _pageTitle.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
            _reset = Kit.Button(head, Lang.T("core.reset_page", "Reset page"), ResetPage, false);
            _reset.Glyph = "undo";
            _reset.Size = ButtonSize.Compact;
            _reset.Ghost = true;
            _reset.Fit = true;
        }

        // The page's own scroll: a masked viewport holding the rows, with the bar at its edge. The mask clips
        // a band off the viewport's top, and the rows carry the same band of padding at their bottom.
        private const float ClipBand = 16f;

        private static RectTransform Scroll(Transform parent)
        {
            GameObject go = new GameObject("Scroll", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            go.AddComponent<LayoutElement>().flexibleHeight = 1;
            go.AddComponent<Image>().color = Color.clear;
            // The padding clips the band off the viewport's top.
            RectMask2D mask = go.AddComponent<RectMask2D>();
            mask.padding = new Vector4(0, ClipBand, 0, 0);
            mask.softness = Vector2Int.zero;
            GameObject rowsObject = new GameObject("Rows", typeof(RectTransform));
            rowsObject.transform.SetParent(go.transform, false);
            RectTransform rows = (RectTransform)rowsObject.transform;
            rows.anchorMin = new Vector2(0, 1);
            rows.anchorMax = new Vector2(1, 1);
            rows.pivot = new Vector2(0.5f, 1);
            rows.offsetMin = Vector2.zero;
            // A gutter of 4 between the rows and the scrollbar's grip lane.
            rows.offsetMax = new Vector2(-(KitScrollbar.GripLane + 4f), 0);
            VerticalLayoutGroup group = rowsObject.AddComponent<VerticalLayoutGroup>();
            group.childControlWidth = true;
            group.childControlHeight = true;
            group.childForceExpandWidth = true;
            group.childForceExpandHeight = false;
            // Only the bottom is padded, so the last row can scroll clear of the band.
            group.padding = new RectOffset(0, 0, 0, Mathf.RoundToInt(ClipBand));
            ContentSizeFitter fit = rowsObject.AddComponent<ContentSizeFitter>();
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // Vertical page scroll, stepping three rows at a time.
            KitPageScroll scroll = go.AddComponent<KitPageScroll>();
            scroll.content = rows;
            scroll.viewport = (RectTransform)go.transform;
            scroll.horizontal = false;
            // Clamped: the content never scrolls past its ends.
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.RowHeight = RowMath.RowHeight(true, false);
            scroll.Rows = SettingsViewRules.WheelRows;
            KitScrollbar.Create(go.transform, 0, true).Attach(scroll);
            _scroll = scroll;
            return rows;
        }

        // Back to the top, with the layout brought up to date first so the position holds.
        public static void ResetScroll()
        {
            if (_scroll == null) return;
            // The layout is brought up to date first. Otherwise, right after a rebuild, the
            // position would be applied against the old content height.
            Canvas.ForceUpdateCanvases();
            _scroll.velocity = Vector2.zero;
            _scroll.verticalNormalizedPosition = 1;
        }

        // Collapse or expand one of the page's section folds, bringing it into view when it opens.
        private static void OpenSection(string key, string rowName)
        {
            bool open = Sections.Toggle(key);
            RebuildFold(rowName);
            if (open) RevealFold(rowName);
        }

        private static void OpenAdvanced()
        {
            // The advanced fold is kept open or shut per page module.
            bool open = Folds.Toggle(PageModule);
            RebuildFold("Advanced");
            if (open) RevealFold("Advanced");
        }

        // Rebuilding destroys the selected row, so the selection is handed back to the fold row by name.
        private static void RebuildFold(string rowName)
        {
            GameObject selected = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
            // Only a direct child of _rows gives a name to hand back. Focus anywhere else gives
            // null, and FoldFocus decides from the pad state and the fold's own name.
            string focus = selected != null && selected.transform.parent == _rows ? selected.name : null;
            BuildRows();
            KitRow row = SettingsNavigationRules.FoldFocus(KitNavigation.PadActive, focus, rowName,
                ContentRows, r => r.gameObject.name);
            if (row != null) row.Select();
        }

        // Scrolls an opened fold into view: its header and the rows it opened, up to the next fold header
        // below it or the end of the content.
        private static void RevealFold(string rowName)
        {
            if (_scroll == null || _rows == null || string.IsNullOrEmpty(rowName)) return;
            Canvas.ForceUpdateCanvases();
            RectTransform row = _rows.Find(rowName) as RectTransform;
            RectTransform content = _scroll.content;
            RectTransform viewport = _scroll.viewport != null ? _scroll.viewport : (RectTransform)_scroll.transform;
            if (row == null || content == null || viewport == null) return;
            float contentHeight = content.rect.height;
            float viewportHeight = viewport.rect.height;
            float rowTop = TopOf(content, row);
            float ceilingTop = contentHeight - ClipBand;
            if (ceilingTop < rowTop) ceilingTop = contentHeight;
            // The nearest fold header below this one bounds what it opened.
            foreach (Transform child in (Transform)content)
            {
                RectTransform r = child as RectTransform;
                if (r == null || r == row) continue;
                string n = r.name;
                // Only the "Advanced" fold row and the rows named "Section " plus a fold name
                // count as fold headers. Those names are set in FoldRow and SectionFold.
                if (n != "Advanced" && (n.Length < 8 || n.Substring(0, 8) != "Section ")) continue;
                float top = TopOf(content, r);
                // The half-unit tolerance keeps a header at the same height as this row from
                // counting as the one below it.
                if (top > rowTop + 0.5f && top < ceilingTop) ceilingTop = top;
            }
            float headroom = ceilingTop - rowTop;
            // A negative gap is clamped to 0 before it reaches FoldScroll.
            if (headroom < 0) headroom = 0;
            float scroll = SettingsViewRules.FoldScroll(contentHeight, viewportHeight, rowTop, headroom, content.anchoredPosition.y, ClipBand);
            _scroll.velocity = Vector2.zero;
            float span = contentHeight - viewportHeight;
            // 1 is the top. With content 1000 and viewport 400 the span is 600, so a scroll of 300
            // gives 1 - 300/600 = 0.5. When the content fits, with a span of 1 or less, the view
            // stays at the top.
            _scroll.verticalNormalizedPosition = span > 1 ? 1 - scroll / span : 1;
        }

        // A row's top edge, measured down from the top of the content.
        private static float TopOf(RectTransform content, RectTransform row)
        {
            Vector3[] c = new Vector3[4];
            row.GetWorldCorners(c);
            // GetWorldCorners fills bottom-left, top-left, top-right, bottom-right, so index 1 is
            // the top-left corner.
            Vector3 top = content.InverseTransformPoint(c[1]);
            return content.rect.yMax - top.y;
        }

        private static void Show(string id, SettingsPage foreign = null)
        {
            // A pad user picking a page from the side list keeps the focus on the side's selected entry.
            GameObject selection = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
            // Only a pad user whose focus is inside the side list keeps it there. Mouse users and
            // focus elsewhere are left as they are.
            bool pad = KitNavigation.PadActive && selection != null && _side != null && selection.transform.IsChildOf(_side.transform);
            // Captured before _pageId and _foreign change, so ShouldResetScroll compares the old
            // module with the new one.
            string previousModule = PageModule;
            _pageId = id;
            _foreign = foreign;
            BuildSide();
            BuildRows();
            if (SettingRules.ShouldResetScroll(previousModule, PageModule)) ResetScroll();
            // BuildSide has just replaced the side rows, which destroys the one that held focus.
            // Focus moves to the newly selected page row.
            if (pad && _window.DefaultFocus != null) _window.DefaultFocus.Select();
        }

        // A search is running: the rows show its hits from every page.
        private static bool Searching => SearchRules.Active(_query);

        // A page's rows as this window shows them: hidden ones only to users offered their permission control.
        private static IEnumerable<Setting> Shown(SettingsPage page)
        {
            // A hidden setting shows only to users offered its permission control. Row builds no
            // value control for it, only the authority segment.
            return page.Settings.Where(s => !s.Hidden || SettingsSync.ShowsPermissionControl(s));
        }

        // A page's rows without its key bindings, which the Keys page gathers; the planting shortcuts stay.
        private static IEnumerable<Setting> Plain(SettingsPage page)
        {
            // Key rows move to the Keys page. FarmingShortcutSetting rows are the one kind of key
            // row that stays on its own module's page.
            return Shown(page).Where(s => s.Kind != SettingKind.Key || s is FarmingShortcutSetting);
        }

        // The Keys page's rows. A key entry that a key setting already covers is skipped here rather than
        // appearing twice.
        private static List<Setting> KeyRows()
        {
            List<Setting> rows = Settings.All.SelectMany(Shown).Where(s => s.Kind == SettingKind.Key && !(s is FarmingShortcutSetting)).ToList();
            HashSet<string> covered = new HashSet<string>(rows.OfType<KeySetting>().Select(k => k.KeyId));
            foreach (KeyEntry e in Keys.Entries)
            {
                // Farming planting entries are skipped here because their shortcuts stay on their
                // own module's page.
                if (covered.Contains(e.Id) || e.FarmingPlanting) continue;
                // Loose key settings are cached by key id, so each rebuild reuses the same object
                // rather than creating a new one with the same key.
                if (!LooseKeys.TryGetValue(e.Id, out KeySetting row))
                    LooseKeys[e.Id] = row = new KeySetting { KeyId = e.Id, Module = e.Owner, Key = "key." + e.Id, Label = KeyPageRules.Label(e.Id) };
                rows.Add(row);
            }
            return rows.OrderBy(KeySection, Comparer<string>.Create(KeyPageRules.Compare)).ToList();
        }

        // The section a key row is filed under on the Keys page, from its module and that module's page title.
        private static string KeySection(Setting s)
        {
            SettingsPage page = Settings.All.FirstOrDefault(p => p.Module == s.Module);
            return KeyPageRules.Section(s.Module, page != null ? page.Title : null);
        }

        // The section a row reads under: key rows off a foreign page are grouped by their key section.
        private static string SectionOf(Setting s)
        {
            // On a foreign page, key rows keep their own category.
            return s.Kind == SettingKind.Key && _foreign == null ? KeySection(s) : s.Category;
        }

        // Every row the search can reach, with the page each one is on.
        private static IEnumerable<SettingSearchRules.Row> Searchable()
        {
            foreach (ViewPage page in ViewPages())
            {
                // The other-mods entry has no rows of its own. Its pages are reached in the loop
                // below, keyed by module.
                if (page.Id == OtherId) continue;
                foreach (Setting s in RowsOf(page.Id)) yield return new SettingSearchRules.Row(page.Id, LabelOf(s), TipOf(s));
            }
            foreach (SettingsPage page in OtherMods.Pages)
                foreach (Setting s in Shown(page)) yield return new SettingSearchRules.Row(page.Module, LabelOf(s), TipOf(s));
        }

        private static List<ViewPage> ViewPages()
        {
            bool admins = AdminRoster.Visible;
            return SettingsViewRules.Pages(
                Settings.All.Select(p => new ViewSource(p.Module, p.Title,
                    SettingsViewRules.HasOwnPage(p.Module, Plain(p).Any(s => s.View == null), admins),
                    Plain(p).Any(s => s.View == GeneralView), Plain(p).Any(s => s.View == HudView))).ToList(),
                Keys.Entries.Count > 0, OtherMods.Pages.Count);
        }

        // The rows a page shows: the Keys page's key rows, a shared view's rows from every module, or a
        // module's own rows.
        private static List<Setting> RowsOf(string id)
        {
            if (id == KeysId) return KeyRows();
            // The General and HUD views gather matching rows from every module.
            if (id == GeneralView || id == HudView) return Settings.All.SelectMany(Plain).Where(s => s.View == id).ToList();
            SettingsPage module = Settings.All.FirstOrDefault(p => p.Module == id);
            if (module != null) return Plain(module).Where(s => s.View == null).ToList();
            return new List<Setting>();
        }

        // Which rows the open page is showing: its module's, a foreign page's, or the keys chapter's.
        private static List<Setting> CurrentRows()
        {
            return _foreign != null ? Shown(_foreign).ToList() : RowsOf(_pageId);
        }

        // The side list: one row a page under its group, with hit counts while searching.
        private static void BuildSide()
        {
            _adminsListed = AdminRoster.Visible;
            _side.Clear();
            SideRows.Clear();
            _window.DefaultFocus = null;
            string group = null;
            // Hits per page while searching.
            List<KeyValuePair<string, int>> hits = Searching ? SettingSearchRules.Counts(Searchable(), _query) : null;
            foreach (ViewPage page in ViewPages())
            {
                if (page.Group != group) { _side.AddGroup(page.Group, 0).SetMeta(null); group = page.Group; }
                string id = page.Id;
                KitRow row = _side.AddRow(page.Title);
                SideRows.Add(row);
                // While searching, no side row is selected, so DefaultFocus stays null.
                row.Selected = id == _pageId && !Searching;
                if (row.Selected) _window.DefaultFocus = row;
                int found = hits != null ? hits.Where(x => x.Key == id).Select(x => x.Value).FirstOrDefault() : 0;
                // A page's own count takes the meta ahead of its search hits. A page with neither
                // keeps no meta.
                if (page.Count > 0) row.Meta = RowMath.Count(page.Count);
                else if (found > 0) row.Meta = RowMath.Count(found);
                // id is a copy made on each pass, so each row's click opens its own page.
                row.OnClick = () => Show(id);
            }
        }

        // Rebuilds the content column for the open page or the search hits, and relinks navigation.
        private static void BuildRows()
        {
            // The roster is watched only while the admin page is showing.
            AdminRoster.SetWatching(IsAdminPage);
            // Each row's first refresh would relink navigation, because its last state starts
            // unset. The flag makes BuildNavigation return early until the whole page exists, and
            // then the finally block links everything once.
            _buildingRows = true;
            ContentRows.Clear();
            try { BuildPageRows(); }
            finally
            {
                // Navigation is relinked even when building the page fails.
                _buildingRows = false;
                BuildNavigation();
            }
        }

        private static void BuildNavigation()
        {
            if (_buildingRows || _search == null || _side == null) return;
            // The field can be null. Link ignores a null source, but the head buttons may then
            // point at null.
            TMP_InputField searchField = _search.GetComponentInChildren<TMP_InputField>();
            List<Selectable> sidebar = SideRows.Where(r => r != null && r.IsActive() && r.IsInteractable()).Cast<Selectable>().ToList();
            List<IReadOnlyList<Selectable>> columns = new List<IReadOnlyList<Selectable>>();
            foreach (KitRow row in ContentRows)
            {
                // Each row's active, interactable controls, scrollbars excepted, with the lock button last.
                Selectable[] subcontrols = row.GetComponentsInChildren<Selectable>()
                    .Where(c => c.IsActive() && c.IsInteractable() && !(c is Scrollbar))
                    .OrderBy(c => c is KitLockButton)
                    .ToArray();
                if (subcontrols.Length > 0) columns.Add(subcontrols);
            }
            // With no selected side row, the first one takes focus. With no side rows at all,
            // focus is null.
            KitRow focus = SideRows.FirstOrDefault(r => r.Selected) ?? SideRows.FirstOrDefault();
            SettingsNavigationRules.Link(sidebar, columns, focus, searchField, Link);
            // Every entry in columns has at least one control, because empty rows are never added,
            // so [0][0] always exists.
            Selectable topFirst = columns.Count > 0 ? columns[0][0] : searchField;
            Link(searchField, focus, _close, searchField, topFirst);
            Link(_close, searchField, _close, _close,
                _reset.IsActive() ? _reset : _back.IsActive() ? _back : topFirst);
            Link(_reset, _back.IsActive() ? (Selectable)_back : focus, _reset, _close, topFirst);
            Link(_back, focus, _reset.IsActive() ? _reset : _back, searchField, topFirst);
        }

        private static void Link(Selectable source, Selectable left, Selectable right, Selectable up, Selectable down)
        {
            if (source == null) return;
            source.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnLeft = left,
                selectOnRight = right,
                selectOnUp = up,
                selectOnDown = down
            };
        }

        // The open page's rows: the other-mods cards, or the admin roster and the page's settings, with the
        // advanced ones behind a fold.
        private static void BuildPageRows()
        {
            // This drops the old rows' Changed handlers before those rows go, so a setting change
            // no longer calls a refresh for a destroyed row.
            Unsubscribe();
            // Unity carries out Destroy at the end of the frame, so the old rows are taken out of
            // _rows first; otherwise they would stay in its layout and name lookups until then.
            foreach (Transform child in _rows.Cast<Transform>().ToList()) { child.SetParent(null, false); UnityEngine.Object.Destroy(child.gameObject); }
            _first = true;

            if (Searching) { BuildHits(); return; }

            // The other-mods list has no reset. The back button shows only on a foreign page.
            bool mods = _pageId == OtherId && _foreign == null;
            _back.gameObject.SetActive(_foreign != null);
            _reset.gameObject.SetActive(!mods);
            _pageTitle.text = _foreign != null ? _foreign.Title : ViewPages().Where(p => p.Id == _pageId).Select(p => p.Title).FirstOrDefault() ?? "";

            if (mods)
            {
                foreach (SettingsPage page in OtherMods.Pages) ModRow(page);
                return;
            }

            if (IsAdminPage && AdminRoster.Visible) BuildAdminRows();

            List<Setting> settings = CurrentRows();
            // With no rows there is nothing to reset, so the button hides.
            if (settings.Count == 0) _reset.gameObject.SetActive(false); // Nothing to reset.

            // A foreign page whose rows share one category gets no section headings. The window's
            // own pages always get them.
            bool sections = _foreign == null || settings.Select(x => x.Category).Distinct().Count() > 1;
            // Advanced rows inside a section fold stay with that fold. Only advanced rows with no
            // fold go behind the page's Advanced fold.
            Rows(settings.Where(x => FoldOf(x) != null || !x.Advanced), sections);

            // Advanced rows outside any section fold sit behind one fold a page.
            List<Setting> advanced = settings.Where(x => x.Advanced && FoldOf(x) == null).ToList();
            if (SettingsViewRules.ShowsFold(advanced.Count, false)) FoldRow(advanced.Count);
            if (SettingsViewRules.ShowsAdvanced(advanced.Count, Folds.IsOpen(PageModule), false)) Rows(advanced, sections);
        }

        private static bool IsAdminPage => _pageId == CoreId && _foreign == null && !Searching;

        // The admin roster on the core page: a row a player with a toggle, locked where the roster is
        // read-only or the player is protected. Changes go through AdminRoster's request path.
        private static void BuildAdminRows()
        {
            SectionLabel(Lang.T("core.admins.title", "Admins"));
            bool readOnly = AdminRoster.ReadOnly;
            foreach (AdminRow player in AdminRoster.Rows)
            {
                KitRow row = NewRow(player.Name);
                // The offline id shows as meta only when it differs from the name.
                if (player.OfflineId != null && player.Name != player.OfflineId) row.Meta = player.OfflineId;
                foreach (TextMeshProUGUI text in row.GetComponentsInChildren<TextMeshProUGUI>(true))
                {
                    // Names are shown as plain text, with rich text tags and control characters
                    // left unparsed.
                    text.richText = false;
                    text.parseCtrlCharacters = false;
                }
                bool locked = readOnly || player.Locked;
                // Read-only takes the tip before protected. "Protected" is reached only through
                // the player's own lock.
                string tipKey = readOnly ? "core.admins_read_only"
                    : locked ? "core.admins_protected"
                    : player.OfflineId != null ? "core.admins_offline"
                    : "core.admins_connected";
                _tips?.Add(row, SettingTips.Shown(tipKey));
                // Declared first so the handler can reach its own toggle, which is assigned by the
                // call the handler is passed to.
                KitToggle toggle = null;
                toggle = Kit.Toggle(row.Slot, "", player.Admin, on =>
                {
                    // The toggle keeps showing the roster's state until the change comes back.
                    toggle.SetValueWithoutNotify(player.Admin);
                    AdminRoster.Request(player, on);
                });
                toggle.Locked = locked;
                toggle.Interactable = !locked;
            }
        }

        private static void RefreshAdminRows()
        {
            // A change in who may see the admin list rebuilds the whole window instead.
            if (AdminsListedChanged() || !IsOpen || !IsAdminPage) return;
            // The normalized position is captured before the rebuild. Canvases are then forced so
            // the new content height is laid out before the position is restored.
            float scroll = _scroll.verticalNormalizedPosition;
            BuildRows();
            Canvas.ForceUpdateCanvases();
            _scroll.verticalNormalizedPosition = scroll;
        }

        private static void AdminPresenceChanged(ServerPresence _)
        {
            RefreshAdminRows();
        }

        private static bool AdminsListedChanged()
        {
            // _adminsListed holds the visibility that the side list was last built with in
            // BuildSide.
            if (!IsOpen || AdminRoster.Visible == _adminsListed) return false;
            List<ViewPage> pages = ViewPages();
            // If losing admin visibility leaves no pages, the window closes. Otherwise the page is
            // resolved again and the foreign page is kept.
            if (pages.Count == 0) Close();
            else Show(SettingsViewRules.Resolve(pages, null, _pageId), _foreign);
            return true;
        }

        private static void AdminReply(AdminResult result)
        {
            // Replies are shown only while the admin page is on screen. None means there is
            // nothing to report.
            if (!IsOpen || !IsAdminPage || result == AdminResult.None) return;
            string key;
            string text;
            switch (result)
            {
                case AdminResult.UnverifiedTransport: key = "core.admins.unverified_transport"; text = "Changing the admin list requires an authenticated Steam connection or the local host."; break;
                case AdminResult.Unauthorized: key = "core.admins.unauthorized"; text = "Admin access is required."; break;
                case AdminResult.Host: key = "core.admins.host"; text = "The host always has admin access."; break;
                case AdminResult.Self: key = "core.admins.self"; text = "You can’t remove your own admin access."; break;
                case AdminResult.Disconnected: key = "core.admins.disconnected"; text = "That player has disconnected."; break;
                case AdminResult.UnknownAdmin: key = "core.admins.changed"; text = "That admin row has changed."; break;
                case AdminResult.RateLimited: key = "core.admins.rate_limited"; text = "Wait a few seconds before changing another admin."; break;
                case AdminResult.SaveFailed: key = "core.admins.save_failed"; text = "Couldn’t save the admin list."; break;
                default: key = "core.admins.invalid"; text = "Couldn’t apply that change."; break;
            }
            string message = Lang.T(key, text);
            // One toast is reused while the window is open. It is created at the top centre, 60
            // units down.
            if (_adminToast != null) _adminToast.Show(message);
            else { _adminToast = Kit.Toast(_window.transform, message, null); _adminToast.Rect.anchorMin = _adminToast.Rect.anchorMax = new Vector2(0.5f, 1); _adminToast.Rect.pivot = new Vector2(0.5f, 1); _adminToast.Rect.anchoredPosition = new Vector2(0, -60); }
        }

        // Rows grouped by section, with a heading where the section changes and each collapsed section fold
        // shown as its header only. Rows without a category get no heading.
        private static void Rows(IEnumerable<Setting> settings, bool sections)
        {
            string last = null;
            List<Setting> list = settings.ToList();
            List<string> order = list.Select(SectionOf).Distinct().ToList();
            // OrderBy is stable, so rows keep their order inside a section, and sections keep the
            // order of their first appearance. For example, categories A, B, A become A, A, B.
            List<Setting> sorted = list.OrderBy(x => order.IndexOf(SectionOf(x))).ToList();
            string page = PageModule;
            // Arrange gets one fold name per sorted row, with null for rows outside any fold. A
            // collapsed fold comes back as a head entry whose First indexes into sorted.
            foreach (PageEntry entry in SettingsViewRules.Arrange(sorted.Select(FoldOf).ToList(), n => Sections.IsOpen(SettingsViewRules.FoldKey(page, n))))
            {
                Setting s = sorted[entry.First];
                string category = SectionOf(s);
                // The last section seen is updated even for an empty category. A row without a
                // category therefore ends the previous section, and the next named section gets
                // its heading again.
                if (sections && category != last && !string.IsNullOrEmpty(category)) Section(category);
                last = category;
                if (entry.IsHead) SectionFold(entry.Fold, entry.Count);
                else Row(s, LabelOf(s));
            }
        }

        /// <summary>
        /// Foreign pages and key rows never fold, whatever their Fold says.
        /// </summary>
        private static string FoldOf(Setting s) => _foreign == null && s.Kind != SettingKind.Key ? s.Fold : null;

        private static void SectionFold(string name, int count)
        {
            string key = SettingsViewRules.FoldKey(PageModule, name);
            KitRow row = NewRow(SectionName(name));
            // A distinct object name, so the fold row can be found again after a rebuild.
            row.gameObject.name = "Section " + name;
            row.Meta = RowMath.Count(count);
            Image caret = Parts.Flat("Glyph", row.Lead);
            caret.sprite = Glyphs.Get(Sections.IsOpen(key) ? "caret" : "right");
            caret.color = Theme.TextDim;
            Parts.Size(caret.gameObject, 14, 14);
            // The name must match the one set above, since RebuildFold and RevealFold find the row
            // by it.
            row.OnClick = () => OpenSection(key, "Section " + name);
        }

        // Search results: each page's hits under its title, with the match marked.
        private static void BuildHits()
        {
            _back.gameObject.SetActive(false);
            _reset.gameObject.SetActive(false);
            int total = 0;
            string tint = Theme.AccentHex;
            // A tint longer than 7 characters is cut to its first 7, and "40" is appended as the
            // alpha. For example, "#3A7BD5FF" becomes "<mark=#3A7BD540>".
            string mark = "<mark=" + (tint.Length > 7 ? tint.Substring(0, 7) : tint) + "40>"; // The accent at a quarter alpha.
            // Other-mods pages take part as view pages whose id is their module, under the
            // "Elsewhere" group, with a count of 0.
            foreach (ViewPage page in ViewPages().Where(p => p.Id != OtherId).Concat(OtherMods.Pages.Select(p => new ViewPage(p.Module, p.Title, "Elsewhere", 0))))
            {
                SettingsPage foreign = OtherMods.Pages.FirstOrDefault(f => f.Module == page.Id);
                List<Setting> found = (foreign == null ? RowsOf(page.Id) : Shown(foreign))
                    .Where(s => SettingSearchRules.Hit(LabelOf(s), _query, TipOf(s))).ToList();
                if (found.Count == 0) continue;
                Section(page.Title);
                foreach (Setting s in found) Row(s, SettingSearchRules.Mark(LabelOf(s), _query, mark, "</mark>"));
                total += found.Count;
            }
            _pageTitle.text = SettingSearchRules.ResultsTitle(total);
        }

        private static void Section(string name) { SectionLabel(SectionName(name)); }

        // A caption over a hairline, the divider between groups.
        private static void SectionLabel(string title)
        {
            RectTransform cell = Parts.Rect("Section", _rows);
            VerticalLayoutGroup layout = cell.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            // The first label in the column gets 6 units of top padding and later ones get 14. Any
            // row added before it also counts as coming first.
            layout.padding = new RectOffset(0, 0, Mathf.RoundToInt(_first ? 6 : 14), 2);
            Kit.Section(cell, title, null, true);
            _first = false;
        }

        private static void ModRow(SettingsPage page)
        {
            KitRow row = NewRow(page.Title);
            // The count includes hidden rows shown to users offered their permission control.
            row.Meta = RowMath.Count(Shown(page).Count());
            row.OnClick = () => Show(OtherId, page);
        }

        // A content row in the column's layout, registered for navigation.
        private static KitRow NewRow(string label)
        {
            KitRow row = KitRow.Create(_rows, label);
            ContentRows.Add(row);
            row.Hairline = true;
            _first = false;
            return row;
        }

        private static void Row(Setting s, string label)
        {
            KitRow row = NewRow(label);
            // The object name identifies the row by its setting key after a rebuild.
            row.gameObject.name = "Setting " + s.Key;
            SettingTipView.Target tipTarget = _tips != null ? _tips.Add(row, TipOf(s)) : null;

            // The authority segment holds the permission toggle for users offered it, or a lock glyph for
            // users the row is locked for.
            RectTransform authority = Parts.Rect("Authority", row.Slot);
            Parts.Row(authority.gameObject, 0, TextAnchor.MiddleCenter);
            Parts.Size(authority.gameObject, 28, 28);
            row.Slot.GetComponent<HorizontalLayoutGroup>().spacing = 12;
            GameObject lockIcon = LockIcon.Build(authority);
            KitLockButton lockButton = null;
            // Declared before the lock button so that its click handler can call the refresh
            // assigned further down. No click can reach the handler before that assignment.
            Action refresh = null;
            // Settings always left to admins get no permission toggle.
            if (s.HasPermission && !s.AdminsAlways)
            {
                lockButton = Kit.LockButton(authority, s.Permission == SettingPermission.Admins, () =>
                {
                    // A remote client waits for the server's answer before the row changes.
                    SettingsSync.RequestLock(s.Id, s.Permission == default(SettingPermission), null);
                    if (!SettingsSync.IsRemoteClient) refresh();
                });
            }

            Action<bool, bool> apply = null;
            if (!s.Hidden)
            {
                RectTransform cell = Parts.Rect("Control", row.Slot);
                Parts.Row(cell.gameObject, 10, TextAnchor.MiddleRight);
                apply = Control(s, row, cell);
                // The authority segment goes after the control.
                authority.SetAsLastSibling();
            }

            // Navigation is relinked only when the row's state actually changes.
            bool? lastLocked = null;
            bool lastOff = false, lastControl = false, lastVisible = false;
            refresh = () =>
            {
                if (tipTarget != null) tipTarget.Tip = TipOf(s);
                bool locked = IsLocked(s);
                // Whether the row shows depends on its dependency's text compared with NeedsValue.
                bool rowOn = SettingRules.DependencyVisible(s.Needs?.EffectiveText, s.NeedsValue);
                row.gameObject.SetActive(rowOn);
                // Without a NeedsValue, the row greys out while its dependency isn't "true".
                bool off = s.Needs != null && s.NeedsValue == null && !IsTrue(s.Needs);
                // The toggle shows for users offered the permission control; the lock glyph for the others
                // the row is locked for.
                bool control = lockButton != null && SettingsSync.ShowsPermissionControl(s);
                if (lockButton != null) { lockButton.gameObject.SetActive(control); lockButton.On = s.Permission == SettingPermission.Admins; }
                // The lock glyph shows only to users who get no permission control, and only for
                // rows that have a permission and are locked for them.
                bool owner = !control && s.HasPermission && locked;
                lockIcon.SetActive(owner);
                authority.gameObject.SetActive(control || owner);
                row.Faint = locked || off;
                apply?.Invoke(locked, !off);
                bool rebind = lastLocked != locked || lastOff != off || lastControl != control || lastVisible != rowOn;
                lastVisible = rowOn;
                lastLocked = locked;
                lastOff = off;
                lastControl = control;
                if (rebind) BuildNavigation();
            };
            refresh();
            Refreshers.Add(refresh);
            Subscribe(s, refresh);
            // Rows also subscribe to their dependency's Changed event, so they show, hide and grey
            // out as the dependency changes.
            if (s.Needs != null) Subscribe(s.Needs, refresh);
        }

        private static string LabelOf(Setting s) => s.ShownLabel;

        private static string SectionName(string name) =>
            Lang.Derived("group." + LangRules.Slug(name), name);

        // How a setting is described: its own tip, or for a key row its key's tip, followed by a note on who
        // may change it.
        private static string TipOf(Setting s)
        {
            if (s is ForeignSetting foreign) return ForeignTip(foreign);
            string description = SettingTips.Shown(s.Id) ?? (s is KeySetting key ? SettingTips.Shown(SettingTips.KeyId(key.KeyId)) : null);
            string provenance;
            if (!s.HasPermission)
            {
                bool canAdmin = SettingsSync.CanAdmin;
                // The server's copy of the module is looked up only for non-admins on synced rows
                // that have a server value. Everyone else gets Absent.
                ModulePresence module = !canAdmin && s.Policy != SettingPolicy.Local && s.ServerHasValue ? ModuleSetParity.ServerModule(s.Module) : ModulePresence.Absent;
                provenance = SettingTips.Note(s.Policy, canAdmin, s.ServerHasValue, module);
            }
            else provenance = SettingTips.PermissionNote(s.Permission, s.AdminsAlways && !Setting.OwnValues && AdminRoster.ReadOnly);
            if (provenance != null) description = description + "\n<color=#" + ColorUtility.ToHtmlStringRGBA(Theme.TextDim) + ">" + provenance + "</color>";
            return SettingRowRules.Tip(description, s.DefaultText, s.Kind == SettingKind.Button);
        }

        // A foreign setting's tip is its config entry's description.
        internal static string ForeignTip(ForeignSetting s)
        {
            string notes = s?.Entry?.Description?.Description;
            // A null setting gives null. A null anywhere along the entry chain only leaves the
            // description empty.
            return s == null ? null : SettingRowRules.Tip(notes, s.DefaultText, false);
        }

        private static void Subscribe(Setting s, Action refresh)
        {
            s.Changed += refresh;
            Subscriptions.Add(new Subscription { Setting = s, Refresh = refresh, ServerHasValue = s.ServerHasValue });
        }

        // The row's control, returning how it takes the locked and enabled state.
        private static Action<bool, bool> Control(Setting s, KitRow row, RectTransform cell)
        {
            switch (s.Kind)
            {
                case SettingKind.Toggle:
                    KitToggle toggle = Kit.Toggle(cell, null, IsTrue(s), v => { if (!Push(s, v ? "true" : "false")) Refresh(); });
                    return (locked, on) => { toggle.SetValueWithoutNotify(IsTrue(s)); toggle.Interactable = !locked && on; };

                case SettingKind.Slider:
                    // Invariant culture keeps the decimal point as "." whatever the locale,
                    // matching the parse in Number.
                    KitSlider sl = Kit.Slider(cell, s.Min, s.Max, Number(s), s.Step, v => { if (!Push(s, v.ToString(CultureInfo.InvariantCulture))) Refresh(); });
                    sl.ZeroLabel = s.ZeroLabel == null ? null : Lang.Derived("zero." + LangRules.Slug(s.ZeroLabel), s.ZeroLabel);
                    return (locked, on) => { sl.Value = Number(s); sl.Locked = locked; sl.Interactable = on; };

                case SettingKind.Choice:
                    if (SettingsViewRules.Segmented(s.Options.Length))
                    {
                        KitSegmented seg = Kit.Segmented(cell, s.Options, Choice(s), i => { if (!Push(s, s.Options[i])) Refresh(); });
                        // On a gamepad, pressing the row steps to the next option.
                        row.OnClick = () => { if (ZInput.IsExclusiveGamepadActive() && !Push(s, s.Options[(Choice(s) + 1) % s.Options.Length])) Refresh(); };
                        return (locked, on) => { seg.Index = Choice(s); row.interactable = seg.Interactable = !locked && on; };
                    }
                    KitDropdown d = Kit.Dropdown(cell, s.Options, Choice(s), i => Push(s, s.Options[i]));
                    return (locked, on) => { d.Index = Choice(s); d.Locked = locked; d.Interactable = on; };

                case SettingKind.Text:
                    KitTextField f = Kit.TextField(cell, s.EffectiveText, v => Push(s, v));
                    return (locked, on) => { if (f.Value != s.EffectiveText) f.Value = s.EffectiveText; f.Locked = locked; f.Interactable = on; };

                case SettingKind.Button:
                    ButtonSetting action = (ButtonSetting)s;
                    KitButton button = Kit.Button(cell, Lang.Derived("set." + s.Id + ".button", action.ButtonLabel), action.Click, false);
                    button.Size = ButtonSize.Compact;
                    button.Fit = true;
                    return (locked, on) => button.Interactable = !locked && on;

                default:
                    KeySetting key = s as KeySetting;
                    string error = null;
                    KeyEntry entry = key != null ? Keys.Entries.FirstOrDefault(e => e.Id == key.KeyId) : null;
                    KitButton clear = Kit.Button(cell, Lang.T("core.clear", "Clear"), () =>
                    {
                        // "None" clears the binding. On a refusal the rows refresh so the binder
                        // shows the stored combo again.
                        if (s.TrySetLocal("None", out error)) return;
                        Refresh();
                    }, false);
                    clear.Size = ButtonSize.Compact;
                    clear.Ghost = true;
                    clear.Fit = true;
                    KitKeyBinder kb = Kit.KeyBinder(cell, s.LocalText, combo =>
                    {
                        // A refused combo comes back with its reason.
                        if (!s.TrySetLocal(combo, out error)) return error;
                        return null;
                    });
                    // The planting shortcuts get the binder's planting mode.
                    kb.FarmingPlanting = s is FarmingShortcutSetting;
                    return (locked, on) =>
                    {
                        kb.Combo = s.LocalText;
                        kb.Locked = locked;
                        kb.Interactable = on;
                        clear.gameObject.SetActive(KeyPageRules.ShowsClear(s.LocalText, entry != null && entry.Fixed, locked || !on));
                    };
            }
        }

        private static bool IsTrue(Setting s) => string.Equals(s.EffectiveText, "true", StringComparison.OrdinalIgnoreCase);

        private static float Number(Setting s)
        {
            // Text that won't parse reads as the slider's minimum.
            return float.TryParse(s.EffectiveText, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : s.Min;
        }

        private static int Choice(Setting s)
        {
            string text = s.EffectiveText;
            // Matching ignores case. A value that matches no option gives -1, which is lifted to
            // 0, so the first option shows.
            return Math.Max(0, Array.FindIndex(s.Options, o => string.Equals(o, text, StringComparison.OrdinalIgnoreCase)));
        }

        // A row is locked where this user may not edit its setting.
        public static bool IsLocked(Setting s) => !s.Editable;

        // The write path the controls use, for callers outside the window.
        public static bool Write(Setting s, string text) => Push(s, text);

        // Every change the controls make goes through here. Rows routed to the server, and server values
        // where this is not a remote client, go through a set request; the rest are written locally.
        private static bool Push(Setting s, string text)
        {
            // The && binds tighter than the ||. A row goes to RequestSet when it routes to the
            // server, or when it uses the server value and this is not a remote client.
            if (s.RoutesToServer || s.UsesServerValue && !SettingsSync.IsRemoteClient) return SettingsSync.RequestSet(s, text, null);
            // The refusal reason is dropped. A false return is what makes the toggle, slider and
            // segmented handlers call Refresh and snap the control back to the stored value.
            return s.TrySetLocal(text, out string _);
        }

        private static void FoldRow(int count)
        {
            KitRow row = NewRow("Advanced");
            // "Advanced" is the name RevealFold looks for when it bounds fold headers.
            row.gameObject.name = "Advanced";
            row.Faint = true;
            row.Meta = RowMath.Count(count);
            Image caret = Parts.Flat("Glyph", row.Lead);
            caret.sprite = Glyphs.Get(Folds.IsOpen(PageModule) ? "caret" : "right");
            caret.color = Theme.TextDim;
            Parts.Size(caret.gameObject, 14, 14);
            row.OnClick = () => OpenAdvanced();
        }

        // Resets one row to its default where SettingRowRules allows it, through the server for rows that
        // route there; hidden rows are left alone.
        internal static bool ResetRow(Setting s)
        {
            // Null and hidden settings are never reset and report false.
            if (s == null || s.Hidden) return false;
            return SettingRowRules.Reset(
                s.Resettable,
                IsLocked(s),
                s.RoutesToServer,
                () => SettingsSync.RequestSet(s.Id, s.DefaultText, null),
                s.ResetLocal);
        }

        public static void ResetPage()
        {
            if (!IsOpen) return;
            if (Searching) return;
            // Rows are reset one at a time and their results are ignored. A single refresh follows
            // once all of them have been tried.
            foreach (Setting s in CurrentRows()) ResetRow(s);
            Refresh();
        }

        // Rebuilds the open page after a change in admin state.
        internal static void RefreshAdminState()
        {
            if (!IsOpen) return;
            BuildRows();
        }

        // Refreshes the rows showing one setting, for changes that don't raise its Changed event.
        internal static void RefreshValue(string id)
        {
            // Subscriptions are also made on each row's dependency (Needs), so rows that depend on
            // this id refresh as well as the row for the id itself.
            foreach (Subscription subscription in Subscriptions)
                if (subscription.Setting.Id == id) subscription.Refresh();
        }

        // Refreshes every row, from a snapshot of the list.
        private static void Refresh()
        {
            // A refresh can push a value and lead to a rebuild, which clears and refills
            // Refreshers. Iterating over the copy keeps that from breaking the loop.
            foreach (Action refresh in Refreshers.ToArray()) refresh();
        }

        private static void Unsubscribe()
        {
            foreach (Subscription s in Subscriptions) s.Setting.Changed -= s.Refresh;
            Subscriptions.Clear();
            Refreshers.Clear();
        }
        // The native menu is blocked behind this window while it is open, and its cancel latch tracked.
        private static readonly OverlayParts Pause = new OverlayParts();
        private static readonly MenuCancelRules PauseCancel = new MenuCancelRules();
        private static string _query = "";

        // Key settings made for key entries that no key setting covers, kept across rebuilds.
        private static readonly Dictionary<string, KeySetting> LooseKeys = new Dictionary<string, KeySetting>(StringComparer.Ordinal);
        // Expanded folds: the advanced fold per page, and the section folds.
        private static readonly FoldState Folds = new FoldState();
        private static readonly FoldState Sections = new FoldState();
        private static readonly List<Action> Refreshers = new List<Action>();
        private static readonly List<KitRow> SideRows = new List<KitRow>();
        // The content rows of the open page, for navigation.
        private static readonly List<KitRow> ContentRows = new List<KitRow>();
        // ServerHasValue as last seen, so the watcher can refresh a row when it changes.
        private sealed class Subscription
        {
            internal Setting Setting;
            internal Action Refresh;
            internal bool ServerHasValue;
        }
        private static readonly List<Subscription> Subscriptions = new List<Subscription>();

        // Refreshes the rows when authority, server presence, modules, peers or the local player change, and
        // cleans up when the window is destroyed.
        private class Watcher : MonoBehaviour
        {
            private bool _authority, _hasPlayer;
            private ServerPresence _presence;
            /// <summary>
            /// The -1 starts can't equal a real peer count, so the first Update always refreshes
            /// every row.
            /// </summary>
            private int _modules = -1, _peers = -1;
            private void Update()
            {
                bool authority = SettingsSync.CanAdmin;
                ServerPresence serverPresence = ModuleSetParity.Presence;
                int modules = ModuleSetParity.ModuleRevision;
                // Any change in these refreshes every row.
                int peers = ZNet.instance != null ? ZNet.instance.GetPeerConnections() : 0;
                bool hasPlayer = Player.m_localPlayer != null;
                if (authority != _authority || hasPlayer != _hasPlayer || _presence != serverPresence || _modules != modules || _peers != peers)
                {
                    _authority = authority;
                    _hasPlayer = hasPlayer;
                    _presence = serverPresence;
                    _modules = modules; _peers = peers;
                    Refresh();
                }
                for (int i = 0; i < Subscriptions.Count; i++)
                {
                    Subscription subscription = Subscriptions[i];
                    // A LiveToggleSetting row refreshes on every frame. Any other row refreshes
                    // only when ServerHasValue flips from what was last recorded.
                    if (subscription.ServerHasValue != subscription.Setting.ServerHasValue ||
                        subscription.Setting is LiveToggleSetting)
                    {
                        subscription.ServerHasValue = subscription.Setting.ServerHasValue;
                        subscription.Refresh();
                    }
                }
            }

            private void OnDestroy()
            {
                // Close destroys the window and then runs Cleanup straight away. Unity carries out
                // the Destroy at the end of the frame, so this handler then finds _window null and
                // runs Cleanup a second time. Cleanup therefore has to be safe to repeat. If
                // another window was opened in the meantime, _window points at that one, and this
                // handler leaves it alone.
                if (_window != null && _window.gameObject == gameObject) Cleanup();
                else if (_window == null) Cleanup();
            }
        }
    }
}
