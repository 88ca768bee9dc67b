/*
 * Holds the live UI palette and fonts. Init fixes the JSON file's location, backs up and rewrites
 * a file too old to parse in place, writes defaults when none exists, then loads it into a
 * ThemeTokens object. Every color and size property reads that object, and colors pass through a
 * cache that is rebuilt whenever the object is replaced, so Reload and Preview only swap it, bump
 * Version and raise Changed. Fonts are looked up lazily among loaded TMP font assets by Pump or
 * any font getter, and again after a scene load. ThemeTokens owns the key lists, defaults,
 * migrating parser and serializer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using CyriBex.UI;

namespace CyriBex.Core
{
    /// <summary>The single source of truth for every CyriBex surface.</summary>
    public static class Theme
    {
        /// <summary>
        /// Replaced wholesale, never edited, by Load and Preview; C compares this reference with
        /// _drawnFor to tell when its cache is stale.
        /// </summary>
        private static ThemeTokens _tokens = ThemeTokens.Defaults();
        /// <summary>
        /// Bumped on every Reload, Preview and change in the resolved font set, so a consumer can
        /// compare it with a stored value to know when to restyle.
        /// </summary>
        internal static int Version { get; private set; }
        /// <summary>
        /// Raised only when a scan finds a body, heading or sans font that differs from the one
        /// held.
        /// </summary>
        internal static event Action FontsResolved;
        /// <summary>
        /// Null until Init; File.Exists on null is false, so a Load before Init just takes the
        /// defaults.
        /// </summary>
        public static string Path { get; private set; }
        public static event Action Changed;

        /// <summary>
        /// Each color property goes through C, so it is cached and alpha-corrected; Faint is a
        /// second name for the rowDimText key.
        /// </summary>
        public static Color Panel { get { return C("panel"); } }
        public static Color PanelHud { get { return C("panelHud"); } }
        public static Color Tip { get { return C("tip"); } }
        public static Color Raised { get { return C("raised"); } }
        public static Color Slot { get { return C("slot"); } }
        public static Color Border { get { return C("border"); } }
        public static Color InnerEdge { get { return C("innerEdge"); } }
        public static Color Line { get { return C("line"); } }
        public static Color Track { get { return C("track"); } }
        public static Color Text { get { return C("text"); } }
        public static Color HudText { get { return C("hudText"); } }
        public static Color HudDim { get { return C("hudDim"); } }
        public static Color TextDim { get { return C("textDim"); } }
        public static Color Heading { get { return C("heading"); } }
        public static Color Worn { get { return C("worn"); } }
        public static Color Icon { get { return C("icon"); } }
        public static Color Accent { get { return C("accent"); } }
        public static Color AccentSoft { get { return C("accentSoft"); } }
        public static Color OnAccent { get { return C("onAccent"); } }
        public static Color Plate { get { return C("plate"); } }
        public static Color PlateBorder { get { return C("plateBorder"); } }
        public static Color Good { get { return C("good"); } }
        public static Color Bad { get { return C("bad"); } }
        public static Color Danger { get { return C("danger"); } }
        public static Color Health { get { return C("health"); } }
        public static Color Stamina { get { return C("stamina"); } }
        public static Color Eitr { get { return C("eitr"); } }
        public static Color Adrenaline { get { return C("adrenaline"); } }
        public static Color Locked { get { return C("locked"); } }
        public static Color DisabledFill { get { return C("disabledFill"); } }
        public static Color DisabledLine { get { return C("disabledLine"); } }
        public static Color DisabledText { get { return C("disabledText"); } }
        public static Color RowDimText { get { return C("rowDimText"); } }
        public static Color Faint { get { return C("rowDimText"); } }
        public static Color Backdrop { get { return C("backdrop"); } }
        public static Color ScrollTrack { get { return C("scrollTrack"); } }
        public static Color LockedText { get { return C("lockedText"); } }
        public static Color LockedFill { get { return C("lockedFill"); } }
        public static Color Shadow { get { return C("shadow"); } }
        public static Color Honey { get { return C("honey"); } }
        public static Color Foam { get { return C("foam"); } }
        /// <summary>
        /// Numbers are read straight from the tokens with no cache; HeadingSpacing ignores the
        /// tokens and is always zero, which matches Parse forcing that key to zero.
        /// </summary>
        public static float BorderWidth { get { return _tokens.Number("borderWidth"); } }
        public static float Radius { get { return _tokens.Number("radius"); } }
        public static float RadiusSmall { get { return _tokens.Number("radiusSmall"); } }
        public static float RadiusWindow { get { return _tokens.Number("radiusWindow"); } }
        public static float RadiusTip { get { return _tokens.Number("radiusTip"); } }
        public static float HeadingSpacing { get { return 0f; } }
        public static float Spacing { get { return _tokens.Number("spacing"); } }
        public static float FontSize { get { return _tokens.Number("fontSize"); } }
        public static float HoneyStrength { get { return _tokens.Number("honeyStrength"); } }
        public static float HeadingSize { get { return _tokens.Number("headingSize"); } }
        public static float ControlHeight { get { return _tokens.Number("controlHeight"); } }
        public static Color ItemName { get { return C("itemName"); } }
        public static Color StatValue { get { return C("statValue"); } }

        /// <summary>Point size for a role, from the role roster.</summary>
        public static float TextSize(TextRole role) => _tokens.Number(TypographyRules.SizeKey(role));

        private static bool _fontsLogged;
        private static Action<string> _warn;
        private static TMP_FontAsset _body, _heading, _hud;

        /// <summary>
        /// _scene counts scene loads; _scannedScene is that count at the last scan (-1 means
        /// never), and _scannedAt is the real time of that scan, both passed to FontScanRules.
        /// </summary>
        private static int _scene;
        private static int _scannedScene = -1;
        private static float _scannedAt;

        public static void Init(Action<string> warn)
        {
            _warn = warn;
            _scannedScene = -1;
            // The callback handed to Ledger undoes this hook and clears the body, heading and
            // fallback fonts and the scan state, so a later Init starts scanning afresh.
            SceneManager.sceneLoaded += OnSceneLoaded;
            Ledger.Add("fonts resolved", () => {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                _body = _heading = null;
                _fallback = null;
                _fontsLogged = false;
                _scannedScene = -1;
            });
            Path = System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "cyribex.theme.json");
            try
            {
                // Invalid JSON, a missing or non-integer version, or a version below 2 all count
                // as not current; such a file is moved to a .v1.bak name, replacing any earlier
                // backup, and the next step writes a fresh default file.
                if (File.Exists(Path) && !ThemeTokens.IsCurrent(File.ReadAllText(Path)))
                {
                    string old = Path + ".v1.bak";
                    if (File.Exists(old)) File.Delete(old);
                    File.Move(Path, old);
                    warn("theme file was from an older palette; kept as " + System.IO.Path.GetFileName(old)
                        + " and rewritten");
                }
                // Also covers a first run; any IO failure is only warned about, and Load still
                // runs, taking defaults if the file is absent.
                if (!File.Exists(Path)) File.WriteAllText(Path, ThemeTokens.Defaults().ToJson());
            }
            catch (Exception exception) { warn("could not write theme file: " + exception.Message); }
            Load();
        }

        /// <summary>
        /// Main thread only. Resolves fonts while the body font is still missing; FontScanRules decides when a scan actually runs.
        /// </summary>
        public static void Pump()
        {
            // Batch mode renders nothing, so font lookup is skipped entirely.
            if (Application.isBatchMode) return;
            // Once a body font is held, Pump does nothing more; further scans then happen only
            // through the font getters.
            if (_body == null) ResolveFonts();
        }

        public static void StyleText(TMP_Text text, TextRole role = TextRole.Body)
        {
            // Only the WindowTitle role gets the heading face; every other role uses the body
            // face.
            text.font = role == TextRole.WindowTitle ? HeadingFont : BodyFont;
            NormalizeText(text);
            text.fontSize = TextSize(role);
            // The role's color key goes through C, so it gets the same cache and linear-space
            // alpha correction as the named color properties.
            text.color = C(TypographyRules.ColorKey(role));
        }

        /// <summary>
        /// The best-readable font for overlaid text: the game's sans face when it ships one, otherwise the game's body face.
        /// </summary>
        public static TMP_FontAsset HudFont
        {
            // ResolveFonts runs first so the fields are current; the chain prefers the sans face,
            // then the body face, then the scan's fallback, which is null only when body and
            // heading are both held.
            get { var fallback = ResolveFonts(); return _hud ?? _body ?? fallback; }
        }

        /// <summary>
        /// Draw text for overlaid use, bold for headings and regular otherwise.
        /// </summary>
        public static void StyleHudText(TMP_Text text, bool heading = false)
        {
            var hud = HudFont;
            // Skipped when no font is available or the text already uses it, which avoids the
            // material rebuild and outline restore.
            if (hud != null && text.font != hud)
            {
                // Reassigning the asset rebuilds the text material and drops any outline set before it.
                float width = text.outlineWidth;
                Color32 color = text.outlineColor;
                text.font = hud;
                text.outlineWidth = width;
                text.outlineColor = color;
            }
            NormalizeText(text);
            // Set after NormalizeText, since that resets weight to regular.
            text.fontWeight = heading ? FontWeight.Bold : FontWeight.Regular;
        }

        /// <summary>Return TMP text to the package's uniform non-artistic path.</summary>
        public static void NormalizeText(TMP_Text text)
        {
            // Replaces any preprocessor the text had and resets style, weight and character
            // spacing; font, size and color are left to the caller.
            text.textPreprocessor = RegularText.Instance;
            text.fontStyle = FontStyles.Normal;
            text.fontWeight = FontWeight.Regular;
            text.characterSpacing = 0f;
        }

        public static string AccentHex { get { return _tokens.Color("accent").ToHex(); } }

        /// <summary>Opaque panel color for surfaces that should stay readable once motion effects are added.</summary>
        public static Color PanelSolid
        {
            // Reads the stated color directly, bypassing C's alpha correction, and forces full
            // opacity.
            get { Color c = _tokens.Color("panel").ToColor(); c.a = 1f; return c; }
        }

        /// <summary>A color at the given alpha, corrected the same way as the theme's own partial-alpha colors.</summary>
        public static Color Soft(Color c, float alpha)
        {
            // Unlike C, nothing is cached and the correction applies for any requested alpha, not
            // only partial ones.
            c.a = alpha;
            // Gamma space blends in the encoding, which is how the panel it sits over is composited.
            if (QualitySettings.activeColorSpace != ColorSpace.Linear) return c;
            float luma = TintMath.Luma(c.r, c.g, c.b);
            Rgba panel = _tokens.Color("panel");
            // Light colors (luma above 0.5) are corrected against the panel's luma and dark ones
            // against a fixed 0.5; TintMath.LinearAlpha then derives the new alpha from the
            // color's luma, that backdrop and the requested alpha.
            float backdrop = luma > 0.5f
                ? TintMath.Luma(panel.R / 255f, panel.G / 255f, panel.B / 255f) : 0.5f;
            c.a = TintMath.LinearAlpha(luma, backdrop, alpha);
            return c;
        }

        /// <summary>
        /// Corrected colors by key, valid only for the token object held in _drawnFor.
        /// </summary>
        private static readonly Dictionary<string, Color> Drawn = new Dictionary<string, Color>();
        private static ThemeTokens _drawnFor;

        /// <summary>
        /// The file's color as stated, with no cache and no alpha correction.
        /// </summary>
        internal static Color Stated(string key) => _tokens.Color(key).ToColor();

        private static Color C(string key)
        {
            // Tokens are never edited after Parse, so a new reference is the only way the palette
            // changes; clearing here covers both Reload and Preview.
            if (!ReferenceEquals(_drawnFor, _tokens)) { Drawn.Clear(); _drawnFor = _tokens; }
            Color cached;
            if (Drawn.TryGetValue(key, out cached)) return cached;
            Rgba stated = _tokens.Color(key);
            cached = stated.ToColor();
            // Only partially transparent colors are corrected, and only in linear color space, the
            // same way as in Soft; opaque colors are cached as stated.
            if (stated.A < 255 && QualitySettings.activeColorSpace == ColorSpace.Linear)
            {
                float luma = TintMath.Luma(cached.r, cached.g, cached.b);
                Rgba panel = _tokens.Color("panel");
                float backdrop = luma > 0.5f
                    ? TintMath.Luma(panel.R / 255f, panel.G / 255f, panel.B / 255f) : 0.5f;
                cached.a = TintMath.LinearAlpha(luma, backdrop, cached.a);
            }
            Drawn[key] = cached;
            return cached;
        }

        /// <summary>
        /// The last fallback a scan chose; cleared when the scene count changes, since the asset
        /// may have been freed.
        /// </summary>
        private static TMP_FontAsset _fallback;

        public static TMP_FontAsset BodyFont
        {
            // A null from ResolveFonts is harmless here, because it only returns null when _body
            // is set.
            get { var fallback = ResolveFonts(); return _body ?? fallback; }
        }

        public static TMP_FontAsset HeadingFont
        {
            // Falls back to the body face, then to the scan's fallback, when no heading face was
            // found.
            get { var fallback = ResolveFonts(); return _heading ?? _body ?? fallback; }
        }

        /// <summary>
        /// Unity's bool conversion on the assets makes a destroyed asset read as none.
        /// </summary>
        public static string FontNames { get { return (BodyFont ? BodyFont.name : "none") + "/" + (HeadingFont ? HeadingFont.name : "none"); } }

        /// <summary>
        /// Load keeps the old tokens when reading fails, yet Version and Changed still fire, so
        /// listeners restyle with unchanged values.
        /// </summary>
        public static void Reload()
        {
            Load();
            Version++;
            var handler = Changed;
            if (handler != null) handler();
        }

        /// <summary>Drag preview: parse into the live palette without touching the file, so settings stay reversible.</summary>
        internal static void Preview(string json)
        {
            // Parse does not throw on bad JSON; it warns and returns defaults, so a malformed
            // preview shows the default palette until the next Reload.
            _tokens = ThemeTokens.Parse(json, _warn);
            Version++;
            var handler = Changed;
            if (handler != null) handler();
        }

        private static void Load()
        {
            try
            {
                if (!File.Exists(Path))
                {
                    _tokens = ThemeTokens.Defaults();
                    return;
                }
                string text;
                // FileShare.ReadWrite lets the read succeed while another process holds the file
                // open for writing.
                using (var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
                _tokens = ThemeTokens.Parse(text, _warn);
            }
            catch (Exception e)
            {
                // Keep the last good values rather than flipping back to defaults under the player's hand.
                if (_warn != null) _warn("theme load failed, keeping previous values: " + e.Message);
            }
        }

        /// <summary>
        /// Only counts loads; the rescan waits for the next ResolveFonts call.
        /// </summary>
        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) { _scene++; }

        // The game may free and rebuild its font assets between scenes, so a new scene clears the
        // fallback and lets the next scan look the fonts up again. Main thread only.
        private static TMP_FontAsset ResolveFonts()
        {
            float now = Time.realtimeSinceStartup;
            // When no scan is due, returns null if body and heading are both held, so callers use
            // their fields; otherwise the remembered fallback, or TMP's default.
            if (!FontScanRules.ShouldScan(_body != null, _heading != null, _scannedScene, _scene, _scannedAt, now))
                return (_body != null && _heading != null) ? null : _fallback ?? TMP_Settings.defaultFontAsset;
            // A new scene drops the fallback before rescanning.
            if (_scannedScene != _scene) _fallback = null;
            _scannedScene = _scene;
            _scannedAt = now;
            List<TMP_FontAsset> all;
            // FindObjectsOfTypeAll also returns assets that are loaded but not in any scene; an
            // exception leaves an empty list.
            try { all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>().ToList(); }
            catch { all = new List<TMP_FontAsset>(); }
            // With nothing found, the held fonts stay as they were, but the scan time is already
            // recorded, so FontScanRules decides when to retry.
            if (all.Count == 0) return TMP_Settings.defaultFontAsset;
            if (!_fontsLogged)
            {
                _fontsLogged = true;
                MwLog.Debug("TMP fonts found: " + string.Join(", ", all.Select(f => f.name).ToArray()));
            }
            // exact matches a whole name ignoring case; loose matches any name containing the
            // part. Both take the first hit in list order.
            Func<string, TMP_FontAsset> loose = (part) =>
                all.FirstOrDefault(f => f.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0);
            Func<string, TMP_FontAsset> exact = (n) =>
                all.FirstOrDefault(f => string.Equals(f.name, n, StringComparison.OrdinalIgnoreCase));
            // TMP's default asset is preferred; the first found asset is used only when no default
            // is set.
            TMP_FontAsset fallback = TMP_Settings.defaultFontAsset ?? all[0];
            _fallback = fallback;
            // Valheim's own faces: serif for body, the bold Norse face for headings.
            TMP_FontAsset body = exact("Valheim-AveriaSerifLibre") ?? loose("AveriaSerif");
            // Each face tries its exact asset name first, then looser substrings; a face not found
            // is stored as null, replacing any earlier match.
            TMP_FontAsset heading = exact("Valheim-Norsebold") ?? loose("Norsebold") ?? loose("Norse");
            // The sans face, used for overlaid text.
            TMP_FontAsset hud = exact("Valheim-AveriaSansLibre") ?? loose("AveriaSans");
            // Version and FontsResolved change only when at least one of the three references
            // differs, so repeated scans that find the same assets stay quiet.
            bool changed = body != _body || heading != _heading || hud != _hud;
            if (changed) Version++;
            _body = body; _heading = heading; _hud = hud;
            // Fields are assigned before the event fires, so handlers read the new fonts.
            if (changed) FontsResolved?.Invoke();
            return fallback;
        }
    }

    /// <summary>Parsed theme tokens. Immutable once constructed, so the settings UI can preview one by parsing and assigning.</summary>
    public sealed class ThemeTokens
    {
        /// <summary>
        /// Keys Parse reads and ToJson writes, in file order; each needs an entry in DefaultColors,
        /// or the constructor throws on the lookup.
        /// </summary>
        public static readonly string[] ColorKeys = {
            "panel", "panelHud", "tip", "raised", "slot", "border", "innerEdge", "line", "track", "text", "textDim", "hudText", "hudDim",
            "heading", "icon", "itemName", "statValue", "accent", "accentSoft", "onAccent", "plate", "plateBorder",
            "good", "bad", "danger", "health", "stamina", "eitr", "adrenaline", "locked",
            "disabledFill", "disabledLine", "disabledText", "rowDimText", "backdrop", "scrollTrack",
            "lockedText", "lockedFill", "shadow", "honey", "foam", "worn"
        };
        /// <summary>
        /// Each needs an entry in DefaultNumbers; the keys after honeyStrength are further text
        /// sizes with no named property on Theme.
        /// </summary>
        public static readonly string[] NumberKeys = {
            "borderWidth", "radius", "radiusSmall", "radiusWindow", "radiusTip", "spacing", "fontSize", "headingSize", "headingSpacing", "controlHeight", "honeyStrength",
            "listSize", "metaSize", "sectionSize", "itemNameSize", "buttonSize", "compactButtonSize", "tabSize", "hostTabSize", "slotLabelSize", "countSize", "qualitySize", "subheadingSize"
        };
        /// <summary>
        /// Written into every file by ToJson; Parse reads a file's version only to choose
        /// migrations.
        /// </summary>
        public const int Version = 5;

        // Files older than this are backed up before they are rewritten.
        public const int OakVersion = 2;

        // The version-2 palette, migrated in place only when a file's value still matches one of these exactly. Anything else is the player's own choice and parses normally.
        private static bool IsNumber(Newtonsoft.Json.Linq.JToken value, float number)
        {
            // Integers are accepted as well as floats, since JSON may store 16 for 16.0; the
            // comparison is exact.
            return value != null && (value.Type == Newtonsoft.Json.Linq.JTokenType.Float || value.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                && (float)value == number;
        }
        /// <summary>
        /// Each key lists its older stored values; a case-insensitive match on any one of them is
        /// replaced with the current default.
        /// </summary>
        private static readonly Dictionary<string, string[]> OakColors = new Dictionary<string, string[]>
        {
            { "panel", new[] { "#21160f" } },
            { "raised", new[] { "#2b1d13", "#3a2716" } },
            { "slot", new[] { "#2b1d13", "#2a1e15" } },
            { "border", new[] { "#4a3826" } }, { "line", new[] { "#4a3826" } },
            { "heading", new[] { "#f4d9b0" } },
            { "backdrop", new[] { "#00000073" } }, { "scrollTrack", new[] { "#1e1813" } }
        };
        /// <summary>
        /// A version-2 headingSize of exactly 28 becomes the current default of 32.
        /// </summary>
        private static readonly Dictionary<string, float> OakNumbers = new Dictionary<string, float>
        {
            { "headingSize", 28f }
        };

        // A retired glass border, reset to the default whenever a file still carries it.
        private static readonly Dictionary<string, string> GlassColors = new Dictionary<string, string>
        {
            { "border", "#ffdeaa2b" }
        };
        /// <summary>
        /// Alpha byte given to accentSoft when it is derived from accent.
        /// </summary>
        public const byte SoftAlpha = 41;
        /// <summary>
        /// Parsed afresh by every constructor call, so each ThemeTokens starts from these values.
        /// </summary>
        private static readonly Dictionary<string, string> DefaultColors = new Dictionary<string, string>
        {
            { "panel", "#1b140ee0" },
            { "panelHud", "#16100ba8" },
            { "tip", "#16100bf5" },
            { "raised", "#ffebc80e" },
            { "slot", "#00000057" },
            { "border", "#ffebc826" },
            { "innerEdge", "#0f0905" },
            { "line", "#ffebc816" },
            { "track", "#ffebc824" },
            { "itemName", "#ffb75c" },
            { "statValue", "#ffa500" },
            { "text", "#fff4df" },
            { "textDim", "#b3a189" },
            { "hudText", "#ffffff" },
            { "hudDim", "#cfc3ae" },
            { "heading", "#f4e6cc" },
            { "worn", "#9a7440" },
            { "icon", "#d8c7ad" },
            { "accent", "#f2bc48" },
            { "accentSoft", "#f2bc4829" },
            { "onAccent", "#1b1408" },
            { "plate", "#33251a" },
            { "plateBorder", "#5a4530" },
            { "good", "#9fd06a" },
            { "bad", "#cf8573" },
            { "danger", "#b3362c" },
            { "health", "#c8432f" },
            { "stamina", "#e8b03a" },
            { "eitr", "#7c4dff" },
            { "adrenaline", "#e0782e" },
            { "locked", "#c8432f" },
            { "disabledFill", "#231c16" },
            { "disabledLine", "#2c251f" },
            { "disabledText", "#6f665a" },
            { "rowDimText", "#7d7365" },
            { "backdrop", "#00000038" },
            { "scrollTrack", "#ffffff0d" },
            { "lockedText", "#e7a597" },
            { "lockedFill", "#2e1a15" },
            { "shadow", "#00000052" },
            { "honey", "#e29226" },
            { "foam", "#fff0c8" }
        };
        private static readonly Dictionary<string, float> DefaultNumbers = new Dictionary<string, float>
        {
            { "borderWidth", 1f },
            { "radius", 6f },
            { "radiusSmall", 6f },
            { "radiusWindow", 12f },
            { "radiusTip", 8f },
            { "spacing", 4f },
            { "fontSize", 18f },
            { "headingSize", 32f },
            { "headingSpacing", 0f },
            { "controlHeight", 36f },
            { "honeyStrength", 0.17f },
            { "listSize", 16f }, { "metaSize", 14f }, { "sectionSize", 13f }, { "itemNameSize", 32f }, { "buttonSize", 16f }, { "compactButtonSize", 15f }, { "tabSize", 16f },
            { "hostTabSize", 15f }, { "slotLabelSize", 11f }, { "countSize", 12f }, { "qualitySize", 10f }, { "subheadingSize", 20f }
        };

        /// <summary>
        /// Hold every listed key after construction, so Color and Number throw only for a name
        /// outside the key lists.
        /// </summary>
        private readonly Dictionary<string, Rgba> _colors = new Dictionary<string, Rgba>();
        private readonly Dictionary<string, float> _numbers = new Dictionary<string, float>();

        public ThemeTokens()
        {
            foreach (string key in ColorKeys) { Rgba rgba; Rgba.TryParse(DefaultColors[key], out rgba); _colors[key] = rgba; }
            foreach (string key in NumberKeys) _numbers[key] = DefaultNumbers[key];
        }

        public Rgba Color(string key) { return _colors[key]; }
        public float Number(string key) { return _numbers[key]; }

        public static ThemeTokens Defaults() { return new ThemeTokens(); }

        public static ThemeTokens Parse(string json, Action<string> warn)
        {
            var tokens = new ThemeTokens();
            Newtonsoft.Json.Linq.JObject obj;
            // Null reads as an empty string, which fails to parse, so null or malformed input
            // yields the defaults plus a warning.
            try { obj = Newtonsoft.Json.Linq.JObject.Parse(json ?? ""); }
            catch (Exception exception)
            {
                if (warn != null) warn("theme file is not valid JSON, using defaults: " + exception.Message);
                return tokens;
            }
            // A version-2 palette that still matches its old values is migrated; anything else is the player's own choice and stays.
            if (obj["version"] != null && obj["version"].Type == Newtonsoft.Json.Linq.JTokenType.Integer
                && (long)obj["version"] == OakVersion)
            {
                // Example: a version-2 file whose panel is "#21160F" matches ignoring case and is
                // rewritten to the current panel default before the color loop reads it.
                foreach (var entry in OakColors)
                {
                    var at = obj[entry.Key];
                    if (at == null || at.Type != Newtonsoft.Json.Linq.JTokenType.String) continue;
                    foreach (string stated in entry.Value)
                        if (string.Equals((string)at, stated, StringComparison.OrdinalIgnoreCase))
                        { obj[entry.Key] = DefaultColors[entry.Key]; break; }
                }
                foreach (var entry in OakNumbers)
                {
                    var at = obj[entry.Key];
                    if (at != null && (at.Type == Newtonsoft.Json.Linq.JTokenType.Float || at.Type == Newtonsoft.Json.Linq.JTokenType.Integer)
                        && (float)at == entry.Value) obj[entry.Key] = DefaultNumbers[entry.Key];
                }
            }
            // Runs whatever the version, so the retired border is replaced even in current files.
            foreach (var entry in GlassColors)
            {
                var at = obj[entry.Key];
                if (at != null && at.Type == Newtonsoft.Json.Linq.JTokenType.String
                    && string.Equals((string)at, entry.Value, StringComparison.OrdinalIgnoreCase))
                    obj[entry.Key] = DefaultColors[entry.Key];
            }
            // Versions up to 3, which includes 2, get these resets; a file with no integer version
            // skips every migration.
            if (obj["version"] != null && obj["version"].Type == Newtonsoft.Json.Linq.JTokenType.Integer && (long)obj["version"] <= 3)
            {
                // A text color that still matches the old seed is the old default rather than the player's own choice.
                var at = obj["text"];
                // Unlike the tables above, this comparison is case-sensitive.
                if (at != null && at.Type == Newtonsoft.Json.Linq.JTokenType.String && (string)at == "#efe4d2") obj["text"] = DefaultColors["text"];
                // Sizes older files defaulted to now read as the current defaults.
                if (IsNumber(obj["fontSize"], 16f)) obj["fontSize"] = DefaultNumbers["fontSize"];
                // Example: a version-3 file with headingSize 24 reads as 32 and, by the line
                // above, fontSize 16 as 18; a fontSize of 17 stays 17.
                if (IsNumber(obj["headingSize"], 24f)) obj["headingSize"] = DefaultNumbers["headingSize"];
            }
            // Heading spacing is fixed at zero whatever the file says.
            obj["headingSpacing"] = 0f;
            // Example: a file setting only accent gets accentSoft as accent with alpha 41 out of
            // 255; a file setting both keeps its own accentSoft, and an accentSoft that fails to
            // parse counts as unset, so it is derived too.
            bool sawAccent = false, sawSoft = false;
            foreach (string key in ColorKeys)
            {
                Newtonsoft.Json.Linq.JToken value;
                // Lookup is case-sensitive; a missing key keeps its default silently, while a
                // present but unparseable one keeps it with a warning.
                if (!obj.TryGetValue(key, StringComparison.Ordinal, out value)) continue;
                Rgba rgba;
                if (value.Type == Newtonsoft.Json.Linq.JTokenType.String && Rgba.TryParse((string)value, out rgba))
                {
                    tokens._colors[key] = rgba;
                    if (key == "accent") sawAccent = true;
                    if (key == "accentSoft") sawSoft = true;
                }
                else if (warn != null) warn("theme key '" + key + "' has invalid color " + value.ToString(Newtonsoft.Json.Formatting.None) + ", using default");
            }
            // accentSoft derives from accent unless the file says otherwise, so a re-coloring never needs to touch two keys.
            if (sawAccent && !sawSoft) tokens._colors["accentSoft"] = tokens._colors["accent"].WithAlpha(SoftAlpha);

            foreach (string key in NumberKeys)
            {
                Newtonsoft.Json.Linq.JToken value;
                if (!obj.TryGetValue(key, StringComparison.Ordinal, out value)) continue;
                // Values must be numeric and positive; zero passes only for headingSpacing, which
                // has just been forced to zero. Anything else keeps the default and warns.
                if ((value.Type == Newtonsoft.Json.Linq.JTokenType.Float || value.Type == Newtonsoft.Json.Linq.JTokenType.Integer) && (((float)value) > 0 || key == "headingSpacing" && (float)value == 0f)) { tokens._numbers[key] = (float)value; continue; }
                if (warn != null) warn("theme key '" + key + "' has invalid number " + value.ToString(Newtonsoft.Json.Formatting.None) + ", using default");
            }
            return tokens;
        }

        /// <summary>Whether a palette file on disk is recent enough to be parsed in place; older ones are backed up and rewritten.</summary>
        public static bool IsCurrent(string json)
        {
            try
            {
                var version = Newtonsoft.Json.Linq.JObject.Parse(json ?? "")["version"];
                // Versions 2 and up count as current, so Parse's version-2 migrations only ever
                // see files that passed this check.
                return version != null && version.Type == Newtonsoft.Json.Linq.JTokenType.Integer && (int)version >= OakVersion;
            }
            catch (Exception) { return false; }
        }

        public string ToJson()
        {
            var obj = new Newtonsoft.Json.Linq.JObject();
            // Always the current version, so a file this produces skips Parse's migrations, which
            // apply only to versions 3 and below.
            obj["version"] = Version;
            foreach (string key in ColorKeys) obj[key] = _colors[key].ToHex();
            foreach (string key in NumberKeys) obj[key] = _numbers[key];
            return obj.ToString(Newtonsoft.Json.Formatting.Indented);
        }
    }
}
