/*
 * Drives HUD math: compass pin selection and tag placement and labels, vitals layout and food
 * timers, carry weight tones, dock row picking and joining, affliction rolls, respawn wait lines
 * and icon bake checks. One marks list is reused across Pick calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class HudRulesTests
    {
        /// <summary>
        /// The type is stored as an int, so the undefined value 13 can be tested.
        /// </summary>
        static CompassPinRules.Sighting S(Minimap.PinType type, float dx, float dz, bool tracked = false, string name = "")
            => new CompassPinRules.Sighting { Type = (int)type, Dx = dx, Dz = dz, Tracked = tracked, Name = name };

        [Fact]
        public void CompassPinsFilterByRangeAndCategoryKeepTheGraveAndEvictOrdinaryPinsFirst()
        {
            var o = new CompassPinRules.Options { HasGrave = true, GraveDx = 0, GraveDz = 500 };
            var pins = new List<CompassPinRules.Sighting>
            {
                S(Minimap.PinType.Icon0, 150, 200),
                S(Minimap.PinType.Death, 1, 501),
                S(Minimap.PinType.Icon1, 0, 300, tracked: true),
                S(Minimap.PinType.Icon1, 0, 310, tracked: true),
                S(Minimap.PinType.Shout, 0, 900),
                S((Minimap.PinType)13, 0, 10),
                S(Minimap.PinType.Icon0, 0, -50),
                S(Minimap.PinType.Icon0, 0, 10),
            };
            var marks = new List<CompassPinRules.Mark>();
            // Marks come out nearest first: pin 7 at 10, tracked pin 2, the death pin by the grave
            // flagged Grave, and the shout at 900. Pins 0, 3, 5 and 6 are left out. With Grave
            // off, the death pin drops out.
            CompassPinRules.Pick(pins, o, 0, marks);
            Assert.Equal(new[] { 7, 2, 1, 4 }, marks.Select(m => m.Index));
            Assert.True(marks.Single(m => m.Index == 1).Grave);
            Assert.True(marks.Single(m => m.Index == 2).Tracked);
            Assert.Equal(1, CompassPinRules.Nearest(marks));
            o.Grave = false;
            CompassPinRules.Pick(pins, o, 0, marks);
            Assert.DoesNotContain(marks, m => m.Index == 1);

            var crowd = Enumerable.Range(1, 7).Select(i => S(Minimap.PinType.Icon0, 0, i * 10)).ToList();
            crowd.Add(S(Minimap.PinType.Shout, 0, 999));
            // Seven ordinary pins plus a shout exceed MaxShown, so the farthest ordinary pins, 5
            // and 6, give way and the shout still shows.
            CompassPinRules.Pick(crowd, new CompassPinRules.Options(), 0, marks);
            Assert.Equal(CompassPinRules.MaxShown, marks.Count);
            Assert.Contains(marks, m => m.Signal);
            Assert.DoesNotContain(marks, m => m.Index == 6 || m.Index == 5);
            Assert.Equal(-1, CompassPinRules.Nearest(null));
        }

        [Fact]
        public void CompassMarksSitAtTheirSignedAngleAndTagsNeverOverlap()
        {
            // Delta is the signed shortest turn: a half turn gives -180, and -350 is normalised
            // first. X maps -20 degrees to -53.33, and 120 degrees off falls outside the strip.
            Assert.Equal(-20f, CompassMath.Delta(10, 350), 3);
            Assert.Equal(-180f, CompassMath.Delta(0, 180), 3);
            Assert.Equal(20f, CompassMath.Delta(-350, 30), 3);
            Assert.Equal(-53.33f, CompassMath.X(10, 350), 1);
            Assert.False(CompassMath.Visible(CompassMath.X(0, 120)));
            Assert.Equal("NE", CompassMath.Name(4));
            Assert.True(CompassMath.Signed(CompassMath.Plank, 200, 16) < 0);
            Assert.True(CompassMath.Signed(CompassMath.Plank, 0, 0) > 0);
            // Bearing runs clockwise from +z, so +x is 90 and -z is 180 in either sign.
            Assert.Equal(90f, CompassPinRules.Bearing(1, 0), 3);
            Assert.Equal(180f, Math.Abs(CompassPinRules.Bearing(0, -1)), 3);

            // Tag 1 keeps -30, and tag 0 is pushed to 34, four past tag 1's right edge. Tag 2 is
            // clamped to 260 to end at 290. Tag 3 has no room and gets NaN.
            float[] lefts = CompassPinRules.Place(new[] { 10f, 0f, 280f, 285f }, new[] { 40f, 60f, 30f, 10f }, -290, 290);
            Assert.Equal(-30f, lefts[1]);
            Assert.Equal(34f, lefts[0]);
            Assert.Equal(260f, lefts[2]);
            Assert.True(float.IsNaN(lefts[3]));
            Assert.Throws<ArgumentOutOfRangeException>(() => CompassPinRules.PlaceInto(new float[1], new float[1], 2, 0, 1, new float[2], new int[2]));

            // The km switch follows the raw value: 999.6 stays in metres as 1000m, 9960 rounds to
            // 10km, and negatives show 0m.
            Assert.Equal("2m", CompassPinRules.FormatDistance(2.5f));
            Assert.Equal("1000m", CompassPinRules.FormatDistance(999.6f));
            Assert.Equal("1km", CompassPinRules.FormatDistance(1000));
            Assert.Equal("10km", CompassPinRules.FormatDistance(9960));
            Assert.Equal("12km", CompassPinRules.FormatDistance(12345));
            Assert.Equal("0m", CompassPinRules.FormatDistance(-5));
            // The text is trimmed, then cut to 11 characters plus an ellipsis.
            Assert.Equal("Thirteen ch…", CompassPinRules.Shorten(" Thirteen char "));
            Assert.Equal("", CompassPinRules.Label("  ", 5, true, false));
            Assert.Equal("5m", CompassPinRules.Label("", 5, true, true));
            // Identical arguments return the same string instance, and a changed flag rebuilds the
            // label.
            var cache = new CompassPinRules.LabelCache();
            string first = cache.Read("Home", 5, true, true);
            Assert.Same(first, cache.Read("Home", 5, true, true));
            Assert.Equal("Home", cache.Read("Home", 5, true, false));
        }

        [Fact]
        public void VitalsRowsStripsTimersAndCarryWeightFollowTheirRules()
        {
            // A positive second value adds a third row. With three rows the bars take 84, and ammo
            // bottoms step down by 62 per slot.
            Assert.Equal(2, VitalsMath.Rows(0, 0));
            Assert.Equal(3, VitalsMath.Rows(0, 50));
            Assert.Equal(84f, VitalsMath.BarsHeight(3));
            Assert.Equal(62f, VitalsMath.BarsOffset(3, 1));
            Assert.Equal(new[] { 124f, 62f, 0f }, Enumerable.Range(0, 3).Select(i => VitalsMath.AmmoBottom(i, 3)));
            // Times round up to the next whole unit, so 61 s shows 2m.
            Assert.Equal("1s", VitalsMath.FoodTime(0.2f));
            Assert.Equal("1m", VitalsMath.FoodTime(60));
            Assert.Equal("2m", VitalsMath.FoodTime(61));
            Assert.Equal("", FoodCountdownRules.StackLabel(0));
            Assert.Equal("3", FoodCountdownRules.StackLabel(3));
            // 255 of 300 is the first warning value. Anything above the limit, or any weight
            // against a zero limit, is Over.
            Assert.Equal(HudInformationRules.WeightTone.Warning, HudInformationRules.Weight(255, 300));
            Assert.Equal(HudInformationRules.WeightTone.Normal, HudInformationRules.Weight(254, 300));
            Assert.Equal(HudInformationRules.WeightTone.Over, HudInformationRules.Weight(301, 300));
            Assert.Equal(HudInformationRules.WeightTone.Over, HudInformationRules.Weight(1, 0));
            Assert.Equal("12.3/300", HudInformationRules.WeightText(12.34f, 300));
            Assert.True(HudInformationRules.LastGrave(true, 1.5f, 1.3f));
            Assert.False(HudInformationRules.LastGrave(true, 1.5f, 1.4f));
            Assert.False(HudInformationRules.LastGrave(false, 0, 0));
        }
        [Fact]
        public void DockPicksRowsByPriorityJoinsWhereItFitsAndReusesFitsPerShape()
        {
            var lines = new[]
            {
                new DockRules.Line("time", 1, 2, "3:05 PM"),
                new DockRules.Line("weather", 1, 3, "Rain", "time"),
                new DockRules.Line("day", 0, 9, "Day 4"),
                new DockRules.Line("empty", 0, 1, ""),
                new DockRules.Line("wind", 1, 1, "Wind", "nobody"),
                new DockRules.Line("late", 2, 0, "Late"),
            };
            // The empty line is skipped, and Rain joins time after JoinSeparator. wind's absent
            // target leaves it alone, and the limit of 3 drops late. A refusing fit test stops the
            // join.
            Assert.Equal(new[] { "Day 4", "Wind", "3:05 PM" + DockRules.JoinSeparator + "Rain" }, DockRules.Pick(lines, 3));
            Assert.Equal(new[] { "Day 4", "Wind", "3:05 PM" }, DockRules.Pick(lines, 3, t => false));
            Assert.Empty(DockRules.Pick(lines, -1));
            Assert.Equal(DockRules.JoinKey("3:05 PM"), DockRules.JoinKey("12:40 AM"));
            Assert.Equal("88:88 MM", DockRules.JoinStandIn("7:05 PM"));
            Assert.Equal("Day 4", DockRules.WithoutRepeatedWeather("Day 4" + DockRules.JoinSeparator + "rain", "Rain"));
            Assert.Equal(24f, DockRules.MeasuredHeight(20, 23.1f));
            int measured = 0;
            // Fits measures once per key, so 11:59 AM reuses the 1:05 PM result, while Dawn is
            // measured and fails.
            var fit = new DockRules.JoinFit();
            Assert.True(fit.Fits("1:05 PM", t => { measured++; return 10; }));
            Assert.True(fit.Fits("11:59 AM", t => { measured++; return 1e6f; }));
            Assert.Equal(1, measured);
            Assert.False(fit.Fits("Dawn", t => { measured++; return 1e6f; }));
            Assert.Equal(2, measured);
        }

        [Fact]
        public void AfflictionsRespawnReportsAndIconMattesFollowTheirRules()
        {
            // Here the flag with a staff projectile name, or a second value of 1, counts as magic.
            Assert.True(AfflictionRules.IsMagicAttack("Swords", 0, true, "Staff_Fireball_projectile", "Sword"));
            Assert.False(AfflictionRules.IsMagicAttack("Swords", 0, false, "fireball", "Sword"));
            Assert.True(AfflictionRules.IsMagicAttack("Swords", 1, false, null, null));
            Assert.Equal(3f, AfflictionRules.Duration(AfflictionKind.Silenced, true));
            Assert.Equal(4f, AfflictionRules.Duration(AfflictionKind.Blinded, false));
            // CanApply opens at 18 against 10, and never with the flag set. Roll needs a draw in
            // range and below the chance, and chance 1 never draws.
            Assert.False(AfflictionRules.CanApply(17.9f, 10, false));
            Assert.True(AfflictionRules.CanApply(18, 10, false));
            Assert.False(AfflictionRules.CanApply(99, 10, true));
            Assert.True(AfflictionRules.Roll(0.25f, () => 0.2));
            Assert.False(AfflictionRules.Roll(0.25f, () => 0.25));
            Assert.False(AfflictionRules.Roll(0.5f, () => -0.1));
            Assert.True(AfflictionRules.Roll(1, () => throw new Exception()));

            Assert.True(RespawnWaitRules.Due(65, 1));
            Assert.False(RespawnWaitRules.Due(1000, 4));
            // 61.7 is cut to 61 s, repeats are counted and empty names skipped.
            string line = RespawnWaitRules.Line(61.7, true, true, true, 3, new[] { "Troll", "Boar", "Troll", "" });
            Assert.StartsWith("Respawn has waited 61 s for objects that are not created here", line);
            Assert.EndsWith("not created=3 (Troll x2, Boar)", line);
            Assert.Contains("for the connection", RespawnWaitRules.Line(40, false, false, false, 0, null));

            // Alpha sits in the lowest byte. These two colours matte to 201, 100, 0 at alpha 127,
            // and a zero first colour gives 0.
            uint matte = IconBakeRules.Matte(0x64320000u, 0xE4B28000u);
            Assert.Equal(127u, matte & 255);
            Assert.Equal((201u, 100u, 0u), (matte >> 24, (matte >> 16) & 255, (matte >> 8) & 255));
            Assert.Equal(0u, IconBakeRules.Matte(0, 0xFFFFFF00));
            Assert.Equal(100, IconBakeRules.VisibleBrightness(matte));
            Assert.True(IconBakeRules.Usable(10, 1000, 160));
            Assert.False(IconBakeRules.Usable(9, 1000, 1000));
            Assert.False(IconBakeRules.Usable(10, 1000, 159));
            // The comparison survives int wraparound, so going from near MaxValue to near MinValue
            // counts as elapsed time.
            Assert.True(IconBakeRules.RequestExpired(int.MaxValue - 100, int.MinValue + 200));
            Assert.False(IconBakeRules.CanQueue("MW_A", 96, true));
            Assert.True(IconBakeRules.ShouldCache(true, true, IconBakeRules.MaxRenderFailures));
            Assert.False(IconBakeRules.ShouldCache(true, true, 1));
        }
    }
}
