/*
 * Checks the server-presence state machine and the flag rules built on it, then the glass panel
 * measurements for the compass, effects list, text and slot captions, all against exact values.
 */
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class PresenceGlassRulesTests
    {
        [Fact]
        public void ServerPresenceSettlesOnceAndOnlyAConnectedClientConcludesThePlainServer()
        {
            // The first decision sticks: after Confirm, DecidePlain reports false and leaves
            // CyriBex; Reset reports whether anything was cleared, and after it DecidePlain wins
            // the same way.
            var state = new ServerPresenceState();
            Assert.True(state.Confirm());
            Assert.False(state.DecidePlain());
            Assert.Equal(ServerPresence.CyriBex, state.Current);
            Assert.True(state.Reset());
            Assert.False(state.Reset());
            Assert.True(state.DecidePlain());
            Assert.False(state.Confirm());
            Assert.Equal(ServerPresence.Plain, state.Current);

            Assert.False(ServerPresenceRules.MissingServerHandshakeAccepted(true, false));
            Assert.True(ServerPresenceRules.MissingServerHandshakeAccepted(true, true));
            Assert.True(ServerPresenceRules.MissingServerHandshakeAccepted(false, false));
            Assert.True(ServerPresenceRules.ServerLacksCyriBex(true, false, false));
            Assert.False(ServerPresenceRules.ServerLacksCyriBex(true, true, false));
            Assert.False(ServerPresenceRules.ServerLacksCyriBex(false, false, false));
            Assert.False(ServerPresenceRules.ServerLacksCyriBex(true, false, true));
            Assert.False(ServerPresenceRules.AdminAuthority(true, true));
            Assert.True(ServerPresenceRules.AdminAuthority(true, false));
            Assert.Equal("local", ServerPresenceRules.SyncRole(true, true));
            Assert.Equal("server", ServerPresenceRules.SyncRole(true, false));
            Assert.Equal("client", ServerPresenceRules.SyncRole(false, false));
            // Of these cases, sending is refused only when the first flag is set, the second is
            // clear and the server is known to be Plain.
            Assert.False(ServerPresenceRules.ClientMaySend(true, false, ServerPresence.Plain));
            Assert.True(ServerPresenceRules.ClientMaySend(true, false, ServerPresence.CyriBex));
            Assert.True(ServerPresenceRules.ClientMaySend(false, false, ServerPresence.Plain));
            Assert.True(ServerPresenceRules.ClientMaySend(true, true, ServerPresence.Unknown));
            Assert.True(ServerPresenceRules.ServerProven(ServerPresence.Unknown, true));
            Assert.False(ServerPresenceRules.ServerProven(ServerPresence.Plain, false));
            // A clear first flag gives Unknown whatever is stored; with both flags set CyriBex
            // overrides a stored Plain, otherwise the stored value stands.
            Assert.Equal(ServerPresence.Unknown, ServerPresenceRules.Effective(false, true, ServerPresence.CyriBex));
            Assert.Equal(ServerPresence.CyriBex, ServerPresenceRules.Effective(true, true, ServerPresence.Plain));
            Assert.Equal(ServerPresence.Plain, ServerPresenceRules.Effective(true, false, ServerPresence.Plain));
        }

        [Fact]
        public void GlassPanelsMeasureCompassEffectsAndTextAndSlideWideCaptionsLeft()
        {
            // The height is 34 plus the given value, with a negative value counted as zero: 20
            // gives 54 and -5 gives 34.
            Assert.Equal(54f, HudGlassRules.CompassHeight(20f));
            Assert.Equal(34f, HudGlassRules.CompassHeight(-5f));
            Assert.Equal(116f, HudGlassRules.EffectsHeight(3));
            // No effects collapse the panel to zero whatever the spacing.
            Assert.Equal(0f, HudGlassRules.EffectsHeight(0, 10f));
            Assert.Equal(40f, HudGlassRules.EffectsHeight(1, -3f));
            Assert.Equal(88f, HudGlassRules.EffectsHeight(2, 10f));
            // A fractional width is taken up to the next whole unit, so 100.2 measures like 101,
            // and a negative width measures like zero.
            Assert.Equal(HudGlassRules.EffectsWidth(101f), HudGlassRules.EffectsWidth(100.2f));
            Assert.Equal(HudGlassRules.EffectsWidth(0f), HudGlassRules.EffectsWidth(-4f));
            // Text width is the rounded-up width plus 16: 100.2 becomes 101 and then 117, and -1
            // clamps to zero, giving 16.
            Assert.Equal(117f, HudGlassRules.TextWidth(100.2f));
            Assert.Equal(16f, HudGlassRules.TextWidth(-1f));
            // A wide caption shifts left by its overflow, 150 in a 120 slot giving -30; one that
            // fits, or a clear first flag, stays at zero.
            Assert.Equal(-30f, HudGlassRules.SlotCaptionLeft(true, 120f, 150f));
            Assert.Equal(0f, HudGlassRules.SlotCaptionLeft(true, 120f, 100f));
            Assert.Equal(0f, HudGlassRules.SlotCaptionLeft(false, 120f, 150f));
        }
    }
}
