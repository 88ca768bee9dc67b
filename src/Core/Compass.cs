using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace CyriBex.Core
{
    /// <summary>
    /// Heading strip centred at the top of the screen.
    /// <para>The strip holds a run of 32 marks, one every 11.25 degrees. Each mark is placed by its
    /// bearing from the camera's yaw, and a mark that falls outside the strip is hidden. Named marks
    /// carry their name above a tick, and they switch to the accent colour while they face the view.</para>
    /// </summary>
    internal class Compass : MonoBehaviour
    {
        internal static float? Bottom;     // lowest point of the compass, for the HUD
        internal static RectTransform Slot; // the slot below the band
        internal static RectTransform Strip; // the ladder strip
        // Height of the live pin track below the band, in design pixels. Zero while empty.
        internal static float PinsHeight;
        // Height of whatever the compass owns below its band, in design pixels. Zero while there
        // is nothing to show; the content glass sizes itself from this.
        internal static float ContentHeight;

        /// <summary>
        /// While HudShell._compass is null the compass counts as enabled, so it shows before any
        /// setting exists.
        /// </summary>
        internal static bool Enabled => HudShell._compass == null || HudShell._compass.Value;

        private RectTransform _strip;
        private RectTransform _slot;
        private RectTransform _glass;
        private RectTransform _bandGlass;
        private Vector3 _layoutMin;
        private Vector3 _layoutMax;
        /// <summary>
        /// Forces the first layout notice even when the corners match the zero-valued defaults.
        /// </summary>
        private bool _layoutSeen;
        /// <summary>
        /// True while the compass has nothing to show and has released its published layout.
        /// </summary>
        private bool _parked;
        /// <summary>
        /// 32 marks at 11.25 degrees cover 0 to 348.75: one full turn, with no second mark at 360.
        /// </summary>
        private readonly Mark[] _marks = new Mark[CompassMath.Marks];
        private readonly Vector3[] _corners = new Vector3[4];
        /// <summary>
        /// NaN never equals a yaw, so the first frame with a camera always places every mark.
        /// </summary>
        private float _yaw = float.NaN;

        internal static Compass Create(Transform parent)
        {
            GameObject host = new GameObject("CyriBex.Compass", typeof(RectTransform));
            host.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)host.transform;
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -HudLayoutRules.CompassTop(HudLayout.Width));
            rt.sizeDelta = new Vector2(CompassMath.Width, CompassMath.CompassOnlyHeight);
            MapHide.RegisterTop(host, true);
            // The band's own glass, as a child of the band.
            GameObject bg = new GameObject("CompassGlass", typeof(RectTransform));
            bg.transform.SetParent(host.transform, false);
            RectTransform bl = (RectTransform)bg.transform;
            bl.pivot = new Vector2(0.5f, 1f);
            bl.anchorMin = bl.anchorMax = new Vector2(0.5f, 1f);
            bl.anchoredPosition = new Vector2(0f, 4f);
            // Sized for no pins; LateUpdate resizes it from PinsHeight.
            bl.sizeDelta = new Vector2(CompassMath.Width, HudGlassRules.CompassHeight(0f));
            HudShell.CaptionBox(bl);
            bg.SetActive(Enabled);
            // The content glass is a sibling of the band glass; it only shows while there is content.
            GameObject cg = new GameObject("ContentGlass", typeof(RectTransform));
            cg.transform.SetParent(host.transform, false);
            HudShell.PanelBox(cg.transform);
            cg.SetActive(false);
            // The ladder strip: full width, so all 32 marks have the whole strip to plot into.
            GameObject sp = new GameObject("Strip", typeof(RectTransform));
            sp.transform.SetParent(host.transform, false);
            RectTransform sr = (RectTransform)sp.transform;
            // Stretched across the 600-wide host by a zero width delta, and 26 tall from the top
            // edge.
            sr.anchorMin = new Vector2(0f, 1f); sr.anchorMax = new Vector2(1f, 1f);
            sr.pivot = new Vector2(0.5f, 1f);
            sr.anchoredPosition = new Vector2(0f, 0f);
            sr.sizeDelta = new Vector2(0f, CompassMath.StripHeight);
            Compass c = host.AddComponent<Compass>();
            c._strip = sr;
            c._bandGlass = bl;
            Strip = sr;
            for (int i = 0; i < c._marks.Length; i++)
            {
                c._marks[i] = MakeMark(sp.transform, i);
            }
            // The line every mark sits on, drawn behind the marks across the whole strip.
            Image ln = new GameObject("Line", typeof(RectTransform)).AddComponent<Image>();
            ln.transform.SetParent(sp.transform, false);
            // First sibling draws first, so the line sits behind the marks created above.
            ln.transform.SetAsFirstSibling();
            ln.raycastTarget = false;
            ln.color = Theme.Line;
            RectTransform lt = ln.rectTransform;
            lt.anchorMin = new Vector2(0f, 0f);
            lt.anchorMax = new Vector2(1f, 0f);
            lt.pivot = new Vector2(0.5f, 0f);
            lt.sizeDelta = new Vector2(0f, 1f);
            // The line covers y 3 to 4, so ticks standing at y 4 rest right on top of it.
            lt.anchoredPosition = new Vector2(0f, 3f);
            // The slot below the strip.
            GameObject rp = new GameObject("Slot", typeof(RectTransform));
            rp.transform.SetParent(host.transform, false);
            RectTransform rr = (RectTransform)rp.transform;
            rr.anchorMin = new Vector2(0f, 1f); rr.anchorMax = new Vector2(1f, 1f);
            rr.pivot = new Vector2(0.5f, 1f);
            // Starts just under the 26-pixel strip; LateUpdate moves it down by the pin track plus
            // a 4-pixel gap.
            rr.anchoredPosition = new Vector2(0f, -CompassMath.StripHeight);
            rr.sizeDelta = new Vector2(0f, 0f);
            c._slot = rr;
            c._glass = (RectTransform)cg.transform;
            Slot = rr;
            return c;
        }

        // One rung: mark `i` sits at i * 11.25 degrees, and a named rung carries its name.
        private static Mark MakeMark(Transform parent, int i)
        {
            float angle = i * 11.25f;
            GameObject host = new GameObject("Mark" + angle.ToString(), typeof(RectTransform));
            host.transform.SetParent(parent, false);
            RectTransform rt = (RectTransform)host.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(40f, 26f);

            Mark m = new Mark
            {
                Rt = rt,
                Group = host.AddComponent<CanvasGroup>()
            };
            // Marks neither take input nor block raycasts, so the strip does not catch clicks.
            m.Group.interactable = false;
            m.Group.blocksRaycasts = false;

            bool named = CompassMath.Named(i);

            // The tick: one design pixel wide, standing on the mark's bottom edge.
            Image tick = new GameObject("Tick", typeof(RectTransform)).AddComponent<Image>();
            tick.transform.SetParent(host.transform, false);
            tick.raycastTarget = false;
            tick.color = Theme.TextDim;
            RectTransform tr = tick.rectTransform;
            tr.anchorMin = tr.anchorMax = new Vector2(0.5f, 0f);
            tr.pivot = new Vector2(0.5f, 0f);
            tr.sizeDelta = new Vector2(1f, CompassMath.TickHeight(i));
            tr.anchoredPosition = new Vector2(0f, 4f);

            if (named)
            {
                TextMeshProUGUI text = HudText.Create(host.transform, "Name", CompassMath.Name(i), false);
                text.alignment = TextAlignmentOptions.Bottom;
                text.fontStyle = FontStyles.Normal;
                text.characterSpacing = 0f;
                text.fontSize = CompassMath.NameSize(i);
                text.color = Theme.Heading;
                HudText.Shadow(text);
                RectTransform tr2 = text.rectTransform;
                tr2.anchorMin = Vector2.zero; tr2.anchorMax = Vector2.one;
                // The text's bottom sits one pixel above the tick's top: the 4-pixel base, plus
                // the tick height, plus 1.
                tr2.offsetMin = new Vector2(0f, 4f + CompassMath.TickHeight(i) + 1f); tr2.offsetMax = Vector2.zero; // resting above the tick
                m.Text = text;
            }
            return m;
        }

        private void OnDisable()
        {
            ReleaseLayout();
        }

        private void OnDestroy()
        {
            ReleaseLayout();
        }

        private void ReleaseLayout()
        {
            // Only the compass that owns the published Slot clears the statics, so another
            // instance cannot wipe them. Once they are cleared, the OnDestroy call that follows
            // OnDisable returns here.
            if (Slot != _slot)
            {
                return;
            }
            Bottom = null;
            Slot = null;
            Strip = null;
            PinsHeight = 0f;
            ContentHeight = 0f;
            _layoutSeen = false;
            // Sent after the statics are cleared, so listeners read the empty layout.
            HudParts.CompassLayoutChanged();
        }

        private void LateUpdate()
        {
            bool shown = Enabled;

            RectTransform hostRt = (RectTransform)transform;
            Vector2 topPos = new Vector2(0f, -HudLayoutRules.CompassTop(HudLayout.Width));
            // Re-pinned every frame because the top offset follows HudLayout.Width.
            if (hostRt.anchoredPosition != topPos)
            {
                hostRt.anchoredPosition = topPos;
            }
            if (_bandGlass.gameObject.activeSelf != shown)
            {
                _bandGlass.gameObject.SetActive(shown);
            }
            if (shown)
            {
                Vector2 bandSize = new Vector2(CompassMath.Width, HudGlassRules.CompassHeight(PinsHeight));
                if (_bandGlass.sizeDelta != bandSize)
                {
                    _bandGlass.sizeDelta = bandSize;
                }
            }
            // The strip is hidden exactly when Enabled is off.
            if (_strip != null && _strip.gameObject.activeSelf != shown)
            {
                _strip.gameObject.SetActive(shown);
            }

            bool hasContent = ContentHeight > 0f;
            if (!shown && !hasContent)
            {
                // No band and nothing under it: nothing of the compass is left behind.
                if (!_parked)
                {
                    // The host stays active so LateUpdate keeps running; only the published layout
                    // is released.
                    _parked = true;
                    ReleaseLayout();
                }
                Bottom = null;
                return;
            }
            if (_parked)
            {
                _parked = false;
                if (Slot == null)
                {
                    Slot = _slot;
                    Strip = _strip;
                }
            }
            if (!gameObject.activeSelf)
            {
                gameObject.SetActive(true);
            }

            // The slot follows the band: below it while it is there, at the top when it is not.
            if (_slot != null)
            {
                // Example: with no pins the slot sits at -30, which is 26 for the strip plus the
                // 4-pixel gap. With the band hidden, content starts at the top.
                float slotY = shown ? -(CompassMath.StripHeight + PinsHeight + 4f) : 0f;
                // The tolerance keeps small float drift from rewriting the RectTransform every
                // frame.
                if (Mathf.Abs(_slot.anchoredPosition.y - slotY) > 0.1f)
                {
                    _slot.anchoredPosition = new Vector2(0f, slotY);
                }
            }

            // The sizer's own height: the band and any content under it, with a floor while
            // the band is alone.
            float barBottom = CompassMath.StripHeight + PinsHeight + 4f;
            // Example: a band alone with no pins gives max(44, 30) = 44, and with a 20-pixel pin
            // track it gives 50. Adding 100 of content gives 130. With the band hidden, only the
            // content counts.
            float bottom = shown
                ? (hasContent ? barBottom + ContentHeight : Mathf.Max(CompassMath.CompassOnlyHeight, barBottom))
                : 0f + ContentHeight;
            RectTransform rt = (RectTransform)transform;
            if (Mathf.Abs(rt.sizeDelta.y - bottom) > 0.5f)
            {
                rt.sizeDelta = new Vector2(CompassMath.Width, bottom);
            }
            if (_glass != null)
            {
                if (_glass.gameObject.activeSelf != hasContent)
                {
                    _glass.gameObject.SetActive(hasContent);
                }
                if (hasContent && _slot != null)
                {
                    // The content glass sits at the slot, anchored to the top edge, so a taller
                    // content grows downward.
                    if (_glass.anchorMin != new Vector2(0f, 1f)) _glass.anchorMin = new Vector2(0f, 1f);
                    if (_glass.anchorMax != new Vector2(1f, 1f)) _glass.anchorMax = new Vector2(1f, 1f);
                    if (_glass.pivot != new Vector2(0.5f, 1f)) _glass.pivot = new Vector2(0.5f, 1f);
                    // This reads the slot's y, so it must run after the slot is positioned above.
                    Vector2 glPos = new Vector2(0f, _slot.anchoredPosition.y);
                    Vector2 glSize = new Vector2(0f, ContentHeight);
                    if (_glass.anchoredPosition != glPos)
                    {
                        _glass.anchoredPosition = glPos;
                    }
                    if (_glass.sizeDelta != glSize)
                    {
                        _glass.sizeDelta = glSize;
                    }
                }
            }

            // Only while the strip is shown, and only when the yaw has changed.
            if (shown)
            {
                // The game's camera comes first, then Camera.main. With neither, the marks keep
                // their last placement.
                Transform cam = GameCamera.instance != null ? GameCamera.instance.transform
                    : (Camera.main != null ? Camera.main.transform : null);
                if (cam != null)
                {
                    float yaw = cam.eulerAngles.y;
                    // The compare is exact: any yaw change re-places all 32 marks, and an
                    // unchanged yaw costs nothing.
                    if (yaw != _yaw)
                    {
                        _yaw = yaw;
                        for (int i = 0; i < _marks.Length; i++)
                        {
                            Place(_marks[i], i, yaw);
                        }
                    }
                }
            }

            // The compass's own corners, published for the rest of the HUD.
            rt.GetWorldCorners(_corners);
            Bottom = _corners[0].y;
            if (!_layoutSeen || _layoutMin != _corners[0] || _layoutMax != _corners[2])
            {
                _layoutSeen = true;
                _layoutMin = _corners[0];
                _layoutMax = _corners[2];
                HudParts.CompassLayoutChanged();
            }
        }

        // A mark's side is its own bearing from the yaw, folded into -180..+180 degrees and
        // scaled to design pixels.
        private static void Place(Mark m, int i, float yaw)
        {
            float delta = CompassMath.Delta(yaw, i * 11.25f); // -180..+180, already folded
            // At 2.6666667 px per degree, adjacent marks 11.25 degrees apart land 30 px apart, and
            // a mark 90 degrees off sits 240 px from centre.
            float x = delta * CompassMath.PerDegree; // deg -> px
            bool on = CompassMath.Visible(x);
            // Hidden marks skip everything below, so their position, alpha and colour may be stale
            // when they reappear; the change checks then rewrite them.
            if (m.Shown != on)
            {
                m.Shown = on;
                m.Rt.gameObject.SetActive(on);
            }
            if (!on)
            {
                return;
            }
            if (CompassMath.Changed(m.X, x, 0.01f))
            {
                m.X = x;
                m.Rt.anchoredPosition = new Vector2(x, 0f);
            }
            // Alpha is always 1 here. The -1 it starts at lies outside the 0..1 range.
            float alpha = 1f;
            if (CompassMath.Changed(m.Alpha, alpha, 0.004f))
            {
                m.Alpha = alpha;
                m.Group.alpha = alpha;
            }

            // Named rungs only: accent while the rung faces the view, heading otherwise.
            if (m.Text == null)
            {
                return;
            }
            // Stored as an int so the -1 start differs from both states, and the first pass always
            // sets a colour.
            int facing = CompassMath.Facing(delta) ? 1 : 0;
            if (m.Gold != facing)
            {
                m.Gold = facing;
                m.Text.color = facing == 1 ? Theme.Accent : Theme.Heading;
                Theme.NormalizeText(m.Text);
            }
        }

        private sealed class Mark
        {
            public RectTransform Rt;
            public CanvasGroup Group;
            public TMP_Text Text;
            /// <summary>
            /// Starts true to match the new mark's active object.
            /// </summary>
            public bool Shown = true;
            public float X = float.NaN;
            public float Alpha = -1f;
            public int Gold = -1;
        }
    }
}
