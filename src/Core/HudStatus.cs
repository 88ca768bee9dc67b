/*
 * Shows a right-aligned status caption under the minimap, fed by registered text callbacks
 * ("lines") and tracked entries. Init hooks setting, shell and theme events that all just force a
 * refresh, registers Build with the dock and registers a teardown with Ledger. Build runs when the
 * dock hands over a content rect: it moves the unit out of the dock's layout and creates a small
 * pool of inactive rows. Tick must then be called repeatedly: it repositions every call, but
 * re-reads the feeds only every half second, stacks the rows by measured height and publishes
 * LineCount, CaptionExtra and Bottom.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using CyriBex.UI;

namespace CyriBex.Core
{
    internal static class HudStatus
    {
        public const string WidgetId = "core.status";
        const string BiomeLine = "core.biome";

        /// <summary>
        /// Number of feed rows visible after the last refresh; the tracked block is placed below
        /// them.
        /// </summary>
        internal static int LineCount;
        /// <summary>
        /// How far the measured line stack exceeds the nominal caption block, never negative; the
        /// tracked rows and Bottom shift down by it.
        /// </summary>
        internal static float CaptionExtra;
        static float _captionHeight;
        /// <summary>
        /// Null until a refresh runs after Build, and again after Forget.
        /// </summary>
        internal static float? Bottom;

        static List<Feed> Lines = new List<Feed>();
        static List<Feed> Tracked = new List<Feed>();
        static TMP_Text _head;
        static List<TMP_Text> LineTexts = new List<TMP_Text>();
        static List<TMP_Text> TrackTexts = new List<TMP_Text>();
        static RectTransform _plate;
        static GameObject _content;

        /// <summary>
        /// Shared counter for both lists, so every new or re-registered feed gets a larger sequence
        /// than any before it.
        /// </summary>
        static int _sequence;
        /// <summary>
        /// Unscaled time of the next feed refresh; zero lets the next Tick refresh at once.
        /// </summary>
        static float _next;

        internal static Setting<bool> _text, _hud;

        internal static RectTransform Bounds => _plate;

        internal static void Init(Setting<bool> text, Setting<bool> hud)
        {
            _text = text;
            _hud = hud;
            if (_text != null) _text.Changed += Now;
            if (_hud != null) _hud.Changed += Now;
            HudShell.EnabledChanged += Now;
            Theme.Changed += Now;
            Theme.FontsResolved += Now;
            SetLine(BiomeLine, 0, Biome);
            HudDock.Register(DockZone.UnderMinimap, WidgetId, "", Build);
            // The teardown undoes each subscription made above and drops all feeds and built
            // objects.
            Ledger.Add("hud status", () =>
            {
                if (_text != null) _text.Changed -= Now;
                if (_hud != null) _hud.Changed -= Now;
                HudShell.EnabledChanged -= Now;
                Theme.Changed -= Now;
                Theme.FontsResolved -= Now;
                _hud = null;
                _text = null;
                Lines.Clear();
                Tracked.Clear();
                Forget();
                HudMapSide.Reset();
            });
        }

        /// <summary>
        /// Replaces any feed with the same id; a null callback only removes it. A replaced feed
        /// gets a fresh sequence number.
        /// </summary>
        internal static void SetLine(string id, int order, Func<string> text, string joinTo = null)
        {
            Remove(Lines, id);
            if (text != null) Lines.Add(new Feed { Id = id, Order = order, Sequence = _sequence++, Text = text, JoinTo = joinTo });
            Now();
        }

        internal static void ClearLine(string id) { Remove(Lines, id); Now(); }

        internal static void Track(string id, Func<string> text)
        {
            Remove(Tracked, id);
            if (text != null) Tracked.Add(new Feed { Id = id, Sequence = _sequence++, Text = text });
            Now();
        }

        internal static void Untrack(string id) { Remove(Tracked, id); Now(); }

        static void Remove(List<Feed> list, string id) { list.RemoveAll(f => f.Id == id); }

        /// <summary>
        /// Nothing is redrawn here; Tick does the work on its next call.
        /// </summary>
        static void Now() { _next = 0f; }

        /// <summary>
        /// Drops references to the built rows and plate so nothing touches them after the dock
        /// rebuilds or teardown.
        /// </summary>
        static void Forget()
        {
            LineTexts.Clear(); TrackTexts.Clear();
            _head = null; _plate = null; _content = null;
            Bottom = null; CaptionExtra = _captionHeight = 0f;
            Join.Reset();
            HudMapSide.Forget();
        }

        static string Biome()
        {
            var p = Player.m_localPlayer;
            if (p == null || Localization.instance == null) return "";
            var b = p.GetCurrentBiome();
            // For example a Meadows biome is looked up as "$biome_meadows"; no local player, no
            // localization or biome None gives an empty line.
            return b == Heightmap.Biome.None ? "" : Localization.instance.Localize("$biome_" + b.ToString().ToLowerInvariant());
        }

        static void Build(RectTransform content)
        {
            Forget();
            _content = content.gameObject;

            var unit = (RectTransform)content.parent;
            // With a Hud present the unit is lifted one level up, out of the dock container it was
            // created in.
            if (Hud.instance != null) unit.SetParent(unit.parent.parent, false);

            HudMapSide.Build(unit.parent);

            unit.anchorMax = unit.anchorMin = unit.pivot = Vector2.one;
            unit.anchoredPosition = new Vector2(-HudMatchRules.Inset, -HudMatchRules.TextTop);
            unit.sizeDelta = new Vector2(HudMatchRules.TextWidth, 500f);
            // Both layout groups are off because every row is positioned by hand in Place.
            content.GetComponent<VerticalLayoutGroup>().enabled = false;
            unit.GetComponent<VerticalLayoutGroup>().enabled = false;

            content.anchorMin = Vector2.zero; content.anchorMax = Vector2.one; content.offsetMax = content.offsetMin = Vector2.zero;

            _plate = Parts.Rect("Caption", unit);
            _plate.anchorMax = _plate.pivot = _plate.anchorMin = Vector2.one;
            _plate.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            HudShell.CaptionBox(_plate);
            _plate.SetAsFirstSibling();
            _plate.gameObject.SetActive(false);   // nothing boxed until a line exists

            var le = content.parent.GetComponent<LayoutElement>();
            le.preferredWidth = HudMatchRules.TextWidth;
            le.preferredHeight = 500f;

            // Three line rows: the first is a heading in the main text colour, the others dim;
            // these wrap, unlike the tracked rows which keep Row's no-wrap ellipsis.
            for (int i = 0; i < 3; i++)
            {
                var t = Row(content, "Line" + i, DockRules.Size(i), i == 0 ? Theme.Text : Theme.HudDim, i == 0);
                t.textWrappingMode = TextWrappingModes.Normal;
                t.overflowMode = TextOverflowModes.Overflow;
                LineTexts.Add(t);
            }
            _head = Row(content, "TrackedHead", 11f, Theme.HudDim);
            _head.text = Kit.Word("mw_tracked", "Tracked");
            Theme.NormalizeText(_head);
            _head.characterSpacing = 0f;
            _head.margin = Vector4.zero;
            _head.GetComponent<LayoutElement>().preferredHeight = 28f;
            for (int i = 0; i < 3; i++) TrackTexts.Add(Row(content, "Tracked" + i, 14f, Theme.Text));

            // Forces the throttle open so the new rows fill immediately.
            Now();
            Tick();
        }

        /// <summary>
        /// Rows start hidden; Show activates only as many as there are values.
        /// </summary>
        static TMP_Text Row(Transform parent, string name, float size, Color color, bool heading = false)
        {
            var t = HudText.Create(parent, name, "", heading);
            t.fontSize = size;
            t.color = color;
            t.alignment = TextAlignmentOptions.TopRight;
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.overflowMode = TextOverflowModes.Ellipsis;
            HudText.Shadow(t);
            t.gameObject.AddComponent<LayoutElement>().preferredHeight = 20f;
            t.gameObject.SetActive(false);
            return t;
        }

        internal static void Tick()
        {
            // The label is re-read on every Tick, even before Build has created the content.
            if (_head != null) _head.text = Kit.Word("mw_tracked", "Tracked");   // nothing else repaints this label once Start has run
            if (_content == null) return;

            var unit = (RectTransform)_content.transform.parent;
            var at = new Vector2(-HudMatchRules.Inset, -(HudMatchRules.TextTop + HudLayout.CaptionOffset));
            if (unit.anchoredPosition != at) unit.anchoredPosition = at;

            PositionTracked();                    // reflow as soon as the extra caption height changes, not only on feed refresh

            // Everything above runs every call; feed reading below is throttled to twice a second.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.5f;

            var lines = new List<DockRules.Line>();
            bool shell = HudShell.Enabled;
            // A null text setting counts as enabled.
            if (DockRules.ShowsLines(shell, _text == null || _text.Value))
                foreach (var f in Lines)
                    lines.Add(new DockRules.Line(f.Id, f.Order, f.Sequence, DockRules.WithoutRepeatedWeather(Read(f), HudMapSide.WeatherName), f.JoinTo));

            // At most three lines, filtered through FitsJoined.
            int shown = Show(LineTexts, DockRules.Pick(lines, 3, FitsJoined));
            LineCount = shown;

            // Stack from the top in line order, each line as tall as its measured text.
            float y = 0f;
            for (int i = 0; i < shown; i++)
            {
                var t = LineTexts[i];
                // Measured at width 384 with unlimited height, so wrapped lines grow the row.
                float h = DockRules.MeasuredHeight(DockRules.LineHeight(i), t.GetPreferredValues(t.text, 384f, float.PositiveInfinity).y);
                Place(t, HudMatchRules.TextTop + y, h, 8f);
                y += h;
            }
            // If the rows measure 50 and CaptionBlock gives 44 for that count, CaptionExtra
            // becomes 6.
            CaptionExtra = Mathf.Max(0f, y - DockRules.CaptionBlock(shown));
            // The plate is the stack height plus 8 of padding.
            _captionHeight = y + 8f;
            FitPlate(shown);

            var tracked = new List<DockRules.Line>();
            if (DockRules.ShowsTracked(shell))
                foreach (var f in Tracked) tracked.Add(new DockRules.Line(f.Id, 0, f.Sequence, Read(f)));

            int n = Show(TrackTexts, DockRules.Pick(tracked, 3, null));
            PositionTracked();
            if (_head != null && _head.gameObject.activeSelf != n > 0) _head.gameObject.SetActive(n > 0);

            var panel = _content.transform.parent != null ? _content.transform.parent.gameObject : null;
            bool any = shown + n > 0;
            // Bottom is the screen-space lower edge and tracks the live caption height.
            float trackedBottom = n > 0
                ? HudMatchRules.TrackedTop(LineCount, HudShell.EffectCount, HudShell.EffectDetails) + 18f + n * 22f
                : HudMatchRules.TrackedTop(LineCount, HudShell.EffectCount, HudShell.EffectDetails);
            // Converts the local offset below the top-right corner into a world-space y for the
            // lower edge.
            Bottom = _content.transform.TransformPoint(new Vector3(0f, -(trackedBottom + CaptionExtra - HudMatchRules.TextTop), 0f)).y;
            // The whole panel is hidden when neither lines nor tracked rows are visible.
            if (panel != null && panel.activeSelf != any) panel.SetActive(any);
        }

        /// <summary>
        /// Places the header and all three tracked rows, hidden ones included, with the same 18 and
        /// 22 spacing Tick uses for Bottom.
        /// </summary>
        static void PositionTracked()
        {
            float head = HudMatchRules.TrackedTop(LineCount, HudShell.EffectCount, HudShell.EffectDetails) + CaptionExtra;
            Place(_head, head);
            for (int i = 0; i < TrackTexts.Count; i++) Place(TrackTexts[i], head + 18f + i * 22f);
        }

        /// <summary>
        /// Tops share HudMatchRules.TextTop's coordinates, so a top equal to TextTop lands on the
        /// unit's top-right corner; inset pulls the row in and narrows it by inset on both sides.
        /// </summary>
        static void Place(TMP_Text text, float top, float height = 20f, float inset = 0f)
        {
            if (text == null) return;
            var rt = text.rectTransform;
            rt.anchorMax = rt.pivot = rt.anchorMin = Vector2.one;
            rt.anchoredPosition = new Vector2(-inset, -(top - HudMatchRules.TextTop));
            rt.sizeDelta = new Vector2(HudMatchRules.TextWidth - inset * 2f, height);
        }

        /// <summary>
        /// The plate is shown only when at least one line is visible and is sized from the widest
        /// visible line's preferred width, passed through CaptionWidth with the column width.
        /// </summary>
        static void FitPlate(int shown)
        {
            if (_plate == null) return;
            bool wanted = shown > 0;
            if (_plate.gameObject.activeSelf != wanted) _plate.gameObject.SetActive(wanted);
            if (!wanted) return;
            float w = 0f;
            for (int i = 0; i < shown && i < LineTexts.Count; i++)
            {
                var t = LineTexts[i];
                if (t == null) continue;
                float pw = t.GetPreferredValues(t.text).x;
                if (pw > w) w = pw;
            }
            _plate.sizeDelta = new Vector2(DockRules.CaptionWidth(w, HudMatchRules.TextWidth), _captionHeight);
            _plate.anchoredPosition = new Vector2(0f, 4f);
        }

        /// <summary>
        /// Join state is reset in Forget, so it never outlives the rows it measured.
        /// </summary>
        static readonly DockRules.JoinFit Join = new DockRules.JoinFit();
        /// <summary>
        /// Stored once as delegates so each Tick passes the same instances.
        /// </summary>
        static readonly Func<string, bool> FitsJoined = Fits;
        static bool Fits(string text)
        {
            // With no second row to measure against, any join is accepted.
            if (LineTexts.Count < 2 || LineTexts[1] == null) return true;
            return Join.Fits(text, MeasureSmall);
        }
        static readonly Func<string, float> MeasureSmall = Measure;
        /// <summary>
        /// Joined text is measured with the second row, which has the smaller line style.
        /// </summary>
        static float Measure(string text) { return LineTexts[1].GetPreferredValues(text).x; }

        /// <summary>
        /// A throwing feed shows as an empty line and is logged once per feed id.
        /// </summary>
        static string Read(Feed f)
        {
            try { return f.Text() ?? ""; }
            catch (Exception e) { MwLog.WarnOnce("hud-status." + f.Id, "hud line " + f.Id + " failed: " + e.Message); return ""; }
        }

        /// <summary>
        /// Activates the first values.Count rows, hides the rest and writes text only when it
        /// changed; returns the shown count, capped at the number of rows.
        /// </summary>
        static int Show(List<TMP_Text> texts, List<string> values)
        {
            for (int i = 0; i < texts.Count; i++)
            {
                var t = texts[i];
                if (t == null) continue;
                bool want = i < values.Count;
                if (t.gameObject.activeSelf != want) t.gameObject.SetActive(want);
                if (want && t.text != values[i]) t.text = values[i];
            }
            return Math.Min(values.Count, texts.Count);
        }

        sealed class Feed
        {
            public string Id;
            public int Order;
            public int Sequence;
            public Func<string> Text;
            public string JoinTo;
        }
    }
}
