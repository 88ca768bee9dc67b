/*
 * Holds the compass pin settings and tracking state in static fields, and draws the tag row from a
 * MonoBehaviour. Init registers two settings and a theme listener, and gives Ledger a callback
 * that undoes them. On each LateUpdate the driver checks the map instance and scans minimap pins
 * at most once per quarter second of unscaled time. It then reruns CompassPinRules.Pick against
 * the camera yaw every frame, fills pooled tags and positions them with PlaceInto. A theme change
 * only raises Restyle, and the driver destroys its pool on its next frame and rebuilds tags as
 * needed.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Draws the picked compass pins as a row of icon and label tags under the compass.
namespace CyriBex.Core
{
    public static class CompassPins
    {
        internal static Setting<bool> Names;
        internal static Setting<float> Range;
        /// <summary>
        /// True from Init until the Ledger callback runs; while false, Status reports pins off and
        /// the driver hides everything.
        /// </summary>
        private static bool _live;
        /// <summary>
        /// Set by theme changes and consumed by the driver's next LateUpdate, which then drops
        /// every pooled tag.
        /// </summary>
        internal static bool Restyle;
        private static Driver _driver;
        /// <summary>
        /// Tracking works either by pin reference or by world position, and the SetTracked
        /// overloads keep only one mode active at a time.
        /// </summary>
        private static Minimap.PinData _trackedPin;
        private static bool _hasTrackedPosition;
        private static float _trackedX, _trackedZ;
        /// <summary>
        /// Instance id of the last minimap seen, or 0 when none has been seen or after teardown.
        /// </summary>
        private static int _mapId;

        public static void Init(SettingsPage page)
        {
            _live = true;
            Names = page.Toggle("compass_pin_names", "Pin names", false, SettingPolicy.Personal, false);
            Range = page.Slider("compass_pin_range", "Pin range", 200f, 25f, 2000f, 25f, SettingPolicy.Personal, false);
            page.Depends(Names, HudShell._compass);
            page.Depends(Range, HudShell._compass);
            Theme.Changed += Restyled;
            CompassEvents.Init();
            // The callback reverses Init: it unsubscribes the theme handler, turns pins off, drops
            // both settings, clears tracking and forgets the map.
            Ledger.Add("compass pins", () =>
            {
                Theme.Changed -= Restyled;
                _live = false;
                Names = null;
                Range = null;
                ClearTracked();
                _mapId = 0;
            });
        }

        /// <summary>
        /// Position mode: Gather later flags the nearest non-hidden pin within TrackTolerance of
        /// (x, z).
        /// </summary>
        public static void SetTracked(float x, float z)
        {
            _trackedPin = null;
            _hasTrackedPosition = true;
            _trackedX = x;
            _trackedZ = z;
        }

        /// <summary>
        /// Reference mode; passing null, as ClearTracked does, turns tracking off entirely because
        /// the position flag is cleared too.
        /// </summary>
        public static void SetTracked(Minimap.PinData pin)
        {
            _trackedPin = pin;
            _hasTrackedPosition = false;
        }

        public static void ClearTracked()
        {
            SetTracked((Minimap.PinData)null);
        }

        // A new map instance means a new world; the old tracked pin no longer applies.
        private static void NoteMap(Minimap map)
        {
            // Moving from 0 to the first map keeps tracking, while any later change of id clears
            // it: 0 to A keeps, A to B clears, and A to no map clears.
            var id = map != null ? map.GetInstanceID() : 0;
            if (id == _mapId) return;
            var hadMap = _mapId != 0;
            _mapId = id;
            if (hadMap) ClearTracked();
        }

        private static void Restyled()
        {
            Restyle = true;
        }

        internal static void Bind(Driver driver)
        {
            _driver = driver;
        }

        internal static void Unbind(Driver driver)
        {
            // Only the currently bound driver can unbind, so destroying an older driver does not
            // clear a newer one.
            if (_driver == driver) _driver = null;
        }

        public static string Status()
        {
            var sb = new StringBuilder();
            // Checked first because teardown sets Names and Range to null, and the line below
            // reads their values.
            if (!_live) return sb.Append("compass pins off").ToString();
            sb.Append("compass pins own=").Append(true).Append(" portal=").Append(true).Append(" boss=").Append(true)
                .Append(" players=").Append(true).Append(" grave=").Append(true).Append(" names=").Append(Names.Value)
                .Append(" dist=").Append(true).Append(" range=").Append(Mathf.RoundToInt(Range.Value));
            // Copied to a local so that the null check and the Report call see the same driver.
            var driver = _driver;
            if (driver == null) sb.Append(" | no compass");
            else driver.Report(sb);
            return sb.ToString();
        }

        internal sealed class Driver : MonoBehaviour
        {
            /// <summary>
            /// Unscaled seconds between minimap scans; between scans, Pick keeps working with the
            /// last gathered offsets.
            /// </summary>
            private const float GatherInterval = 0.25f;
            private const float TrackTolerance = 2f;
            private const float TagIndent = 16f;
            /// <summary>
            /// Tags are laid out between -290 and 290 around the row's centre.
            /// </summary>
            private const float RowLimit = 290f;

            /// <summary>
            /// A pooled tag together with the last text, sprite and width written to it, so
            /// unchanged frames skip UI writes and text measurement.
            /// </summary>
            private sealed class Tag
            {
                public RectTransform Rt;
                public Image Icon;
                public TMP_Text Text;
                public string ShownText;
                public Sprite ShownSprite;
                public float Width;
                public readonly CompassPinRules.LabelCache Label = new CompassPinRules.LabelCache();
            }

            private readonly List<CompassPinRules.Sighting> _pins = new List<CompassPinRules.Sighting>();
            private readonly List<Sprite> _pinIcons = new List<Sprite>();
            private readonly List<CompassPinRules.Mark> _marks = new List<CompassPinRules.Mark>();
            private readonly CompassPinRules.Options _options = new CompassPinRules.Options();
            private readonly List<Tag> _tags = new List<Tag>();
            /// <summary>
            /// Sized to MaxShown because Pick leaves no more marks than that, so the slot count in
            /// PlaceTags always fits.
            /// </summary>
            private readonly float[] _xs = new float[CompassPinRules.MaxShown];
            private readonly float[] _widths = new float[CompassPinRules.MaxShown];
            private readonly float[] _lefts = new float[CompassPinRules.MaxShown];
            private readonly int[] _order = new int[CompassPinRules.MaxShown];
            private RectTransform _row;
            private float _nextGather;

            private void Awake()
            {
                Bind(this);
            }

            private void OnDestroy()
            {
                Unbind(this);
            }

            private void LateUpdate()
            {
                // The pool is destroyed before drawing, so when pins are shown PlaceTags recreates
                // the tags with the current theme in this same frame.
                if (Restyle)
                {
                    Restyle = false;
                    ClearPool();
                }
                // Runs before the visibility check so that a world change clears tracking even
                // while pins are hidden.
                NoteMap(Minimap.instance);
                var shown = _live && Compass.Enabled;
                var player = Player.m_localPlayer;
                // Yaw comes from the game camera, falling back to the main camera, while offsets
                // are measured from the player's position in Gather.
                var eye = GameCamera.instance != null ? GameCamera.instance.transform
                    : Camera.main != null ? Camera.main.transform : null;
                if (!shown || player == null || eye == null || Minimap.instance == null)
                {
                    HideAll();
                    // Clearing marks keeps Report from listing stale pins while the row is hidden.
                    _marks.Clear();
                    return;
                }
                if (Time.unscaledTime >= _nextGather)
                {
                    _nextGather = Time.unscaledTime + GatherInterval;
                    Gather(player);
                }
                // Runs every frame because the yaw changes continuously, even when the sightings
                // are up to a quarter second old.
                CompassPinRules.Pick(_pins, _options, eye.eulerAngles.y, _marks);
                PlaceTags();
            }

            private void Gather(Player player)
            {
                _pins.Clear();
                _pinIcons.Clear();
                var map = Minimap.instance;
                var eye = player.transform.position;
                var profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                // Resolved to a pin object so it can be matched during the filtered pass below,
                // where list positions differ from map.m_pins.
                var deathIndex = profile != null && profile.HaveDeathPoint() && map.m_pins != null
                    ? HudInformationRules.FindDeathPin(map.m_pins, profile.GetDeathPoint()) : -1;
                var deathPin = deathIndex >= 0 ? map.m_pins[deathIndex] : null;
                // Giving it a value, even -1, makes Pick use this index instead of searching by
                // GraveDx and GraveDz.
                _options.DeathPinIndex = -1;
                var tracked = -1;
                // Starts at the tolerance so that only pins within 2 units of the tracked position
                // qualify.
                var trackedOffset = TrackTolerance;
                if (map.m_pins != null)
                {
                    foreach (var pin in map.m_pins)
                    {
                        // Pings and shouts never become sightings, so _pins and _pinIcons are
                        // indexed differently from map.m_pins.
                        if (pin == null || pin.m_type == Minimap.PinType.Ping || pin.m_type == Minimap.PinType.Shout)
                            continue;
                        if (pin == deathPin)
                            _options.DeathPinIndex = _pins.Count;
                        if (pin == _trackedPin)
                            tracked = _pins.Count;
                        if (_hasTrackedPosition && CompassPinRules.CategoryOf((int)pin.m_type) != CompassPinRules.Category.Hidden)
                        {
                            var offset = CompassPinRules.Distance(pin.m_pos.x - _trackedX, pin.m_pos.z - _trackedZ);
                            // The first pin at exactly the tolerance is accepted, then only
                            // strictly closer ones; with pins 1.5 and then 0.8 away, the 0.8 one
                            // ends up tracked.
                            if (offset <= trackedOffset && (tracked < 0 || offset < trackedOffset))
                            {
                                trackedOffset = offset;
                                tracked = _pins.Count;
                            }
                        }
                        _pins.Add(new CompassPinRules.Sighting { Type = (int)pin.m_type, Name = pin.m_name, Dx = pin.m_pos.x - eye.x, Dz = pin.m_pos.z - eye.z });
                        _pinIcons.Add(pin.m_icon);
                    }
                }
                if (tracked >= 0)
                {
                    // Sighting is a struct, so the copy is changed and then written back.
                    var sighting = _pins[tracked];
                    sighting.Tracked = true;
                    _pins[tracked] = sighting;
                }
                CompassEvents.Signals.Gather(Time.time, eye.x, eye.z, _pins);
                // Any sightings added after the map pass get icons by pin type, which keeps
                // _pinIcons index-aligned with _pins.
                while (_pinIcons.Count < _pins.Count)
                    _pinIcons.Add(map.GetSprite((Minimap.PinType)_pins[_pinIcons.Count].Type));

                var o = _options;
                // Options are reset on every scan, with the range taken from the slider.
                o.Own = true;
                o.Portal = true;
                o.Location = true;
                o.Players = true;
                o.Grave = true;
                o.Range = Range.Value;
            }

            private void HideAll()
            {
                // Reports zero pin height to Compass and hides the row, keeping pooled tags for
                // reuse.
                Compass.PinsHeight = 0f;
                if (_row != null && _row.gameObject.activeSelf)
                    _row.gameObject.SetActive(false);
            }

            /// <summary>
            /// Destroys every tag and the row, and EnsureRow and MakeTag recreate them on demand.
            /// </summary>
            private void ClearPool()
            {
                for (var i = 0; i < _tags.Count; i++)
                    if (_tags[i] != null && _tags[i].Rt != null)
                        HudShell.DestroyDetached(_tags[i].Rt.gameObject);
                _tags.Clear();
                if (_row != null)
                {
                    HudShell.DestroyDetached(_row.gameObject);
                    _row = null;
                }
                Compass.PinsHeight = 0f;
            }

            private Sprite SpriteOf(CompassPinRules.Mark mark)
            {
                // An out-of-range index gives null, which disables the tag's icon.
                if (mark.Index < 0 || mark.Index >= _pinIcons.Count) return null;
                return _pinIcons[mark.Index];
            }

            private void PlaceTags()
            {
                var names = Names.Value;
                var distances = true;
                var nearest = CompassPinRules.Nearest(_marks);
                var shown = 0;
                // Tags fill slots by the running shown count, not by mark index, and a mark whose
                // label is empty is skipped without using a slot.
                for (var i = 0; i < _marks.Count; i++)
                {
                    var mark = _marks[i];
                    var tag = shown < _tags.Count ? _tags[shown] : null;
                    if (tag == null)
                    {
                        EnsureRow();
                        tag = MakeTag(_row);
                        if (shown == _tags.Count) _tags.Add(tag);
                        else _tags[shown] = tag;
                    }
                    // A negative index falls back to the configured grave name.
                    var name = mark.Index >= 0 ? _pins[mark.Index].Name : _options.GraveName;
                    // Localized only when names are shown, since the name is otherwise not
                    // displayed.
                    if (names && Localization.instance != null)
                        name = Localization.instance.Localize(name);
                    var text = tag.Label.Read(name, mark.Distance, names, distances);
                    if (text.Length == 0)
                        continue;

                    // Text is measured and tags resized only when the label changes; the tag width
                    // adds TagIndent to leave room for the icon at the left.
                    if (tag.ShownText != text)
                    {
                        tag.ShownText = text;
                        tag.Text.text = text;
                        tag.Width = Mathf.Ceil(tag.Text.GetPreferredValues(text).x);
                        var textSize = new Vector2(tag.Width, CompassPinRules.TagHeight);
                        if (tag.Text.rectTransform.sizeDelta != textSize)
                            tag.Text.rectTransform.sizeDelta = textSize;
                        var tagSize = new Vector2(tag.Width + TagIndent, CompassPinRules.TagHeight);
                        if (tag.Rt.sizeDelta != tagSize)
                            tag.Rt.sizeDelta = tagSize;
                    }
                    var sprite = SpriteOf(mark);
                    if (tag.ShownSprite != sprite)
                    {
                        tag.ShownSprite = sprite;
                        tag.Icon.enabled = sprite != null;
                        tag.Icon.sprite = sprite;
                    }
                    // The grave and tracked marks get accent icons, while the accent label goes to
                    // the mark Nearest picks, which prefers a tracked one.
                    var iconColour = mark.Grave || mark.Tracked ? Theme.Accent : Theme.Icon;
                    if (tag.Icon.color != iconColour)
                        tag.Icon.color = iconColour;
                    var textColour = i == nearest ? Theme.Accent : Theme.Heading;
                    if (tag.Text.color != textColour)
                        tag.Text.color = textColour;
                    _xs[shown] = mark.X;
                    _widths[shown] = tag.Width + TagIndent;
                    shown++;
                }

                // Leftover pooled tags from earlier frames are hidden, not destroyed.
                for (var i = shown; i < _tags.Count; i++)
                    if (_tags[i] != null && _tags[i].Rt.gameObject.activeSelf)
                        _tags[i].Rt.gameObject.SetActive(false);

                Compass.PinsHeight = 0f;
                if (shown == 0)
                {
                    if (_row != null && _row.gameObject.activeSelf)
                        _row.gameObject.SetActive(false);
                    return;
                }
                // _row exists here because every pooled tag was made after EnsureRow, and
                // ClearPool removes both together.
                if (!_row.gameObject.activeSelf)
                    _row.gameObject.SetActive(true);

                // Left edges come back indexed by slot, and a NaN means the tag did not fit within
                // ±RowLimit, so it is hidden below.
                CompassPinRules.PlaceInto(_xs, _widths, shown, -RowLimit, RowLimit, _lefts, _order);
                for (var i = 0; i < shown; i++)
                {
                    var fits = !float.IsNaN(_lefts[i]);
                    if (_tags[i].Rt.gameObject.activeSelf != fits)
                        _tags[i].Rt.gameObject.SetActive(fits);
                    // Tags pivot on their left-middle point and anchor to the row's top centre, so
                    // -RowHeight / 2 = -12 centres them vertically in the row.
                    var position = new Vector2(_lefts[i], -CompassPinRules.RowHeight * 0.5f);
                    if (fits && _tags[i].Rt.anchoredPosition != position)
                        _tags[i].Rt.anchoredPosition = position;
                }
                // Only a row with at least one filled slot reports its height.
                Compass.PinsHeight = CompassPinRules.RowHeight;
            }

            private void EnsureRow()
            {
                if (_row != null) return;
                var go = new GameObject("PinRow", typeof(RectTransform));
                go.transform.SetParent(transform, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(CompassPinRules.AnchorX, CompassPinRules.AnchorY);
                // Hangs below the compass strip, pivoting on its top centre.
                rt.anchoredPosition = new Vector2(0f, -CompassMath.StripHeight);
                rt.sizeDelta = new Vector2(CompassMath.Width, CompassPinRules.RowHeight);
                _row = rt;
            }

            private Tag MakeTag(RectTransform row)
            {
                var go = new GameObject("PinTag", typeof(RectTransform));
                go.transform.SetParent(row, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(CompassPinRules.AnchorX, CompassPinRules.AnchorY);
                rt.pivot = new Vector2(0f, 0.5f);
                // Placeholder width that the first label change replaces.
                rt.sizeDelta = new Vector2(60f, CompassPinRules.TagHeight);

                var icon = new GameObject("Icon", typeof(RectTransform)).AddComponent<Image>();
                icon.transform.SetParent(go.transform, false);
                // Excluded from UI raycasts so the tag does not catch pointer input.
                icon.raycastTarget = false;
                icon.preserveAspect = true;
                var iconRt = icon.rectTransform;
                iconRt.pivot = new Vector2(0f, 0.5f);
                iconRt.anchorMin = iconRt.anchorMax = new Vector2(0f, 0.5f);
                iconRt.anchoredPosition = new Vector2(0f, 0f);
                iconRt.sizeDelta = new Vector2(CompassPinRules.GlyphSize, CompassPinRules.GlyphSize);

                var text = HudParts.Label(go.transform, "Name", "", CompassPinRules.TextSize, 0f);
                text.color = Theme.Heading;
                text.alignment = TextAlignmentOptions.Left;
                text.enableAutoSizing = false;
                text.textWrappingMode = TextWrappingModes.NoWrap;
                text.overflowMode = TextOverflowModes.Ellipsis;
                var textRt = text.rectTransform;
                textRt.pivot = new Vector2(0f, 0.5f);
                textRt.anchorMin = textRt.anchorMax = new Vector2(0f, 0.5f);
                // Text starts after the icon, TagIndent from the tag's left edge.
                textRt.anchoredPosition = new Vector2(TagIndent, 0f);
                return new Tag { Rt = rt, Icon = icon, Text = text };
            }

            /// <summary>
            /// Appends one entry per current mark, giving its name or "-", formatted distance, a
            /// grave flag, rounded X and label text.
            /// </summary>
            internal void Report(StringBuilder sb)
            {
                sb.Append(" | marks");
                if (_marks.Count == 0) sb.Append(" none");
                var names = Names != null && Names.Value;
                var distances = true;
                for (var i = 0; i < _marks.Count; i++)
                {
                    var mark = _marks[i];
                    var name = mark.Index >= 0 && mark.Index < _pins.Count ? _pins[mark.Index].Name : _options.GraveName;
                    var label = CompassPinRules.Label(name, mark.Distance, names, distances);
                    sb.Append(' ').Append(string.IsNullOrEmpty(name) ? "-" : name)
                        .Append(' ').Append(CompassPinRules.FormatDistance(mark.Distance))
                        .Append(mark.Grave ? " grave" : "")
                        .Append(" x=").Append(Mathf.RoundToInt(mark.X))
                        .Append(" label=\"").Append(label).Append('"');
                }
            }
        }
    }
}
