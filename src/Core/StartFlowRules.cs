using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    public sealed class StartFlowDialogRules
    {
        public bool Pending { get; private set; } = true;
        public bool Accept(bool enabled)
        {
            // A disabled accept leaves the dialog pending, so a later enabled accept can still
            // succeed. Only the first answer of either kind counts.
            if (!Pending || !enabled) return false;
            Pending = false;
            return true;
        }
        public bool Cancel()
        {
            if (!Pending) return false;
            Pending = false;
            return true;
        }
    }

    public static class StartFlowNavigationRules
    {
        public static T Scope<T>(T target, T previous, T screen, bool modal, Func<T, bool> belongs) where T : class
        {
            // While a dialog is modal, or no screen is known, focus stays where it was.
            return !modal && screen != null && belongs(target) ? screen : previous;
        }
        public static bool NativeStart(bool modal, bool kitFocus, bool characterRow)
        {
            return !modal && (!kitFocus || characterRow);
        }
        public static bool SubmitStarts(bool selected, bool shown)
        {
            return selected && shown;
        }
        public static bool NativeAction(bool enabled, bool modal)
        {
            return !enabled || !modal;
        }
        public static bool NativeMove(bool enabled, bool modal, bool navigatingScreen, bool characterRow = false)
        {
            // A disabled menu always leaves movement to native. The character row gets native
            // movement even under a modal.
            return !enabled || ((!modal && !navigatingScreen) || characterRow);
        }
        public static bool SubmitBinding(string padBinding, int keyCode)
        {
            // Either the pad binding or either of the two key codes submits.
            return padBinding == "JoyButtonA" || keyCode == 13 || keyCode == 271;
        }
    }

    /// <summary>
    /// The panel keeps its natural height inside a frame that takes its
    /// place under its parent. The frame clips the panel with a RectMask2D
    /// and scrolls it vertically with a ScrollRect, so a panel taller than
    /// the height it is given stays reachable.
    /// </summary>
    internal sealed class StartFlowPanelViewport : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// The node the layout places. Null until the first fit. Children
        /// the menu finds under a parent must stay under THIS, or a rebuild
        /// of a list reparents them somewhere the clip cannot reach and they
        /// draw through the banner again.
        /// </summary>
        internal UnityEngine.RectTransform Frame { get; private set; }
        /// <summary>
        /// Before the first fit the panel's own parent is the answer. After it, the frame's parent.
        /// </summary>
        internal UnityEngine.Transform Parent { get { return Frame != null ? Frame.parent : transform.parent; } }

        /// <summary>
        /// The first call builds the frame once. Every later call only resizes it.
        /// </summary>
        internal void Fit(float height)
        {
            var panel = (UnityEngine.RectTransform)transform;
            if (Frame == null)
            {
                var obj = new UnityEngine.GameObject("CyriBex.StartPanelViewport",
                    typeof(UnityEngine.RectTransform));
                Frame = (UnityEngine.RectTransform)obj.transform;
                Frame.SetParent(panel.parent, false);
                // Taking the panel's sibling index keeps the frame in the panel's old place in the
                // draw and layout order.
                Frame.SetSiblingIndex(panel.GetSiblingIndex());
                Frame.anchorMin = panel.anchorMin;
                Frame.anchorMax = panel.anchorMax;
                Frame.pivot = panel.pivot;
                Frame.anchoredPosition = panel.anchoredPosition;

                // Outside the parent's vertical layout, which otherwise
                // counts the viewport into its height and fights its own clip.
                var self = obj.AddComponent<UnityEngine.UI.LayoutElement>();
                self.ignoreLayout = true;
                // Clipping is a mask, not a visual, so ScrollRect is still
                // satisfied.
                obj.AddComponent<UnityEngine.UI.RectMask2D>();

                var scroll = obj.AddComponent<UnityEngine.UI.ScrollRect>();
                scroll.horizontal = false;
                scroll.vertical = true;
                scroll.movementType = UnityEngine.UI.ScrollRect.MovementType.Clamped;
                scroll.scrollSensitivity = Theme.ControlHeight;

                panel.SetParent(Frame, false);
                // Anchoring content to the top-left at zero makes the scroll start at the top of
                // the panel.
                panel.anchorMin = panel.anchorMax = panel.pivot = new UnityEngine.Vector2(0f, 1f);
                panel.anchoredPosition = UnityEngine.Vector2.zero;
                scroll.viewport = Frame;
                scroll.content = panel;
            }
            // The width follows the panel's preferred width, and only the height is imposed.
            Frame.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Horizontal,
                UnityEngine.UI.LayoutUtility.GetPreferredWidth(panel));
            Frame.SetSizeWithCurrentAnchors(UnityEngine.RectTransform.Axis.Vertical, height);
        }

        private void OnDestroy()
        {
            // The panel sits under the frame, so the frame is destroyed with it rather than left
            // as an empty clip.
            if (Frame != null) Destroy(Frame.gameObject);
        }
    }

    /// <summary>
    /// Removal is asynchronous: the prompt is recognised by everything needed to
    /// tell two copies apart, and a later answer to one request can never answer
    /// for another copy or another request.
    /// </summary>
    public sealed class StartFlowRemovalRules<T> where T : class
    {
        private int _request;
        private string _file;
        private int _source;
        private T _identity;

        public int Ask(T identity, string file, int source)
        {
            _identity = identity;
            _file = file;
            _source = source;
            // Each prompt gets a fresh token. Asking again makes every earlier token stale, so
            // only the latest prompt can be answered.
            return ++_request;
        }

        public void Cancel()
        {
            // Bumping the counter invalidates any outstanding token. The file and source stay
            // behind, but the null identity alone blocks Accept.
            _request++;
            _identity = null;
        }

        public int Accept(int request, IReadOnlyList<T> entries, Func<T, string> file,
            Func<T, int> source, int? primarySource)
        {
            // A stale or cancelled token fails here before anything is consumed. Past this check
            // the request is consumed even if the match below fails, so a second answer to the
            // same prompt always returns -1.
            if (request != _request || _identity == null) return -1;
            var identity = _identity;
            Cancel();
            // A null primarySource never equals the recorded source, so an answer with no primary
            // copy is refused.
            if (string.IsNullOrEmpty(_file) || primarySource != _source || entries == null) return -1;
            // The match needs the same object, the same file and the same source, so a rebuilt
            // entry with an identical file still does not count.
            for (int i = 0; i < entries.Count; i++)
                if (ReferenceEquals(entries[i], identity) && file(entries[i]) == _file &&
                    source(entries[i]) == _source)
                    return i;
            return -1;
        }
    }

    public static class StartFlowRules
    {
        public const float PanelTop = 40f;
        public const float BackInset = 40f, BackGap = 16f, MinList = 130f, MaxShare = 0.6f, FitSeconds = 0.1f;
        // A world is enterable only when it has something to start from:
        // the native character means the game will not take the menu's word
        // for it, a queued account wait is already local.
        public static bool CanEnter(bool servers, bool validServer,
            bool nativeWorldAllowed, bool hasWorld = true, bool queuedJoin = false)
        {
            // A queued join is always enterable. Otherwise the Servers tab looks only at the
            // server, and the Worlds tab needs both a world and native permission.
            return queuedJoin || (servers ? validServer : hasWorld && nativeWorldAllowed);
        }
        public static string WorldDetail(string seed, string error, string modifiers)
        {
            // A save error replaces the seed line rather than sitting beside it. Modifiers are
            // appended to either one.
            var detail = string.IsNullOrEmpty(error)
                ? Lang.T("core.seed_line", "Seed: {0}", seed)
                : Lang.T("core.save_error", "Save error: {0}", error);
            return string.IsNullOrEmpty(modifiers) ? detail : detail + " | " + modifiers;
        }
        public static bool MayStart(bool mainSceneLoadPending)
        {
            // The native FejdStartup will not accept a second pick into a pending
            // load. This preflight decides who owns the Start action before we
            // commit character, join code, addition resolution, or background work.
            return !mainSceneLoadPending;
        }
        public static T KeepHandedWorld<T>(bool loading, T handed, T resolved, IList<T> list,
            Func<T, T, bool> same)
        {
            // Outside a load, or with nothing handed, the refresh result always wins.
            if (!loading || handed == null || same == null) return resolved;
            if (resolved != null && same(handed, resolved)) return resolved;
            if (list != null)
            {
                foreach (var item in list)
                    if (item != null && same(handed, item)) return item;
                // The handed world is appended to the caller's list when the refresh no longer
                // contains it, so the list keeps showing the file the game is reading. With a null
                // list it is returned without being added.
                list.Add(handed);
            }
            return handed;
        }
        // The subtitle and the Back row share the top band with the
        // panel. Every fit reads them so the panel can never be laid
        // over the Back button.
        public static float PanelBottom(float backHeight)
        {
            // Non-positive and NaN Back heights add nothing. A Back row of 30 gives 40 + 30 + 16 =
            // 86.
            return PanelTop + (backHeight > 0f ? backHeight : 0f) + BackGap;
        }
        public static float PanelLimit(float screen, float bottom)
        {
            // NaN or infinite screen heights collapse the panel to zero rather than spreading NaN
            // into the layout.
            if (float.IsNaN(screen) || float.IsInfinity(screen)) return 0f;
            // The panel never exceeds 60% of the screen and never goes below zero. For example, a
            // screen of 1000 with bottom 86 gives min(874, 600) = 600.
            return Math.Max(0f, Math.Min(screen - PanelTop - bottom, screen * MaxShare));
        }
        public static float ListHeight(float screen, float chrome, float content,
            float bottom, float min = MinList)
        {
            // A zero, negative or NaN minimum falls back to MinList.
            if (!(min > 0f)) min = MinList;
            // Short content is raised to the minimum, then everything is capped by the room left
            // after chrome. With screen 1000, bottom 86 and chrome 200, content 50 gives 130 and
            // content 500 gives 400.
            return Math.Min(Math.Max(0f, PanelLimit(screen, bottom) - chrome),
                content > min ? content : min);
        }
        /// <summary>
        /// The floor a list may be shrunk to before queries scroll to its
        /// selection: a few rows, never more than the natural height.
        /// </summary>
        public static float ListFloor(float content)
        {
            // Clamped to 60..130, with NaN mapped to 130. For example, content 40 gives 60,
            // content 100 gives 100 and content 200 gives 130.
            return float.IsNaN(content) ? MinList : Math.Max(60f, Math.Min(MinList, content));
        }
        /// <summary>
        /// Runs once per change, then one settle pass a tenth of a second
        /// later. A single deferred pass measures the previous frame's
        /// height whenever the user is typing on one frame per keystroke.
        /// </summary>
        public static bool FitDue(float left, bool changed)
        {
            return changed || left > 0f;
        }
        public static float FitLeft(float left, bool changed, float dt)
        {
            // Any change restarts the full tenth of a second. A negative dt never extends the
            // wait. For example, 0.1 minus a 0.016 frame leaves 0.084.
            return changed ? FitSeconds : Math.Max(0f, left - Math.Max(0f, dt));
        }
        public static float PanelHeight(float screen, float chrome, float list, float bottom)
        {
            // A negative chrome-plus-list sum is clamped to zero before the cap.
            return Math.Min(PanelLimit(screen, bottom), Math.Max(0f, chrome + list));
        }
        public static bool NeedsPanelScroll(float screen, float chrome, float bottom)
        {
            // 60 is the same lowest height ListFloor allows a list, so scrolling starts when even
            // that no longer fits beside the chrome.
            return PanelLimit(screen, bottom) - chrome < 60f;
        }
        public static bool CanFavourite(bool selected, bool favourite)
        {
            return selected && !favourite;
        }
        public static bool CanForget(bool selected, bool favourite, bool recent = false)
        {
            // Only a favourite or recent server can be forgotten.
            return selected && (favourite || recent);
        }
        // The Servers footer beside its connection code. Favourite and
        // Forget join it only on their own tab, and that tab -- not this
        // one -- is what balances the number against the strip above.
        public static float ServerFootWidth(float addLabel, float refreshLabel)
        {
            // Two labelled compact buttons, plus four compact buttons measured with no label
            // width, plus a fixed 30.
            return CyriBex.UI.ButtonMath.Width(CyriBex.UI.ButtonSize.Compact, false, addLabel, false)
                + CyriBex.UI.ButtonMath.Width(CyriBex.UI.ButtonSize.Compact, false, refreshLabel, false)
                + 4 * CyriBex.UI.ButtonMath.Width(CyriBex.UI.ButtonSize.Compact, true, 0f, true)
                + 30f;
        }
        public static bool CanRefresh(double secondsSinceRefresh)
        {
            // Written as a negated comparison so that NaN allows a refresh. Exactly one second, or
            // less, refuses it.
            return !(secondsSinceRefresh <= 1d);
        }
        public static int VisibleSelection<T>(T chosen, IEnumerable<T> shown)
        {
            int i = 0;
            foreach (var item in shown)
            {
                // Uses default equality and the first match. A choice filtered out of view gives
                // -1.
                if (EqualityComparer<T>.Default.Equals(chosen, item)) return i;
                i++;
            }
            return -1;
        }
        public static string ServerSignature(string identity, string name,
            long players, long limit, bool online)
        {
            identity = identity ?? "";
            name = name ?? "";
            // Identity length is encoded before the value. It also identifies any
            // server ID that contains the separator or resembles another fixed slot.
            return identity.Length + ":" + identity + name.Length + ":" + name + ":" + players + ":" + limit + ":" + online;
        }
        public static bool NewWorldReady(string name)
        {
            // Accepts 5 to 20 ASCII letters and digits only, so spaces and accented letters make a
            // name not ready.
            if (name == null || name.Length < 5 || name.Length > 20) return false;
            return name.All(c =>
                (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9'));
        }
        public static bool SameWorld(string file, int source, string otherFile, int otherSource)
        {
            // A null file never matches, not even another null, so an unset identity cannot select
            // anything.
            return file != null && file == otherFile && source == otherSource;
        }
        public static int LastWorld(IReadOnlyList<string> names, string savedName)
        {
            // The first exact match wins. An unknown name falls back to the first world, and an
            // empty list gives -1.
            for (int i = 0; i < names.Count; i++) if (names[i] == savedName) return i;
            return names.Count > 0 ? 0 : -1;
        }
        public static int[] Filter(IReadOnlyList<string> names, string query)
        {
            // Returns original indices sorted by name, ignoring case under the current culture.
            // Equal names keep their original order, so the result is stable between calls.
            return Enumerable.Range(0, names.Count)
                .Where(i => UI.SearchRules.Matches(names[i], query))
                .OrderBy(i => names[i], StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(i => i).ToArray();
        }
        public static string Tab(string requested, string previous)
        {
            // An unknown tab keeps Servers only when that was the previous tab. Everything else
            // lands on Worlds.
            return requested == "servers" || requested == "worlds" ? requested
                : previous == "servers" ? previous : "worlds";
        }
        public static string Preset(string label)
        {
            return ModifierRules.Preset(label);
        }
        public static string WorldName(string name, string file)
        {
            // The file is shown only when it differs from the name. For example, "Home" stored as
            // "home2" shows as "Home (home2)".
            return string.IsNullOrEmpty(file) || name == file ? name : name + " (" + file + ")";
        }
    }

    /// <summary>
    /// The identity the menu's selection held before the last
    /// refresh rebuilt its list. Names name identity only once
    /// they are unique under the ignore-case title comparer the
    /// native refresh reorders with -- otherwise they are only a
    /// display handle.
    /// </summary>
    public sealed class StartSaveIdentity
    {
        public string File;
        public int Source;
        [Newtonsoft.Json.JsonIgnore]
        public bool Valid { get { return !string.IsNullOrEmpty(File) && (Source == 2 || Source == 4 || Source == 8); } }
    }

    /// <summary>
    /// Persisted last-chosen world and character. Neither is authority:
    /// each is matched against the current discovery before use and the
    /// choice falls back to the native behaviour when the file is gone.
    /// A corrupt record reads as absent, so a damaged memory can never
    /// block the game from selecting anything at all.
    /// </summary>
    public sealed class StartSelectionMemory
    {
        /// <summary>
        /// A record without a Version field fails deserialization instead of defaulting to 1.
        /// </summary>
        [Newtonsoft.Json.JsonProperty(Required = Newtonsoft.Json.Required.Always)]
        public int Version = 1;
        public StartSaveIdentity World;
        public StartSaveIdentity Character;
        public string ToJson() { return Newtonsoft.Json.JsonConvert.SerializeObject(this); }
        public static StartSelectionMemory FromJson(string json)
        {
            var memory = Newtonsoft.Json.JsonConvert.DeserializeObject<StartSelectionMemory>(json);
            // The file is local and player editable. A valid remembered choice is null or
            // has both identity parts; anything else is damage, not a choice to reinterpret.
            if (memory == null || memory.Version != 1 ||
                (memory.World != null && !memory.World.Valid) ||
                (memory.Character != null && !memory.Character.Valid))
                throw new FormatException("Invalid start selection memory");
            return memory;
        }
    }

    /// <summary>
    /// Remembered selections must survive async discovery refreshes,
    /// character round trips, and detachment of the vanilla widget's
    /// always-selected row highlight. No UI dependency.
    /// </summary>
    public sealed class StartSelectionRules<T> where T : class
    {
        public struct State
        {
            public string File;
            public int Source;
            public bool Opened;
            public bool Shown;
            public bool Picked;
            public string Automatic;
        }

        public readonly struct MenuReturn
        {
            public readonly bool ShowScreen, ShowPanel, RestoreFocus, ShowRefusal, ResetJoin, FadeIn;
            public MenuReturn(bool showScreen, bool showPanel, bool restoreFocus,
                bool showRefusal, bool resetJoin, bool fadeIn)
            {
                ShowScreen = showScreen;
                ShowPanel = showPanel;
                RestoreFocus = restoreFocus;
                ShowRefusal = showRefusal;
                ResetJoin = resetJoin;
                FadeIn = fadeIn;
            }
        }

        /// <summary>
        /// The row and the character figure identify one handed profile. Only
        /// the figure reaches the native detail block, whose refresh begins by
        /// destroying the selected row's highlight.
        /// </summary>
        public struct Face
        {
            public T Name;
            public T Row;
            public T Figure;
            public T Handed;
        }

        /// <summary>
        /// Same save identity is the same load file; sources keep duplicate
        /// legacy copies distinct, with no data-folder distinction anymore.
        /// </summary>
        public readonly struct SaveCopy
        {
            public readonly int Source;
            public readonly int Kind;
            public readonly bool Primary;
            public SaveCopy(int source, int kind, bool primary) { Source = source; Kind = kind; Primary = primary; }
        }

        private readonly Func<T, string> _file;
        private readonly Func<T, string> _display;
        private readonly Func<T, int> _source;
        private State _state;
        /// <summary>
        /// Only the remembered identity moves the cached Selected index. The
        /// allocation revision can change while the list is detached and the
        /// caller restores the exact same object for both widgets.
        /// </summary>
        private IReadOnlyList<T> _selectedEntries;
        private string _selectedFile;
        private int _selectedSource;
        private int _selectedCount = -1;
        private int _selectedIndex = -1;
        private T _selectedItem;

        public StartSelectionRules(Func<T, string> file, Func<T, int> source, Func<T, string> display)
        {
            _file = file;
            _source = source;
            _display = display;
        }

        public State Capture() { return _state; }
        /// <summary>
        /// Restoring can roll back the held file or source, so the cached index must be dropped as
        /// well.
        /// </summary>
        public void Restore(State state) { _state = state; _selectedEntries = null; _selectedCount = -1; }
        public void Invalidate() { _selectedEntries = null; _selectedCount = -1; }

        /// <summary>
        /// A search box holds text between two lists, so its match set is
        /// recomputed by each and the pick index follows each one's own
        /// array. The chosen point is carried over rather than rediscovered
        /// by name: two copies sharing a name are one choice for that name
        /// across a change of source, and a name taken away must not quietly
        /// reassign the pick to something that merely shares it.
        /// </summary>
        public static IReadOnlyList<int> KeepChoiceVisible(IReadOnlyList<T> entries,
            IEnumerable<int> filtered, T chosen)
        {
            var list = new List<int>(filtered);
            // A chosen entry hidden by the filter is appended at the end, found by reference and
            // only once, so it stays visible without changing the order of the matches.
            for (int i = 0; chosen != null && i < entries.Count; ++i)
                if (ReferenceEquals(entries[i], chosen) && !list.Contains(i))
                {
                    list.Add(i);
                    break;
                }
            return list;
        }

        /// <summary>
        /// Reopen with the last playable pair, matched exactly by load file and
        /// source. The selection is loaded even when the target is absent: a
        /// refusal that cannot name the remembered file names nothing.
        /// </summary>
        public void Open(StartSaveIdentity remembered, bool allowFallback = true)
        {
            _state = new State
            {
                File = remembered?.File,
                Source = remembered?.Source ?? 0,
                Opened = !allowFallback,
            };
            _selectedEntries = null;
            _selectedCount = -1;
        }

        public void Choose(T choice)
        {
            if (choice == null) return;
            _state.File = _file(choice);
            _state.Source = _source(choice);
            _selectedEntries = null;
            _selectedCount = -1;
        }

        public void Pick(T choice)
        {
            Choose(choice);
            // Picked stops Resolve from recording an automatic choice and lets a rebuild bypass
            // the native filename.
            if (choice != null) _state.Picked = true;
        }

        /// <summary>
        /// The entry the held selection names in the entries handed down. Every
        /// native list this reads is provider-owned or built under an exclusive
        /// render gate, so the resolved index stays current until a real change
        /// moves one of those two inputs; the cached answer afterwards is the
        /// native answer, made once per change rather than per call.
        /// </summary>
        public T Selected(IReadOnlyList<T> entries)
        {
            if (entries == null) return null;
            // Reference equality catches a different published array; count covers an
            // in-place mutation. Restore must invalidate whenever it rolls either back.
            if (entries != _selectedEntries || entries.Count != _selectedCount ||
                _state.File != _selectedFile || _state.Source != _selectedSource ||
                (_selectedIndex >= 0 && !ReferenceEquals(entries[_selectedIndex], _selectedItem)))
            {
                _selectedEntries = entries;
                _selectedCount = entries.Count;
                _selectedFile = _state.File;
                _selectedSource = _state.Source;
                _selectedIndex = -1;
                for (int i = 0; i < entries.Count; ++i)
                    if (StartFlowRules.SameWorld(_state.File, _state.Source,
                        _file(entries[i]), _source(entries[i])))
                    {
                        _selectedIndex = i;
                        break;
                    }
                _selectedItem = _selectedIndex < 0 ? null : entries[_selectedIndex];
            }
            return _selectedIndex < 0 ? null : entries[_selectedIndex];
        }

        /// <summary>
        /// Index of the held selection in the entries handed down, or -1 when
        /// it is not among them. The value any delegate wired to the widget
        /// sees is always read as zero, so this reads the true index from the
        /// same cache <see cref="Selected"/> keeps.
        /// </summary>
        public int AppliedIndex(IReadOnlyList<T> entries)
        {
            return Selected(entries) != null ? _selectedIndex : -1;
        }

        public Face Present(IReadOnlyList<T> entries, int index)
        {
            var selected = Selected(entries);
            var row = entries != null && index >= 0 && index < entries.Count ? entries[index] : null;
            // Row and Figure are set only when the row at index is the same save as the selection.
            // Otherwise both stay null while Name and Handed still carry the selection.
            var figure = selected != null && Same(selected, row) ? row : null;
            return new Face { Name = selected, Row = figure, Figure = figure, Handed = selected };
        }

        /// <summary>
        /// A confirmed entry that a menu handoff chose from held memory is the
        /// choice; one that disappeared is not.
        /// </summary>
        public T ResolveStart(T held, ref IReadOnlyList<T> entries,
            Func<IReadOnlyList<T>> reread)
        {
            if (held == null) return null;
            // The held entry becomes the state even when the reread loses it, and the caller then
            // gets null.
            Choose(held);
            var resolved = Resolve(ref entries, reread);
            return Same(held, resolved) ? resolved : null;
        }

        /// <summary>
        /// After a confirmed removal that resolves to nothing: the entry the
        /// verification read before its delegate ran, surviving it, when the
        /// held identity points at nothing left. Only ever called with a
        /// verified removal and a named file that went with it, so a refresh
        /// racing the removal cannot replace the held choice with the
        /// neighbour.
        /// </summary>
        public static bool AdoptNeighbor(bool removalVerified, bool identityAbsent, bool fileGone)
        {
            return removalVerified && identityAbsent && fileGone;
        }

        /// <summary>
        /// Vanilla DeleteListEntries never adopts whatever rides in as the previous
        /// frame's SelectedIndex when it removes the tracked copy: the selection
        /// falls to whatever slid under the removed position, or to none at all
        /// once that list is empty. Against a handed-in selection whose file is
        /// gone, the handoff reads the menu's still-selected copy or offers
        /// nothing. The adoption waits for the delegate to prove the removal
        /// (<see cref="StartFlowRemovalRules{T}"/>), because a refresh already in
        /// flight can re-emit exactly this state with nothing removed, and this
        /// runs before any such refresh is ruled stale.
        /// </summary>
        /// <remarks>
        /// A delegate observing an empty discovery is a valid different-installation
        /// refresh, not the deletion neighbour. Adopt it by the file captured by the
        /// consented deletion, never by first-row position.
        /// </remarks>
        public T OnListRefreshed(ref IReadOnlyList<T> entries,
            Func<IReadOnlyList<T>> reread, bool removalVerified,
            bool fileGone, T neighbor, int removedAt)
        {
            var resolved = Resolve(ref entries, reread);
            // Neighbour adoption needs all three conditions. A refresh that still finds the held
            // save, or one without a verified removal of a gone file, returns the plain result.
            if (resolved != null ||
                !AdoptNeighbor(removalVerified, resolved == null && _state.File != null, fileGone))
                return resolved;
            // The neighbour captured before the removal wins by identity. The list position is
            // only the last resort.
            if (neighbor != null && entries != null)
                foreach (var world in entries)
                    if (Same(world, neighbor)) { Pick(world); return world; }
            return TakeNeighbor(entries, removedAt);
        }

        /// <summary>
        /// Adopts the world that now occupies the removed world's old position,
        /// which is what the native fallback selects when its removal of the
        /// tracked copy falls through a null entry; the memory would otherwise
        /// hand the gone file back to the next open. The adopted world is picked,
        /// so an identity rescue that still finds it keeps it.
        /// </summary>
        public T TakeNeighbor(IReadOnlyList<T> remaining, int removedAt)
        {
            // With nothing left, the held identity is cleared so the next open does not hand back
            // the removed file.
            if (remaining == null || remaining.Count == 0)
            {
                _state.File = null;
                _state.Source = 0;
                return null;
            }
            // The removed position is clamped into the remaining list. For example, removedAt 5
            // with 3 entries left adopts index 2, and a negative index adopts 0.
            int at = removedAt < 0 ? 0 : removedAt >= remaining.Count ? remaining.Count - 1 : removedAt;
            Pick(remaining[at]);
            return remaining[at];
        }

        /// <summary>
        /// A pick adopted from a surface instead of a row delegate, such as a
        /// world created and launched directly, which shows no list first.
        /// </summary>
        public void Adopt(T held, bool shown = false)
        {
            // Shown is set from the flag even when there is nothing to adopt.
            if (shown) _state.Shown = true;
            if (held == null) return;
            Choose(held);
            _state.Opened = _state.Shown = true;
        }

        /// <summary>
        /// Why the picked world cannot be the one the game starts, or null when it
        /// can. <see cref="MenuStartHandoff"/> publishes and consumes the pair one
        /// native call apart, so this runs on exactly one inside that call and a
        /// null answer proves the game is about to take both the world and the
        /// character the menu holds rather than asking.
        /// The character is matched as well as the world: a native profile pick
        /// sharing the chosen world's file stem would otherwise pass a file-only
        /// check with the wrong character.
        /// </summary>
        public static string StartRefusal(string heldWorld, bool worldFound,
            string heldCharacter, int heldSource, string handedCharacter, int handedSource)
        {
            // The world checks run before the character checks, so a missing world is reported
            // even when the character is also wrong.
            if (heldWorld == null) return "no world is chosen";
            // A copy that went away between refreshes would otherwise hand the game
            // the file the menu is refusing, with nothing refusing it after the start.
            if (!worldFound)
                return "the chosen world " + heldWorld + " is no longer listed as the same save";
            if (heldCharacter == null) return "no character is chosen";
            // The character is compared by both file and source. A null held file never matches.
            if (!StartFlowRules.SameWorld(heldCharacter, heldSource, handedCharacter, handedSource))
                return "the game was handed character " + (handedCharacter ?? "none") +
                    ", the menu holds " + heldCharacter;
            return null;
        }

        public bool Same(T a, T b)
        {
            return a != null && b != null &&
                StartFlowRules.SameWorld(_file(a), _source(a), _file(b), _source(b));
        }

        /// <summary>
        /// Return from character creation. The screen comes back untouched,
        /// focus goes to the world list -- deliberately not to whatever keeps
        /// a hidden native widget selected -- and the banner says why it sat
        /// idle, once the dismiss has finished so the fade cannot hide it.
        /// </summary>
        public static MenuReturn CharacterMenu(bool screenHidden, bool joinStarted, bool loadPending, bool hasLine)
        {
            bool vetoed = screenHidden && joinStarted;
            // Screen, panel and focus always come back. The refusal line appears only when there
            // is one, and the fade is also used for a join vetoed while the screen was hidden.
            return new MenuReturn(true, true, true, hasLine, joinStarted, loadPending || vetoed);
        }

        public static bool AllowStep(bool loadPending)
        {
            // Arrow keys and d-pad belong to the native widget while the game loads.
            // Stepping the menu lists in that state changed what Start consumed.
            return !loadPending;
        }

        /// <summary>
        /// The new selection, or the old one when the move is not allowed.
        /// </summary>
        public static int Step(bool loadPending, int index, int direction, int count)
        {
            // No wrapping: a step past either end keeps the current index, as does an empty list.
            if (!AllowStep(loadPending) || count <= 0) return index;
            int next = index + direction;
            return next < 0 || next >= count ? index : next;
        }

        /// <summary>
        /// During the native load the world the player started from wins over a
        /// refresh that no longer matches it, because the game is reading that
        /// file now. Outside a load a refresh follows what actually exists.
        /// </summary>
        public static T RefreshDuringLoad(bool loadPending, T handed, T resolved,
            IList<T> list, Func<T, T, bool> same)
        {
            return StartFlowRules.KeepHandedWorld(loadPending, handed, resolved, list, same);
        }

        /// <summary>
        /// The provider reads a save's .db and keeps it in the entry, so the start
        /// hands down an object rather than finding one by name in discovery: a
        /// full reload -- which the native FindWorld then rejects -- or a list
        /// change between the checks would each turn a valid pick into nothing.
        /// A pick the provider was still loading when the start landed has no
        /// object yet; it is loaded in place and matched by the same identity the
        /// handoff later compares. Only the native World.FromDisk can absorb an
        /// in-flight load, so an injected test loader publishes nothing and the
        /// handoff refuses rather than start native on a file it cannot vouch for.
        /// </summary>
        public static T Handoff(T selected, IReadOnlyList<T> fresh,
            Func<T, T, bool> same, Func<T, bool> loads)
        {
            if (selected == null || fresh == null || same == null || loads == null) return null;
            // Select the entry that remains distinguishable by the same evidence
            // used to hand it to native.
            foreach (var item in fresh)
            {
                if (item != null && same(selected, item) && loads(item)) return item;
            }
            return null;
        }

        public static bool ContinueAfterLoad(bool loaded)
        {
            return loaded;
        }

        public static bool GameplayAfterLoad(bool actualLoaded, bool namedFile)
        {
            // A true load is the post-load notification. A named file consumed after
            // a new-game or sparse-save path is launch/handoff completion; this does
            // not claim that the native call necessarily performed an actual load.
            return actualLoaded || !namedFile;
        }

        /// <summary>
        /// Resolve the held selection against entries handed down by the native
        /// menu or the provider. A miss in the handed entries rereads the
        /// current list. Once a held selection loses to the reread it is
        /// dropped entirely -- held and automatic -- and the native
        /// fallback choice is accepted, so it stays the choice across the
        /// pick the search box makes and every list fill after that.
        /// </summary>
        public T ResolveFilename(ref IReadOnlyList<T> entries,
            Func<IReadOnlyList<T>> reread, string filename, bool rebuild = false)
        {
            // A rebuild after an explicit pick ignores the native filename entirely, so a native
            // fallback cannot replace what the player chose.
            if (rebuild && _state.Picked) return Resolve(ref entries, reread);
            // Once shown, a filename counts only when it differs from the held file. Before the
            // first show it counts only when nothing is held and Open did not block fallback.
            if (!string.IsNullOrEmpty(filename) && (_state.Shown
                ? filename != _state.File
                : _state.File == null && !_state.Opened))
            {
                // File is the exact identity here. The title query cannot drift.
                var same = Only(entries, filename);
                // Only a shown menu rereads. Before the first show a miss simply leaves the state
                // alone.
                if (same == null && _state.Shown)
                {
                    entries = reread();
                    same = Only(entries, filename);
                }
                // A filename shared by two entries resolves to null in Only, so it is treated like
                // a missing file.
                if (same != null) Choose(same);
                else if (_state.Shown && !_state.Picked)
                {
                    // A selected native file that no longer exists is not a remembered choice,
                    // in either representation. Preserve an explicit pick until refusal ordering.
                    _state.File = null;
                    _state.Source = 0;
                }
            }
            return Resolve(ref entries, reread);
        }

        /// <summary>
        /// Copies on one row that duplicate detection should deal with:
        /// exactly one of them is its save. A permanent second copy has
        /// a true backup too and the answer is a merge.
        /// </summary>
        public static int SingleCount(IReadOnlyList<SaveCopy> group, int singleKind)
        {
            if (group == null) return 0;
            int n = 0;
            foreach (var copy in group)
                if (copy.Kind == singleKind) ++n;
            return n;
        }
        public static bool OneSingle(IReadOnlyList<SaveCopy> group, int singleKind)
        {
            return SingleCount(group, singleKind) == 1;
        }

        /// <summary>
        /// Adopt the exact load file whose consented fresh deletion is
        /// confirmed. The name path may describe another world or other folder.
        /// </summary>
        public T PickExact(ref IReadOnlyList<T> entries, Func<IReadOnlyList<T>> reread,
            string filename)
        {
            if (string.IsNullOrEmpty(filename) || entries == null) return null;
            var match = Only(entries, filename);
            // Only a fresh authoritative reread may replace the vanished identity.
            // A provider that failed to repopulate must not renumber its old list
            // or offer the title-only name fallback after deletion.
            if (match == null && reread != null)
            {
                // A null reread keeps the old entries and the miss. The old list is never
                // renumbered to find a substitute.
                var fresh = reread();
                if (fresh != null)
                { entries = fresh; match = Only(entries, filename); }
            }
            if (match == null) return null;
            Pick(match);
            // PickExact marks the menu opened and shown, so Resolve afterwards never falls back to
            // lastPlayed.
            _state.Opened = _state.Shown = true;
            return match;
        }

        private T Only(IReadOnlyList<T> entries, string filename)
        {
            T found = null;
            foreach (var entry in entries)
                if (_file(entry) == filename) { if (found != null) return null; found = entry; }
            return found;
        }

        /// <summary>
        /// The reread replaces the caller's entries through the ref, so the caller keeps working
        /// with the list the answer came from.
        /// </summary>
        public T Resolve(ref IReadOnlyList<T> entries, Func<IReadOnlyList<T>> reread,
            string lastPlayed = null)
        {
            // The cache is dropped first because the reread below can swap in a list with the same
            // reference and count.
            Invalidate();
            T found = null;
            if (_state.File != null)
            {
                found = Find(entries);
                if (found == null)
                {
                    entries = reread();
                    found = Find(entries);
                }
            }
            else if (!_state.Opened && entries.Count > 0)
            {
                // A previously saved choice outranks the native lastPlayed.
                if (!string.IsNullOrEmpty(lastPlayed))
                    foreach (var e in entries)
                        if (_display(e) == lastPlayed) { if (found != null) { found = null; break; } found = e; }
                Choose(found);
            }
            // Automatic records only the first file held without an explicit pick. Later resolves
            // never overwrite it.
            if (!_state.Picked && _state.Automatic == null && _state.File != null) _state.Automatic = _state.File;
            _state.Opened = _state.Shown = true;
            return found;
        }

        private T Find(IReadOnlyList<T> entries)
        {
            for (int i = 0; i < entries.Count; ++i)
            {
                T e = entries[i];
                if (StartFlowRules.SameWorld(_state.File, _state.Source,
                    _file(e), _source(e))) return e;
            }
            return null;
        }
    }

    /// <summary>
    /// The native server list keeps a provider object for its whole
    /// life. Filtering and selection must follow whatever provider the
    /// menu asked for: caching the first one replayed another provider's
    /// rows, and a single global index could land on a row that was not
    /// the one on screen.
    /// </summary>
    public static class StartServerRules
    {
        public static int Tab(int requested, int count)
        {
            // An out-of-range request falls back to the first tab. With no tabs the answer is -1.
            return count <= 0 ? -1 : requested < 0 || requested >= count ? 0 : requested;
        }

        public static List<ServerListEntryData> Rows(IServerList provider)
        {
            var rows = new List<ServerListEntryData>();
            // A null provider yields an empty list. Each call builds a new list, so callers never
            // share rows.
            if (provider != null) provider.GetFilteredList(rows);
            return rows;
        }

        public static void Filter(IServerList provider, string query)
        {
            // Search is identity and metadata, never the join text itself.
            provider.SetFilter(query ?? "", true);
        }

        // Returns false when the requested state is already true: the caller
        // then rebuilds the list once instead of writing an identical file.
        public static bool SetFavourite(LocalServerList list, ServerJoinData server, bool favourite)
        {
            // An invalid server is never added or removed.
            if (!server.IsValid || list.Contains(server) == favourite) return false;
            if (favourite) list.Add(server); else list.Remove(server);
            return true;
        }

        public static string Players(bool online, uint count, uint limit)
        {
            // For example, "3 / 10". Offline servers show nothing.
            return online ? count + " / " + limit : "";
        }

        /// <summary>
        /// The value vanilla's Version.CompatibleWith compares against, read the
        /// same way the validator reads it. version is a record member, not a
        /// delegate, so the comparison is reproducible without touching native.
        /// </summary>
        public static readonly uint GameNetworkVersion = ReadNetworkVersion();

        private static uint ReadNetworkVersion()
        {
            try
            {
                var field = typeof(Version).GetField("c_networkVersion",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                // Every known client: a title that increments it changes the shape of
                // connection itself, so this is a build fact rather than a setting.
                if (field != null) return Convert.ToUInt32(field.GetValue(null));
            }
            catch (Exception) { }
            return 41;
        }

        /// <remarks>
        /// version 0 never reaches GameServerVersionMismatch, so a record that does
        /// not say gets no mismatch label either. The number belongs to native
        /// tooltips; this banner uses its distinct color and text for the problem.
        /// </remarks>
        public static bool VersionMismatch(bool online, uint networkVersion, string recordVersion, string shownVersion)
        {
            // A mismatch is reported only for an online record with a non-zero version whose shown
            // text is its own record version.
            return online && networkVersion != 0U && recordVersion == shownVersion &&
                networkVersion != GameNetworkVersion;
        }

        public static string Details(bool online, bool crossplay, string version, bool mismatch)
        {
            // Offline servers show nothing. The mismatch marker always comes before the crossplay
            // marker.
            return online ? version + (mismatch ? " · $error_incompatibleversion" : "") +
                (crossplay ? " · $menu_crossplayserver" : "") : "";
        }

        public static int MoveTarget(int selected, int direction, int count)
        {
            // Returns -1 for a selection outside the list, a direction other than ±1, or a move
            // past either end. For example, moving up from row 0 gives -1.
            return selected < 0 || selected >= count || (direction != -1 && direction != 1)
                || selected + direction < 0 || selected + direction >= count
                ? -1 : selected + direction;
        }

        /// <summary>
        /// Native hex join code or host:port, where the host must be a valid
        /// host name or address.
        /// </summary>
        public static bool TryAddress(string value, out string address)
        {
            // Surrounding whitespace is trimmed, but any whitespace or control character left
            // inside rejects the address.
            address = (value ?? "").Trim();
            if (address.Length == 0 || address.Length > 256) return false;
            foreach (char c in address) if (char.IsControl(c) || char.IsWhiteSpace(c)) return false;
            // A join code is accepted before any host parsing. For host:port only the host is
            // validated, and the port is discarded.
            if (ZPlayFabMatchmaking.IsJoinCode(address)) return true;
            ushort _;
            ServerJoinDataUtils.GetAddressAndPortFromString(address, out string host, out _);
            return !string.IsNullOrEmpty(host) && Uri.CheckHostName(host) != UriHostNameType.Unknown;
        }
    }

    /// <summary>
    /// The hand-off into character creation feeds the picked <see cref="PlayerProfile"/> to a
    /// native FileSource for the new character to be created inside. Starting the game while
    /// that source still points at another character's file is exactly the silent
    /// wrong-character load this stops.
    /// </summary>
    public static class StartCharacterHandoff
    {
        /// <summary>The carried outcome for a pick whose file is gone, unreadable, or not a character.</summary>
        public const string MissingFile = "the chosen character file is missing or cannot be read";

        /// <summary>
        /// The profile the menu itself chose, as <see cref="StartWorldSelection"/> requires it.
        /// </summary>
        public static PlayerProfile Require(FejdStartup menu)
        {
            return StartWorldSelection.RequireCharacter(menu);
        }

        /// <summary>
        /// Forwards to <see cref="StartWorldSelection.SelectExact"/>.
        /// </summary>
        public static bool SelectExact(FejdStartup menu, string file)
        {
            return StartWorldSelection.SelectExact(menu, file);
        }

        public static string BlockedFile => StartWorldSelection.BlockedFile;

        /// <summary>
        /// The banner text for the hand-off refusal, or null when there is none.
        /// Read before the game is allowed to start.
        /// </summary>
        public static string Refusal()
        {
            return StartWorldSelection.CharacterRefusal;
        }
    }
}
