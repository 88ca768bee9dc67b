/*
 * Hides and restores registered HUD elements by driving each one's CanvasGroup alpha and raycast
 * blocking. Registering an element records its group's own values, adding a CanvasGroup when there
 * is none, and creates a persistent host whose LateUpdate runs Tick every frame. Tick also runs at
 * once when the large map's visibility or an owner's request changes. For each item, Tick combines
 * map visibility, top-band and right-column suppression, the minimap rules, an open native
 * settings menu and owner requests, and writes the group only when the result flips. Restore,
 * registered with the ledger, writes back every saved value and resets all static state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>Hides registered HUD (bars, status icons, hints, collectible)
    /// while the map is open. Owns exactly what it hides, so other mods' concurrent
    /// hiding of the same objects is left alone.
    /// Drives the elements' CanvasGroup alpha, which their parent's alpha also multiplies, so
    /// the values are restored exactly.</summary>
    public static class MapHide
    {
        /// <summary>
        /// Alpha and Raycasts are the values shown items get back. Added marks a group this class
        /// created, so Restore destroys it. Hidden is the last applied state. The four placement
        /// flags choose which covering rules apply, and Owners holds the per-owner hide requests.
        /// </summary>
        private sealed class Item
        {
            public GameObject Go;
            public CanvasGroup Group;
            public bool Added;
            public float Alpha;
            public bool Raycasts;
            public bool Hidden;
            public bool OnMap;
            public bool Top;
            public bool UnderMinimap;
            public bool Right;
            public readonly OwnerFlags Owners = new OwnerFlags();
        }

        /// <summary>
        /// One owner's inventory-style window and the HUD regions it covers; Tick turns each entry
        /// into that owner's coverage.
        /// </summary>
        private sealed class Window
        {
            public GameObject Root;
            public HudRegion Regions;
        }

        private static readonly List<Item> Items = new List<Item>();
        private static readonly Dictionary<string, Window> Windows = new Dictionary<string, Window>();
        private static readonly HudCoverage Coverage = new HudCoverage();
        /// <summary>
        /// _mapVisible mirrors the watcher's OnEnable and OnDisable, and it is what OnMap items
        /// follow, not MapOpen.
        /// </summary>
        private static MapVisibility _mapVisibility;
        private static bool _mapVisible;
        private static Host _host;
        private static GameObject _minimapRoot;
        private static GameObject _effectsRoot;

        /// <summary>
        /// Only the first watch of a given root attaches a component. The explicit MapChanged call
        /// syncs with the root's current state even when an existing, already-enabled component is
        /// reused and no OnEnable fires; a repeated report is dropped by MapChanged.
        /// </summary>
        internal static void WatchMap(Minimap map)
        {
            if (_host == null || map == null || map.m_largeRoot == null) return;
            GameObject root = map.m_largeRoot;
            if (_mapVisibility != null && _mapVisibility.gameObject == root) return;
            _mapVisibility = root.GetComponent<MapVisibility>() ?? root.AddComponent<MapVisibility>();
            MapChanged(_mapVisibility, root.activeInHierarchy);
        }
        /// <summary>
        /// Reports from a component that is no longer the watched one, or that repeat the current
        /// state, are ignored; a real change hides or shows items in the same frame.
        /// </summary>
        private static void MapChanged(MapVisibility view, bool shown)
        {
            if (_host == null || _mapVisibility != view || _mapVisible == shown) return;
            _mapVisible = shown;
            Tick();
        }

        internal static HudRegion WindowCoverage { get { return Coverage.Covered; } }

        /// <summary>
        /// A null window or no regions unregisters the owner and clears its coverage immediately. A
        /// new or replaced window only affects coverage from the next Tick, and an empty owner is
        /// ignored.
        /// </summary>
        public static void CoverInventoryWindow(string owner, GameObject window, HudRegion regions)
        {
            if (string.IsNullOrEmpty(owner)) return;
            if (window == null || regions == HudRegion.None)
            {
                Windows.Remove(owner);
                Coverage.Set(owner, HudRegion.None);
                return;
            }
            Window item;
            if (!Windows.TryGetValue(owner, out item)) Windows.Add(owner, item = new Window());
            item.Root = window;
            item.Regions = regions;
            EnsureHost();
        }

        /// <summary>Hide or show a registered HUD element for one owner; it stays hidden
        /// while any owner hides it. Hiding registers the element first if needed.</summary>
        public static void SetHidden(GameObject go, string owner, bool hidden)
        {
            if (go == null) return;
            // Registering with no placement flags makes an element hide only on owner requests.
            // Un-hiding an element that was never registered finds no record and does nothing.
            if (hidden) Register(go, false, false);
            foreach (Item it in Items)
            {
                if (it.Go == go)
                {
                    if (it.Owners.Set(owner, hidden)) Tick();
                    return;
                }
            }
        }

        internal static void Init()
        {
            if (Application.isBatchMode) return;
            EnsureHost();
            WatchMap(Minimap.instance);
        }

        /// <summary>
        /// The host survives scene loads. Each time it is created, Restore is added to the ledger
        /// again, so after Restore nulls it, the next call starts a fresh cycle.
        /// </summary>
        private static void EnsureHost()
        {
            if (_host != null) return;
            GameObject go = new GameObject("CyriBex.MapHide");
            Object.DontDestroyOnLoad(go);
            _host = go.AddComponent<Host>();
            LedgerTrack.Object(go, "map hide");
            Ledger.Add("map hide state", Restore);
        }

        private sealed class Host : MonoBehaviour
        {
            private void LateUpdate() { Tick(); }
        }

        private sealed class MapVisibility : MonoBehaviour
        {
            private void OnEnable() { MapChanged(this, true); }
            private void OnDisable() { MapChanged(this, false); }
        }

        public static bool MapOpen { get { return Minimap.instance != null && Minimap.IsOpen(); } }

        public static void Register(GameObject go)
        {
            Register(go, true, false);
        }

        /// <summary>The widget that sits under the minimap; it gives way along with the
        /// minimap and the right column.</summary>
        internal static void RegisterUnderMinimap(GameObject go)
        {
            Register(go, true, false, true);
        }

        /// <summary>HUD for the top band (boss bars, event progress, notices). Hidden while
        /// the map is open or any modal window is up, to make room for it.</summary>
        public static void RegisterTop(GameObject go, bool onMap)
        {
            Register(go, onMap, true);
        }

        /// <summary>Hidden while the right column is suppressed.</summary>
        public static void RegisterRight(GameObject go)
        {
            RegisterRight(go, false);
        }

        internal static void RegisterRight(GameObject go, bool onMap)
        {
            Register(go, onMap, false, false, true);
        }

        /// <summary>
        /// Registering the same object again ORs the new flags into its record, so flags only
        /// accumulate, and its saved alpha is not re-read. Null is ignored, which lets Tick pass a
        /// missing minimap or effects root.
        /// </summary>
        private static void Register(GameObject go, bool onMap, bool top, bool underMinimap = false, bool right = false)
        {
            if (go == null) return;
            foreach (Item it in Items)
            {
                if (it.Go == go) { it.OnMap |= onMap; it.Top |= top; it.UnderMinimap |= underMinimap; it.Right |= right; return; }
            }
            CanvasGroup group = go.GetComponent<CanvasGroup>();
            bool added = group == null;
            if (added) group = go.AddComponent<CanvasGroup>();
            Items.Add(new Item { Go = go, Group = group, Added = added, Alpha = group.alpha, Raycasts = group.blocksRaycasts, OnMap = onMap, Top = top, UnderMinimap = underMinimap, Right = right });
            EnsureHost();
        }

        /// <summary>
        /// The minimap and status-effect roots are re-registered whenever the game replaces them,
        /// so a new root becomes an item. Window coverage is then refreshed before items are
        /// evaluated.
        /// </summary>
        private static void Tick()
        {
            Minimap map = Minimap.instance;
            GameObject minimap = map != null ? map.m_smallRoot : null;
            if (_minimapRoot != minimap)
            {
                _minimapRoot = minimap;
                RegisterRight(minimap);
            }
            Hud hud = Hud.instance;
            GameObject effects = hud != null && hud.m_statusEffectListRoot != null
                ? hud.m_statusEffectListRoot.gameObject : null;
            if (_effectsRoot != effects)
            {
                _effectsRoot = effects;
                RegisterRight(effects, true);
            }
            Player player = Player.m_localPlayer;
            bool map_open = MapOpen;
            foreach (KeyValuePair<string, Window> pair in Windows)
            {
                GameObject window = pair.Value.Root;
                Coverage.Set(pair.Key, HudCoverage.ForInventoryWindow(pair.Value.Regions,
                    window != null && window.activeInHierarchy,
                    InventoryGui.IsVisible(),
                    player != null,
                    player != null && player.IsDead(),
                    map_open));
            }
            bool top_covered = HudTopBand.Suppressed;
            bool right_covered = HudRightColumn.Suppressed;
            bool minimap_shown = map != null && map.m_smallRoot != null && map.m_smallRoot.activeInHierarchy;
            bool hide_minimap = HudMatchRules.HideMinimap(HudShell.Enabled, InventoryGui.IsVisible());
            global::Settings menu = global::Settings.instance;
            bool native_menu = HudMatchRules.NativeMenuOpen(menu != null, menu != null && menu.gameObject.activeInHierarchy);
            // Walking backwards lets destroyed objects be removed in place without skipping the
            // next item.
            for (int i = Items.Count - 1; i >= 0; i--)
            {
                Item it = Items[i];
                if (it.Go == null) { Items.RemoveAt(i); continue; }
                // If the group was destroyed while the object lives, it is found again or
                // recreated. Its current values become the ones to restore, and Hidden resets so a
                // covered item is re-hidden on this same pass.
                if (it.Group == null)
                {
                    RecoverGroup(it);
                    // Rebase only after the lookup, allocation and reset have all succeeded.
                    it.Alpha = it.Group.alpha;
                    it.Raycasts = it.Group.blocksRaycasts;
                    it.Hidden = false;
                }
                bool covered = HudMatchRules.GivesWay(it.OnMap, _mapVisible, it.Top, top_covered)
                    || HudMatchRules.HideMapWidget(it.UnderMinimap, minimap_shown, hide_minimap)
                    || HudMatchRules.HideRight(it.Right || it.UnderMinimap, right_covered);
                // Any covering rule or an open native menu forces hiding; otherwise the item hides
                // only while at least one owner still asks.
                bool hidden = native_menu || covered ? true : it.Owners.Any;
                // Writing only on a flip leaves the group untouched between changes instead of
                // reassigning it every frame.
                if (it.Hidden != hidden)
                {
                    it.Hidden = hidden;
                    Apply(it);
                }
            }
        }

        private static void RecoverGroup(Item it)
        {
            it.Group = it.Go.GetComponent<CanvasGroup>();
            it.Added = it.Group == null;
            if (it.Added) it.Group = it.Go.AddComponent<CanvasGroup>();
        }

        /// <summary>
        /// For example, with a saved alpha of 0.8, hiding writes 0 and disables raycast blocking,
        /// and showing writes 0.8 and the saved raycast flag back. Each property is assigned only
        /// if it differs.
        /// </summary>
        private static void Apply(Item it)
        {
            if (it.Group == null) return;
            float alpha = it.Hidden ? 0f : it.Alpha;
            if (it.Group.alpha != alpha) it.Group.alpha = alpha;
            bool raycasts = !it.Hidden && it.Raycasts;
            if (it.Group.blocksRaycasts != raycasts) it.Group.blocksRaycasts = raycasts;
        }

        /// <summary>
        /// Shows every live item, destroys groups this class added, empties the window, coverage,
        /// top-band and right-column state, and drops the host and map watcher.
        /// </summary>
        private static void Restore()
        {
            foreach (Item it in Items)
            {
                if (it.Go == null || it.Group == null) continue;
                it.Hidden = false;
                Apply(it);
                // Remove a component we added only once we know the original alpha could be applied.
                if (it.Added) Object.Destroy(it.Group);
            }
            Items.Clear();
            Windows.Clear();
            Coverage.Clear();
            HudTopBand.Clear();
            HudRightColumn.Clear();
            _host = null;
            if (_mapVisibility != null) Object.Destroy(_mapVisibility);
            _mapVisibility = null; _mapVisible = false; _effectsRoot = null; _minimapRoot = null;
        }
    }
}
