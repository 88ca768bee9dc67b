/*
 * Replaces the game's character selection with a scrollable, searchable list panel and a centred
 * block showing the chosen character's name, stats and an enter button, all built inside the
 * game's own select-character panel. Harmony patches on the start menu drive everything. The
 * Update postfix calls Update each frame, which sorts profiles newest-played first, rebuilds the
 * panel when marked dirty and the profile list differs, and otherwise only moves the row window
 * and repaints. All widget references live in static fields that Close clears together, while
 * Reset also closes dialogs, the start flow and any opened new-world panel. Other patches gate
 * native steps, gamepad moves, start and join while kit input owns the screen, counting native
 * steps in _nativeStep so world selection follows the game's own pick.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Core
{
    internal static class CharacterSelect
    {
        /// <summary>
        /// The kit panel parented under the native select-character panel; while it is non-null the
        /// list UI counts as built and Update takes the cheap repaint path.
        /// </summary>
        private static CyriBex.UI.KitPanel _panel;
        private static CharacterSelectPresentation _presentation;
        private static PlayerProfile[] _profiles;
        private static CyriBex.UI.KitList _list;
        private static ScrollRect _scroll;
        private static CyriBex.UI.KitSearch _search;
        /// <summary>
        /// Root of the centred block holding the name, stats, source notice and enter button; Owns
        /// treats its descendants as part of this screen, like the panel's.
        /// </summary>
        private static RectTransform _chosen;
        private static CyriBex.UI.KitButton _enterButton;
        private static CyriBex.UI.KitButton _newCharacter;
        private static CyriBex.UI.KitButton _removeCharacter;
        /// <summary>
        /// Height of the whole screen in the parent's local units, measured by Position; Fit does
        /// nothing while this is zero or less, so Position must run first.
        /// </summary>
        private static float _screenHeight;
        private static TextMeshProUGUI _chosenName;
        private static TextMeshProUGUI _chosenStats;
        private static TextMeshProUGUI _sourceNotice;
        /// <summary>
        /// Spacers placed before and after the built rows; their heights equal RowHeight times the
        /// number of profiles they stand for, so the scroll content keeps its full length.
        /// </summary>
        private static LayoutElement _above;
        private static LayoutElement _below;
        /// <summary>
        /// _from and _to are the half-open profile range of the built window; -1 means none is
        /// built and -2 means rows were built from search matches. _painted and _seenIndex start at
        /// int.MinValue so the first Paint and Show differ from any real index, including -1.
        /// _press starts at -1 and counts left mouse presses.
        /// </summary>
        private static int _from = -1, _to = -1, _painted = int.MinValue, _seenIndex = int.MinValue, _press = -1;
        /// <summary>
        /// Together with _painted, the last state drawn, so Paint only redoes the chosen block and
        /// the row highlights when the shown profile or the index changes.
        /// </summary>
        private static PlayerProfile _paintedProfile;
        /// <summary>
        /// Query the current matches were computed for; Show recomputes _matches only when the
        /// search text differs from it.
        /// </summary>
        private static string _matchQuery;
        /// <summary>
        /// Profile indexes matching the active search, in list order; null when no search is
        /// active, which makes Show use the windowed path.
        /// </summary>
        private static int[] _matches;
        private static Canvas _canvas;
        /// <summary>
        /// Screen size and canvas scale seen by the last Resized call; all start at zero, so the
        /// first call reports a change.
        /// </summary>
        private static int _fitWidth, _fitHeight;
        /// <summary>
        /// Countdown value fed through StartFlowRules.FitDue and FitLeft each frame; a fresh build
        /// sets it to 0.1 and Close sets it back to zero.
        /// </summary>
        private static float _fitLeft;
        private static float _fitScale;
        /// <summary>
        /// _nativeStep is raised by prefixes of native step handlers and lowered by their
        /// finalizers; CharacterStepped only acts while it is positive and Changed skips
        /// StartWorldSelection.Apply while it is not zero. _pressFrame is the frame whose press
        /// Press last counted.
        /// </summary>
        private static int _nativeStep, _pressFrame = -1;
        /// <summary>
        /// _binding stops Show from re-entering while code moves the scroll or rebinds rows;
        /// _failed stops rebuild attempts after an exception until Reset or Restore; _dirty asks
        /// Update for a rebuild check; _words records that fallback words were installed for the
        /// current language.
        /// </summary>
        private static bool _binding, _failed, _ready, _dirty = true, _words;
        /// <summary>
        /// Last pointer click, used for double-click detection; its Key is cleared whenever
        /// selection is blocked or the selected profile differs from it.
        /// </summary>
        private static CharacterSelectRules.ClickMemory _click;
        /// <summary>
        /// Row components currently built, in display order; Navigation links them top to bottom.
        /// </summary>
        private static readonly List<CharacterSelectRow> _rows = new List<CharacterSelectRow>();
        /// <summary>
        /// Footer buttons in their left-to-right order: new character, manage saves, remove
        /// character.
        /// </summary>
        private static readonly List<CyriBex.UI.KitButton> _actions = new List<CyriBex.UI.KitButton>();
        /// <summary>
        /// Set by the OnWorldNew prefix when it swallowed the native call or opened the kit dialog,
        /// so the postfix skips opening the native panel for that one call.
        /// </summary>
        private static bool _kitNewWorld;
        /// <summary>
        /// _newWorldScreen, its activeSelf before hiding (_newWorldScreenActive) and _newWorldPanel
        /// record what the native new-world path changed; CloseNewWorld puts them back.
        /// </summary>
        private static GameObject _newWorldScreen;
        private static GameObject _newWorldPanel;
        private static bool _newWorldScreenActive;
        /// <summary>
        /// Inactive ancestors of the native create-world panel that NewWorldShown activated;
        /// CloseNewWorld deactivates them again.
        /// </summary>
        private static readonly List<GameObject> NewWorldOpened = new List<GameObject>();
        /// <summary>
        /// Siblings hidden so only the create-world branch shows under an opened ancestor;
        /// CloseNewWorld reactivates them.
        /// </summary>
        private static readonly List<GameObject> NewWorldHidden = new List<GameObject>();
        /// <summary>
        /// Counts left mouse presses at most once per frame, however many callers ask in that
        /// frame, so Update and Select agree on the same number. Example: starting from -1, a press
        /// in frame 100 gives 0 to every caller in frame 100, and a press in frame 140 gives 1.
        /// </summary>
        internal static int Press()
        {
            // A second call in the same frame returns the cached count without checking the mouse
            // again.
            if (Time.frameCount == _pressFrame) return _press;
            _pressFrame = Time.frameCount;
            if (ZInput.GetMouseButtonDown(0)) _press++;
            return _press;
        }
        /// <summary>
        /// Fraction of the screen width up to 24 pixels left of the panel's left edge, clamped to
        /// 0.2–0.95; 0.6 when the panel is not built. Example: left edge at 1500 on a 1920-wide
        /// screen gives (1500 - 24) / 1920 ≈ 0.769.
        /// </summary>
        internal static float CampViewportRight()
        {
            if (_panel == null || Screen.width <= 0) return 0.6f;
            return Mathf.Clamp((PanelEdge((RectTransform)_panel.transform, false) - 24f) / Screen.width, 0.2f, 0.95f);
        }
        /// <summary>
        /// Fraction of the screen width 24 pixels right of the start flow panel's right edge, at
        /// least 0.04 and kept 0.2 below CampViewportRight. Example: right edge at 400 on 1920
        /// gives 424 / 1920 ≈ 0.221; if the right fraction is 0.3, the result is capped at 0.1.
        /// </summary>
        internal static float CampViewportLeft()
        {
            RectTransform flow = StartFlow.Panel;
            if (flow == null || Screen.width <= 0) return 0.04f;
            float off = (PanelEdge(flow, true) + 24f) / Screen.width;
            // Max is applied last, so 0.04 wins when CampViewportRight minus 0.2 falls below it.
            return Mathf.Max(0.04f, Mathf.Min(off, CampViewportRight() - 0.2f));
        }
        /// <summary>
        /// Corner buffer reused by every PanelEdge call instead of allocating four vectors each
        /// time.
        /// </summary>
        private static readonly Vector3[] CampPanelCorners = new Vector3[4];
        /// <summary>
        /// Projects the rect's four world corners to screen space and returns the largest x when
        /// right is true, otherwise the smallest. Overlay canvases pass a null camera, which
        /// RectTransformUtility expects for screen-space overlay.
        /// </summary>
        private static float PanelEdge(RectTransform rect, bool right)
        {
            rect.GetWorldCorners(CampPanelCorners);
            Canvas canvas = rect.GetComponentInParent<Canvas>();
            Camera cam = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            float edge = right ? float.NegativeInfinity : float.PositiveInfinity;
            foreach (Vector3 c in CampPanelCorners)
            {
                float sx = RectTransformUtility.WorldToScreenPoint(cam, c).x;
                edge = right ? Mathf.Max(edge, sx) : Mathf.Min(edge, sx);
            }
            return edge;
        }

        /// <summary>
        /// English labels for this screen's own keys; Words adds each one the localization table
        /// lacks, passed through Lang.Derived.
        /// </summary>
        private static readonly KeyValuePair<string, string>[] Fallback = {
            new KeyValuePair<string, string>("mw_characters", "Characters"),
            new KeyValuePair<string, string>("mw_no_characters", "No characters"),
            new KeyValuePair<string, string>("mw_unknown", "Unknown"),
            new KeyValuePair<string, string>("mw_enter_world", "Enter world"),
            new KeyValuePair<string, string>("mw_search_characters", "Search characters"),
            new KeyValuePair<string, string>("mw_new_character", "New character")
        };
        /// <summary>
        /// The game's own keys to prefer when its table knows them; Say falls back to the mw_ key
        /// otherwise.
        /// </summary>
        private static readonly Dictionary<string, string> Native = new Dictionary<string, string>
        {
            { "mw_characters", "menu_characters" },
            { "mw_unknown", "menu_unknown" }
        };
        /// <summary>
        /// True for anything under the kit panel or the chosen block; null is never owned.
        /// </summary>
        private static bool Owns(Transform target)
        {
            return target != null && ((_panel != null && target.IsChildOf(_panel.transform)) || (_chosen != null && target.IsChildOf(_chosen)));
        }
        /// <summary>
        /// Widens Owns to the start flow's controls, so the gates below treat both panels as one
        /// screen.
        /// </summary>
        private static bool StartControl(Transform target) { return Owns(target) || StartFlow.Owns(target); }
        /// <summary>
        /// True when the focused object belongs to this screen or the start flow and kit navigation
        /// currently owns input; native step gates use it to keep arrow keys from moving the game's
        /// selection twice.
        /// </summary>
        private static bool NavigatingScreen()
        {
            GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return current != null && StartControl(current.transform) && CyriBex.UI.KitNavigation.OwnsInput;
        }
        /// <summary>
        /// True when keyboard focus sits on one of this list's rows.
        /// </summary>
        private static bool CharacterRowFocused()
        {
            GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return current != null && current.GetComponent<CharacterSelectRow>() != null;
        }
        /// <summary>
        /// Input counts as blocked while any kit window has input, or while typing in a kit text
        /// field that belongs to this screen.
        /// </summary>
        private static bool InputBlocked()
        {
            GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            return CyriBex.UI.WindowInput.Active || (CyriBex.UI.KitTextField.Typing && current != null && StartControl(current.transform));
        }
        /// <summary>
        /// False before Init finishes, since _ready is false and _enabled null; afterwards it
        /// follows the setting.
        /// </summary>
        internal static bool Enabled { get { return CharacterSelectRules.Available(_ready, _enabled != null && _enabled.Value); } }
        private static Setting<bool> _enabled;
        /// <summary>
        /// Registers change handlers, records a Ledger cleanup that undoes them, then patches.
        /// _ready is set last, so if patching throws, Enabled stays false and the partially applied
        /// patches are removed before the exception goes on.
        /// </summary>
        internal static void Init(SettingsPage page)
        {
            _enabled = page.Toggle("character_select", "Character selection", true, SettingPolicy.Personal, true);
            // Toggling the setting rebuilds from scratch and tells world selection.
            _enabled.Changed += Reset;
            _enabled.Changed += StartWorldSelection.SettingChanged;
            Theme.Changed += Reset;
            Localization.OnLanguageChange += Language;
            // The cleanup sets _ready false before closing, so Enabled reads false while Reset and
            // later frames run.
            Ledger.Add("character selection", delegate {
                _enabled.Changed -= Reset;
                _enabled.Changed -= StartWorldSelection.SettingChanged;
                Theme.Changed -= Reset;
                Localization.OnLanguageChange -= Language;
                _ready = false;
                CloseNewWorld();
                Reset();
            });
            Harmony harmony = new Harmony("miteren.cyribex.core.characters");
            // PatchAll can fail part way; UnpatchSelf removes whatever this Harmony id already
            // applied before rethrowing.
            try
            {
                harmony.PatchAll(typeof(Patches));
            }
            catch
            {
                harmony.UnpatchSelf();
                throw;
            }
            LedgerTrack.Patch(harmony, "character selection");
            // World selection is initialised only after the patches are in place.
            StartWorldSelection.Init();
            _ready = true;
        }
        /// <summary>
        /// Returns the primary save file's modification time, but only when that file comes from
        /// the same source as the profile; otherwise DateTime.MinValue, which sorts last and
        /// FormatPlayed shows as unknown.
        /// </summary>
        internal static System.DateTime LastPlayed(PlayerProfile profile)
        {
            SaveWithBackups save;
            if (SaveSystem.TryGetSaveByName(profile.GetFilename(), SaveDataType.Character, out save))
            {
                SaveFile file = save.PrimaryFile;
                // A save with the same name from another source is not taken as this character's.
                if (file != null && file.m_source == profile.m_fileSource) return file.LastModified;
            }
            return DateTime.MinValue;
        }
        /// <summary>
        /// Identity for click memory made of source and filename, so equal filenames from different
        /// sources never form a double-click together.
        /// </summary>
        internal static string Key(PlayerProfile profile)
        {
            return profile.m_fileSource.ToString() + ":" + profile.GetFilename();
        }
        /// <summary>
        /// Selecting is allowed only when the native character screen and panel are both active in
        /// the hierarchy, no scene load blocks starting, and no kit window, cinematic, EULA window,
        /// remove dialog, change log, patch log or popup is showing. Batch mode always refuses.
        /// </summary>
        internal static bool CanSelect(FejdStartup menu)
        {
            if (Application.isBatchMode || !Enabled || menu == null || menu.m_characterSelectScreen == null || !menu.m_characterSelectScreen.activeInHierarchy
                || menu.m_selectCharacterPanel == null || !menu.m_selectCharacterPanel.activeInHierarchy
                || !StartFlowRules.MayStart(menu.IsInvoking("LoadMainSceneIfBackendSelected"))
                || WindowInput.Active || CinematicsManager.IsPlaying()
                || (menu.m_eulaWindow != null && menu.m_eulaWindow.IsWindowActive())
                || (menu.m_removeCharacterDialog != null && menu.m_removeCharacterDialog.activeInHierarchy)
                || (menu.m_changeLog != null && menu.m_changeLog.activeInHierarchy)
                || (menu.m_patchLogScroll != null && menu.m_patchLogScroll.gameObject.activeInHierarchy)
                || UnifiedPopup.IsVisible())
                return false;
            return true;
        }
        /// <summary>
        /// True while a scene load is pending and StartFlowRules.MayStart refuses to start.
        /// </summary>
        internal static bool Starting(FejdStartup menu)
        {
            return menu != null && !StartFlowRules.MayStart(menu.IsInvoking("LoadMainSceneIfBackendSelected"));
        }
        /// <summary>
        /// Hands the profile to world selection, then moves the menu's index only when it changes,
        /// since UpdateCharacterList triggers the Changed postfix and a rebuild check; an unchanged
        /// index just reapplies world selection. A Start result then calls OnCharacterStart, which
        /// runs through the Enter prefix.
        /// </summary>
        internal static void Select(FejdStartup menu, PlayerProfile profile, bool pointerClick, int target = 0)
        {
            if (!CanSelect(menu) || menu.m_profiles == null) return;
            // Profiles not in the menu's current list are ignored, for example a row left from an
            // older list.
            int index = menu.m_profiles.IndexOf(profile);
            if (index < 0) return;
            if (!StartFlowRules.MayStart(menu.IsInvoking("LoadMainSceneIfBackendSelected"))) return;
            // Only pointer clicks go through the click memory, which may return Ignored, Chosen,
            // or Start. Keyboard, gamepad and search selections always count as
            // Chosen.
            CharacterSelectRules.ClickResult click = pointerClick ? CharacterSelectRules.Click(ref _click, Press(), Key(profile), target, Time.unscaledTimeAsDouble) : CharacterSelectRules.ClickResult.Chosen;
            // An ignored press has not touched the click memory, so nothing else changes either.
            if (click == CharacterSelectRules.ClickResult.Ignored) return;
            // Pick comes before the index change, so the Changed postfix already sees the new
            // pick.
            StartWorldSelection.Pick(menu, profile);
            if (menu.m_profileIndex != index)
            {
                menu.m_profileIndex = index;
                menu.UpdateCharacterList();
            }
            else StartWorldSelection.Apply(menu);
            if (click == CharacterSelectRules.ClickResult.Start) menu.OnCharacterStart();
        }
        /// <summary>
        /// Detaches the presentation before restoring it, so a nested Close does not restore twice;
        /// native visuals come back before the kit objects are discarded. Every tracking field
        /// returns to its "nothing built" value, but _dirty is left as it is.
        /// </summary>
        private static void Close()
        {
            CharacterSelectPresentation presentation = _presentation;
            _presentation = null;
            if (presentation != null) presentation.Restore();
            if (_panel != null) Discard(_panel.gameObject);
            // Forgetting the click key means a click before and after a rebuild cannot form a
            // double-click.
            _panel = null; _profiles = null; _click.Key = null; _rows.Clear();
            if (_chosen != null) Discard(_chosen.gameObject);
            _chosen = null;
            _sourceNotice = null;
            _chosenStats = null;
            _chosenName = null;
            _search = null;
            _enterButton = null; _removeCharacter = null; _newCharacter = null;
            _actions.Clear();
            _list = null; _scroll = null; _above = null; _below = null;
            _from = -1; _to = -1; _painted = int.MinValue; _paintedProfile = null; _seenIndex = int.MinValue;
            _matchQuery = null; _matches = null; _canvas = null; _fitLeft = 0f;
        }
        /// <summary>
        /// Deactivates and unparents before Destroy, since Destroy only takes effect at the end of
        /// the frame; layout and child searches later in the same frame no longer see the object.
        /// </summary>
        private static void Discard(GameObject go)
        {
            go.SetActive(false);
            go.transform.SetParent(null, false);
            UnityEngine.Object.Destroy(go);
        }
        /// <summary>
        /// Tears down everything this screen opened and clears _failed, so the next Update retries
        /// a full build.
        /// </summary>
        private static void Reset()
        {
            CloseNewWorld();
            StartDialogs.Close();
            StartFlow.Close();
            Close(); _dirty = true; _failed = false;
            TitleParty.RefreshCharacters();
        }
        /// <summary>
        /// Clearing _words makes the next Words call evict the localization cache once for the new
        /// language.
        /// </summary>
        private static void Language() { _words = false; Reset(); }

        /// <summary>
        /// Adds the fallback words the current table lacks. The cache is evicted when words were
        /// added, or on the first call after a language change, so lookups cached before the
        /// addition are not reused.
        /// </summary>
        private static void Words()
        {
            Localization loc = Localization.instance;
            if (loc == null) return;
            List<KeyValuePair<string, string>> added = CharacterSelectRules.MissingWords(loc.m_translations.ContainsKey, Fallback);
            foreach (KeyValuePair<string, string> pair in added) loc.AddWord(pair.Key, Lang.Derived(pair.Key, pair.Value));
            if (added.Count > 0 || !_words) loc.m_cache.EvictAll();
            _words = true;
        }
        /// <summary>
        /// Resolves a label: the game's key from Native when the table knows it, otherwise this
        /// screen's own key, localized with the "$" prefix. Example: "mw_characters" is shown
        /// through "menu_characters" when that key exists. Without a localization instance the raw
        /// key comes back.
        /// </summary>
        private static string Say(string key)
        {
            Words();
            Localization loc = Localization.instance;
            if (loc == null) return key;
            string fallback;
            Native.TryGetValue(key, out fallback);
            return loc.Localize("$" + CharacterSelectRules.LabelKey(loc.m_translations.ContainsKey, fallback, key));
        }
        /// <summary>
        /// Runs after the native Update each frame. It counts the press, ticks the start flow,
        /// closes when disabled or the native panel is hidden, stops after a failure, and refits on
        /// resize. A built, clean panel only re-windows and repaints; a dirty one is sorted and
        /// kept when the profile list is unchanged, otherwise rebuilt.
        /// </summary>
        private static void Update(FejdStartup menu)
        {
            if (Application.isBatchMode) return;
            // Counted every frame, so a press during a blocked frame still advances the count and
            // cannot be reused later.
            Press();
            StartFlow.Tick(menu);
            if (!Enabled || menu.m_selectCharacterPanel == null || !menu.m_selectCharacterPanel.activeInHierarchy) { Close(); return; }
            if (_failed || menu.m_profiles == null) return;
            // Forgets the last click while selection is blocked, so clicks before and after a
            // dialog cannot form a double-click.
            if (!CanSelect(menu)) _click.Key = null;
            // Resized is skipped when already dirty, so its cached size updates on the next clean
            // frame.
            bool changed = _dirty || Resized(menu);
            if (StartFlowRules.FitDue(_fitLeft, changed)) { Position(menu); Fit(false); }
            _fitLeft = StartFlowRules.FitLeft(_fitLeft, changed, Time.unscaledDeltaTime);
            // Cheap path: no rebuild asked, only the window and highlights follow scroll and
            // selection.
            if (_panel != null && !_dirty) { Show(menu, false); Paint(menu); return; }
            // Order may reorder menu.m_profiles in place, so it runs before comparing with the
            // snapshot.
            Order(menu);
            _dirty = false;
            // Same profiles in the same order: the existing widgets stay and only navigation is
            // relinked.
            if (_panel != null && _profiles != null && _profiles.SequenceEqual(menu.m_profiles)) { Show(menu, false); Paint(menu); Navigation(); return; }
            Close();
            // Ledger entries added during the build whose labels RebuiltWidget accepts are dropped
            // afterwards, on success and failure alike.
            int before = Ledger.Mark();
            try
            {
                // Snapshot of the list; later frames compare against it and all row indexes refer
                // to it.
                _profiles = menu.m_profiles.ToArray();
                Words();
                _panel = Kit.Panel(menu.m_selectCharacterPanel.transform, Say("mw_characters"), CharacterSelectRules.PanelWidth);
                _panel.BodySpacing = 12f;
                Kit.Label(_panel.HeadEnd, "Count", _profiles.Length.ToString()).color = Theme.TextDim;
                ((RectTransform)_panel.transform).pivot = Vector2.one;
                // Excluded from the native layout group, so Position alone decides where the panel
                // sits.
                _panel.GetComponent<LayoutElement>().ignoreLayout = true;
                // The chosen block is built before Position so one Position call places both.
                Chosen(menu);
                // Position sets the anchored position of the panel's pivot, which was moved to its
                // top-right corner above.
                Position(menu);
                _search = Kit.Search(_panel.Content, Say("mw_search_characters"), delegate(string query) { Find(menu, query); });
                _search.Large = true;
                // The search field's hit count always counts over the snapshot's names, not over
                // built rows.
                _search.HitCount = delegate(string query) { return CharacterSelectRules.Hits(Names(), query); };
                _list = Kit.List(_panel.Content, 130f);
                _scroll = _list.GetComponent<ScrollRect>();
                // Both spacers are created first; BindWindow then puts the above spacer at sibling
                // 0, rows from 1 and the below spacer after them.
                _above = Spacer(_list.Content); _below = Spacer(_list.Content);
                _from = -1;
                // Every scroll movement re-windows; Show returns at once while _binding is set, so
                // scrolling done by code does not recurse.
                if (_scroll != null) _scroll.onValueChanged.AddListener(delegate(Vector2 _) { Show(menu, false); });
                // An empty list gets a label instead of rows, and Show returns early for it
                // afterwards.
                if (_profiles.Length == 0) Kit.Label(_list.Content, "Empty", Say("mw_no_characters"));
                else Show(menu, true);
                _newCharacter = StartFlow.FootButton(_panel.Foot, Say("mw_new_character"), null, menu.OnCharacterNew);
                _removeCharacter = StartFlow.FootButton(_panel.Foot, null, "trash", menu.OnCharacterRemove);
                _actions.Add(_newCharacter);
                CyriBex.UI.KitButton savesButton = StartFlow.FootButton(_panel.Foot, null, "disk", delegate { menu.OnManageSaves(1); });
                savesButton.HoverName = Lang.T("core.manage_saves", "Manage saves");
                _removeCharacter.HoverName = Lang.T("core.remove_character", "Remove character");
                _actions.Add(savesButton); _actions.Add(_removeCharacter);
                // Remove goes last in the footer, matching the order in _actions: new, saves,
                // remove.
                _removeCharacter.transform.SetAsLastSibling();
                Fit(true);
                // Show runs again after Fit because fitting changes the viewport height that the
                // row window depends on.
                if (_profiles.Length != 0) Show(menu, true);
                _presentation = new CharacterSelectPresentation();
                // Applied after every kit object exists, so the presentation can leave the panel
                // and chosen block visible while hiding native visuals.
                _presentation.Apply(menu, _panel, _chosen);
                Navigation();
                Paint(menu);
                // The focused row or the new-character button becomes the gamepad group's default.
                _presentation.Default(menu, Focused(menu));
                _fitLeft = .1f;
            }
            catch (Exception e)
            {
                // Any failure discards the partial UI and sets _failed, so the build is not
                // retried every frame; the warning is logged once.
                Close();
                _failed = true;
                MwLog.WarnOnce("characters", "Character selection unavailable: " + e.Message);
            }
            finally
            {
                Ledger.DropSince(before, RebuiltWidget);
            }
        }
        /// <summary>
        /// Labels of kit widget kinds this screen builds and later destroys itself.
        /// </summary>
        private static bool RebuiltWidget(string label)
        {
            return label == "object kit panel" || label == "object kit list" || label == "object kit button" || label == "object kit search" || label == "object kit text field";
        }
        /// <summary>
        /// Names in snapshot order, so indexes returned by search helpers index _profiles directly.
        /// </summary>
        private static string[] Names()
        {
            return _profiles != null ? _profiles.Select(p => p.GetName()).ToArray() : new string[0];
        }
        /// <summary>
        /// Search callback: jumps to the first match from the current selection onward, then
        /// re-windows pinned. Example: selected 1 and matches at 0 and 2 selects 2; if the selected
        /// name itself matches, the selection stays.
        /// </summary>
        private static void Find(FejdStartup menu, string query)
        {
            if (_profiles == null || menu == null || menu.m_profiles == null) return;
            int index = CharacterSelectRules.Find(Names(), query, menu.m_profileIndex);
            // The index check keeps a stale search result from indexing past the snapshot.
            if (index >= 0 && index != menu.m_profileIndex && index < _profiles.Length)
                Select(menu, _profiles[index], false);
            Show(menu, true);
        }
        /// <summary>
        /// Builds the centred block as a vertical layout with a bottom-centre pivot, so it grows
        /// upward from the point Position gives it. The content size fitter sizes it to its
        /// children: name, stats, source notice, an 8-unit gap and the enter button.
        /// </summary>
        private static void Chosen(FejdStartup menu)
        {
            GameObject go = new GameObject("CyriBex.Chosen", typeof(RectTransform));
            go.transform.SetParent(menu.m_selectCharacterPanel.transform, false);
            _chosen = (RectTransform)go.transform;
            _chosen.pivot = new Vector2(.5f, 0f);
            go.AddComponent<LayoutElement>().ignoreLayout = true;
            VerticalLayoutGroup row = go.AddComponent<VerticalLayoutGroup>();
            row.spacing = 4f; row.childAlignment = TextAnchor.LowerCenter;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            ContentSizeFitter fit = go.AddComponent<ContentSizeFitter>();
            fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            _chosenName = Kit.Label(go.transform, "Name", "");
            _chosenName.font = Theme.HeadingFont;
            Theme.StyleText(_chosenName, TextRole.WindowTitle);
            _chosenName.fontSize = CharacterSelectRules.TitleSize;
            _chosenName.color = Theme.Heading;
            // Rich text is off so a character name is shown literally, tags included.
            _chosenName.richText = false;
            _chosenName.alignment = TextAlignmentOptions.Center;
            _chosenStats = Kit.Label(go.transform, "Stats", "");
            Theme.StyleText(_chosenStats, TextRole.Meta);
            _chosenStats.color = Theme.TextDim;
            _chosenStats.richText = false;
            _chosenStats.alignment = TextAlignmentOptions.Center;
            _sourceNotice = Kit.Label(go.transform, "SourceNotice", "");
            Theme.StyleText(_sourceNotice, TextRole.Meta);
            _sourceNotice.color = Theme.TextDim;
            _sourceNotice.textWrappingMode = TextWrappingModes.Normal;
            // A preferred width of 380 makes long source notices wrap instead of widening the
            // block.
            _sourceNotice.gameObject.AddComponent<LayoutElement>().preferredWidth = 380f;
            GameObject gap = new GameObject("Gap", typeof(RectTransform));
            gap.transform.SetParent(go.transform, false);
            gap.AddComponent<LayoutElement>().preferredHeight = 8f;
            // The button gets no action; EnterWorldPress handles both pointer clicks and submit,
            // and starts only after its own checks.
            CyriBex.UI.KitButton enter = Kit.Button(go.transform, Say("mw_enter_world"), null, true);
            enter.Size = CyriBex.UI.ButtonSize.Large;
            enter.Fit = true;
            EnterWorldPress press = enter.gameObject.AddComponent<EnterWorldPress>();
            press.Menu = menu; press.Button = enter;
            _enterButton = enter;
        }
        /// <summary>
        /// Picks the profile the chosen block shows: none while world selection holds a missing
        /// character, then the character world selection is visiting, otherwise the menu's selected
        /// profile when its index is in range.
        /// </summary>
        private static PlayerProfile Shown(FejdStartup menu)
        {
            if (StartWorldSelection.HoldingMissing(menu)) return null;
            PlayerProfile visited = StartWorldSelection.Visit(menu);
            if (visited != null) return visited;
            int index = menu.m_profileIndex;
            return menu.m_profiles != null && index >= 0 && index < menu.m_profiles.Count ? menu.m_profiles[index] : null;
        }
        /// <summary>
        /// Hides the block when there is neither a profile nor a refusal. A refusal is shown in the
        /// Bad colour with the stats hidden; otherwise the block shows the name, the native source
        /// info text and a stats summary.
        /// </summary>
        private static void PaintChosen(FejdStartup menu)
        {
            if (_chosen == null || _chosenName == null) return;
            PlayerProfile profile = Shown(menu);
            string refusal = profile == null ? StartWorldSelection.CharacterRefusal : null;
            bool show = profile != null || !string.IsNullOrEmpty(refusal);
            if (_chosen.gameObject.activeSelf != show) _chosen.gameObject.SetActive(show);
            if (!show) return;
            if (_chosenStats != null) _chosenStats.gameObject.SetActive(profile != null);
            if (profile == null)
            {
                _chosenName.color = Theme.Bad;
                _chosenName.text = refusal;
                return;
            }
            _chosenName.color = Theme.Heading;
            _chosenName.text = profile.GetName();
            PlayerProfile.PlayerStats stats;
            if (_sourceNotice != null)
            {
                // The source notice mirrors the native source info label and hides itself when
                // that label is empty.
                string info = menu.m_csSourceInfo != null ? menu.m_csSourceInfo.text : "";
                _sourceNotice.text = info;
                _sourceNotice.gameObject.SetActive(!string.IsNullOrEmpty(info));
            }
            stats = profile.m_playerStats[0];
            if (_chosenStats != null && stats != null)
            {
                // Play time is time in base plus time out of base, passed with deaths, boss kills
                // and enemy kills to the summary formatter.
                _chosenStats.text = CharacterBackupRules.Stats(stats[PlayerStatType.TimeInBase] + stats[PlayerStatType.TimeOutOfBase],
                    stats[PlayerStatType.Deaths], stats[PlayerStatType.BossKills], stats[PlayerStatType.EnemyKills]);
            }
        }
        /// <summary>
        /// Returns the built row for the selected profile when it is active and still bound to the
        /// same profile; otherwise the new-character button when active; otherwise null, which
        /// makes Default change nothing.
        /// </summary>
        private static GameObject Focused(FejdStartup menu)
        {
            if (menu.m_profiles != null && menu.m_profileIndex >= 0 && menu.m_profileIndex < menu.m_profiles.Count)
            {
                CharacterSelectRow row = _rows.FirstOrDefault(r => r != null && r.Index == menu.m_profileIndex);
                if (row != null && row != null && row.Index == menu.m_profileIndex && row.Profile == menu.m_profiles[menu.m_profileIndex] && row.gameObject.activeInHierarchy) return row.gameObject;
            }
            return _newCharacter == null || !_newCharacter.gameObject.activeInHierarchy ? null : _newCharacter.gameObject;
        }
        /// <summary>
        /// Points the gamepad group's default at the current focus target again after rows change.
        /// </summary>
        private static void Refocus(FejdStartup menu)
        {
            if (_presentation != null && menu != null) _presentation.Default(menu, Focused(menu));
        }
        /// <summary>
        /// Hands focus back to this screen. When disabled, the native start button is selected
        /// instead. Otherwise it forces a rebuild check, even after an earlier failure, then
        /// selects the focused row's button, or a button under it.
        /// </summary>
        internal static void Restore(FejdStartup menu)
        {
            if (menu == null) return;
            if (!Enabled)
            {
                if (menu.m_csStartButton != null && menu.m_csStartButton.isActiveAndEnabled) menu.m_csStartButton.Select();
                return;
            }
            _failed = false;
            _dirty = true;
            Update(menu);
            GameObject focus = Focused(menu);
            if (_presentation != null) _presentation.Default(menu, focus);
            // A row's button sits on the row's own object, while other targets may keep their
            // Button in a child.
            Button button = focus == null ? null : focus.GetComponent<Button>() ?? focus.GetComponentInChildren<Button>();
            if (button != null && button.isActiveAndEnabled) button.Select();
        }
        /// <summary>
        /// Sorts menu.m_profiles in place by LastPlayed, newest first with ties kept in list order,
        /// and keeps the same profile selected. Example: dates [Jan, Mar, Feb] with index 0 give
        /// order [1, 2, 0], list [p1, p2, p0] and new index 2.
        /// </summary>
        private static void Order(FejdStartup menu)
        {
            List<PlayerProfile> profiles = menu.m_profiles;
            // Fewer than two profiles cannot be reordered; the save files are not read for them.
            if (!Enabled || profiles == null || profiles.Count < 2) return;
            System.DateTime[] dates = new System.DateTime[profiles.Count];
            for (int i = 0; i < dates.Length; i++) dates[i] = LastPlayed(profiles[i]);
            int[] order = CharacterSelectRules.Sort(dates);
            bool unchanged = true;
            for (int i = 0; i < order.Length; i++)
                if (order[i] != i) { unchanged = false; break; }
            // Already ordered: the list and native arrow buttons stay as they are.
            if (unchanged) return;
            // An out-of-range index becomes -1, which IndexAfterSort passes back unchanged.
            int shown = menu.m_profileIndex >= 0 && menu.m_profileIndex < profiles.Count ? menu.m_profileIndex : -1;
            PlayerProfile[] slots = new PlayerProfile[order.Length];
            for (int i = 0; i < order.Length; i++) slots[i] = profiles[order[i]];
            // Written back through a separate array, since copying in place would overwrite
            // profiles not yet moved.
            for (int i = 0; i < slots.Length; i++) profiles[i] = slots[i];
            menu.m_profileIndex = CharacterSelectRules.IndexAfterSort(shown, order);
            // The native arrows are enabled only when a neighbour exists on that side of the new
            // index.
            if (menu.m_csLeftButton != null) menu.m_csLeftButton.interactable = menu.m_profileIndex > 0;
            if (menu.m_csRightButton != null) menu.m_csRightButton.interactable = menu.m_profileIndex < profiles.Count - 1;
        }
        /// <summary>
        /// Caches the canvas and reports whether the screen size or canvas scale changed since the
        /// last call, recording the new values.
        /// </summary>
        private static bool Resized(FejdStartup menu)
        {
            if (_canvas == null) _canvas = menu.m_selectCharacterPanel.GetComponentInParent<Canvas>();
            float scale = _canvas != null ? _canvas.scaleFactor : 1f;
            if (Screen.width == _fitWidth && Screen.height == _fitHeight && scale == _fitScale) return false;
            _fitWidth = Screen.width;
            _fitHeight = Screen.height;
            _fitScale = scale;
            return true;
        }
        /// <summary>
        /// Places the panel's top-right pivot at PanelRight horizontally and 40 units below the top
        /// of the screen, in the parent's local space, and records the screen height there. If the
        /// bottom or top point cannot be converted, the y stays at 26/27 of the screen height.
        /// Example: 1920×1080 gives x 1880 and fallback y 1040.
        /// </summary>
        private static void Position(FejdStartup menu)
        {
            if (_panel == null) return;
            RectTransform parent = menu.m_selectCharacterPanel.transform as RectTransform;
            if (_canvas == null) _canvas = menu.m_selectCharacterPanel.GetComponentInParent<Canvas>();
            Canvas canvas = _canvas;
            if (parent == null || canvas == null) return;
            Camera cam = canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera;
            Vector2 top = new Vector2(CharacterSelectRules.PanelRight(Screen.width), Screen.height * 26f / 27f);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, top, cam, out Vector2 loc)) return;
            RectTransform rect = StartFlow.PanelRect(_panel);
            Vector2 base0 = new Vector2(top.x, 0), base1 = new Vector2(top.x, Screen.height);
            // The local y of the screen's bottom and top edges give its height in parent units for
            // Fit.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, base0, cam, out Vector2 a) &&
                RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, base1, cam, out Vector2 b))
            { _screenHeight = b.y - a.y; loc.y = b.y - 40f; }
            // Anchoring at the parent's pivot makes anchoredPosition equal the pivot-relative
            // local point just computed.
            rect.anchorMin = rect.anchorMax = parent.pivot;
            rect.anchoredPosition = loc;
            if (_chosen == null) return;
            // The chosen block's bottom-centre goes to the horizontal centre, TitleFromBottom of
            // the screen height up; 1080 high gives 183.6 pixels.
            Vector2 chosen = new Vector2(Screen.width * 0.5f, Screen.height * CharacterSelectRules.TitleFromBottom);
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, chosen, cam, out Vector2 chosenPos)) return;
            _chosen.anchorMin = _chosen.anchorMax = parent.pivot;
            _chosen.anchoredPosition = chosenPos;
        }
        /// <summary>
        /// Sizes the list from the screen height and the full content height of all rows, count ×
        /// 60; rebuild is passed on to StartFlow.FitList.
        /// </summary>
        private static void Fit(bool rebuild)
        {
            if (_panel == null || _list == null || _profiles == null || _screenHeight <= 0f) return;
            StartFlow.FitList(_panel, _list, _screenHeight, rebuild, _profiles.Length * CharacterSelectRules.RowHeight);
        }
        // Virtualised: at most one window of real rows at a time, with two
        // height-only spacers standing in for the rest.
        internal static void Show(FejdStartup menu, bool pin)
        {
            // A search builds one row per match; otherwise the scroll is aligned when pinned or
            // when the selection moved, the first visible row is computed, and a new window is
            // bound only when the current one no longer covers the view and the selection.
            // Example: 40 profiles and a 300-unit viewport show 5 rows out of a 12-row window.
            if (_binding || _scroll == null || _profiles == null || _profiles.Length == 0 || menu == null) return;
            string query = _search != null ? _search.Query : "";
            // A changed query recomputes matches and sets _from to -1, so the next windowed pass
            // always rebinds.
            if (query != _matchQuery) { _matchQuery = query; _matches = CyriBex.UI.SearchRules.Active(query) ? Enumerable.Range(0, _profiles.Length).Where(i => CyriBex.UI.SearchRules.Matches(_profiles[i].GetName(), _search.Query)).ToArray() : null; _from = -1; }
            // Search path: all old rows are destroyed, spacers shrink to zero and one row is made
            // per match. _from becomes -2 so later calls with the same query return at once, and
            // _painted is reset so Paint re-highlights.
            if (_matches != null) { if (_from == -2) return; foreach (CharacterSelectRow row in _rows) { row.gameObject.SetActive(false); row.transform.SetParent(null, false); UnityEngine.Object.Destroy(row.gameObject); } _rows.Clear(); _above.minHeight = _above.preferredHeight = _below.minHeight = _below.preferredHeight = 0f; foreach (int i in _matches) _rows.Add(MakeRow(menu, _list, i)); _below.transform.SetAsLastSibling(); _from = -2; _painted = int.MinValue; Navigation(); return; }
            int index = menu.m_profileIndex;
            // The scroll follows the selection only when pinned or when the selection changed
            // since the last Show, so free scrolling is left alone.
            bool align = pin || index != _seenIndex;
            if (align) AlignScroll(index);
            float height = _scroll.viewport != null ? _scroll.viewport.rect.height : 0f;
            int first = CharacterSelectRules.FirstVisible(_profiles.Length, _scroll.verticalNormalizedPosition, height, CharacterSelectRules.RowHeight);
            // Rows that fit in the viewport, rounded up, at least one. Example: 300 gives 5 and
            // 310 gives 6.
            int visible = height > CharacterSelectRules.RowHeight ? (int)Math.Ceiling(height / CharacterSelectRules.RowHeight) : 1;
            // An out-of-range selection never forces a rebind; a real one must sit inside the
            // built window.
            bool holds = index < 0 || index >= _profiles.Length || (_from >= 0 && index >= _from && index < _to);
            // The window already covers the visible rows and the selection, so nothing is rebuilt.
            if (!align && holds && _from >= 0 && first >= _from && first + visible <= _to) { _seenIndex = index; return; }
            // The window is RowWindow rows or the whole list when shorter. Example: 40 profiles,
            // start 19 gives end min(40, 31) = 31.
            int start = CharacterSelectRules.WindowStart(_profiles.Length, CharacterSelectRules.RowWindow, index, first, align), end = Math.Min(_profiles.Length, start + Math.Min(CharacterSelectRules.RowWindow, _profiles.Length));
            _seenIndex = index;
            // The same window as before needs no rebinding.
            if (start == _from && end == _to) return;
            BindWindow(menu, start, end);
        }
        /// <summary>
        /// Scrolls so the given row sits at the top of the viewport, clamped where the list ends;
        /// normalized 1 is the top. Example: 40 rows, viewport 300: maxScroll 2100, index 10 gives
        /// 600 and position 1 - 600/2100 ≈ 0.714; index 39 clamps to 2100 and gives 0.
        /// </summary>
        private static void AlignScroll(int index)
        {
            if (_scroll == null || _profiles == null || index < 0 || index >= _profiles.Length) return;
            const float slot = CharacterSelectRules.RowHeight;
            float height = _scroll.viewport != null ? _scroll.viewport.rect.height : 0f;
            // A viewport shorter than one row counts as one row, matching FirstVisible.
            if (height < slot) height = slot;
            float maxScroll = _profiles.Length * slot - height;
            _binding = true;
            try
            {
                // When all rows fit there is nothing to scroll, so the view goes to the top.
                if (maxScroll <= 0f) { _scroll.verticalNormalizedPosition = 1f; return; }
                float scroll = index * slot;
                if (scroll > maxScroll) scroll = maxScroll;
                _scroll.verticalNormalizedPosition = 1f - scroll / maxScroll;
            }
            finally { _binding = false; }
        }
        /// <summary>
        /// Keeps rows already inside the range and still bound to the same profile, destroys the
        /// rest and makes the missing ones, then orders them between the spacers. Example: 40
        /// profiles and window 19..31 give the above spacer 1140 units and the below spacer 540.
        /// </summary>
        private static void BindWindow(FejdStartup menu, int start, int end)
        {
            _binding = true;
            try
            {
                Dictionary<int, CharacterSelectRow> have = new Dictionary<int, CharacterSelectRow>();
                for (int i = 0; i < _rows.Count; i++) {
                    CharacterSelectRow row = _rows[i];
                    if (row == null) continue;
                    // A row is reused only if its index is in range and the snapshot still holds
                    // the same profile at that index.
                    if (row.Index >= start && row.Index < end && row.Index < _profiles.Length && _profiles[row.Index] == row.Profile)
                        have[row.Index] = row;
                    else
                    {
                        row.transform.SetParent(null, false);
                        row.gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(row.gameObject);
                    }
                }
                _rows.Clear();
                // The above spacer stands in for rows 0 to start-1.
                if (_above != null) _above.minHeight = _above.preferredHeight = start * CharacterSelectRules.RowHeight;
                for (int i = start; i < end; i++)
                {
                    CharacterSelectRow row;
                    if (!have.TryGetValue(i, out row)) row = MakeRow(menu, _list, i);
                    // Sibling 0 is the above spacer, so row i goes to 1 + i - start.
                    row.transform.SetSiblingIndex(1 + i - start);
                    _rows.Add(row);
                }
                if (_below != null)
                {
                    _below.minHeight = _below.preferredHeight = (_profiles.Length - end) * CharacterSelectRules.RowHeight;
                    _below.transform.SetSiblingIndex(1 + end - start);
                }
                // The new window is recorded and _painted reset, so Paint re-highlights the new
                // rows on its next call.
                _from = start; _to = end; _painted = int.MinValue;
                Navigation();
                Refocus(menu);
            }
            finally { _binding = false; }
        }
        /// <summary>
        /// Builds one row: a kit button with the name in its upper half and "source  date" in its
        /// lower half, RowHeight tall. The button's action selects without click memory;
        /// CharacterSelectRow on the same object adds the pointer path that can detect a
        /// double-click.
        /// </summary>
        private static CharacterSelectRow MakeRow(FejdStartup menu, CyriBex.UI.KitList list, int index)
        {
            PlayerProfile profile = _profiles[index];
            // Ledger entries for the kit button made here are dropped once the row is built, even
            // if building throws.
            int mark = Ledger.Mark();
            try
            {
                System.DateTime when = LastPlayed(profile);
                string source = Localization.instance.Localize(FileHelpers.GetSourceString(profile.m_fileSource));
                string date = CharacterSelectRules.FormatPlayed(when, Say("mw_unknown"));
                CyriBex.UI.KitButton button = Kit.Button(list.Content, profile.GetName(), delegate { Select(menu, profile, false); }, false);
                TMP_Text name = button.GetComponentInChildren<TMP_Text>();
                CyriBex.UI.Parts.Ignore(name.gameObject);
                name.richText = false; name.overflowMode = TextOverflowModes.Ellipsis;
                name.textWrappingMode = TextWrappingModes.NoWrap; name.alignment = TextAlignmentOptions.CaplineLeft;
                RectTransform nameRect = (RectTransform)name.transform;
                // The name fills the upper half and the meta line the lower half, both inset 8
                // units on each side.
                nameRect.anchorMin = new Vector2(0f, .5f); nameRect.anchorMax = Vector2.one;
                nameRect.offsetMin = new Vector2(8f, 0f); nameRect.offsetMax = new Vector2(-8f, 0f);
                TextMeshProUGUI meta = Kit.Label(button.transform, "Save", source + "  " + date);
                CyriBex.UI.Parts.Ignore(meta.gameObject);
                meta.richText = false; meta.overflowMode = TextOverflowModes.Ellipsis;
                meta.alignment = TextAlignmentOptions.CaplineLeft;
                RectTransform metaRect = (RectTransform)meta.transform;
                metaRect.anchorMin = Vector2.zero; metaRect.anchorMax = new Vector2(1f, .5f);
                metaRect.offsetMin = new Vector2(8f, 0f); metaRect.offsetMax = new Vector2(-8f, 0f);
                LayoutElement layout = button.gameObject.GetComponent<LayoutElement>();
                // Fixed height so the spacer and scroll maths, which assume RowHeight per row,
                // match the real rows.
                layout.minHeight = layout.preferredHeight = CharacterSelectRules.RowHeight;
                CharacterSelectRow row = button.gameObject.AddComponent<CharacterSelectRow>();
                row.Menu = menu; row.Profile = profile; row.List = list; row.Button = button; row.Index = index;
                return row;
            }
            finally { Ledger.DropSince(mark, label => label == "object kit button"); }
        }
        /// <summary>
        /// An empty layout element whose height BindWindow sets to stand in for rows that are not
        /// built.
        /// </summary>
        private static LayoutElement Spacer(Transform parent)
        {
            GameObject go = new GameObject("Span", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            LayoutElement element = go.AddComponent<LayoutElement>();
            element.minHeight = element.preferredHeight = 0f;
            return element;
        }
        /// <summary>
        /// Runs every frame. The enter button's state and label, Join when joining a queued server
        /// or browsing, and the remove button's state are always refreshed. The chosen block, focus
        /// default and row highlights are redone only when the shown profile or index changed.
        /// </summary>
        private static void Paint(FejdStartup menu)
        {
            if (menu.m_profiles == null) return;
            if (_enterButton != null)
            {
                _enterButton.Interactable = StartFlow.CanEnter(menu);
                string visit = menu.m_queuedJoinServer.IsValid || StartFlow.BrowsingServers ? StartFlow.LocalizeOr("$menu_join", "Join") : Say("mw_enter_world");
                // The label is assigned only when it differs.
                if (_enterButton.Label != visit) _enterButton.Label = visit;
            }
            if (_removeCharacter != null) _removeCharacter.Interactable = menu.m_profileIndex >= 0 && menu.m_profileIndex < menu.m_profiles.Count;
            PlayerProfile shown = Shown(menu);
            // -1 when nothing is shown, so a change to "nothing shown" is still painted.
            int selected = shown == null ? -1 : menu.m_profileIndex;
            if (selected == _painted && shown == _paintedProfile) return;
            _painted = selected; _paintedProfile = shown;
            PaintChosen(menu);
            Refocus(menu);
            for (int i = 0; i < _rows.Count; i++)
            {
                CharacterSelectRow row = _rows[i];
                // A row is highlighted only when it holds the shown profile; with nothing shown,
                // none is.
                if (row != null && row.Button != null) row.Button.Selected = shown != null && row.Profile == shown;
            }
        }
        /// <summary>
        /// Sets explicit navigation: rows link up and down with clamping, so the first row's up is
        /// itself; the last row's down goes to the first footer button. Footer buttons link left
        /// and right with clamping and up to the last row, or to themselves without rows. Only
        /// active, interactable footer buttons are linked.
        /// </summary>
        private static void Navigation()
        {
            if (_presentation == null) return;
            Selectable[] rows = _rows.Where(r => r != null && r.Button != null).Select(r => (Selectable)r.Button).ToArray();
            Selectable[] actions = _actions.Where(b => b != null && b.gameObject.activeInHierarchy && b.IsInteractable()).Cast<Selectable>().ToArray();
            Selectable lastRow = rows.Length == 0 ? null : rows[rows.Length - 1];
            for (int i = 0; i < rows.Length; i++) rows[i].navigation = new Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit,
                selectOnUp = rows[CharacterSelectRules.Neighbor(rows.Length, i, -1)],
                selectOnDown = i == rows.Length - 1 && actions.Length != 0 ? actions[0] : rows[CharacterSelectRules.Neighbor(rows.Length, i, 1)] };
            for (int i = 0; i < actions.Length; i++) actions[i].navigation = new Navigation { mode = UnityEngine.UI.Navigation.Mode.Explicit,
                selectOnUp = lastRow ?? actions[i], selectOnLeft = actions[CharacterSelectRules.Neighbor(actions.Length, i, -1)], selectOnRight = actions[CharacterSelectRules.Neighbor(actions.Length, i, 1)] };
        }
        /// <summary>
        /// Counts inactive ancestors of the native create-world panel below the menu; used only in
        /// a debug message.
        /// </summary>
        private static int HiddenParents(FejdStartup menu)
        {
            int hidden = 0;
            if (menu == null || menu.m_createWorldPanel == null) return hidden;
            for (Transform parent = menu.m_createWorldPanel.transform.parent; parent != null && parent != menu.transform; parent = parent.parent)
                if (!parent.gameObject.activeSelf) hidden++;
            return hidden;
        }
        /// <summary>
        /// Undoes the native new-world path: hides the panel, deactivates opened ancestors,
        /// reactivates hidden siblings and returns the character screen to its earlier activeSelf.
        /// With nothing recorded, the lists are empty and the fields null, so it changes nothing.
        /// </summary>
        private static void CloseNewWorld()
        {
            if (_newWorldPanel != null) _newWorldPanel.SetActive(false);
            foreach (GameObject opened in NewWorldOpened) if (opened != null) opened.SetActive(false);
            foreach (GameObject hidden in NewWorldHidden) if (hidden != null) hidden.SetActive(true);
            if (_newWorldScreen != null) _newWorldScreen.SetActive(_newWorldScreenActive);
            _newWorldPanel = null;
            _newWorldScreen = null;
            NewWorldOpened.Clear();
            NewWorldHidden.Clear();
        }

        /// <summary>
        /// Harmony patches on the start menu and on kit navigation. Prefixes taking __runOriginal
        /// return false when an earlier prefix already skipped the original.
        /// </summary>
        [HarmonyPatch]
        private static class Patches
        {

            /// <summary>
            /// Native remove-character runs only when StartFlowNavigationRules.NativeAction allows
            /// it for the current enabled and input-blocked state.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnCharacterRemove")]
            private static bool CharacterAction(bool __runOriginal = true)
            {
                return __runOriginal && StartFlowNavigationRules.NativeAction(Enabled, InputBlocked());
            }
            /// <summary>
            /// Blocks a native step while a scene load is pending, then lets NativeMove decide. An
            /// allowed step raises _nativeStep so the postfix hands the new selection to world
            /// selection; the finalizer lowers it afterwards.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnCharacterLeft")]
            private static bool CharacterLeft(FejdStartup __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!StartSelectionRules<PlayerProfile>.AllowStep(__instance != null && __instance.IsInvoking("LoadMainSceneIfBackendSelected"))) return false;
                bool gated = StartFlowNavigationRules.NativeMove(Enabled, InputBlocked(), NavigatingScreen(), CharacterRowFocused());
                if (gated) _nativeStep++;
                return gated;
            }
            /// <summary>
            /// The right step shares the left step's gate, including the _nativeStep increment.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnCharacterRight")]
            private static bool CharacterRight(FejdStartup __instance, bool __runOriginal = true)
            {
                return __runOriginal && CharacterLeft(__instance);
            }
            /// <summary>
            /// After either native step finishes, the newly selected profile is handed to world
            /// selection.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnCharacterLeft")]
            private static void CharacterLeftEnded(FejdStartup __instance) { CharacterStepped(__instance); }
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnCharacterRight")]
            private static void CharacterRightEnded(FejdStartup __instance) { CharacterStepped(__instance); }
            /// <summary>
            /// Finalizers run even when the original throws, so the step count comes back down.
            /// </summary>
            [HarmonyFinalizer, HarmonyPatch(typeof(FejdStartup), "OnCharacterLeft")]
            private static void CharacterLeftFinished() { CharacterStepFinished(); }
            [HarmonyFinalizer, HarmonyPatch(typeof(FejdStartup), "OnCharacterRight")]
            private static void CharacterRightFinished() { CharacterStepFinished(); }
            /// <summary>
            /// Passes the menu's current profile to world selection, but only inside a counted
            /// native step with no blocking load and a valid index.
            /// </summary>
            private static void CharacterStepped(FejdStartup menu)
            {
                if (_nativeStep == 0 || menu == null || !StartSelectionRules<PlayerProfile>.AllowStep(menu.IsInvoking("LoadMainSceneIfBackendSelected"))) return;
                if (menu.m_profiles == null || menu.m_profileIndex < 0 || menu.m_profileIndex >= menu.m_profiles.Count) return;
                StartWorldSelection.Pick(menu, menu.m_profiles[menu.m_profileIndex]);
            }
            /// <summary>
            /// The count never goes below zero.
            /// </summary>
            private static void CharacterStepFinished() { if (_nativeStep > 0) _nativeStep--; }
            // A character made on the game's form is picked as the game selected it, like a step.
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnNewCharacterDone")]
            private static void CharacterMade() { _nativeStep++; }
            /// <summary>
            /// Only when the native new-character panel has closed is the new selection handed on.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnNewCharacterDone")]
            private static void CharacterMadeEnded(FejdStartup __instance) { if (Enabled && !__instance.m_newCharacterPanel.activeSelf) CharacterStepped(__instance); }
            /// <summary>
            /// Lowers the count raised by the OnNewCharacterDone prefix.
            /// </summary>
            [HarmonyFinalizer, HarmonyPatch(typeof(FejdStartup), "OnNewCharacterDone")]
            private static void CharacterMadeFinished() { CharacterStepFinished(); }
            // After a removal the pick follows the character the game selects, like a step.
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnButtonRemoveCharacterYes")]
            private static void CharacterRemoving() { _nativeStep++; }
            /// <summary>
            /// __runOriginal is false when an earlier prefix, such as BackupBeforeRemove, skipped
            /// the removal; then the selection is left alone.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnButtonRemoveCharacterYes")]
            private static void CharacterRemoved(FejdStartup __instance, bool __runOriginal) { if (Enabled && __runOriginal) CharacterStepped(__instance); }
            /// <summary>
            /// Lowers the count raised by the OnButtonRemoveCharacterYes prefix.
            /// </summary>
            [HarmonyFinalizer, HarmonyPatch(typeof(FejdStartup), "OnButtonRemoveCharacterYes")]
            private static void CharacterRemoveFinished() { CharacterStepFinished(); }
            /// <summary>
            /// When a native move is not allowed, the native arrow buttons are made
            /// non-interactable for the duration of UpdateGamepad, with their earlier state saved
            /// in __state.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "UpdateGamepad")]
            private static void GamepadBegins(FejdStartup __instance, out MoveState __state)
            {
                __state = default(MoveState);
                if (StartSelectionRules<PlayerProfile>.AllowStep(__instance.IsInvoking("LoadMainSceneIfBackendSelected")) && StartFlowNavigationRules.NativeMove(Enabled, InputBlocked(), NavigatingScreen(), CharacterRowFocused())) return;
                __state = new MoveState { Gated = true, Left = __instance.m_csLeftButton.interactable, Right = __instance.m_csRightButton.interactable };
                __instance.m_csLeftButton.interactable = false; __instance.m_csRightButton.interactable = false;
            }
            /// <summary>
            /// Runs even if UpdateGamepad throws, putting the arrows' interactable state back only
            /// when the prefix changed it.
            /// </summary>
            [HarmonyFinalizer, HarmonyPatch(typeof(FejdStartup), "UpdateGamepad")]
            private static void GamepadEnds(FejdStartup __instance, MoveState __state)
            {
                if (!__state.Gated) return;
                __instance.m_csLeftButton.interactable = __state.Left; __instance.m_csRightButton.interactable = __state.Right;
            }
            /// <summary>
            /// Postfix on every Selectable.IsInteractable that only touches native buttons hidden
            /// by the presentation. They are blocked while input is blocked; the arrows follow the
            /// step gate; the start button and submit-bound gamepad buttons follow NativeStart,
            /// with a focused row counting as an alternate start source.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(Selectable), "IsInteractable")]
            private static void NativeDialogGate(Selectable __instance, ref bool __result)
            {
                if (!__result || !Enabled || _presentation == null || !_presentation.NativeAction(__instance.transform)) return;
                if (InputBlocked()) { __result = false; return; }
                FejdStartup fejd = FejdStartup.instance;
                if (fejd == null) return;
                if (__instance == fejd.m_csLeftButton || __instance == fejd.m_csRightButton) { __result = StartSelectionRules<PlayerProfile>.AllowStep(fejd.IsInvoking("LoadMainSceneIfBackendSelected")) && StartFlowNavigationRules.NativeMove(true, false, NavigatingScreen(), CharacterRowFocused()); return; }
                UIGamePad gamepad = __instance.GetComponent<UIGamePad>();
                // Other hidden native buttons keep the result they already had.
                if (__instance != fejd.m_csStartButton && (gamepad == null || !StartFlowNavigationRules.SubmitBinding(gamepad.m_zinputKey, (int)gamepad.m_keyCode))) return;
                GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                bool alternate = __instance == fejd.m_csStartButton && current != null && current.GetComponent<CharacterSelectRow>() != null;
                __result = StartFlowNavigationRules.NativeStart(false, current != null && StartControl(current.transform), alternate);
                // A start through the start button while a row is focused must also pass
                // SubmitStarts.
                if (__result && __instance == fejd.m_csStartButton) __result = StartFlowNavigationRules.SubmitStarts(alternate, alternate && current.activeInHierarchy);
            }
            /// <summary>
            /// While the character panel is open, the kit navigation scope is recomputed against
            /// the character screen, telling the rule whether the target sits in a kit window and
            /// which controls belong to this screen.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(CyriBex.UI.KitNavigation), "ComputeScope")]
            private static void ScreenScope(Transform target, ref Transform __result)
            {
                FejdStartup fejd = FejdStartup.instance;
                if (!Enabled || fejd == null || !fejd.m_selectCharacterPanel.activeInHierarchy) return;
                __result = StartFlowNavigationRules.Scope(target, __result, fejd.m_characterSelectScreen.transform, KitBackdrop.WindowOf(target) != null, StartControl);
            }
            /// <summary>
            /// Hidden native buttons are reported as outside the kit's scope while no kit window
            /// has input, so kit shortcuts skip them.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(CyriBex.UI.KitNavigation), "OwnsScope")]
            private static void NativeShortcuts(Transform target, ref bool __result)
            {
                if (Enabled && !WindowInput.Active && _presentation != null && _presentation.NativeAction(target)) __result = false;
            }
            /// <summary>
            /// Horizontal moves from a row find nothing. For this screen's explicitly linked
            /// controls, the link is used when it is active, interactable, not the source itself
            /// and in the same scope as the source.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(CyriBex.UI.KitNavigation), "Find")]
            private static void ScreenLink(Selectable source, Vector3 direction, ref Selectable __result)
            {
                if (Enabled && source.GetComponent<CharacterSelectRow>() != null && direction.x != 0f) { __result = null; return; }
                if (!Enabled || !StartControl(source.transform) || source.navigation.mode != UnityEngine.UI.Navigation.Mode.Explicit) return;
                Navigation navigation = source.navigation;
                Selectable next = direction.x < 0f ? navigation.selectOnLeft : direction.x > 0f ? navigation.selectOnRight : direction.y < 0f ? navigation.selectOnDown : navigation.selectOnUp;
                if (next != null && next != source && next.IsActive() && next.IsInteractable() && KitNavigation.Scope(next.transform) == KitNavigation.Scope(source.transform)) __result = next;
            }

            /// <summary>
            /// Opening the native start-game panel shows the character screen instead and refreshes
            /// its list.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "ShowStartGame")]
            private static void Combined(FejdStartup __instance)
            {
                if (!Enabled) return;
                __instance.m_startGamePanel.SetActive(false);
                __instance.m_characterSelectScreen.SetActive(true);
                __instance.m_selectCharacterPanel.SetActive(true);
                __instance.UpdateCharacterList();
            }
            /// <summary>
            /// Disabled runs the native call. An open kit window swallows it. When StartDialogs
            /// opens its own dialog, the native call is skipped. Otherwise the character screen's
            /// state and the create-world panel are recorded, the screen is hidden, and the native
            /// call runs; the postfix then opens the panel's hidden parents.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnWorldNew")]
            private static bool NewWorld(FejdStartup __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                // Cleared first so a value from an earlier call never leaks into this one.
                _kitNewWorld = false;
                if (!Enabled) return true;
                if (WindowInput.Active) { _kitNewWorld = true; return false; }
                CloseNewWorld();
                if (StartDialogs.NewWorld(__instance))
                {
                    _kitNewWorld = true;
                    MwLog.Debug("new world asked in the kit dialog; hidden parents of the game's panel: " + HiddenParents(__instance));
                    return false;
                }
                _newWorldScreen = __instance.m_characterSelectScreen;
                _newWorldScreenActive = _newWorldScreen.activeSelf;
                _newWorldPanel = __instance.m_createWorldPanel;
                __instance.m_characterSelectScreen.SetActive(false);
                return true;
            }
            /// <summary>
            /// If OnWorldNew throws, everything recorded so far is undone.
            /// </summary>
            [HarmonyFinalizer, HarmonyPatch(typeof(FejdStartup), "OnWorldNew")]
            private static void NewWorldFailed(Exception __exception)
            {
                if (__exception != null) CloseNewWorld();
            }
            /// <summary>
            /// Runs before the Combined postfix, so the new-world changes are undone before the
            /// character screen is shown again.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "ShowStartGame")]
            private static void NewWorldClosed() { CloseNewWorld(); }
            /// <summary>
            /// Walks from the create-world panel up to the menu. Each inactive ancestor is
            /// activated after its other active children are hidden, so only the panel's branch
            /// appears; both lists feed CloseNewWorld. The panel is then skinned as a window.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnWorldNew")]
            private static void NewWorldShown(FejdStartup __instance)
            {
                // The prefix kept the native dialog closed, so the flag is consumed and nothing is
                // opened.
                if (_kitNewWorld)
                {
                    _kitNewWorld = false;
                    return;
                }
                if (!Enabled || __instance.m_createWorldPanel == null) return;
                Transform child = __instance.m_createWorldPanel.transform, parent = child.parent;
                while (parent != null && parent != __instance.transform)
                {
                    if (!parent.gameObject.activeSelf)
                    {
                        foreach (Transform sibling in parent) if (sibling != child && sibling.gameObject.activeSelf)
                        {
                            sibling.gameObject.SetActive(false);
                            NewWorldHidden.Add(sibling.gameObject);
                        }
                        parent.gameObject.SetActive(true);
                        NewWorldOpened.Add(parent.gameObject);
                    }
                    child = parent; parent = parent.parent;
                }
                MwLog.Debug("new world dialog shown, hidden parents opened: " + NewWorldOpened.Count);
                SettingsSkin.Apply(__instance.m_createWorldPanel.transform, NativeSkinScope.Window);
            }
            /// <summary>
            /// The native manage-saves menu is skinned as a window when it opens.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnManageSaves")]
            private static void SavesOpened(FejdStartup __instance)
            {
                if (__instance.m_manageSavesMenu != null) SettingsSkin.Apply(__instance.m_manageSavesMenu.transform, NativeSkinScope.Window);
            }

            /// <summary>
            /// After the native remove handler runs, the kit's remove dialog is opened as well.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnCharacterRemove")]
            private static void RemoveAsked(FejdStartup __instance) { if (Enabled) StartDialogs.RemoveCharacter(__instance); }
            /// <summary>
            /// Removal goes ahead only when CharacterBackup.BeforeRemove returns true.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnButtonRemoveCharacterYes")]
            private static bool BackupBeforeRemove(FejdStartup __instance, bool __runOriginal = true) { return __runOriginal && CharacterBackup.BeforeRemove(__instance); }

            /// <summary>
            /// The native start runs when disabled or when the panel is hidden. It is refused while
            /// a kit window is open or a load blocks starting. A queued server join needs
            /// RequireCharacter to return a character; otherwise StartFlow.Enter returning true
            /// means it took over, so the native start is skipped.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnCharacterStart")]
            private static bool Enter(FejdStartup __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!Enabled || !__instance.m_selectCharacterPanel.activeInHierarchy) return true;
                if (WindowInput.Active) return false;
                if (!StartFlowRules.MayStart(__instance.IsInvoking("LoadMainSceneIfBackendSelected"))) return false;
                if (__instance.m_queuedJoinServer.IsValid) return StartWorldSelection.RequireCharacter(__instance) != null;
                return !StartFlow.Enter(__instance);
            }
            /// <summary>
            /// Joining a server is refused while a pending load blocks starting.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "JoinServer")]
            private static bool Joining(FejdStartup __instance, bool __runOriginal = true)
            {
                return __runOriginal && StartFlowRules.MayStart(__instance.IsInvoking("LoadMainSceneIfBackendSelected"));
            }
            /// <summary>
            /// Starting a world is refused under the same condition.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnWorldStart")]
            private static bool Starting(FejdStartup __instance, bool __runOriginal = true)
            {
                return __runOriginal && StartFlowRules.MayStart(__instance.IsInvoking("LoadMainSceneIfBackendSelected"));
            }

            /// <summary>
            /// World selection is reapplied before the native Update, and the screen's own Update
            /// runs after it.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "Update")]
            private static void KeepVisit(FejdStartup __instance)
            {
                if (Enabled) StartWorldSelection.Apply(__instance);
            }
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "Update")]
            private static void Tick(FejdStartup __instance) { Update(__instance); }
            /// <summary>
            /// After the native list refresh this re-sorts, syncs world selection unless a native
            /// step is running, marks the panel dirty and forgets a click on another profile. When
            /// focus was on a row rather than the search field, focus moves to the selected
            /// profile's row.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "UpdateCharacterList")]
            private static void Changed(FejdStartup __instance)
            {
                if (!Enabled) return;
                StartWorldSelection.CharactersChanged();
                Order(__instance);
                // While a load is pending, the character already handed over is kept instead of
                // reapplying the selection.
                if (!StartSelectionRules<PlayerProfile>.AllowStep(__instance.IsInvoking("LoadMainSceneIfBackendSelected"))) StartWorldSelection.KeepHandedCharacter(__instance);
                else if (_nativeStep == 0) StartWorldSelection.Apply(__instance);
                _dirty = true;
                if (__instance.m_profiles == null || __instance.m_profileIndex < 0 || __instance.m_profileIndex >= __instance.m_profiles.Count
                    || _click.Key != Key(__instance.m_profiles[__instance.m_profileIndex])) _click.Key = null;
                GameObject current = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
                bool searching = current != null && _search != null && current.transform.IsChildOf(_search.transform);
                if (current == null || !CharacterSelectRules.RowTakesFocus(current.GetComponent<CharacterSelectRow>() != null, searching)
                    || __instance.m_profiles == null || __instance.m_profileIndex < 0 || __instance.m_profileIndex >= __instance.m_profiles.Count) return;
                // The row window is pinned first, so the selected profile's row exists before it
                // is looked up.
                Show(__instance, true);
                PlayerProfile selected = __instance.m_profiles[__instance.m_profileIndex];
                CharacterSelectRow row = _rows.FirstOrDefault(r => r.Profile == selected);
                if (row != null && row.Button != null && row.gameObject != current) row.Button.Select();
            }
            /// <summary>
            /// Saves were changed in the native save manager, so the panel is closed now and
            /// rebuilt from the fresh list on the next Update.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "OnSavesModified")]
            private static void SavesChanged()
            {
                Close(); _dirty = true;
                StartFlow.ListsChanged();
            }
            /// <summary>
            /// Any world list refresh is passed on to the start flow.
            /// </summary>
            [HarmonyPostfix, HarmonyPatch(typeof(FejdStartup), "UpdateWorldList")]
            private static void WorldsChanged() { StartFlow.ListsChanged(); }
            /// <summary>
            /// The menu being destroyed tears down every change this screen made.
            /// </summary>
            [HarmonyPrefix, HarmonyPatch(typeof(FejdStartup), "OnDestroy")]
            private static void Destroy() { Reset(); }
            /// <summary>
            /// State carried from the gamepad prefix to its finalizer: whether the arrows were
            /// disabled and their earlier interactable values.
            /// </summary>
            private struct MoveState
            {
                internal bool Gated, Left, Right;
            }
        }
    }
}

namespace CyriBex.Core
{
    // Starts the chosen character on a left click or a submit on this button.
    internal sealed class EnterWorldPress : MonoBehaviour, IPointerClickHandler, ISubmitHandler
    {
        /// <summary>
        /// Menu and Button are assigned by Chosen right after the component is added.
        /// </summary>
        internal FejdStartup Menu;
        internal KitButton Button;

        /// <summary>
        /// Only the left mouse button starts.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) Enter();
        }

        /// <summary>
        /// Submit starts only when this button is the current selection and active, as decided by
        /// SubmitStarts.
        /// </summary>
        public void OnSubmit(BaseEventData e)
        {
            if (StartFlowNavigationRules.SubmitStarts((EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null) == gameObject, gameObject.activeInHierarchy)) Enter();
        }

        /// <summary>
        /// Starts only while the kit button is active and interactable and CanSelect allows it;
        /// OnCharacterStart then passes through the Enter prefix.
        /// </summary>
        void Enter()
        {
            if (Menu == null || Button == null || !Button.IsActive() || !Button.IsInteractable()) return;
            if (CharacterSelect.CanSelect(Menu)) Menu.OnCharacterStart();
        }
    }

    // One clickable character of the list. OnSelect is the cursor reaching a row: the figure
    // and the buttons follow, and the row is scrolled into view. Keyboard and gamepad drive the
    // list by selection, so selecting here also covers the character the controller walked onto,
    // not only the mouse.
    internal sealed class CharacterSelectRow : MonoBehaviour, IPointerClickHandler, ISelectHandler
    {
        /// <summary>
        /// Menu, Profile, List, Button and Index are assigned by MakeRow.
        /// </summary>
        internal FejdStartup Menu;
        internal PlayerProfile Profile;
        internal KitList List;
        internal KitButton Button;
        /// <summary>
        /// The row's position in the snapshot when built; BindWindow reuses the row only while this
        /// index still holds Profile.
        /// </summary>
        internal int Index;

        /// <summary>
        /// A left click goes through click memory with target 0, RowClick, so two quick clicks on
        /// the same character can start it.
        /// </summary>
        public void OnPointerClick(PointerEventData e)
        {
            if (e.button == PointerEventData.InputButton.Left) CharacterSelect.Select(Menu, Profile, true, 0);
        }

        /// <summary>
        /// After selecting and re-windowing, the canvases are updated so the row's bounds are
        /// current; the content then moves just enough to bring the row fully into view. Example: a
        /// row ending 20 units below the viewport's bottom moves the content up by 20.
        /// </summary>
        public void OnSelect(BaseEventData e)
        {
            CharacterSelect.Select(Menu, Profile, false, 0);
            CharacterSelect.Show(Menu, true);
            if (List == null) return;
            Canvas.ForceUpdateCanvases();
            ScrollRect scroll = List.GetComponent<ScrollRect>();
            Bounds row = RectTransformUtility.CalculateRelativeRectTransformBounds(scroll.viewport, transform);
            Rect view = scroll.viewport.rect;
            Vector2 position = scroll.content.anchoredPosition;
            if (row.min.y < view.yMin) position.y += view.yMin - row.min.y;
            else if (row.max.y > view.yMax) position.y -= row.max.y - view.yMax;
            scroll.content.anchoredPosition = position;
        }
    }

    // Hides the native character panel's visuals and buttons behind the kit panel. Every change is
    // recorded from the objects' current state, so Restore brings each original value back.
    internal sealed class CharacterSelectPresentation
    {
        /// <summary>
        /// Restore actions recorded as changes are made; SkinJournal.Restore runs them.
        /// </summary>
        readonly List<Action> _undo = new List<Action>();
        /// <summary>
        /// Native buttons outside the dialogs that Apply hid; NativeAction looks targets up here.
        /// </summary>
        readonly HashSet<Transform> _nativeActions = new HashSet<Transform>();
        /// <summary>
        /// The gamepad group whose default element was changed; with _defaultSaved, its original
        /// default is recorded once per Apply.
        /// </summary>
        UIGroupHandler _group;
        bool _defaultSaved;

        // Whether the target is one of the native buttons hidden by Apply.
        internal bool NativeAction(Transform target) { return target != null && _nativeActions.Contains(target); }

        // Everything outside the panel, the chosen object and the native remove/new character dialogs is
        // hidden. The dialogs' branches are moved to the end of their siblings so they draw above the panel.
        internal void Apply(FejdStartup menu, KitPanel panel, Transform chosen)
        {
            // The first undo step returns focus to what was selected before Apply, but only while
            // focus is still inside the kit panel at restore time.
            Transform root = menu.m_selectCharacterPanel.transform;
            GameObject focused = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            _undo.Add(delegate
            {
                if (EventSystem.current == null || panel == null) return;
                GameObject current = EventSystem.current.currentSelectedGameObject;
                if (current == null || !current.transform.IsChildOf(panel.transform)) return;
                EventSystem.current.SetSelectedGameObject(focused != null && focused.activeInHierarchy ? focused : null);
            });
            List<Transform> dialogs = new List<Transform>();
            if (menu.m_removeCharacterDialog != null) dialogs.Add(menu.m_removeCharacterDialog.transform);
            if (menu.m_newCharacterPanel != null) dialogs.Add(menu.m_newCharacterPanel.transform);
            // The panel and the chosen block count like dialogs, so their graphics and buttons are
            // left alone.
            List<Transform> scanned = new List<Transform>(dialogs) { panel.transform };
            if (chosen != null) scanned.Add(chosen);
            Func<Transform, bool> inDialog = delegate(Transform t) { return CharacterSelectRules.Inside(t, delegate(Transform x) { return x.parent; }, scanned); };
            foreach (Transform dialog in dialogs)
            {
                // Only the dialog's branch that sits beside the panel's own chain is moved, and
                // its sibling index is recorded first.
                Transform top = CharacterSelectRules.DialogBranch(dialog, panel.transform, delegate(Transform t) { return t.parent; });
                if (top == null) continue;
                int index = top.GetSiblingIndex();
                _undo.Add(delegate { if (top != null) top.SetSiblingIndex(index); });
                top.SetAsLastSibling();
            }

            // Native buttons outside the dialogs, the panel and the chosen block; these are the
            // actions hidden below.
            Button[] actions = root.GetComponentsInChildren<Button>(true).Where(delegate(Button b) { return !inDialog(b.transform); }).ToArray();
            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                Graphic graphic = graphics[i];
                // Graphics inside a native button are skipped here and hidden in the button loop,
                // which also records them.
                if (inDialog(graphic.transform) || graphic.transform.IsChildOf(panel.transform) || actions.Any(delegate(Button b){ return graphic.transform.IsChildOf(b.transform); })) continue;
                bool enabled = graphic.enabled;
                _undo.Add(delegate { if (graphic != null) graphic.enabled = enabled; });
                graphic.enabled = false;
            }
            foreach (Button button in actions)
            {
                _nativeActions.Add(button.transform);
                Navigation navigation = button.navigation;
                _undo.Add(delegate { if (button != null) button.navigation = navigation; });
                graphics = button.GetComponentsInChildren<Graphic>(true);
                for (int j = 0; j < graphics.Length; j++)
                {
                    Graphic graphic = graphics[j];
                    bool enabled = graphic.enabled;
                    _undo.Add(delegate { if (graphic != null) graphic.enabled = enabled; });
                    graphic.enabled = false;
                }
                // Navigation none keeps keyboard and gamepad movement from landing on a hidden
                // button.
                button.navigation = new Navigation { mode = Navigation.Mode.None };
            }
        }

        // Gamepad confirmation follows its owning UIGroupHandler. Redirecting that exact handler's
        // default keeps a hidden native button from remaining the remembered submit action.
        internal void Default(FejdStartup menu, GameObject first)
        {
            // Saves the group's original default once, then points it at the given object on each
            // call; without a group nothing is recorded or changed.
            if (first == null) return;
            if (!_defaultSaved)
            {
                UIGroupHandler group = menu.m_selectCharacterPanel.GetComponentInParent<UIGroupHandler>();
                if (group == null) return;
                GameObject previous = group.m_defaultElement;
                _defaultSaved = true;
                _group = group;
                _undo.Add(delegate { if (group != null) group.m_defaultElement = previous; });
            }
            if (_group != null) _group.m_defaultElement = first;
        }

        /// <summary>
        /// Runs the recorded undo steps and forgets the group and the hidden buttons, so a later
        /// Apply records afresh.
        /// </summary>
        internal void Restore() { SkinJournal.Restore(_undo); _group = null; _defaultSaved = false; _nativeActions.Clear(); }
    }

    // The rules behind the character window: ordering, clicks, layout, scrolling and searching.
    public static class CharacterSelectRules
    {
        /// <summary>
        /// Panel width in canvas units.
        /// </summary>
        public const float PanelWidth = 380f;
        /// <summary>
        /// Margin from the screen's right edge at the 1920-pixel reference width; PanelRight scales
        /// it with the screen width.
        /// </summary>
        public const float PanelMargin = 40f;
        /// <summary>
        /// Font size of the chosen character's name.
        /// </summary>
        public const float TitleSize = 40f;
        /// <summary>
        /// Height of the chosen block's bottom as a fraction of the screen height.
        /// </summary>
        public const float TitleFromBottom = 0.17f;
        /// <summary>
        /// Most real rows built at once in the windowed list.
        /// </summary>
        public const int RowWindow = 12;
        /// <summary>
        /// Height of each row; the spacer heights, scroll alignment and first-visible maths all
        /// assume it.
        /// </summary>
        public const float RowHeight = 60f;

        /// <summary>
        /// Returns a permutation of indexes, newest date first, with ties kept in original order.
        /// Example: [Jan, Mar, Mar, MinValue] gives [1, 2, 0, 3].
        /// </summary>
        public static int[] Sort(IReadOnlyList<DateTime> lastPlayed)
        {
            return Enumerable.Range(0, lastPlayed.Count).OrderByDescending(delegate(int i){ return lastPlayed[i]; }).ThenBy(delegate(int i){ return i; }).ToArray();
        }

        /// <summary>
        /// Finds where the old index moved in the permutation. Example: selected 0 with [1, 2, 0,
        /// 3] gives 2. A null permutation, a negative index or an index not found comes back
        /// unchanged.
        /// </summary>
        public static int IndexAfterSort(int selected, IReadOnlyList<int> newestFirst)
        {
            if (newestFirst == null || selected < 0) return selected;
            for (int i = 0; i < newestFirst.Count; i++) if (newestFirst[i] == selected) return i;
            return selected;
        }

        // Whether the node or one of its ancestors is among the roots.
        public static bool Inside<T>(T node, Func<T, T> parent, IEnumerable<T> roots) where T : class
        {
            // Null nodes, a null parent function or no non-null roots all give false.
            if (node == null || parent == null || roots == null) return false;
            HashSet<T> set = new HashSet<T>(roots.Where(delegate(T r){ return r != null; }));
            if (set.Count == 0) return false;
            for (T t = node; t != null; t = parent(t)) if (set.Contains(t)) return true;
            return false;
        }

        // The ancestor of the dialog whose parent lies on the content's own parent chain while it does
        // not; null when there is none.
        public static T DialogBranch<T>(T dialog, T content, Func<T, T> parent) where T : class
        {
            // Collects the content's ancestor chain, then walks up from the dialog to the first
            // node outside that chain whose parent is on it. Example: dialog Screen/Dialogs/Remove
            // and content Screen/Panel/Kit give Dialogs.
            HashSet<T> panel = new HashSet<T>();
            for (T t = content; t != null; t = parent(t)) panel.Add(t);
            for (T t = dialog; t != null; t = parent(t)) if (parent(t) != null && panel.Contains(parent(t)) && !panel.Contains(t)) return t;
            return null;
        }

        // The words whose key is not known yet.
        public static List<KeyValuePair<string, string>> MissingWords(Func<string, bool> has, IEnumerable<KeyValuePair<string, string>> words)
        {
            // Keeps the order of the given words.
            List<KeyValuePair<string, string>> missing = new List<KeyValuePair<string, string>>();
            foreach (KeyValuePair<string, string> word in words) if (!has(word.Key)) missing.Add(word);
            return missing;
        }

        // Whether a character can be started right now: setup must be finished and the setting on.
        public static bool Available(bool setupFinished, bool settingOn) { return setupFinished && settingOn; }

        // The native key when it is set and known, the own key otherwise.
        public static string LabelKey(Func<string, bool> has, string native, string own)
        {
            // Example: native "menu_unknown" known gives it; an empty or unknown native key gives
            // the own key.
            return string.IsNullOrEmpty(native) || !has(native) ? own : native;
        }

        // LastPlayed is DateTime.MinValue when the character has no save yet; the pane admits it is
        // unknown rather than showing a year in the distant past.
        public static string FormatPlayed(DateTime time, string unknown)
        {
            // Known times use the current culture's short date and short time joined by a space; a
            // null unknown text becomes empty.
            return time == DateTime.MinValue ? unknown ?? "" : time.ToShortDateString() + " " + time.ToShortTimeString();
        }

        // A second press on the same key within 0.35 seconds of the first.
        public static bool DoubleClick(string previous, double previousTime, string current, double now)
        {
            // The clock must not run backwards, and NaN or infinite times never count. Example:
            // 10.0 then 10.3 is a double click; 10.0 then 10.4 is not.
            return !string.IsNullOrEmpty(current) && current == previous &&
                !double.IsNaN(now) && !double.IsInfinity(now) && now >= previousTime && now - previousTime <= 0.35;
        }

        /// <summary>
        /// Press is the last press count handled, Key the last clicked profile, Time its time and
        /// Target the part that was clicked.
        /// </summary>
        public struct ClickMemory { public string Key; public double Time; public int Target; public int Press; }
        /// <summary>
        /// Ignored means the press was already handled or not positive, Chosen a plain selection,
        /// Start a double click that should enter.
        /// </summary>
        public enum ClickResult { Ignored, Chosen, Start }
        /// <summary>
        /// Click targets; only a second click on RowClick after a first on RowClick can start.
        /// </summary>
        public const int RowClick = 0;
        public const int NameClick = 1;
        public const int FigureClick = 2;

        /// <summary>
        /// A press handled once is ignored afterwards. A start clears the key, so a third quick
        /// click only selects again. Example: press 3 on K at 5.00 gives Chosen; press 4 on K at
        /// 5.20 gives Start; press 5 on K at 5.30 gives Chosen.
        /// </summary>
        public static ClickResult Click(ref ClickMemory memory, int press, string key, int target, double now)
        {
            if (press <= 0 || press == memory.Press) return ClickResult.Ignored;
            bool start = target == RowClick && target == memory.Target && DoubleClick(memory.Key, memory.Time, key, now);
            memory.Press = press;
            memory.Key = start ? null : key;
            memory.Time = now;
            memory.Target = target;
            return start ? ClickResult.Start : ClickResult.Chosen;
        }

        // The right edge of the panel: the margin is 40px at the reference width of 1920.
        public static float PanelRight(float screenWidth) { return screenWidth - PanelMargin * screenWidth / 1920f; }

        // The first name matching the query, searched from the selected one onward and wrapping
        // around; -1 when none matches.
        public static int Find(IReadOnlyList<string> names, string query, int selected)
        {
            // With no names or an inactive query the result is -1; an out-of-range selection
            // starts the search at 0.
            if (names == null || names.Count == 0 || !SearchRules.Active(query)) return -1;
            int start = selected >= 0 && selected < names.Count ? selected : 0;
            for (int step = 0; step < names.Count; step++)
            {
                // The modulo wraps the search around. Example: 5 names, start 3 visits 3, 4, 0, 1,
                // 2.
                int i = (start + step) % names.Count;
                if (SearchRules.Matches(names[i], query)) return i;
            }
            return -1;
        }

        // The number the pane reports. Zero when there is nothing to search over.
        public static int Hits(IReadOnlyList<string> names, string query)
        {
            // A null list gives zero without calling SearchRules.Count.
            return names == null ? 0 : SearchRules.Count(names, query);
        }

        // A row takes focus only when the focus is on a row and not on the search field.
        public static bool RowTakesFocus(bool focusIsRow, bool focusIsSearch) { return focusIsRow && !focusIsSearch; }

        // The summary row's one convention: source and played time joined, either one alone when the other is empty.
        public static string Chosen(string source, string played)
        {
            // Example: "Local" and "1/2/2024" give "Local · 1/2/2024"; empty source gives the
            // played text alone, or an empty string when that is null.
            if (string.IsNullOrEmpty(source)) return played ?? "";
            if (!string.IsNullOrEmpty(played)) return source + " · " + played;
            return source;
        }

        // The first row shown for a normalized scroll position, rounding down and never past the last row.
        public static int FirstVisible(int count, float normalized, float viewport, float row)
        {
            // A non-positive or NaN row height gives 0; a NaN or infinite position counts as the
            // top; the viewport is at least one row. Example: 40 rows of 60, viewport 300,
            // position 0.5: extent 2100, first = 0.5 × 2100 / 60 = 17.5, rounded down to 17.
            if (count <= 0 || !(row > 0f)) return 0;
            if (float.IsNaN(normalized) || float.IsInfinity(normalized)) normalized = 1f;
            if (normalized < 0f) normalized = 0f; else if (normalized > 1f) normalized = 1f;
            if (float.IsNaN(viewport) || viewport < row) viewport = row;
            float extent = count * row - viewport;
            if (extent <= 0f) return 0;
            int first = (int)((1f - normalized) * extent / row);
            if (first < 0) return 0;
            return first < count ? first : count - 1;
        }

        // The first row of the built window. The window follows the scroll position, and when pinned
        // also keeps the selected row inside it.
        public static int WindowStart(int count, int window, int selected, int scrolled, bool pinSelection)
        {
            // Example: 40 rows, window 12, selected 20, scrolled 20, pinned: start 20 holds the
            // selection, then the edge rule steps it back to 19, giving window 19..31. Unpinned,
            // start stays at 20.
            if (count <= 0) return 0;
            if (window < 1) window = 1;
            if (count <= window) return 0;
            int last = count - window;
            if (scrolled < 0) scrolled = 0; else if (scrolled > last) scrolled = last;
            int start = scrolled;
            if (pinSelection && selected >= 0 && selected < count)
            {
                // Only a pinned selection pulls the window along.
                if (selected < start) start = selected;
                else if (selected >= start + window) start = selected - window + 1;
            }
            if (start < 0) start = 0; else if (start > last) start = last;
            // The clamps below run again because the edge step can move the window past either
            // end.
            if (pinSelection && selected >= 0 && selected < count)
            {
                // A selection on the window's edge steps the window by one, so the next row stays visible.
                if (selected == start + window - 1 && start < last) start++;
                else if (selected == start && start > 0) start--;
                // The selection is kept inside the window even after the edge step.
                if (selected < start) start = selected;
                if (selected >= start + window) start = selected - window + 1;
                if (start < 0) start = 0; else if (start > last) start = last;
            }
            return start;
        }

        // The selection's index within the window from..to, or -1 when the window does not hold it.
        public static int FocusRow(int selected, int from, int to)
        {
            // Example: selected 20 in window 19..31 gives 1; selected 31 gives -1.
            return selected < 0 || from < 0 || selected < from || selected >= to ? -1 : selected - from;
        }

        // The next row in the given direction, clamped at both ends; the first or last row when
        // nothing is selected.
        public static int Neighbor(int count, int index, int direction)
        {
            // Example: count 5, index 4 moving down stays 4; index -1 moving up gives the last
            // row, 4; an empty list gives -1.
            if (count <= 0) return -1;
            if (index < 0 || index >= count) return direction >= 0 ? 0 : count - 1;
            return Math.Max(0, Math.Min(count - 1, index + Math.Sign(direction)));
        }
    }

    /// <summary>
    /// Optional teleport hooks: both delegates start null, and travel is offered only when the
    /// cheats module is loaded and both are set.
    /// </summary>
    public static class CheatTravel
    {
        public static Func<bool> Allowed;
        public static Func<Vector3, bool> Teleport;

        /// <summary>
        /// Allowed is asked on every read, so its answer can change between calls.
        /// </summary>
        public static bool Available { get { return ModuleLife.Loaded("cheats") && Teleport != null && Allowed != null && Allowed.Invoke(); } }

        /// <summary>
        /// Teleport is not called when travel is unavailable; the result is then false.
        /// </summary>
        public static bool GoHere(Vector3 position) { return Available && Teleport(position); }
    }
}
