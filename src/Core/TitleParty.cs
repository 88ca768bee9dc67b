/*
 * Fills the title menu's character-select screen with one figure per seated profile around the
 * menu campfire, either on two spawned log benches or at a standing spot, and hides the menu's own
 * single preview figure. Harmony patches on FejdStartup drive it: the Update postfix calls Update
 * every frame, which reseats when the profile list, the selected index or the start-fade state
 * changes, then retries placement, refits the camera, eases the spotlight, positions name labels
 * and tests hover and clicks. The UpdateCamera prefix hands camera motion to Glide while a fitted
 * view is held. All state is static and shared by these paths. ClearParty returns it to its
 * starting values, and an exception in the per-frame path goes through Fail, which clears
 * everything and latches failure until the character list is refreshed or the camp is reset.
 */
using System;
using System.Collections.Generic;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CyriBex.Core
{
    internal static class TitleParty
    {
        /// <summary>
        /// The per-user toggle; its Changed event calls Reset, so flipping it tears down the
        /// current camp and clears the failure latch.
        /// </summary>
        private static Setting<bool> _enabled;
        /// <summary>
        /// Set by Fail or by a failed Frame; while true, UpdateParty only clears, until
        /// RefreshCharacters or Reset lowers it.
        /// </summary>
        private static bool _partyFailed;
        /// <summary>
        /// Forces Reseat on the next UpdateParty; it starts true so the first visible frame builds
        /// the party.
        /// </summary>
        private static bool _partyDirty = true;
        /// <summary>
        /// True once UpdateParty has run since the last ClearParty, so Update and the patches clear
        /// only when something was built.
        /// </summary>
        private static bool _live;
        /// <summary>
        /// Spawned figures, in spawn order rather than seat order; each member records its own
        /// Slot.
        /// </summary>
        private static readonly List<PartyMember> _party = new List<PartyMember>();
        /// <summary>
        /// Profiles by seat index from the last Reseat, handed back to TitlePartyRules.Seat
        /// together with the current list.
        /// </summary>
        private static PlayerProfile[] _seats;
        private static List<PlayerProfile> _seenProfiles;
        /// <summary>
        /// Snapshot of the menu's list reference, count and selected index; a count of -1 can never
        /// equal a list's Count, so the first check always reseats.
        /// </summary>
        private static int _seenCount = -1, _seenIndex = int.MinValue;
        /// <summary>
        /// One camp figure. At is its position in camp coordinates, Body is the box for hover ray
        /// tests and NameAt is the world point its label hangs from. Placed means it has a valid
        /// spot and is active. Grounded is set only for bench-seated figures and blocks the hover
        /// wave. WaveKnown and Waves cache the animator trigger lookup, and EmoteAfter is the
        /// earliest time it may wave again.
        /// </summary>
        internal sealed class PartyMember { internal GameObject Object; internal PlayerProfile Profile; internal Animator Animator;
            internal float EmoteAfter; internal int Slot; internal TitlePartyRules.Spot At; internal bool Placed, Grounded, WaveKnown, Waves, NameOn;
            internal Bounds Body; internal Vector3 NameAt; internal RectTransform Name; internal TMPro.TextMeshProUGUI NameText, NameShade; internal Image Underline; }
        /// <summary>
        /// The menu's own preview instance, deactivated while the party owns the view, plus the
        /// menu it came from; ShowPreview destroys it and may rebuild the menu preview.
        /// </summary>
        private static GameObject _hiddenPreview;
        private static FejdStartup _previewMenu;
        /// <summary>
        /// Unscaled time of the last figure or name click; negative infinity means no click yet, so
        /// the camera-pause window has already elapsed.
        /// </summary>
        private static double _figureClickAt = Double.NegativeInfinity;
        /// <summary>
        /// Figure under the pointer, figure of the selected profile, and figure on which the left
        /// button went down.
        /// </summary>
        private static PartyMember _hovered, _selected, _pressed;
        /// <summary>
        /// Pointer position at the press, measured against the release position to tell a click
        /// from a drag.
        /// </summary>
        private static Vector3 _pressedFrom;
        /// <summary>
        /// Set through CampNamePressed while a name label is held down; it pauses camera easing the
        /// same way a pressed figure does.
        /// </summary>
        private static bool _namePressed = false;
        /// <summary>
        /// Unscaled times when unplaced figures were first seen and last retried; -1 means no retry
        /// window is running.
        /// </summary>
        private static float _groundStart = -1, _groundLast = -1;

        /// <summary>
        /// True once Frame has succeeded; the camp axes and the saved camera pose below are valid
        /// only while it is.
        /// </summary>
        private static bool _framed;
        /// <summary>
        /// Camp frame: _origin is the campfire, _away is a flat unit vector from the fire toward
        /// the character camera marker, and _right lies perpendicular to it along the ground. World
        /// and Flat convert through these axes.
        /// </summary>
        private static Vector3 _origin;
        private static Vector3 _right;
        private static Vector3 _away;
        /// <summary>
        /// Starting rotation of spawned figures, looking horizontally from the preview point toward
        /// the camera marker.
        /// </summary>
        private static Quaternion _facing;
        private static Camera _view;
        /// <summary>
        /// Camera pose from before the party took over, which ClearParty puts back.
        /// </summary>
        private static Vector3 _savedLensAt;
        /// <summary>
        /// _campTurn is the camera marker's rotation; it serves as the frame for fitting and as the
        /// final camera facing.
        /// </summary>
        private static Quaternion _savedLensTurn, _campTurn;
        /// <summary>
        /// Aspect, field of view and viewport edges used by the last FitCamera; -1 forces a refit,
        /// and UpdateParty refits whenever any of them changes.
        /// </summary>
        private static float _fitAspect = -1f, _fitFov = -1f;
        private static float _fitRight = -1f, _fitLeft = -1f;
        /// <summary>
        /// Layers hit by the ground rays and the standing clearance check; _ungrounded counts
        /// figures that PlaceAll could not place.
        /// </summary>
        private static int _groundMask, _ungrounded = 0;
        /// <summary>
        /// Height of the preview point, passed to SupportsStanding.
        /// </summary>
        private static float _groundAnchorY;
        /// <summary>
        /// The two spawned log benches; bench i provides chair slots 2i and 2i+1.
        /// </summary>
        private static readonly GameObject[] _benches = new GameObject[2];
        /// <summary>
        /// Chair components by seat slot, ordered on each bench by position along the camera
        /// marker's right axis.
        /// </summary>
        private static readonly Chair[] _chairs = new Chair[5];
        /// <summary>
        /// Forces the next hover ray test even when pointer and camera are unchanged, as after a
        /// figure is placed.
        /// </summary>
        private static bool _hoverStale = true;
        private static Vector3 _pointer;
        private static Vector3 _viewAt;
        private static Quaternion _viewTurn;
        /// <summary>
        /// True while the fitted view owns the camera; Glide then reports ownership so the menu's
        /// own UpdateCamera is skipped.
        /// </summary>
        private static bool _cameraHeld;
        /// <summary>
        /// _cameraArrived turns true after the first finished glide and selects the ease length for
        /// later ones; _fading mirrors CharacterSelect.Starting.
        /// </summary>
        private static bool _cameraArrived, _cameraMoving, _fading;
        /// <summary>
        /// Glide target position and forward direction, and the pose captured when a glide starts.
        /// </summary>
        private static Vector3 _cameraAt, _cameraForward, _cameraFrom;
        private static Quaternion _cameraTurnFrom;
        /// <summary>
        /// Seconds into the current glide and its total length; an elapsed value of 0 tells Glide
        /// to capture its start pose.
        /// </summary>
        private static float _cameraElapsed, _cameraSeconds;
        private static Light _light;
        /// <summary>
        /// Spotlight offset from the selected figure, plus the target and start positions while it
        /// eases over 0.45 seconds.
        /// </summary>
        private static Vector3 _lightOffset, _lightAt, _lightFrom;
        private static float _lightElapsed;
        private static Quaternion _lightTurn;
        private static bool _lightMoving;
        /// <summary>
        /// Container for all name labels, under the character-select screen.
        /// </summary>
        private static RectTransform _names;
        /// <summary>
        /// Canvas camera for screen-to-local conversion; it is null for screen-space overlay
        /// canvases, as RectTransformUtility expects.
        /// </summary>
        private static Camera _namesCamera;
        /// <summary>
        /// _namesStale forces labels to be repositioned; _namesShown mirrors whether the container
        /// is active, following CharacterSelect.CanSelect.
        /// </summary>
        private static bool _namesStale = true, _namesShown;
        private static Vector3 _namesViewAt;
        private static Quaternion _namesViewTurn;
        private static int _screenWidth, _screenHeight;

        /// <summary>
        /// Registers the toggle, a Ledger cleanup that unhooks the toggle and clears the camp, and
        /// the Harmony patches in Patches. If patching throws, every patch from this Harmony
        /// instance is removed before the exception propagates, so no half-applied set stays
        /// behind.
        /// </summary>
        internal static void Init(SettingsPage page)
        {
            _enabled = page.Toggle("title_party", "Title campfire character", true, SettingPolicy.Personal, true);
            _enabled.Changed += Reset;
            Ledger.Add("title party", () => { _enabled.Changed -= Reset; Reset(); });
            var harmony = new HarmonyLib.Harmony("miteren.cyribex.core.titleparty");
            try
            {
                harmony.PatchAll(typeof(Patches));
            }
            catch
            {
                harmony.UnpatchSelf();
                throw;
            }
            LedgerTrack.Patch(harmony, "title party");
        }

        /// <summary>
        /// Destroy only takes effect after the current frame's update, so the object is deactivated
        /// first to drop it from view at once.
        /// </summary>
        private static void Discard(GameObject go)
        {
            if (go == null) return;
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
        }
        /// <summary>
        /// Destroys the figure and its label and nulls the label fields, so StyleNames and
        /// UpdateNames skip them.
        /// </summary>
        private static void Discard(PartyMember member)
        {
            Discard(member.Object);
            if (member.Name != null) Discard(member.Name.gameObject);
            member.Name = null; member.NameText = member.NameShade = null; member.Underline = null;
        }
        /// <summary>
        /// Returns all static state to its starting values. It restores the camera pose saved by
        /// Frame and destroys figures, benches, the light and labels. It marks the party dirty so
        /// the next visible frame reseats. OnDestroy passes restorePreview false, so a menu that is
        /// going away does not rebuild its preview.
        /// </summary>
        private static void ClearParty(bool restorePreview = true)
        {
            if (_framed && _view != null) _view.transform.SetPositionAndRotation(_savedLensAt, _savedLensTurn);
            foreach (var d in _party) Discard(d);
            for (int i = 0; i < _benches.Length; i++) { Discard(_benches[i]); _benches[i] = null; }
            // The chairs belonged to the benches just destroyed.
            Array.Clear(_chairs, 0, _chairs.Length);
            _party.Clear(); _seats = null; _hovered = null; _selected = null; _pressed = null; _partyDirty = true;
            _seenProfiles = null; _seenCount = -1; _seenIndex = int.MinValue; _framed = false; _view = null;
            _hoverStale = true;
            _ungrounded = 0; _groundStart = _groundLast = -1;
            _cameraHeld = false; _cameraArrived = false; _figureClickAt = Double.NegativeInfinity; _namePressed = false;
            _cameraMoving = false; _fading = false;
            if (_light != null) Discard(_light.gameObject);
            _light = null; _lightMoving = false;
            if (_names != null) Discard(_names.gameObject);
            _names = null; _namesCamera = null; _namesStale = true; _namesShown = false;
            _live = false;
            ShowPreview(restorePreview);
        }
        /// <summary>
        /// Gives the preview back to the menu. The hidden instance is destroyed, not reactivated.
        /// If the menu still points at it, that reference is cleared, and with restorePreview true
        /// and an in-range index, SetupCharacterPreview builds a fresh preview for the selected
        /// profile.
        /// </summary>
        private static void ShowPreview(bool restorePreview = true)
        {
            var go = _hiddenPreview;
            var menu = _previewMenu;
            // The fields are cleared before any call, so when the SetupCharacterPreview patch
            // re-enters through HidePreview it finds nothing hidden.
            _hiddenPreview = null;
            _previewMenu = null;
            if (go == null) return;
            Discard(go);
            if (menu == null || menu.m_playerInstance != go) return;
            menu.m_playerInstance = null;
            if (!restorePreview) return;
            var profiles = menu.m_profiles;
            int index = menu.m_profileIndex;
            if (profiles != null && index >= 0 && index < profiles.Count) menu.SetupCharacterPreview(profiles[index]);
        }
        /// <summary>
        /// Also clears the failure latch, so a toggle change or a new menu Start lets the camp try
        /// again.
        /// </summary>
        private static void Reset() { ClearParty(); _partyFailed = false; }
        /// <summary>
        /// Called when the menu rebuilds its character list: it forces a reseat and forgets an
        /// earlier failure.
        /// </summary>
        internal static void RefreshCharacters() { _partyDirty = true; _partyFailed = false; }
        /// <summary>
        /// The camp is active only when both toggles are on and the character-select panel is
        /// active in the hierarchy.
        /// </summary>
        private static bool Shown(FejdStartup menu) { return _enabled.Value && CharacterSelect.Enabled && menu.m_selectCharacterPanel != null && menu.m_selectCharacterPanel.activeInHierarchy; }

        private static void Update(FejdStartup menu)
        {
            // No camp in batch mode, where nothing is rendered.
            if (Application.isBatchMode) return;
            if (Shown(menu)) UpdateParty(menu); else if (_live) ClearParty();
        }

        /// <summary>
        /// Per-frame work in a fixed order: reseat if needed, retry placement, refit, ease the
        /// light, then labels, hover and preview hiding. Any exception ends in Fail, which also
        /// stops later frames from repeating it.
        /// </summary>
        private static void UpdateParty(FejdStartup menu)
        {
            if (_partyFailed || menu.m_profiles == null) { if (_live) ClearParty(); return; }
            _live = true;
            try
            {
                var profiles = menu.m_profiles;
                bool starting = CharacterSelect.Starting(menu);
                // A change in the start-fade state forces a reseat, so the Focus inside Reseat
                // sees the new _fading value.
                if (_fading != starting) _partyDirty = true;
                _fading = starting;
                // Comparing the list reference catches a replaced list of the same size; the count
                // and index catch edits and selection moves.
                if (_partyDirty || !ReferenceEquals(profiles, _seenProfiles) || profiles.Count != _seenCount || menu.m_profileIndex != _seenIndex)
                {
                    _partyDirty = false;
                    _seenProfiles = profiles; _seenCount = profiles.Count; _seenIndex = menu.m_profileIndex;
                    Reseat(menu);
                    // Reseat may have cleared the party and latched failure; nothing further may
                    // run on that cleared state.
                    if (_partyFailed) return;
                }
                RetryGround();
                // Viewport edges are compared within 0.001 so float noise does not cause refits,
                // while any change in aspect or field of view refits.
                if (_view != null && (_view.aspect != _fitAspect || _view.fieldOfView != _fitFov
                    || Mathf.Abs(CharacterSelect.CampViewportRight() - _fitRight) > 0.001f || Mathf.Abs(CharacterSelect.CampViewportLeft() - _fitLeft) > 0.001f)) FitCamera();
                MoveLight();
                // One CanSelect result is shared by labels and hover, so both follow the same
                // state in a frame.
                bool can = CharacterSelect.CanSelect(menu); UpdateNames(menu, can);
                UpdateHover(menu, can); HidePreview(menu);
            }
            catch (Exception e) { Fail(e); }
        }
        /// <summary>
        /// Clears the camp and latches failure so the error is not retried every frame; the warning
        /// is logged once under its key.
        /// </summary>
        private static void Fail(Exception e)
        {
            ClearParty(); _partyFailed = true;
            MwLog.WarnOnce("title-party", "Camp characters unavailable: " + e.Message);
        }

        /// <summary>
        /// Builds the camp frame from the preview point, the camera marker and the campfire, saves
        /// the camera pose and precomputes the light offset. It returns false, leaving _framed
        /// false, when a needed menu part is missing, when the marker's flattened forward or the
        /// flattened preview-to-marker offset has squared length under 0.0001, or when the main
        /// camera has no Camera component.
        /// </summary>
        private static bool Frame(FejdStartup menu)
        {
            var fire = menu.m_characterPreviewPoint;
            var chair = menu.m_cameraMarkerCharacter;
            if (fire == null || chair == null || menu.m_mainCamera == null || menu.m_playerPrefab == null) return false;
            var forward = chair.forward; forward.y = 0;
            var toChair = chair.position - fire.position; toChair.y = 0;
            if (forward.sqrMagnitude < 0.0001f || toChair.sqrMagnitude < 0.0001f) return false;
            toChair.Normalize();
            // _right = up × _away is a unit vector here because _away is flat and unit, so the two
            // axes are orthonormal on the ground.
            _away = chair.position - Campfire(menu, fire); _away.y = 0; _away.Normalize();
            _right = Vector3.Cross(Vector3.up, _away);
            _origin = Campfire(menu, fire);
            _groundAnchorY = fire.position.y;
            _facing = Quaternion.LookRotation(toChair);
            _view = menu.m_mainCamera.GetComponent<Camera>();
            if (_view == null) return false;
            _savedLensAt = _view.transform.position; _savedLensTurn = _view.transform.rotation;
            _campTurn = chair.rotation;
            // Invalidates the previous fit, so the next check refits.
            _fitRight = _fitLeft = _fitFov = _fitAspect = -1f;
            _groundMask = LayerMask.GetMask("Default", "static_solid", "terrain");
            // The light sits LightHeight above its figure and LightForward toward the marker,
            // aimed at a point LightAim above the figure.
            _lightOffset = Vector3.up * TitlePartyRules.LightHeight + toChair * TitlePartyRules.LightForward;
            _lightTurn = Quaternion.LookRotation(Vector3.up * TitlePartyRules.LightAim - _lightOffset);
            _framed = true;
            return true;
        }

        /// <summary>
        /// Prefers the MenuFire child of the scene root named Static and falls back to the given
        /// transform's position when that is absent.
        /// </summary>
        private static Vector3 Campfire(FejdStartup menu, Transform fallback)
        {
            foreach (var root in menu.gameObject.scene.GetRootGameObjects())
                if (root.name == "Static")
                {
                    var fire = root.transform.Find("MenuFire");
                    if (fire != null) return fire.position;
                }
            return fallback.position;
        }

        /// <summary>
        /// Linear search with SameProfile; a null profile or no match gives null.
        /// </summary>
        private static PartyMember Member(PlayerProfile profile)
        {
            if (profile == null) return null;
            for (int i = 0; i < _party.Count; i++) if (SameProfile(_party[i].Profile, profile)) return _party[i];
            return null;
        }

        /// <summary>
        /// Assigns profiles to seats with TitlePartyRules.Seat, then keeps, moves or removes
        /// existing figures, spawns figures for empty seats, places them, resolves the selected
        /// figure and refreshes labels and focus. Throws when the selected profile has no spawned
        /// figure, which UpdateParty turns into Fail.
        /// </summary>
        private static void Reseat(FejdStartup menu)
        {
            // Without a frame nothing can be placed, so the camp is cleared and latched as failed.
            if (!_framed && !Frame(menu)) { ClearParty(); _partyFailed = true; return; }
            var seats = TitlePartyRules.Seat(_seats, menu.m_profiles, menu.m_profileIndex, SameProfile);
            // Walks backwards so that RemoveAt does not skip the next member.
            for (int i = _party.Count - 1; i >= 0; i--)
            {
                var member = _party[i];
                // Reuse gives the member's new seat index, negative if it has none, and can
                // replace its stored profile through ref.
                int slot = TitlePartyRules.Reuse(seats, ref member.Profile, SameProfile);
                if (slot < 0)
                {
                    if (_hovered == member) _hovered = null;
                    if (_pressed == member) _pressed = null;
                    Discard(member); _party.RemoveAt(i);
                }
                else if (slot != member.Slot) { member.Slot = slot; member.Placed = member.Grounded = false; }
            }
            for (int i = 0; i < seats.Length; i++) if (Member(seats[i]) == null) Spawn(menu, seats[i], i);
            _seats = seats;
            // Every reseat starts a fresh ground-retry window.
            _groundStart = _groundLast = -1f;
            PlaceAll();
            int selected = menu.m_profileIndex;
            _selected = selected >= 0 && selected < menu.m_profiles.Count ? Member(menu.m_profiles[selected]) : null;
            if (selected >= 0 && selected < menu.m_profiles.Count && (_selected == null || _selected.Object == null)) throw new InvalidOperationException("Selected camp figure unavailable");
            Names(menu);
            Focus();
        }

        /// <summary>
        /// Two profiles match when both are non-null and share file name and file source, so a
        /// reloaded list still matches existing figures.
        /// </summary>
        private static bool SameProfile(PlayerProfile a, PlayerProfile b) { return a != null && b != null && a.GetFilename() == b.GetFilename() && a.m_fileSource == b.m_fileSource; }

        /// <summary>
        /// Instantiates the player prefab at the campfire with network-view initialization
        /// suppressed, restoring the previous flag even if that fails. It destroys the rigidbody,
        /// disables colliders and loads the profile's saved data onto the Player. On failure the
        /// partial instance is destroyed and a warning logged once; no member is added, so the seat
        /// stays empty until the next reseat.
        /// </summary>
        private static void Spawn(FejdStartup menu, PlayerProfile profile, int slot)
        {
            GameObject go = null;
            try
            {
                bool wasInitDisabled = ZNetView.m_forceDisableInit;
                try { ZNetView.m_forceDisableInit = true; go = UnityEngine.Object.Instantiate(menu.m_playerPrefab, _origin, _facing); }
                finally { ZNetView.m_forceDisableInit = wasInitDisabled; }
                var rigidBody = go.GetComponent<Rigidbody>();
                if (rigidBody != null) UnityEngine.Object.Destroy(rigidBody);
                foreach (var col in go.GetComponentsInChildren<Collider>()) col.enabled = false;
                foreach (var animator in go.GetComponentsInChildren<Animator>()) animator.updateMode = AnimatorUpdateMode.Normal;
                profile.LoadPlayerData(go.GetComponent<Player>());
                _party.Add(new PartyMember { Object = go, Profile = profile, Slot = slot, Animator = go.GetComponentInChildren<Animator>() });
            }
            catch (Exception e) { Discard(go); MwLog.WarnOnce("title-party-spawn", "Camp figure unavailable: " + e.Message); }
        }

        /// <summary>
        /// Converts camp coordinates to world; for example, Right 1 and Away 2 give _origin +
        /// _right + 2·_away at the campfire's height.
        /// </summary>
        private static Vector3 World(TitlePartyRules.Spot spot) { return _origin + _right * spot.Right + _away * spot.Away; }
        /// <summary>
        /// Inverse of World for a horizontal offset: dot products with the orthonormal axes recover
        /// Right and Away, and height is dropped.
        /// </summary>
        private static TitlePartyRules.Spot Flat(Vector3 offset) { return new TitlePartyRules.Spot(Vector3.Dot(offset, _right), Vector3.Dot(offset, _away)); }

        /// <summary>
        /// Casts from 3 units above the point downward over 6 units, so ground within 3 units above
        /// or below counts. Hits on players, chairs, spawned benches and surfaces whose normal y is
        /// below LevelNormal are ignored, and the highest remaining hit wins. Returns false and
        /// negative infinity when nothing qualifies.
        /// </summary>
        private static bool GroundAt(Vector3 at, out float y)
        {
            y = Single.NegativeInfinity;
            var hits = Physics.RaycastAll(at + Vector3.up * 3f, Vector3.down, 6f, _groundMask, QueryTriggerInteraction.Ignore);
            foreach (var hit in hits)
            {
                if (hit.collider.GetComponentInParent<Player>() != null || hit.collider.GetComponentInParent<Chair>() != null) continue;
                bool bench = false;
                foreach (var probe in _benches) if (probe != null && hit.transform.IsChildOf(probe.transform)) { bench = true; break; }
                if (bench || hit.normal.y < TitlePartyRules.LevelNormal) continue;
                y = Mathf.Max(y, hit.point.y);
            }
            return !Single.IsNegativeInfinity(y);
        }

        /// <summary>
        /// Spawns bench index once and returns true right away if it already exists. The log prefab
        /// is turned so its first seat faces the campfire, shifted so the midpoint of its two seats
        /// lands on the rule's bench center, and raised onto the highest ground under its
        /// footprint. Returns false when the ground or the prefab is missing or SupportsBench
        /// rejects the slope. Throws for a prefab without two seats or solid colliders. The partial
        /// bench is destroyed in every failure case, and the init flag is always restored.
        /// </summary>
        private static bool Bench(int index)
        {
            if (_benches[index] != null) return true;
            var point = World(TitlePartyRules.BenchCenter(index));
            if (!GroundAt(point, out var supportY)) return false;
            var prefab = LoadingArt.Find<GameObject>("Assets/GameElements/Pieces/piece_logbench01.prefab");
            if (prefab == null) return false;
            GameObject bench = null;
            bool wasInitDisabled = ZNetView.m_forceDisableInit;
            try
            {
                ZNetView.m_forceDisableInit = true;
                bench = UnityEngine.Object.Instantiate(prefab, point, Quaternion.identity);
                _benches[index] = bench;
                var chairs = bench.GetComponentsInChildren<Chair>(true);
                if (chairs.Length != 2 || chairs[0].m_attachPoint == null || chairs[1].m_attachPoint == null) throw new InvalidOperationException("Camp log requires two chair attachments");
                var toScene = _origin - point; toScene.y = 0;
                // The seat's facing in bench space, flattened; SeatYaw gives the yaw that turns
                // this direction toward the camp origin.
                var localSees = bench.transform.InverseTransformDirection(chairs[0].m_attachPoint.forward); localSees.y = 0;
                bench.transform.rotation = Quaternion.AngleAxis(TitlePartyRules.SeatYaw(localSees.x, localSees.z, toScene.x, toScene.z), Vector3.up);
                var mid = (chairs[0].m_attachPoint.position + chairs[1].m_attachPoint.position) * 0.5f;
                // Only horizontal; the height comes later from the ground probes.
                var shift = point - mid; shift.y = 0;
                bench.transform.position += shift;
                Bounds support = default;
                bool any = false;
                foreach (var col in bench.GetComponentsInChildren<Collider>(true))
                    if (!col.isTrigger) { if (!any) support = col.bounds; else support.Encapsulate(col.bounds); any = true; }
                if (!any) throw new InvalidOperationException("Camp log has no support bounds");
                float low = Single.PositiveInfinity, high = Single.NegativeInfinity;
                // Bit 1 of i picks x and bit 2 picks z, so i = 0, 1, 2, 3 covers the four
                // footprint corners, all probed at the center's height.
                for (int i = 0; i < 4; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? support.min.x : support.max.x, point.y, (i & 2) == 0 ? support.min.z : support.max.z);
                    if (!GroundAt(corner, out float cornerY)) { Discard(bench); _benches[index] = null; return false; }
                    low = Mathf.Min(low, cornerY); high = Mathf.Max(high, cornerY);
                }
                if (!TitlePartyRules.SupportsBench(low, high)) { Discard(bench); _benches[index] = null; return false; }
                // For example, with the highest corner at 10.2 and the collider bottom at 10.0,
                // the bench rises 0.2 and rests on the highest point.
                bench.transform.position += Vector3.up * (high - support.min.y);
                // Orders the pair by projection on the camera marker's right axis, so slot 2i is
                // the seat nearer the camera's left.
                if (Vector3.Dot(chairs[0].m_attachPoint.position, _campTurn * Vector3.right) > Vector3.Dot(chairs[1].m_attachPoint.position, _campTurn * Vector3.right))
                    { var held = chairs[0]; chairs[0] = chairs[1]; chairs[1] = held; }
                for (int offset = 0; offset < 2; offset++) _chairs[index * 2 + offset] = chairs[offset];
                // After measuring, scripts and colliders are switched off so the bench is only
                // scenery; GroundAt also skips its hits through the hierarchy check.
                foreach (var script in bench.GetComponentsInChildren<MonoBehaviour>(true)) script.enabled = false;
                foreach (var col in bench.GetComponentsInChildren<Collider>(true)) col.enabled = false;
                return true;
            }
            catch { Discard(bench); _benches[index] = null; throw; }
            finally { ZNetView.m_forceDisableInit = wasInitDisabled; }
        }

        /// <summary>
        /// Makes sure both benches exist when anyone needs seating, then places each unplaced
        /// figure and counts those still left. The first frame that has any left starts the retry
        /// window.
        /// </summary>
        private static void PlaceAll()
        {
            _ungrounded = 0;
            if (_party.Count > 0) { Bench(0); Bench(1); }
            foreach (var member in _party)
            {
                if (member.Object == null) continue;
                if (!member.Placed) Place(member);
                if (!member.Placed) _ungrounded++;
            }
            if (_ungrounded > 0 && _groundStart < 0) _groundStart = Time.unscaledTime;
        }
        /// <summary>
        /// Hides the figure until a spot is found, so a figure that cannot be placed stays
        /// inactive. Slots below BenchSeats sit on chair Slot of bench Slot/2; slot 3, for example,
        /// is bench 1's second seat. Root motion is switched off so the sit animation cannot move
        /// the figure off the attach point. The hover box is 0.9 by 1.3 by 0.9 around the seat, and
        /// the label anchor is 1.3 above it.
        /// </summary>
        private static void Place(PartyMember member)
        {
            member.Object.SetActive(false);
            if (member.Slot >= TitlePartyRules.BenchSeats) { PlaceStanding(member); return; }
            if (!Bench(member.Slot / 2)) return;
            var spot = _chairs[member.Slot];
            if (spot == null || member.Animator == null) return;
            member.Object.transform.SetPositionAndRotation(spot.m_attachPoint.position, spot.m_attachPoint.rotation);
            member.Animator.applyRootMotion = false;
            member.Placed = member.Grounded = true;
            member.At = Flat(spot.m_attachPoint.position - _origin);
            member.Body = new Bounds(spot.m_attachPoint.position + Vector3.up * 0.5f, new Vector3(0.9f, 1.3f, 0.9f));
            member.NameAt = spot.m_attachPoint.position + Vector3.up * 1.3f;
            member.Object.SetActive(true);
            member.Animator.SetBool(spot.m_attachAnimation, true);
            _hoverStale = _namesStale = true;
        }
        /// <summary>
        /// Places at StandingSpot only when ground is found there and at four corners 0.25 along
        /// each camp axis, when SupportsStanding accepts that spread against the preview point's
        /// height with argument 1, and when a capsule of radius 0.6 from 0.65 to 1.35, covering
        /// about 0.05 to 1.95 above ground, hits nothing. The figure stands on the highest probe,
        /// faces the campfire and keeps Grounded false, which lets it wave.
        /// </summary>
        private static void PlaceStanding(PartyMember member)
        {
            if (member.Animator == null) return;
            var at = World(TitlePartyRules.StandingSpot);
            if (!GroundAt(at, out float baseY)) return;
            float low = baseY, high = baseY;
            for (int i = 0; i < 4; i++)
            {
                var corner = at + _right * ((i & 1) == 0 ? -0.25f : 0.25f)
                    + _away * ((i & 2) == 0 ? -0.25f : 0.25f);
                if (!GroundAt(corner, out float cornerY)) return;
                low = Mathf.Min(low, cornerY); high = Mathf.Max(high, cornerY);
            }
            if (!TitlePartyRules.SupportsStanding(low, high, _groundAnchorY, 1f)) return;
            at.y = high;
            if (Physics.CheckCapsule(at + Vector3.up * 0.65f, at + Vector3.up * 1.35f, 0.6f, _groundMask, QueryTriggerInteraction.Ignore)) return;
            var toCamp = _origin - at; toCamp.y = 0;
            member.Object.transform.SetPositionAndRotation(at, Quaternion.LookRotation(toCamp));
            member.Animator.applyRootMotion = false;
            member.Placed = true; member.Grounded = false;
            member.At = Flat(at - _origin);
            member.Body = new Bounds(at + Vector3.up * 0.9f, new Vector3(0.9f, 1.8f, 0.9f));
            member.NameAt = at + Vector3.up * TitlePartyRules.NameHeight;
            member.Object.SetActive(true);
            _hoverStale = _namesStale = true;
        }

        /// <summary>
        /// While figures stay unplaced, re-runs PlaceAll and Focus whenever GroundRetryDue allows.
        /// Once GroundRetryOpen reports the window since _groundStart closed, the count is zeroed
        /// and retries stop until the next reseat.
        /// </summary>
        private static void RetryGround()
        {
            if (_ungrounded == 0) return;
            float now = Time.unscaledTime;
            if (!TitlePartyRules.GroundRetryOpen(now - _groundStart)) { _ungrounded = 0; return; }
            if (!TitlePartyRules.GroundRetryDue(_groundLast, now)) return;
            _groundLast = now;
            PlaceAll();
            Focus();
        }

        /// <summary>
        /// Aims the view and spotlight at the selected figure. During the start fade with the
        /// camera held, nothing changes. With no placed selection, the camera goes back to the menu
        /// and the light turns off. Otherwise the fit is recomputed and the light is created on
        /// first use, snapped into place if it was off, or eased from where it stands.
        /// </summary>
        private static void Focus()
        {
            if (TitlePartyRules.KeepFadeView(_fading, _cameraHeld)) return;
            StyleNames();
            if (_selected == null || _selected.Object == null || !_selected.Placed) { _cameraHeld = false; _cameraMoving = false; if (_light != null) _light.enabled = false; return; }
            var at = _selected.Object.transform.position;
            FitCamera();
            var offset = _lightOffset;
            _lightTurn = Quaternion.LookRotation(Vector3.up * TitlePartyRules.LightAim - offset);
            var from = at + offset;
            if (_light == null) { var go = new GameObject("CyriBex.CampLight"); go.transform.SetPositionAndRotation(from, _lightTurn); _light = go.AddComponent<Light>(); _light.type = LightType.Spot; _light.color = new Color(TitlePartyRules.LightRed, TitlePartyRules.LightGreen, TitlePartyRules.LightBlue); _light.intensity = TitlePartyRules.LightIntensity; _light.range = TitlePartyRules.LightRange; _light.spotAngle = TitlePartyRules.LightAngle; _light.shadows = LightShadows.None; _lightMoving = false; }
            else if (!_light.enabled) { _light.transform.position = from; _light.enabled = true; _lightMoving = false; }
            else { _lightFrom = _light.transform.position; _lightAt = from; _lightElapsed = 0f; _lightMoving = true; }
            _light.transform.rotation = _lightTurn;
        }

        /// <summary>
        /// Fits one box that covers the campfire, every spawned seat and the standing spot, whether
        /// occupied or not, so the framing does not depend on which figure is selected. The
        /// corners, taken relative to the box center in the marker's frame, go to
        /// TitleCampCameraRules.Fit along with the lens and viewport edges. The returned offset,
        /// rotated back, gives the target.
        /// </summary>
        private static void FitCamera()
        {
            if (_view == null || _selected == null || !_selected.Placed || _fading) return;
            float right = CharacterSelect.CampViewportRight(), left = CharacterSelect.CampViewportLeft();
            var bounds = new Bounds(_origin + Vector3.up * 0.6f, new Vector3(0.8f, 1.2f, 0.8f));
            foreach (var chair in _chairs) if (chair != null) bounds.Encapsulate(new Bounds(chair.m_attachPoint.position + Vector3.up * 0.45f, new Vector3(1.2f, 2.2f, 1.2f)));
            var standingPoint = World(TitlePartyRules.StandingSpot);
            bounds.Encapsulate(new Bounds(standingPoint + Vector3.up * 0.9f, new Vector3(1.2f, 2.2f, 1.2f)));
            var corners = new TitleCampCameraRules.Point[8];
            var toLocal = Quaternion.Inverse(_campTurn);
            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? bounds.min.x : bounds.max.x, (i & 2) == 0 ? bounds.min.y : bounds.max.y, (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                var local = toLocal * (corner - bounds.center); corners[i] = new TitleCampCameraRules.Point(local.x, local.y, local.z);
            }
            var fit = TitleCampCameraRules.Fit(corners, _view.fieldOfView, _view.aspect, left, right);
            var at = bounds.center + _campTurn * new Vector3(fit.X, fit.Y, fit.Z);
            // A glide restarts only when the camera is not yet held or the target moved more than
            // 0.01 units (squared 0.0001); the first glide uses EaseSeconds(false) and later ones
            // EaseSeconds(true).
            if (!_cameraHeld || (at - _cameraAt).sqrMagnitude > 0.0001f) { _cameraAt = at; _cameraForward = _campTurn * Vector3.forward; _cameraMoving = true; _cameraElapsed = 0f; _cameraSeconds = TitlePartyRules.EaseSeconds(_cameraArrived); }
            _fitAspect = _view.aspect; _fitFov = _view.fieldOfView; _fitRight = right; _fitLeft = left;
            _cameraHeld = true;
        }

        /// <summary>
        /// Eases the light toward its target over 0.45 seconds of unscaled time, holding still
        /// during the start fade.
        /// </summary>
        private static void MoveLight()
        {
            if (!_lightMoving || _light == null) return;
            var lightTransform = _light.transform;
            if (_fading) return;
            _lightElapsed += Time.unscaledDeltaTime;
            float p = TitlePartyRules.EaseProgress(_lightElapsed, 0.45f);
            var position = Vector3.Lerp(_lightFrom, _lightAt, p);
            if (p >= 1f) _lightMoving = false;
            lightTransform.position = position;
        }

        /// <summary>
        /// Runs as the UpdateCamera prefix and returns true when this code owns the camera, which
        /// skips the original. During the start fade, while a figure or name is pressed, within the
        /// pause after a click, or on the frame the button goes down, the camera holds still.
        /// Otherwise it lerps position and slerps rotation from the pose captured on the glide's
        /// first frame. The menu's camera speeds are zeroed on each frame it holds or moves the
        /// camera.
        /// </summary>
        private static bool Glide(FejdStartup menu)
        {
            if (!TitlePartyRules.HoldsCamera(_live && Shown(menu), _cameraHeld) || menu.m_mainCamera == null) return false;
            if (TitlePartyRules.KeepFadeView(CharacterSelect.Starting(menu), _cameraHeld))
            {
                menu.camSpeed = menu.camRotSpeed = Vector3.zero; return true;
            }
            // A press that ended without its release being seen is dropped, so the camera cannot
            // stay paused.
            ReleaseLostPress(ZInput.GetMouseButton(0), ZInput.GetMouseButtonUp(0));
            if (TitlePartyRules.CameraPaused(_pressed != null || _namePressed, Time.unscaledTimeAsDouble - _figureClickAt, ZInput.GetMouseButtonDown(0)))
            {
                menu.camSpeed = menu.camRotSpeed = Vector3.zero; return true;
            }
            if (!_cameraMoving) return true;
            var cameraTransform = menu.m_mainCamera.transform;
            if (_cameraElapsed == 0f) { _cameraFrom = cameraTransform.position; _cameraTurnFrom = cameraTransform.rotation; }
            _cameraElapsed += Time.unscaledDeltaTime;
            float p = TitlePartyRules.EaseProgress(_cameraElapsed, _cameraSeconds);
            var position = Vector3.Lerp(_cameraFrom, _cameraAt, p);
            cameraTransform.position = position;
            cameraTransform.rotation = Quaternion.Slerp(_cameraTurnFrom, Quaternion.LookRotation(_cameraForward), p);
            menu.camSpeed = menu.camRotSpeed = Vector3.zero;
            if (p >= 1f) { _cameraMoving = false; _cameraArrived = true; }
            return true;
        }

        /// <summary>
        /// Creates the label container once at the sibling index StartFlow.SceneLayer gives, then
        /// gives each member that lacks one a label. A label is a shade copy offset one unit right
        /// and down, clickable text with CampNameClick, and an underline. The pivot sits at the
        /// bottom center, so the anchored position is the point above the head.
        /// </summary>
        private static void Names(FejdStartup menu)
        {
            if (_party.Count == 0 || menu.m_characterSelectScreen == null) return;
            if (_names == null)
            {
                _names = Parts.Rect("CyriBex.CampNames", menu.m_characterSelectScreen.transform); Parts.Stretch(_names); _names.SetSiblingIndex(StartFlow.SceneLayer(_names.parent));
                var canvas = _names.GetComponentInParent<Canvas>(); _namesCamera = canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : canvas.worldCamera; _namesShown = true; _namesStale = true;
                // Label references are dropped so the loop below builds a label for every member.
                foreach (var member in _party) member.Name = null;
            }
            foreach (var member in _party)
            {
                if (member.Name != null) continue;
                var text = member.Profile.GetName();
                member.Name = Parts.Rect("Name", _names); member.Name.anchorMin = member.Name.anchorMax = new Vector2(0.5f, 0.5f); member.Name.pivot = new Vector2(0.5f, 0f);
                member.NameShade = NameLabel(member.Name, "Shade", text); member.NameShade.rectTransform.offsetMin = member.NameShade.rectTransform.offsetMax = new Vector2(1f, -1f);
                member.NameText = NameLabel(member.Name, "Text", text); member.NameText.raycastTarget = true;
                var click = member.NameText.gameObject.AddComponent<CampNameClick>(); click.Menu = menu; click.Member = member;
                member.Underline = Parts.Flat("Underline", member.Name); var rect = member.Underline.rectTransform; rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f); rect.pivot = new Vector2(0.5f, 1f); rect.anchoredPosition = new Vector2(0f, -1f);
                member.NameOn = true; _namesStale = true;
            }
        }

        /// <summary>
        /// Rich text is off so profile names show literally, and bottom alignment rests the text on
        /// the label's pivot.
        /// </summary>
        private static TMPro.TextMeshProUGUI NameLabel(Transform parent, string name, string text)
        {
            var label = Kit.Label(parent, name, text); label.richText = false; label.alignment = TMPro.TextAlignmentOptions.Bottom; Parts.Stretch(label.rectTransform); return label;
        }

        /// <summary>
        /// The selected name gets the chosen size, full text color, full shadow and an accent
        /// underline as wide as the text; the others get dim text and 70% shadow. The box is text
        /// width plus 8 wide and 1.3 times the font size tall, rounded up, so size 20 gives 26.
        /// </summary>
        private static void StyleNames()
        {
            foreach (var member in _party)
            {
                if (member.Name == null || member.NameText == null) continue;
                bool chosen = member == _selected; float size = TitlePartyRules.NameFontSize(chosen);
                member.NameText.fontSize = member.NameShade.fontSize = size;
                member.NameText.color = chosen ? Theme.Text : Theme.TextDim; member.NameShade.color = Parts.Fade(Theme.Shadow, chosen ? 1f : 0.7f);
                float width = Parts.Width(member.NameText);
                member.Name.sizeDelta = new Vector2(width + 8f, Mathf.Ceil(size * 1.3f));
                bool underlined = TitlePartyRules.NameUnderlined(chosen);
                member.Underline.gameObject.SetActive(underlined);
                if (underlined) { member.Underline.color = Theme.Accent; member.Underline.rectTransform.sizeDelta = new Vector2(width, TitlePartyRules.UnderlineHeight); }
            }
        }

        /// <summary>
        /// Builds labels lazily, toggles the container with the selection flag, and reprojects only
        /// when stale, after a camera move or after a resize. Each label anchors at its figure's
        /// NameAt projected to screen and mapped into the container. Labels for unplaced figures,
        /// or that NameShown rejects by depth and position, are hidden. LiftNames then raises
        /// overlapping labels, using their sizes, depths and NameGap, and only labels it moved are
        /// written again.
        /// </summary>
        private static void UpdateNames(FejdStartup menu, bool can)
        {
            if (_party.Count == 0 || _view == null) return;
            if (_names == null) { Names(menu); StyleNames(); if (_names == null) return; }
            if (_namesShown != can) { _namesShown = can; _names.gameObject.SetActive(can); _namesStale = true; }
            if (!can) return;
            var cameraTransform = _view.transform;
            if (!_namesStale && cameraTransform.position == _namesViewAt && cameraTransform.rotation == _namesViewTurn
                && Screen.width == _screenWidth && Screen.height == _screenHeight) return;
            _namesStale = false; _namesViewAt = cameraTransform.position; _namesViewTurn = cameraTransform.rotation;
            _screenWidth = Screen.width; _screenHeight = Screen.height;
            int count = _party.Count;
            var nameX = new float[count]; var nameY = new float[count]; var width = new float[count]; var height = new float[count]; var depth = new float[count]; var visible = new bool[count];
            for (int i = 0; i < count; i++)
            {
                var member = _party[i]; if (member.Name == null) continue;
                var screen = _view.WorldToScreenPoint(member.NameAt); var local = Vector2.zero;
                bool show = member.Placed && TitlePartyRules.NameShown(true, screen.z, screen.x, screen.y, _screenWidth, _screenHeight)
                    && RectTransformUtility.ScreenPointToLocalPointInRectangle(_names, screen, _namesCamera, out local);
                if (show != member.NameOn) { member.NameOn = show; member.Name.gameObject.SetActive(show); }
                if (show) member.Name.anchoredPosition = local;
                if (!show || member.NameText == null) continue;
                nameX[i] = local.x; nameY[i] = local.y; depth[i] = screen.z; visible[i] = true;
                width[i] = member.NameText.preferredWidth; height[i] = member.NameText.preferredHeight;
            }
            var lifted = TitlePartyRules.LiftNames(nameX, nameY, width, height, depth, visible, TitlePartyRules.NameGap);
            for (int i = 0; i < _party.Count; i++) if (visible[i] && lifted[i] != nameY[i]) _party[i].Name.anchoredPosition = new Vector2(nameX[i], lifted[i]);
        }

        /// <summary>
        /// The party owns the preview only while it is live, not failed, shown and has a placed
        /// selected figure.
        /// </summary>
        private static bool OwnsPreview(FejdStartup menu) { return _live && !_partyFailed && _selected != null && _selected.Placed && Shown(menu); }
        /// <summary>
        /// While the party owns the view, keeps the menu's current preview instance hidden and
        /// swaps to a new one if the menu built it. Otherwise it hands any hidden preview back
        /// through ShowPreview.
        /// </summary>
        private static void HidePreview(FejdStartup menu)
        {
            var go = menu.m_playerInstance;
            if (!OwnsPreview(menu) || go == null) { ShowPreview(); return; }
            if (_hiddenPreview == go) return;
            ShowPreview();
            _hiddenPreview = go; _previewMenu = menu; go.SetActive(false);
        }

        /// <summary>
        /// Hover needs selection to be allowed, no exclusive gamepad and the pointer off the UI;
        /// otherwise hover and any press are dropped. The nearest Body box on the pointer ray is
        /// hovered, recomputed only after pointer or camera movement or when stale. A press and
        /// release on the same figure that passes FigureClick selects its profile.
        /// </summary>
        private static void UpdateHover(FejdStartup menu, bool canSelect)
        {
            if (_view == null) { _hovered = null; return; }
            bool gamepad = ZInput.IsExclusiveGamepadActive();
            bool overUi = EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
            bool active = canSelect && !gamepad && !overUi;
            if (!active) _pressed = null;
            var next = active ? _hovered : null;
            if (!active) _hoverStale = true;
            else
            {
                var pointer = ZInput.pointerPosition;
                var cameraTransform = _view.transform;
                if (_hoverStale || pointer != _pointer || cameraTransform.position != _viewAt || cameraTransform.rotation != _viewTurn)
                {
                    _hoverStale = false; _pointer = pointer; _viewAt = cameraTransform.position; _viewTurn = cameraTransform.rotation;
                    next = null;
                    var ray = _view.ScreenPointToRay(pointer);
                    float nearest = Single.PositiveInfinity;
                    for (int i = 0; i < _party.Count; i++)
                        if (_party[i].Placed && _party[i].Body.IntersectRay(ray, out float hit) && hit < nearest) { nearest = hit; next = _party[i]; }
                }
            }
            // Waving is limited to once every 3 seconds per figure, and only standing figures
            // whose animator has the trigger wave; any queued emote_stop is cleared first.
            if (next != null && next != _hovered && Time.unscaledTime >= next.EmoteAfter)
            {
                next.EmoteAfter = Time.unscaledTime + 3f;
                if (!next.Grounded && Waves(next)) { next.Animator.ResetTrigger("emote_stop"); next.Animator.SetTrigger("emote_wave"); }
            }
            _hovered = next;
            // A press over empty space records null, so its release cannot select.
            if (ZInput.GetMouseButtonDown(0)) { _pressed = next; _pressedFrom = ZInput.pointerPosition; }
            if (ZInput.GetMouseButtonUp(0))
            {
                var wasPressed = _pressed; _pressed = null;
                var releasedFrom = ZInput.pointerPosition;
                if (TitlePartyRules.FigureClick(wasPressed != null, wasPressed == next, (releasedFrom - _pressedFrom).magnitude))
                {
                    // The click timestamp pauses camera easing before the selection starts a new
                    // fit.
                    CampClicked();
                    CharacterSelect.Select(menu, wasPressed.Profile, true, 2);
                }
            }
        }

        /// <summary>
        /// Set by the name label's press handling.
        /// </summary>
        internal static void CampNamePressed(bool pressed) { _namePressed = pressed; }
        internal static void CampClicked() { _figureClickAt = Time.unscaledTimeAsDouble; }
        /// <summary>
        /// If the button is neither held nor released this frame, any remembered press is stale and
        /// is cleared.
        /// </summary>
        internal static void ReleaseLostPress(bool held, bool released) { if (!held && !released) { _pressed = null; _namePressed = false; } }

        /// <summary>
        /// Checks once per member whether the controller has a trigger named emote_wave and caches
        /// the answer; a missing animator or controller answers false without caching.
        /// </summary>
        private static bool Waves(PartyMember member)
        {
            var animator = member.Animator;
            if (animator == null || animator.runtimeAnimatorController == null) return false;
            if (member.WaveKnown) return member.Waves;
            foreach (var parameter in animator.parameters)
                if (parameter.name == "emote_wave" && parameter.type == AnimatorControllerParameterType.Trigger) { member.Waves = true; break; }
            member.WaveKnown = true;
            return member.Waves;
        }

        /// <summary>
        /// Start resets the camp, Update drives it, and OnDestroy clears it without rebuilding the
        /// preview; the preview, list and camera hooks keep the menu's own preview and camera from
        /// competing with the camp.
        /// </summary>
        [HarmonyLib.HarmonyPatch]
        private static class Patches
        {
            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
            private static void Start() { Reset(); }

            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(FejdStartup), "Update")]
            private static void Tick(FejdStartup __instance) { Update(__instance); }

            [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.OnDestroy))]
            private static void Destroy() { ClearParty(false); }

            /// <summary>
            /// After the menu builds a preview, the preview is hidden if the party owns the view; a
            /// live party that no longer owns it is torn down.
            /// </summary>
            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.SetupCharacterPreview))]
            private static void ChangeCharacter(FejdStartup __instance)
            {
                try
                {
                    if (_live && !OwnsPreview(__instance)) ClearParty();
                    else HidePreview(__instance);
                }
                catch (Exception ex) { Fail(ex); }
            }
            /// <summary>
            /// If an earlier prefix already skipped the original, it stays skipped. A hidden
            /// preview being cleared is forgotten so ShowPreview leaves it alone. While the party
            /// owns the view, the instance is destroyed here and the original skipped; otherwise a
            /// live party is cleared and the original runs. On error the camp fails and the
            /// original runs.
            /// </summary>
            [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.ClearCharacterPreview))]
            private static bool ClearPreview(FejdStartup __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                try
                {
                    var go = __instance.m_playerInstance;
                    if (_hiddenPreview == go) { _hiddenPreview = null; _previewMenu = null; }
                    if (!OwnsPreview(__instance)) { if (_live) ClearParty(); return true; }
                    Discard(go); __instance.m_playerInstance = null; return false;
                }
                catch (Exception ex) { Fail(ex); return true; }
            }

            /// <summary>
            /// A rebuilt character list forces a reseat.
            /// </summary>
            [HarmonyLib.HarmonyPostfix, HarmonyLib.HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.UpdateCharacterList))]
            private static void ProfilesChanged() { RefreshCharacters(); }

            /// <summary>
            /// Skips the menu's camera update while Glide holds the camera; on an error the camp is
            /// cleared, the hold dropped and the original allowed to run.
            /// </summary>
            [HarmonyLib.HarmonyPrefix, HarmonyLib.HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.UpdateCamera))]
            private static bool EaseCamera(FejdStartup __instance, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                try { return !Glide(__instance); }
                catch (Exception ex) { ClearParty(); _cameraHeld = false; MwLog.WarnOnce("title-party-camera", "Camp camera released: " + ex.Message); return true; }
            }
        }
    }
}
