/*
 * Keeps one side panel beside the character select screen where the player picks a local world to
 * start or a server to join. It also mirrors the start menu's own hosting toggles, password field
 * and server-list tabs. Tick is called repeatedly with the start menu and subtracts the unscaled
 * frame time. It builds the panel lazily, tears everything down through Close when character
 * select is not showing, syncs the footer buttons and hosting controls, runs a delayed list fit,
 * and refills rows when they are marked dirty. All state lives in static fields shared between
 * calls. Close nulls them so the next Tick rebuilds from scratch. Fill rebuilds the rows for the
 * current tab, FitList sizes the list against the screen height, and Enter starts the chosen world
 * or joins the selected server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// <summary>World and server picker shown beside the character select screen.</summary>
    internal static class StartFlow
    {
        /// <summary>
        /// Root of everything built by Build; null means not built, which is the signal Tick uses
        /// to call Build.
        /// </summary>
        private static KitPanel _panel;
        private static KitList _list;
        private static GameObject _back;
        private static GameObject _vignette;
        private static Canvas _canvas;
        /// <summary>
        /// Screen size and canvas scale seen by the last Resized call; they start at zero, so the
        /// first check always reports a resize.
        /// </summary>
        private static int _fitWidth;
        private static int _fitHeight;
        /// <summary>
        /// Countdown in unscaled seconds until the list is fitted again; code that changes content
        /// resets it to StartFlowRules.FitSeconds.
        /// </summary>
        private static float _fitLeft;
        private static float _fitScale;
        private static KitTab _worlds;
        private static KitTab _servers;
        private static KitSearch _search;
        private static RectTransform _serverTabs;
        private static KitButton _addServer;
        private static KitButton _moveUp;
        private static KitButton _moveDown;
        private static RectTransform _hosting;
        private static RectTransform _worldActions;
        private static RectTransform _serverActions;
        private static RectTransform _worldDetails;
        private static TMP_Text _worldModifierSummary;
        private static KitButton _newWorld;
        private static KitButton _modifiers;
        private static KitButton _removeWorld;
        private static KitButton _refreshServers;
        private static KitButton _favourite;
        private static KitButton _forget;
        /// <summary>
        /// Set by ListsChanged or ServerTabChanged so the next Tick runs Fill once instead of
        /// refilling inside the caller.
        /// </summary>
        private static bool _listsDirty;
        /// <summary>
        /// The world and server the footer buttons were last computed for; Buttons skips its work
        /// while these and the dirty flag are unchanged.
        /// </summary>
        private static World _buttonWorld;
        private static ServerJoinData _buttonServer;
        /// <summary>
        /// True between opening the server tab with the licence unaccepted and that window closing;
        /// Tick watches it to decide whether to fall back to worlds.
        /// </summary>
        private static bool _awaitingEula;
        private static EulaWindow _eula;
        private static TMP_Text _passwordError;
        private static KitToggle _host;
        private static KitToggle _crossplay;
        private static KitToggle _public;
        private static KitToggle _platformOnly;
        private static KitTextField _password;
        /// <summary>
        /// Either "worlds" or "servers"; Close does not reset it, so a rebuilt panel opens on the
        /// last tab.
        /// </summary>
        private static string _tab = "worlds";
        private static string _query = "";
        /// <summary>
        /// Tabs built by ServerLists, one per server list label, recreated only when the label
        /// count changes.
        /// </summary>
        private static readonly List<KitTab> ServerTabs = new List<KitTab>();
        private static readonly List<World> Worlds = new List<World>();
        /// <summary>
        /// Starts true so the first Buttons pass after a build computes every button.
        /// </summary>
        private static bool _buttonsDirty = true;
        /// <summary>
        /// Unscaled time after which Buttons must recompute the refresh button; -1 means no recheck
        /// is pending.
        /// </summary>
        private static float _refreshReadyAt = -1f;

        /// <summary>
        /// Null when the panel is missing or hidden in the hierarchy, so callers can treat an
        /// inactive panel as absent.
        /// </summary>
        internal static RectTransform Panel => _panel != null && _panel.gameObject.activeInHierarchy ? _panel.transform as RectTransform : null;
        internal static bool BrowsingServers => _tab == "servers";
        internal static void ListsChanged() { _listsDirty = true; _buttonsDirty = true; }

        /// <summary>
        /// Tears down every object Build made and nulls the fields, which is what makes the next
        /// Tick call Build again.
        /// </summary>
        internal static void Close()
        {
            StartDialogs.UnwatchServers();
            if (_eula != null) { _eula.m_onClosed = null; _eula.SetOpen(false); _eula = null; }
            // The panel is deactivated before Destroy because Unity destroys at the end of the
            // frame; deactivating hides it and drops it from layout at once.
            if (_panel != null) { _panel.gameObject.SetActive(false); UnityEngine.Object.Destroy(_panel.gameObject); }
            if (_back != null) UnityEngine.Object.Destroy(_back);
            if (_vignette != null) { _vignette.SetActive(false); UnityEngine.Object.Destroy(_vignette); }
            // _query is not cleared here; Build clears it on the next build.
            _panel = null; _list = null; _back = null; _vignette = null; _canvas = null; _fitLeft = 0f;
            _forget = null; _favourite = null; _refreshServers = null; _removeWorld = null; _modifiers = null; _newWorld = null;
            _passwordError = null; _platformOnly = null; _public = null; _crossplay = null; _host = null; _password = null;
            _worldDetails = null; _worldModifierSummary = null; _search = null; _serverTabs = null; ServerTabs.Clear(); _moveDown = null; _moveUp = null; _addServer = null;
            // _buttonsDirty goes back to true so the rebuilt footer is computed in full on its
            // first Buttons pass.
            _awaitingEula = false; _listsDirty = false; _buttonsDirty = true; _buttonWorld = null; _refreshReadyAt = -1f;
        }

        internal static void Tick(FejdStartup menu)
        {
            // Dialog ticking runs before the visibility check, so it still happens on the tick
            // that closes the panel.
            StartDialogs.Tick(menu);
            // The panel exists only while character select is enabled and its panel is active; any
            // other state closes everything and stops here.
            if (!CharacterSelect.Enabled || menu == null || !menu.m_selectCharacterPanel.activeInHierarchy) { Close(); return; }
            if (_panel == null) Build(menu);
            if (_tab == "servers") StartDialogs.TickServers(menu);
            Buttons(menu);
            Hosting(menu);
            // UpdatePasswordError owns its own active state and does not relayout.
            // Fit the pulled-out panel when a failure appears after the pull-out's
            // own fit has already finished.
            if (_passwordError != null && _tab == "worlds")
            {
                // Copies the menu's own password error text into the pulled-out label; a change in
                // its visibility changes the panel height, so the fit countdown restarts.
                menu.UpdatePasswordError();
                string failure = menu.m_passwordError.text;
                if (_passwordError.text != failure) _passwordError.text = failure;
                bool failureVisible = !string.IsNullOrEmpty(failure);
                if (_passwordError.gameObject.activeSelf != failureVisible)
                {
                    _passwordError.gameObject.SetActive(failureVisible);
                    _fitLeft = StartFlowRules.FitSeconds;
                }
            }
            // Resized is called on every tick so the stored screen size stays current even when no
            // fit follows.
            bool resized = Resized();
            if (StartFlowRules.FitDue(_fitLeft, resized)) Fit(false);
            _fitLeft = StartFlowRules.FitLeft(_fitLeft, resized, UnityEngine.Time.unscaledDeltaTime);
            // Once the licence window is gone, the server tab stays open only if the licence was
            // accepted; otherwise the flow switches back to worlds.
            if (_awaitingEula &&
                (menu.m_eulaWindow == null || !menu.m_eulaWindow.IsWindowActive()))
            {
                _awaitingEula = false;
                _eula = null;
                if (!PlatformPrefs.GetBool("EulaAccepted", false)) Switch(menu, "worlds");
            }
            // Fill clears the flag as well; it is cleared here first so a Fill that returns early
            // does not leave it set.
            if (_listsDirty) { _listsDirty = false; Fill(menu); }
        }
        /// <summary>
        /// Caches the panel's canvas on first use and reports true only when screen width, height
        /// or canvas scale differ from the stored values. For example, going from 1920x1080 to
        /// 1280x720 at the same scale returns true once, then false until the next change.
        /// </summary>
        private static bool Resized()
        {
            if (_canvas == null && _panel != null) _canvas = _panel.GetComponentInParent<Canvas>();
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            if (Screen.width == _fitWidth && Screen.height == _fitHeight && scale == _fitScale) return false;
            _fitWidth = Screen.width; _fitHeight = Screen.height; _fitScale = scale;
            return true;
        }

        /// <summary>Where this preview sits among the main menu's children, the
        /// one layer the start menu and eula window render on top of. Zero
        /// until Tick has built it on the screen being shown.</summary>
        internal static int SceneLayer(Transform screen)
        {
            // Build puts the vignette at sibling index 0, so the usual result is 1. Any other
            // parent, or no vignette, gives 0.
            return _vignette != null && _vignette.transform.parent == screen
                ? _vignette.transform.GetSiblingIndex() + 1 : 0;
        }

        private static void Build(FejdStartup menu)
        {
            // The search box starts empty on every build, so rows are never filtered by a query
            // the user cannot see.
            _query = "";
            _vignette = Kit.Vignette(menu.m_characterSelectScreen.transform).gameObject;
            _vignette.transform.SetAsFirstSibling();   // below every pulled-out panel
            _panel = Kit.Panel(menu.m_characterSelectScreen.transform, null, 380f);
            // The character list is built after this panel; keep the create form above it.
            if (menu.m_newCharacterPanel != null) menu.m_newCharacterPanel.transform.SetAsLastSibling();
            _panel.BodySpacing = 12f;
            // Anchor (0,1) is the top-left corner, so the panel sits 40 units in from the left and
            // PanelTop down from the top; Place also takes it out of parent layout.
            Place((RectTransform)_panel.transform, new Vector2(40f, -StartFlowRules.PanelTop), new Vector2(0f, 1f));
            // The first fit is delayed by the countdown instead of being run immediately.
            _fitLeft = StartFlowRules.FitSeconds;   // let the strip settle before the first fit

            KitTabStrip tabs = Kit.TabStrip(_panel.HeadSlot);
            _worlds = tabs.Tab(Localize("$menu_worlds"), () => Switch(menu, "worlds"));
            _servers = tabs.Tab(Localize("$menu_joingame"), () => Switch(menu, "servers"));

            _serverTabs = (RectTransform)Kit.TabStrip(_panel.Content).transform;
            // On the servers tab the query also goes to StartDialogs before Fill rebuilds the
            // rows; worlds are filtered inside Fill.
            _search = Kit.Search(_panel.Content, Localize("$menu_filter"), q =>
            {
                _query = q;
                if (_tab == "servers") StartDialogs.FilterServers(menu, q);
                Fill(menu);
            });
            _search.Large = true;

            // The initial state comes from the saved preference, where a missing value counts as 1
            // (on).
            _platformOnly = Kit.Toggle(_panel.Content, "Same platform only", PlatformPrefs.GetInt("SameOnlinePlatformOnly", 1) == 1, value =>
            {
                // Both menu toggles are set without notify so their listeners stay quiet, and then
                // the menu's handler runs once with the join-panel toggle.
                menu.m_samePlatformOnlyToggleJoinPanel.SetIsOnWithoutNotify(value);
                menu.m_samePlatformOnlyToggleWorldPanel.SetIsOnWithoutNotify(value);
                menu.OnToggleSamePlatformOnly(menu.m_samePlatformOnlyToggleJoinPanel);
            });

            _list = Kit.List(_panel.Content, StartFlowRules.MinList);

            // Hidden until WorldDetails has non-empty text to show.
            _worldDetails = TipParts.Stack(_panel.Content, "World modifiers", false, 4f);
            Kit.Section(_worldDetails, Localize("$menu_serveroptions"));
            _worldModifierSummary = Kit.Label(_worldDetails, "Summary", ""); Theme.StyleText(_worldModifierSummary, TextRole.Meta); _worldModifierSummary.color = Theme.TextDim;
            _worldModifierSummary.textWrappingMode = TextWrappingModes.Normal;
            _worldDetails.gameObject.SetActive(false);

            _hosting = TipParts.Stack(_panel.Content, "Hosting", false, 10f);
            // Each hosting control writes straight into the menu's matching control; Hosting
            // copies the menu state back on every tick, so the menu stays the source of truth.
            _host = Kit.Toggle(_hosting, Lang.T("core.host_server", "Host server"), menu.m_openServerToggle.isOn, value => menu.m_openServerToggle.isOn = value);
            _crossplay = Kit.Toggle(_hosting, Lang.T("core.crossplay", "Crossplay"), menu.m_crossplayServerToggle.isOn, value => menu.m_crossplayServerToggle.isOn = value);
            _public = Kit.Toggle(_hosting, Lang.T("core.community_server", "Community server"), menu.m_publicServerToggle.isOn, value => menu.m_publicServerToggle.isOn = value);
            _password = Kit.TextField(_hosting, menu.m_serverPassword.text, value => menu.m_serverPassword.text = value);
            _password.Live = true;
            _password.Placeholder = Lang.T("core.server_password", "Server password");
            // Password content type masks the typed characters in the field.
            _password.NativeInput.contentType = TMP_InputField.ContentType.Password;
            _passwordError = Kit.Label(_hosting, "PasswordError", "");
            _passwordError.color = Theme.Bad; _passwordError.textWrappingMode = TextWrappingModes.Normal;
            _passwordError.gameObject.SetActive(false);

            // Worlds and servers each get their own footer group; Fill shows only the one for the
            // current tab.
            _worldActions = TipParts.Stack(_panel.Foot, "World actions", true, 8f);
            _newWorld = FootButton(_worldActions, Lang.T("core.new_world", "New world"), null, menu.OnWorldNew);
            _modifiers = FootButton(_worldActions, "Modifiers", null, () => StartDialogs.Modifiers(menu));
            // Glyph-only button with a hover name instead of a label; it asks the menu to manage
            // saves with argument 0.
            FootButton(_worldActions, null, "disk", () => menu.OnManageSaves(0)).HoverName = Lang.T("core.manage_saves", "Manage saves");
            _removeWorld = FootButton(_worldActions, null, "trash", () => StartDialogs.RemoveWorld(menu));
            _removeWorld.HoverName = Lang.T("core.remove_world", "Remove world");
            _serverActions = (RectTransform)Kit.Wrap(_panel.Foot).transform;
            _addServer = FootButton(_serverActions, Localize("$menu_addserver"), null, () => StartDialogs.AddServer(menu));
            _refreshServers = FootButton(_serverActions, LocalizeOr("$menu_refresh", "Refresh"), null, () =>
            {
                StartDialogs.RefreshServers(menu);
                Fill(menu);
            });
            _favourite = FootButton(_serverActions, null, "star", () =>
            {
                StartDialogs.Favourite(menu);
                Fill(menu);
            });
            _favourite.HoverName = Localize("$menu_favorite");
            _forget = FootButton(_serverActions, null, "trash", () => StartDialogs.Forget(menu));
            _forget.HoverName = Localize("$menu_removeserver");
            _moveUp = FootButton(_serverActions, null, "caret", () =>
            {
                StartDialogs.MoveServer(menu, -1);
                Fill(menu);
            });
            // Up and down share the caret glyph; turning it 180 degrees makes the up arrow.
            _moveUp.transform.Find("Glyph").localRotation = Quaternion.Euler(0f, 0f, 180f);
            _moveUp.HoverName = Localize("$menu_favorite") + " ↑";
            _moveDown = FootButton(_serverActions, null, "caret", () =>
            {
                StartDialogs.MoveServer(menu, 1);
                Fill(menu);
            });
            _moveDown.HoverName = Localize("$menu_favorite") + " ↓";
            // Every server footer button is compact, while the world footer keeps its normal size.
            foreach (KitButton button in new[] { _addServer, _refreshServers, _favourite, _forget, _moveUp, _moveDown })
                button.Compact = true;

            // The back button is parented to the character screen, not the panel, and is anchored
            // bottom-left with BackInset on both axes.
            KitButton back = Kit.Button(menu.m_characterSelectScreen.transform, Lang.T("core.back", "Back"), menu.OnSelelectCharacterBack);
            _back = back.gameObject;
            back.Fit = true;
            RectTransform backRect = (RectTransform)back.transform;
            backRect.anchorMin = backRect.anchorMax = backRect.pivot = Vector2.zero;
            backRect.anchoredPosition = new Vector2(StartFlowRules.BackInset, StartFlowRules.BackInset);
            // The character list can rebuild after this panel; size the back
            // button to its own text whenever that happens.
            var fit = _back.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The first Fill builds the rows and the first fit, so the panel is populated on the
            // same tick it is built.
            Fill(menu);
        }

        /// <summary>
        /// A button with a glyph becomes square only when it has no label; every button sizes to
        /// its content through Fit.
        /// </summary>
        internal static KitButton FootButton(Transform parent, string label, string glyph, System.Action onClick)
        {
            KitButton button = Kit.Button(parent, label, onClick);
            if (glyph != null) { button.Glyph = glyph; button.Square = string.IsNullOrEmpty(label); }
            button.Fit = true;
            return button;
        }

        /// <summary>
        /// Recomputes footer button states only when marked dirty, when the menu's selected world
        /// or server changed, or when a pending refresh recheck time has passed.
        /// </summary>
        private static void Buttons(FejdStartup menu)
        {
            if (_newWorld == null) return;
            if (!_buttonsDirty && ReferenceEquals(_buttonWorld, menu.m_world) && _buttonServer == menu.m_joinServer
                && (_refreshReadyAt < 0f || UnityEngine.Time.unscaledTime < _refreshReadyAt)) return;
            _buttonsDirty = false;
            _buttonWorld = menu.m_world;
            _buttonServer = menu.m_joinServer;
            // Clearing the pending recheck here means it is set again only if the refresh is still
            // cooling down below.
            _refreshReadyAt = -1f;
            bool hasWorld = menu.m_world != null;
            _modifiers.Interactable = hasWorld;
            _removeWorld.Interactable = hasWorld;
            // New world is highlighted when the worlds tab is open and no worlds are listed, using
            // the Worlds cache filled by Fill.
            _newWorld.On = _tab == "worlds" && Worlds.Count == 0;
            // World buttons are always updated, but server buttons only while the servers tab is
            // open.
            if (_tab != "servers") return;

            bool selected = StartDialogs.HasSelection(menu);
            bool favourite = selected && StartDialogs.IsFavourite(menu);
            _favourite.Interactable = StartFlowRules.CanFavourite(selected, favourite);
            _forget.Interactable = StartFlowRules.CanForget(selected, favourite, StartDialogs.OnRecent(menu));
            _addServer.Interactable = StartDialogs.CanAddServer(menu);
            _moveUp.Interactable = StartDialogs.CanMoveServer(menu, -1);
            _moveDown.Interactable = StartDialogs.CanMoveServer(menu, 1);
            double since = StartDialogs.SinceRefresh(menu);
            _refreshServers.Interactable = StartFlowRules.CanRefresh(since);
            // While the last refresh is 0 to 1 seconds old, a recheck is scheduled just past the
            // one-second mark. For example, since = 0.4 sets the recheck 0.61 seconds ahead, so
            // the button updates without any other trigger.
            if (since >= 0d && since <= 1d) _refreshReadyAt = UnityEngine.Time.unscaledTime + (float)(1.01 - since);
        }

        /// <summary>
        /// Pulls the menu's hosting state into the pulled-out controls on every call, so changes
        /// made through the menu itself show up here; interactability is assigned only when it
        /// differs.
        /// </summary>
        private static void Hosting(FejdStartup menu)
        {
            if (_host == null) return;
            _host.SetValueWithoutNotify(menu.m_openServerToggle.isOn);
            if (_host.Interactable != menu.m_openServerToggle.IsInteractable()) _host.Interactable = menu.m_openServerToggle.IsInteractable();
            // The hosting options only apply while the server is open.
            bool hosting = menu.m_openServerToggle.isOn && menu.m_openServerToggle.interactable;
            // The menu's own dependent controls are enabled only while the server is open and its
            // toggle is usable.
            menu.m_publicServerToggle.interactable = hosting;
            menu.m_crossplayServerToggle.interactable = hosting;
            menu.m_samePlatformOnlyToggleWorldPanel.interactable = hosting;
            menu.m_serverPassword.interactable = hosting;
            _public.SetValueWithoutNotify(menu.m_publicServerToggle.isOn);
            if (_public.Interactable != menu.m_publicServerToggle.IsInteractable()) _public.Interactable = menu.m_publicServerToggle.IsInteractable();
            _crossplay.SetValueWithoutNotify(menu.m_crossplayServerToggle.isOn);
            if (_crossplay.Interactable != menu.m_crossplayServerToggle.IsInteractable()) _crossplay.Interactable = menu.m_crossplayServerToggle.IsInteractable();
            // A plain Selectable keeps focus when disabled, so Tab would land on
            // the greyed-out field between live controls. Hide it from that path.
            _password.NativeInput.interactable = hosting;
            // On the worlds tab the platform toggle is live only while the world-panel toggle is
            // interactable, which the lines above tie to hosting. On the servers tab it is always
            // live.
            _platformOnly.SetValueWithoutNotify(PlatformPrefs.GetInt("SameOnlinePlatformOnly", 1) == 1);
            bool platformOnlyLive = _tab == "servers" || menu.m_samePlatformOnlyToggleWorldPanel.IsInteractable();
            if (_platformOnly.Interactable != platformOnlyLive) _platformOnly.Interactable = platformOnlyLive;
        }

        // ----- overflow------------------------------------------------------
        private static void Fit(bool rebuild)
        {
            // Measures against the viewport's Parent when a scrolling viewport wraps the panel,
            // otherwise against the panel's own parent.
            if (_panel == null) return;
            var viewport = _panel.GetComponent<StartFlowPanelViewport>();
            var screen = (viewport != null ? viewport.Parent : _panel.transform.parent) as RectTransform;
            if (screen != null) FitList(_panel, _list, screen.rect.height, rebuild);
        }

        /// <summary>Sizes the list to its content, clamped inside the panel's
        /// screen room. When the panel itself has to scroll, the list keeps a
        /// fixed height instead.</summary>
        internal static void FitList(KitPanel panel, KitList list, float screen, bool rebuild,
            float? content = null)
        {
            // Returns without changes when any part is missing.
            if (panel == null || list == null || list.Content == null) return;
            var rule = list.GetComponent<LayoutElement>();
            if (rule == null) return;   // destroyed with a rebuilt panel
            var rect = (RectTransform)panel.transform;
            if (rebuild) LayoutRebuilder.ForceRebuildLayoutImmediate(rect);   // need a true chrome height
            // Chrome is the panel's preferred height minus the list's current preferred height,
            // that is, everything in the panel except the list.
            float chrome = LayoutUtility.GetPreferredHeight(rect) - rule.preferredHeight;
            // Needed height is the content height plus 2 × (1 + Theme.Spacing). With content 300
            // and a spacing of 8, that gives 318.
            float need = (content ?? LayoutUtility.GetPreferredHeight(list.Content)) + 2f * (1f + Theme.Spacing);
            float floor = StartFlowRules.PanelBottom(ButtonMath.Height(ButtonSize.Normal));
            float height = StartFlowRules.ListHeight(screen, chrome, need, floor, StartFlowRules.ListFloor(need));
            bool scrolls = StartFlowRules.NeedsPanelScroll(screen, chrome, floor);
            // With the panel scrolling, the list keeps its fixed reading height.
            if (scrolls) height = StartFlowRules.MinList;
            // Heights are written only when they are off by half a unit or more, so small float
            // noise does not dirty the layout every fit.
            if (Mathf.Abs(rule.preferredHeight - height) >= 0.5f || Mathf.Abs(rule.minHeight - height) >= 0.5f)
                rule.minHeight = rule.preferredHeight = height;

            var viewport = panel.GetComponent<StartFlowPanelViewport>();
            // A viewport is added the first time scrolling is needed and is not removed here; once
            // it exists it is refitted on every call.
            if (scrolls && viewport == null)
                viewport = panel.gameObject.AddComponent<StartFlowPanelViewport>();
            if (viewport != null) viewport.Fit(StartFlowRules.PanelHeight(screen, chrome, height, floor));
            // A second forced rebuild applies the new list height within the same frame.
            if (rebuild) LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        }

        /// <summary>
        /// Returns the viewport's frame when the panel is wrapped, since that frame is the visible
        /// rectangle; otherwise the panel itself.
        /// </summary>
        internal static RectTransform PanelRect(KitPanel panel)
        {
            var viewport = panel.GetComponent<StartFlowPanelViewport>();
            return viewport != null && viewport.Frame != null ? viewport.Frame : panel.transform as RectTransform;
        }
        /// <summary>
        /// True for any transform inside the panel or the back button.
        /// </summary>
        internal static bool Owns(Transform target) => target != null
            && ((_panel != null && target.IsChildOf(_panel.transform))
             || (_back != null && target.IsChildOf(_back.transform)));
        /// <summary>
        /// Does nothing until the panel is built.
        /// </summary>
        internal static void Refill(FejdStartup menu) { if (_panel != null && menu != null) Fill(menu); }

        private static void Switch(FejdStartup menu, string tab)
        {
            // Leaving the servers tab stops the server watch.
            if (tab != "servers") StartDialogs.UnwatchServers();
            if (tab == "servers")
            {
                // Whether the licence is still pending is recorded before the menu's server-list
                // handler runs.
                _awaitingEula = !PlatformPrefs.GetBool("EulaAccepted", false);
                menu.OnServerListTab();
                // Valheim shows the notice only through this server-list path.
                // If it is already accepted, Valheim leaves the window closed.
                if (_awaitingEula) _eula = menu.m_eulaWindow;
            }
            // The stored tab comes from StartFlowRules.Tab given the requested and current tabs,
            // and Fill then redraws for it.
            _tab = StartFlowRules.Tab(tab, _tab);
            Fill(menu);
        }

        internal static void ServerTabChanged(FejdStartup menu, string query)
        {
            // Null becomes an empty query; the refill is deferred to the next Tick through
            // ListsChanged.
            _query = query ?? "";
            if (_search != null) _search.Query = _query;
            ListsChanged();
        }

        private static void ServerLists(FejdStartup menu)
        {
            string[] labels = StartDialogs.ServerLists(menu);
            // Tabs are destroyed and recreated only when the number of labels differs; otherwise
            // the existing tabs are reused.
            if (ServerTabs.Count != labels.Length)
            {
                foreach (KitTab stale in ServerTabs) UnityEngine.Object.Destroy(stale.gameObject);
                ServerTabs.Clear();
                var tabs = _serverTabs.GetComponent<KitTabStrip>();
                for (int i = 0; i < labels.Length; i++)
                {
                    // The loop index is copied so each click closure keeps its own list index
                    // instead of the shared loop variable.
                    int index = i;
                    ServerTabs.Add(tabs.Tab(Localize(labels[i]), () => StartDialogs.SelectServerList(menu, index)));
                }
            }
            int selected = StartDialogs.SelectedServerList(menu);
            // Exactly the tab at the selected index is shown open; an index outside the range
            // leaves all of them closed.
            for (int i = 0; i < ServerTabs.Count; i++) ServerTabs[i].Open = i == selected;
        }

        /// <summary>
        /// Compares name and file source through StartFlowRules; a null on either side is never the
        /// same.
        /// </summary>
        private static bool Same(World a, World b) => a != null && b != null && StartFlowRules.SameWorld(a.m_worldName, (int)a.m_fileSource, b.m_worldName, (int)b.m_fileSource);

        /// <summary>
        /// Builds the detail text from the modifier summary followed by a notice, joined by a blank
        /// line when both exist. The notice combines the legacy-storage notice and the
        /// cloud-saves-disabled notice. For example, a legacy world with no modifiers shows only
        /// the notice, and the block is hidden when both parts are empty.
        /// </summary>
        private static void WorldDetails(World world)
        {
            if (_worldDetails == null) return;
            string summary = world == null ? "" : Localize(ServerOptionsGUI.GetWorldModifierSummary(world.m_startingGlobalKeys, false, "\n"));
            string notice = world == null ? "" : Localize((world.m_fileSource == FileHelpers.FileSource.Legacy ? "$menu_legacynotice \n\n$menu_legacynotice_worlds \n\n" : "")
                + (!FileHelpers.CloudStorageSupportedAndEnabled ? "$menu_cloudsavesdisabled" : ""));
            summary = string.IsNullOrEmpty(notice) ? summary : string.IsNullOrEmpty(summary) ? notice : summary + "\n\n" + notice;
            _worldModifierSummary.text = summary;
            _worldDetails.gameObject.SetActive(!string.IsNullOrEmpty(summary));
        }

        private static void Fill(FejdStartup menu)
        {
            // Does nothing before Build has made the list.
            if (_list == null) return;
            _listsDirty = false;
            _buttonsDirty = true;
            // Children are copied to an array first because they are unparented inside the loop.
            // Deactivating and unparenting them removes them from layout right away, before the
            // deferred Destroy.
            foreach (Transform child in _list.Content.Cast<Transform>().ToArray())
            {
                child.gameObject.SetActive(false);
                child.SetParent(null, false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            _worlds.Open = _tab == "worlds";
            _servers.Open = _tab == "servers";
            _hosting.gameObject.SetActive(_tab == "worlds");
            _serverTabs.gameObject.SetActive(_tab == "servers");
            _worldActions.gameObject.SetActive(_tab == "worlds");
            _serverActions.gameObject.SetActive(_tab == "servers");
            // The servers branch hides world details, lets StartDialogs fill the rows, fits, and
            // updates the buttons immediately.
            if (_tab == "servers")
            {
                WorldDetails(null);
                ServerLists(menu);
                StartDialogs.Servers(menu, _list, _query);
                Fit(true);
                Buttons(menu);
                _fitLeft = StartFlowRules.FitSeconds;
                return;
            }

            IReadOnlyList<World> all = StartWorldSelection.Resolve(menu, SaveSystem.GetWorldList(), true);
            Worlds.Clear(); Worlds.AddRange(all);
            // The countdown restarts so a later fit catches rows whose size settles after this
            // frame.
            _fitLeft = StartFlowRules.FitSeconds;
            if (Worlds.Count == 0)
                Kit.Label(_list.Content, "Empty", Lang.T("core.no_worlds", "No worlds")).color = Theme.TextDim;
            // Filter returns the indices of worlds whose display name matches the query. Those
            // indices pass through KeepChoiceVisible with the menu's current world before rows are
            // made.
            int[] visible = StartFlowRules.Filter(Worlds.Select(w => StartFlowRules.WorldName(w.m_name, w.m_worldName)).ToArray(), _query);
            foreach (int i in StartSelectionRules<World>.KeepChoiceVisible(Worlds, visible, menu.m_world))
            {
                World world = Worlds[i];
                KitRow row = _list.AddRow(StartFlowRules.WorldName(world.m_name, world.m_worldName));
                row.SetSub(StartFlowRules.WorldDetail(world.m_seedName,
                    world.m_dataError == World.SaveDataError.None ? null : world.m_dataError.ToString(),
                    Localize(ServerOptionsGUI.GetWorldModifierSummary(world.m_startingGlobalKeys, true, ", "))), world.m_dataError != World.SaveDataError.None);
                row.Meta = Localize(FileHelpers.GetSourceString(world.m_fileSource)); row.Selected = Same(menu.m_world, world);
                // Clicks are ignored while StartFlowRules.MayStart rejects the pending
                // LoadMainSceneIfBackendSelected invoke. Otherwise the click sets the menu's
                // world, marks only this row selected, shows its details and refits.
                row.OnClick = () => { if (!StartFlowRules.MayStart(menu.IsInvoking("LoadMainSceneIfBackendSelected"))) return; menu.m_world = world; foreach (KitRow r in _list.GetComponentsInChildren<KitRow>()) r.Selected = r == row; WorldDetails(world); Fit(true); _fitLeft = StartFlowRules.FitSeconds; };
            }
            WorldDetails(menu.m_world);
            Fit(true);
        }

        internal static bool Enter(FejdStartup menu)
        {
            // Returns false only when no character can be selected or profiles are missing; every
            // other path returns true, including the early stops.
            if (!CharacterSelect.CanSelect(menu) || menu.m_profiles == null) return false;
            if (!StartFlowRules.MayStart(menu.IsInvoking("LoadMainSceneIfBackendSelected"))) return true;
            if (!CanEnter(menu)) return true;
            // The world selection is applied before the character is required and selected, and
            // then the tab decides between joining the selected server and starting the world.
            StartWorldSelection.Apply(menu);
            var avatar = StartWorldSelection.RequireCharacter(menu);
            if (avatar == null) return true;
            menu.SelectCharacter(avatar.GetFilename(), avatar.m_fileSource);
            if (_tab == "servers") StartDialogs.JoinSelected(menu);
            else menu.OnWorldStart();
            return true;
        }
        /// <summary>
        /// Passes StartFlowRules whether the servers tab is open, a server is selected there, the
        /// menu can start a server on the worlds tab, a world is chosen, and whether a queued join
        /// is valid.
        /// </summary>
        internal static bool CanEnter(FejdStartup menu) => menu != null && StartWorldSelection.HasCharacter(menu) && StartFlowRules.CanEnter(
            _tab == "servers", _tab == "servers" && StartDialogs.HasSelection(menu), _tab != "servers" && menu.CanStartServer(),
            menu.m_world != null, menu.m_queuedJoinServer.IsValid);
        internal static string LocalizeOr(string token, string fallback)
        {
            string value = Localize(token);
            // Falls back when localization gives an empty result or one starting with '['.
            return string.IsNullOrEmpty(value) || value.StartsWith("[", StringComparison.Ordinal) ? fallback : value;
        }
        /// <summary>
        /// Without a localization instance the raw token is returned; a null token becomes an empty
        /// string in both paths.
        /// </summary>
        internal static string Localize(string value) => Localization.instance == null ? value ?? "" : Localization.instance.Localize(value ?? "");

        internal static void Place(RectTransform rect, Vector2 at, Vector2 anchor)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
            rect.anchoredPosition = at;
            var layout = rect.GetComponent<LayoutElement>();
            // Ignoring layout keeps a parent layout group from overriding the anchored position
            // set above.
            if (layout != null) layout.ignoreLayout = true;
        }
    }
}
