/*
 * Wraps a KitWrap configured with the strip row height and gaps, and creates tabs in it as strip
 * tabs. When NamesWhenChosen is set, tabs created with an icon show only that icon until chosen.
 */
using System;
using UnityEngine;

namespace CyriBex.UI
{
    /// <summary>Strip of tabs laid out in one wrap with the strip's gaps and row height.</summary>
    public sealed class KitTabStrip : MonoBehaviour
    {
        private KitWrap _wrap;
        public KitWrap Wrap { get { return _wrap; } }
        public bool NamesWhenChosen { get; set; }

        internal static KitTabStrip Create(Transform parent)
        {
            KitWrap wrap = Kit.Wrap(parent);
            wrap.gameObject.name = "CyriBex.TabStrip";
            wrap.LineHeight = TabStripRules.Height;
            wrap.GapX = wrap.GapY = TabStripRules.Gap;
            wrap.PreferLine = true;
            KitTabStrip strip = wrap.gameObject.AddComponent<KitTabStrip>();
            strip._wrap = wrap;
            return strip;
        }
        public KitTab Tab(string label, Action onClick) { return Tab(label, null, onClick); }
        /// <summary>
        /// NamesWhenChosen is read only here, so changing it later does not affect tabs already
        /// created; tabs without an icon always show their label.
        /// </summary>
        public KitTab Tab(string label, string icon, Action onClick)
        {
            KitTab tab = Kit.Tab(_wrap.transform, label, onClick);
            tab.Strip = true;
            if (NamesWhenChosen && !string.IsNullOrEmpty(icon)) { tab.Glyph = icon; tab.NameWhenChosen = true; }
            return tab;
        }
    }
}
