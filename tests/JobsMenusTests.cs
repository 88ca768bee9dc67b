/*
 * Exercises the restyled menus against the running game: the title menu, starting a character and
 * world, loading, text prompts, the trader, item cards, the settings skin, the cursor and the game
 * log. Set changes a setting through its own validation. Click finds an active, clickable
 * Selectable by its label and sends it a left click directly. Hover puts the mouse over a
 * rectangle's centre or off screen. Many tests capture the screen dump or a value first, then
 * close windows, remove items or restore settings, and assert only at the end, so the cleanup runs
 * before any assert can fail.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace CyriBex.Tests
{
    /// <summary>Jobs 38-49: title screen, start flow, loading, prompts, trader, tooltips, compendium, skins, cursor, log.</summary>
    public class JobsMenusTests
    {
        private static void Set(string id, string value)
        {
            // Every settings page is searched for the id, and First throws if none matches.
            Setting setting = CyriBex.Core.Settings.All.SelectMany(p => p.Settings).First(s => s.Id == id);
            // TrySetLocal applies the value through the setting's own checks; its error text
            // becomes the assert's failure message.
            Assert.True(setting.TrySetLocal(value, out string error), error);
            Play.Frames();
        }

        /// <summary>A left click on the shown button (game or kit) that carries the label.</summary>
        private static void Click(string label)
        {
            // Only active Selectables that handle pointer clicks and hold a TMP label with exactly
            // this text qualify; when several do, the first one FindObjectsOfType returns is
            // clicked.
            Selectable button = Object.FindObjectsOfType<Selectable>().First(b => b is IPointerClickHandler && b.isActiveAndEnabled
                && b.GetComponentsInChildren<TMP_Text>().Any(t => t.text == label));
            ((IPointerClickHandler)button).OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            Play.Frames();
        }

        // The mouse over an object's centre (or off every object) for a frame, as a player moves it.
        private static void Hover(Transform target)
        {
            var corners = new Vector3[4];
            if (target != null) ((RectTransform)target).GetWorldCorners(corners);
            // The centre is the mean of the bottom-left and top-right corners; a null target sends
            // the pointer to (-1, -1), just off the screen, so nothing is hovered.
            UnityEngine.InputSystem.Mouse.current.position.Set(target != null ? (Vector2)((corners[0] + corners[2]) / 2f) : new Vector2(-1f, -1f));
            Play.Frames();
        }

        /// <summary>
        /// A minimal receiver for the game's text prompt; its starting text of two characters is
        /// why the counter reads 2 / 10.
        /// </summary>
        private sealed class Sign : TextReceiver
        {
            public string Text = "Hi";
            public string GetText() => Text;
            public void SetText(string text) => Text = text;
        }

        [Fact]
        public void TitleMenuButtonsWearTheKitTextSkin()
        {
            FejdStartup menu = Play.Title();
            Button start = menu.m_menuList.GetComponentsInChildren<Button>().First(b => b.name == "StartGame");
            TMP_Text label = start.GetComponentInChildren<TMP_Text>();
            // The skin replaces the button's transition and lays out its label: size 30, centred.
            Assert.Equal(Selectable.Transition.None, start.transition);
            Assert.Equal(30f, label.fontSize);
            Assert.Equal(TextAlignmentOptions.Center, label.alignment);
        }

        [Fact]
        public void GameLogSpellingIsFixedAndNoiseDropped()
        {
            var lines = new List<string>();
            // Every line logged is collected in order, so the assert checks both the spelling and
            // which lines were dropped.
            System.Action<LogType, string> listen = (type, text) => lines.Add(text);
            Debug.logged += listen;
            ZLog.Log("Im still nto the owner");
            ZLog.Log("hit mine rock 12");
            ZLog.Log("Player 7 wants to pickup Wood");
            ZLog.Log("Saved world");
            Debug.logged -= listen;
            // The first line comes out respelled, the middle two are dropped and the last passes
            // unchanged.
            Assert.Equal(new[] { "I'm still not the owner", "Saved world" }, lines);
        }

        [Fact]
        public void WhatsNewShowsTheChangelogOf101AndRemembersIt()
        {
            FejdStartup menu = Play.Title();
            // The screen is read between two calls: the first opens the changelog and the second
            // closes it.
            menu.OnButtonShowChangelog();
            Play.Frames();
            string screen = Play.Screen();
            menu.OnButtonShowChangelog();
            Play.Frames();
            Assert.Contains("Version: 1.0.1", screen);
            Assert.Contains("Text: Restyled title menu", screen);
            Assert.False(menu.m_changeLog.activeSelf);
            // The seen version is written to the core config file, and the asserts expect the
            // changelog not to be on screen.
            Assert.Contains("whats_new_seen = 1.0.1", File.ReadAllText(Path.Combine(Play.Config, "miteren.cyribex.core.cfg")));
            Assert.DoesNotContain("Version: 1.0.1", Play.Screen());
        }

        [Fact]
        public void SignPromptOpensAsAKitDialogWithACounter()
        {
            Play.World();
            var sign = new Sign();
            // The last argument is the length limit shown after the slash in the counter.
            TextInput.instance.RequestText(sign, "Sign text", 10);
            Play.Frames();
            string screen = Play.Screen();
            Assert.Contains("Title: Sign text", screen);
            Assert.Contains("Counter: 2 / 10", screen);
            // Typing is simulated by setting the text directly; the name picks the kit's own field
            // out of any other active ones.
            Object.FindObjectsOfType<TMP_InputField>().First(f => f.isActiveAndEnabled && f.name == "CyriBex.TextField").text = "Ahoy";
            Click("OK");
            Assert.Equal("Ahoy", sign.Text);
            Assert.DoesNotContain("Title: Sign text", Play.Screen());
        }

        [Fact]
        public void TraderWindowBuysSellsAndSellsAll()
        {
            Inventory bag = Play.World().GetInventory();
            bag.AddItem("Coins", 100, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
            bag.AddItem("Amber", 3, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
            // Coins are counted after adding, so the expected total holds whatever the player
            // already carried.
            int coins = bag.CountItems("$item_coins");
            var trader = new GameObject("Haldor").AddComponent<Trader>();
            // The trader offers one stack of 20 fire arrows for 30.
            trader.m_items.Add(new Trader.TradeItem { m_prefab = ObjectDB.instance.GetItemPrefab("ArrowFire").GetComponent<ItemDrop>(), m_stack = 20, m_price = 30 });
            StoreGui.instance.Show(trader);
            Play.Frames();
            // The row is selected first, and then the buy button carries the price.
            Click("Fire arrow ×20");
            Click("Buy · 30");
            Assert.Equal(20, bag.CountItems("$item_arrow_fire"));
            Click("Sell");
            // The sell-all button's total of 15 is for the three amber added above.
            Click("Sell all · 15");
            Assert.Equal(0, bag.CountItems("$item_amber"));
            // Worked example: 100 added coins, minus 30 paid, plus 15 received leaves the starting
            // count plus 85.
            Assert.Equal(coins - 30 + 15, bag.CountItems("$item_coins"));
            StoreGui.instance.Hide();
            Object.Destroy(trader.gameObject);
            bag.RemoveItem("$item_arrow_fire", 20);
            // Removing 85 takes back exactly the net coins this test added.
            bag.RemoveItem("$item_coins", 85);
            Play.Frames();
            Assert.DoesNotContain("Title: Haldor", Play.Screen());
        }

        [Fact]
        public void HoveredItemShowsTheCompactCard()
        {
            Inventory bag = Play.World().GetInventory();
            ItemDrop.ItemData sword = bag.AddItem("SwordIron", 1, 1, 0, 0L, "", new Vector2i(7, 3), false, false, false);
            InventoryGui.instance.Show(null);
            Play.Frames();
            // The cell is found by matching the sword's grid position.
            InventoryElement cell = InventoryGui.instance.m_playerGrid.m_elements.First(e => e.m_pos.x == sword.m_gridPos.x && e.m_pos.y == sword.m_gridPos.y);
            Hover(cell.transform);
            string screen = Play.Screen();
            Hover(null);
            InventoryGui.instance.Hide();
            bag.RemoveItem(sword);
            Play.Frames();
            Assert.Contains("Item name: Iron sword", screen);
            Assert.Contains("Item details: Sword · One-handed · 1.5 kg", screen);
            Assert.Contains("Label: $item_durability", screen);
            // The compact card leaves out the topic line.
            Assert.DoesNotContain("Topic: $item_sword_iron", screen);
        }

        [Fact]
        public void GameSettingsWindowWearsTheSkinWhileRestyleIsOn()
        {
            Play.Title().OnSettings();
            Play.Frames();
            Transform tab = global::Settings.instance.transform.Find("Tabs/GameplaySettingsTab");
            Assert.NotNull(tab.Find("CyriBex.ControlSkin"));
            Set("core.restyle", "false");
            Play.Frames();
            // The result is captured before restyle is turned back on, so the setting is restored
            // even when the assert fails.
            bool offBare = tab.Find("CyriBex.ControlSkin") == null;
            Set("core.restyle", "true");
            Object.Destroy(global::Settings.instance.gameObject);
            Play.Frames();
            Assert.True(offBare);
        }

        [Fact]
        public void CharacterSelectionMakesANewCharacterAndOffersTheWorlds()
        {
            Play.World();
            FejdStartup menu = Play.Title();
            Click("Start game");
            Click("New character");
            Assert.Contains("Title: New character", Play.Screen());
            // The field is told apart from other active text fields by sitting three parents below
            // the character select screen.
            Object.FindObjectsOfType<TMP_InputField>().First(f => f.isActiveAndEnabled && f.name == "CyriBex.TextField"
                && f.transform.parent.parent.parent == menu.m_characterSelectScreen.transform).text = "Zora";
            Play.Frames();
            Click("Create");
            Click("Zora");
            string screen = Play.Screen();
            // Any file under the saves folder whose name starts with the lower-case character name
            // counts as saved.
            bool saved = Directory.GetFiles(Play.Saves, "zora.*", SearchOption.AllDirectories).Length > 0;
            // The picker takes a player's first clicks: New world; the Join tab behind the licence, declined, then
            // accepted; Add server.
            bool newWorld = Host.Host.Click("New world") && Play.Screen().Contains("Title: New world") && Host.Host.Click("Cancel");
            // Declining must leave EulaAccepted false in the platform prefs.
            bool declined = Host.Host.Click("Join game") && Host.Host.Click("Decline") && !PlatformPrefs.GetBool("EulaAccepted", false);
            bool addServer = Host.Host.Click("Join game") && Host.Host.Click("Accept") && Host.Host.Click("Add server")
                && Play.Screen().Contains("Title: Add server") && Host.Host.Click("Cancel") && Host.Host.Click("Worlds");
            // Zora played in Testworld is the pair the next start picks; removed, the pick follows the game's.
            Host.Host.Click("Enter world");
            Play.Frames(20);
            string played = Player.m_localPlayer?.GetHoverName();
            menu = Play.Title();
            // The start-selection file is read after playing and before the character is removed.
            string remembered = File.ReadAllText(Path.Combine(Play.Config, "cyribex.start-selection.json"));
            Click("Start game");
            // OnCharacterRemove opens the confirmation, and the Remove click confirms it.
            menu.OnCharacterRemove();
            Click("Remove");
            // With the remembered character gone, the selection is whatever profile index the game
            // now holds, and the world is entered with it.
            string picked = menu.m_profiles[menu.m_profileIndex].GetName();
            Host.Host.Click("Enter world");
            Play.Frames(20);
            Assert.True(saved);
            Assert.True(newWorld && declined && addServer);
            Assert.Contains("Name: Zora", screen);
            Assert.Contains("Label: Testworld", screen);
            Assert.DoesNotContain("Title: New character", screen);
            Assert.Equal("Zora", played);
            Assert.Contains("\"World\":{\"File\":\"Testworld\"", remembered);
            Assert.Contains("\"Character\":{\"File\":\"zora\"", remembered);
            Assert.NotEqual("Zora", picked);
            Assert.Equal(picked, Player.m_localPlayer?.GetHoverName());
        }

        [Fact]
        public void CompendiumListsAPickedUpItem()
        {
            Inventory bag = Play.World().GetInventory();
            bag.AddItem("Wood", 5, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false);
            Play.Frames();
            CompendiumHost.Open(null);
            Play.Frames();
            Click("Items");
            // Sixty frames run before the screen is read.
            Play.Frames(60);
            string screen = Play.Screen();
            CompendiumHost.Close();
            InventoryGui.instance.Hide();
            bag.RemoveItem("$item_wood", 5);
            Play.Frames();
            Assert.Contains("Label: Wood", screen);
            Assert.DoesNotContain("Title: Compendium", Play.Screen());
        }

        [Fact]
        public void CursorFollowsItsSizeSettingAndGoesOff()
        {
            Play.Title();
            Play.Frames();
            // A cursor without a texture counts as 0 wide.
            int shown = Cursor.texture != null ? Cursor.texture.width : 0;
            Set("core.cursor_size", "64");
            int larger = Cursor.texture.width;
            Set("core.cursor", "false");
            bool off = Cursor.texture == null;
            Set("core.cursor", "true");
            Set("core.cursor_size", "32");
            // CursorRules.Pixels turns a size setting into a pixel width for the current screen
            // height, so the expected widths follow the screen.
            Assert.Equal(CursorRules.Pixels(32f, Screen.height), shown);
            Assert.Equal(CursorRules.Pixels(64f, Screen.height), larger);
            Assert.True(off);
        }

        [Fact]
        public void LoadingScreenShowsTheWorldAndTheFolderPicture()
        {
            Play.World();
            string folder = Path.Combine(Play.Config, "CyriBex", "loading");
            Directory.CreateDirectory(folder);
            // The embedded portrait is copied into the loading folder as a picture the loading
            // screen can show.
            using (Stream art = typeof(CorePlugin).Assembly.GetManifestResourceStream("CyriBex.Art.viking-portrait.png"))
            using (Stream file = File.Create(Path.Combine(folder, "camp.png")))
                art.CopyTo(file);
            string screen = "";
            var pictures = new List<int>();
            // The world is loaded twice, and the picture width is recorded each time; the assert
            // expects 256 in at least one of them.
            for (int load = 0; load < 2; load++)
            {
                FejdStartup menu = Play.Title();
                menu.ShowCharacterSelection();
                Play.Frames();
                menu.OnCharacterStart();
                Play.Frames();
                menu.OnWorldStart();
                Play.Frames();
                screen = Play.Screen();
                RawImage picture = Object.FindObjectsOfType<RawImage>(true).First(r => r.name == "Picture");
                // A disabled picture counts as 0, so it cannot match the expected width.
                pictures.Add(picture.enabled ? picture.texture.width : 0);
                Play.Frames(20);
            }
            Directory.Delete(folder, true);
            Assert.Contains("Title: Testworld", screen);
            Assert.Contains("Loading: Loading world", screen);
            Assert.Contains(256, pictures);
            Assert.NotNull(Player.m_localPlayer);
            Assert.DoesNotContain("CyriBex.LoadingShade", Play.Screen());
        }

        [Fact]
        public void CampfireSeatsTheCharacterWithItsName()
        {
            Play.World();
            FejdStartup menu = Play.Title();
            menu.ShowCharacterSelection();
            Play.Frames(5);
            string screen = Play.Screen();
            // A player counts as seated when its position equals a chair's attach point exactly.
            bool seated = Object.FindObjectsOfType<Player>().Any(p => Object.FindObjectsOfType<Chair>().Any(c => c.m_attachPoint.position == p.transform.position));
            menu.OnCharacterNew();
            menu.m_csNewCharacterName.text = "Second";
            menu.OnNewCharacterDone(false);
            Play.Frames(5);
            // The name picks its character; the session's first mouse press only starts the press count.
            Assert.True(CyriBex.Host.Host.Click("CyriBex.CampNames > Tester") && CyriBex.Host.Host.Click("CyriBex.CampNames > Tester"));
            Assert.Equal("Tester", menu.m_profiles[menu.m_profileIndex].GetName());
            // Going back from character selection must remove the name labels from the screen.
            menu.OnSelelectCharacterBack();
            Play.Frames();
            Assert.Contains("CyriBex.CampNames", screen);
            Assert.Contains("Text: Tester", screen);
            Assert.True(seated);
            Assert.DoesNotContain("CyriBex.CampNames", Play.Screen());
        }
    }
}
