/*
 * Pins the UI kit rules by example: slider snapping, formatting and drag state, virtual list
 * offsets and pool sizes, wrap layout, tab badges, scroll reveal and toggle motion, key hint caps,
 * tooltip scrolling, typing, navigation, key binding, focus history and window hints. Most cases
 * call static rules with fixed values. The SliderDrag and FocusHistory cases instead call one
 * instance in sequence, so each assertion depends on the calls before it.
 */
using System.Collections.Generic;
using CyriBex.UI;
using Xunit;

namespace CyriBex.Tests
{
    public class UiKitRulesTests
    {
        [Fact]
        public void SlidersSnapFromMinimumFormatByStepAndDragsRestoreWhenLocked()
        {
            // Snapping counts steps from the minimum: 0.5 + round(0.9 / 1) × 1 = 1.5. A minimum
            // above the maximum still yields 5, NaN falls to 0, and a zero step leaves the value
            // untouched.
            Assert.Equal(1.5f, SliderMath.Snap(1.4f, 0.5f, 5, 1));
            Assert.Equal(5f, SliderMath.Snap(9, 5, 0, 1));
            Assert.Equal(0f, SliderMath.Snap(float.NaN, 0, 5, 1));
            Assert.Equal(2.37f, SliderMath.Snap(2.37f, 0, 5, 0));
            // The number of decimals follows the step: a step of 0.25 shows two places and a step
            // of 1 shows none.
            Assert.Equal("1.50", SliderMath.Format(1.5f, 0.25f));
            Assert.Equal("2", SliderMath.Format(2f, 1));
            // A zero value shows the off text instead of the number and its unit.
            Assert.Equal("Off", SliderMath.Label(0, 1, "%", "Off"));
            Assert.Equal("4%", SliderMath.Label(4, 1, "%", "Off"));
            // The 9.5 measured for the long off text comes out as 10. With step 0 over 0..1, the
            // width matches the four characters of "0.75".
            Assert.Equal(10f, SliderMath.ValueBoxWidth(0, 10, 1, "", "Nothing at all", s => s.Length > 5 ? 9.5f : 1));
            Assert.Equal("0.75".Length, SliderMath.ValueBoxWidth(0, 1, 0, "", "", s => s.Length));

            // Only one drag runs at a time. A refresh during the drag is refused, yet an
            // uncommitted end shows that 7 rather than the dragged 9.
            var drag = new SliderDrag();
            Assert.True(drag.Begin(1, 5));
            Assert.False(drag.Begin(2, 5));
            Assert.False(drag.AcceptRefresh(7));
            Assert.False(drag.End(9, false, out float shown));
            Assert.Equal(7f, shown);
            drag.Begin(1, 5);
            Assert.True(drag.End(6, true, out shown));
            Assert.Equal(6f, shown);
            // Ending on the starting value reports no change, and once the drag is over, refreshes
            // are accepted again.
            drag.Begin(1, 5);
            Assert.False(drag.End(5, true, out _));
            Assert.True(drag.AcceptRefresh(3));
        }

        [Fact]
        public void VirtualListsPoolEnoughRowsAndWrapRowsBreakLikeTheirLineCount()
        {
            // Ten 30-unit rows in a 200 view give a maximum offset of 300 − 200 = 100. Three rows
            // fit entirely, so the offset pins to 0.
            Assert.Equal(100f, VirtualListRules.ClampOffset(500, 10, 200, 30));
            Assert.Equal(0f, VirtualListRules.ClampOffset(50, 3, 200, 30));
            // A height of 200 holds six whole 30-unit rows and the pool is 9. Four items give a
            // pool of four, and zero height still gives 3.
            Assert.Equal(9, VirtualListRules.PoolSize(100, 200, 30));
            Assert.Equal(4, VirtualListRules.PoolSize(4, 200, 30));
            Assert.Equal(3, VirtualListRules.PoolSize(10, 0, 30));
            // 95 / 30 floors to 3, and the first row is one earlier at 2. Far scrolls stop at 100
            // − 9 = 91, so the pool stays full.
            Assert.Equal(2, VirtualListRules.First(100, 9, 95, 30));
            Assert.Equal(0, VirtualListRules.First(100, 9, 10, 30));
            Assert.Equal(91, VirtualListRules.First(100, 9, 9000, 30));

            var widths = new[] { 40f, 50f, 120f, 30f, 30f };
            var x = new float[5];
            var y = new float[5];
            // 40 + 5 + 50 = 95 fits the width of 100. The 120 item sits alone on row two at y 24
            // (20 high plus a gap of 4). 30 + 5 + 30 forms row three, so the height is 3×20 + 2×4
            // = 68.
            Assert.Equal(68f, WrapMath.Place(widths, 100, 20, 5, 4, x, y));
            Assert.Equal(new[] { 0f, 45f, 0f, 0f, 35f }, x);
            Assert.Equal(new[] { 0f, 0f, 24f, 48f, 48f }, y);
            Assert.Equal(3, WrapMath.Lines(widths, 100, 5));
            Assert.Equal(0f, WrapMath.Place(new float[0], 100, 20, 5, 4, null, null));
            // A zero second width falls back to the first.
            Assert.Equal(80f, WrapMath.RowWidth(100, 80));
            Assert.Equal(100f, WrapMath.RowWidth(100, 0));
        }

