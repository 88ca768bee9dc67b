/*
 * Pins down small title-screen and UI rules: seating the title party and lifting overlapping
 * names, ground, arrival and camera timing checks, mapping modifier chips to presets, tearing down
 * a failed overlay, pack toggle refusals, progress bar geometry and a bounded log-once key set.
 * Each test calls the rules directly with literal inputs. Only the LogOnceRules instance carries
 * state across its assertions.
 */
using System;
using System.Collections.Generic;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class TitleSmallRulesTests
    {
        [Fact]
        public void TitlePartyKeepsTheSeatedPartySwapsTheFarthestForTheSelectionAndLiftsFartherNames()
        {
            string[] o = { "a", "b", "c", "d", "e", "f", "g" };
            // With no seated party, five seats are filled from the selection at 5 onward, wrapping
            // to the start: f, g, a, b, c.
            Assert.Equal(new[] { "f", "g", "a", "b", "c" }, TitlePartyRules.Seat(null, o, 5));
            // Selecting g at 6 drops a, which is 6 away by index and the farthest, and g takes a's
            // slot. A selection already seated changes nothing.
            Assert.Equal(new[] { "g", "b", "c", "d", "e" }, TitlePartyRules.Seat(new[] { "a", "b", "c", "d", "e" }, o, 6));
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, TitlePartyRules.Seat(new[] { "a", "b", "c", "d", "e" }, o, 2));
            // With d at 3 selected, a and g are both 3 away, and g gives up its slot.
            Assert.Equal(new[] { "a", "b", "c", "f", "d" }, TitlePartyRules.Seat(new[] { "a", "b", "c", "f", "g" }, o, 3));
            // A party holding a repeated name is rebuilt from the selection. A party holding a
            // name not among the options is rebuilt from the start when nothing is selected.
            Assert.Equal(new[] { "b", "c", "d", "e", "f" }, TitlePartyRules.Seat(new[] { "a", "a", "c", "d", "e" }, o, 1));
            Assert.Equal(new[] { "a", "b", "c", "d", "e" }, TitlePartyRules.Seat(new[] { "a", "b", "c", "d", "z" }, o, -1));
            Assert.Equal(new[] { "a", "b" }, TitlePartyRules.Seat(null, new[] { "a", "b" }, 5));
            Assert.Empty(TitlePartyRules.Seat(new[] { "a" }, new string[0], 0));
            var seated = new[] { new string('x', 1) };
            string profile = new string('x', 1);
            // A matching seated entry returns its index and replaces the profile with the seated
            // instance itself.
            Assert.Equal(0, TitlePartyRules.Reuse(seated, ref profile, string.Equals));
            Assert.Same(seated[0], profile);
            Assert.Equal(-1, TitlePartyRules.Reuse(seated, ref profile, (p, q) => false));

            bool[] both = { true, true };
            float[] bottom = { 10, 10 };
            // Two shown names at the same spot overlap. The one with the larger value in the fifth
            // array is lifted from 10 by height 20 plus gap 4, to 34.
            Assert.Equal(new[] { 10f, 34f }, TitlePartyRules.LiftNames(new float[] { 0, 0 }, bottom, new float[] { 20, 20 }, new float[] { 20, 20 }, new float[] { 1, 2 }, both, 4));
            Assert.Equal(new[] { 34f, 10f }, TitlePartyRules.LiftNames(new float[] { 0, 0 }, bottom, new float[] { 20, 20 }, new float[] { 20, 20 }, new float[] { 2, 1 }, both, 4));
            // The bottom array passed in is left unchanged.
            Assert.Equal(new[] { 10f, 10f }, bottom);
            // Names spaced 24 apart do not collide, and a hidden name takes no part in lifting.
            Assert.Equal(new[] { 10f, 10f }, TitlePartyRules.LiftNames(new float[] { 0, 24 }, bottom, new float[] { 20, 20 }, new float[] { 20, 20 }, new float[] { 1, 2 }, both, 4));
            Assert.Equal(new[] { 10f, 10f }, TitlePartyRules.LiftNames(new float[] { 0, 0 }, bottom, new float[] { 20, 20 }, new float[] { 20, 20 }, new float[] { 1, 2 }, new[] { false, true }, 4));
            Assert.Equal(new[] { 10f, 34f, 58f }, TitlePartyRules.LiftNames(new float[] { 0, 0, 0 }, new float[] { 10, 10, 10 }, new float[] { 20, 20, 20 }, new float[] { 20, 20, 20 }, new float[] { 1, 2, 3 }, new[] { true, true, true }, 4));

            Assert.True(TitlePartyRules.SupportsBench(0f, 0.12f));
            Assert.False(TitlePartyRules.SupportsBench(0f, 0.13f));
            Assert.False(TitlePartyRules.SupportsBench(float.NaN, 0f));
            Assert.False(TitlePartyRules.SupportsBench(1f, 0f));
            Assert.True(TitlePartyRules.SupportsStanding(0f, 0.04f, 0f, 0.95f));
            Assert.False(TitlePartyRules.SupportsStanding(0f, 0.05f, 0f, 0.95f));
            Assert.False(TitlePartyRules.SupportsStanding(0f, 0f, 0f, 0.85f));
            Assert.False(TitlePartyRules.SupportsStanding(0f, 0f, 0.5f, 0.95f));
            Assert.True(TitlePartyRules.GroundRetryDue(-1f, 0f));
            Assert.True(TitlePartyRules.GroundRetryDue(1f, 0.5f));
            Assert.False(TitlePartyRules.GroundRetryDue(1f, 1.2f));
            Assert.True(TitlePartyRules.GroundRetryDue(1f, 1.25f));
            Assert.True(TitlePartyRules.GroundRetryOpen(0f));
            Assert.False(TitlePartyRules.GroundRetryOpen(6f));
            Assert.False(TitlePartyRules.GroundRetryOpen(-0.1f));
            // The ease is 3t² − 2t³: 3 × 0.0625 − 2 × 0.015625 = 0.15625. A zero duration counts
            // as finished and a negative time as not started.
            Assert.Equal(0.15625f, TitlePartyRules.EaseProgress(0.25f, 1f), 5);
            Assert.Equal(1f, TitlePartyRules.EaseProgress(0f, 0f));
            Assert.Equal(0f, TitlePartyRules.EaseProgress(-1f, 1f));
            Assert.Equal(90f, TitlePartyRules.SeatYaw(0f, 1f, 1f, 0f), 3);
            Assert.Equal(2.69f, TitlePartyRules.BenchCenter(0).To(TitlePartyRules.StandingSpot), 2);
            Assert.True(TitlePartyRules.Arrived(false, 0.2f));
            Assert.False(TitlePartyRules.Arrived(false, 0.3f));
            Assert.True(TitlePartyRules.Arrived(true, 5f));
            Assert.True(TitlePartyRules.NameShown(true, 0.11f, 0f, 10f, 10f, 10f));
            Assert.False(TitlePartyRules.NameShown(true, 0.1f, 0f, 0f, 10f, 10f));
            Assert.False(TitlePartyRules.NameShown(true, 1f, 11f, 0f, 10f, 10f));
            Assert.True(TitlePartyRules.FigureClick(true, true, 10f));
            Assert.False(TitlePartyRules.FigureClick(true, true, 10.1f));
            Assert.False(TitlePartyRules.FigureClick(true, false, 0f));
            Assert.True(TitlePartyRules.CameraPaused(false, 0.34));
            Assert.False(TitlePartyRules.CameraPaused(false, 0.35));
            Assert.False(TitlePartyRules.CameraPaused(false, -1));
            Assert.True(TitlePartyRules.CameraPaused(false, -1, true));
        }

        /// <summary>
        /// Chips match ignoring case, and default maps to Normal. Normal itself and an empty chip
        /// map to no preset.
        /// </summary>
        [Fact]
        public void ModifierChipsMapToNativePresetsWithDefaultAsNormal()
        {
            Assert.Equal("Hard", ModifierRules.Preset("hard"));
            Assert.Equal("Normal", ModifierRules.Preset("DEFAULT"));
            // Normal and default share the chosen index 6, and unknown or null chips give -1.
            Assert.Null(ModifierRules.Preset("Normal"));
            Assert.Null(ModifierRules.Preset(""));
            Assert.Equal(6, ModifierRules.Chosen("normal"));
            Assert.Equal(6, ModifierRules.Chosen("Default"));
            Assert.Equal(3, ModifierRules.Chosen("casual"));
            Assert.Equal(-1, ModifierRules.Chosen("Retired"));
            Assert.Equal(-1, ModifierRules.Chosen(null));
            Assert.True(ModifierRules.Segmented(2));
            Assert.False(ModifierRules.Segmented(1));
        }

        [Fact]
        public void OverlayBuildFailureTearsDownAndReportsTeardownFirst()
        {
            var seen = new List<string>();
            // When building fails, teardown still runs, and its error is reported before the build
            // error.
            Assert.False(OverlayRules.TryBuild(() => throw new Exception("build"), () => throw new Exception("teardown"), e => seen.Add(e.Message)));
            Assert.Equal(new[] { "teardown", "build" }, seen);
            seen.Clear();
            bool tornDown = false;
            Assert.True(OverlayRules.TryBuild(() => { }, () => tornDown = true, e => seen.Add(e.Message)));
            Assert.False(tornDown);
            // Without a reporter the errors are swallowed and teardown still runs.
            Assert.False(OverlayRules.TryBuild(() => throw new Exception("build"), () => tornDown = true, null));
            Assert.True(tornDown);
            Assert.Empty(seen);
        }

        [Fact]
        public void PackSwitchRefusesTurningOffOnlyWhileAWornPackWouldNotFit()
        {
            Assert.False(PackToggleRules.DefaultEnabled);
            Assert.Equal(0, PackToggleRules.Rows(false, "anything"));
            // Turning the pack off is refused only when the first and third flags are false and
            // the second is true.
            Assert.True(PackToggleRules.RefuseDisable(false, true, false));
            Assert.False(PackToggleRules.RefuseDisable(false, true, true));
            Assert.False(PackToggleRules.RefuseDisable(false, false, false));
            Assert.False(PackToggleRules.RefuseDisable(true, true, false));
            Assert.False(PackToggleRules.Recipe(true, false));
            Assert.True(PackToggleRules.Recipe(true, true));
        }

        [Fact]
        public void ProgressBarsClampTheFractionAndShowTheEdgeOnlyMidway()
        {
            // NaN clamps to 0 and values above 1 to 1. A negative width fills nothing.
            Assert.Equal(0f, ProgressRules.Clamp(float.NaN));
            Assert.Equal(1f, ProgressRules.Clamp(2f));
            Assert.Equal(100f, ProgressRules.FillWidth(200f, 0.5f));
            Assert.Equal(0f, ProgressRules.FillWidth(-5f, 0.5f));
            // The edge sits 2 before the end of the fill, 100 − 2 = 98, and is clamped at 0 for a
            // 1-wide fill. It shows only strictly between empty and full.
            Assert.Equal(98f, ProgressRules.EdgeLeft(200f, 0.5f));
            Assert.Equal(0f, ProgressRules.EdgeLeft(200f, 0.005f));
            Assert.True(ProgressRules.ShowsEdge(0.5f));
            Assert.False(ProgressRules.ShowsEdge(1f));
            Assert.False(ProgressRules.ShowsEdge(0f));
            Assert.Equal(6f, ProgressRules.Radius(ProgressRules.BarHeight));
            Assert.Equal(2f, ProgressRules.Radius(ProgressRules.ThinHeight));
            Assert.Equal(1f, ProgressRules.Radius(1f));
        }

        [Fact]
        public void LogOnceRemembersAtMostTheNewest256KeysAndForgetsOnClear()
        {
            var once = new LogOnceRules();
            // k0 to k256 are MaximumKeys + 1 new keys, so the oldest, k0, is dropped and the count
            // stays at the cap.
            for (int i = 0; i <= LogOnceRules.MaximumKeys; i++) Assert.True(once.Add("k" + i));
            Assert.Equal(LogOnceRules.MaximumKeys, once.Count);
            // The newest keys, including k1, are still remembered.
            Assert.False(once.Add("k256"));
            Assert.False(once.Add("k1"));
            // k0 was dropped, so it counts as new again. Adding it pushes out the next oldest key,
            // k1.
            Assert.True(once.Add("k0"));
            Assert.True(once.Add("k1"));
            once.Clear();
            Assert.Equal(0, once.Count);
            Assert.True(once.Add("k5"));
        }
    }
}
