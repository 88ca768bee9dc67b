using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using CyriBex.UI;
using Splatform;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CyriBex.Core
{
    internal static class StartDialogs
    {
        // The stock character panel is split in two: detached appearance and name/error surfaces.
        private static KitPanel _custom;
        private static KitPanel _name;
        private static KitButton _create;
        private static TMP_Text _hair;
        private static TMP_Text _beard;
        private static TMP_Text _characterError;
        private static PlayerCustomizaton _appearance;
        // Stock join remains the backend contract; rows only mirror its current membership.
        private static ServerListEntryData? _selectedServer;
        private static JoinPrompt _joinPrompt;
        private static ServerListGui _gui;
        private static bool _guiSearched;
        private static List<IServerList> _watchedServers;
        private static bool _browserOpen;
        private static bool _addressPending;
        private static bool _joinAddress;
        private static KitDialog _addressDialog;
        // Double-click is deliberately human; automation still has an explicit surface.
        private static string _clickedServer;
        private static double _clickedAt;
        private static KitPanel _removeAsk;
        private static readonly OverlayParts Native = new OverlayParts();
        private sealed class OwnedDialog : MonoBehaviour
        {
            internal Action OnCancel;
            // Esc and scene teardown have no button context; both must run as Cancel.
            internal readonly StartFlowDialogRules State = new StartFlowDialogRules();
            internal void Cancel()
            {
                // OnCancel runs only when the dialog state reports a fresh cancel.
                if (State.Cancel()) OnCancel?.Invoke();
            }
            private void OnDestroy()
            {
                // Destruction counts as cancel, then the dialog leaves the shared list so Close
                // does not visit it again.
                Cancel();
                Dialogs.Remove(this);
            }
        }
        private static int _lastServerTab = -1;
        // Captured during render from the exact rows the user saw. Fresh ping must not join a
        // different row just because backend ordering changed after the row was activated.
        private static readonly HashSet<ServerJoinData> VisibleServers = new HashSet<ServerJoinData>();
        private static readonly List<OwnedDialog> Dialogs = new List<OwnedDialog>();
        private static readonly StartFlowRemovalRules<PlayerProfile> CharacterRemoval = new StartFlowRemovalRules<PlayerProfile>();
        private static readonly StartFlowRemovalRules<World> WorldRemoval = new StartFlowRemovalRules<World>();

        private static KitDialog Dialog(string title, float width, Action cancel = null)
        {
            KitDialog dialog = Kit.Dialog(title, width);
            OwnedDialog owner = dialog.gameObject.AddComponent<OwnedDialog>();
            owner.OnCancel = cancel;
            Dialogs.Add(owner);
            return dialog;
        }
        private static Action Accept(KitDialog dialog, Action action)
        {
            return () =>
            {
                // A destroyed dialog compares as null in Unity, so a late click finds no owner and
                // does nothing.
                OwnedDialog owner = dialog ? dialog.GetComponent<OwnedDialog>() : null;
                // Closed or no longer topmost: do not steal focus by firing. Rapid
                // clicks may close once in Panel and again in the control delegate.
                if (owner != null && owner.State.Accept(CharacterSelect.Enabled)) action();
            };
        }
        private static KitPanel Confirm(string title, string message, Action action)
        {
            KitDialog dialog = Dialog(title, 340f);
            dialog.AddText(message);
            dialog.AddButton("Cancel", null);
            dialog.AddButton("Remove", Accept(dialog, action), true);
            return dialog.Panel;
        }
        private static void CancelDialog(GameObject dialog)
        {
            OwnedDialog owner = dialog.GetComponent<OwnedDialog>();
            if (owner != null) owner.Cancel();
            dialog.SetActive(false);
            // Deactivated first because Destroy is deferred to the end of the frame.
            Object.Destroy(dialog);
        }

        private static int? PrimarySource(string file, SaveDataType type)
        {
            // A missing, deleted or primary-less save yields null, which the removal checks
            // compare against the source they recorded.
            if (!SaveSystem.TryGetSaveByName(file, type, out SaveWithBackups record) || record.IsDeleted || record.PrimaryFile == null)
                return null;
            return (int)record.PrimaryFile.m_source;
        }
        private static ServerListGui Gui(FejdStartup menu)
        {
            // Do not search for it every render; the lookup runs once per menu visit.
            if (!_guiSearched && menu != null)
            {
                // The flag is set even when nothing is found, so a missing browser is not searched
                // for again until Close resets it.
                _guiSearched = true;
                _gui = menu.GetComponentInChildren<ServerListGui>(true);
            }
            return _gui;
        }

        internal static void WatchServers(FejdStartup menu)
        {
            ServerListGui gui = Gui(menu);
            // Rebind only when the list object itself changed; unsubscribing the old lists first
            // keeps each handler attached exactly once.
            if (!gui || !gui.m_initialized || ReferenceEquals(_watchedServers, gui.m_serverLists)) return;
            if (_watchedServers != null)
                foreach (IServerList servers in _watchedServers) servers.ServerListUpdated -= StartFlow.ListsChanged;
            _watchedServers = gui.m_serverLists;
            foreach (IServerList servers in _watchedServers) servers.ServerListUpdated += StartFlow.ListsChanged;
            // Fire once after rebinding so the overlay redraws from the new lists without waiting
            // for a backend update.
            StartFlow.ListsChanged();
        }
        internal static void UnwatchServers()
        {
            // Restore the native non-server state; otherwise a stale CurrentServerList lets
            // the Play -> Back sequence re-Tick the network provider we just closed.
            if (_browserOpen && _gui)
            {
                int closing = _gui.m_currentServerList;
                // The shell switches away from this state on its own close path. Keeping it
                // selected would restore @CurrentServerList and immediately tick the closed
                // LAN backend again; the persisted tab remains the user's real choice.
                if (closing >= 0 && closing < _gui.m_serverLists.Count)
                    _gui.m_serverLists[closing].OnClose();
                // int.MaxValue lies outside every list index, so OnRecent, SinceRefresh and the
                // bounds check above all treat the browser as having no current tab.
                _gui.m_currentServerList = int.MaxValue;
                _gui.SaveLocalServerLists(false);
            }
            // Clearing _browserOpen makes the next OpenServers restore the saved tab again instead
            // of reusing this visit's state.
            _browserOpen = _addressPending = _joinAddress = false;
            _lastServerTab = -1;
            if (_addressDialog) CancelDialog(_addressDialog.gameObject);
            _addressDialog = null;
            if (_watchedServers == null) return;
            foreach (IServerList servers in _watchedServers) servers.ServerListUpdated -= StartFlow.ListsChanged;
            _watchedServers = null;
        }

        private static ServerListGui OpenServers(FejdStartup menu)
        {
            // Stock @GetServerLists gates on the EULA before AcceptServerListTypes; the
            // replacement must be exactly as dormant at this input site.
            if (!PlatformPrefs.GetBool("EulaAccepted", false)) return null;
            ServerListGui gui = Gui(menu);
            if (!gui) return null;
            if (!gui.m_initialized) gui.Initialize();
            if (!_browserOpen)
            {
                // Tab clamps the stored preference against the current list count; a negative
                // result leaves the browser closed and every caller gets null.
                int saved = StartServerRules.Tab(PlatformPrefs.GetInt("serverListTab", 0), gui.m_serverLists.Count);
                if (saved < 0) return null;
                PlatformPrefs.SetInt("serverListTab", saved);
                _browserOpen = true;
                // A tab count that no longer matches the list count means the native tabs are
                // stale and must be rebuilt, not just switched.
                if (gui.m_serverListTabHandler.m_tabs.Count != gui.m_serverLists.Count) gui.RecreateTabs();
                else gui.m_serverListTabHandler.SetActiveTab(saved, true, true);
                // Record the tab now so the next TickServers does not report this opening as a tab
                // change.
                _lastServerTab = gui.m_currentServerList;
                StartFlow.ServerTabChanged(menu, gui.m_filterInputField.text);
            }
            WatchServers(menu);
            return gui;
        }
        internal static string[] ServerLists(FejdStartup menu) { ServerListGui gui = OpenServers(menu); return gui ? gui.m_serverLists.Select(p => p.DisplayName).ToArray() : Array.Empty<string>(); }
        internal static int SelectedServerList(FejdStartup menu) { return _browserOpen && _gui ? _gui.m_currentServerList : -1; }
        internal static void SelectServerList(FejdStartup menu, int index)
        {
            ServerListGui gui = OpenServers(menu);
            // Behind the non-interactable native tab panel, animation frames and stale automation
            // can still reference visible buttons. Bounds here, too, not only in rendering.
            if (!gui || StartServerRules.Tab(index, gui.m_serverLists.Count) != index) return;
            gui.m_serverListTabHandler.SetActiveTab(index, true, true);
            _lastServerTab = gui.m_currentServerList;
            StartFlow.ServerTabChanged(menu, gui.m_filterInputField.text);
        }
        internal static void FilterServers(FejdStartup menu, string query)
        {
            ServerListGui gui = OpenServers(menu);
            if (!gui) return;
            // SetTextWithoutNotify skips the field's change event, so the native filter callback
            // does not run a second filter pass.
            gui.m_filterInputField.SetTextWithoutNotify(query ?? "");
            StartServerRules.Filter(gui.m_serverLists[gui.m_currentServerList], query);
            // Marks the native filtered view as outdated so it is rebuilt from the new query.
            gui.m_filteredListOutdated = true;
            StartFlow.ListsChanged();
        }
        internal static void TickServers(FejdStartup menu)
        {
            ServerListGui gui = OpenServers(menu);
            if (!gui) return;
            // The current list is ticked every frame while the browser is open.
            gui.m_serverLists[gui.m_currentServerList].Tick();
            // Matchmaking-code visits can route the real picker to another tab. Mirror
            // that native state except while the native add dialog needs its old selection.
            if (_lastServerTab != gui.m_currentServerList)
            {
                _lastServerTab = gui.m_currentServerList;
                StartFlow.ServerTabChanged(menu, gui.m_filterInputField.text);
            }
            // While the native add is still awaiting the backend, keep the dialog open and locked.
            if (!_addressPending || gui.m_isAwaitingServerAdd) return;
            // Read this before the dialog reference is cleared below; it decides whether the
            // finished add should also join.
            bool joinVisible = _joinAddress && _addressDialog != null;
            if (_addressDialog != null) _addressDialog.Close();
            _addressDialog = null;
            _addressPending = _joinAddress = false;
            StartFlow.ListsChanged();
            // Auth-gated Add stores the address in the server box, whose own callback
            // resumes native addition. Only the real empty box means this completed.
            if (gui.m_addServerTextInput.text != "" || !menu.m_joinServer.IsValid) return;
            gui.SaveLocalServerLists(false);
            StartFlow.ServerTabChanged(menu, gui.m_filterInputField.text);
            StartFlow.Refill(menu);
            // Connect to the address just added without another row-selection step.
            if (joinVisible) JoinSelected(menu);
        }
        internal static bool CanAddServer(FejdStartup menu)
        {
            return _browserOpen && _gui && !_gui.m_isAwaitingServerAdd && !_addressPending;
        }

        internal static bool NewWorld(FejdStartup menu)
        {
            // False tells the caller no dialog was shown, for example when the native name or seed
            // fields are absent.
            if (menu == null || menu.m_newWorldName == null || menu.m_newWorldSeed == null) return false;
            KitDialog dialog = null;
            try
            {
                dialog = Dialog(Lang.T("core.new_world", "New world"), 520f);
                Kit.Section(dialog.Body, Lang.T("core.name", "Name"));
                KitTextField name = Kit.TextField(dialog.Body, "", null);
                name.Live = true;
                // Length limit and validation are copied from the native fields, so the text
                // handed over at Create passes the same rules.
                name.MaxLength = menu.m_newWorldName.characterLimit;
                name.NativeInput.contentType = menu.m_newWorldName.contentType;
                name.NativeInput.characterValidation = menu.m_newWorldName.characterValidation;
                name.NativeInput.inputValidator = menu.m_newWorldName.inputValidator;
                Kit.Section(dialog.Body, Lang.T("core.seed", "Seed"));
                KitTextField seed = Kit.TextField(dialog.Body, World.GenerateSeed(), null);
                seed.Live = true;
                seed.MaxLength = menu.m_newWorldSeed.characterLimit;
                seed.NativeInput.contentType = menu.m_newWorldSeed.contentType;
                seed.NativeInput.characterValidation = menu.m_newWorldSeed.characterValidation;
                seed.NativeInput.inputValidator = menu.m_newWorldSeed.inputValidator;
                dialog.AddButton("Cancel", null);
                KitButton create = dialog.AddButton("Create", Accept(dialog, () =>
                {
                    // Checked again at accept time rather than relying on the button's
                    // interactable state alone.
                    if (!StartFlowRules.NewWorldReady(name.Value)) return;
                    // Stock creation validates and saves from its own fields.
                    menu.m_newWorldName.text = name.Value;
                    menu.m_newWorldSeed.text = seed.Value;
                    menu.OnNewWorldDone(false);
                    StartFlow.Refill(menu);
                }), true);
                name.OnChanged = value => create.Interactable = StartFlowRules.NewWorldReady(value);
                // OnChanged fires only on edits, and the name starts empty, so Create begins
                // disabled.
                create.Interactable = false;
                name.Focus();
                return true;
            }
            catch (Exception e)
            {
                // Close a half-built dialog so no registered, partly populated dialog stays on
                // screen.
                if (dialog) dialog.Close();
                MwLog.WarnOnce("new world", "New world dialog unavailable: " + e.Message);
                return false;
            }
        }

        internal static void RemoveWorld(FejdStartup menu)
        {
            World selected = menu != null ? menu.m_world : null;
            if (selected == null) return;
            string file = selected.m_worldName;
            // The stock handler removes whatever m_world is at YES time. If Esc/stale input
            // destroyed that native dialog before the overlay closed, the baton names the world
            // the native path actually used before clearing its stack or opening a replacement.
            // No settled cancel: a chained native dialog may own the next YES click.
            int request = WorldRemoval.Ask(selected, file, (int)selected.m_fileSource);
            Confirm(Lang.T("core.remove_world", "Remove world"), $"{StartFlowRules.WorldName(selected.m_name, selected.m_worldName)} ({StartFlow.Localize(FileHelpers.GetSourceString(selected.m_fileSource))})", () =>
            {
                // A negative result means the selected world no longer matches the request; the
                // stock removal is skipped.
                int consume = WorldRemoval.Accept(request, new[] { menu.m_world }, w => w.m_worldName, w => (int)w.m_fileSource, PrimarySource(file, SaveDataType.World));
                if (consume < 0) return;
                menu.OnButtonRemoveWorldYes();
                StartFlow.Refill(menu);
            });
        }

        internal static void RemoveCharacter(FejdStartup menu)
        {
            if (menu == null || menu.m_removeCharacterDialog == null || !menu.m_removeCharacterDialog.activeSelf) return;
            // Consume the native model while the overlay owns the prompt instead of
            // painting its own dialog across the character picker.
            menu.m_removeCharacterDialog.SetActive(false);
            // Only one removal prompt exists at a time; an older one is cancelled before the new
            // one opens.
            if (_removeAsk) { CancelDialog(_removeAsk.gameObject); _removeAsk = null; }
            string selection = menu.m_tempRemoveCharacterName;
            FileHelpers.FileSource source = menu.m_tempRemoveCharacterSource;
            if (string.IsNullOrEmpty(selection)) return;
            // Match both file name and source, since the same name can exist in more than one
            // source.
            PlayerProfile profile = menu.m_profiles?.FirstOrDefault(p => p != null && p.GetFilename() == selection && p.m_fileSource == source);
            if (profile == null) return;
            // Stock stores an index and a selection string. Outside the native list its index can
            // stay zero across profile rebuilds, so removal must use the exact profile instead.
            int request = CharacterRemoval.Ask(profile, selection, (int)source);
            _removeAsk = Confirm(Lang.T("core.remove_character", "Remove character"), menu.m_removeCharacterName != null ? menu.m_removeCharacterName.text : "", () =>
            {
                // Cleared first so a later RemoveCharacter does not try to cancel this already
                // closing prompt.
                _removeAsk = null;
                int index = CharacterRemoval.Accept(request, menu.m_profiles, p => p.GetFilename(), p => (int)p.m_fileSource, PrimarySource(selection, SaveDataType.Character));
                if (index < 0)
                {
                    // A changed selection cannot remove the next profile that reuses this index.
                    KitToast stale = Kit.Toast(menu.m_characterSelectScreen.transform, Lang.T("core.character_changed_remove_canceled", "Character changed. Remove canceled."));
                    stale.Rect.anchorMin = stale.Rect.anchorMax = stale.Rect.pivot = new Vector2(0.5f, 0f);
                    stale.Rect.anchoredPosition = new Vector2(0f, 100f);
                    return;
                }
                // The stock handler reads these temp fields, so they are rewritten with the
                // verified selection and its exact index.
                menu.m_tempRemoveCharacterName = selection;
                menu.m_tempRemoveCharacterSource = source;
                menu.m_tempRemoveCharacterIndex = index;
                menu.OnButtonRemoveCharacterYes();
            });
        }

        internal static void Modifiers(FejdStartup menu)
        {
            if (menu.m_world == null) return;
            World world = menu.m_world;
            ServerOptionsGUI native = menu.m_serverOptions;
            // ReadKeys loads the world's values into the native widgets before the overlay copies
            // them.
            native.ReadKeys(world);
            // Cancel reads the keys again, dropping any edits already pushed into the native
            // widgets.
            KitDialog dialog = Dialog("Modifiers", 760f, () => { if (native) native.ReadKeys(world); });
            // Stock has no readback and only exposes the widget graph, so cache its
            // preset-button references here.
            KeyButton[] presetButtons = ServerOptionsGUI.m_presets;
            KitWrap presets = Kit.Wrap(dialog.Body);
            Dictionary<KeySlider, KitSegmented> rows = new Dictionary<KeySlider, KitSegmented>();
            Dictionary<UnityEngine.UI.Toggle, KitToggle> switches = new Dictionary<UnityEngine.UI.Toggle, KitToggle>();
            Dictionary<KeyButton, KitChip> presetChips = new Dictionary<KeyButton, KitChip>();
            foreach (KeyButton preset in presetButtons)
            {
                TMP_Text text = preset.GetComponentInChildren<TMP_Text>(true);
                string raw = text != null ? text.text : preset.m_preset.ToString();
                KitChip chip = Kit.Chip(presets.transform, StartFlow.Localize(raw), () =>
                {
                    native.OnPresetButton(preset);
                    // A preset is an assignment, not a command identity. Repaint from the writer
                    // Mirror its own projection; do not clone preset semantics into the overlay.
                    // Native slider callbacks replay irregularly, so mirror its final values.
                    foreach (KeyValuePair<KeySlider, KitSegmented> mirrored in rows)
                        mirrored.Value.Index = (int)mirrored.Key.GetComponentInParent<Slider>(true).value;
                    foreach (KeyValuePair<UnityEngine.UI.Toggle, KitToggle> mirrored in switches)
                        mirrored.Value.SetValueWithoutNotify(mirrored.Key.isOn);
                    foreach (KeyValuePair<KeyButton, KitChip> state in presetChips)
                        state.Value.On = ReferenceEquals(state.Key, preset);
                });
                // Only the chip for the preset the native panel currently holds starts
                // highlighted.
                chip.On = preset.m_preset == native.m_preset;
                presetChips.Add(preset, chip);
            }
            // The layout resource is the definition source; never clone current label state.
            // Stock labels often read the labelled control. Segment views are projections only.
            foreach (KeySlider slider in ServerOptionsGUI.m_modifiers.OfType<KeySlider>())
            {
                Kit.Section(dialog.Body, StartFlow.Localize(slider.m_modifier.GetDisplayString()));
                Slider control = slider.GetComponentInParent<Slider>(true);
                string[] options = slider.m_settings.Select(s => StartFlow.Localize(s.m_name)).ToArray();
                rows[slider] = Kit.Segmented(dialog.Body, options, (int)control.value, value =>
                {
                    control.value = value;
                    // Any manual change departs from the preset, so no chip stays lit.
                    foreach (KitChip state in presetChips.Values) state.On = false;
                });
            }
            foreach (KeyToggle flag in ServerOptionsGUI.m_modifiers.OfType<KeyToggle>())
            {
                UnityEngine.UI.Toggle control = flag.GetComponentInParent<UnityEngine.UI.Toggle>(true);
                TMP_Text raw = flag.GetComponentInChildren<TMP_Text>(true);
                switches[control] = Kit.Toggle(dialog.Body, StartFlow.Localize(raw != null ? raw.text : flag.m_enabledKey), control.isOn, value =>
                {
                    control.isOn = value;
                    foreach (KitChip state in presetChips.Values) state.On = false;
                });
            }
            dialog.AddButton("Cancel", null);
            // Stock write validates and persists and must not be skipped; it only applies
            // while the same world is still selected.
            dialog.AddButton("Save", Accept(dialog, () => { if (menu.m_world == world) menu.OnServerOptionsDone(); }), true);
        }
        internal static string Servers(FejdStartup menu, KitList list, string query)
        {
            List<KeyValuePair<string, List<ServerListEntryData>>> groups = ServerRows(menu, query);
            // Reconcile runs before rows are built, so a selection that vanished from the list is
            // dropped before rows mark Selected.
            Reconcile(menu, groups.SelectMany(g => g.Value).ToList());
            foreach (KeyValuePair<string, List<ServerListEntryData>> group in groups)
            {
                list.AddGroup(StartFlow.Localize(group.Key), group.Value.Count);
                foreach (ServerListEntryData server in group.Value)
                {
                    KitRow row = list.AddRow(server.m_serverName);
                    row.Meta = StartServerRules.Players(server.IsOnline, server.m_playerCount, server.m_playerLimit);
                    // Passing default here yields the cached matchmaking data for this join entry.
                    var matchmaking = MultiBackendMatchmaking.GetServerMatchmakingData(server.m_joinData, default);
                    bool mismatch = StartServerRules.VersionMismatch(server.IsOnline, matchmaking.m_networkVersion, matchmaking.m_gameVersion.ToString(), server.m_gameVersion.ToString());
                    row.SetSub(StartFlow.Localize(StartServerRules.Details(server.IsOnline, server.IsCrossplay, server.m_gameVersion.ToString(), mismatch)), mismatch);
                    ServerListGui gui = Gui(menu);
                    // No matchmaking data yet shows "trying"; online shows success; available but
                    // not online shows failed; anything else shows unknown.
                    Sprite icon = !server.HasMatchmakingData ? gui.m_connectIcons.m_trying : server.IsOnline ? gui.m_connectIcons.m_success : server.IsAvailable ? gui.m_connectIcons.m_failed : gui.m_connectIcons.m_unknown;
                    ServerIcon(row.Lead, "Status", icon);
                    if (server.IsPasswordProtected) ServerIcon(row.Lead, "Password", Glyphs.Get("lock"));
                    foreach (TMP_Text text in row.GetComponentsInChildren<TMP_Text>(true)) text.richText = false; // Steam codes may contain literal brackets.
                    row.Selected = menu.m_joinServer == server.m_joinData;
                    row.OnClick = () => Select(menu, server, list, row); // Enable by observing selection, not mutating stock's object.
                }
            }
            // The signature lets the caller detect changes in group names, identities, names,
            // player counts or online state.
            return Signature(groups);
        }
        private static List<KeyValuePair<string, List<ServerListEntryData>>> ServerRows(FejdStartup menu, string query)
        {
            List<KeyValuePair<string, List<ServerListEntryData>>> groups = new List<KeyValuePair<string, List<ServerListEntryData>>>();
            ServerListGui gui = OpenServers(menu);
            if (!gui) return groups;
            IServerList servers = gui.m_serverLists[gui.m_currentServerList];
            groups.Add(new KeyValuePair<string, List<ServerListEntryData>>(servers.DisplayName, StartServerRules.Rows(servers)));
            return groups;
        }
        private static void ServerIcon(Transform parent, string name, Sprite sprite)
        {
            if (sprite == null) return;
            Image icon = Parts.Flat(name, parent);
            icon.sprite = sprite;
            icon.preserveAspect = true;
            icon.color = Theme.TextDim;
            Parts.Size(icon.gameObject, 18f, 18f);
        }
        private static void Reconcile(FejdStartup menu, List<ServerListEntryData> shown)
        {
            VisibleServers.Clear();
            foreach (ServerListEntryData row in shown) VisibleServers.Add(row.m_joinData);
            // The selection survives only if its join data is among the rows just shown.
            int selected = StartFlowRules.VisibleSelection(menu.m_joinServer, shown.Select(r => r.m_joinData));
            if (selected >= 0) _selectedServer = shown[selected];
            else { menu.m_joinServer = ServerJoinData.None; _selectedServer = null; _clickedServer = null; _clickedAt = 0d; }
        }
        internal static string ServerSignature(FejdStartup menu, string query)
        {
            List<KeyValuePair<string, List<ServerListEntryData>>> groups = ServerRows(menu, query);
            Reconcile(menu, groups.SelectMany(g => g.Value).ToList());
            return Signature(groups);
        }
        private static string Signature(List<KeyValuePair<string, List<ServerListEntryData>>> groups)
        {
            List<string> parts = new List<string>();
            foreach (KeyValuePair<string, List<ServerListEntryData>> group in groups)
            {
                parts.Add(group.Key);
                parts.AddRange(group.Value.Select(r => StartFlowRules.ServerSignature(ServerIdentity(r.m_joinData), r.m_serverName, r.m_playerCount, r.m_playerLimit, r.IsOnline)));
            }
            return string.Join("|", parts);
        }
        // Type alone is two-valued; the connection payload is the identity within that type.
        private static string ServerIdentity(ServerJoinData server) { return server.m_type + ":" + server; }
        private static void Select(FejdStartup menu, ServerListEntryData server, KitList list, KitRow row)
        {
            // Ignore a click delivered from a row that was replaced by a click/poll pass.
            if (!VisibleServers.Contains(server.m_joinData)) return;
            string identity = ServerIdentity(server.m_joinData);
            double now = Time.unscaledTimeAsDouble;
            // A double-click counts only when the row was already selected, so the first click on
            // a new row just selects it.
            bool repeat = menu.m_joinServer == server.m_joinData && CharacterSelectRules.DoubleClick(_clickedServer, _clickedAt, identity, now);
            // After a double-click the memory is cleared, so a third quick click does not count as
            // another double-click.
            _clickedServer = repeat ? null : identity;
            _clickedAt = now;
            _selectedServer = server;
            menu.m_joinServer = server.m_joinData;
            foreach (KitRow item in list.GetComponentsInChildren<KitRow>()) item.Selected = item == row;
            // UnityEvent.AddListener duplicates the delegate when called again with the same
            // closure, so a native AddListener here would run its Start button once per visit.
            // Observing selection keeps repeated builds from accumulating invocations.
            if (repeat) menu.OnCharacterStart();
        }
        internal static bool HasSelection(FejdStartup menu)
        { return menu != null && menu.m_joinServer.IsValid && VisibleServers.Contains(menu.m_joinServer) && _selectedServer is ServerListEntryData selected && menu.m_joinServer == selected.m_joinData; }
        private static void Join(FejdStartup menu, ServerListEntryData server)
        {
            // Every selection/cancel path owns consumption before the prompt is reused.
            FejdStartup.ServerPassword = null;
            _selectedServer = server;
            menu.m_joinServer = server.m_joinData;
            // Cancelling the previous prompt runs its cancel path, clearing the password before
            // this prompt takes over.
            if (_joinPrompt) CancelDialog(_joinPrompt.gameObject);
            KitDialog dialog = Dialog(server.m_serverName, 520f, CancelJoin);
            JoinPrompt prompt = dialog.gameObject.AddComponent<JoinPrompt>();
            _joinPrompt = prompt;
            if (server.IsOnline) Kit.Stat(dialog.Body, StartFlow.Localize("$menu_players"), StartServerRules.Players(true, server.m_playerCount, server.m_playerLimit));
            KitTextField password = dialog.AddInput("", 128, StartFlow.Localize("$menu_password"), false, true);
            password.NativeInput.contentType = TMP_InputField.ContentType.Password;
            // JoinServer retains its own password only for its joinable callbacks; aiming at an
            // invalid or unjoinable row leaves this process-static copy for a later valid Join.
            dialog.AddButton(StartFlow.Localize("$menu_cancel"), CancelJoin);
            dialog.AddButton(StartFlow.Localize("$menu_connect"), Accept(dialog, () =>
            {
                // Stock remains the password and connection authority once a character is bound.
                PlayerProfile character = StartWorldSelection.RequireCharacter(menu);
                // Without a bound character nothing is joined and the prompt stays open.
                if (character == null) return;
                menu.SelectCharacter(character.GetFilename(), character.m_fileSource);
                // Set before JoinServer so this prompt's OnDestroy keeps the password for the
                // native join.
                prompt.Joining = true;
                menu.m_joinServer = server.m_joinData;
                // An empty field is passed as null, not as an empty password.
                FejdStartup.ServerPassword = string.IsNullOrEmpty(password.Value) ? null : password.Value;
                // Stock never resets this between prompts and later consumes it for another join.
                // Modal mode already rejected pad/global input for this prompt's lifetime.
                menu.JoinServer();
            }), true);
        }
        internal static void JoinSelected(FejdStartup menu) { if (HasSelection(menu) && _selectedServer is ServerListEntryData selected) Join(menu, selected); }
        private static void CancelJoin() { FejdStartup.ServerPassword = null; }

        internal static void AddServer(FejdStartup menu)
        {
            ServerListGui gui = OpenServers(menu);
            if (!gui || !CanAddServer(menu)) return;
            KitDialog dialog = Dialog(StartFlow.Localize("$menu_addserver"), 520f);
            KitTextField input = Kit.TextField(dialog.Body, "", null);
            input.Live = true;
            input.MaxLength = 256;
            input.Placeholder = StartFlow.Localize("$menu_ipportorinvitecode");
            KitButton cancel = dialog.AddButton(StartFlow.Localize("$menu_cancel"), null);
            KitButton add = null; KitButton joinButton = null;
            Action<bool> submit = join =>
            {
                string address;
                if (!CanAddServer(menu) || !StartServerRules.TryAddress(input.Value, out address)) return;
                // Clearing the filter keeps the newly added server from being hidden by the
                // previous query.
                gui.SetServerFilter("");
                StartFlow.ServerTabChanged(menu, "");
                _addressPending = true;
                // Own the lifetime from the normal click, including a cloud auth gate.
                // The add itself may remain pending there until the backend answers.
                _joinAddress = join;
                _addressDialog = dialog;
                // Every control is locked while the add is pending; TickServers closes the dialog
                // once the native add finishes.
                joinButton.Interactable = cancel.Interactable = add.Interactable = false;
                input.NativeInput.interactable = false;
                joinButton.Label = StartFlow.Localize("$menu_pleasewait");
                // Stock's hidden native field supplies the address consumed by its add handler.
                gui.m_addServerTextInput.text = address;
                gui.OnAddServer();
                StartFlow.ListsChanged();
            };
            // Both buttons pass through Accept, so a closed or non-topmost dialog cannot submit.
            add = dialog.AddButton(StartFlow.Localize("$menu_addserver"), Accept(dialog, () => submit(false)), false, false);
            joinButton = dialog.AddButton(StartFlow.Localize("$menu_joinip"), Accept(dialog, () => submit(true)), true, false);
            // Add and Join enable together, only while the text parses as an address.
            input.OnChanged = value => { bool ready = StartServerRules.TryAddress(value, out _); add.Interactable = joinButton.Interactable = ready; };
            add.Interactable = joinButton.Interactable = false;
            input.Focus();
        }
        internal static void RefreshServers(FejdStartup menu)
        {
            ServerListGui gui = OpenServers(menu);
            if (!gui) return;
            IServerList servers = gui.m_serverLists[gui.m_currentServerList];
            // Stock does not reset this heartbeat on the first visit, so a new browser
            // must not inherit the previous visit's monotonic age.
            if (servers.CanRefresh && StartFlowRules.CanRefresh(SinceRefresh(menu))) servers.Refresh();
        }
        /// <summary>
        /// Returns -1 when the browser is not initialized and 0 when the current tab cannot refresh
        /// or has no valid index.
        /// </summary>
        internal static double SinceRefresh(FejdStartup menu)
        {
            ServerListGui gui = Gui(menu);
            if (!gui || !gui.m_initialized) return -1d;
            int index = gui.m_currentServerList;
            if (index < 0 || index >= gui.m_serverLists.Count || !gui.m_serverLists[index].CanRefresh) return 0d;
            return (DateTime.UtcNow - gui.m_serverLists[index].LastRefreshTimeUtc).TotalSeconds;
        }
        internal static bool IsFavourite(FejdStartup menu) { ServerListGui gui = Gui(menu); return gui && gui.m_initialized && menu.m_joinServer.IsValid && gui.m_favoriteServersList.Contains(menu.m_joinServer); }
        internal static void Favourite(FejdStartup menu)
        {
            ServerListGui gui = Gui(menu);
            // An already favourite server is left as is, so no duplicate entry is added.
            if (!gui || !HasSelection(menu) || _selectedServer is not ServerListEntryData selected || gui.m_favoriteServersList.Contains(selected.m_joinData)) return;
            MultiBackendMatchmaking.SetServerName(selected.m_joinData, new ServerNameAtTimePoint(selected.m_serverName, selected.m_timeStampUtc)); // Cache the name that was observed, never the editable display text.
            StartServerRules.SetFavourite(gui.m_favoriteServersList, selected.m_joinData, true);
            gui.SaveLocalServerLists(false); StartFlow.ListsChanged();
        }
        internal static bool OnRecent(FejdStartup menu) { ServerListGui gui = Gui(menu); return gui && gui.m_initialized && _browserOpen && gui.m_currentServerList >= 0 && gui.m_currentServerList < gui.m_serverLists.Count && ReferenceEquals(gui.m_serverLists[gui.m_currentServerList], gui.m_recentServersList); }
        internal static void Forget(FejdStartup menu)
        {
            ServerListGui gui = Gui(menu);
            if (!gui || !HasSelection(menu) || _selectedServer is not ServerListEntryData selected) return;
            bool recent = OnRecent(menu);
            // Forget applies only to the recent tab or to a server that is a favourite.
            if (!recent && !gui.m_favoriteServersList.Contains(selected.m_joinData)) return;
            // The join data is captured now; the confirm removes this entry even if the selection
            // changes before it is pressed.
            ServerJoinData target = selected.m_joinData;
            Confirm(StartFlow.Localize("$menu_removeserver"), selected.m_serverName, () =>
            {
                if (recent) gui.m_recentServersList.Remove(target); else StartServerRules.SetFavourite(gui.m_favoriteServersList, target, false);
                gui.SaveLocalServerLists(false);
                // Selection is cleared only when it still points at the removed server.
                if (menu.m_joinServer == target) { menu.m_joinServer = ServerJoinData.None; _selectedServer = null; }
                StartFlow.Refill(menu);
            });
        }
        /// <summary>
        /// Reordering is offered only on the favourites tab, for a selected favourite with a valid
        /// move target.
        /// </summary>
        internal static bool CanMoveServer(FejdStartup menu, int direction) { ServerListGui gui = Gui(menu); int i; return gui && _browserOpen && HasSelection(menu) && ReferenceEquals(gui.m_serverLists[gui.m_currentServerList], gui.m_favoriteServersList) && gui.m_favoriteServersList.TryGetIndexOf(menu.m_joinServer, out i) && StartServerRules.MoveTarget(i, direction, gui.m_favoriteServersList.Count) >= 0; }
        internal static void MoveServer(FejdStartup menu, int direction)
        {
            if (!CanMoveServer(menu, direction)) return;
            ServerListGui gui = Gui(menu);
            int i;
            // Looked up again because the list may have changed since CanMoveServer was evaluated.
            if (!gui.m_favoriteServersList.TryGetIndexOf(menu.m_joinServer, out i)) return;
            gui.m_favoriteServersList.Swap(i, StartServerRules.MoveTarget(i, direction, gui.m_favoriteServersList.Count));
            gui.SaveLocalServerLists(false); StartFlow.ListsChanged();
        }

        internal static void Tick(FejdStartup menu)
        {
            // With the overlay disabled or no menu, everything it owns is torn down.
            if (!CharacterSelect.Enabled || menu == null) { Close(); return; }
            // Native world selection/intro/error own their existing screens. Do not let the
            // overlay or its back action paint over that authority.
            if (!menu.m_newCharacterPanel.activeInHierarchy) { CloseCharacter(); return; }
            if (_custom == null) BuildCharacter(menu);
            if (_appearance != null)
            {
                _hair.text = _appearance.m_selectedHair.text;
                _beard.text = _appearance.m_selectedBeard.text;
                // Create follows the native name length, e.g. "Ab" keeps it disabled and "Abe"
                // enables it.
                _create.Interactable = menu.m_csNewCharacterName.text.Length >= 3;
                if (_characterError) _characterError.gameObject.SetActive(menu.m_newCharacterError.activeSelf);
            }
        }
        /// <summary>
        /// Dialogs are cancelled before the server lists are unwatched, and the GUI lookup is reset
        /// so the next visit searches again.
        /// </summary>
        internal static void Close() { foreach (OwnedDialog dialog in Dialogs.ToArray()) if (dialog) CancelDialog(dialog.gameObject); Dialogs.Clear(); CharacterRemoval.Cancel(); WorldRemoval.Cancel(); _removeAsk = null; _joinPrompt = null; _selectedServer = null; _clickedServer = null; _clickedAt = 0d; VisibleServers.Clear(); CloseCharacter(); UnwatchServers(); _gui = null; _guiSearched = false; }
        private static void CloseCharacter()
        {
            // Nothing was built, so there is nothing to restore.
            if (_custom == null && _name == null && _appearance == null) return;
            // Native blocking is undone before the overlay panels are destroyed.
            Native.Restore();

            // Object.Destroy takes effect at frame end, so deactivating first hides the panel
            // immediately.
            if (_custom != null) { _custom.gameObject.SetActive(false); Object.Destroy(_custom.gameObject); }
            if (_name != null) { _name.gameObject.SetActive(false); Object.Destroy(_name.gameObject); }
            _name = null; _custom = null; _appearance = null; _create = null; _characterError = null;
        }
        private static void BuildCharacter(FejdStartup menu)
        {
            _appearance = menu.m_newCharacterPanel.GetComponentInChildren<PlayerCustomizaton>(true);
            // Without a customization component no panel is built; _custom stays null, so the next
            // Tick retries.
            if (_appearance == null) return;
            Transform overlay = menu.m_characterSelectScreen.transform;
            _custom = Kit.Panel(overlay, Lang.T("core.new_character", "New character"), 340f);
            StartFlow.Place((RectTransform)_custom.transform, new Vector2(40f, -150f), new Vector2(0f, 1f));
            // Index 0 sets the male toggle and 1 the female one; both toggles are written, keeping
            // exactly one on.
            Kit.Segmented(_custom.Content, new[] { Lang.T("core.male", "Male"), Lang.T("core.female", "Female") }, _appearance.m_femaleToggle.isOn ? 1 : 0, i => { _appearance.m_maleToggle.isOn = i == 0; _appearance.m_femaleToggle.isOn = i == 1; });
            Slider(_custom.Content, Lang.T("core.skin_tone", "Skin tone"), _appearance.m_skinHue);
            _hair = Choice(_custom.Content, Lang.T("core.hair", "Hair"), _appearance.OnHairLeft, _appearance.OnHairRight);
            _beard = Choice(_custom.Content, Lang.T("core.beard", "Beard"), _appearance.OnBeardLeft, _appearance.OnBeardRight);
            Slider(_custom.Content, Lang.T("core.hair_tone", "Hair tone"), _appearance.m_hairTone);
            Slider(_custom.Content, Lang.T("core.blondness", "Blondness"), _appearance.m_hairLevel);

            _name = Kit.Panel(overlay, null, 480f);
            // No title handle: the native sign and exact native error own both names.
            StartFlow.Place((RectTransform)_name.transform, new Vector2(0f, -840f), new Vector2(0.5f, 1f));
            Kit.Section(_name.Content, Lang.T("core.name", "Name"));
            KitTextField field = Kit.TextField(_name.Content, menu.m_csNewCharacterName.text, value => menu.m_csNewCharacterName.text = value);
            field.Live = true;
            field.MaxLength = menu.m_csNewCharacterName.characterLimit;
            field.NativeInput.characterValidation = menu.m_csNewCharacterName.characterValidation;
            TMP_Text nativeError = menu.m_newCharacterError.GetComponentInChildren<TMP_Text>(true);
            _characterError = Kit.Label(_name.Content, "NameError", nativeError != null ? nativeError.text : Lang.T("core.name_in_use", "Name already in use"));
            _characterError.color = Theme.Bad;
            _characterError.gameObject.SetActive(menu.m_newCharacterError.activeSelf);
            Kit.Button(_name.Foot, Lang.T("core.cancel", "Cancel"), menu.OnNewCharacterCancel);
            _create = Kit.Button(_name.Foot, Lang.T("core.create", "Create"), () => menu.OnNewCharacterDone(false), true);
            // Blocking the native panel last leaves it in place underneath while the overlay takes
            // input.
            Native.Block(menu.m_newCharacterPanel.transform);
        }
        // Live reflects each drag value to the native slider, so the real rig follows it.
        private static void Slider(Transform parent, string label, Slider native)
        {
            Kit.Section(parent, label);
            KitSlider control = Kit.Slider(parent, native.minValue, native.maxValue, native.value,
                0.01f, value => native.value = value);
            control.Live = true;
        }
        private static TMP_Text Choice(Transform parent, string title, Action previous, Action next)
        {
            Kit.Section(parent, title);
            RectTransform row = TipParts.Stack(parent, title, true);
            KitButton left = Kit.Button(row, null, previous);
            left.Glyph = "left"; left.HoverName = Lang.T("core.previous_of", "Previous {0}", title); left.Square = true; left.Compact = true;
            TextMeshProUGUI value = Kit.Label(row, "Value", "");
            // Wider than the neighbouring buttons: a hair name needs the room, and it lifts this
            // row's height above them. The side buttons otherwise stretch to match that height.
            value.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            KitButton right = Kit.Button(row, null, next);
            right.Glyph = "right"; right.HoverName = Lang.T("core.next_of", "Next {0}", title); right.Square = true; right.Compact = true;
            return value;
        }
        private sealed class JoinPrompt : MonoBehaviour
        {
            // Success is retained across one synchronous stock failure check; any other
            // termination cannot leave selection forever shadowed by a visible join row.
            internal bool Joining;
            private void OnDestroy()
            {
                // Only the current prompt clears the shared reference; a replaced prompt leaves
                // its successor alone.
                if (!ReferenceEquals(_joinPrompt, this)) return;
                _joinPrompt = null;
                if (!Joining) CancelJoin(); // Password stays process-static while native JoinServer can still consume it.
            }
        }
    }
}
