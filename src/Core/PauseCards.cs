/*
 * Restyles the pause dialog and adds a stack of cards at its bottom-right: a player list when more
 * than one player is connected, and a world card with name, day, last save and suite line. Show
 * first removes any earlier stack, then styles and builds. Any exception removes the partial stack
 * and logs a single warning. Styling is applied once per Menu instance and undone by Restore,
 * which runs the undo action KitMenuSkin.Apply returned, while Hide only destroys the cards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace CyriBex.Core
{
    // Pause upgrade: the player list and the world facts move out of the middle dialog into right-edge panels.
    internal static class PauseCards
    {
        private static GameObject _root;
        private static Action _restoreList;
        private static Menu _styled;

        internal static void Show(Menu menu)
        {
            Hide();
            if (menu == null || menu.m_root == null || Application.isBatchMode) return;
            try { Style(menu); Build(menu); }
            catch (Exception e) { Hide(); MwLog.WarnOnce("pause-cards", "Pause cards unavailable: " + e.Message); }
        }

        internal static void Hide() { if (_root != null) Object.Destroy(_root); _root = null; }

        /// <summary>
        /// The stored action is taken out before it is called, so it runs at most once. Clearing
        /// _styled makes the next Show restyle.
        /// </summary>
        internal static void Restore() { Hide(); var a = _restoreList; _restoreList = null; _styled = null; if (a != null) a(); }

        // Styled on open.
        private static void Style(Menu menu)
        {
            // The same Menu keeps its skin. A different menu first has the previous skin restored
            // before a new one is applied.
            if (ReferenceEquals(_styled, menu) || menu.m_menuDialog == null) return;
            Restore();
            _restoreList = KitMenuSkin.Apply(menu.m_menuDialog.gameObject, true);
            _styled = menu;
        }

        private static void Build(Menu menu)
        {
            var host = new GameObject("CyriBex.PauseCards", typeof(RectTransform));
            host.transform.SetParent(menu.m_root, false);
            _root = host;
            var rt = (RectTransform)host.transform;
            // Pivot and anchors sit at the bottom-right corner, and the offset moves the stack
            // left by the margin and 60 up. The layout group and size fitter make the host grow to
            // fit its cards.
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.anchoredPosition = new Vector2(-PauseRules.Margin, 60f);
            var vlg = host.AddComponent<VerticalLayoutGroup>(); vlg.spacing = PauseRules.CardGap; vlg.childControlWidth = vlg.childControlHeight = true; vlg.childForceExpandWidth = vlg.childForceExpandHeight = false;
            var fit = host.AddComponent<ContentSizeFitter>(); fit.horizontalFit = fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            var net = ZNet.instance;
            var players = net != null ? net.GetPlayerList() : new List<ZNet.PlayerInfo>();
            // Single-player games get no player card. A count above one also means ZNet.instance
            // exists, which Players relies on.
            if (players.Count > 1) Players(host.transform, players);
            World(host.transform, menu, net);
        }

        private static void Players(Transform parent, List<ZNet.PlayerInfo> players)
        {
            var card = Kit.Panel(parent, Lang.T("core.players", "Players"), PauseRules.CardWidth);
            card.GetComponent<LayoutElement>().minHeight = 240f;
            var count = Kit.Label(card.HeadEnd, "Count", PauseRules.PlayerCount(players.Count));
            count.fontSize = Theme.TextSize(TextRole.Meta);
            count.color = Theme.Faint;
            var player = Player.m_localPlayer;
            // The local ZDOID marks the player's own row. Without a local player, distances are
            // measured from the origin.
            var me = player != null ? player.GetZDOID() : ZDOID.None;
            var here = player != null ? player.transform.position : Vector3.zero;
            Transform rows = card.Content;
            // Past the limit PauseRules sets, rows go into a scrolling list tall enough for
            // PlayerRows rows.
            if (PauseRules.PlayersScroll(players.Count))
            {
                var list = Kit.List(card.Content, PauseRules.PlayerRows * RowMath.RowHeight(true, false));
                list.Bare = true;
                rows = list.Content;
            }
            foreach (var pl in players)
            {
                var row = KitRow.Create(rows, pl.m_name);
                row.Hairline = true;
                var isMe = player != null && pl.m_characterID == me;
                var d = pl.m_position - here;
                var peer = ZNet.instance.GetPeers().Find(q => q.m_characterID == pl.m_characterID);
                int? ping = null;
                // Ping stays null, shown without a figure, when no peer or socket matches the
                // player.
                if (peer != null && peer.m_socket != null) { float l, r, z, s, a; int ms; peer.m_socket.GetConnectionQuality(out l, out r, out ms, out z, out a); ping = ms; }
                // Position counts as shown only when the player shares a public position and a
                // local player exists. The server mark goes only on the player's own row, and only
                // when this instance hosts.
                row.Meta = PauseRules.PlayerMeta(isMe, pl.m_publicPosition && player != null, CompassPinRules.Distance(d.x, d.z), isMe && ZNet.instance.IsServer(), ping);
            }
        }

        private static void World(Transform parent, Menu menu, ZNet net)
        {
            var card = Kit.Panel(parent, null, PauseRules.CardWidth);
            card.GetComponent<LayoutElement>().minHeight = 200f;
            Kit.Section(card.Content, Lang.T("core.world", "World"), null, false);
            Theme.StyleText(Kit.Label(card.Content, "Name", net != null ? net.GetWorldName() : ""), TextRole.Subheading);
            var env = EnvMan.instance;
            // The Day line needs both the environment and the network instance.
            if (env != null && net != null) Kit.Stat(card.Content, Lang.T("core.day", "Day"), PauseRules.DayLine(env.GetDay(), env.GetDayFraction()));
            var saved = Saved(menu);
            if (saved.Length > 0) Kit.Stat(card.Content, Lang.T("core.saved", "Saved"), saved);
            Kit.Stat(card.Content, "CyriBex", PauseRules.SuiteValue("1.0.1", ModCount()));
        }

        private static string Saved(Menu menu)
        {
            // The field is read by reflection, statically or on the menu, as it is declared. A
            // missing field, a non-DateTime value or DateTime.MinValue yield an empty string and
            // no Saved line. Otherwise the age in seconds is passed on; a save 90 seconds ago
            // gives SavedAgo(90).
            var f = AccessTools.Field(typeof(Menu), "m_lastSavedDate");
            if (f == null) return "";
            var v = f.GetValue(f.IsStatic ? null : (object)menu);
            if (!(v is DateTime)) return "";
            var when = (DateTime)v;
            if (when <= DateTime.MinValue) return "";
            return PauseRules.SavedAgo((DateTime.Now - when).TotalSeconds);
        }

        internal static int ModCount()
        {
            // Counts plugin GUIDs that start with the suite prefix, compared case-sensitively.
            return Chainloader.PluginInfos.Keys.Count(k => k.StartsWith("miteren.cyribex", StringComparison.Ordinal));
        }
    }
}