        [Fact]
        public void TabsBadgesScrollingAndToggleMotion()
        {
            Assert.Equal("", TabMath.BadgeText(0));
            Assert.Equal("99", TabMath.BadgeText(99));
            // Counts above 99 collapse to "99+", and zero shows nothing.
            Assert.Equal("99+", TabMath.BadgeText(100));
            Assert.Equal(36f, TabStripRules.IconWidth(80, false, false, 0));
            // An item overrunning the bottom by 20 scrolls up by 20. One taller than the view
            // aligns its bottom (−30), and one above the top aligns its top (+10).
            Assert.Equal(-20f, ScrollRevealRules.Offset(0, 100, 50, 120));
            Assert.Equal(-30f, ScrollRevealRules.Offset(0, 100, -10, 130));
            Assert.Equal(10f, ScrollRevealRules.Offset(0, 100, -10, 50));
            // 150 units of content in a 100 view bound the offset at −50.
            Assert.Equal(-50f, ScrollRevealRules.Clamp(-80, 0, 100, 0, 150));
            Assert.Equal(-90f, ScrollRevealRules.Wheel(1, 30, 3));
            Assert.Equal(0f, ScrollRevealRules.Wheel(float.NaN, 30, 3));
            // 90 + 50 = 140 is held to 300 − 200 = 100.
            Assert.Equal(100f, ScrollRevealRules.Moved(90, 50, 300, 200));
            Assert.Equal(0.5f, ToggleMath.Step(0, true, 0.06f), 4);
            // Progress stops at 1, and a negative time step leaves it unchanged.
            Assert.Equal(1f, ToggleMath.Step(0.9f, true, 1));
            Assert.Equal(0.4f, ToggleMath.Step(0.4f, false, -1));
        }

        [Fact]
        public void KeyHintCapsShortenCombosAndTallTipsScrollOnlyWhenTheyDoNotFit()
        {
            // Modifiers and mouse buttons get short names, "None" yields no caps, and Cap joins
            // the parts with spaces.
            Assert.Equal(new[] { "Shift", "LMB" }, KeyHintMath.Caps("LeftShift + Mouse0"));
            Assert.Empty(KeyHintMath.Caps("None"));
            Assert.Equal("Ctrl 1", KeyHintMath.Cap("LeftControl+Alpha1"));
            Assert.Equal("Esc", KeyHintMath.Cap(KeyHintMath.ChipCap("Escape")));
            Assert.Equal("LMB RMB", KeyHintMath.Cap(KeyHintMath.ChipCap("LMB+RMB")));
            Assert.Equal(164f, KeyHintMath.RowWidth(new[] { 20f, 30f, 99f }, new[] { 50f, 0f }));
            // A four-character cap is as wide as it is tall.
            Assert.Equal(KeyHintMath.CapHeight, KeyHintMath.CapWidth(4));
            Assert.Equal(0f, TooltipScrollRules.View(10));
            // Scrolling starts only beyond half a unit over the available height.
            Assert.False(TooltipScrollRules.Needs(1064.5f, 1064));
            Assert.True(TooltipScrollRules.Needs(1064.6f, 1064));
            // A tip that fits keeps its top at 500.
            Assert.Equal(500f, TooltipScrollRules.Top(500, 1000, 1080, 300));
            Assert.Equal(1072f + 136f, TooltipScrollRules.Top(500, 1200, 1080, 300));
        }

        [Fact]
        public void TypingHoldsOneFrameAndEscapeClosesOnlyWhenFree()
        {
            // Typing holds for exactly the next frame. A mark of −1 means never typed, and a frame
            // before the mark does not count.
            Assert.True(TypingRules.Typing(100, 101));
            Assert.False(TypingRules.Typing(100, 102));
            Assert.False(TypingRules.Typing(-1, 0));
            Assert.False(TypingRules.Typing(100, 99));
            Assert.True(TypingRules.Typing(-1, 0, true, true));
            Assert.False(TypingRules.Typing(-1, 0, true, false));
            // A true second flag keeps Escape from closing the window.
            Assert.False(TypingRules.EscapeClosesWindow(false, true, false));
            Assert.True(TypingRules.EscapeClosesWindow(false, false, false));
            Assert.False(TypingRules.NativeUiInput(true, true));
            Assert.True(NavigationRules.Score(1, 4) > NavigationRules.Score(0.2f, 1));
            Assert.Equal(0f, NavigationRules.Score(1, 0));
            Assert.Equal(0f, NavigationRules.CandidateScore(true, false, 1, 1));
            Assert.True(NavigationRules.NativePlayerInput(false, false, false, true, true, true));
            Assert.False(NavigationRules.NativePlayerInput(false, false, true, true, false, false));
            Assert.True(NavigationRules.NativeHotkey(true, true, true, true));
            Assert.False(NavigationRules.NativeHotkey(true, true, true, false));
            Assert.Equal("Mouse2", KeyBinderRules.MouseKey(true, true, true));
            Assert.Equal("Mouse4", KeyBinderRules.MouseKey(false, false, true));
            Assert.Equal(KeyBinderRules.Listening, KeyBinderRules.Shown(true, false, "G", null));
            Assert.Equal(KeyBinderRules.Unbound, KeyBinderRules.Shown(false, false, "", null));
            Assert.Contains("H", KeyBinderRules.Shown(false, true, "G", "H"));

            // After "b" is taken, "a" is no longer returned, even though it was remembered last.
            var history = new FocusHistory<string>();
            history.Remember("a");
            history.Remember("b");
            history.Remember("c");
            history.Remember("a");
            Assert.Equal("b", history.Take(s => s == "b"));
            Assert.Null(history.Take(s => s == "a"));
            Assert.Null(history.Take(s => s == "z"));
            Assert.True(FocusRules.Lifts(false, true, true));
            // None has no entries. Map gives one entry with the last flag set and five without it.
            Assert.Empty(WindowHintRules.Entries(WindowHintContext.None, false, false));
            Assert.Single(WindowHintRules.Entries(WindowHintContext.Map, false, true));
            Assert.Equal(5, WindowHintRules.Entries(WindowHintContext.Map, false, false).Length);
        }
    }
}
