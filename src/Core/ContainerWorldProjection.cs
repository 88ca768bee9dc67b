/*
 * Keeps container contents in a projected form inside world saves and returns held-back items to
 * chests later, acting only on a server whose session it owns. Before each save, a PrepareSave
 * prefix builds a SavePlan: each persistent container's items are projected into an items array
 * plus a private field. Any custody bytes detached from that projection are joined into pending
 * records keyed by a stable token and packed into reserved store pages. A last-priority postfix
 * writes the plan into the cloned save tables, and SaveChunks is refused until that succeeds. On
 * world load, zone load, peer arrival or item-registry refresh, pending records are restored into
 * their source container or, when it is provably gone, packed into new wood chests near the
 * recorded position. Widths, Kinds, the pending store and the plan are static state shared by
 * these paths and cleared together by End.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// Stores unloaded containers in hidden world ZDOs.
    public static class ContainerWorldProjection
    {
        private const string PatchId = "miteren.cyribex.core.containerprojection";
        /// <summary>
        /// Hash of the private byte-array field that sits beside the items array on each container
        /// ZDO; both are read and written as a pair.
        /// </summary>
        private static readonly int FieldHash = StringExtensionMethods.GetStableHashCode(ContainerProjectionRules.FieldKey);
        /// <summary>
        /// Tracks which ZNet and ZDOMan the projection was begun for and whether it is suspended;
        /// most entry points check Owns before touching world data.
        /// </summary>
        private static readonly ContainerProjectionSession Session = new ContainerProjectionSession();
        /// <summary>
        /// Maps every scene prefab that has a Container to its column count; membership here is
        /// also the test for whether a ZDO is a container.
        /// </summary>
        private static readonly Dictionary<int, int> Widths = new Dictionary<int, int>();
        /// <summary>
        /// Maps item prefab hashes to their projection kind; hashes missing here read as Unknown
        /// through Kind.
        /// </summary>
        private static readonly Dictionary<int, ContainerProjectionRules.Kind> Kinds = new Dictionary<int, ContainerProjectionRules.Kind>();
        /// <summary>
        /// ZDO ids written by a return path; each later PrepareSnapshot re-dirties them and
        /// requires them to be present in the save clone.
        /// </summary>
        private static readonly HashSet<ZDOID> Returned = new HashSet<ZDOID>();
        /// <summary>
        /// Zone to pending tokens whose record position lies in that zone, so zone and peer events
        /// only try records that can be placed there.
        /// </summary>
        private static readonly Dictionary<Vector2s, HashSet<long>> PendingZones = new Dictionary<Vector2s, HashSet<long>>();
        private static readonly int WoodChest = StringExtensionMethods.GetStableHashCode("piece_chest_wood");
        private static readonly ContainerWorldStore Store = new ContainerWorldStore();
        /// <summary>
        /// Ids whose cloned save data was patched; they are re-dirtied on each later save so their
        /// live data is saved again.
        /// </summary>
        private static readonly HashSet<ZDOID> PreviouslyProjected = new HashSet<ZDOID>();
        private static Harmony _patches;
        private static ZNetScene _scene;
        private static ObjectDB _database;
        /// <summary>
        /// The prefab and item counts below act as change detectors together with the cached
        /// instances, so Tables rebuilds only when a registry changed.
        /// </summary>
        private static int _prefabCount;
        private static int _itemCount;
        /// <summary>
        /// Built by the PrepareSave prefix and consumed once by the postfix; null means there is
        /// nothing to write into the snapshot.
        /// </summary>
        private static SavePlan _plan;
        /// <summary>
        /// While true, SaveChunks is refused; it is set before any work in PrepareSnapshot and
        /// cleared only after the plan has been applied.
        /// </summary>
        private static bool _blockedSave;

        /// Reports the native chest width.
        public static Func<string, int> NativeWidth;

        /// <summary>
        /// Patches once and registers Suspend with Ledger; a repeat call only registers Suspend
        /// again, and every call resumes the session.
        /// </summary>
        internal static void Init()
        {
            if (_patches is null)
            {
                Harmony patches = new Harmony(PatchId);
                Ledger.Add("container world projection", Suspend);
                _patches = patches;
                patches.PatchAll(typeof(Patches));
                // When Init runs after the server's ZNet has already started, the ZNet.Start
                // prefix will not fire for it, so the session is begun here.
                if (ZNet.instance && ZNet.instance.IsServer()) Begin(ZNet.instance);
            }
            else Ledger.Add("container world projection", Suspend);
            Session.Resume();
        }

        internal static void CaptureBeforeSuspend()
        {
            ZNet net = ZNet.instance;
            // Builds the tables while this session still owns the live network, so Tables can keep
            // serving them after suspension without rebuilding.
            if (_patches is not null && net && Session.Owns(net, net.m_zdoMan)) Guard("table capture", () => Tables());
        }

        /// <summary>
        /// After suspending, patches stay installed only on a server whose session is still owned;
        /// anywhere else all state is cleared and patches are removed.
        /// </summary>
        private static void Suspend()
        {
            Session.Suspend();
            ZNet net = ZNet.instance;
            if (!net || !net.IsServer() || !Session.Owns(net, net.m_zdoMan)) Unpatch();
        }

        private static void Unpatch()
        {
            End();
            _patches?.UnpatchSelf();
            _patches = null;
        }

        /// <summary>
        /// End runs first so no cached table, plan or pending data survives into a new session.
        /// </summary>
        private static void Begin(ZNet net)
        {
            End();
            Session.Begin(net, net.m_zdoMan);
        }

        private static void End()
        {
            Session.End();
            Widths.Clear();
            Kinds.Clear();
            Store.Clear();
            PreviouslyProjected.Clear();
            Returned.Clear();
            PendingZones.Clear();
            _plan = null;
            _blockedSave = false;
            _scene = null;
            _database = null;
        }

        /// <summary>
        /// Returns true only when both lookup tables hold entries. Widths is rebuilt when the scene
        /// instance or its prefab count changes, and Kinds when the item database or its count
        /// changes; otherwise cached tables are kept.
        /// </summary>
        private static bool Tables()
        {
            ZNetScene scene = ZNetScene.instance;
            ObjectDB db = ObjectDB.instance;
            // A suspended session keeps serving the tables it already has instead of reading
            // registries that may be changing.
            if (Session.Suspended && Widths.Count > 0 && Kinds.Count > 0) return true;
            if (!scene || !db || scene.m_namedPrefabs.Count == 0 || db.m_itemByHash.Count == 0) return false;
            if (!ReferenceEquals(scene, _scene) || _prefabCount != scene.m_namedPrefabs.Count)
            {
                Widths.Clear();
                foreach (KeyValuePair<int, GameObject> entry in scene.m_namedPrefabs)
                {
                    Container container = entry.Value ? entry.Value.GetComponentInChildren<Container>(true) : null;
                    if (!container) continue;
                    // A positive native width wins over the component's own; for example
                    // NativeWidth returning 8 for a prefab whose Container says 5 stores 8, while
                    // 0 or no delegate stores 5.
                    int native = NativeWidth?.Invoke(entry.Value.name) ?? 0;
                    Widths[entry.Key] = native > 0 ? native : container.m_width;
                }
                _scene = scene;
                _prefabCount = scene.m_namedPrefabs.Count;
            }
            if (!ReferenceEquals(db, _database) || _itemCount != db.m_itemByHash.Count)
            {
                Kinds.Clear();
                foreach (KeyValuePair<int, GameObject> entry in db.m_itemByHash)
                {
                    ItemDrop drop = entry.Value ? entry.Value.GetComponent<ItemDrop>() : null;
                    if (!drop || drop.m_itemData?.m_shared is null) continue;
                    string baseName = entry.Value.name;
                    // Runtime-defined items and names starting with "MW_" count as Ours; all
                    // others are Plain with a limit from the catalog when it lists the name, else
                    // the live stack size.
                    if (RuntimePrefabs.Defined(baseName) || baseName.StartsWith("MW_", StringComparison.Ordinal))
                        Kinds[entry.Key] = ContainerProjectionRules.Kind.Ours;
                    else Kinds[entry.Key] = ContainerProjectionRules.Kind.Plain(
                        VanillaItemCatalog.Maxima != null && VanillaItemCatalog.Maxima.TryGetValue(baseName, out int maximum)
                        ? maximum
                        : drop.m_itemData.m_shared.m_maxStackSize);
                }
                _database = db;
                _itemCount = db.m_itemByHash.Count;
            }
            return Widths.Count > 0 && Kinds.Count > 0;
        }

        /// <summary>
        /// Unknown is returned for any hash not in Kinds, including when Kinds is empty.
        /// </summary>
        private static ContainerProjectionRules.Kind Kind(int hash) =>
            Kinds.TryGetValue(hash, out ContainerProjectionRules.Kind kind) ? kind : ContainerProjectionRules.Kind.Unknown;

        /// <summary>
        /// Reads the live maximum stack size; 0 means the item prefab is unknown, and callers treat
        /// 0 as an item they can't handle.
        /// </summary>
        private static int Maximum(int hash)
        {
            GameObject prefab = ObjectDB.instance?.GetItemPrefab(hash);
            ItemDrop drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
            return drop?.m_itemData?.m_shared?.m_maxStackSize ?? 0;
        }

        private static byte[] Raw(ZDOID id, int hash) => ZDOExtraData.GetByteArray(id, hash, out byte[] value) ? value : null;

        private static string Text(ZDOID id) => ZDOExtraData.GetString(id, ZDOVars.s_items, out string value) ? value : null;

        /// <summary>
        /// Skips equal writes so unchanged data does not bump the revision; the revision rises only
        /// when ZDOExtraData.Set reports a change, so other peers sync only real changes.
        /// </summary>
        private static void Put(ZDO zdo, int hash, byte[] value)
        {
            byte[] current = Raw(zdo.m_uid, hash);
            if (current is not null && current.SequenceEqual(value)) return;
            if (ZDOExtraData.Set(zdo.m_uid, hash, value)) zdo.IncreaseDataRevision();
        }

        // Reads its private byte-array field.
        public static byte[] SavedTrailer(ZDO zdo) => ContainerProjectionRules.SavedTrailer(Raw(zdo.m_uid, FieldHash));

        // Removes its private byte-array field.
        public static void ClearSavedTrailer(ZDO zdo)
        {
            // A null result means there was nothing to change, so no write is made.
            byte[] updated = ContainerProjectionRules.ClearSavedTrailer(Raw(zdo.m_uid, FieldHash));
            if (updated is not null) Put(zdo, FieldHash, updated);
        }

        /// <summary>
        /// Does nothing unless the private field holds bytes; otherwise the rules rebuild items and
        /// field from both, and a null result leaves the ZDO untouched.
        /// </summary>
        private static void Restore(ZDO zdo, int width)
        {
            byte[] field = Raw(zdo.m_uid, FieldHash);
            if (field is null || field.Length == 0) return;
            ContainerProjectionRules.Restored restored = ContainerProjectionRules.Restore(
                Raw(zdo.m_uid, ZDOVars.s_items), field, Maximum, InventoryPersistence.Enabled, width);
            if (restored is null) return;
            Put(zdo, ZDOVars.s_items, restored.Items);
            Put(zdo, FieldHash, restored.Field);
        }

        private static void WorldLoaded(ZNet net)
        {
            ZDOMan manager = net.m_zdoMan;
            // A store that fails to load stops the whole load step, leaving pending records and
            // containers as they are.
            if (!Store.Load(manager)) return;
            IndexPendingZones();
            ReturnStored(manager);
            if (!Tables()) return;
            // Containers whose token still has a pending record are skipped here, because
            // ReturnRecord owns their restoration.
            foreach (ZDO zdo in manager.m_objectsByID.Values)
                if (Widths.TryGetValue(zdo.GetPrefab(), out int width) &&
                    !Store.Pending.ContainsKey(zdo.GetLong(StableObjectId.Hash)))
                    Restore(zdo, width);
        }

        /// <summary>
        /// Builds a fresh map holding the same entries, so a patch replaces a ZDO's whole map in
        /// the save table instead of editing the one already there.
        /// </summary>
        private static BinarySearchDictionary<int, T> Copy<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> table, ZDOID id)
        {
            BinarySearchDictionary<int, T> copy = new BinarySearchDictionary<int, T>();
            if (table.TryGetValue(id, out BinarySearchDictionary<int, T> existing))
                foreach (KeyValuePair<int, T> value in existing) copy[value.Key] = value.Value;
            return copy;
        }

        /// <summary>
        /// A persistent ZDO received by the owning server is marked dirty when it is a container
        /// prefab or carries items in either byte or text form, so it enters the next save
        /// selection.
        /// </summary>
        private static void Accepted(ZDO zdo)
        {
            ZNet net = ZNet.instance;
            if (net && net.IsServer() && Session.Owns(net, net.m_zdoMan) && zdo.Persistent &&
                (Widths.ContainsKey(zdo.GetPrefab()) || Raw(zdo.m_uid, ZDOVars.s_items) is not null || !string.IsNullOrEmpty(Text(zdo.m_uid))))
                net.m_zdoMan.SetDirtySector(zdo);
        }

        /// <summary>
        /// Runs before Container.Load. It restores projected items unless a 32-byte custody marker
        /// is present, then converts legacy text items into the byte array when the caller owns the
        /// container.
        /// </summary>
        private static void BeforeContainerLoad(Container container)
        {
            // An open container is left alone so its visible inventory is not rewritten under the
            // user.
            if (Session.Suspended || container.m_inUse) return;
            ZNet net = ZNet.instance;
            ZNetView view = container.m_nview;
            ZDO zdo = view?.GetZDO();
            if (zdo is null || !zdo.Persistent || !net || !Tables()) return;
            // A client acts only when ModuleSetParity.MayTalk allows it and it owns the ZDO.
            if (!net.IsServer() && (!ModuleSetParity.MayTalk || !view.IsOwner())) return;
            // A server defers to another owner of the ZDO.
            if (net.IsServer() && zdo.HasOwner() && !view.IsOwner()) return;
            if (Widths.TryGetValue(zdo.GetPrefab(), out int width))
            {
                byte[] marker = Raw(zdo.m_uid, ContainerWorldStore.MarkerHash);
                // A 32-byte marker means a pending record in the store holds part of this
                // container, so restoration is left to the return path.
                if (marker?.Length != 32) Restore(zdo, width);
            }
            // Legacy conversion applies only when no byte array exists yet and this peer owns the
            // ZDO.
            if (Raw(zdo.m_uid, ZDOVars.s_items) is not null || !view.IsOwner()) return;
            byte[] legacyPayload = ContainerProjectionRules.FromText(Text(zdo.m_uid));
            // The legacy payload is kept as text if it can't be read or if any piece names a
            // non-empty prefab with no live stack size.
            if (legacyPayload is null ||
                !ContainerProjectionRules.TryRead(legacyPayload, out List<ContainerProjectionRules.Piece> pieces, out byte[] _) ||
                pieces.Exists(item => item.Prefab != 0 && Maximum(item.Prefab) <= 0))
                return;
            // width stays 0 for a prefab not in Widths, so projection is skipped there; projection
            // also runs only when InventoryPersistence is off, and otherwise the raw payload is
            // stored.
            ContainerProjectionRules.Saved saved = !InventoryPersistence.Enabled && width > 0
                ? ContainerProjectionRules.Project(
                    legacyPayload, null, width, Kind, force: true)
                : null;
            Put(zdo, ZDOVars.s_items, saved?.Items ?? legacyPayload);
            if (saved is not null) Put(zdo, FieldHash, saved.Field);
            // Blanking the text after writing bytes prevents the same items from being converted a
            // second time.
            zdo.Set(ZDOVars.s_items, string.Empty);
        }

        /// <summary>
        /// Swallows any exception and logs a warning once per stage and exception type, so a
        /// failing step leaves its state as it was instead of breaking the patched game method.
        /// </summary>
        private static void Guard(string stage, Action action)
        {
            try { action(); }
            catch (Exception error) { MwLog.WarnOnce($"container-projection:{stage}:{error.GetType().Name}", $"Container projection deferred during {stage} ({error.GetType().Name})"); }
        }

        /// <summary>
        /// Rebuilt from scratch, so a token appears only in the zone of its current record
        /// position.
        /// </summary>
        private static void IndexPendingZones()
        {
            PendingZones.Clear();
            foreach (ContainerStoreRules.Record @record in Store.Pending.Values)
            {
                Vector2s zone = ZoneSystem.GetZone(@record.Position);
                if (!PendingZones.TryGetValue(zone, out HashSet<long> tokens)) PendingZones.Add(zone, tokens = new HashSet<long>());
                tokens.Add(@record.Token);
            }
        }

        private static void ReturnStored(ZDOMan manager)
        {
            if (Session.Suspended || Store.Pending.Count == 0 || !Tables() || !ZoneSystem.instance) return;
            // Iterates a copy because ReturnRecord adds, replaces and removes Pending entries,
            // then re-indexes zones to match the records left.
            foreach (ContainerStoreRules.Record @record in Store.Pending.Values.ToArray()) ReturnRecord(manager, @record);
            IndexPendingZones();
        }

        /// <summary>
        /// Tries only tokens indexed for this zone. Tokens whose record is gone afterwards are
        /// dropped, and the zone entry is removed once empty.
        /// </summary>
        private static void ReturnZone(Vector2s zone)
        {
            ZNet net = ZNet.instance;
            if (!net || !net.IsServer() || !Session.Owns(net, net.m_zdoMan) || Session.Suspended ||
                !PendingZones.TryGetValue(zone, out HashSet<long> tokens) || !Tables()) return;
            foreach (long token in tokens.ToArray())
            {
                if (Store.Pending.TryGetValue(token, out ContainerStoreRules.Record @record)) ReturnRecord(net.m_zdoMan, @record);
                if (!Store.Pending.ContainsKey(token)) tokens.Remove(token);
            }
            if (tokens.Count == 0) PendingZones.Remove(zone);
        }

        /// <summary>
        /// Returns one record's items. A missing source that is provably absent goes to position
        /// recovery. Otherwise the record is reconciled against the container's current data,
        /// restored where possible, and any rest is kept or placed in recovery chests.
        /// </summary>
        private static void ReturnRecord(ZDOMan manager, ContainerStoreRules.Record @record)
        {
            ZDO source = StableObjectId.Resolve(@record.Token);
            if (source is null)
            {
                // A token that can't be resolved and can't be proved absent is kept pending for a
                // later attempt.
                if (StableObjectId.CanProveAbsent(@record.Token)) ReturnByPosition(manager, @record);
                return;
            }
            // No return into a prefab with no width, a ZDO owned by another peer, or one queued
            // for destruction.
            if (!Widths.TryGetValue(source.GetPrefab(), out int width) || (source.HasOwner() && !source.IsOwner()) ||
                manager.m_destroySendList.Contains(source.m_uid)) return;
            Container container = ZNetScene.instance.FindInstance(source)?.GetComponentInChildren<Container>(true);
            if (container && container.m_inUse) return;
            ZDOID id = source.m_uid;
            string legacy = Text(id);
            byte[] raw = Raw(id, ZDOVars.s_items);
            // If both legacy text and a byte array exist the container's state is ambiguous and is
            // left alone; otherwise the text is parsed into bytes.
            if (!string.IsNullOrEmpty(legacy))
            {
                if (raw is not null) return;
                raw = ContainerProjectionRules.FromText(legacy);
                if (raw is null) return;
            }
            if (!ContainerProjectionRules.TryRead(raw, out List<ContainerProjectionRules.Piece> current, out byte[] _)) return;
            byte[] field = Raw(id, FieldHash);
            // The match flag tells the rules whether the container's marker still names this
            // record's generation, and the result is the custody still to be returned.
            byte[] remaining = ContainerProjectionRules.ReconcileCustody(
                raw, field, @record.Items, @record.Matches(Raw(id, ContainerWorldStore.MarkerHash)));
            // If the container already holds an item with no live stack size, restoration is
            // skipped. The contents are projected with world custody instead, and the detached
            // custody is joined with what remains.
            if (current.Exists(item => item.Prefab != 0 && Maximum(item.Prefab) <= 0))
            {
                ContainerProjectionRules.Saved saved = ContainerProjectionRules.Project(
                    raw, field, width, SaveKind, force: false, out bool blocked, worldCustody: true);
                if (saved is null) return;
                remaining = ContainerProjectionRules.JoinCustody(ContainerProjectionRules.DetachCustody(saved), remaining);
                WriteReturn(manager, source, saved.Items, saved.Field, legacy);
                SetRemaining(@record, remaining, source);
                if (container) container.Load();
                return;
            }
            ContainerProjectionRules.Restored restored = ContainerProjectionRules.RestoreCustody(
                raw, field, remaining, Maximum, InventoryPersistence.Enabled, width);
            // Nothing could be restored into the container, so the rest is stored against it and
            // offered to recovery chests beside it.
            if (restored is null)
            {
                SetRemaining(@record, remaining, source);
                manager.SetDirtySector(source);
                Returned.Add(id);
                if (Store.Pending.TryGetValue(@record.Token, out ContainerStoreRules.Record latest)) ReturnByPosition(manager, latest, source);
                return;
            }
            // Custody still inside the restored field is detached and becomes the record's new
            // remaining items, so nothing is held both in the field and in the store.
            ContainerProjectionRules.Saved republished = new ContainerProjectionRules.Saved { Field = restored.Field };
            byte[] custody = ContainerProjectionRules.DetachCustody(republished);
            WriteReturn(manager, source, restored.Items, republished.Field, legacy);
            SetRemaining(@record, custody, source);
            if (container) container.Load();
            // Reads the record again because SetRemaining replaced or removed it; any leftover
            // goes into chests near the container.
            if (Store.Pending.TryGetValue(@record.Token, out ContainerStoreRules.Record latestRecord)) ReturnByPosition(manager, latestRecord, source);
        }

        private static void WriteReturn(ZDOMan manager, ZDO source, byte[] items, byte[] @field, string legacy)
        {
            Put(source, ZDOVars.s_items, items);
            Put(source, FieldHash, field);
            // The legacy text is cleared only after the byte array is written, so the container
            // keeps its items either way.
            if (!string.IsNullOrEmpty(legacy)) source.Set(ZDOVars.s_items, string.Empty);
            manager.SetDirtySector(source);
            Returned.Add(source.m_uid);
        }

        private static void SetRemaining(ContainerStoreRules.Record @record, byte[] remaining, ZDO source)
        {
            // Null remaining removes the record and writes an empty marker on the source, so the
            // source no longer matches any record generation.
            if (remaining is null)
            {
                Store.Pending.Remove(@record.Token);
                if (source is not null) Put(source, ContainerWorldStore.MarkerHash, Array.Empty<byte>());
                return;
            }
            // The record follows the source container's current position when there is one, which
            // later decides its zone and where recovery chests go.
            ContainerStoreRules.Record updated = new ContainerStoreRules.Record(
                @record.Token, source?.GetPosition() ?? @record.Position, remaining);
            Store.Pending[@record.Token] = updated;
            if (source is not null) Put(source, ContainerWorldStore.MarkerHash, updated.Hash);
        }

        /// <summary>
        /// Places record items into new wood chests in the record's zone. Each chest takes as much
        /// as RecoveryChest packs, and the record is updated after each, so items left when no spot
        /// is found stay pending.
        /// </summary>
        private static void ReturnByPosition(ZDOMan manager, ContainerStoreRules.Record @record, ZDO source = null)
        {
            ZoneSystem zones = ZoneSystem.instance;
            Vector2s zone = ZoneSystem.GetZone(@record.Position);
            // Only a loaded zone has terrain and colliders for the placement tests.
            if (!zones.IsZoneLoaded(zone)) return;
            GameObject prefab = ZNetScene.instance.GetPrefab(WoodChest);
            ZNetView view = prefab ? prefab.GetComponent<ZNetView>() : null;
            Container container = prefab ? prefab.GetComponent<Container>() : null;
            // Requires the wood chest prefab to be persistent, to have a Container and to have a
            // width in Widths.
            if (!view || !view.m_persistent || !container || !Widths.TryGetValue(WoodChest, out int width)) return;
            byte[] remaining;
            byte[] packed = ContainerProjectionRules.RecoveryChest(@record.Items, width, container.m_height, RecoveryMaximum, out remaining);
            if (packed is null) return;
            // Existing containers in this zone's sector seed the used list, so new chests keep
            // their spacing from them.
            uint sector = ZoneSystem.SectorToIndex(zone.x, zone.y).Sector;
            List<Vector3> used = manager.m_objectsBySector[(int)sector]?
                .Where(zdo => Widths.ContainsKey(zdo.GetPrefab())).Select(zdo => zdo.GetPosition()).ToList() ?? new List<Vector3>();
            // Applies pending transform changes to physics so the raycasts and overlap tests below
            // see the current scene.
            Physics.SyncTransforms();
            foreach (Vector3 position in ChestPositions(@record.Position, zones, zone, used))
            {
                ZDO chest = manager.CreateNewZDO(position, WoodChest);
                chest.Persistent = true;
                chest.SetPrefab(WoodChest);
                chest.SetType(view.m_type);
                chest.SetDistant(view.m_distant);
                chest.SetRotation(Quaternion.identity);
                // Flags default items as already added so the packed list is the chest's only
                // content.
                chest.Set(ZDOVars.s_addedDefaultItems, true);
                chest.Set(ZDOVars.s_items, packed);
                manager.SetDirtySector(chest);
                Returned.Add(chest.m_uid);
                used.Add(position);
                // Saved after each chest, so a stop for lack of positions leaves the record
                // holding exactly what has not yet been placed.
                SetRemaining(@record, remaining, source);
                if (remaining is null) return;
                packed = ContainerProjectionRules.RecoveryChest(
                    remaining, width, container.m_height, RecoveryMaximum, out remaining);
                if (packed is null) return;
            }
        }

        // Wood chests need real capacity only.
        private static int RecoveryMaximum(int hash)
        {
            // For a Plain kind with catalog limit 50 and live stack size 100, this returns 50;
            // Ours or Unknown kinds return 100.
            int actual = Maximum(hash);
            ContainerProjectionRules.Kind kind = Kind(hash);
            return kind.Known && !kind.CyriBexOnly ? Math.Min(actual, kind.Maximum) : actual;
        }

        /// <summary>
        /// Lazily yields ground points in square rings of 2.5 m around origin. Each yielded point
        /// is checked against used at the moment it is produced, so positions the caller adds are
        /// respected by later candidates.
        /// </summary>
        private static IEnumerable<Vector3> ChestPositions(Vector3 origin, ZoneSystem zones, Vector2s zone, List<Vector3> used)
        {
            // Rings 0 to 6 give 1 + 8 + 16 + ... + 48 = 169 candidates, reaching 15 m from origin
            // along each axis.
            for (int ring = 0; ring <= 6; ++ring)
                for (int y = -ring; y <= ring; ++y)
                    for (int x = -ring; x <= ring; ++x)
                    {
                        // Keeps only the ring border: ring r has 8r cells where the larger of |x|
                        // and |y| equals r.
                        if (Math.Max(Math.Abs(x), Math.Abs(y)) != ring) continue;
                        Vector3 point = origin + new Vector3(2.5f * x, 0f, 2.5f * y);
                        // Rejects points outside the record's zone, with no terrain below, or on
                        // ground whose normal has y below 0.9, about 26 degrees of slope.
                        if (ZoneSystem.GetZone(point) != zone ||
                            !Physics.Raycast(new Vector3(point.x, 6000f, point.z), Vector3.down, out RaycastHit ground, 10000f,
                                zones.m_terrainRayMask, QueryTriggerInteraction.Ignore) ||
                            ground.normal.y < 0.9f) continue;
                        point.y = ground.point.y;
                        // Rejects points within 2.5 m of another container (squared distance 6.25)
                        // or where a chest-sized box overlaps solid geometry.
                        if (used.Any(other => (other - point).sqrMagnitude < 6.25f) ||
                            Physics.CheckBox(point + Vector3.up * .6f, new Vector3(.9f, .35f, .55f), Quaternion.identity,
                                zones.m_solidRayMask, QueryTriggerInteraction.Ignore))
                            continue;
                        yield return point;
                    }
        }

        /// <summary>
        /// Builds the SavePlan from live world data. Any early return or exception leaves _plan
        /// null and the save blocked, and an exception propagates to Guard.
        /// </summary>
        private static void PrepareSnapshot(ZDOMan manager)
        {
            _plan = null;
            _blockedSave = false;
            ZNet net = ZNet.instance;
            if (!net || !net.IsServer() || !Session.Owns(net, manager)) return;
            // Armed before SaveChunks can run.
            _blockedSave = true;
            manager.UpdateSaveState();
            if (!Store.Load(manager)) return;
            if (!Tables())
            {
                MwLog.WarnOnce("container-store:registry", "World save deferred until the container and item registries are ready.");
                return;
            }
            // Returns pending items before projecting, so containers show their contents as
            // updated by this step.
            ReturnStored(manager);
            SavePlan plan = new SavePlan();
            Dictionary<long, ContainerStoreRules.Record> table =
                new Dictionary<long, ContainerStoreRules.Record>(Store.Pending);
            // Containers patched in an earlier snapshot are dirtied so their live data is included
            // again.
            foreach (ZDOID id in PreviouslyProjected)
            {
                ZDO stale = manager.GetZDO(id);
                if (stale is not null) manager.SetDirtySector(stale);
            }
            // Return destinations must be in this snapshot; Apply fails if any is missing from the
            // clone.
            foreach (ZDOID id in Returned)
            {
                ZDO revived = manager.GetZDO(id);
                if (revived is null) continue;
                manager.SetDirtySector(revived);
                plan.Destinations.Add(id);
            }
            foreach (ZDO zdo in manager.m_objectsByID.Values)
            {
                if (!zdo.Persistent || !Widths.TryGetValue(zdo.GetPrefab(), out int width)) continue;
                ZDOID id = zdo.m_uid;
                long token = zdo.GetLong(StableObjectId.Hash);
                // A moved container with a matching marker moves its record too, so recovery later
                // targets the right zone.
                if (table.TryGetValue(token, out ContainerStoreRules.Record record) &&
                    record.Position != zdo.GetPosition() && record.Matches(Raw(id, ContainerWorldStore.MarkerHash)))
                    table[token] = new ContainerStoreRules.Record(token, zdo.GetPosition(), record.Items);
                byte[] raw = Raw(id, ZDOVars.s_items);
                string legacy = Text(id);
                if (raw is null && string.IsNullOrEmpty(legacy)) continue;
                bool legacyText = raw is null;
                // Containers holding both text and bytes are skipped, matching ReturnRecord's
                // ambiguity rule.
                if (!legacyText && !string.IsNullOrEmpty(legacy)) continue;
                byte[] field = Raw(id, FieldHash);
                // The force argument is on only for legacy text input; worldCustody lets the
                // projection move items into custody.
                ContainerProjectionRules.Saved saved = ContainerProjectionRules.Project(
                    raw ?? ContainerProjectionRules.FromText(legacy), field, width, SaveKind, legacyText, out _, true);
                if (saved is null) continue;
                byte[] custody = ContainerProjectionRules.DetachCustody(saved);
                if (custody is not null)
                {
                    token = StableObjectId.EnsureOnServer(zdo);
                    // Both throws leave the save blocked; Guard logs them and this save is
                    // skipped.
                    if (token == 0) throw new System.IO.InvalidDataException("A container has no stable identity");
                    table.TryGetValue(token, out record);
                    // A pending record whose generation differs from the container's marker can't
                    // safely be joined with new custody.
                    if (record is not null && !record.Matches(Raw(id, ContainerWorldStore.MarkerHash)))
                        throw new System.IO.InvalidDataException("A container with stored items has a different saved generation");
                    ContainerStoreRules.Record complete = new ContainerStoreRules.Record(
                        token, zdo.GetPosition(), ContainerProjectionRules.JoinCustody(custody, record?.Items));
                    table[token] = complete;
                    plan.Markers[id] = complete.Hash;
                }
                plan.Sources.Add(id, saved);
                if (legacyText) plan.Legacy.Add(id);
            }
            // All records, old and new, are packed together and page ZDOs are reserved; a null
            // result defers the save.
            plan.Pages = Store.Reserve(manager, ContainerStoreRules.Pack(table.Values));
            if (plan.Pages is null)
            {
                MwLog.WarnOnce("container-store:reserve", "World save deferred because container store pages could not be reserved.");
                return;
            }
            // Dirtying the sources pulls them into this save's chunk selection so Apply finds them
            // in the clone.
            foreach (ZDOID id in plan.Sources.Keys) manager.SetDirtySector(manager.GetZDO(id));
            _plan = plan;
        }

        /// <summary>
        /// Unknown items are treated as Ours when saving.
        /// </summary>
        private static ContainerProjectionRules.Kind SaveKind(int hash)
        {
            ContainerProjectionRules.Kind kind = Kind(hash);
            return kind.Known ? kind : ContainerProjectionRules.Kind.Ours;
        }

        /// <summary>
        /// Consumes the plan exactly once. Only a successful Apply clears the block on SaveChunks;
        /// a missing snapshot table or a ZDO absent from the clone keeps the save refused.
        /// </summary>
        private static void ProjectSnapshot(ZDOMan manager)
        {
            SavePlan plan = _plan;
            _plan = null;
            if (plan is null) return;
            var chunks = manager.m_saveData?.m_objectsByChunk;
            var byteTable = ZDOExtraData.s_saveByteArrays;
            var stringTable = ZDOExtraData.s_saveStrings;
            if (chunks is null || byteTable is null || stringTable is null || !plan.Apply(
                    new HashSet<ZDOID>(chunks.SelectMany(chunk => chunk.Item2).Select(zdo => zdo.m_uid)),
                    byteTable, stringTable))
            {
                MwLog.ErrorOnce("container-store:clone", "World save deferred because a required container or store page was missing from the snapshot.");
                return;
            }
            // Recorded so the next PrepareSnapshot dirties these containers and their live data is
            // saved again.
            PreviouslyProjected.UnionWith(plan.Sources.Keys);
            _blockedSave = false;
        }

        /// <summary>
        /// Everything one save must change in the cloned tables: projected items per container,
        /// custody markers, legacy text to blank, return destinations that must be present, and
        /// store pages.
        /// </summary>
        internal sealed class SavePlan
        {
            internal readonly Dictionary<ZDOID, ContainerProjectionRules.Saved> Sources = new Dictionary<ZDOID, ContainerProjectionRules.Saved>();
            internal readonly Dictionary<ZDOID, byte[]> Markers = new Dictionary<ZDOID, byte[]>();
            internal readonly HashSet<ZDOID> Legacy = new HashSet<ZDOID>();
            internal readonly HashSet<ZDOID> Destinations = new HashSet<ZDOID>();
            internal List<KeyValuePair<ZDOID, byte[]>> Pages = new List<KeyValuePair<ZDOID, byte[]>>();

            /// <summary>
            /// All-or-nothing: every required ZDO must be in the clone or nothing is changed, and
            /// all patches are built first and only then assigned into the tables.
            /// </summary>
            internal bool Apply(
                HashSet<ZDOID> cloned,
                Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> bytes,
                Dictionary<ZDOID, BinarySearchDictionary<int, string>> strings)
            {
                if (!Sources.Keys.All(cloned.Contains) || !Markers.Keys.All(cloned.Contains) ||
                    !Destinations.All(cloned.Contains) || Pages.Any(page => !cloned.Contains(page.Key))) return false;
                Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> bytePatches = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
                Dictionary<ZDOID, BinarySearchDictionary<int, string>> textPatches = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
                foreach (KeyValuePair<ZDOID, ContainerProjectionRules.Saved> entry in Sources)
                {
                    BinarySearchDictionary<int, byte[]> values = Copy(bytes, entry.Key);
                    values[ZDOVars.s_items] = entry.Value.Items;
                    values[FieldHash] = entry.Value.Field;
                    bytePatches.Add(entry.Key, values);
                    if (Legacy.Contains(entry.Key))
                    {
                        BinarySearchDictionary<int, string> texts = Copy(strings, entry.Key);
                        texts[ZDOVars.s_items] = string.Empty;
                        textPatches.Add(entry.Key, texts);
                    }
                }
                // A marker may belong to a container already patched above, so it joins that map
                // instead of replacing it.
                foreach (KeyValuePair<ZDOID, byte[]> entry in Markers)
                {
                    if (!bytePatches.TryGetValue(entry.Key, out BinarySearchDictionary<int, byte[]> values))
                        bytePatches.Add(entry.Key, values = Copy(bytes, entry.Key));
                    values[ContainerWorldStore.MarkerHash] = entry.Value;
                }
                foreach (KeyValuePair<ZDOID, byte[]> page in Pages)
                {
                    BinarySearchDictionary<int, byte[]> values = Copy(bytes, page.Key);
                    values[ContainerWorldStore.PayloadHash] = page.Value;
                    bytePatches.Add(page.Key, values);
                }
                // Whole maps are swapped in per ZDO, so maps already held by the tables are never
                // edited.
                foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, byte[]>> patch in bytePatches) bytes[patch.Key] = patch.Value;
                foreach (KeyValuePair<ZDOID, BinarySearchDictionary<int, string>> patch in textPatches) strings[patch.Key] = patch.Value;
                return true;
            }
        }

        /// <summary>
        /// Harmony hooks wiring the game's life cycle to the methods above; each prefix checks
        /// __runOriginal so nothing runs when another prefix has skipped the game method.
        /// </summary>
        private static class Patches
        {
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Start))]
            [HarmonyPrefix]
            private static void Opening(ZNet __instance, bool __runOriginal)
            {
                if (__runOriginal) Begin(__instance);
            }

            // Run after the native reader.
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.ServerLoadWorld))]
            [HarmonyPostfix]
            private static void Opened(ZNet __instance) => Guard("world load", () => WorldLoaded(__instance));

            /// <summary>
            /// Only the owned network's teardown acts: a suspended session is fully unpatched, an
            /// active one only clears its state.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.OnDestroy))]
            [HarmonyPostfix]
            private static void Closed(ZNet __instance)
            {
                if (!Session.Owns(__instance, __instance.m_zdoMan)) return;
                if (Session.Suspended) Unpatch();
                else End();
            }

            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
            [HarmonyPrefix]
            private static void Preparing(ZDOMan __instance, bool __runOriginal)
            {
                if (__runOriginal) Guard("chunk selection", () => PrepareSnapshot(__instance));
            }

            /// <summary>
            /// Last priority lets other postfixes finish the snapshot before the plan is written
            /// into it.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.PrepareSave))]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Ready(ZDOMan __instance) => Guard("save snapshot", () => ProjectSnapshot(__instance));

            /// <summary>
            /// Refuses the chunk save with a false result while blocked and the session owns this
            /// manager; otherwise the game method runs unless another prefix already skipped it.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.SaveChunks))]
            [HarmonyPrefix]
            private static bool SaveChunks(ZDOMan __instance, ref bool __result, bool __runOriginal)
            {
                if (!__runOriginal) return false;
                if (!_blockedSave || !Session.Owns(ZNet.instance, __instance)) return true;
                __result = false;
                return false;
            }

            /// <summary>
            /// Store page ZDOs are dropped from each sync list on the server, so peers never
            /// receive them.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.CreateSyncList))]
            [HarmonyPostfix]
            private static void FilterPages(List<ZDO> toSync)
            {
                if (Store.HasPages && ZNet.instance && ZNet.instance.IsServer())
                    toSync.RemoveAll(Store.IsPageId);
            }

            /// <summary>
            /// Clearing the cached database forces Kinds to be rebuilt from the updated registry
            /// before pending items are retried.
            /// </summary>
            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.UpdateRegisters))]
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void RegistryReady(ObjectDB __instance)
            {
                ZNet net = ZNet.instance;
                if (Store.Pending.Count > 0 && __instance == ObjectDB.instance &&
                    net && net.IsServer() && Session.Owns(net, net.m_zdoMan))
                {
                    _database = null;
                    Guard("item registry", () => ReturnStored(net.m_zdoMan));
                }
            }

            [HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.PokeLocalZone))]
            [HarmonyPostfix]
            private static void ZoneReady(Vector2s zoneID, bool __result)
            {
                // Runs only when the poke succeeded and the zone has pending tokens.
                if (__result && PendingZones.ContainsKey(zoneID)) Guard("zone load", () => ReturnZone(zoneID));
            }

            /// <summary>
            /// When a peer reports in, its zone is loaded if it has pending records, so returns can
            /// happen where players are.
            /// </summary>
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.RPC_ServerSyncedPlayerData))]
            [HarmonyPostfix]
            private static void PeerZone(ZNet __instance, ZRpc rpc)
            {
                if (PendingZones.Count == 0 || !__instance.IsServer() ||
                    Session.Suspended || !Session.Owns(__instance, __instance.m_zdoMan)) return;
                ZNetPeer peer = __instance.GetPeer(rpc);
                ZoneSystem zones = ZoneSystem.instance;
                if (peer is null || !peer.IsReady() || !zones) return;
                Vector3 position = peer.GetRefPos();
                // Positions beyond 10000 on either axis or NaN are ignored before any zone is
                // computed from them.
                if (Math.Abs(position.x) > 10000f || Math.Abs(position.z) > 10000f ||
                    float.IsNaN(position.x) || float.IsNaN(position.z)) return;
                Vector2s zone = ZoneSystem.GetZone(position);
                if (!PendingZones.ContainsKey(zone)) return;
                // A successful poke already triggers ReturnZone through the PokeLocalZone postfix;
                // a failed one tries the zone directly.
                Guard("peer zone load", () => { if (!zones.PokeLocalZone(zone)) ReturnZone(zone); });
            }

            /// <summary>
            /// Every deserialized ZDO is checked, so received containers join the next save
            /// selection.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize))]
            [HarmonyPostfix]
            private static void Received(ZDO __instance) => Accepted(__instance);

            /// <summary>
            /// Ordered before the patch with the named id and at very high priority, so items are
            /// restored before other Container.Load prefixes see the inventory.
            /// </summary>
            [HarmonyPatch(typeof(Container), nameof(Container.Load))]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.VeryHigh)]
            [HarmonyBefore("miteren.cyribex.equipment.containers")]
            private static void LoadingContainer(Container __instance, bool __runOriginal)
            {
                if (__runOriginal) Guard("container load", () => BeforeContainerLoad(__instance));
            }

            /// <summary>
            /// Blanks every non-empty text items value before ConvertContainers runs and keeps the
            /// originals in __state, so the game method does not convert them.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ConvertContainers))]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.VeryHigh)]
            private static void ProtectText(ZDOMan __instance, out Dictionary<ZDO, string> __state, bool __runOriginal)
            {
                __state = null;
                if (!__runOriginal) return;
                __state = new Dictionary<ZDO, string>();
                foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.String, ZDOVars.s_items))
                {
                    ZDO zdo = __instance.GetZDO(id);
                    string text = Text(id);
                    if (zdo is null || string.IsNullOrEmpty(text)) continue;
                    __state.Add(zdo, text); zdo.Set(ZDOVars.s_items, string.Empty);
                }
            }

            /// <summary>
            /// A finalizer puts the saved texts back even when ConvertContainers throws; null state
            /// means the prefix did nothing.
            /// </summary>
            [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ConvertContainers))]
            [HarmonyFinalizer]
            [HarmonyPriority(Priority.Last)]
            private static void RestoreText(Dictionary<ZDO, string> __state)
            {
                if (__state is null) return;
                foreach (KeyValuePair<ZDO, string> entry in __state) entry.Key.Set(ZDOVars.s_items, entry.Value);
            }
        }
    }
}
