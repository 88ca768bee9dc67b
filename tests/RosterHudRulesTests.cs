/*
 * Covers the admin roster rules and HUD placement: who sees the roster, how authority changes and
 * per-target decisions resolve, a sliding rate limit, revocation, player-name cleaning and the
 * merged list of connected and offline admins, then HUD widths, stacking on narrow canvases and
 * the placement of captions, hints and tracked lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class RosterHudRulesTests
    {
        [Fact]
        public void AdminRosterGuardsAuthorityTargetsAndRateAndListsOfflineAdminsWithCleanNames()
        {
            Assert.True(AdminRosterRules.Visible(true, true, false, true));
            Assert.False(AdminRosterRules.Visible(true, true, false, false));
            Assert.False(AdminRosterRules.Visible(true, false, true, true));
            // With the first flag set the change saves; otherwise a clear second or fourth flag is
            // Unauthorized, a clear third with the fourth set is UnverifiedTransport, and all
            // three set saves.
            Assert.Equal(AdminResult.Saved, AdminRosterRules.ChangeAuthority(true, false, false, false));
            Assert.Equal(AdminResult.Unauthorized, AdminRosterRules.ChangeAuthority(false, false, true, true));
            Assert.Equal(AdminResult.UnverifiedTransport, AdminRosterRules.ChangeAuthority(false, true, false, true));
            Assert.Equal(AdminResult.Unauthorized, AdminRosterRules.ChangeAuthority(false, true, true, false));
            Assert.Equal(AdminResult.Saved, AdminRosterRules.ChangeAuthority(false, true, true, true));
            // With the fifth flag set, the first flag yields Disconnected before Self, and the
            // second with the fourth yields Host; with the last two clear an all-false call is
            // UnknownAdmin, while the third flag, or the first two, lets it save.
            Assert.Equal(AdminResult.Host, AdminRosterRules.Decide(false, true, false, true, true));
            Assert.Equal(AdminResult.Self, AdminRosterRules.Decide(false, false, false, false, true));
            Assert.Equal(AdminResult.Disconnected, AdminRosterRules.Decide(true, false, true, false, true));
            Assert.Equal(AdminResult.UnknownAdmin, AdminRosterRules.Decide(false, false, false, false, false));
            Assert.Equal(AdminResult.Saved, AdminRosterRules.Decide(false, false, true, false, false));
            Assert.Equal(AdminResult.Saved, AdminRosterRules.Decide(true, true, false, false, false));

            var q = new Queue<double>();
            // Five slots fill at times 0 to 4; at 5 and 9.9 every entry is still within ten units,
            // and at 10 the entry from time 0 ages out, freeing one slot.
            for (int t = 0; t < 5; t++) Assert.True(AdminRosterRules.TakeSlot(q, t));
            Assert.False(AdminRosterRules.TakeSlot(q, 5));
            Assert.False(AdminRosterRules.TakeSlot(q, 9.9));
            Assert.True(AdminRosterRules.TakeSlot(q, 10));
            // Revocation matches case-insensitively, so C removes c, and the remaining entries
            // keep their order.
            Assert.Equal(new[] { "a", "c" }, AdminRosterRules.Revoke(new[] { "a", "b", "c" }, new[] { "b", "C" }));

            // The bell, zero-width space and line separator drop out, the outer spaces are
            // trimmed, and one plain space remains between the words.
            Assert.Equal("Bob x", AdminRosterRules.CleanPlayerName("  Bo\u0007b\u200B \u2028x  "));
            Assert.Equal("ab", AdminRosterRules.CleanPlayerName("a\uD800b"));
            // The emoji is a surrogate pair that would take the name to 33 units, past the 32
            // limit, and it is dropped whole rather than split.
            Assert.Equal(new string('a', 31), AdminRosterRules.CleanPlayerName(new string('a', 31) + "\U0001F600"));
            Assert.Equal(new string('a', 32), AdminRosterRules.CleanPlayerName(new string('a', 40)));
            // Cutting to 32 comes before trimming: the leading space and 31 a's fill the limit,
            // the b is cut, and trimming then leaves 31 a's.
            Assert.Equal(new string('a', 31), AdminRosterRules.CleanPlayerName(" " + new string('a', 31) + "b"));
            Assert.Equal("", AdminRosterRules.CleanPlayerName(null));

            var connected = new[] { new AdminRow(7, null, "Me", true, false), new AdminRow(8, null, "You", false, false) };
            var names = new Dictionary<string, string> { ["x1"] = "Xavier\u0007", ["x2"] = " " };
            // Connected rows come first; offline ids follow, except one found in the given set,
            // each named from the lookup after cleaning, or by its id when the cleaned name is
            // empty, as with x2.
            var rows = AdminRosterRules.Rows(true, 7, connected, new[] { "x1", "x2", "on" }, new HashSet<string> { "on" }, names, false);
            Assert.Equal(new[] { "Me", "You", "Xavier", "x2" }, rows.Select(r => r.Name));
            // Only the row for peer 7, the id passed as the second argument, is locked; offline
            // rows carry their id, the admin flag and peer 0.
            Assert.Equal(new[] { true, false, false, false }, rows.Select(r => r.Locked));
            Assert.Equal(new[] { null, null, "x1", "x2" }, rows.Select(r => r.OfflineId));
            Assert.True(rows[3].Admin);
            Assert.Equal(0L, rows[3].Peer);
            // The last flag locks every row, and a clear first flag yields no rows at all.
            Assert.All(AdminRosterRules.Rows(true, 7, connected, new[] { "x1" }, new HashSet<string>(), names, true), r => Assert.True(r.Locked));
            Assert.Empty(AdminRosterRules.Rows(false, 7, connected, new[] { "x1" }, new HashSet<string>(), names, false));
        }

        [Fact]
        public void HudLayoutStacksTheMapSideColumnOnNarrowCanvasesAndPlacesCaptionsAboveHints()
        {
            // 1588 is the narrowest canvas width that still clears the compass.
            Assert.True(HudMapSideRules.ClearsCompass(1588f));
            Assert.False(HudMapSideRules.ClearsCompass(1587f));
            Assert.Equal(HudMapSideRules.Right, HudLayoutRules.SideRight(1920f));
            Assert.Equal(HudMatchRules.Inset, HudLayoutRules.SideRight(1280f));
            Assert.Equal(HudMatchRules.TextTop, HudLayoutRules.SideTop(1280f));
            Assert.Equal(238f, HudLayoutRules.CaptionTop(1920f, 100f));
            Assert.Equal(350f, HudLayoutRules.CaptionTop(1280f, 100f));
            // A NaN height falls back to the wide caption position.
            Assert.Equal(238f, HudLayoutRules.CaptionTop(1280f, float.NaN));
            Assert.Equal(16f, HudLayoutRules.CompassTop(1920f));
            Assert.Equal(102f, HudLayoutRules.CompassTop(1280f));
            Assert.Equal(614f, HudLayoutRules.LeftWidth(1920f, 30f, 1000f));
            Assert.Equal(100f, HudLayoutRules.LeftWidth(1920f, 30f, 100f));
            Assert.Equal(0f, HudLayoutRules.LeftWidth(600f, 30f, 100f));

            // Each row counts 22 and a negative count is treated as zero: 1 and 2 give 66, -1 and
            // 2 give 44.
            Assert.Equal(66f, HudMapSideRules.Height(1, 2));
            Assert.Equal(44f, HudMapSideRules.Height(-1, 2));
            Assert.Equal(0f, HudMapSideRules.Height(0, 0));
            Assert.False(HudMapSideRules.ClearsCaption(1, 10));
            Assert.True(HudMapSideRules.ClearsCaption(1, 9));
            // Width is scaled to a 1080 height and divided by the scale: 3840 by 2160 gives 1920,
            // 1920 by 1080 at scale 2 gives 960, and a zero height gives zero.
            Assert.Equal(1920f, HudMapSideRules.CanvasWidth(3840f, 2160f, 1f));
            Assert.Equal(2560f, HudMapSideRules.CanvasWidth(2560f, 1080f, 1f));
            Assert.Equal(960f, HudMapSideRules.CanvasWidth(1920f, 1080f, 2f));
            Assert.Equal(0f, HudMapSideRules.CanvasWidth(1920f, 0f, 1f));

            Assert.Equal(2f, HudMatchRules.RelativeScale(10f, 5f));
            Assert.Equal(1f, HudMatchRules.RelativeScale(float.NaN, 5f));
            Assert.Equal(100f, HudMatchRules.AboveHints(100f, null));
            // The value is kept at least 8 past the hint: 100 against 120 becomes 128, while 200
            // is already clear.
            Assert.Equal(128f, HudMatchRules.AboveHints(100f, 120f));
            Assert.Equal(200f, HudMatchRules.AboveHints(200f, 120f));
            var hints = new List<HudHintRect> { new HudHintRect(0, 10, 0, 50), new HudHintRect(20, 30, 0, 300), new HudHintRect(100, 200, 0, 80), new HudHintRect(0, 10, 500, 600) };
            // Only hints overlapping the horizontal span count: 150 to 160 meets only the third,
            // giving its 80; 300 to 400 meets none, giving null; 5 to 25 meets hints reaching past
            // 200 and returns 200.
            Assert.Equal(200f, HudMatchRules.HintTop(hints, 5f, 25f, 200f));
            Assert.Equal(80f, HudMatchRules.HintTop(hints, 150f, 160f, 200f));
            Assert.Null(HudMatchRules.HintTop(hints, 300f, 400f, 200f));
            // A clear first flag never hides the widget; the second flag spares it unless the
            // third is also set.
            Assert.True(HudMatchRules.HideMapWidget(true, false, false));
            Assert.False(HudMatchRules.HideMapWidget(true, true, false));
            Assert.True(HudMatchRules.HideMapWidget(true, true, true));
            Assert.False(HudMatchRules.HideMapWidget(false, false, true));
            Assert.True(HudMatchRules.GivesWay(true, true, false, false));
            Assert.False(HudMatchRules.GivesWay(true, false, true, false));
            Assert.True(HudMatchRules.GivesWay(false, false, true, true));
            Assert.False(HudMatchRules.Enabled(true, true));
            Assert.True(HudMatchRules.HideMinimap(true, true) && !HudMatchRules.HideMinimap(true, false));
            Assert.Equal(238f, HudMatchRules.LineTop(0));
            Assert.Equal(260f, HudMatchRules.LineTop(1));
            Assert.Equal(280f, HudMatchRules.LineTop(2));
            // Each effect line adds 26 below 238.
            Assert.Equal(316f, HudMatchRules.EffectsTop(3));
            Assert.Equal(238f, HudMatchRules.EffectsTop(0));
            Assert.Equal(402f, HudMatchRules.TrackedTop(3, 2, -5f));
            Assert.Equal(252f, HudMatchRules.TrackedTop(0, 0, 4f));
        }
    }
}
