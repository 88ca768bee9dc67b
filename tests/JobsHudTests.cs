/*
 * Checks the HUD in a running world by changing game state through the game's own objects,
 * advancing frames, and reading the printed screen tree, which Under cuts down to one node's
 * subtree. Settings are flipped with Set, and items are placed with Give at exact grid cells.
 * Tests share the world, so each ends by undoing the health, items, effects, pins and settings it
 * changed. Several cases act as a sibling plug-in, adding dock, map-side and effect rows through
 * the public HUD calls and removing them afterwards.
 */
using System.Linq;
using CyriBex.Core;
using UnityEngine;
using Xunit;

namespace CyriBex.Tests
{
    /// <summary>Jobs 26-37: the HUD, driven in a world as a player or a sibling plug-in would.</summary>
    public class JobsHudTests
    {
        private static void Set(string id, string value)
        {
            // Settings are addressed by id under "core.". A refused value fails with the reason
            // the call gave, and two frames let the HUD react.
            Assert.True(CyriBex.Core.Settings.Find("core." + id).TrySetLocal(value, out string error), error);
            Play.Frames(2);
        }

        /// <summary>
        /// Places a stack of the prefab at cell (x, y) and returns the item, which the tests then
        /// eat, equip or count.
        /// </summary>
        private static ItemDrop.ItemData Give(Player p, string prefab, int stack, int x, int y) =>
            p.GetInventory().AddItem(prefab, stack, 1, 0, 0, "", new Vector2i(x, y), false);

        /// <summary>The printed subtree under the first node of that name (its deeper-indented lines).</summary>
        private static string Under(string screen, string node)
        {
            string[] lines = screen.Split('\n');
            // The node line matches either exactly or as "name: value". For "  Food0\n    Time:
            // 50s\n  Food1", Food0 sits at depth 2, and the result is "    Time: 50s", stopping at
            // Food1's equal depth; a missing node gives an empty string.
            int at = System.Array.FindIndex(lines, l => l.Trim() == node || l.TrimStart().StartsWith(node + ": "));
            if (at < 0) return "";
            int depth = lines[at].Length - lines[at].TrimStart().Length;
            return string.Join("\n", lines.Skip(at + 1).TakeWhile(l => l.Length - l.TrimStart().Length > depth));
        }

