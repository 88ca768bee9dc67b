/*
 * Replaces the game's loading visuals with its own card while a scene or world loads, driven by
 * Harmony patches on the title screen, the scene loader and the Hud. Enter shows a scene card
 * before the main-scene transition. SceneLoader.Update then reports reflected scene progress, and
 * Hud.UpdateBlackScreen reports the world phase. Destroy hooks close the card. Show builds the
 * card lazily and rewrites text only when values change, while a Driver component on the card
 * fades in pictures, re-hides native pieces each LateUpdate and closes once the player is in. The
 * shared flags _open, _scene and _entering decide which hook may close the card, and
 * LoadingProgressRules holds the pure phase, text and sizing calculations.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core {

    // Dark loading card above the game's black screen. It hides the native loading
    // pieces while it is open and reports the scene or world phase until the local
    // player is in the world.
    internal static class LoadingOverlay {

        // One card: world name, one day/season line, a hairline progress rule, a
        // status, then a tip. The native loading pieces are hidden while it is open.
        private static Setting<bool> _enabled;
        /// <summary>
        /// Pictures need both this toggle and the overlay itself, as the Pictures gate checks
        /// Active too.
        /// </summary>
        private static Setting<bool> _pictures;
        private static RectTransform _text;
        private static GameObject _shade;
        private static GameObject _tipGap;
        private static Image _art;
        private static Sprite _startArt;
        /// <summary>
        /// Lets a null lookup be cached as well, so StartArtwork calls LoadingArt.Find at most once
        /// per open card until Close resets it.
        /// </summary>
        private static bool _startArtTried;
        private static RawImage _picture;
        /// <summary>
        /// CanvasGroup on the progress bar; an alpha of zero hides the bar without removing it from
        /// the layout when there is no fraction.
        /// </summary>
        private static CanvasGroup _line;
        /// <summary>
        /// True while the scene loader drives the card and false while the Hud world phase does;
        /// the scene hooks close only when true and the world hooks only when false.
        /// </summary>
        private static bool _scene;
        private static bool _open;
        /// <summary>
        /// Set by Enter and cleared only by Close; while set, neither the scene hooks nor the world
        /// hooks close the card, so the Driver closes it once the player has spawned.
        /// </summary>
        private static bool _entering;
        /// <summary>
        /// The minimap root currently hidden under the "loading.overlay" key.
        /// </summary>
        private static GameObject _coveredMinimap;
        private static TMP_Text _label;
        private static TMP_Text _name;
        private static TMP_Text _day;
        private static TMP_Text _tip;
        private static string _lastName;
        private static string _lastTip;
        /// <summary>
        /// Server name captured in Enter; Close leaves it as is and the next Enter overwrites it.
        /// </summary>
        private static string _server;
        private static KitProgress _bar;
        /// <summary>
        /// Null means nothing has been shown since Build or Close, which forces the bar to be
        /// written on the next Show.
        /// </summary>
        private static LoadingPhase? _lastPhase;
        private static int _lastPercent;
        /// <summary>
        /// Build sets int.MinValue, and Show's day is never below -1, so the first Show always
        /// writes the day line.
        /// </summary>
        private static int _lastDay;

        // Frame the card was built in. A picture assigned in that frame shows at once;
        // later ones fade in over FadeSeconds.
        private static int _built;
        private static float? _lastFraction;
        /// <summary>
        /// Picture alpha from 0 to 1. Build sets -1 until a texture is assigned, and the native art
        /// stays drawn until this reaches 1.
        /// </summary>
        private static float _fade;
        /// <summary>
        /// The Hud that FolderTips belongs to; a different Hud clears the set before syncing.
        /// </summary>
        private static Hud _tipHud;

        // Hides native pieces reversibly; Restore brings them back.
        private static readonly OverlayParts Native = new OverlayParts();

        // Scene progress is a private field/property in this build.
        private static readonly FieldInfo Operation =
            AccessTools.Field(typeof(SceneLoader), "_sceneLoadOperation");
        /// <summary>
        /// Stays null when the field is not found; UpdateScene's null-conditional calls then give a
        /// null fraction, shown as a label without a bar.
        /// </summary>
        private static readonly PropertyInfo ProgressProperty = Operation == null
            ? null
            : AccessTools.Property(Operation.FieldType, "Progress");

        /// <summary>
        /// Tips this code inserted from the folder into the Hud's list, remembered so SyncTips can
        /// reconcile them; compared ordinally.
        /// </summary>
        private static readonly HashSet<string> FolderTips = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Unhides the previously covered root before hiding the new one, so at most one root is
        /// hidden at a time; passing null only unhides. The same root returns early, so nothing is
        /// toggled twice.
        /// </summary>
        private static void CoverMinimap(GameObject root) {
            if (_coveredMinimap == root) return;
            MapHide.SetHidden(_coveredMinimap, "loading.overlay", false);
            _coveredMinimap = root;
            MapHide.SetHidden(_coveredMinimap, "loading.overlay", true);
        }

        /// <summary>
        /// Registers the two personal advanced toggles, with pictures depending on the overlay,
        /// then patches. The Ledger entry undoes the subscriptions, closes the card, releases the
        /// art and removes the tips.
        /// </summary>
        internal static void Init(SettingsPage page) {
            _enabled = page.Toggle("loading_overlay", "Loading screen", true,
                SettingPolicy.Personal, advanced: true);
            _pictures = page.Toggle("loading_pictures", "Loading pictures", true,
                SettingPolicy.Personal, advanced: true);
            page.Depends(_pictures, _enabled);
            _enabled.Changed += Changed;
            _pictures.Changed += Changed;
            VanillaSkin.Switched += Changed;
            Ledger.Add("loading overlay", delegate {
                _enabled.Changed -= Changed;
                _pictures.Changed -= Changed;
                VanillaSkin.Switched -= Changed;
                Close();
                LoadingArt.Reset();
                if (Hud.instance != null) Tips(Hud.instance, false);
                FolderTips.Clear();
                _tipHud = null;
            });

            var harmony = new Harmony("miteren.cyribex.core.loadingoverlay");
            // If PatchAll throws partway, the patches already applied are removed before the
            // exception is rethrown.
            try { harmony.PatchAll(typeof(Patches)); }
            catch {
                harmony.UnpatchSelf();
                throw;
            }
            LedgerTrack.Patch(harmony, "loading overlay");
            // Starts loading a picture ahead of time so one may be ready when the card first
            // opens.
            if (Pictures) LoadingArt.Prepare();
        }
        // ---- The gates ------------------------------------------------------------

        private static bool Active {
            // Passes false for the death card, so Active ignores it; Show and the update hooks
            // pass DeathCard.Active instead.
            get { return LoadingProgressRules.Shows(_enabled.Value, VanillaSkin.On, Application.isBatchMode, false); }
        }

        private static bool Pictures => Active && _pictures.Value;

        /// <summary>
        /// Closing lets the next Show rebuild the card under the new settings; the picture is
        /// re-prepared and the Hud tips are resynced to the new state.
        /// </summary>
        private static void Changed() {
            Close();
            if (Pictures) LoadingArt.Prepare();
            if (Hud.instance != null) Tips(Hud.instance, Active);
        }
        // ---- Native tips ----------------------------------------------------------

        private static void Tips(Hud hud, bool on) {
            // Does nothing while the Hud has no tip list.
            if (hud.m_loadingTips == null) return;
            if (_tipHud != hud) {
                FolderTips.Clear();
                _tipHud = hud;
            }
            // The single | runs both syncs even when the first reports a change. When off, each
            // receives null in place of its tip source.
            if (!(LoadingTipRules.Sync(hud.m_loadingTips,
                    on ? LoadingTipRules.Shown(SettingOn) : null)
                    | LoadingFolderRules.SyncTips(hud.m_loadingTips, FolderTips,
                        on ? LoadingFolder.Tips() : null)))
                return;
            // The tip list was replaced. If the native screen is ready, keep the index
            // in bounds and show a tip from the new list.
            if (!hud.m_haveSetupLoadScreen || hud.m_loadingTips.Count == 0) return;
            // Resetting to 0 keeps the native tip index valid after the list shrank; for example,
            // index 7 with five tips becomes 0.
            if (hud.m_currentLoadingTipIndex >= hud.m_loadingTips.Count)
                hud.m_currentLoadingTipIndex = 0;

            hud.UpdateShownTip(true);
        }

        /// <summary>
        /// An unknown id counts as off, a non-bool setting counts as on, and a bool setting follows
        /// its value.
        /// </summary>
        private static bool SettingOn(string id) {
            Setting setting = Settings.Find(id);
            if (setting == null) return false;
            return !(setting is Setting<bool> value) || value.Value;
        }
        /// <summary>
        /// Clears _entering even when nothing is open. Otherwise it destroys the card, drops every
        /// reference into it, swaps the picture for a fresh one, uncovers the minimap and restores
        /// the hidden native pieces.
        /// </summary>
        private static void Close() {
            _entering = false;
            if (!_open) return;
            _open = false;
            if (_shade != null) {
                _shade.SetActive(false);
                // Destroy takes effect at the end of the frame, so deactivating first hides the
                // card at once.
                UnityEngine.Object.Destroy(_shade);
            }
            _shade = null;
            _tipGap = null;
            _text = null;
            _line = null;
            _label = null;
            _bar = null;
            _name = _day = _tip = null;
            _lastName = _lastTip = null;
            _lastPhase = null;
            _lastFraction = null;
            _art = null;
            _startArt = null;
            _startArtTried = false;
            _picture = null;
            LoadingArt.Release();
            if (Pictures) LoadingArt.Prepare();
            CoverMinimap(null);
            Native.Restore();
        }

        // ---- Presentation ---------------------------------------------------------

        private static void Show(LoadingProgress progress) {
            // In batch mode the card is never shown and nothing is closed here.
            if (Application.isBatchMode) return;
            if (!LoadingProgressRules.Shows(_enabled.Value, VanillaSkin.On,
                    Application.isBatchMode, DeathCard.Active)) {
                Close();
                return;
            }
            _open = true;
            // _text is null after Close, so the first Show after a close rebuilds the whole card.
            if (_text == null) Build();

            // UpdateArtwork returns false when there is no card or nothing is drawn, and the card
            // is closed rather than shown empty.
            if (!UpdateArtwork()) { Close(); return; }
            // Uses the live world name when ZNet exists, otherwise the static world's name; Title
            // then prefers a joined server and falls back to "Valheim".
            string name = ZNet.instance != null ? ZNet.instance.GetWorldName()
                : ZNet.World != null ? ZNet.World.m_name : null;
            string title = LoadingProgressRules.Title(_server, name);
            if (_lastName != title) {
                _lastName = title;
                _name.text = title;
            }

            EnvMan env = EnvMan.instance;
            bool connected = env != null && ZNet.instance != null &&
                             ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected;
            // -1 when not connected, which makes DayLine return an empty line and hides the day.
            int day = connected ? env.GetDay() : -1;
            if (_lastDay != day) {
                _lastDay = day;
                string when = LoadingProgressRules.DayLine(connected, day, Season(day));
                _day.text = when;
                // Toggles the object only when visibility actually changes.
                if (_day.gameObject.activeSelf != (when.Length > 0))
                    _day.gameObject.SetActive(when.Length > 0);
            }

            // Truncates rather than rounds, so a fraction of 0.457 becomes 45.
            int percent = LoadingProgressRules.Percent(progress.Fraction);
            // The status is rewritten only when the phase or the whole percent changes; 45.1% and
            // 45.9% share one text.
            if (_lastPhase != progress.Phase || _lastPercent != percent)
                _label.text = LoadingProgressRules.Status(progress.Phase, progress.Fraction);
            // A null fraction sets the bar to 0 and hides it with alpha 0; a real fraction shows
            // it fully.
            if (_lastFraction != progress.Fraction || _lastPhase == null) {
                _bar.Set(progress.Fraction ?? 0f);
                _line.alpha = progress.Fraction == null ? 0f : 1f;
            }
            _lastPhase = progress.Phase;
            _lastPercent = percent;
            _lastFraction = progress.Fraction;
        }

        /// <summary>
        /// WeatherDisplay.Season is a delegate that may be null; any exception from it yields no
        /// season instead of failing the frame.
        /// </summary>
        private static string Season(int day) {
            var format = WeatherDisplay.Season;
            if (format == null || day < 0) return null;
            try { return format(day); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Later siblings draw above earlier ones, so the layers stack as gradient, native art,
        /// picture, darkened foot, then text.
        /// </summary>
        private static void Build() {
            _built = Time.frameCount;
            _fade = -1f;
            _lastDay = int.MinValue;
            // The Driver sits on the shade, so it stops running when Close destroys the shade.
            _shade = HudShell.Stretch("CyriBex.LoadingShade", Root.Transform).gameObject;
            _shade.AddComponent<Driver>();
            KitGradient surface = _shade.AddComponent<KitGradient>();
            surface.Top = new Color32(26, 20, 16, 255);
            surface.Bottom = new Color32(18, 13, 9, 255);
            surface.raycastTarget = false;

            // Centred and left disabled; UpdateArtwork sizes it to cover the view once a sprite is
            // known.
            _art = Parts.Flat("NativeArt", _shade.transform);
            _art.raycastTarget = false;
            _art.enabled = false;
            _art.rectTransform.anchorMin = _art.rectTransform.anchorMax = _art.rectTransform.pivot =
                new Vector2(0.5f, 0.5f);
            _picture = HudShell.Stretch("Picture", _shade.transform).gameObject.AddComponent<RawImage>();
            _picture.raycastTarget = false;
            _picture.enabled = false;

            // A darkened foot keeps the text readable over any picture.
            RectTransform foot = HudShell.Stretch("Foot", _shade.transform);
            // Covers the bottom 36% of the screen, fading from clear at the top to 0.66 black at
            // the bottom.
            foot.anchorMax = new Vector2(1f, LoadingProgressRules.FootShare);
            KitGradient footing = foot.gameObject.AddComponent<KitGradient>();
            footing.Top = new Color(0f, 0f, 0f, 0f);
            footing.Bottom = new Color(0f, 0f, 0f, LoadingProgressRules.FootAlpha);
            footing.raycastTarget = false;

            _text = Parts.Rect("Text", _shade.transform);
            // Bottom-centre anchor 54 units up and 1100 wide; the ContentSizeFitter grows the
            // height upward from the foot.
            _text.anchorMin = _text.anchorMax = _text.pivot = new Vector2(0.5f, 0f);
            _text.anchoredPosition = new Vector2(0f, LoadingProgressRules.Foot);
            _text.sizeDelta = new Vector2(LoadingProgressRules.TextWidth, 0f);
            // Children stack in creation order: name, day, bar, status, gap, tip.
            VerticalLayoutGroup stack = _text.gameObject.AddComponent<VerticalLayoutGroup>();
            stack.spacing = LoadingProgressRules.Gap;
            stack.childAlignment = TextAnchor.LowerCenter;
            stack.childControlWidth = stack.childControlHeight = true;
            stack.childForceExpandWidth = stack.childForceExpandHeight = false;
            _text.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;
            CanvasGroup group = _text.gameObject.AddComponent<CanvasGroup>();
            group.blocksRaycasts = false;
            group.interactable = false;

            _name = OverlayParts.Title(_text, "World", "", LoadingProgressRules.TitleSize);
            HudText.Shadow(_name);
            _day = Line("Day", Theme.FontSize);
            // Stays hidden until Show produces a non-empty day line.
            _day.gameObject.SetActive(false);
            _bar = Kit.Progress(_text, KitProgress.Kind.Thin);
            Parts.Size(_bar.gameObject, LoadingProgressRules.LineWidth, 0f);
            _line = _bar.gameObject.AddComponent<CanvasGroup>();
            _line.alpha = 0f;
            _label = Line("Loading", Theme.FontSize);
            _tipGap = Parts.Rect("TipGap", _text).gameObject;
            Parts.Size(_tipGap, 0f, LoadingProgressRules.TipGap);
            _tip = Line("Tip", LoadingProgressRules.TipSize);
            _tip.textWrappingMode = TextWrappingModes.Normal;
            // _lastTip is null after Build, so the empty text passes the equality check and the
            // tip is set hidden until a real tip arrives.
            SetTip("");
        }

        private static TMP_Text Line(string name, float size) {
            TextMeshProUGUI line = Kit.Label(_text, name, "");
            line.fontSize = size;
            line.alignment = TextAlignmentOptions.Center;
            HudText.Shadow(line);
            return line;
        }

        /// <summary>
        /// Does nothing before Build or when the text is unchanged; the tip and the gap above it
        /// are shown and hidden together.
        /// </summary>
        private static void SetTip(string text) {
            if (_tip == null || _lastTip == text) return;
            _lastTip = text;
            _tip.text = text;
            bool visibleNow = text.Length > 0;
            if (_tip.gameObject.activeSelf != visibleNow) {
                _tip.gameObject.SetActive(visibleNow);
                _tipGap.SetActive(visibleNow);
            }
        }

        // Fits the loaded picture and the native art to cover the screen. The native
        // art stays until the picture has faded in. Returns false when nothing is drawn.
        private static bool UpdateArtwork() {
            if (_art == null || _shade == null) return false;
            Rect view = ((RectTransform)_shade.transform).rect;

            // Null when pictures are off, which leaves only the native or start art.
            Texture2D loaded = Pictures ? LoadingArt.Take() : null;
            float u = 0f, v = 0f, uvWidth = 1f, uvHeight = 1f;
            // Cover gives the UV crop that lets the texture fill the view; a false result or a
            // missing texture leaves the picture disabled.
            bool pictured = loaded != null &&
                LoadingArtRules.Cover(view.width, view.height, loaded.width, loaded.height,
                    out u, out v, out uvWidth, out uvHeight);
            if (_picture.enabled != pictured) _picture.enabled = pictured;
            if (pictured) {
                // Only a newly assigned texture restarts the fade.
                if (_picture.texture != loaded) {
                    _picture.texture = loaded;
                    // A picture set in the building frame shows at once; later ones fade in.
                    _fade = _built == Time.frameCount ? 1f : 0f;
                    _picture.color = new Color(1f, 1f, 1f, _fade);
                }
                Rect cover = new Rect(u, v, uvWidth, uvHeight);
                if (_picture.uvRect != cover) _picture.uvRect = cover;
            }

            Hud hud = Hud.instance;
            // Prefers the Hud's own loading sprite. Without a Hud image, the start art is used
            // only when no picture is shown.
            Image nativeArt = hud != null ? hud.m_loadingImage : null;
            Sprite sprite = nativeArt != null ? nativeArt.overrideSprite
                : (pictured ? null : StartArtwork());
            Vector2 art = sprite != null
                ? new Vector2(sprite.rect.width, sprite.rect.height)
                : Vector2.zero;
            // Drawn when both sizes are valid, and under a picture only until the picture's fade
            // reaches 1, so no gap appears while the picture fades in.
            bool drawn = LoadingProgressRules.ArtworkSize(
                             view.width, view.height, art.x, art.y, out float width, out float height)
                         && (!pictured || !(_fade >= 1f));
            if (_art.enabled != drawn) _art.enabled = drawn;
            if (_art.sprite != sprite) _art.sprite = sprite;
            // With no native art drawn, the card is kept only if a picture shows.
            if (!drawn) return pictured;
            if (_art.color != Color.white) _art.color = Color.white;
            Vector2 target = new Vector2(width, height);
            // Skips writes smaller than about 0.1 units to avoid relayout every frame.
            if ((_art.rectTransform.sizeDelta - target).sqrMagnitude > 0.01f)
                _art.rectTransform.sizeDelta = target;
            return true;
        }

        private static Sprite StartArtwork() {
            if (_startArtTried) return _startArt;
            _startArtTried = true;
            return _startArt = LoadingArt.Find<Sprite>(LoadingArtRules.DefaultPath);
        }
        // ---- Scene loading --------------------------------------------------------

        private static void UpdateScene(SceneLoader loader) {
            if (Application.isBatchMode) return;
            if (!LoadingProgressRules.Shows(_enabled.Value, VanillaSkin.On,
                    Application.isBatchMode, DeathCard.Active) ||
                    loader.loadingIndicator == null) {
                // Only a card the scene loader drove is closed, and not while entering.
                if (_scene && !_entering) Close();
                return;
            }
            try {
                // Reads the private load operation and its Progress; a value that is not a float
                // gives a null fraction.
                object operation = Operation?.GetValue(loader);
                object value = operation == null ? null : ProgressProperty?.GetValue(operation, null);
                float? fraction =
                    value is float single ? single : (float?)null;
                _scene = true;
                Show(LoadingProgressRules.Scene(fraction));
                // Hides the loader's own indicator only if Show left the card open.
                if (_open) Native.Hide(loader.loadingIndicator.transform);
            } catch (Exception) {
                // Reflection may fail on another game build. Native wins on failure.
                Close();
            }
        }

        /// <summary>
        /// The world phase applies only while the native loading screen is visible, the game waits
        /// for respawn, no cinematic plays and ZNet exists.
        /// </summary>
        private static void UpdateWorld(Hud hud) {
            if (Application.isBatchMode) return;
            if (!LoadingProgressRules.Shows(_enabled.Value, VanillaSkin.On,
                    Application.isBatchMode, DeathCard.Active) ||
                    hud.m_loadingScreen == null || !hud.m_loadingScreen.gameObject.activeInHierarchy ||
                    Game.instance == null || !Game.instance.WaitingForRespawn() ||
                    CinematicsManager.IsPlaying() || ZNet.instance == null) {
                if (!_scene && !_entering) Close();
                return;
            }
            ZoneSystem zone = ZoneSystem.instance;
            // Only a server can be generating locations here; clients never report this phase.
            bool generating = ZNet.instance.IsServer() && zone != null && !zone.LocationsGenerated;
            ZNet.ConnectionStatus status = ZNet.GetConnectionStatus();
            _scene = false;
            // Any status ordered after Connected counts as failed. For example, connected, not
            // generating and with no local player gives "Preparing world" without a bar; once the
            // player exists it gives "Ready 100%".
            Show(LoadingProgressRules.World(ZNet.m_loadError || status > ZNet.ConnectionStatus.Connected,
                status == ZNet.ConnectionStatus.Connected, generating, generating
                ? zone.GenerateLocationsProgress : 0f,
                Player.m_localPlayer != null));
            if (!_open) return;

            // Copies the native tip only after the native screen has set one up.
            SetTip(LoadingTipRules.Line(hud.m_loadingTip != null && hud.m_haveSetupLoadScreen
                ? hud.m_loadingTip.text : null));
            Native.Hide(hud.m_rootObject.transform);
            if (hud.m_loadingTip != null) Native.Hide(hud.m_loadingTip.transform);
            if (hud.m_loadingIndicator != null) Native.Hide(hud.m_loadingIndicator.transform);
            // Covers the small minimap, which would otherwise show over the card.
            CoverMinimap(Minimap.instance != null ? Minimap.instance.m_smallRoot : null);
        }

        /// <summary>
        /// Returns null when hosting, when there is no server to join, or on any error, so the
        /// title falls back to the world name.
        /// </summary>
        private static string JoinedServer() {
            try {
                FejdStartup startup = FejdStartup.instance;
                if (startup == null || ZNet.m_isServer || !startup.HasServerToJoin()) return null;
                return MultiBackendMatchmaking.GetServerMatchmakingData(
                    startup.GetServerToJoin(), default(DateTime)).m_serverName;
            } catch (Exception) { return null; }
        }
        // ---- Harmony --------------------------------------------------------------

        [HarmonyPatch]
        private static class Patches {
            /// <summary>
            /// Returning to the title ends any phase and closes the card.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPatch(typeof(FejdStartup), "Awake")]
            private static void ReturnedToTitle() {
                _scene = false;
                Close();
            }

            /// <summary>
            /// Uses the same gate with no death card. It swaps the picture for a fresh one, marks
            /// the card as entering and shows a scene card with no fraction before any loader
            /// reports.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(FejdStartup), "TransitionToMainScene")]
            private static void Enter() {
                if (!LoadingProgressRules.Shows(_enabled.Value,
                        VanillaSkin.On, Application.isBatchMode, false))
                    return;
                LoadingArt.Release();
                if (Pictures) LoadingArt.Prepare();
                _entering = true;
                _server = JoinedServer();
                Show(LoadingProgressRules.Scene(null));
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(SceneLoader), "Update")]
            private static void Scene(SceneLoader __instance) {
                LoadingOverlay.UpdateScene(__instance);
            }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(Hud), "Awake")]
            private static void NewHud(Hud __instance) {
                // Each new Hud gets its tip list synced to the current state.
                LoadingOverlay.Tips(__instance, LoadingOverlay.Active);
            }

            // The world phase follows the native black screen.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Hud), "UpdateBlackScreen")]
            private static void World(Hud __instance) => LoadingOverlay.UpdateWorld(__instance);

            /// <summary>
            /// The scene phase ends; while entering, the card stays open for the world phase or for
            /// the Driver to close.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(SceneLoader), "OnDestroy")]
            private static void DestroyScene() {
                _scene = false;
                if (!_entering) Close();
            }

            // Hud destruction ends the world phase and forgets its hidden pieces.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(Hud), "OnDestroy")]
            private static void DestroyHud(Hud __instance) {
                // Forgets hidden pieces under the destroyed root, so Restore does not touch them
                // later.
                if (!_scene && !_entering) Close();
                if (__instance.m_rootObject != null) OverlayParts.Gone(__instance.m_rootObject.transform);
            }
        }

        // Per-frame upkeep: fades the picture in, closes once the player is in the
        // world, and keeps the native pieces hidden while open.
        private sealed class Driver : MonoBehaviour {
            /// <summary>
            /// Runs each frame while the card exists. It closes when nothing is drawn, or when
            /// entering has finished: the game has a Hud and local player, no longer waits for
            /// respawn, and the native loading screen is inactive.
            /// </summary>
            private void LateUpdate() {
                if (!UpdateArtwork()) { Close(); return; }
                if (_picture != null && _picture.enabled && _fade < 1f) {
                    // Uses unscaled time so the fade keeps its pace even if time scale changes.
                    _fade = LoadingProgressRules.Fade(_fade, Time.unscaledDeltaTime);
                    _picture.color = new Color(1f, 1f, 1f, _fade);
                }
                Hud hud = Hud.instance;
                if (_entering && Game.instance != null && hud != null &&
                    Player.m_localPlayer != null && !Game.instance.WaitingForRespawn() &&
                    !hud.m_loadingScreen.gameObject.activeSelf) {
                    Close();
                    return;
                }
                // Native pieces may come back; keep hiding them while open.
                if (hud != null) {
                    // Re-hides the Hud and its loading screen each frame, since native code may
                    // show them again.
                    Native.Hide(hud.transform);
                    Native.Hide(hud.m_loadingScreen.transform);
                }
                if (MessageHud.instance != null) Native.Hide(MessageHud.instance.transform);
            }
        }
    }

    // A missing fraction means the phase label is shown without a bar.
    public sealed class LoadingProgress {
        /// <summary>
        /// Phase plus an optional fraction; a null fraction shows the status without a percent or
        /// bar.
        /// </summary>
        public LoadingProgress(LoadingPhase phase, float? fraction) {
            Phase = phase;
            Fraction = fraction;
        }

        public LoadingPhase Phase { get; }
        public float? Fraction { get; }
    }

    public static class LoadingProgressRules {
        /// <summary>
        /// Sizes are in UI units; FadeSeconds is the time a picture takes to fade from clear to
        /// full.
        /// </summary>
        public const float LineWidth = 420f, TitleSize = 40f, TipSize = 20f,
            TextWidth = 1100f, Foot = 54f, Gap = 8f, TipGap = 18f, FootShare = 0.36f,
            FootAlpha = 0.66f, FadeSeconds = 0.35f;

        /// <summary>
        /// NaN and infinities become null, so they show no percent and no bar; other values go to
        /// ProgressRules.Clamp.
        /// </summary>
        public static float? Normalize(float? value) {
            if (value == null || float.IsNaN(value.Value) || float.IsInfinity(value.Value))
                return null;
            return ProgressRules.Clamp(value.Value);
        }

        /// <summary>
        /// For example, Generating at 0.42 gives "Generating locations 42%", and a null fraction
        /// gives the label alone; the Scene phase falls to "Loading world".
        /// </summary>
        public static string Status(LoadingPhase phase, float? fraction) {
            string label;
            switch (phase) {
                case LoadingPhase.Connecting: label = "Connecting"; break;
                case LoadingPhase.Generating: label = "Generating locations"; break;
                case LoadingPhase.Preparing: label = "Preparing world"; break;
                case LoadingPhase.Ready: label = "Ready"; break;
                case LoadingPhase.Failed: label = "Loading failed"; break;
                default: label = "Loading world"; break;
            }
            int percent = Percent(fraction);
            return percent < 0 ? label : label + " " + percent + "%";
        }

        public static int Percent(float? fraction) {
            float? normalized = Normalize(fraction);
            // -1 marks a missing or unreadable fraction, which Status and the caller treat as no
            // percent.
            return normalized == null ? -1 : (int)(normalized.Value * 100f);
        }

        public static string Title(string world) {
            return string.IsNullOrEmpty(world) ? "Valheim" : world;
        }

        // A joined server's name outranks the world name.
        public static string Title(string server, string world) {
            // A blank or whitespace server name is ignored, and a real one is trimmed.
            return string.IsNullOrWhiteSpace(server) ? Title(world) : server.Trim();
        }

        /// <summary>
        /// For example, day 12 with season "S" gives "Day 12 · S"; the invariant culture keeps
        /// digits unaffected by locale.
        /// </summary>
        public static string DayLine(bool known, int day, string season) {
            if (!known || day < 0) return "";
            string line = "Day " + day.ToString(System.Globalization.CultureInfo.InvariantCulture);
            return string.IsNullOrWhiteSpace(season) ? line : line + " · " + season.Trim();
        }

        /// <summary>
        /// Adds the frame's share of FadeSeconds; at 60 fps, 0.0167 seconds adds about 0.048, so
        /// alpha reaches 1 after about 21 frames. Negative or NaN inputs count as 0.
        /// </summary>
        public static float Fade(float alpha, float seconds) {
            if (float.IsNaN(alpha) || alpha < 0f) alpha = 0f;
            if (float.IsNaN(seconds) || seconds < 0f) seconds = 0f;
            return Math.Min(1f, alpha + seconds / FadeSeconds);
        }

        // Headless runs and the death card never get the overlay.
        public static bool Shows(bool enabled, bool restyle, bool headless, bool deathCard) {
            // Requires the overlay setting and the restyle both on.
            return enabled && restyle && !headless && !deathCard;
        }

        // Scales the art to cover the view. Returns false for empty or unreadable
        // dimensions.
        public static bool ArtworkSize(float viewWidth, float viewHeight,
                                       float artWidth, float artHeight,
                                       out float width, out float height) {
            // The > comparisons also reject NaN. For example, a 1920×1080 view with 1024×1024 art
            // gives a scale of max(1.875, 1.055) = 1.875 and a size of 1920×1920, overflowing
            // vertically.
            width = height = 0f;
            if (!(viewWidth > 0f) || !(viewHeight > 0f) || !(artWidth > 0f) || !(artHeight > 0f)
                || float.IsInfinity(viewWidth) || float.IsInfinity(viewHeight)
                || float.IsInfinity(artWidth) || float.IsInfinity(artHeight)) return false;
            float scale = Math.Max(viewWidth / artWidth, viewHeight / artHeight);
            width = artWidth * scale;
            height = artHeight * scale;
            return true;
        }

        public static LoadingProgress Scene(float? progress) {
            return new LoadingProgress(LoadingPhase.Scene, Normalize(progress));
        }

        /// <summary>
        /// The checks run in priority order: failure, then connecting, then generating with a bar,
        /// then ready at 1 or preparing without a bar.
        /// </summary>
        public static LoadingProgress World(bool failed, bool connected, bool generating,
                                            float generationProgress, bool spawned) {
            if (failed) return new LoadingProgress(LoadingPhase.Failed, null);
            if (!connected) return new LoadingProgress(LoadingPhase.Connecting, null);
            if (generating)
                return new LoadingProgress(LoadingPhase.Generating, Normalize(generationProgress));
            return new LoadingProgress(spawned ? LoadingPhase.Ready : LoadingPhase.Preparing,
                                       spawned ? 1f : (float?)null);
        }
    }
}
