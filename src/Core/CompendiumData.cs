/*
 * Builds the compendium's book entries for recipes, build pieces, station conversions, growing,
 * gathering and items from the live ObjectDB, ZNetScene and the local player's knowledge. Each
 * Read method is an iterator that yields null once per scanned element, so a caller can advance
 * the scan in steps. The public wrappers drain the whole sequence and drop the nulls. Items are
 * folded into variant groups by a field signature, and each group's source list is built lazily
 * from the recipe and conversion entries CompendiumHost serves, plus creature drops. That list is
 * cached in SourceCache, and ClearDetails and ClearCatalog reset the caches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CyriBex.Core
{
    internal static class CompendiumData
    {
        /// <summary>Recycle recipes are not listed in the recipe book.</summary>
        private const string RecyclePrefix = "Recipe_Recycle_";

        /// <summary>
        /// ObjectDB instance the Signatures cache was filled against; Signature empties the cache
        /// when ObjectDB.instance no longer matches it.
        /// </summary>
        private static ObjectDB signatureDb;
        /// <summary>
        /// Index from item prefab to its sources, filled only at the end of a full PrepareSources
        /// run; null means not built yet, and ClearDetails resets it.
        /// </summary>
        private static CompendiumBookRules.SourceIndex SourceCache;

        /// <summary>
        /// Returns "" for a null or empty token, localizes through the game's Localization when one
        /// exists, and passes any result that still looks like a token to DisplayNameRules.Resolve.
        /// </summary>
        private static string Loc(string token)
        {
            if (string.IsNullOrEmpty(token)) return "";
            string text = Localization.instance != null ? Localization.instance.Localize(token) : token;
            return DisplayNameRules.IsToken(text) ? DisplayNameRules.Resolve(text, null) : text;
        }

        private static bool AllUnlocked(GlobalKeys key)
        {
            // False when there is no ZoneSystem instance, so the global unlock flag cannot be
            // read.
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key);
        }

        private static string SharedName(ItemDrop item)
        {
            // Yields "" when any link from item to shared data is missing, so callers get an empty
            // name instead of an exception.
            return item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                ? item.m_itemData.m_shared.m_name
                : "";
        }

        /// <summary>Known Material: the exact shared item's own learned latch.</summary>
        private static bool ItemLearned(ItemDrop item)
        {
            // False without a local player; with a missing shared name, IsKnownMaterial is asked
            // about "".
            Player player = Player.m_localPlayer;
            string name = SharedName(item);
            return player != null && player.IsKnownMaterial(name);
        }

        public static List<BookEntry> Recipes()
        {
            // Drains the whole iterator in one call and drops the null step markers.
            return ReadRecipes().Where(e => e != null).ToList();
        }

        internal static IEnumerable<BookEntry> ReadRecipes(bool includeHidden = false)
        {
            // With includeHidden set, locked recipes are yielded too, marked Known false;
            // otherwise only unlocked ones appear.
            ObjectDB odb = ObjectDB.instance;
            Player player = Player.m_localPlayer;
            if (odb == null || odb.m_recipes == null) yield break; // world not ready yet
            if (player == null) yield break;

            // Read once before the loop and handed to Unlocked for every recipe.
            bool all = AllUnlocked(GlobalKeys.AllRecipesUnlocked);
            foreach (Recipe recipe in odb.m_recipes)
            {
                // Yielded before any filtering, so every recipe, including skipped ones, costs one
                // step.
                yield return null;
                // Skips null, disabled, outputless and unnamed recipes, and recycle recipes by
                // ordinal prefix match.
                if (recipe == null || !recipe.m_enabled || recipe.m_item == null
                    || recipe.m_item.m_itemData == null || string.IsNullOrEmpty(recipe.name)
                    || recipe.name.StartsWith(RecyclePrefix, StringComparison.Ordinal)) continue;
                ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
                // && binds tighter than ||, so this reads: no shared data, or a DLC tag that
                // DLCMan exists and reports as not installed; with no DLCMan, DLC items are kept.
                if (shared == null || shared.m_dlc.Length > 0
                    && DLCMan.instance != null && !DLCMan.instance.IsDLCInstalled(shared.m_dlc)) continue;
                // Combines three flags: the player knows the output's name, the global unlock key,
                // or the player's no-placement-cost flag.
                bool unlocked = CompendiumBookRules.Unlocked(
                    player.IsRecipeKnown(shared.m_name), all, player.m_noPlacementCost);
                if (!includeHidden && !unlocked) continue;
                string outputPrefab = Utils.GetPrefabName(recipe.m_item.gameObject);
                // A null station key marks a hand recipe; Group then falls back to
                // CompendiumBookRules.Hand and StationLevel to 0.
                string stationKey = recipe.m_craftingStation != null ? Loc(recipe.m_craftingStation.m_name) : null;
                List<BookPart> inputs = new List<BookPart>();
                if (recipe.m_resources != null)
                    foreach (Piece.Requirement req in recipe.m_resources)
                    {
                        // The per-requirement amount comes from OrdinaryCraftAmount; zero or
                        // negative amounts and requirements without an item are left out of the
                        // inputs.
                        int amount = CompendiumBookRules.OrdinaryCraftAmount(req);
                        if (amount <= 0 || req.m_resItem == null) continue;
                        inputs.Add(new BookPart(
                            Utils.GetPrefabName(req.m_resItem.gameObject), Loc(SharedName(req.m_resItem)), amount));
                    }
                // StationLevel is at least 1 when a station exists, so a forge recipe with
                // m_minStationLevel 0 shows level 1; the output count is clamped to at least 1 as
                // well.
                yield return new BookEntry
                {
                    Id = CompendiumBookRules.IdFor(BookKind.Recipe, recipe.name),
                    Kind = BookKind.Recipe,
                    Name = Loc(shared.m_name),
                    Prefab = outputPrefab,
                    Group = stationKey ?? CompendiumBookRules.Hand,
                    Station = stationKey,
                    StationLevel = stationKey != null ? Math.Max(1, recipe.m_minStationLevel) : 0,
                    Known = unlocked,
                    Inputs = inputs.ToArray(),
                    Outputs = new[] { new BookPart(outputPrefab, Loc(shared.m_name), Math.Max(1, recipe.m_amount)) }
                };
            }
        }

        public static List<BookEntry> Pieces()
        {
            // Same draining and null filtering as Recipes.
            return ReadPieces().Where(e => e != null).ToList();
        }

        /// <summary>
        /// Walks each ObjectDB item's build piece table and lists every enabled piece once, keyed
        /// by prefab name, under the first table that holds it.
        /// </summary>
        internal static IEnumerable<BookEntry> ReadPieces(bool includeHidden = false)
        {
            ObjectDB odb = ObjectDB.instance;
            Player player = Player.m_localPlayer;
            if (odb == null || odb.m_items == null) yield break;
            if (player == null) yield break;

            bool all = AllUnlocked(GlobalKeys.AllPiecesUnlocked);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (GameObject itemGo in odb.m_items)
            {
                // One step per item and, inside, one step per piece.
                yield return null;
                ItemDrop item = itemGo != null ? itemGo.GetComponent<ItemDrop>() : null;
                PieceTable table = item != null && item.m_itemData != null && item.m_itemData.m_shared != null
                    ? item.m_itemData.m_shared.m_buildPieces : null;
                if (table == null || table.m_pieces == null) continue;

                string toolName = Loc(SharedName(item));
                foreach (GameObject pieceGo in table.m_pieces)
                {
                    yield return null;
                    Piece piece = pieceGo != null ? pieceGo.GetComponent<Piece>() : null;
                    // Same precedence as the recipe DLC test: the piece is skipped only when
                    // DLCMan exists and reports its DLC as missing.
                    if (piece == null || !piece.m_enabled
                        || piece.m_dlc.Length > 0
                        && DLCMan.instance != null && !DLCMan.instance.IsDLCInstalled(piece.m_dlc))
                        continue;

                    string prefab = Utils.GetPrefabName(pieceGo);
                    // Deduplication runs before the unlock check, so a piece that is locked in its
                    // first table is not picked up again from a later table.
                    if (!seen.Add(prefab)) continue;
                    if (!includeHidden && !CompendiumBookRules.Unlocked(
                        player.IsRecipeKnown(piece.m_name), all, player.m_noPlacementCost)) continue;

                    List<BookPart> inputs = new List<BookPart>();
                    if (piece.m_resources != null)
                        foreach (Piece.Requirement req in piece.m_resources)
                        {
                            if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                            inputs.Add(new BookPart(
                                Utils.GetPrefabName(req.m_resItem.gameObject),
                                Loc(SharedName(req.m_resItem)), req.m_amount));
                        }

                    // The station name, or else the tool's name, is the fallback group when the
                    // table has no usable category label.
                    string stationKey = piece.m_craftingStation != null ? Loc(piece.m_craftingStation.m_name) : null;
                    // Known repeats the unlock expression from the filter above so that hidden
                    // entries still carry the right flag.
                    yield return new BookEntry
                    {
                        Id = CompendiumBookRules.IdFor(BookKind.Piece, prefab),
                        Kind = BookKind.Piece,
                        Name = Loc(piece.m_name),
                        Prefab = prefab,
                        Group = PieceGroup(table, piece.m_category, stationKey ?? toolName),
                        Station = stationKey,
                        StationLevel = 0,
                        Detail = toolName,
                        Known = CompendiumBookRules.Unlocked(
                            player.IsRecipeKnown(piece.m_name), all, player.m_noPlacementCost),
                        Inputs = inputs.ToArray()
                    };
                }
            }
        }

        /// <summary>
        /// Finds the piece category's position in table.m_categories and uses the label at the same
        /// index in m_categoryLabels; for example, index 2 with only two labels falls back.
        /// </summary>
        private static string PieceGroup(PieceTable table, Piece.PieceCategory category, string fallback)
        {
            int index = table.m_categories != null
                ? table.m_categories.IndexOf(category)
                : -1;
            if (index < 0 || table.m_categoryLabels == null || index >= table.m_categoryLabels.Count)
                return fallback;
            string token = table.m_categoryLabels[index];
            // Without a Localization instance the raw token is used; a null token then yields a
            // null label, which the blank check sends to the fallback.
            string label = Localization.instance != null ? Localization.instance.Localize(token ?? "") : token;
            // Blank labels, labels still in token form, and the literal "BuildingStonecutter" all
            // fall back.
            return !string.IsNullOrWhiteSpace(label)
                && !DisplayNameRules.IsToken(label) && label != "BuildingStonecutter"
                    ? label : fallback;
        }

        public static List<BookEntry> Conversions()
        {
            return ReadConversions().Where(e => e != null).ToList();
        }

        /// <summary>
        /// One pass over ZNetScene prefabs; any prefab holding a smelter, cooking station,
        /// fermenter, beehive, plant or pickable adds entries. One prefab can contribute through
        /// several of these components at once.
        /// </summary>
        internal static IEnumerable<BookEntry> ReadConversions(bool includeHidden = false)
        {
            // Reused for every prefab: cleared at the top of each iteration and emptied into the
            // yield at the end.
            List<BookEntry> result = new List<BookEntry>();
            ZNetScene scene = ZNetScene.instance;
            Player player = Player.m_localPlayer;
            if (scene == null || scene.m_prefabs == null) yield break;
            if (player == null) yield break;
            // Stations are pieces, so the piece unlock key applies here, not the recipe key.
            bool all = AllUnlocked(GlobalKeys.AllPiecesUnlocked);
            foreach (GameObject go in scene.m_prefabs)
            {
                yield return null;
                result.Clear();
                if (go == null) continue;
                Smelter smelter = go.GetComponent<Smelter>();
                CookingStation station = go.GetComponent<CookingStation>();
                Fermenter fermenter = go.GetComponent<Fermenter>();
                Beehive hive = go.GetComponent<Beehive>();
                Plant plant = go.GetComponent<Plant>();
                Pickable pickable = go.GetComponent<Pickable>();
                if (smelter == null && station == null && fermenter == null
                    && hive == null && plant == null && pickable == null) continue;
                Piece piece = go.GetComponent<Piece>();
                // The Piece name wins; otherwise the first present component name is taken in the
                // order smelter, cooking station, fermenter, hive, plant, and a pickable alone
                // gives "".
                string stationName = piece != null ? Loc(piece.m_name)
                    : Loc(smelter != null ? smelter.m_name : station != null ? station.m_name
                        : fermenter != null ? fermenter.m_name : hive != null ? hive.m_name
                        : plant != null ? plant.m_name : "");
                // False for any prefab without a Piece, which makes hive and station conversions
                // there unknown; AddPickable does not consult this flag.
                bool stationUnlocked = piece != null && CompendiumBookRules.Unlocked(
                    player.IsRecipeKnown(piece.m_name), all, player.m_noPlacementCost);
                string stationPrefab = Utils.GetPrefabName(go);

                if (hive != null) AddHive(result, hive, stationPrefab, stationName, stationUnlocked);
                if (plant != null) AddPlant(result, player, plant, piece, stationPrefab, stationName, stationUnlocked);
                if (pickable != null) AddPickable(result, player, pickable, stationPrefab);
                if (smelter != null && smelter.m_conversion != null)
                {
                    // Fuel detail is the fuel item's name followed by the per-product fuel amount,
                    // clamped to at least 1; it is null when the smelter takes no fuel item.
                    string fuel = smelter.m_fuelItem != null ? Loc(SharedName(smelter.m_fuelItem))
                        + " " + CompendiumBookRules.Amount(Math.Max(1, smelter.m_fuelPerProduct))
                        : null;
                    string rate = PositiveDuration(smelter.m_secPerProduct);
                    foreach (Smelter.ItemConversion c in smelter.m_conversion)
                    {
                        if (c == null) continue;
                        // A positive result lists the conversion as fuel straight to output, with
                        // that amount as input and a key that includes the output prefab;
                        // otherwise it lists ore to output with the rate and fuel detail.
                        int fuelOnly = CompendiumBookRules.FuelOnlyAmount(smelter.m_maxOre, smelter.m_maxFuel, smelter.m_fuelPerProduct, c.m_from != null, smelter.m_fuelItem != null);
                        if (fuelOnly > 0)
                            Add(result, player, stationPrefab, stationName, stationUnlocked, smelter.m_fuelItem, c.m_to, fuelOnly, 1, rate, true);
                        else
                            Add(result, player, stationPrefab, stationName, stationUnlocked, c.m_from, c.m_to, 1, 1, CompendiumBookRules.JoinDetails(rate, fuel));
                    }
                }
                if (station != null && station.m_conversion != null)
                    foreach (CookingStation.ItemConversion c in station.m_conversion)
                    {
                        if (c == null) continue;
                        // Each cooking conversion carries its own cook time, and zero or less
                        // gives no detail.
                        Add(result, player, stationPrefab, stationName, stationUnlocked, c.m_from, c.m_to, 1, 1, PositiveDuration(c.m_cookTime));
                    }
                if (fermenter != null && fermenter.m_conversion != null)
                    foreach (Fermenter.ItemConversion c in fermenter.m_conversion)
                    {
                        if (c == null) continue;
                        // The fermenter duration is shared by all its conversions, and the output
                        // count is clamped to at least 1.
                        Add(result,player, stationPrefab,stationName,stationUnlocked,
                            c.m_from,c.m_to,1,Math.Max(1,c.m_producedItems),PositiveDuration(fermenter.m_fermentationDuration));
                    }
                // Hidden entries are yielded only when includeHidden is set.
                foreach (BookEntry entry in result) if (includeHidden || entry.Known) yield return entry;
            }
        }

        /// <summary>
        /// Adds one entry per hive, with the honey item as its only output and no inputs. Its
        /// detail joins "every rate" and "up to max honey", where max is clamped to at least 1. It
        /// is known only when the station is known and the honey item is learned.
        /// </summary>
        private static void AddHive(List<BookEntry> list, Beehive hive, string stationPrefab, string stationName, bool stationKnown)
        {
            if (hive.m_honeyItem == null) return;
            string name = Loc(SharedName(hive.m_honeyItem)), prefab = Utils.GetPrefabName(hive.m_honeyItem.gameObject);
            string rate = PositiveDuration(hive.m_secPerUnit);
            list.Add(new BookEntry{Id=CompendiumBookRules.IdFor(BookKind.Conversion, CompendiumBookRules.ConversionKey(stationPrefab, prefab)),
                Kind=BookKind.Conversion,Name=name,Prefab=prefab,Group=stationName,Station=stationName,
                Detail=CompendiumBookRules.JoinDetails(rate!=null?Lang.T("core.time_each","every {0}",rate):null,
                Lang.T("core.up_to","up to {0}",Math.Max(1,hive.m_maxHoney).ToString(CultureInfo.InvariantCulture))),
                Known=stationKnown&&ItemLearned(hive.m_honeyItem),
                Outputs=new[]{new BookPart(prefab,name,1)}});
        }

        /// <summary>
        /// Inputs come from the plant piece's build requirements; inputsKnown stays true when there
        /// are none. The plant adds one entry per grown prefab whose Pickable drops an ItemDrop in
        /// positive amount.
        /// </summary>
        private static void AddPlant(List<BookEntry> list, Player player, Plant plant, Piece piece, string stationPrefab, string stationName, bool stationKnown)
        {
            if (plant.m_grownPrefabs == null) return;
            List<BookPart> inputs = new List<BookPart>();
            bool inputsKnown = true;
            if (piece != null && piece.m_resources != null)
                foreach (Piece.Requirement req in piece.m_resources)
                {
                    if (req == null || req.m_resItem == null || req.m_amount <= 0) continue;
                    inputs.Add(new BookPart(Utils.GetPrefabName(req.m_resItem.gameObject), Loc(SharedName(req.m_resItem)), req.m_amount));
                    inputsKnown &= player.IsKnownMaterial(SharedName(req.m_resItem));
                }
            foreach (GameObject grownGo in plant.m_grownPrefabs)
            {
                Pickable pickable=grownGo!=null?grownGo.GetComponent<Pickable>():null;
                ItemDrop output=pickable!=null&&pickable.m_itemPrefab!=null?pickable.m_itemPrefab.GetComponent<ItemDrop>():null;
                // A non-null output implies that pickable is also non-null, so reading m_amount
                // here is guarded.
                if (output==null||pickable.m_amount<=0) continue;
                string name=Loc(SharedName(output)),prefab=Utils.GetPrefabName(output.gameObject);
                // A null growth line leaves the detail empty instead of showing "grows in".
                string detail=CompendiumBookRules.GrowthLine(plant.m_growTime,plant.m_growTimeMax);
                list.Add(new BookEntry{Id=CompendiumBookRules.IdFor(BookKind.Conversion,CompendiumBookRules.ConversionKey(stationPrefab,prefab)),
                    Kind=BookKind.Conversion,
                    Name=Lang.T("core.from_to","{0} to {1}",inputs.Count>0?inputs[0].Name:stationName,name),
                    Prefab=prefab,
                    Group=CompendiumBookRules.GrowingGroup,Station=stationName,Detail=detail!=null?Lang.T("core.grows_in_duration","grows in {0}",detail):null,
                    Known=CompendiumBookRules.ConversionKnown(stationKnown, inputsKnown, ItemLearned(output)),Inputs=inputs.ToArray(),
                    Outputs=new[]{new BookPart(prefab,name,Math.Max(1,pickable.m_amount))}});
            }
        }

        /// <summary>
        /// The pickable's own override name is the shown station, else the dropped item's name.
        /// Known depends only on the item being a known material.
        /// </summary>
        private static void AddPickable(List<BookEntry> list, Player player, Pickable pickable, string stationPrefab)
        {
            ItemDrop drop=pickable.m_itemPrefab!=null?pickable.m_itemPrefab.GetComponent<ItemDrop>():null;
            if(drop==null||pickable.m_amount<=0) return;
                string name=Loc(SharedName(drop)),prefab=Utils.GetPrefabName(drop.gameObject);
                string station=string.IsNullOrEmpty(pickable.m_overrideName)
                    ? name
                    : Loc(pickable.m_overrideName);
                // Respawn minutes are converted to seconds first, so 240 minutes formats as 14400
                // seconds.
                string rate=PositiveDuration(pickable.m_respawnTimeMinutes*60f);
                list.Add(new BookEntry{Id=CompendiumBookRules.IdFor(BookKind.Conversion,CompendiumBookRules.ConversionKey(stationPrefab,prefab)),
                    Kind=BookKind.Conversion,Name=name,Prefab=prefab,
                    Group=CompendiumBookRules.GatheringGroup,Station=station,Detail=rate!=null?Lang.T("core.regrows_in","regrows in {0}",rate):null,
                    Known=player.IsKnownMaterial(SharedName(drop)),Outputs=new[]{new BookPart(prefab,name,Math.Max(1,pickable.m_amount))}});
        }

        public static List<BookEntry> Items()
        {
            return ReadItems().Where(e => e != null).ToList();
        }

        /// <summary>
        /// The first pass collects shared data per prefab in ObjectDB order, keeping the first
        /// occurrence and, unless includeHidden is set, only items that are known or held as
        /// trophies. Signatures then map every collected prefab to a variant base. Only bases are
        /// yielded, each known when any of its variants is known.
        /// </summary>
        internal static IEnumerable<BookEntry> ReadItems(bool includeHidden = false)
        {
            ObjectDB odb = ObjectDB.instance;
            Player player = Player.m_localPlayer;
            if (odb == null || odb.m_items == null) yield break;
            if (player == null) yield break;
            // Captured by every DetailFactory made in this call, so whichever entry is opened
            // first builds the merged sources for all of them.
            CompendiumBookRules.SourceIndex index = null;
            // Compared against item prefab names with Contains.
            List<string> trophies = player.GetTrophies();
            Dictionary<string, ItemDrop.ItemData.SharedData> items = new Dictionary<string, ItemDrop.ItemData.SharedData>(StringComparer.Ordinal);
            List<KeyValuePair<string, string>> signatures = new List<KeyValuePair<string, string>>();
            foreach (GameObject itemGo in odb.m_items)
            {
                yield return null;
                ItemDrop drop = itemGo != null ? itemGo.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop != null && drop.m_itemData != null
                    ? drop.m_itemData.m_shared : null;
                if (shared == null || string.IsNullOrEmpty(shared.m_name)) continue;
                if (shared.m_dlc.Length > 0 && DLCMan.instance != null && !DLCMan.instance.IsDLCInstalled(shared.m_dlc)) continue;
                string prefab = Utils.GetPrefabName(itemGo);
                // Known material or a trophy the player holds.
                if (!includeHidden && !CompendiumBookRules.ItemKnown(
                    player.IsKnownMaterial(shared.m_name), trophies != null && trophies.Contains(prefab))) continue;
                if (items.ContainsKey(prefab)) continue;
                items.Add(prefab, shared);
                // The signature order here fixes the order in which bases are yielded below.
                signatures.Add(new KeyValuePair<string, string>(prefab, Signature(shared)));
            }
            // Looked up for every collected prefab in the loops below.
            Dictionary<string,string> bases=CompendiumBookRules.VariantBases(signatures);
            // Favourites are migrated to base prefabs only in the listing pass, not when
            // includeHidden is set.
            if(!includeHidden)CompendiumBookRules.MigrateFavourites(player.m_customData, bases);
            Dictionary<string,bool> known=new Dictionary<string,bool>(StringComparer.Ordinal);
            CompendiumBookRules.SourceIndex merged=new CompendiumBookRules.SourceIndex();
            foreach (KeyValuePair<string, string> entry in signatures)
            {
                string root=bases[entry.Key];
                bool learned=CompendiumBookRules.ItemKnown(player.IsKnownMaterial(items[entry.Key].m_name), trophies!=null && trophies.Contains(entry.Key));
                // OR-accumulates over variants; with variant A unknown and A2 known, both sharing
                // base A, known[A] goes false, then true.
                known[root]=known.TryGetValue(root,out bool old)&&old||learned;
            }
            foreach (KeyValuePair<string, string> entry in signatures)
            {
                // Only prefabs that are their own base become entries.
                if (bases[entry.Key] != entry.Key) continue;
                ItemDrop.ItemData.SharedData shared = items[entry.Key];
                bool isKnown=known[entry.Key];
                yield return new BookEntry
                {
                    Id = CompendiumBookRules.IdFor(BookKind.Item, entry.Key),
                    Kind = BookKind.Item,
                    Name = Loc(shared.m_name),
                    Prefab = entry.Key,
                    Group = CompendiumBookRules.SplitWords(shared.m_itemType.ToString()),
                    Known=isKnown,
                    DetailFactory=opened=>{if(index==null){index=SourceCache??BuildSources();
                        foreach(KeyValuePair<string,string> member in signatures)
                            foreach(BookSource source in index.For(member.Key))merged.Add(bases[member.Key],source);}
                        opened.Sources=merged.For(opened.Prefab);}
                };
            }
        }

        /// <summary>
        /// Memoized per SharedData reference, with the cache emptied whenever ObjectDB.instance
        /// differs from the one it was filled against.
        /// </summary>
        private static string Signature(ItemDrop.ItemData.SharedData shared)
        {
            if (signatureDb != ObjectDB.instance) { Signatures.Clear(); signatureDb = ObjectDB.instance; }
            string signature;
            if (!Signatures.TryGetValue(shared, out signature))
                Signatures[shared] = signature = CompendiumBookRules.FieldSignature(
                    shared, CompendiumBookRules.PresentationFields, SignatureReference);
            return signature;
        }

        /// <summary>
        /// Unity objects give their name, and destroyed ones give "". An Attack gives null and an
        /// EffectList gives "". An AnimationCurve gives a signature built from every keyframe and
        /// both wrap modes; anything else gives Unsupported().
        /// </summary>
        private static string SignatureReference(object value)
        {
            UnityEngine.Object asset = value as UnityEngine.Object;
            // Unity overloads == to report destroyed objects as null, so ReferenceEquals first
            // separates non-Unity values from destroyed Unity objects.
            if (!ReferenceEquals(asset, null)) return asset == null ? "" : asset.name;
            if (value is Attack) return null;
            if (value is EffectList) return "";
            AnimationCurve curve = value as AnimationCurve;
            if (curve != null)
            {
                List<CompendiumBookRules.CurveKey> keys = new List<CompendiumBookRules.CurveKey>();
                foreach (Keyframe key in curve.keys) keys.Add(new CompendiumBookRules.CurveKey
                {
                    Time=key.time,Value=key.value,InTangent=key.inTangent,OutTangent=key.outTangent,
                    InWeight=key.inWeight,OutWeight=key.outWeight,WeightedMode=(int)key.weightedMode
                });
                return CompendiumBookRules.CurveSignature(keys,(int)curve.preWrapMode,(int)curve.postWrapMode);
            }
            return CompendiumBookRules.Unsupported();
        }

        /// <summary>
        /// Runs PrepareSources to completion synchronously and returns the cache it sets; when a
        /// cache already exists, the iterator stops at once.
        /// </summary>
        private static CompendiumBookRules.SourceIndex BuildSources()
        {
            foreach (BookEntry unused in PrepareSources()) { }
            return SourceCache;
        }

        /// <summary>
        /// Records known recipes as crafted at their station line and known conversions with "from
        /// inputs" plus the row detail. Every drop of a creature met by kill count or trophy is
        /// recorded with its drop line. SourceCache is assigned only after the last step, so an
        /// abandoned run leaves it null and the next call starts over.
        /// </summary>
        internal static IEnumerable<BookEntry> PrepareSources()
        {
            if (SourceCache != null) yield break;
            CompendiumBookRules.SourceIndex index = new CompendiumBookRules.SourceIndex();
            foreach (BookEntry recipe in CompendiumHost.Entries("recipes"))
            {
                yield return null;
                if(!recipe.Known)continue;
                foreach(BookPart output in recipe.Outputs)
                    index.Add(output.Prefab,new BookSource(SourceKind.Crafted,
                        CompendiumBookRules.StationLine(recipe.Station,recipe.StationLevel),""));
            }
            foreach (BookEntry row in CompendiumHost.Entries("conversions"))
            {
                yield return null;
                if(!row.Known)continue;
                List<string> inputs=new List<string>();
                foreach(BookPart part in row.Inputs)inputs.Add(part.Name);
                string detail=CompendiumBookRules.JoinDetails(
                    inputs.Count>0?Lang.T("core.from_list","from {0}",string.Join(", ",inputs.ToArray())):null,
                    row.Detail);
                foreach(BookPart part in row.Outputs)
                    index.Add(part.Prefab,new BookSource(CompendiumBookRules.SourceOf(row),row.Station,detail));
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene != null && scene.m_prefabs != null)
            {
                PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
                // Kill counts are read by character m_name below; null when there is no game or
                // profile.
                Dictionary<string, float> kills = profile != null && profile.m_playerStats[0] != null
                    ? profile.m_playerStats[0].m_enemyStats[0] : null;
                List<string> trophies = Player.m_localPlayer != null ? Player.m_localPlayer.GetTrophies() : null;
                foreach (GameObject go in scene.m_prefabs)
                {
                    yield return null;
                    Character character = go != null ? go.GetComponent<Character>() : null;
                    CharacterDrop creature = character != null ? go.GetComponent<CharacterDrop>() : null;
                    // Skips prefabs without a Character and drop table, and the Player prefab.
                    if (creature == null || creature.m_drops == null || go.GetComponent<Player>() != null) continue;
                    float killCount = 0f;
                    if (kills != null) kills.TryGetValue(character.m_name, out killCount);
                    bool trophyHeld = false;
                    // Any trophy-type drop whose prefab is among the player's trophies marks the
                    // creature as met by trophy.
                    foreach (CharacterDrop.Drop potential in creature.m_drops)
                    {
                        ItemDrop drop = potential != null && potential.m_prefab != null ? potential.m_prefab.GetComponent<ItemDrop>() : null;
                        if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null
                            && drop.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy
                            && trophies != null && trophies.Contains(Utils.GetPrefabName(potential.m_prefab)))
                            trophyHeld = true;
                    }
                    if (!CompendiumBookRules.CreatureMet(killCount, trophyHeld)) continue;
                    string creatureName = Loc(character.m_name);
                    // Every non-null drop prefab is indexed, ItemDrop or not, with chance and
                    // amount range turned into text by DropLine.
                    foreach (CharacterDrop.Drop potential in creature.m_drops)
                        if (potential != null && potential.m_prefab != null)
                            index.Add(Utils.GetPrefabName(potential.m_prefab),
                                new BookSource(SourceKind.Creature, creatureName,
                                    CompendiumBookRules.DropLine(potential.m_chance, potential.m_amountMin, potential.m_amountMax)));
                }
            }
            SourceCache=index;
        }

        /// <summary>
        /// Builds one conversion entry. It is keyed by station and input, or by station, input and
        /// output for fuel-only rows, so different outputs of the same fuel stay distinct. The name
        /// joins both item names with a literal " to ".
        /// </summary>
        private static void Add(
            List<BookEntry> list, Player player,
            string stationPrefab, string stationName, bool stationKnown,
            ItemDrop from, ItemDrop to, int inAmount, int outAmount, string detail, bool fuelOnly = false)
        {
            // Conversions without an input or output item are dropped silently.
            if (from == null || to == null) return;
            string inName = Loc(SharedName(from)), outName = Loc(SharedName(to));
            string inPrefab = Utils.GetPrefabName(from.gameObject);
            string outPrefab = Utils.GetPrefabName(to.gameObject);
            string key = fuelOnly
                ? CompendiumBookRules.FuelOnlyConversionKey(stationPrefab, inPrefab, outPrefab)
                : CompendiumBookRules.ConversionKey(stationPrefab, inPrefab);
            list.Add(new BookEntry
            {
                Id = CompendiumBookRules.IdFor(BookKind.Conversion, key),
                Kind = BookKind.Conversion,
                Name = inName + " to " + outName,
                Prefab = outPrefab,
                Group = stationName,
                Station = stationName,
                Detail = detail,
                Known = CompendiumBookRules.ConversionKnown(
                    stationKnown, player.IsKnownMaterial(SharedName(from)), ItemLearned(to)),
                Inputs = new[] { new BookPart(inPrefab, inName, inAmount) },
                Outputs = new[] { new BookPart(outPrefab, outName, outAmount) }
            });
        }

        private static string PositiveDuration(float seconds)
        {
            // Zero or negative times give null, which callers treat as no duration detail.
            return seconds>0f?CyriBex.UI.DurationText.Format(seconds):null;
        }

        /// <summary>
        /// Pieces use their own Piece icon when ZNetScene has one; every other case, and a piece
        /// without an icon, goes through ItemIcon.
        /// </summary>
        public static Sprite Icon(BookKind kind, string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            if (kind == BookKind.Piece && ZNetScene.instance != null)
            {
                GameObject piecePrefab = ZNetScene.instance.GetPrefab(prefab);
                Piece piece = piecePrefab != null ? piecePrefab.GetComponent<Piece>() : null;
                if (piece != null && piece.m_icon != null) return piece.m_icon;
            }
            return ItemIcon(prefab);
        }

        public static Sprite ItemIcon(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return null;
            // Looks in ObjectDB first, then ZNetScene, and passes a null ItemDrop on to
            // ItemIcons.Default when neither holds the prefab.
            GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            if (item == null && ZNetScene.instance != null) item = ZNetScene.instance.GetPrefab(prefab);
            return ItemIcons.Default(item != null ? item.GetComponent<ItemDrop>() : null);
        }

        /// <summary>
        /// Drops the stats cache and the source index so that both are rebuilt on next use.
        /// </summary>
        internal static void ClearDetails() { StatCache.Clear(); SourceCache = null; }
        /// <summary>
        /// Also drops the signature cache and the ObjectDB it was tied to.
        /// </summary>
        internal static void ClearCatalog(){ signatureDb=null;Signatures.Clear(); ClearDetails(); }

        /// <summary>
        /// Keyed by SharedData reference, not by name.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, string> Signatures=new Dictionary<ItemDrop.ItemData.SharedData,string>();
        /// <summary>
        /// Keyed by prefab name, with null stored under "".
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<string, string>>> StatCache = new Dictionary<string, List<KeyValuePair<string, string>>>();
        internal static List<KeyValuePair<string,string>> Stats(string prefab)
        {
            // Unknown prefabs also cache their empty list, so the lookup is not repeated.
            List<KeyValuePair<string,string>> cached;if(StatCache.TryGetValue(prefab??"",out cached))return cached;
            List<KeyValuePair<string,string>> stats=ReadStats(prefab);StatCache[prefab??""]=stats;return stats;
        }

        private static List<KeyValuePair<string,string>> ReadStats(string prefab)
        {
            // Any missing link from ObjectDB to item data yields an empty list.
            ItemDrop.ItemData item=ObjectDB.instance?.GetItemPrefab(prefab)?.GetComponent<ItemDrop>()?.m_itemData;
            if(item==null)return new List<KeyValuePair<string,string>>();
            // Read at the item's own quality for both quality arguments. A stat's Text wins, else
            // its value is shown with up to two decimals in invariant culture, so 12.5 stays
            // "12.5" and 3.0 becomes "3".
            return ItemOutputStats.Read(item,item.m_quality,item.m_quality,item.m_worldLevel).Select(stat=>
                new KeyValuePair<string,string>(stat.Label,stat.Text??stat.Value.ToString("0.##",CultureInfo.InvariantCulture))).ToList();
        }
    }
}
