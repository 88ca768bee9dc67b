/*
 * Runs xUnit facts against a live game to check the framework's behaviour for items, inventories,
 * chests and saves. Most facts open a world with Play.World, act on the running ObjectDB,
 * ZNetScene, ZDOMan and player, and then undo what they changed so later facts start from the same
 * state. The helpers Item, Relic and Chest build item data from registered prefabs, define a
 * runtime prefab and wait for it, and place wood chests. Two nested plugins act as sibling mods:
 * one patches ObjectDB to add an item, and the other is copied into separate host processes that
 * run a server and a client. Switches and hooks that a fact turns on are turned off again in
 * finally blocks or in the fact's last lines.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using CyriBex.Core;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Debug = UnityEngine.Debug;

namespace CyriBex.Tests
{
    /// <summary>Jobs 15-25: items, inventory, containers, saves.</summary>
    public class JobsItemsTests
    {
        /// <summary>
        /// Defines MW_JobsRelic as a clone of Resin and waits two frames so that RuntimePrefabs has
        /// registered it, as the first fact checks, before Item looks the name up in ObjectDB.
        /// </summary>
        private static ItemDrop.ItemData Relic(int stack)
        {
            RuntimePrefabs.Define("MW_JobsRelic", holder => RuntimePrefabs.Clone(ObjectDB.instance.GetItemPrefab("Resin"), holder));
            Play.Frames(2);
            return Item("MW_JobsRelic", stack);
        }

        /// <summary>
        /// Works on a clone of the prefab's item data, so setting the stack or custom data leaves
        /// the prefab's own ItemDrop unchanged. An unregistered name makes GetItemPrefab return
        /// null and the first line fail, so runtime prefabs must be defined first.
        /// </summary>
        private static ItemDrop.ItemData Item(string prefab, int stack = 1)
        {
            ItemDrop.ItemData item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            // Set because the cloned data is what later code reads m_dropPrefab.name from, for
            // example Items when it formats "name xstack".
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            item.m_stack = stack;
            return item;
        }

        [Fact]
        public void RuntimePrefabIsBuiltFromADonorAndRegisteredWithTheGame()
        {
            Play.World();
            GameObject donor = ObjectDB.instance.GetItemPrefab("SwordIron");
            RuntimePrefabs.Define("MW_JobsBlade", holder => RuntimePrefabs.Clone(donor, holder));
            // The two frames give the definition time to reach both ObjectDB and ZNetScene, which
            // the next asserts require.
            Play.Frames(2);
            GameObject blade = RuntimePrefabs.Get("MW_JobsBlade");
            Assert.NotNull(blade);
            Assert.Same(blade, ObjectDB.instance.GetItemPrefab("MW_JobsBlade"));
            Assert.Same(blade, ZNetScene.instance.GetPrefab("MW_JobsBlade"));
            // Renaming the clone's shared data while the donor keeps $item_sword_iron shows that
            // the clone has its own shared data and does not share the donor's.
            blade.GetComponent<ItemDrop>().m_itemData.m_shared.m_name = "$jobs_blade";
            Assert.Equal("$item_sword_iron", donor.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
        }

        [Fact]
        public void ScopedPrefabsGoWhenTheScopeIsDisposedAndTheWorldCloses()
        {
            Play.World();
            RuntimePrefabScope scope = RuntimePrefabs.CreateScope("jobs");
            scope.Define("MW_JobsScoped", holder => RuntimePrefabs.Clone(ObjectDB.instance.GetItemPrefab("Wood"), holder));
            Play.Frames(2);
            Assert.NotNull(ObjectDB.instance.GetItemPrefab("MW_JobsScoped"));
            // Disposing the scope does not drop the definition at once: it stays Defined until the
            // world closes, and once the world is reopened the prefab is no longer registered.
            scope.Dispose();
            Assert.True(RuntimePrefabs.Defined("MW_JobsScoped"));
            Play.Title();
            Assert.False(RuntimePrefabs.Defined("MW_JobsScoped"));
            Play.World();
            Assert.Null(ObjectDB.instance.GetItemPrefab("MW_JobsScoped"));
        }

        [Fact]
        public void ObjectWhosePrefabNoModuleSuppliesIsTriedOncePerScene()
        {
            Play.World();
            var missing = new List<string>();
            Debug.logged += Log;
            // The prefab hash names no prefab. Over five frames the scene could try to spawn it
            // again and again, but the fact allows exactly one "Missing prefab" log.
            ZDO orphan = ZDOMan.instance.CreateNewZDO(Vector3.zero, "MW_JobsGone".GetStableHashCode());
            Play.Frames(5);
            // Unhooked before the assert so that no later log can land in the list. The orphan is
            // then destroyed so it does not outlive the fact.
            Debug.logged -= Log;
            ZDOMan.instance.DestroyZDO(orphan);
            Assert.Single(missing);

            // A local function is used so that the same method group can be both added and
            // removed; a lambda written twice would make a second delegate that -= could not
            // match.
            void Log(LogType type, string text) { if (text.StartsWith("Missing prefab")) missing.Add(text); }
        }

        [Fact]
        public void VanillaCatalogHoldsTheWorldsStackLimitsAndFireArrowRecipe()
        {
            Play.World();
            // Holds the values that the loaded world supplies: Wood's stack maximum, and the fire
            // recipe's output count and Resin amount.
            Assert.Equal(50, VanillaItemCatalog.Maxima["Wood"]);
            Assert.Equal(20, VanillaItemCatalog.FireOutput);
            Assert.Equal(8, VanillaItemCatalog.FireMaterials["Resin"]);
        }

        [Fact]
        public void IconRequestHandsTheCallerItsSpriteOnceThePrefabExists()
        {
            Play.World();
            Sprite donor = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.GetIcon();
            var ready = new List<Sprite>();
            // While no prefab has the name, Request returns the fallback sprite at once and holds
            // the callback back. The three frames that follow prove the callback does not fire
            // early.
            Assert.Same(donor, IconBake.Request("MW_JobsIcon", 64, donor, ready.Add));
            Play.Frames(3);
            Assert.Empty(ready);
            RuntimePrefabs.Define("MW_JobsIcon", holder => RuntimePrefabs.Clone(ObjectDB.instance.GetItemPrefab("Hammer"), holder));
            Play.Frames(3);
            // After the Hammer clone is defined, the callback runs exactly once, and the array
            // equality also rules out a second call. The sprite is the donor's own, because the
            // clone keeps the Hammer icon.
            Assert.Equal(new[] { donor }, ready);
        }

        /// <summary>
        /// Stands for another mod that adds its own item. Its metadata name is what the tooltip
        /// fact expects to see.
        /// </summary>
        [BepInPlugin("jobs.items.sibling", "Sibling Armoury", "1.0.0")]
        public class SiblingPlugin : BaseUnityPlugin
        {
            /// <summary>
            /// The postfix runs each time an ObjectDB wakes, so it runs on every world load. The
            /// null check stops a second axe being added to a database that already has one.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
            private static void AddItems(ObjectDB __instance)
            {
                if (__instance.GetItemPrefab("MW_SiblingAxe") == null)
                {
                    GameObject axe = Object.Instantiate(__instance.GetItemPrefab("SwordIron"));
                    axe.name = "MW_SiblingAxe";
                    __instance.m_items.Add(axe);
                    // Rebuilds the lookup tables so that GetItemPrefab finds the axe that was just
                    // appended to m_items.
                    __instance.UpdateRegisters();
                }
            }
        }

        [Fact]
        public void TooltipOfAnItemAddedByAnotherPluginNamesThatPlugin()
        {
            Play.World();
            var sibling = new GameObject("Sibling").AddComponent<SiblingPlugin>();
            // Keeps the plugin object alive through the scene change that Play.Title causes.
            Object.DontDestroyOnLoad(sibling.gameObject);
            // The plugin was not loaded by the chainloader, so its info is added by hand for any
            // lookup of plugins by GUID to find it.
            Chainloader.PluginInfos[sibling.Info.Metadata.GUID] = sibling.Info;
            var harmony = new Harmony("jobs.items.sibling");
            // The ObjectDB that is already awake never ran the patch, which is why the fact goes
            // to the title screen and opens a new world before reading the axe.
            harmony.PatchAll(typeof(SiblingPlugin));
            try
            {
                Play.Title();
                Play.World();
                ItemDrop.ItemData axe = Item("MW_SiblingAxe");
                // The axe's tooltip must end with the adding plugin's name in a colour tag, and a
                // game item such as SwordIron must carry no such name.
                Assert.EndsWith(">Sibling Armoury</color>", axe.GetTooltip());
                Assert.DoesNotContain("Sibling Armoury", Item("SwordIron").GetTooltip());
            }
            finally
            {
                // Undoes the patch, the registry entry and the object in reverse order, even when
                // an assert fails.
                harmony.UnpatchSelf();
                Chainloader.PluginInfos.Remove(sibling.Info.Metadata.GUID);
                Object.Destroy(sibling.gameObject);
            }
        }

        [Fact]
        public void PackShownIsWrittenForEveryViewerAndNeverNativelyEquipped()
        {
            Player player = Play.World();
            string pack = PackRules.All[0].Prefab;
            var seen = new List<string>();
            PackWorn.Changed += (p, prefab) => seen.Add(prefab);
            // Set writes the prefab name to the player's ZDO under ZdoKey, where every viewer of
            // the player can read it, and raises Changed exactly once.
            PackWorn.Set(player, pack);
            Assert.Equal(pack, player.m_nview.GetZDO().GetString(PackWorn.ZdoKey, ""));
            Assert.Equal(new[] { pack }, seen);
            Assert.Equal(pack, PackWorn.Current(player));
            PackWorn.Set(player, null);
            // The default "x" shows that clearing writes an empty string and does not just leave
            // the key missing.
            Assert.Equal("", player.m_nview.GetZDO().GetString(PackWorn.ZdoKey, "x"));
            // The pack is defined as a cape clone so it can be an inventory item. Even so,
            // EquipItem must refuse it and leave m_equipped false.
            RuntimePrefabs.Define(pack, holder => RuntimePrefabs.Clone(ObjectDB.instance.GetItemPrefab("CapeDeerHide"), holder));
            Play.Frames(2);
            ItemDrop.ItemData worn = Item(pack);
            player.GetInventory().AddItem(worn);
            Assert.False(player.EquipItem(worn));
            Assert.False(worn.m_equipped);
            player.GetInventory().RemoveItem(worn);
        }

        [Fact]
        public void EquippingAPlainToolLeavesPlacementMode()
        {
            Player player = Play.World();
            ItemDrop.ItemData sword = Item("SwordIron");
            player.GetInventory().AddItem(sword);
            // An empty piece table is enough to put the player into placement mode; equipping a
            // sword, which is not a build tool, must end that mode.
            player.SetPlaceMode(new GameObject("Pieces").AddComponent<PieceTable>());
            Assert.True(player.EquipItem(sword));
            Assert.False(player.InPlaceMode());
            player.UnequipItem(sword);
            player.GetInventory().RemoveItem(sword);
        }

        [Fact]
        public void StacksWithDifferentItemDataDoNotMerge()
        {
            Player player = Play.World();
            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData marked = Item("Resin", 5);
            // The mark is the only difference between this stack and the next one. Without it the
            // two stacks of 5 Resin could merge into one.
            marked.m_customData["jobs.mark"] = "1";
            inventory.AddItem(marked);
            inventory.AddItem(Item("Resin", 5));
            // Filters by shared name so that other items the player carries do not change the
            // count.
            List<ItemDrop.ItemData> resin = inventory.GetAllItems().Where(i => i.m_shared.m_name == "$item_resin").ToList();
            Assert.Equal(2, resin.Count);
            foreach (ItemDrop.ItemData item in resin) inventory.RemoveItem(item);
        }

        [Fact]
        public void WorldSaveCopiesExtraDataOfSavedObjectsOnly()
        {
            Play.World();
            Setting setting = CyriBex.Core.Settings.Find("core.saved_objects_extra_data");
            // TrySetLocal returns true only when the value is accepted, and ResetLocal at the end
            // restores the previous value.
            Assert.True(setting.TrySetLocal("true", out _));
            ZDO kept = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            // Only this object is persistent. The other one, with the same float key, shows what
            // happens to objects the world does not keep.
            kept.Persistent = true;
            kept.Set("jobs.extra", 1f);
            ZDO passing = ZDOMan.instance.CreateNewZDO(Vector3.zero, 0);
            passing.Set("jobs.extra", 2f);
            // PrepareSave fills the ZDOExtraData save dictionaries, and only the persistent
            // object's float may appear there.
            ZDOMan.instance.PrepareSave();
            Assert.True(ZDOExtraData.s_saveFloats.ContainsKey(kept.m_uid));
            Assert.False(ZDOExtraData.s_saveFloats.ContainsKey(passing.m_uid));
            // Drops the prepared save data so that no pending save carries over into later facts.
            ZDOMan.instance.m_saveData = null;
            ZDOExtraData.ClearSave();
            ZDOMan.instance.DestroyZDO(kept);
            ZDOMan.instance.DestroyZDO(passing);
            setting.ResetLocal();
        }

        /// <summary>
        /// Returns the Container so callers can reach both its inventory and its m_nview.
        /// </summary>
        private static Container Chest(Vector3 at) =>
            Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), at, Quaternion.identity).GetComponent<Container>();

        [Fact]
        public void ChestLeftMarkedInUseNearThePlayerIsHealed()
        {
            Player player = Play.World();
            // IDs are kept instead of objects because Play.Restart reloads the world and replaces
            // every instance. FindInstance maps an ID back to the new chest.
            ZDOID far = Chest(player.transform.position + new Vector3(45f, 0f, 0f)).m_nview.GetZDO().m_uid;
            ZDOID near = Chest(player.transform.position + new Vector3(3f, 0f, 0f)).m_nview.GetZDO().m_uid;
            // Each chest is open in the window when the world is saved, so it comes back marked in use.
            foreach (ZDOID open in new[] { far, near })
            {
                InventoryGui.instance.Show(ZNetScene.instance.FindInstance(open).GetComponent<Container>());
                // Restarting while the chest is shown in the window saves it with its in-use flag
                // still set.
                Play.Restart();
            }
            // 360 frames give the healing time to run. The near chest, 3 units away, must be
            // cleared, and the far chest, 45 units away, must stay marked.
            Play.Frames(6 * 60);
            // The defaults are the opposite of the expected values, so a missing key fails the
            // assert rather than passing it.
            Assert.Equal(0, ZDOMan.instance.GetZDO(near).GetInt(ZDOVars.s_inUse, 1));
            Assert.Equal(1, ZDOMan.instance.GetZDO(far).GetInt(ZDOVars.s_inUse, 0));
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(near));
            ZNetScene.instance.Destroy(ZNetScene.instance.FindInstance(far));
        }

        /// <summary>
        /// Loads a saved items byte array into a scratch 8x4 inventory that has no owner. It
        /// returns "prefab xstack" strings in inventory order.
        /// </summary>
        private static List<string> Items(byte[] saved)
        {
            var inventory = new Inventory("saved", null, 8, 4);
            inventory.Load(new ZPackage(saved));
            return inventory.GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack).ToList();
        }

        [Fact]
        public void WorldSaveKeepsItemsOnlyThisSuiteKnowsOutOfTheChestList()
        {
            Player player = Play.World();
            Container chest = Chest(player.transform.position + new Vector3(2f, 0f, 2f));
            chest.GetInventory().AddItem(Relic(3));
            chest.GetInventory().AddItem(Item("Wood", 7));
            // Save writes the chest inventory into the live ZDO's items byte array before
            // PrepareSave copies that array for the world file.
            chest.Save();
            ZDOMan.instance.PrepareSave();
            // The copy in the save holds only Wood, while the live ZDO still holds both items. So
            // the world file's chest list never names the runtime relic.
            byte[] saved = ZDOExtraData.s_saveByteArrays[chest.m_nview.GetZDO().m_uid][ZDOVars.s_items];
            Assert.Equal(new[] { "Wood x7" }, Items(saved));
            Assert.Equal(new[] { "MW_JobsRelic x3", "Wood x7" }, Items(chest.m_nview.GetZDO().GetByteArray(ZDOVars.s_items)));
            // Checks that the byte arrays of other objects, here LocationProxy ones, still reach
            // the save data.
            Assert.Contains(ZDOMan.instance.m_objectsByID.Values, zdo => zdo.GetPrefab() == "LocationProxy".GetStableHashCode()
                && ZDOExtraData.s_saveByteArrays.ContainsKey(zdo.m_uid));
            ZDOMan.instance.m_saveData = null;
            ZDOExtraData.ClearSave();
            ZDOID id = chest.m_nview.GetZDO().m_uid;
            // After the restart the relic is back in the chest, so it was kept outside the chest
            // list and restored on load. The items are sorted because their load order is not
            // fixed.
            Play.Restart();
            chest = ZNetScene.instance.FindInstance(id).GetComponent<Container>();
            Assert.Equal(new[] { "MW_JobsRelic x3", "Wood x7" }, chest.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack).OrderBy(s => s));
            ZNetScene.instance.Destroy(chest.gameObject);
        }

        /// <summary>
        /// Stands for another mod that adds a fifth bag row. The layout hook sets the inventory
        /// height to the geometry's BagRows, and the live player is resized straight away so that
        /// an open world gets the row at once.
        /// </summary>
        private static void SiblingBag(bool on)
        {
            InventoryPersistence.InventoryEnabled = on;
            InventoryPersistence.PlayerGeometry = on ? (inventory, records) => new PlayerInventoryRules.Geometry(8, 4, 5) : null;
            InventoryPersistence.PlayerLayout = on ? (inventory, geometry) => inventory.m_height = geometry.BagRows : null;
            if (Player.m_localPlayer != null) Player.m_localPlayer.GetInventory().m_height = on ? 5 : 4;
        }

        [Fact]
        public void BagOverflowIsKeptInTheCharacterDataAndRestoredOnLoad()
        {
            Player player = Play.World();
            SiblingBag(true);
            try
            {
                // Cell (3,4) is in row index 4, the fifth row, which the native four-row grid does
                // not have.
                Assert.True(player.GetInventory().AddItem(Relic(6), new Vector2i(3, 4)));
                Game.instance.SavePlayerProfile(false);
                var data = new ZPackage(Game.instance.GetPlayerProfile().m_playerData);
                // Skips the int and four floats at the front of the player data to reach the
                // inventory block. A plain 8x5 load of that block must not contain the relic.
                data.ReadInt(); data.ReadSingle(); data.ReadSingle(); data.ReadSingle(); data.ReadSingle();
                var native = new Inventory("native", null, 8, 5);
                native.Load(data);
                Assert.DoesNotContain(native.GetAllItems(), i => i.m_dropPrefab.name == "MW_JobsRelic");
                Play.Title();
                player = Play.World();
                // After logging out and back in, the relic is in the same fifth-row cell with its
                // full stack of 6.
                ItemDrop.ItemData back = player.GetInventory().GetItemAt(3, 4);
                Assert.Equal("MW_JobsRelic x6", back?.m_dropPrefab.name + " x" + back?.m_stack);
                player.GetInventory().RemoveItem(back);
                // Saves again without the relic so the profile does not carry it into later facts.
                Game.instance.SavePlayerProfile(false);
            }
            finally { SiblingBag(false); }
        }

        [Fact]
        public void BagOverflowFollowsTheDeadPlayerIntoTheGrave()
        {
            Player player = Play.World();
            SiblingBag(true);
            try
            {
                // Puts the relic in the fifth row and then fills every empty cell of the 8x4
                // native grid with Stone. Each cell index maps to column cell % 8 and row cell /
                // 8, so cell 13 is (5,1). This leaves no native room for the relic.
                player.GetInventory().AddItem(Relic(4), new Vector2i(2, 4));
                for (int cell = 0; cell < 32; cell++)
                    if (player.GetInventory().GetItemAt(cell % 8, cell / 8) == null)
                        player.GetInventory().AddItem(Item("Stone"), new Vector2i(cell % 8, cell / 8));
                Game.instance.SavePlayerProfile(false);
                // Turns the bag row off but keeps persistence on, so the reloaded player has only
                // four rows. The relic can then only come back through the grave.
                SiblingBag(false);
                InventoryPersistence.InventoryEnabled = true;
                Play.Title();
                player = Play.World();
                player.OnDeath();
                Play.Frames(2);
                // Single requires exactly one tombstone owned by this player.
                TombStone grave = Object.FindObjectsOfType<TombStone>().Single(t => t.GetOwner() == player.GetPlayerID());
                Assert.Contains(grave.m_container.GetInventory().GetAllItems(), i => i.m_dropPrefab.name == "MW_JobsRelic" && i.m_stack == 4);
            }
            finally { SiblingBag(false); }
        }

        [Fact]
        public void KeptItemsStayInTheCharacterDataAcrossALogout()
        {
            Player player = Play.World();
            // Keep stores 9 Resin under the key in the character data, outside the inventory grid.
            Assert.True(InventoryPersistence.Keep(player, "kept:jobs.stash", Item("Resin", 9), 9));
            Play.Title();
            player = Play.World();
            InventoryPersistence.KeptItem kept = InventoryPersistence.Kept(player, "kept:jobs.stash").Single();
            Assert.Equal("Resin", kept.Item.m_dropPrefab.name);
            Assert.Equal(9, kept.Item.m_stack);
            // Retires the kept entry by its Id so later facts find the key empty.
            Assert.True(InventoryPersistence.Retire(player, "kept:jobs.stash", kept.Id, kept.Item.m_stack));
        }

        /// <summary>A sibling in this assembly (the hosts load it from their plug-in folder): on the server it places two
        /// chests of wood by the player and, at quit, tells how many the host holds again; on a client it asks the server to give
        /// the chests an identity, then asks for them through ContainerAccess.Prepare.</summary>
        [BepInPlugin("jobs.items.chests", "Chest Sibling", "1.0.0")]
        public class ChestSibling : BaseUnityPlugin
        {
            /// <summary>
            /// Read once in Awake: "place" puts chests down, any other non-empty value takes one,
            /// and an empty value makes Update do nothing.
            /// </summary>
            private string _role;
            /// <summary>
            /// Makes the work in Update happen once; it is set after the chests are placed or after
            /// one chest is handed over.
            /// </summary>
            private bool _done;
            /// <summary>
            /// Set only on the placing side. It is read at quit to count how many chests this host
            /// owns again.
            /// </summary>
            private Container[] _chests;

            /// <summary>
            /// Reads the Chests key in the Test section of jobs.items.chests.cfg, the file that
            /// Start writes for each process.
            /// </summary>
            private void Awake() => _role = Config.Bind("Test", "Chests", "", "place or take").Value;

            private void Update()
            {
                // Waits until a scene and a local player exist before either role acts.
                if (_done || _role == "" || ZNetScene.instance == null || Player.m_localPlayer == null) return;
                if (_role == "place")
                {
                    _chests = new[] { 2f, -2f }.Select(x => Chest(Player.m_localPlayer.transform.position + new Vector3(x, 0f, 0f))).ToArray();
                    foreach (Container chest in _chests) chest.GetInventory().AddItem(Item("Wood", 5));
                    _done = true;
                    // The server's output is checked for this exact line.
                    Debug.Log("jobs.items placed the chests");
                    return;
                }
                // On the taking side, collects the ZDOs of every chest this client can see.
                ZDO[] seen = Object.FindObjectsOfType<Container>().Select(c => c.m_nview?.GetZDO()).Where(z => z != null).ToArray();
                // Waits until at least two chests are seen and each has a non-zero stable ID.
                if (seen.Length < 2 || seen.Any(z => StableObjectId.Read(z) == 0L))
                {
                    // Requests IDs again only every 30 frames, so that requests are not sent on
                    // every frame of the wait.
                    if (Time.frameCount % 30 == 0) foreach (ZDO zdo in seen) StableObjectId.Request(zdo);
                    return;
                }
                // Hands over the first chest that Prepare accepts and then breaks, so only one
                // hand-over is logged.
                foreach (Container chest in Object.FindObjectsOfType<Container>())
                    if (chest.m_nview?.GetZDO() != null && ContainerAccess.Prepare(chest, true))
                    {
                        _done = true;
                        // Logs ownership, items and the count of seen chests in the exact form the
                        // test asserts.
                        Debug.Log("jobs.items chest handed over: owner " + chest.m_nview.IsOwner() + ", " + string.Join(",", chest.GetInventory().GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack))
                            + "; chests with an identity: " + seen.Length);
                        break;
                    }
            }

            private void OnApplicationQuit()
            {
                // Counts the placed chests whose owner is this host again at quit, after the
                // client has taken one and left.
                if (_chests != null) Debug.Log("jobs.items chests back with the host: " + _chests.Count(c => c.m_nview.IsOwner()));
            }
        }

        /// <summary>
        /// Builds a fresh temporary folder laid out for BepInEx, with this assembly as its plugin
        /// and a config holding the role. It then starts the host through dotnet with that folder
        /// and the extra arguments.
        /// </summary>
        private static Process Start(string role, string user, List<StringBuilder> outputs, params string[] args)
        {
            string folder = Path.Combine(Path.GetTempPath(), "cyribex-chests-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "plugins"));
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.Copy(typeof(ChestSibling).Assembly.Location, Path.Combine(folder, "BepInEx", "plugins", "sibling.dll"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", "jobs.items.chests.cfg"), "[Test]\nChests = " + role + "\n");
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(typeof(CyriBex.Host.Host).Assembly.Location);
            info.ArgumentList.Add(folder);
            foreach (string a in args) info.ArgumentList.Add(a);
            info.Environment["CYRIBEX_USER_ID"] = user;
            // The listening port is not fixed here; the test reads it back from the server's
            // output.
            info.Environment["CYRIBEX_SERVER_PORT"] = "0";
            var output = new StringBuilder();
            outputs.Add(output);
            var process = new Process { StartInfo = info };
            // Standard output and standard error share one buffer. The handlers run on other
            // threads, so both they and Read lock the buffer.
            process.OutputDataReceived += (o, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.ErrorDataReceived += (o, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        [Fact]
        public void AClientsAskForAServerChestHandsItOverWithItsItems()
        {
            var outputs = new List<StringBuilder>();
            string Read(int i) { lock (outputs[i]) return outputs[i].ToString(); }
            Process server = Start("place", "76561190000000011", outputs, "120", "serve"), client = null;
            try
            {
                var clock = Stopwatch.StartNew();
                string port = "";
                // Polls every 100 ms, for up to 90 seconds, for the "Server listening" line. It
                // stops early if the server process exits.
                while (port == "" && clock.Elapsed.TotalSeconds < 90 && !server.HasExited)
                {
                    System.Threading.Thread.Sleep(100);
                    port = Regex.Match(Read(0), @"Server listening on 127\.0\.0\.1:(\d+)").Groups[1].Value;
                }
                // The assert message is the server's whole output, so a failed start can be
                // diagnosed.
                Assert.True(port != "", Read(0));
                client = Start("take", "76561190000000012", outputs, "600", "join", "127.0.0.1:" + port);
                // Waits for the client to finish first and then for the server, whose quit log is
                // checked last.
                client.WaitForExit(120000);
                server.WaitForExit(60000);
            }
            finally
            {
                // Kills any process still running, including its child processes, whether or not
                // the waits above succeeded.
                foreach (Process p in new[] { client, server }) if (p != null) { if (!p.HasExited) p.Kill(true); p.WaitForExit(); }
            }
            Assert.Contains("jobs.items placed the chests", Read(0));
            // The client must own a chest holding five Wood, and both chests must have had an
            // identity before the hand-over.
            Assert.Contains("jobs.items chest handed over: owner True, $item_wood x5; chests with an identity: 2", Read(1));
            // At quit the server must own both chests again.
            Assert.Contains("jobs.items chests back with the host: 2", Read(0));
        }

        [Fact]
        public void StaminaCostsNeverGiveStaminaBack()
        {
            Player player = Play.World();
            player.m_stamina = 10f;
            // A negative cost of -20 must not raise stamina above the 10 that was set.
            player.UseStamina(-20f);
            Assert.Equal(10f, player.GetStamina());
        }

        [Fact]
        public void RemovingACharacterKeepsAVerifiedBackupFirst()
        {
            FejdStartup menu = Play.Title();
            menu.ShowCharacterSelection();
            Play.Frames();
            menu.OnCharacterNew();
            menu.m_csNewCharacterName.text = "Doomed";
            menu.OnNewCharacterDone(false);
            Play.Frames();
            // The character file name is the lower-case form of the name that was typed.
            string file = Path.Combine(Play.Saves, "characters", "doomed.fch");
            // The file's bytes are read before the removal so the backup can be compared with them
            // byte for byte.
            byte[] bytes = File.ReadAllBytes(file);
            menu.m_profileIndex = menu.m_profiles.FindIndex(p => p.GetFilename() == "doomed");
            menu.OnCharacterRemove();
            menu.OnButtonRemoveCharacterYes();
            Play.Frames();
            menu.OnCharacterLeft(); // the removed character was the pick: a player steps to one that is left
            Assert.False(File.Exists(file));
            // Exactly one backup file must exist under CyriBex-backups/local/doomed, and it must
            // hold the same bytes as the removed file.
            string backup = Directory.GetFiles(Path.Combine(Play.Saves, "characters", "CyriBex-backups", "local", "doomed"), "*.fch").Single();
            Assert.Equal(bytes, File.ReadAllBytes(backup));
        }
    }
}