        [Fact]
        public void HudShellShowsVitalsStripsGearAndCarryAndOffRollsBack()
        {
            Player p = Play.World();
            p.UnequipAllItems();
            p.GetInventory().RemoveAll();
            // 60 slash damage from full health leaves 40, printed as 40 / 100.
            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 60f } });
            // Meat (20 min), raspberries (10 min) and a mead (5 min), each eaten so that all end within a minute.
            p.EatFood(Give(p, "CookedMeat", 1, 0, 2));
            // With steps of 600, 300 and 249.5 s, meat (1200 s) eaten at 0, raspberries (600 s)
            // eaten at 600 and mead (300 s) eaten at 900 all end at 1200, about 50 s after 1149.5.
            Play.Frames(1, 600f);
            p.EatFood(Give(p, "Raspberry", 1, 1, 2));
            Play.Frames(1, 300f);
            p.EatFood(Give(p, "MeadHealthMinor", 2, 2, 2));
            Play.Frames(1, 249.5f);
            Give(p, "Wood", 10, 2, 1);
            ItemDrop.ItemData sword = Give(p, "SwordIron", 1, 3, 0);
            p.EquipItem(sword);
            // The equipped sword is worn down to a fifth of its maximum durability before the HUD
            // is read.
            sword.m_durability = sword.GetMaxDurability() * 0.2f;
            StatusEffect rested = ScriptableObject.CreateInstance<StatusEffect>();
            rested.name = rested.m_name = "Rested";
            rested.m_ttl = 300f;
            p.GetSEMan().AddStatusEffect(rested);
            Play.Frames(70);
            string screen = Play.Screen();
            Assert.Contains("Num: 40 / 100", screen);
            // All three strips show 50s together; after another 60 frames they show 49s.
            foreach (string strip in new[] { "Food0", "Food1", "Mead0" }) Assert.Contains("Time: 50s", Under(screen, strip));
            Assert.Contains("CyriBex.WornNum: 4", Under(screen, "HotKeyBar"));
            Assert.Contains("Weight: 22.5/300", screen);
            Assert.Contains("Name: Iron sword", screen);
            Assert.Contains("Num: 8", screen);
            Assert.Contains("CyriBex.MapBase", screen);
            Assert.Contains("Line0: Meadows", Under(screen, "core.status"));
            Assert.Contains("CyriBex.Slot", Under(screen, "Rested"));
            Play.Frames(60);
            foreach (string strip in new[] { "Food0", "Food1", "Mead0" }) Assert.Contains("Time: 49s", Under(Play.Screen(), strip));

            // With the HUD off, its objects are gone, and the health bar root is back under the
            // game's HUD root.
            Set("hud", "false");
            screen = Play.Screen();
            Assert.DoesNotContain("CyriBex.Hud", screen);
            Assert.DoesNotContain("CyriBex.MapBase", screen);
            Assert.DoesNotContain("CyriBex.WornNum", screen);
            Assert.Equal(Hud.instance.m_rootObject.transform, Hud.instance.m_healthBarRoot.parent.parent);
            Set("hud", "true");
            // Resets gear, items, foods, effects and health for the tests that follow.
            p.UnequipAllItems();
            p.GetInventory().RemoveAll();
            p.m_foods.Clear();
            p.GetSEMan().GetStatusEffects().Clear();
            p.SetHealth(100f);
        }
    
        [Fact]
        public void CompassShowsPinsAndDeathPinGoesWithTheGrave()
        {
            Player p = Play.World();
            Minimap map = Minimap.instance;
            // A pin 120 units ahead on the z axis shows that distance on the compass.
            map.AddPin(p.transform.position + new Vector3(0f, 0f, 120f), Minimap.PinType.Icon0, "Camp", true, false);
            Give(p, "Wood", 10, 0, 1);
            Play.Frames(20);
            Assert.Contains("120", Play.Screen());
            Character eikthyr = new GameObject("Eikthyr").AddComponent<Character>(), elder = new GameObject("Elder").AddComponent<Character>();
            eikthyr.m_boss = elder.m_boss = true;
            EnemyHud.instance.ShowHud(eikthyr);
            EnemyHud.instance.ShowHud(elder);
            Play.Frames(2);
            // The two boss bars are sorted highest first; the top one must sit above the other and
            // still below the compass.
            float[] bars = EnemyHud.instance.m_huds.Values.Select(h => h.m_gui.transform.position.y).OrderByDescending(y => y).ToArray();
            Assert.True(bars[0] > bars[1] && bars[0] < Hud.instance.m_rootObject.transform.Find("CyriBex.Hud/CyriBex.Compass").position.y);
            Object.Destroy(eikthyr.gameObject);
            Object.Destroy(elder.gameObject);

            int wood = p.GetInventory().CountItems("$item_wood"), day = EnvMan.instance.GetDay();
            p.transform.position += new Vector3(6f, 0f, 8f);   // away from the spot where other tests die
            // 500 slash damage kills the player. After 700 frames the grave holds all the wood,
            // and the player is alive with an empty inventory.
            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 500f } });
            Play.Frames(700);
            TombStone[] graves = Object.FindObjectsOfType<TombStone>();
            Assert.Contains(graves, grave => grave.m_container.GetInventory().CountItems("$item_wood") == wood);
            Assert.False(Player.m_localPlayer.IsDead());
            Assert.Empty(Player.m_localPlayer.GetInventory().GetAllItems());
            Set("compass_pin_names", "true");
            // With pin names on, the death pin's row reads "Day" followed by the day of death.
            Assert.Contains("Name: Day " + day, Under(Play.Screen(), "PinRow"));
            Set("compass_pin_names", "false");
            // Emptying the graves removes the death pin within three frames.
            foreach (TombStone grave in graves) grave.m_container.GetInventory().RemoveAll();
            Play.Frames(3);
            Assert.DoesNotContain(map.m_pins, pin => pin.m_type == Minimap.PinType.Death);
            // Clears the remaining pins, Camp included.
            map.m_pins.Clear();

            // With the band off and nothing under it, a sibling's content still brings the compass back.
            Set("compass", "false");
            // A content height of 40 is enough to bring the compass back with ContentGlass;
            // setting 0 and turning the band back on restores the default.
            HudParts.CompassContentHeight = 40f;
            Play.Frames(2);
            Assert.Contains("ContentGlass", Under(Play.Screen(), "CyriBex.Compass"));
            HudParts.CompassContentHeight = 0f;
            Set("compass", "true");
        }
    
        [Fact]
        public void SiblingWidgetsShowInTheDockMapSideAndEffectRail()
        {
            Play.World();
            EnvMan.instance.m_environments.Add(new EnvSetup { m_name = "ThunderStorm" });
            EnvMan.instance.SetForceEnvironment("ThunderStorm");
            WeatherDisplayData weather = WeatherDisplay.Read();
            HudDock.Register(DockZone.Right, "sibling.fish", "Fish", content => CyriBex.UI.Text.Create(content, "Count", "Fish caught: 7"));
            // The first side line is weather.Name, which prints the forced "ThunderStorm"
            // environment as "Thunderstorm".
            HudMapSide.Set(null, new[] { new HudSideLine(weather.Name, HudEffectTone.Harmful, true), new HudSideLine("Clears in 2m", HudEffectTone.Dim, false) }, weather.Environment);
            HudEffectRows.Set("sibling.blessed", "Blessed", null, "1:30", HudEffectTone.Ready);
            Play.Frames(5);
            string screen = Play.Screen();
            Assert.Contains("Count: Fish caught: 7", Under(screen, "Right"));
            Assert.Contains("Line0: Thunderstorm", Under(screen, "CyriBex.MapSide"));
            Assert.Contains("Line1: Clears in 2m", Under(screen, "CyriBex.MapSide"));
            Assert.Contains("Name: Blessed", Under(screen, "CyriBex.Effect.sibling.blessed"));
            Assert.Contains("TimeText: 1:30", Under(screen, "CyriBex.Effect.sibling.blessed"));
            // After the dock widget, map side and effect row are removed and the forced weather is
            // cleared, the fish text is gone.
            HudDock.Unregister("sibling.fish");
            HudMapSide.Clear();
            HudEffectRows.Remove("sibling.blessed");
            EnvMan.instance.SetForceEnvironment("");
            Play.Frames(2);
            Assert.DoesNotContain("Fish caught", Play.Screen());
        }
    
        [Fact]
        public void PickupFeedShowsPickedUpItems()
        {
            Player p = Play.World();
            ItemDrop drop = ItemDrop.DropItem(ObjectDB.instance.GetItemPrefab("Resin").GetComponent<ItemDrop>().m_itemData.Clone(), 5, p.transform.position, Quaternion.identity);
            Assert.True(p.Pickup(drop.gameObject));
            Play.Frames(3);
            string feed = Under(Play.Screen(), "CyriBex.Pickups");
            Assert.Contains("Text: Resin", feed);
            Assert.Contains("Amount: +5", feed);
            // The pickup appears in the feed with +5 and not in the game's message text.
            Assert.DoesNotContain("Resin", MessageHud.instance.m_messageText.text);
        }
    
        [Fact]
        public void ScreenEdgesWarnOnLowHealthAndFlashWhenEitrEmpties()
        {
            Player p = Play.World();
            Transform edges = Hud.instance.m_rootObject.transform.Find("CyriBex.Hud/CyriBex.Feedback");
            CanvasRenderer health = edges.Find("Health").GetComponent<CanvasRenderer>(), eitr = edges.Find("Eitr").GetComponent<CanvasRenderer>();
            Play.Frames(2);
            // Full health leaves the edge invisible. 20 health shows the warning; eitr at 30 of 40
            // does not flash, but eitr at 0 does.
            Assert.Equal(0f, health.GetInheritedAlpha());
            p.SetHealth(20f);
            p.m_maxEitr = 40f;
            p.m_eitr = 30f;
            Play.Frames(2);
            Assert.True(health.GetInheritedAlpha() > 0f);
            Assert.Equal(0f, eitr.GetInheritedAlpha());
            p.m_eitr = 0f;
            Play.Frames(2);
            Assert.True(eitr.GetInheritedAlpha() > 0f);
            p.SetHealth(100f);
            p.m_maxEitr = 0f;
            // 60 frames after health returns to 100 and maximum eitr to 0, both edges have faded
            // to zero.
            Play.Frames(60);
            Assert.Equal(0f, health.GetInheritedAlpha());
            Assert.Equal(0f, eitr.GetInheritedAlpha());
        }
    
        static string Opened() { var t = typeof(Theme).Assembly.GetType("CyriBex.Core.HudChat"); var v = t.GetField("Visibility", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null); return v.GetType().GetField("_opened", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(v) + "/" + Chat.instance.HasFocus() + "; "; }
        [Fact]
        public void ConsoleAndChatArePaintedLikeTheHud()
        {
            Play.World();
            Play.Press(UnityEngine.InputSystem.Key.F5);
            // F5 opens the console painted with the terminal panel, and the second F5 closes it.
            Assert.Contains("CyriBex.TerminalPanel", Under(Play.Screen(), "Console"));
            Play.Press(UnityEngine.InputSystem.Key.F5);
            Chat.instance.AddString("<color=orange>Ragnar</color>: <color=#FFFFFFFF>Over here</color>");
            Play.Frames(2);
            Assert.Contains("CyriBex.TerminalPanel", Under(Play.Screen(), "Chat"));
            // The name's orange is replaced by the theme accent.
            Assert.Contains("<color=" + Theme.AccentHex + ">Ragnar", Chat.instance.m_output.text);
            Assert.DoesNotContain("orange", Chat.instance.m_output.text);
            // Clearing the buffer and updating leaves the chat empty for later tests.
            Chat.instance.m_chatBuffer.Clear();
            Chat.instance.UpdateChat();
        }
    
        [Fact]
        public void HudGivesWayToTheMapAndToACoveringWindow()
        {
            Play.World();
            CanvasGroup gear = Hud.instance.m_rootObject.transform.Find("CyriBex.Hud/CyriBex.Gear").GetComponent<CanvasGroup>();
            CanvasGroup minimap = Minimap.instance.m_smallRoot.GetComponent<CanvasGroup>();
            Play.Press(UnityEngine.InputSystem.Key.M);
            Assert.True(Minimap.IsOpen());
            // The open map hides the gear group, and closing it shows the group again.
            Assert.Equal(0f, gear.alpha);
            Play.Press(UnityEngine.InputSystem.Key.M);
            Assert.Equal(1f, gear.alpha);

            var bag = new GameObject("SiblingBag", typeof(RectTransform));
            bag.transform.SetParent(InventoryGui.instance.transform, false);
            // A sibling window registered as covering the right side hides the minimap while the
            // inventory is open, but leaves the gear shown; registering null with None removes it.
            MapHide.CoverInventoryWindow("sibling.bag", bag, HudRegion.Right);
            Play.Press(UnityEngine.InputSystem.Key.Tab);
            Assert.True(InventoryGui.IsVisible());
            Assert.Equal(0f, minimap.alpha);
            Assert.Equal(1f, gear.alpha);
            Play.Press(UnityEngine.InputSystem.Key.Tab);
            Assert.False(InventoryGui.IsVisible());
            Assert.Equal(1f, minimap.alpha);
            MapHide.CoverInventoryWindow("sibling.bag", null, HudRegion.None);
            Object.Destroy(bag);
        }
    
        [Fact]
        public void DeathCardShowsTheCauseAndRecentHitsAndASlowRespawnIsLogged()
        {
            Player p = Play.World();
            int mark = Play.Mark();
            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_fire = 30f }, m_hitType = HitData.HitType.Burning });
            p.Damage(new HitData { m_damage = new HitData.DamageTypes { m_blunt = 500f }, m_hitType = HitData.HitType.Fall });
            Play.Frames(2);
            string card = Under(Play.Screen(), "CyriBex.DeathCard");
            Assert.Contains("Title: You died", card);
            Assert.Contains("Hit: Burning · Fire 30", card);
            // The fall is listed as Blunt 70 although 500 was dealt, and 30 + 70 = 100.
            Assert.Contains("Hit: Fall · Blunt 70", card);
            // Respawn is held for 40 s. After 60 × 32 frames the wait has been logged at its 30 s
            // mark, and after 60 × 10 more the player is alive and the card is gone.
            Game.instance.RequestRespawn(40f);
            Play.Frames(60 * 32);
            Assert.Contains(Play.LogSince(mark), line => line.Contains("Respawn has waited 30 s for"));
            Play.Frames(60 * 10);
            Assert.False(Player.m_localPlayer.IsDead());
            Assert.DoesNotContain("CyriBex.DeathCard", Play.Screen());
        }
    
        [Fact]
        public void SiblingHitsBlindAndSilenceThePlayerAndDeafenACreatureForAWhile()
        {
            Player p = Play.World();
            Character greyling = new GameObject("Greyling", typeof(ZNetView), typeof(BaseAI)).AddComponent<Character>();
            var blinding = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f } };
            // OnHit attaches the affliction to the hit before Damage applies it.
            Afflictions.OnHit(blinding, AfflictionKind.Blinded, 1f, greyling);
            p.Damage(blinding);
            var silencing = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f } };
            Afflictions.OnHit(silencing, AfflictionKind.Silenced, 1f, greyling);
            p.Damage(silencing);
            Play.Frames(30);
            Assert.Contains("AfflictionBlindness", Play.Screen());
            Assert.Contains("Name: Blinded", Under(Play.Screen(), "StatusEffects"));
            // Silenced blocks the guardian power and shows "Silenced" in the centre.
            Assert.False(p.StartGuardianPower());
            Assert.Equal("Silenced", MessageHud.instance.m_messageCenterText.text);

            // Effects are stopped before the list is cleared, and the blindness overlay is gone 30
            // frames later.
            foreach (StatusEffect effect in p.GetSEMan().GetStatusEffects()) effect.Stop();
            p.GetSEMan().GetStatusEffects().Clear();
            p.SetHealth(100f);
            Play.Frames(30);
            Assert.DoesNotContain("AfflictionBlindness", Play.Screen());

            var hushing = new HitData { m_damage = new HitData.DamageTypes { m_blunt = 5f } };
            Afflictions.OnHit(hushing, AfflictionKind.Hushed, 1f, p);
            greyling.Damage(hushing);
            Play.Frames(2);
            // Hushed deafens the greyling at once, and 60 × 5 frames later its hearing is back at
            // 9999.
            Assert.Equal(0f, greyling.m_baseAI.m_hearRange);
            Play.Frames(60 * 5);
            Assert.Equal(9999f, greyling.m_baseAI.m_hearRange);
            greyling.m_nview.Destroy();
        }
    
        [Fact]
        public void MapDataFastPathSavesTheSameBytesAsTheGame()
        {
            Play.World();
            Minimap map = Minimap.instance;
            map.Explore(10, 20);
            Minimap.PinData pin = map.AddPin(new Vector3(5f, 0f, 7f), Minimap.PinType.Icon2, "Ore", true, false);
            Game.instance.SavePlayerProfile(false);
            // The saved bytes equal those from MapData.Vanilla, and the log reports a match with
            // no mismatch or switch-off line.
            Assert.Equal(MapData.Vanilla(map), map.m_savedMapData);
            Assert.Contains(Play.LogSince(0), line => line.Contains("map data bulk copy matches vanilla"));
            Assert.DoesNotContain(Play.LogSince(0), line => line.Contains("map data bulk copy differs") || line.Contains("map data bulk copy off"));
            map.RemovePin(pin);
        }
    
        [Fact]
        public void BuildCostCardTintsTheRequirementTiles()
        {
            Player p = Play.World();
            p.GetInventory().RemoveAll();
            Give(p, "Resin", 5, 0, 1);
            Piece chest = ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>();
            Transform prefabs = chest.transform.parent;
            // The chest needs 10 wood and 2 resin, while the player holds 5 resin and no wood, so
            // only the wood amount is tinted bad.
            chest.m_resources = new[]
            {
                new Piece.Requirement { m_resItem = prefabs.Find("Wood").GetComponent<ItemDrop>(), m_amount = 10 },
                new Piece.Requirement { m_resItem = prefabs.Find("Resin").GetComponent<ItemDrop>(), m_amount = 2 },
            };
            PieceTable table = new GameObject("Pieces").AddComponent<PieceTable>();
            table.m_pieces.Add(chest.gameObject);
            p.SetPlaceMode(table);
            Hud.instance.m_buildUi.OpenBuildMenu();
            Play.Frames(2);
            Transform wood = Hud.instance.m_requirementItems[0].transform, resin = Hud.instance.m_requirementItems[1].transform;
            Assert.NotNull(wood.Find("CyriBex.CostTile"));
            Assert.Equal((Color)Theme.Bad, wood.Find("res_amount").GetComponent<TMPro.TMP_Text>().color);
            Assert.Equal((Color)Theme.Text, resin.Find("res_amount").GetComponent<TMPro.TMP_Text>().color);
            Assert.Contains("CyriBex.PieceName: Wood chest", Under(Play.Screen(), "requirements"));
            // Leaving place mode and hiding the build UI takes the piece name off screen; the
            // resources and table are then removed.
            p.SetPlaceMode(null);
            Hud.instance.m_pieceSelectionVisible = false;
            Hud.instance.m_buildUi.gameObject.SetActive(false);
            Play.Frames(2);
            Assert.DoesNotContain("Wood chest", Play.Screen());
            chest.m_resources = new Piece.Requirement[0];
            Object.Destroy(table.gameObject);
            p.GetInventory().RemoveAll();
        }
    
        [Fact]
        public void PinTeleportLandsOnTheGroundOnceTheAreaIsLoaded()
        {
            Player p = Play.World();
            Vector3 home = p.transform.position;
            // The requested height of 100 is not used: the player lands at 47.5 + 2 here, and at
            // water level + 2 at the far spot.
            Assert.True(PinTeleport.TryGo(p, new Vector3(30f, 100f, 40f)));
            Play.Frames(5);
            Assert.False(p.IsTeleporting());
            Assert.Equal(new Vector3(30f, 47.5f + 2f, 40f), p.transform.position);
            Assert.True(PinTeleport.TryGo(p, new Vector3(600f, 100f, 800f)));
            Play.Frames(5);
            Assert.Equal(new Vector3(600f, ZoneSystem.instance.m_waterLevel + 2f, 800f), p.transform.position);
            p.TeleportTo(home, p.transform.rotation, true);
            Play.Frames(5);
        }
    }
}
