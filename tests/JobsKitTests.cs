/*
 * Drives the kit's UI with simulated mouse, keyboard and gamepad input and checks the results on
 * screen and on game objects. Click and Press turn a control's rectangle into a pointer position
 * and a press-release pair, with frames run between the steps. ScreenUnder cuts one object's
 * subtree out of the indented text dump from Play.Screen. Each test creates its own windows,
 * panels or registrations and destroys or unregisters them at the end, so the next test starts
 * with no window open. Tests that install a Gamepad reset Gamepad.current to null in a finally
 * block, so a failing assert does not leave a pad behind.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriBex.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Xunit;
using Hints = CyriBex.UI.KeyHints;
using Object = UnityEngine.Object;

namespace CyriBex.Tests
{
    /// <summary>Jobs 50-55: window input, kit focus, key hints, tooltip scrolling, the mead glass look, kit widgets.</summary>
    public class JobsKitTests
    {
        // The pointer over a control (at a share of its width) and a left click, as a player does.
        private static void Click(Component control, float across = 0.5f)
        {
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order, so corners[0] and corners[2] are the rectangle's opposite corners.
            var corners = new Vector3[4];
            ((RectTransform)control.transform).GetWorldCorners(corners);
            // X is interpolated across the width by the share given and y is the vertical
            // midpoint; a control from x 100 to 300 with a share of 0.9 puts the pointer at x 280.
            Mouse.current.position.Set(new Vector2(Mathf.Lerp(corners[0].x, corners[2].x, across), (corners[0].y + corners[2].y) / 2f));
            // A frame runs with the pointer moved and no button down, so hover is in place before
            // the press arrives.
            Play.Frames();
            Press(Mouse.current.leftButton);
        }

        private static void Press(ButtonControl button)
        {
            // Frames run after each state change, so the press and the release arrive in separate
            // frames.
            button.Press();
            Play.Frames();
            button.Release();
            Play.Frames();
        }

        /// <summary>
        /// This is the EventSystem's current selection, which pad and arrow-key navigation move and
        /// the focus tests compare against.
        /// </summary>
        private static GameObject Selected => EventSystem.current.currentSelectedGameObject;

        // The text lines of the printed screen below one named object.
        private static string ScreenUnder(string name)
        {
            // Each line of the dump names one object, and its leading whitespace gives its depth.
            string[] lines = Play.Screen().Split('\n');
            // The whole trimmed line must equal the name, so a line that carries more text after
            // the name does not match.
            int at = Array.FindIndex(lines, l => l.Trim() == name);
            // A missing object yields an empty string, so Contains asserts on it fail and
            // DoesNotContain asserts pass.
            if (at < 0) return "";
            // For a name at depth 4, the lines kept below it are those at depth 6, and the first
            // line at depth 4 or less ends the subtree.
            int depth = lines[at].Length - lines[at].TrimStart().Length;
            // TakeWhile stops at the first line that is not deeper, so only the contiguous subtree
            // comes back and not deeper objects further down.
            return string.Join("\n", lines.Skip(at + 1).TakeWhile(l => l.Length - l.TrimStart().Length > depth));
        }

        [Fact]
        public void WindowsHoldGameInputAndEscapeOrPadBackClosesTheTopOne()
        {
            Player player = Play.World();
            // The second window opens last, so it is the top one that input reaches first.
            KitPanel first = Kit.Window("First"), second = Kit.Window("Second");
            Play.Frames();
            Assert.False(player.TakeInput());
            // With windows open, Escape must close only the top window, and none of these three
            // keys may bring up the pause menu, map or inventory.
            Play.Press(Key.Escape);
            Play.Press(Key.M);
            Play.Press(Key.Tab);
            // Unity's overloaded == treats a destroyed object as null, which is how a closed
            // window shows up here.
            Assert.True(second == null);
            Assert.True(first != null);
            Assert.False(Menu.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible());
            Assert.False(player.TakeInput());
            // The pad is made current only for this press, and the finally clears it even if the
            // press throws.
            Gamepad.current = new Gamepad();
            try { Press(Gamepad.current.buttonEast); }
            finally { Gamepad.current = null; }
            // The east face button has closed the remaining window, and game input returns with no
            // window left.
            Assert.True(first == null);
            Assert.False(Menu.IsVisible());
            Assert.True(player.TakeInput());
            // With no window open, Escape is the game's again: the pause menu.
            Play.Press(Key.Escape);
            Assert.True(Menu.IsVisible());
            Play.Press(Key.Escape);
            Assert.False(Menu.IsVisible());

            // A focused field on the HUD holds movement and the game's bound keys too.
            KitPanel notes = Kit.Panel(Hud.instance.m_rootObject.transform, "Notes");
            Kit.TextField(notes.Content, "", null).Focus();
            Play.Frames();
            Assert.False(player.TakeInput());
            // The assert expects the game's chat to report focus while a kit text field on the HUD
            // is focused.
            Assert.True(Chat.instance.HasFocus());
            Object.Destroy(notes.gameObject);
            // Destroy takes effect at the end of the frame, so several frames run before checking
            // that input is back.
            Play.Frames(3);
            Assert.True(player.TakeInput());
        }

        [Fact]
        public void PadAndKeysMoveFocusInsideTheTopWindowAndIntoAnInventoryGroup()
        {
            Play.World();
            var pressed = new List<string>();
            // Back opens first, so Front sits on top and the Behind button must never be reached.
            KitPanel back = Kit.Window("Back");
            Kit.Button(back.Content, "Behind", () => pressed.Add("Behind"));
            KitPanel front = Kit.Window("Front");
            KitButton a = Kit.Button(front.Content, "A", () => pressed.Add("A"));
            KitButton b = Kit.Button(front.Content, "B", () => pressed.Add("B"));
            Play.Frames(2);
            Gamepad pad = Gamepad.current = new Gamepad();
            try
            {
                // A second dpad down stays on B, so navigation neither wraps nor leaves the top
                // window.
                Press(pad.dpad.down);
                Assert.Same(b.gameObject, Selected);
                Press(pad.dpad.down);
                Assert.Same(b.gameObject, Selected);
                Press(pad.dpad.up);
                Assert.Same(a.gameObject, Selected);
                // South confirms A. The pad is then removed so the arrow key and Enter that follow
                // come from the keyboard alone.
                Press(pad.buttonSouth);
                Gamepad.current = null;
                Play.Press(Key.DownArrow);
                Play.Press(Key.Enter);
                // Behind is absent from the list, so focus stayed inside the top window.
                Assert.Equal(new[] { "A", "B" }, pressed);
                // That Enter also opened the game's chat, whose box would take the pointer at the screen centre.
                Chat.instance.m_input.OnDeselect(null);
                Object.Destroy(front.gameObject);
                Object.Destroy(back.gameObject);
                Play.Frames();

                // A sibling's panel that stands in for the crafting group of the inventory takes the pad when cycled to.
                Gamepad.current = pad;
                // The inventory opens with no container.
                InventoryGui.instance.Show(null);
                KitPanel side = Kit.Panel(InventoryGui.instance.m_crafting, "Side");
                KitButton sideButton = Kit.Button(side.Content, "Craft", null);
                // The side panel takes the inventory's group slot 2, which the shoulder button
                // below cycles to.
                KitInventoryGroup.Attach(InventoryGui.instance, 2, side, true);
                Play.Frames();
                // The right shoulder moves the inventory's active group, and the asserts expect it
                // to land on slot 2 with the side panel's button selected.
                Press(pad.rightShoulder);
                Assert.Equal(2, InventoryGui.instance.ActiveGroup);
                Assert.Same(sideButton.gameObject, Selected);
                // Detach reverses Attach before the panel is destroyed.
                KitInventoryGroup.Detach(side);
                InventoryGui.instance.Hide();
                Object.Destroy(side.gameObject);
            }
            finally { Gamepad.current = null; }
            Play.Frames();
        }

        [Fact]
        public void HintBarNamesTheWindowKeysAndASiblingsOwnHints()
        {
            Play.World();
            // The global prefix picks the game's own key-hint type, which the using alias and the
            // imported kit type otherwise name the same way.
            GameObject combat = global::KeyHints.instance.m_combatHints;
            KitPanel window = Kit.Window("Hinted");
            Play.Frames(20);
            string bar = ScreenUnder("CyriBex.KeyHints");
            Assert.Contains("Text: Close", bar);
            Assert.Contains("Label: Esc", bar);
            // While the kit bar shows the window's keys, the game's combat hints sit at alpha 0.
            Assert.Equal(0f, combat.GetComponent<CanvasGroup>().alpha);

            // A sibling's hints, shown under its own key, take over the bar: Gather appears and
            // the window's Close is gone.
            Hints.Show("sibling", new[] { KeyHint.Fixed("G", "Gather") });
            bar = ScreenUnder("CyriBex.KeyHints");
            Assert.Contains("Text: Gather", bar);
            Assert.DoesNotContain("Close", bar);
            // Hiding under the same key removes them; with the window closed too, the bar must
            // leave the screen and the combat hints return to alpha 1.
            Hints.Hide("sibling");
            Object.Destroy(window.gameObject);
            Play.Frames(20);
            Assert.DoesNotContain("CyriBex.KeyHints", Play.Screen());
            Assert.Equal(1f, combat.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void ATooltipTallerThanTheScreenScrollsWithTheWheel()
        {
            Play.World();
            // A game tooltip whose box runs taller than the screen and covers a slot at the screen centre.
            var prefab = new GameObject("TallTooltip", typeof(RectTransform));
            ((RectTransform)prefab.transform).anchoredPosition = new Vector2(100f, 0f);
            var box = new GameObject("Bkg", typeof(RectTransform), typeof(Image));
            box.transform.SetParent(prefab.transform, false);
            ((RectTransform)box.transform).sizeDelta = new Vector2(300f, 2400f);
            // The prefab stays inactive, so only the instance UITooltip makes from it appears.
            prefab.SetActive(false);
            var slot = new GameObject("Slot", typeof(RectTransform), typeof(Image));
            slot.transform.SetParent(Hud.instance.m_rootObject.transform, false);
            UITooltip tooltip = slot.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = prefab;
            tooltip.m_text = "Many lines";
            // The pointer on the slot opens it (pinned below the top margin, kept open over its slot), then moves
            // onto the tooltip off the slot.
            Mouse.current.position.Set(new Vector2(Screen.width / 2f, Screen.height / 2f));
            Play.Frames(3);
            // The first child of the shown tooltip is the box built from Bkg.
            RectTransform shown = (RectTransform)UITooltip.m_tooltip.transform.GetChild(0);
            var corners = new Vector3[4];
            shown.GetWorldCorners(corners);
            // corners[1] is the top-left, so this checks the top edge sits one Margin below the
            // screen top, to one decimal place.
            Assert.Equal(Screen.height - TooltipScrollRules.Margin, corners[1].y, 1);
            // The pointer moves 20 units inside the box's right edge at mid height, which is on
            // the tooltip but off the slot.
            Mouse.current.position.Set(new Vector2(corners[2].x - 20f, Screen.height / 2f));
            Play.Frames();
            // The scroll value is held for one frame and then zeroed, so the wheel counts once
            // rather than every frame.
            Mouse.current.scroll.Set(new Vector2(0f, -120f));
            Play.Frames();
            Mouse.current.scroll.Set(Vector2.zero);
            Play.Frames();
            // The top edge is kept before corners is refilled with the scrolled position.
            float top = corners[1].y;
            shown.GetWorldCorners(corners);
            // Scrolling down lifts the box, so its top edge must rise by more than 40 units.
            Assert.True(corners[1].y > top + 40f, "the wheel reveals the lower lines: top " + top + " -> " + corners[1].y);
            // Off both, it closes.
            Mouse.current.position.Set(Vector2.zero);
            Play.Frames();
            Assert.Null(UITooltip.m_tooltip);
            // HideTooltip clears the static tooltip, and the destroys remove the slot and the
            // prefab for later tests.
            UITooltip.HideTooltip();
            Object.Destroy(slot);
            Object.Destroy(prefab);
            Play.Frames();
        }

        [Fact]
        public void KitWindowsWearTheMeadGlass()
        {
            // The title screen is enough here; no world is needed for the window's look.
            Play.Title();
            KitPanel window = Kit.Window("Glass", 600f);
            Play.Frames(2);
            // Find takes a slash path, so each piece is looked up by its exact name under Fill.
            Image surface = window.transform.Find("Fill/CyriBex.Surface").GetComponent<Image>();
            Assert.True(surface.isActiveAndEnabled);
            Assert.Equal("CyriBex.Honey", surface.sprite.name);
            Assert.Equal(0f, surface.rectTransform.anchorMax.y);
            Assert.Equal("CyriBex.Bubbles", window.transform.Find("Fill/CyriBex.Corner").GetComponent<Image>().sprite.name);
            Assert.Equal("CyriBex.Mark", window.Head.Find("CyriBex.TitleMark").GetComponent<Image>().sprite.name);
            Assert.True(window.transform.Find("Fill/CyriBex.Lip").gameObject.activeInHierarchy);
            Object.Destroy(window.gameObject);
            Play.Frames();
        }

        [Fact]
        public void ASiblingBuildsAWindowFromKitWidgetsAndHostsTabs()
        {
            Play.World();
            int clicks = 0;
            // Nullable values let an assert tell a callback that never fired from one that passed
            // false or zero.
            bool? fast = null;
            float? volume = null;
            KitPanel window = Kit.Window("Sibling");
            KitButton button = Kit.Button(window.Content, "Go", () => clicks++);
            KitToggle toggle = Kit.Toggle(window.Content, "Fast", false, v => fast = v);
            // The slider runs from 0 to 10, starts at 5 and steps by 1, so a click at 0.9 of the
            // track lands on 9.
            KitSlider slider = Kit.Slider(window.Content, 0f, 10f, 5f, 1f, v => volume = v);
            // The list is 200 tall and holds 100 rows of 40, and the asserts expect only the rows
            // in view on screen: Row 0 but not Row 99.
            Kit.List(window.Content, 200f).VirtualRows(100, (row, i) => row.Label = "Row " + i, 40f);
            Play.Frames(2);
            Click(button);
            Click(toggle);
            // Click takes any Component, so the Track transform is passed to it as it is.
            Click(slider.transform.Find("Track"), 0.9f);
            Assert.Equal(1, clicks);
            Assert.True(fast);
            Assert.Equal(9f, volume);
            string body = ScreenUnder("CyriBex.List");
            Assert.Contains("Label: Row 0", body);
            Assert.DoesNotContain("Row 99", body);
            Object.Destroy(window.gameObject);
            Play.Frames();

            // Two tabs of the sibling over a panel of its own: the strip switches the body.
            var hidden = new List<string>();
            // The last callback records each page as it is hidden, so the switch can be checked.
            KitHostStrip.Register("sibling.a", "Herbs", null, body => Kit.Label(body, "Page", "Herb page"), () => hidden.Add("a"));
            KitHostStrip.Register("sibling.b", "Ores", null, body => Kit.Label(body, "Page", "Ore page"), () => hidden.Add("b"));
            try
            {
                KitPanel host = Kit.Window("Host");
                KitHostStrip strip = Kit.HostStrip(host);
                strip.Open("sibling.a");
                Play.Frames(2);
                Assert.Contains("Page: Herb page", ScreenUnder("Body"));
                // The tab is found by its label text; Single throws if no tab, or more than one,
                // carries Ores.
                KitTab ores = host.HeadSlot.GetComponentsInChildren<KitTab>().Single(t => t.GetComponentInChildren<TMPro.TMP_Text>()?.text == "Ores");
                Click(ores);
                Assert.Equal("sibling.b", strip.Active);
                // Switching to the second tab must hide the first exactly once.
                Assert.Equal(new[] { "a" }, hidden);
                string page = ScreenUnder("Body");
                Assert.Contains("Page: Ore page", page);
                Assert.DoesNotContain("Herb page", page);
                Object.Destroy(host.gameObject);
                Play.Frames();
            }
            finally
            {
                // Unregistering in the finally keeps these ids out of the registry even when an
                // assert fails.
                KitHostStrip.Unregister("sibling.a");
                KitHostStrip.Unregister("sibling.b");
            }
        }
    }
}
