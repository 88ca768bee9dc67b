using System;
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>Reference counting for one geometric HUD concern. Ownership is by stable non-empty string.</summary>
    public sealed class OwnerFlags
    {
        /// <summary>
        /// Owner names match case-sensitively.
        /// </summary>
        private readonly HashSet<string> _owners = new HashSet<string>(StringComparer.Ordinal);
        public bool Any { get { return _owners.Count > 0; } }
        public int Count { get { return _owners.Count; } }
        /// <summary>
        /// True only when membership changed; null or empty owners are ignored, and switching on an
        /// existing owner counts once.
        /// </summary>
        public bool Set(string owner, bool on)
        {
            if (string.IsNullOrEmpty(owner)) return false;
            return on ? _owners.Add(owner) : _owners.Remove(owner);
        }

        public void Clear() { _owners.Clear(); }
    }

    /// <summary>Geometry vacated by world-map or inventory windows, without naming their owners.</summary>
    public sealed class HudCoverage
    {
        private readonly Dictionary<string, HudRegion> _owners = new Dictionary<string, HudRegion>(StringComparer.Ordinal);
        /// <summary>
        /// The union of every owner's regions, rebuilt on each read.
        /// </summary>
        public HudRegion Covered { get { HudRegion r = HudRegion.None; foreach (var v in _owners.Values) r |= v; return r; } }
        public void Set(string owner, HudRegion regions)
        {
            if (string.IsNullOrEmpty(owner)) return;
            // Setting None removes the owner, so it stops contributing to Covered.
            if (regions == HudRegion.None) _owners.Remove(owner); else _owners[owner] = regions;
        }

        public void Clear() { _owners.Clear(); }

        /// <summary>Returns the inventory regions only when the map state really owns the screen for them.</summary>
        public static HudRegion ForInventoryWindow(HudRegion regions, bool active, bool inventory, bool player, bool dead, bool largeMap)
        {
            // Regions apply only with an open inventory, a living player and no large map;
            // otherwise nothing counts as covered.
            return active && inventory && player && !dead && !largeMap ? regions : HudRegion.None;
        }
    }

    /// <summary>Pure Core policy for the single shared upper strip below Valheim's Hud-root tools.</summary>
    public static class HudTopBand
    {
        private static readonly OwnerFlags Owners = new OwnerFlags();
        /// <summary>
        /// Suppressed while any owner holds it or a window covers the top region.
        /// </summary>
        public static bool Suppressed { get { return Owners.Any || (MapHide.WindowCoverage & HudRegion.Top) != 0; } }
        public static void Suppress(string owner, bool on) { Owners.Set(owner, on); }
        internal static void Clear() { Owners.Clear(); }
    }

    /// <summary>Pure Core policy for CyriBex' one shared diegetic column at the right of the viewport.</summary>
    public static class HudRightColumn
    {
        private static readonly OwnerFlags Owners = new OwnerFlags();
        /// <summary>
        /// Suppressed while any owner holds it or a window covers the right region.
        /// </summary>
        public static bool Suppressed { get { return Owners.Any || (MapHide.WindowCoverage & HudRegion.Right) != 0; } }
        public static void Suppress(string owner, bool on) { Owners.Set(owner, on); }
        internal static void Clear() { Owners.Clear(); }
    }
}
