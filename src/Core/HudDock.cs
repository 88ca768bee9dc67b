using System;
using System.Collections.Generic;
using GUIFramework;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Core;

/// Composable HUD framework: other mods register zones and widgets instead of patching Hud
/// themselves, so three mods' readouts stack in one known-safe place.
///
/// Zones are arranged margins plus a vertical layout group — gravity is automatic (a
/// zone's anchor decides which screen edge it grows from), and a widget that comes and
/// goes just takes its gap with it. Fully deterministic: same widgets, same place.
///
/// The pattern other mods use:
///   HudDock.Register(DockZone.BottomLeft, "mymod.meter", "Meter", content =>
///       HudToolkit.ValueBar(content, 320, 12, () => 0.6f, null));
/// Register calls are safe at any time; widgets are created once the HUD exists.
public static class HudDock
{
    private sealed class Entry
    {
        public string Id;
        public DockZone Zone;
        public string Title;
        public Action<RectTransform> Build;
        public GameObject Widget;
    }

    private static readonly List<Entry> Entries = new List<Entry>();
    private static readonly Dictionary<DockZone, RectTransform> Zones =
        new Dictionary<DockZone, RectTransform>();
    private static readonly Dictionary<DockZone, Vector2[]> Places =
        new Dictionary<DockZone, Vector2[]>();
    private static GameObject _root;

    public static void Init()
    {
        var harmony = new Harmony("miteren.cyribex.core.dock");
        harmony.PatchAll(typeof(Patches));
        LedgerTrack.Patch(harmony, "hud dock");
        HudShell.EnabledChanged += Rebuild;
        Ledger.Add("hud dock", delegate
        {
            HudShell.EnabledChanged -= Rebuild;
            Remove();
            Entries.Clear();
        });
        // Windows that came up first (mod ordering) still get the dock.
        if (Hud.instance != null) Build(Hud.instance);
    }

    /// Adds a widget. `build` receives the widget's content area (a RectTransform with a
    /// vertical layout group), readable lines and bars are one HudText/HudToolkit call
    /// away. Re-registering an id replaces it.
    public static void Register(DockZone zone, string id, string title, Action<RectTransform> build)
    {
        // Removing first keeps ids unique in Entries, which gives replace-on-register.
        Unregister(id);
        var entry = new Entry { Id = id, Zone = zone, Title = title, Build = build };
        Entries.Add(entry);
        // Before the dock exists the entry is only stored, and Build creates it later.
        if (_root != null) Create(entry);
    }

    // Compatibility name for existing small lines; readable widgets use Register.
    public static void SetLine(string id, int order, Func<string> text) { HudStatus.SetLine(id, order, text, null); }
    public static void SetLine(string id, int order, Func<string> text, string joinTo) { HudStatus.SetLine(id, order, text, joinTo); }
    public static void ClearLine(string id) { HudStatus.ClearLine(id); }
    public static void Track(string id, Func<string> text) { HudStatus.Track(id, text); }
    public static void Untrack(string id) { HudStatus.Untrack(id); }

    public static void Unregister(string id)
    {
        // Walks backwards because RemoveAt shifts later items, and removes every match.
        for (var i = Entries.Count - 1; i >= 0; i--)
        {
            if (Entries[i].Id != id) continue;
            if (Entries[i].Widget != null) UnityEngine.Object.Destroy(Entries[i].Widget);
            Entries.RemoveAt(i);
        }
    }

    private static void Rebuild()
    {
        // Only rebuilds a dock that was already built. Build removes the old root and recreates
        // every stored entry.
        if (Hud.instance != null && _root != null) Build(Hud.instance);
    }

    private static void Remove()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
        Zones.Clear();
        // Entries are kept and only their objects dropped, so the next Build can recreate them.
        foreach (var entry in Entries)
        {
            if (entry.Widget != null) UnityEngine.Object.Destroy(entry.Widget);
            entry.Widget = null;
        }
    }

    private static void Build(Hud hud)
    {
        // Clearing first means a repeated Hud.Awake never leaves two docks.
        Remove();
        // In batch mode Zones stays empty, so Create skips every entry.
        if (Application.isBatchMode) return;

        _root = HudShell.Stretch("CyriBex.Dock", hud.m_rootObject.transform).gameObject;
        HudLayout.Canvas((RectTransform)_root.transform);
        _root.AddComponent<DockLayout>();

        // Zones anchor in the dock canvas's own coordinates.
        Zone(DockZone.TopCentre,    new Vector2(0.5f, 1f), new Vector2(0, -78),    new Vector2(600, 90),
            TextAnchor.UpperCenter);
        Zone(DockZone.UnderMinimap, new Vector2(1f, 1f),   new Vector2(-30, -340), new Vector2(330, 150),
            TextAnchor.UpperRight);
        Zone(DockZone.Right,        new Vector2(1f, 1f),   new Vector2(-30, -500), new Vector2(300, 250),
            TextAnchor.UpperRight);
        Zone(DockZone.BottomCentre, new Vector2(0.5f, 0f), new Vector2(0, 29),     new Vector2(600, 100),
            TextAnchor.LowerCenter);
        Zone(DockZone.BottomRight,  new Vector2(1f, 0f),   new Vector2(-30, 29),   new Vector2(400, 180),
            TextAnchor.LowerRight);

        foreach (var entry in Entries) Create(entry);
    }

    private static void Zone(DockZone zone, Vector2 anchor, Vector2 pos,
        Vector2 size, TextAnchor align)
    {
        var zoneGo = new GameObject(zone.ToString(), typeof(RectTransform));
        zoneGo.transform.SetParent(_root.transform, false);
        var rect = (RectTransform)zoneGo.transform;
        // Anchor and pivot share one point, so pos offsets from that edge or corner and size grows
        // away from it.
        rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
        rect.anchoredPosition = pos;
        rect.sizeDelta = size;
        // Index 0 is the default position. Below and Above fall back to its y when no measurement
        // is available.
        Places[zone] = new[] { pos, size };
        var group = zoneGo.AddComponent<VerticalLayoutGroup>();
        group.spacing = 8f;
        group.childAlignment = align;
        group.childControlWidth = true;
        group.childControlHeight = true;
        group.childForceExpandWidth = false;
        group.childForceExpandHeight = false;
        // The bottom zones stack upward from their edge: the last widget sits nearest
        // the edge, so growth never pushes existing widgets away from it.
        if (align == TextAnchor.LowerCenter || align == TextAnchor.LowerRight)
            group.reverseArrangement = true;
        Zones[zone] = rect;
    }

    private static void Create(Entry e)
    {
        // With no zone built, the entry stays registered and is created by the next Build.
        if (!Zones.TryGetValue(e.Zone, out var parent)) return;

        var go = new GameObject(e.Id, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        var sizer = go.AddComponent<LayoutElement>();
        // The zone's anchor sets which corner the widget grows from, gravity for free.
        sizer.flexibleWidth = 0;
        sizer.flexibleHeight = 0;

        // The core.status widget gets no panel background.
        if (e.Id != "core.status") HudShell.PanelBox(go.transform);

        var stack = go.AddComponent<VerticalLayoutGroup>();
        stack.padding = new RectOffset(14, 14, 10, 10);
        stack.spacing = 6f;
        stack.childControlWidth = true;
        stack.childControlHeight = true;
        stack.childForceExpandWidth = true;
        stack.childForceExpandHeight = false;

        if (!string.IsNullOrEmpty(e.Title))
        {
            // Heading line in the theme's heading colour.
            var heading = HudText.Create(go.transform, "Title", e.Title, true);
            heading.fontSize = Theme.TextSize(TextRole.List);
            heading.color = Theme.Heading;
            heading.characterSpacing = 0f;
            heading.textWrappingMode = TextWrappingModes.NoWrap;
            heading.overflowMode = TextOverflowModes.Ellipsis;
        }

        // Content area: each widget lays its own rows out here.
        var contentGo = new GameObject("Content", typeof(RectTransform));
        contentGo.transform.SetParent(go.transform, false);
        var content = (RectTransform)contentGo.transform;
        var contentStack = contentGo.AddComponent<VerticalLayoutGroup>();
        contentStack.childControlWidth = true;
        contentStack.childControlHeight = true;
        contentStack.childForceExpandWidth = true;
        contentStack.childForceExpandHeight = false;

        e.Widget = go;
        // Only the three upper zones register with MapHide; the bottom zones do not.
        if (e.Zone == DockZone.UnderMinimap) MapHide.RegisterUnderMinimap(go);
        else if (e.Zone == DockZone.TopCentre) MapHide.RegisterTop(go, false);
        else if (e.Zone == DockZone.Right) MapHide.RegisterRight(go);

        // A failing build is logged once per id. The widget object stays in the zone with whatever
        // was built.
        try
        {
            e.Build(content);
            HudText.StyleChildren(content, false, null);
        }
        catch (Exception ex) { MwLog.WarnOnce("hud-dock.build." + e.Id, "dock widget " + e.Id + " failed to build: " + ex.Message); }
    }

    /// One zone-layout pass: the under-minimap and right zones track the minimap's real
    /// bottom edge each frame, so a widget coming or going under the map never strands a
    /// gap between it and the line below.
    private sealed class DockLayout : MonoBehaviour
    {
        private readonly Vector3[] _corners = new Vector3[4];

        private void LateUpdate()
        {
            // Ticks before HudStatus.Bottom is read below.
            HudStatus.Tick();
            // Slots only count when bar height is also known. Otherwise the zone uses the bars
            // alone, or its default when there are none.
            Above(DockZone.BottomCentre, Vitals.SlotsTop.HasValue && Vitals.BarsTop.HasValue ? Mathf.Max(Vitals.BarsTop.Value, Vitals.SlotsTop.Value) : Vitals.BarsTop);
            Above(DockZone.BottomRight, null);
            Below(DockZone.TopCentre, Compass.Bottom);
            Below(DockZone.UnderMinimap, HudStatus.Bottom ?? MapBase.Bottom);
            // Runs after UnderMinimap is placed, so the Right zone sits below that zone's
            // bottom-left corner (index 0).
            if (HudDock.Zones.TryGetValue(DockZone.UnderMinimap, out var under) && under != null)
            {
                under.GetWorldCorners(_corners);
                Below(DockZone.Right, _corners[0].y);
            }
        }

        private static void Below(DockZone id, float? bottom)
        {
            if (!HudDock.Zones.TryGetValue(id, out var rect) || rect == null) return;
            // World measurements come in; the anchor lives in the shell's own canvas.
            var y = HudDock.Places[id][0].y;
            if (bottom.HasValue)
            {
                var parent = (RectTransform)rect.parent;
                // Anchors are at the parent's top, so the offset is measured from yMax, with an
                // 18-unit gap. For example, a local bottom of 400 under a yMax of 540 gives 400 -
                // 540 - 18 = -158.
                y = parent.InverseTransformPoint(new Vector3(0, bottom.Value, 0)).y - parent.rect.yMax - 18f;
            }
            // The half-unit threshold avoids rewriting the position, and dirtying layout, every
            // frame.
            if (Mathf.Abs(rect.anchoredPosition.y - y) > 0.5f)
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y);
        }

        private static void Above(DockZone id, float? top)
        {
            if (!HudDock.Zones.TryGetValue(id, out var rect) || rect == null) return;
            var y = HudDock.Places[id][0].y;
            if (top.HasValue)
            {
                var parent = (RectTransform)rect.parent;
                // Bottom-anchored zones measure from yMin, with a 12-unit gap. For example, a
                // local top of -400 over a yMin of -540 gives -400 + 540 + 12 = 152.
                y = parent.InverseTransformPoint(new Vector3(0, top.Value, 0)).y - parent.rect.yMin + 12f;
            }
            if (Mathf.Abs(rect.anchoredPosition.y - y) > 0.5f)
                rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, y);
        }
    }

    private static class Patches
    {
        [HarmonyPatch(typeof(Hud), "Awake"), HarmonyPostfix]
        private static void Awake(Hud __instance) { HudDock.Build(__instance); }
    }
}
