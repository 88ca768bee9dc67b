using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace CyriBex.Core
{
    public static partial class InventoryPersistence
    {
        /// <summary>
        /// ZDO byte-array key under which a grave keeps an encoded ledger of the records it has
        /// already received; TickCore reads it to decide between recovering into the grave and
        /// stashing, and RestoreGraveCore adds or clears entries in it.
        /// </summary>
        internal static int ReceiptHash { get => GameState.ReceiptHash; }
        /// <summary>
        /// ZDO int key holding how many records the owner's ledger still keeps for this grave;
        /// GraveDespawn keeps the grave alive while it, or the legacy counter, is nonzero, and
        /// GraveSource moves it into the legacy counter as a negative value when a stable token is
        /// first minted.
        /// </summary>
        internal static int GravePendingHash { get => GameState.GravePendingHash; }

        /// <summary>
        /// Each property below forwards to one GameState table, so all parts of this partial class
        /// share a single set of per-world tables. WorldExited and the Init teardown clear them
        /// together.
        /// </summary>
        private static Dictionary<Inventory, Container> Containers { get => GameState.Containers; }
        /// <summary>
        /// Maps a container's ZDO id back to the loaded Container, so a source resolved to a ZDO
        /// (TickCore) or a legacy directory entry (RecoverLegacy) can reach the live grave object.
        /// </summary>
        private static Dictionary<ZDOID, Container> ByZdo { get => GameState.ByZdo; }
        private static HashSet<OverflowContainerLifetime> Lifetimes { get => GameState.Lifetimes; }
        /// <summary>
        /// Grid size recorded the first time a container is tracked; ProjectionSize reads it for
        /// non-grave containers, and later resizes by Install do not replace it.
        /// </summary>
        private static Dictionary<Inventory, Vector2i> Sizes { get => GameState.Sizes; }
        /// <summary>
        /// Inventories currently inside Inventory.Load; the RawItem prefix rebuilds items itself
        /// only for inventories in this set, and LoadedInventory removes the entry.
        /// </summary>
        private static HashSet<Inventory> Loading { get => GameState.Loading; }
        /// <summary>
        /// Inventories whose container finished a load or a serialized save; entries are added by
        /// the Load and Save finalizers and dropped by Forget.
        /// </summary>
        private static HashSet<Inventory> Ready { get => GameState.Ready; }
        /// <summary>
        /// In-memory ledger per player, filled lazily by Live through ReadCharacter; commits swap
        /// in a new ledger only after the character pages were written, so on failure the previous
        /// one stays.
        /// </summary>
        private static Dictionary<Player, OverflowLedgerRules> Players { get => GameState.Players; }
        /// <summary>
        /// Players whose saved ledger could not be read; their overflow is not restored,
        /// WriteCharacter does nothing for them, and saves take the deferred or live-snapshot path
        /// that keeps the raw pages.
        /// </summary>
        private static HashSet<Player> UnreadableCharacters { get => GameState.UnreadableCharacters; }
        private static Dictionary<Player, PlayerRestoreRetry> PlayerRetries { get => GameState.PlayerRetries; }
        /// <summary>
        /// Per inventory, the staged records with a nonzero prefab hash in package order; RawItem
        /// dequeues one per intercepted AddItem, so each rebuilt item gets its staged Id.
        /// </summary>
        private static Dictionary<Inventory, Queue<OverflowRules.Record>> NativeLoads { get => GameState.NativeLoads; }
        /// <summary>
        /// Id to live item per inventory, rebuilt on every Records call; writers prefer these
        /// objects, then the item named by a record's Origin, and only then rebuild from bytes.
        /// </summary>
        private static Dictionary<Inventory, Dictionary<string, ItemDrop.ItemData>> LiveItems { get => GameState.LiveItems; }
        /// <summary>
        /// Source to the time until which a server reply saying the grave is gone is trusted;
        /// Located sets it 3 seconds ahead.
        /// </summary>
        private static Dictionary<string, float> Missing { get => GameState.Missing; }
        /// <summary>
        /// Source to the time a Locate request was sent; TickCore resends after 5 seconds without a
        /// reply, and Located ignores replies for sources not in this table.
        /// </summary>
        private static Dictionary<string, float> Pending { get => GameState.Pending; }
        /// <summary>
        /// Records parsed from the native player package before the native load; RawItem removes
        /// each one it rebuilds, so whatever remains after the load is an item the game could not
        /// build, which Unbuilt then repositions.
        /// </summary>
        private static Dictionary<Player, List<OverflowRules.Record>> StagedPlayers { get => GameState.StagedPlayers; }
        /// <summary>
        /// Items pulled out of the bag during load because of their native tag, with the tag read;
        /// ReadCharacter passes them through PlainSaveRules.Rejoin so they reach the ledger.
        /// </summary>
        private static Dictionary<Player, List<KeyValuePair<OverflowRules.Record, PlainSaveRules.Tag>>> LiftedPlayers { get => GameState.LiftedPlayers; }
        /// <summary>
        /// Geometry the ledger was last aligned to, per player; Aligned passes it back in as the
        /// previous layout.
        /// </summary>
        private static Dictionary<Player, PlayerInventoryRules.Geometry> PendingGeometry { get => GameState.PendingGeometry; }
        private static Player _saving => PlayerInventoryPersistence.Saving;
        /// <summary>
        /// Hooks set by other modules; every call site null-checks them, and the Init teardown
        /// resets them all to null.
        /// </summary>
        public static bool InventoryEnabled;
        public static event Action<ItemDrop.ItemData> ItemRestored;
        public static Func<ItemDrop.ItemData, int> NativeMaximum;
        public static Func<Container, bool> RequestGraveOwnership;
        public static Func<Player, Inventory, bool> TakeGraveLayout;
        public static Func<Player, ItemDrop.ItemData, bool> PrepareGraveItem;
        public static Action<Inventory, PlayerInventoryRules.Geometry> PlayerLayout;
        public static Func<Inventory, List<OverflowRules.Record>, PlayerInventoryRules.Geometry> PlayerGeometry;
        public static Func<Inventory, List<OverflowRules.Record>, PlayerPlacementRules> WholePlayerPlacement;
        public static Func<Inventory, List<OverflowRules.Record>, PlayerPlacementRules> PlayerPlacement;
        public static Func<Inventory, OverflowRules.Record, Tuple<int, int>> PlayerSlot;
        public static Func<Inventory, OverflowRules.Record, PlayerInventoryRules.Geometry, PlayerRestorePhase> PlayerRestoreOrder;
        /// <summary>
        /// Ledger source name for overflow held from the player's own bag; grave overflow uses
        /// sources built by GraveSource instead.
        /// </summary>
        private const string PlayerSource = "inventory:player";
        private const string GravePrefix = "inventory:grave:";
        /// <summary>
        /// Written as the first int of every package built here and required by StageNativePlayer;
        /// record Data is always parsed with this item version.
        /// </summary>
        private const int NativeVersion = 110;
        /// <summary>
        /// ZDO byte-array keys of old container overflow pages; their presence makes
        /// ContainerLoaded and ContainerDestroyed run RecoverContainerPage.
        /// </summary>
        private static readonly int LedgerHash = "miteren.cyribex.overflow.v1".GetStableHashCode();
        private static readonly int RecoveryLedgerHash = "miteren.cyribex.overflow.v1.recovery:".GetStableHashCode();
        /// <summary>
        /// Record ids whose prefab could not be built; Buildable refuses known ids until
        /// SeeItemDatabase reports a changed item database.
        /// </summary>
        private static readonly UnbuildableEscrow Unbuildable = new UnbuildableEscrow();
        private static readonly OverflowRules.Record[] NoCustody = new OverflowRules.Record[0];
        /// <summary>
        /// Binds item instances to stable string ids; replaced by a fresh instance on world exit
        /// and teardown so no ids carry over.
        /// </summary>
        private static OverflowIdentityRules _identities = new OverflowIdentityRules();
        private const string UnreadableMessage = "Saved overflow data is unreadable; its raw bytes are kept untouched and no overflow is restored for that source";
        private static ZRoutedRpc _rpc;
        /// <summary>
        /// Set by the MoveInventoryToGrave prefix to the dying player and cleared in its finalizer;
        /// while set, grave saves treat that player as custodian even if the grave's owner field
        /// does not match yet.
        /// </summary>
        private static Player _moving;
        private static Inventory _movingInventory;
        /// <summary>
        /// Routed RPC names; TickCore registers them on the current ZRoutedRpc, and removal uses
        /// the same stable hash the registration keys on.
        /// </summary>
        private const string LocateRpc = "MW_OverflowLocate_v1";
        private const string LocatedRpc = "MW_OverflowLocated_v1";
        private const string LegacyJournalPrefix = "miteren.cyribex.overflow.legacy-grave-settlement.v1.";
        /// <summary>
        /// Inventory stamp taken before ReconcilePlayerPlacement restores, compared afterwards to
        /// decide whether Changed must fire.
        /// </summary>
        private static BagStamp _reconcileFrom;
        /// <summary>
        /// True only inside ReconcilePlayerPlacement; RestorePlayer then leaves the Changed call to
        /// the reconcile stamp comparison.
        /// </summary>
        private static bool _reconciling;
        /// <summary>
        /// Player inventory currently receiving a grave's MoveAll; GraveCell redirects items only
        /// into this inventory, and TookGrave restores the outer value so nested calls unwind
        /// correctly.
        /// </summary>
        private static Inventory _takingGrave;
        /// <summary>
        /// Grave directory and delivered receipts last received for _world and _legacyOwner; null
        /// until LegacyDirectory accepts an answer.
        /// </summary>
        private static LegacyGraveDirectory.Entry[] _legacyStones;
        private static Dictionary<string, string[]> _legacyReceipts;
        /// <summary>
        /// The container whose Save is running and its scope; each ContainerSaving pushes new
        /// values and ContainerSaved pops them from SaveScope.Previous and PreviousScope.
        /// </summary>
        private static Container _savingContainer;
        private static SaveScope _saveScope;
        private static long _legacyOwner;
        /// <summary>
        /// Re-entrancy guard shared by Normalize and ReconcilePlayerPlacement; TickCore also skips
        /// its body while it is set.
        /// </summary>
        private static bool _busy;
        /// <summary>
        /// Time.time before which TickCore skips its body; advanced by one second per run.
        /// </summary>
        private static float _next;
        /// <summary>
        /// World UID seen by the last tick; legacy recovery and source filtering compare against
        /// it, and LegacyDirectory drops answers for any other world.
        /// </summary>
        private static long _world;
        private static float _nextLegacyQuery;
        private static bool _active;
        /// <summary>
        /// Round-robin index into the grave source list; it grows without bound and is reduced
        /// modulo the current source count.
        /// </summary>
        private static int _sourceCursor;
        /// <summary>
        /// Marker written when an old container page is retired; a value of exactly one byte equal
        /// to 1 means the unreadable primary page was kept, and an empty value means both pages
        /// were consumed.
        /// </summary>
        private static readonly int RetiredContainerPageHash = "miteren.cyribex.overflow.v1.container-retired".GetStableHashCode();
        private static readonly byte[] RetiredWithUnreadablePrimary = new byte[] { 1 };
        /// <summary>
        /// Per ZDO, the primary and recovery arrays, item database and item count at the last
        /// failed recovery; RecoverContainerPage skips a retry while all four are unchanged,
        /// comparing the arrays by reference.
        /// </summary>
        private static readonly Dictionary<ZDOID, ValueTuple<byte[], byte[], ObjectDB, int>> LegacyPageFailures = new Dictionary<ZDOID, ValueTuple<byte[], byte[], ObjectDB, int>>();
        /// <summary>
        /// Legacy grave ZDO ids whose grave has been seen loaded, owned by the local player, and in
        /// a ready area; only these stones may be marked Ready for planning.
        /// </summary>
        private static readonly HashSet<ZDOID> LegacyZonesSeen = new HashSet<ZDOID>();

        internal static void NotifyRestored(ItemDrop.ItemData item)
        {
            // Null items are ignored so callers can pass results of builders that return null.
            if (item != null) ItemRestored?.Invoke(item);
        }

        internal static void NotifyRestored(IEnumerable<ItemDrop.ItemData> items)
        {
            // The event delegate is read once so the whole batch goes to the same handlers; a null
            // batch or no handlers does nothing, and null entries are skipped.
            var restored = ItemRestored;
            if (restored == null || items == null) return;
            foreach (var item in items)
                if (item != null) restored(item);
        }

        internal static bool ShouldWrite(bool durableContext)
        {
            // Writing requires Init to have run, inventory persistence to be enabled, and at least
            // one player projection hook to be set; the durable flag is passed on for
            // InventoryPersistenceRules to weigh.
            return _active && InventoryPersistenceRules.ShouldWrite(
                InventoryEnabled,
                PlayerInventoryPersistence.ProjectItems != null || PlayerInventoryPersistence.RestoreItems != null,
                durableContext);
        }

        /// <summary>
        /// Means writes are allowed in a durable context; load, restore and tick paths use it as
        /// their on switch.
        /// </summary>
        internal static bool Enabled => ShouldWrite(true);

        /// <summary>
        /// One per Container.Save frame. Serialized is set when Inventory.Save ran for that
        /// container, and Commit and Rollback are set by grave projection.
        /// GraveInventoryRules.CompleteSave runs one of them in the save finalizer.
        /// </summary>
        private sealed class SaveScope
        {
            public Container Previous;
            public SaveScope PreviousScope;
            public bool Serialized;
            public Action Commit;
            public Action Rollback;
        }

        private static int VanillaMaximum(ItemDrop.ItemData item)
        {
            // The NativeMaximum hook wins; without it the prefab's shared max stack size is used.
            return NativeMaximum?.Invoke(item) ?? item.m_shared.m_maxStackSize;
        }

        internal static void Init()
        {
            // Grave world commit handling is set up before any patch is applied, so patched saves
            // can rely on it.
            GraveWorldCommit.Init();
            var harmony = new Harmony("miteren.cyribex.core.inventorypersistence");
            LedgerTrack.Patch(harmony, "inventory persistence");
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(ContainerAccess.Patches));
            // Set only after all patches are applied; most entry points return early while it is
            // false.
            _active = true;
            // Teardown registered with the ledger: it turns the class off first, drops every hook,
            // destroys lifetime components, unregisters the RPC handlers and clears all per-world
            // tables and save state.
            Ledger.Add("inventory persistence state", () =>
            {
                _active = false;
                InventoryEnabled = false;
                NativeMaximum = null;
                TakeGraveLayout = null;
                PrepareGraveItem = null;
                ItemRestored = null;
                RequestGraveOwnership = null;
                PlayerPlacement = null;
                PlayerSlot = null;
                PlayerGeometry = null;
                WholePlayerPlacement = null;
                PlayerLayout = null;
                PlayerRestoreOrder = null;
                // Iterates a copy so Lifetimes can be cleared right after; null entries are
                // components that are already destroyed.
                foreach (var lifetime in Lifetimes.ToArray())
                    if (lifetime != null) UnityEngine.Object.Destroy(lifetime);
                Lifetimes.Clear();
                _identities = new OverflowIdentityRules();
                if (_rpc != null)
                {
                    _rpc.m_functions.Remove(LocateRpc.GetStableHashCode());
                    _rpc.m_functions.Remove(LocatedRpc.GetStableHashCode());
                }
                Containers.Clear();
                ByZdo.Clear();
                Sizes.Clear();
                Loading.Clear();
                Ready.Clear();
                Players.Clear();
                LiveItems.Clear();
                Missing.Clear();
                Pending.Clear();
                UnreadableCharacters.Clear();
                PlayerRetries.Clear();
                StagedPlayers.Clear();
                LiftedPlayers.Clear();
                PendingGeometry.Clear();
                NativeLoads.Clear();
                Unbuildable.Clear();
                LegacyPageFailures.Clear();
                ContainerAccess.Clear();
                _rpc = null;
                _savingContainer = null;
                _saveScope = null;
                _moving = null;
                _movingInventory = null;
                _takingGrave = null;
                _busy = false;
                _next = 0f;
                _world = 0L;
                _sourceCursor = 0;
            });
        }

        internal static void SavePlayer(Player player, ZPackage package)
        {
            var inventory = player.GetInventory();
            var pages = PlayerInventoryRules.CaptureCharacter(player.m_customData);
            var records = Records(inventory);
            var geometry = Geometry(inventory);
            // Visible records are resolved through ReadItem, which relies on LiveItems having been
            // filled by the Records call above for this same inventory.
            Func<List<OverflowRules.Record>, byte[]> serialize = visible => WriteNative(visible, r => ReadItem(inventory, r));
            // The whole-bag save runs first; if it throws, the character pages captured above are
            // restored and the deferred writer produces the bytes instead.
            var bytes = InventoryPersistenceRules.SaveOrFallback<byte[]>(
                () =>
                {
                    // An unreadable character never runs the whole-bag save, so its raw pages are
                    // not overwritten.
                    if (!CharacterReadable(player)) return DeferredPlayerBytes(player, records, serialize);
                    return PlayerInventoryRules.SaveWhole<byte[]>(records, Aligned(player), player.GetPlayerID(), geometry, PlayerRows(player), player.m_customData, serialize,
                        NativeRecord, r => PlayerSlot?.Invoke(inventory, r), r => Target(inventory, r));
                },
                () => PlayerInventoryRules.RestoreCharacter(player.m_customData, pages),
                () => DeferredPlayerBytes(player, records, serialize),
                exception => WarnCharacter(player, exception));
            // Bytes are written one at a time, so the package receives the inventory blob inline
            // with no extra length prefix.
            foreach (var b in bytes)
                package.Write(b);
        }

        private static byte[] DeferredPlayerBytes(Player player, List<OverflowRules.Record> records, Func<List<OverflowRules.Record>, byte[]> serialize)
        {
            // The readability flag tells the deferred save whether the in-memory ledger may be
            // used or only the live bag and raw pages.
            return PlayerInventoryRules.SaveWholeDeferred<byte[]>(records, Aligned(player), player.GetPlayerID(), !UnreadableCharacters.Contains(player), player.m_customData, serialize,
                Geometry(player.GetInventory()), PlayerRows(player), NativeRecord,
                r => PlayerSlot?.Invoke(player.GetInventory(), r),
                r => Target(player.GetInventory(), r));
        }

        /// <summary>
        /// Decides whether a record may be written as a plain native item. A live item supplies
        /// prefab and quest flag directly. Otherwise the record must be buildable, or it is kept in
        /// custody. Quest items are never written as plain items, and a prefab must exist and be
        /// defined in RuntimePrefabs.
        /// </summary>
        private static PlainSaveRules.Place Target(Inventory inventory, OverflowRules.Record record)
        {
            GameObject prefab;
            bool quest;
            if (LiveItems.TryGetValue(inventory, out var live) && live.TryGetValue(record.Id, out var item))
            {
                prefab = item.m_dropPrefab;
                quest = item.m_shared.m_questItem;
            }
            else
            {
                if (!Buildable(record)) return PlainSaveRules.Place.Kept;
                prefab = ObjectDB.instance.GetItemPrefab(ItemDrop.ItemData.Load(new ZPackage(record.Data), (Version.Item)NativeVersion).Item1);
                var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                quest = drop != null && drop.m_itemData.m_shared.m_questItem;
            }
            return PlainSaveRules.Target(PlainSaveRules.Writable(prefab != null, prefab != null && RuntimePrefabs.Defined(prefab.name)), !quest);
        }

        private static PlayerInventoryRules.Geometry Geometry(Inventory inventory, List<OverflowRules.Record> records = null)
        {
            // Without the PlayerGeometry hook the geometry is the inventory's width and height,
            // with every row counted as a base row.
            return PlayerGeometry?.Invoke(inventory, records) ?? new PlayerInventoryRules.Geometry(inventory.m_width, inventory.m_height, inventory.m_height);
        }

        private static void SaveProjected(Inventory inventory, ZPackage package, Player player, Container container)
        {
            // The custodian is the player being saved, or for a grave the player moving into it,
            // else the local player; for other containers it is null and no character pages are
            // captured.
            var owner = player;
            if (owner is null)
                owner = container != null && container.GetComponent<TombStone>() != null ? _moving ?? Player.m_localPlayer : null;
            var pages = owner != null ? OverflowLedgerRules.CaptureCharacter(owner.m_customData) : null;
            Action rollback = () =>
            {
                if (pages != null) OverflowLedgerRules.RestoreCharacter(owner.m_customData, pages);
            };
            // SaveProjectedCore picks the path. Projection runs first; a player save whose
            // character is unreadable goes straight to the live snapshot. A failed projection
            // rolls back the captured pages and then tries bounded player bytes, or the
            // container's last-resort chain.
            var bytes = SaveProjectedCore(
                () =>
                {
                    var projected = new ZPackage();
                    Project(inventory, projected, player, container);
                    return projected.GetArray();
                },
                rollback,
                container == null && owner != null,
                () => CharacterReadable(owner),
                () => Fallback(inventory, player, container, owner),
                () => RecoveryBytes(inventory, owner),
                () => ContainerCustodyRules.LastResort(
                    () => Fallback(inventory, player, container, owner),
                    rollback,
                    () => container?.m_nview?.GetZDO()?.GetByteArray(ZDOVars.s_items, null),
                    () => RawBytes(inventory),
                    exception => MwLog.WarnOnce(InventoryPersistenceRules.TickWarningKey("fallback", exception), "The bounded overflow save failed; the last saved items are kept and custody is unchanged (" + exception.GetType().Name + ")")),
                exception =>
                {
                    // A failure for an unreadable custodian is logged through the throttled
                    // character warning, not the generic one.
                    if (owner != null && !CharacterReadable(owner))
                    {
                        WarnCharacter(owner, exception);
                        return;
                    }
                    MwLog.WarnOnce(InventoryPersistenceRules.TickWarningKey("save", exception), "Overflow projection failed; prior custody retained");
                },
                exception => MwLog.WarnOnce(InventoryPersistenceRules.TickWarningKey("fallback", exception), "Bounded player save failed; writing a complete recovery snapshot (" + exception.GetType().Name + ": " + exception.Message + ")"),
                () => SafeLiveBytes(inventory, owner));
            foreach (var b in bytes)
                package.Write(b);
        }

        internal static byte[] SaveProjectedCore(Func<byte[]> project, Action rollback, bool player, Func<bool> readable, Func<byte[]> bounded, Func<byte[]> recovery, Func<byte[]> containerFallback, Action<Exception> warn, Action<Exception> warnRecovery, Func<byte[]> liveSnapshot)
        {
            // For a player save with an unreadable character no projection is tried, so neither
            // the ledger nor the character pages change.
            if (player && !readable()) return liveSnapshot();
            return InventoryPersistenceRules.SaveOrFallback<byte[]>(project, rollback,
                () => player ? InventoryPersistenceRules.PlayerFallback<byte[]>(bounded, rollback, recovery, warnRecovery) : containerFallback(),
                warn);
        }

        private static byte[] RecoveryBytes(Inventory inventory, Player owner)
        {
            // Each item keeps its bound identity unless another item in this snapshot already used
            // it; then it gets a fresh GUID, so the recovery records always have distinct Ids.
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var records = SaveItems(inventory).Select(item =>
            {
                var id = _identities.For(item);
                while (!ids.Add(id))
                    id = Guid.NewGuid().ToString("N");
                return Record(item, id);
            }).ToList();
            return PlayerInventoryRules.RecoverySave<byte[]>(records, Live(owner), owner.GetPlayerID(), InventoryPersistenceRules.VanillaWidth, PlayerRows(owner),
                visible =>
                {
                    var package = new ZPackage();
                    WriteVisible(package, visible);
                    return package.GetArray();
                },
                owner.m_customData, r => PlayerSlot?.Invoke(inventory, r), NativeRecord);
        }

        private static byte[] Fallback(Inventory inventory, Player player, Container container, Player owner)
        {
            // Non-grave containers never move anything into a ledger here. A non-owner returns the
            // stored ZDO bytes unchanged, and the owner dumps the live inventory natively.
            var grave = container != null && container.GetComponent<TombStone>() != null;
            if (container != null && !grave)
            {
                var containerZdo = container.m_nview?.GetZDO();
                if (containerZdo != null && !container.m_nview.IsOwner())
                    return containerZdo.GetByteArray(ZDOVars.s_items, null);
                return ContainerBytes(inventory);
            }
            // A grave owned by the custodian's local peer, or one being filled by a death move,
            // takes the full deferred grave recovery path. SafeGraveBytes requires that a
            // container save is running.
            if (grave && owner != null && container.m_nview != null && container.m_nview.IsOwner() && container.m_nview.GetZDO() != null)
            {
                if (_moving != null || container.m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) == owner.GetPlayerID())
                    return SafeGraveBytes(inventory, owner, container);
            }
            var package = new ZPackage();
            var size = ProjectionSize(inventory, player, container);
            List<OverflowRules.Record> held = null;
            var records = Records(inventory);
            // The player bag is projected against an empty ledger, so only overflow from the bag
            // itself is held. A grave is split by FallbackVisible, which hands the overflow to the
            // callback.
            if (container == null)
            {
                var projection = PlayerInventoryRules.Save(new OverflowLedgerRules(), owner.GetPlayerID(), records, size.x, size.y, null, PlayerSource, true,
                    r => PlayerSlot?.Invoke(inventory, r), NativeRecord);
                held = projection.Overflow;
                WriteVisible(package, projection.Visible, inventory);
            }
            else
            {
                WriteVisible(package, InventoryPersistenceRules.FallbackVisible(records, size.x, size.y, items => held = items), inventory);
            }
            var zdo = container?.m_nview?.GetZDO();
            // Another peer owns this container's data, so its stored items are returned as they
            // are, and the local projection is used only when nothing is stored.
            if (container != null && (zdo == null || !container.m_nview.IsOwner()))
                return zdo?.GetByteArray(ZDOVars.s_items, null) ?? package.GetArray();
            // Without a custodian, overflow has nowhere to go. An empty overflow just returns the
            // visible package, and anything held throws, so the caller falls through to its next
            // fallback and no items are lost.
            if (!ContainerCustodyRules.HasCustodian(owner != null, grave, _moving != null, grave ? zdo.GetLong(ZDOVars.s_owner, 0L) : 0L, owner != null ? owner.GetPlayerID() : 0L))
            {
                if (held.Count == 0) return package.GetArray();
                throw new InvalidOperationException("Grave overflow custodian is unavailable");
            }
            var ownerId = owner.GetPlayerID();
            var source = grave ? GraveSource(zdo) : PlayerSource;
            // The held overflow is added to the source's existing records on a copy of the live
            // ledger and written as the recovery page. The live page is cleared, and the
            // unreadable and retry marks are dropped so later reads start fresh.
            var ledger = Live(owner).Clone();
            ledger.Replace(ownerId, source, ledger.Get(ownerId, source).Concat(held));
            OverflowLedger.WriteRecovery(owner.m_customData, ledger);
            PlayerInventoryRules.ClearLivePage(owner.m_customData);
            UnreadableCharacters.Remove(owner);
            PlayerRetries.Remove(owner);
            return package.GetArray();
        }

        /// <summary>
        /// Native layout: version int, item count as ushort, then each item's own serialization.
        /// ContainerBytes validates stack counts before calling this.
        /// </summary>
        private static byte[] RawBytes(Inventory inventory)
        {
            var items = SaveItems(inventory).ToArray();
            var package = new ZPackage();
            package.Write(NativeVersion);
            package.Write((ushort)items.Length);
            foreach (var item in items)
                item.Save(package);
            return package.GetArray();
        }

        internal static IEnumerable<ItemDrop.ItemData> SaveItems(Inventory inventory)
        {
            // Zero-stack items are never saved; NativeSaveState detaches exactly these before
            // native serialization.
            return inventory.GetAllItems().Where(item => item.m_stack != 0);
        }

        internal static byte[] ContainerBytes(Inventory inventory)
        {
            ContainerCustodyRules.ValidateNative(SaveItems(inventory).Select(item => item.m_stack));
            return RawBytes(inventory);
        }

        private static bool PrepareContainerSave(Inventory inventory)
        {
            // The player's own inventory is saved through SavePlayer, so the native path is left
            // untouched here.
            if (_saving != null && _saving.GetInventory() == inventory) return false;
            Containers.TryGetValue(inventory, out var container);
            // The context is durable only when the inventory belongs to the container whose
            // Container.Save is running right now.
            if (!ShouldWrite(container != null && container == _savingContainer)) return false;
            // During a death move the grave is first rebuilt in native layout, so the native save
            // writes what the grave plan expects.
            if (container.GetComponent<TombStone>() != null && inventory == _movingInventory)
                PrepareNativeGrave(inventory);
            return true;
        }

        private static byte[] SafeLiveBytes(Inventory inventory, Player owner)
        {
            // Items are resolved from the live object with the record's Id, then from the item it
            // was split from (Origin), and only then rebuilt from the record bytes.
            return PlayerInventoryRules.SaveSafeLive<byte[]>(Records(inventory), Live(owner), owner.GetPlayerID(), InventoryPersistenceRules.VanillaWidth, PlayerRows(owner), !UnreadableCharacters.Contains(owner), owner.m_customData,
                visible => WriteNative(visible, r =>
                {
                    if (LiveItems[inventory].TryGetValue(r.Id, out var live)) return live;
                    if (r.Origin != null && LiveItems[inventory].TryGetValue(r.Origin, out var origin)) return origin;
                    return Item(r);
                }),
                r => PlayerSlot?.Invoke(inventory, r), PlayerSource, NativeRecord);
        }

        private static byte[] SafeGraveBytes(Inventory inventory, Player owner, Container grave)
        {
            // Only valid inside ContainerSaving for this grave, because its writes go into
            // _saveScope.Commit and Rollback.
            if (_saveScope == null || grave != _savingContainer)
                throw new InvalidOperationException("Grave recovery requires a container save");
            var zdo = grave.m_nview.GetZDO();
            var source = GraveSource(zdo);
            // The save plans against a copy of custom data. Commit copies those pages into the
            // real character only after the native save succeeded.
            var character = new Dictionary<string, string>(owner.m_customData);
            List<OverflowRules.Record> visible = null;
            var bytes = PlayerInventoryRules.SaveSafeLive<byte[]>(Records(inventory), Live(owner), owner.GetPlayerID(), InventoryPersistenceRules.VanillaWidth, InventoryPersistenceRules.GraveHeight, !UnreadableCharacters.Contains(owner), character,
                plan =>
                {
                    visible = plan;
                    return WriteNative(plan, r =>
                    {
                        if (LiveItems[inventory].TryGetValue(r.Id, out var live)) return live;
                        if (r.Origin != null && LiveItems[inventory].TryGetValue(r.Origin, out var origin)) return origin;
                        return Item(r);
                    });
                },
                null, source, NativeRecord);
            // The ledger staged in the copied pages becomes the live ledger on commit; its grave
            // source count is written as the grave's pending count.
            PlayerInventoryRules.TryReadLive(character, owner.GetPlayerID(), out OverflowLedgerRules pending, null, null);
            var rollback = CaptureInventory(inventory);
            // Records the grave's stored items and pending count as they are before the save, so
            // Rollback can put both back or remove them.
            var state = new GraveInventoryRules.SaveState<Player>(Players, owner, owner.m_customData, zdo.GetByteArray(ZDOVars.s_items, null), zdo.GetInt(GravePendingHash, 0),
                items =>
                {
                    if (items == null)
                    {
                        zdo.RemoveByteArray(ZDOVars.s_items);
                        return;
                    }
                    zdo.Set(ZDOVars.s_items, items);
                },
                count => zdo.Set(GravePendingHash, count, false));
            // Runs from the Container.Save finalizer after native serialization. The visible plan
            // is installed into the grave, and a deferred install throws so CompleteSave can roll
            // back.
            _saveScope.Commit = () =>
            {
                if (!Install(inventory, visible, null, false))
                    throw new InvalidOperationException("Grave recovery installation deferred");
                Players[owner] = pending;
                OverflowLedgerRules.RestoreCharacter(owner.m_customData, OverflowLedgerRules.CaptureCharacter(character));
                zdo.Set(GravePendingHash, pending.Get(owner.GetPlayerID(), source).Count, false);
            };
            _saveScope.Rollback = () =>
            {
                rollback();
                state.Rollback();
                // Syncing the revision makes the container treat the restored ZDO data as its own
                // and not reload it.
                grave.m_lastRevision = zdo.DataRevision;
            };
            return bytes;
        }

        internal static byte[] WriteNative(List<OverflowRules.Record> records, Func<OverflowRules.Record, ItemDrop.ItemData> resolve)
        {
            var package = new ZPackage();
            package.Write(NativeVersion);
            package.Write((ushort)records.Count);
            foreach (var record in records)
            {
                // Each record gets a clone of its resolved item, so live items keep their own
                // stack, position and tag; the native tag is set or removed to match the record.
                var item = resolve(record).Clone();
                item.m_stack = record.Count;
                item.m_gridPos = new Vector2i(record.X, record.Y);
                if (record.NativeTag != null)
                    item.m_customData[PlainSaveRules.TagKey] = record.NativeTag;
                else
                    item.m_customData.Remove(PlainSaveRules.TagKey);
                item.Save(package);
            }
            return package.GetArray();
        }

        /// <summary>
        /// True when the record's prefab hash matches a catalog entry. Its Maximum is then lowered
        /// to the catalog maximum, so a Maximum of 200 against a catalog value of 50 becomes 50.
        /// Without a catalog it returns false.
        /// </summary>
        private static bool NativeRecord(OverflowRules.Record record)
        {
            var hash = ItemDrop.ItemData.Load(new ZPackage(record.Data), (Version.Item)NativeVersion).Item1;
            if (VanillaItemCatalog.Maxima == null) return false;
            foreach (var pair in VanillaItemCatalog.Maxima)
            {
                if (pair.Key.GetStableHashCode() == hash)
                {
                    record.Maximum = Math.Min(record.Maximum, pair.Value);
                    return true;
                }
            }
            return false;
        }

        private static bool HasLegacyContainerBytes(ZDO zdo)
        {
            return zdo.GetByteArray(LedgerHash, null) != null || zdo.GetByteArray(RecoveryLedgerHash, null) != null;
        }

        private static bool HasContainerPage(ZDO zdo)
        {
            // With a retirement marker, a page still counts only when the marker keeps an
            // unreadable primary and that primary is still stored.
            var retired = zdo.GetByteArray(RetiredContainerPageHash, null);
            if (retired != null)
                return KeepsUnreadablePrimary(retired) && zdo.GetByteArray(LedgerHash, null) != null;
            return HasLegacyContainerBytes(zdo);
        }

        public static IList<OverflowRules.Record> ContainerCustody(ZDO zdo, int maxBytes = 0)
        {
            // Returns the shared empty array whatever the arguments are.
            return NoCustody;
        }

        public static ContainerCustodyRules.EditStatus EditContainerCustody(ZDO zdo, Func<OverflowRules.Record, bool> remove, Func<OverflowRules.Record, byte[]> rewrite, int maxBytes, out ContainerCustodyRules.Edit edit)
        {
            // The edit output is always null. A ZDO with no page reports Nothing, and any page
            // reports Refused.
            edit = null;
            if (zdo == null || !HasContainerPage(zdo)) return ContainerCustodyRules.EditStatus.Nothing;
            return ContainerCustodyRules.EditStatus.Refused;
        }

        internal static void LoadPreview(Player player, long owner)
        {
            // A preview is shown only while the owner is not yet known, so it never doubles a real
            // restore.
            if (!Enabled || OverflowLedgerRules.OwnerKnown(player.GetPlayerID())) return;
            // Preview items are added straight to the item list, bypassing AddItem, and then
            // re-equipped like restored items.
            var items = PlayerInventoryRules.Preview<ItemDrop.ItemData>(player.m_customData, owner, Item, item => item.m_equipped);
            NotifyRestored(items);
            player.GetInventory().m_inventory.AddRange(items);
            EquipRestored(player);
        }

        internal static void LoadPlayer(Player player)
        {
            Action rollback = null;
            Dictionary<string, string> pages = null;
            try
            {
                // Unknown owners are skipped before any state is captured, so nothing changes for
                // them.
                if (!OverflowLedgerRules.OwnerKnown(player.GetPlayerID())) return;
                pages = PlayerInventoryRules.CaptureCharacter(player.m_customData);
                var inventory = player.GetInventory();
                var previousGeometry = Geometry(inventory);
                // The rollback restores the previous layout through the hook first; the finally
                // block makes sure the items are restored even if the layout hook throws.
                var rollbackItems = CaptureInventory(inventory);
                rollback = () =>
                {
                    try
                    {
                        PlayerLayout?.Invoke(inventory, previousGeometry);
                    }
                    finally
                    {
                        rollbackItems();
                    }
                };
                // RestoreTransaction runs the read and restore. On failure it runs the rollback,
                // restores the pages and marks the player unreadable, then unequips, signals
                // Changed and re-equips to resync the bag.
                InventoryPersistenceRules.RestoreTransaction(
                    () =>
                    {
                        Players[player] = ReadCharacter(player);
                        if (!UnreadableCharacters.Contains(player)) RestorePlayer(player, PlayerSource);
                    },
                    rollback,
                    () => PlayerInventoryRules.RestoreCharacter(player.m_customData, pages),
                    () =>
                    {
                        Players.Remove(player);
                        LiveItems.Remove(player.GetInventory());
                        UnreadableCharacters.Add(player);
                    },
                    () => player.UnequipAllItems(),
                    () => player.GetInventory().Changed(false, false),
                    () => EquipRestored(player),
                    exception => WarnCharacter(player, exception));
                // The staged and lifted load data are dropped only after a successful read that is
                // not waiting on a deferred retry, since a later retry still needs them.
                if (!UnreadableCharacters.Contains(player) && Players.ContainsKey(player))
                {
                    if (!PlayerRetries.TryGetValue(player, out var retry) || !retry.Deferred)
                    {
                        StagedPlayers.Remove(player);
                        LiftedPlayers.Remove(player);
                    }
                }
            }
            catch (Exception exception)
            {
                // Reached when the transaction itself throws. The same cleanup is repeated by
                // hand, and the warning is shielded so a logging failure cannot escape the load.
                rollback?.Invoke();
                if (pages != null) PlayerInventoryRules.RestoreCharacter(player.m_customData, pages);
                Players.Remove(player);
                LiveItems.Remove(player.GetInventory());
                UnreadableCharacters.Add(player);
                Resync(player, rollback);
                try
                {
                    WarnCharacter(player, exception);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Each step is isolated so one failure does not stop the rest. The closing rollback call
        /// is outside any try, so an exception from it reaches the caller.
        /// </summary>
        private static void Resync(Player player, Action rollback)
        {
            if (rollback == null) return;
            try
            {
                player.UnequipAllItems();
                rollback();
            }
            catch (Exception)
            {
            }
            try
            {
                player.GetInventory().Changed(false, false);
            }
            catch (Exception)
            {
            }
            try
            {
                EquipRestored(player);
            }
            catch (Exception)
            {
            }
            rollback();
        }

        private static void EquipRestored(Player player)
        {
            foreach (var item in player.GetInventory().GetEquippedItems())
                EquipRestored(player, item);
        }

        private static void EquipRestored(Player player, ItemDrop.ItemData item)
        {
            // Packs are flagged so the rules can treat pack equipment separately when re-equipping
            // through HandEquipment.
            var pack = item.m_dropPrefab != null && PackRules.Is(item.m_dropPrefab.name);
            InventoryPersistenceRules.EquipRestored(item, pack,
                restored => HandEquipment.Current.Read(player, restored).Equipped,
                restored => InventoryPersistenceRules.RestoreEquipResult(HandEquipment.Current.Equip(player, restored, HandRole.Native, false)),
                () => HandEquipment.Current.Restoring(player));
        }

        public static bool Keep(Player player, string source, ItemDrop.ItemData item, int units)
        {
            // Items without shared data or a drop prefab, and non-positive unit counts, are
            // refused before anything is recorded.
            if (item == null || item.m_shared == null || item.m_dropPrefab == null || units <= 0) return false;
            OverflowRules.Record one;
            try
            {
                // The record is made from an unequipped copy with a fresh GUID, so the stored
                // entry never claims the live item's identity or equipped state.
                var copy = item.Clone();
                copy.m_equipped = false;
                one = Record(copy, Guid.NewGuid().ToString("N"));
            }
            catch (Exception exception)
            {
                KeptWarning("record", exception);
                return false;
            }
            // The stored maximum comes from the item's record, and KeptRules.Add decides whether
            // the units fit.
            return EditKept(player, source, (ledger, owner) => KeptRules.Add(ledger, owner, source, one.Id, one.Data, units, one.Maximum));
        }

        /// <summary>
        /// Reads the saved ledger from custom data, not the in-memory one. Records that cannot be
        /// built are left out, and ItemRestored fires for each item returned.
        /// </summary>
        public static List<KeptItem> Kept(Player player, string source)
        {
            var kept = new List<KeptItem>();
            try
            {
                if (!_active || player == null || !KeptRules.Valid(source) || ObjectDB.instance == null) return kept;
                var owner = player.GetPlayerID();
                if (!OverflowLedgerRules.OwnerKnown(owner) || !CharacterReadable(player)) return kept;
                if (!PlayerInventoryRules.TryReadLive(player.m_customData, player.GetPlayerID(), out OverflowLedgerRules ledger, null, null)) return kept;
                foreach (var record in ledger.Get(owner, source))
                {
                    var item = Buildable(record) ? Item(record) : null;
                    if (item != null)
                    {
                        NotifyRestored(item);
                        kept.Add(new KeptItem { Id = record.Id, Item = item });
                    }
                }
            }
            catch (Exception exception)
            {
                KeptWarning("read", exception);
            }
            return kept;
        }

        public static bool Retire(Player player, string source, string id, int units)
        {
            // Succeeds only when exactly the requested units were retired; a partial retire counts
            // as failure.
            return units > 0 && EditKept(player, source, (ledger, owner) => KeptRules.Retire(ledger, owner, source, id, units) == units);
        }

        /// <summary>
        /// The edit must succeed on the saved ledger first. A copy of the live ledger gets the same
        /// edit, and its result is ignored. The character is written before Players is updated, so
        /// a failed write restores the pages and leaves both ledgers unchanged.
        /// </summary>
        private static bool EditKept(Player player, string source, Func<OverflowLedgerRules, long, bool> edit)
        {
            try
            {
                if (!_active || player == null || !KeptRules.Valid(source)) return false;
                var owner = player.GetPlayerID();
                if (!OverflowLedgerRules.OwnerKnown(owner) || !CharacterReadable(player)) return false;
                if (!PlayerInventoryRules.TryReadLive(player.m_customData, player.GetPlayerID(), out OverflowLedgerRules ledger, null, null) || !edit(ledger, owner)) return false;
                OverflowLedgerRules live = null;
                if (Players.TryGetValue(player, out var current))
                {
                    live = current.Clone();
                    edit(live, owner);
                }
                var pages = OverflowLedgerRules.CaptureCharacter(player.m_customData);
                try
                {
                    WriteCharacter(player, ledger);
                }
                catch
                {
                    OverflowLedgerRules.RestoreCharacter(player.m_customData, pages);
                    throw;
                }
                if (live != null) Players[player] = live;
                return true;
            }
            catch (Exception exception)
            {
                KeptWarning("write", exception);
                return false;
            }
        }

        private static void KeptWarning(string stage, Exception exception)
        {
            // Warnings are throttled per stage and exception; a logging failure is swallowed so
            // the kept-item API never throws.
            try
            {
                MwLog.WarnOnce(InventoryPersistenceRules.TickWarningKey("kept-" + stage, exception), "Kept items were left as they are (" + exception.GetType().Name + ")");
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// A dry run: the saved ledger is read fresh and the live one is cloned, so nothing is
        /// stored. Every item must fit into both, the first miss returns false, and an empty
        /// sequence returns true.
        /// </summary>
        public static bool CanKeep(Player player, string source, IEnumerable<ItemDrop.ItemData> items)
        {
            try
            {
                if (!_active || player == null || !KeptRules.Valid(source) || items == null) return false;
                var owner = player.GetPlayerID();
                if (!OverflowLedgerRules.OwnerKnown(owner) || !CharacterReadable(player)) return false;
                if (!PlayerInventoryRules.TryReadLive(player.m_customData, player.GetPlayerID(), out OverflowLedgerRules ledger, null, null)) return false;
                var live = Players.TryGetValue(player, out var current) ? current.Clone() : null;
                foreach (var item in items)
                {
                    // The stack is checked before copying, so a zero or negative stack refuses the
                    // whole set.
                    if (item == null || item.m_shared == null || item.m_dropPrefab == null || item.m_stack <= 0) return false;
                    var copy = item.Clone();
                    copy.m_equipped = false;
                    var record = Record(copy, Guid.NewGuid().ToString("N"));
                    if (!KeptRules.Add(ledger, owner, source, record.Id, record.Data, item.m_stack, record.Maximum)) return false;
                    if (live != null && !KeptRules.Add(live, owner, source, record.Id, record.Data, item.m_stack, record.Maximum)) return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                KeptWarning("room", exception);
                return false;
            }
        }

        internal static void ForgetPlayer(Player player)
        {
            // Drops every per-player entry; the inventory keys must be removed while the player's
            // inventory is still reachable.
            LiveItems.Remove(player.GetInventory());
            NativeLoads.Remove(player.GetInventory());
            Players.Remove(player);
            UnreadableCharacters.Remove(player);
            PlayerRetries.Remove(player);
            StagedPlayers.Remove(player);
            LiftedPlayers.Remove(player);
            PendingGeometry.Remove(player);
        }

        internal static void ConfirmGrave(long world, long owner, string source, IEnumerable<string> tokens)
        {
            Guarded("grave-confirm", "Grave confirmation deferred; custody retained", () => ConfirmGraveCore(world, owner, source, tokens));
        }

        private static void Guarded(string stage, string message, Action action)
        {
            try
            {
                action();
            }
            catch (Exception exception)
            {
                try
                {
                    MwLog.WarnOnce(InventoryPersistenceRules.TickWarningKey(stage, exception), message + " (" + exception.GetType().Name + ")");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Confirms grave shadow tokens only for the local, readable player, with a matching world
        /// and owner and a source in that world. The saved ledger is written first and then the
        /// live copy is swapped in.
        /// </summary>
        private static void ConfirmGraveCore(long world, long owner, string source, IEnumerable<string> tokens)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNet.instance == null || !CharacterReadable(player) ||
                !GraveCommitRules.Accept(ZNet.instance.GetWorldUID(), world, player.GetPlayerID(), owner, true) ||
                !OverflowRecoveryRules.InWorld(source, world))
                return;
            var ledger = Live(player).Clone();
            if (!PlayerInventoryRules.TryReadLive(player.m_customData, player.GetPlayerID(), out OverflowLedgerRules saved, null, null)) return;
            GraveShadowRules.Confirm(ledger, owner, source, tokens);
            GraveShadowRules.Confirm(saved, owner, source, tokens);
            WriteCharacter(player, saved);
            Players[player] = ledger;
        }

        internal static void WorldExited()
        {
            // Handlers are removed from the old routed RPC before the reference is dropped, so a
            // later world can register them again.
            if (_rpc != null)
            {
                _rpc.m_functions.Remove(LocateRpc.GetStableHashCode());
                _rpc.m_functions.Remove(LocatedRpc.GetStableHashCode());
            }
            _rpc = null;
            Lifetimes.Clear();
            Containers.Clear();
            ByZdo.Clear();
            Sizes.Clear();
            Loading.Clear();
            Ready.Clear();
            Players.Clear();
            LiveItems.Clear();
            Missing.Clear();
            Pending.Clear();
            UnreadableCharacters.Clear();
            PlayerRetries.Clear();
            Unbuildable.Clear();
            StagedPlayers.Clear();
            LiftedPlayers.Clear();
            PendingGeometry.Clear();
            NativeLoads.Clear();
            _identities = new OverflowIdentityRules();
            _savingContainer = null;
            _saveScope = null;
            _moving = null;
            _movingInventory = null;
            _takingGrave = null;
            _world = 0L;
            _next = 0f;
            _sourceCursor = 0;
            _busy = false;
            // Legacy directory state is reset too, so answers from the old world are never planned
            // against.
            ResetLegacy();
        }

        private static string GraveSource(ZDO zdo)
        {
            // Sources are world-qualified. A grave without a stable token falls back to its ZDO
            // user and id.
            var world = ZNet.instance.GetWorldUID();
            var stable = zdo.GetLong(StableObjectId.Hash, 0L) != 0L;
            var token = StableObjectId.Ensure(zdo);
            if (token == 0L)
                return OverflowRecoveryRules.Source(world, zdo.m_uid.UserID, zdo.m_uid.ID);
            // When this call mints the token, a pending count written before the grave was stable
            // moves to the legacy counter as a negative value. A pending count of 3 becomes a
            // legacy value of -3 and pending 0.
            if (!stable && zdo.GetInt(GravePendingHash, 0) > 0)
            {
                zdo.Set(LegacyGraveDirectory.LegacyHash, -zdo.GetInt(GravePendingHash, 0), false);
                zdo.Set(GravePendingHash, 0, false);
            }
            return OverflowRecoveryRules.Source(world, token);
        }

        /// <summary>
        /// Registers the container under its inventory and ZDO id. The grid size is stored only
        /// once, so grave resizes made later by Install do not change it.
        /// </summary>
        private static void Track(Container container)
        {
            if (container == null || container.m_inventory == null) return;
            Containers[container.m_inventory] = container;
            if (container.m_nview?.GetZDO() != null)
                ByZdo[container.m_nview.GetZDO().m_uid] = container;
            if (!Sizes.ContainsKey(container.m_inventory))
                Sizes[container.m_inventory] = new Vector2i(container.m_width, container.m_height);
        }

        internal static void Forget(OverflowContainerLifetime lifetime)
        {
            // The lifetime entry and container access are always dropped; the tables are touched
            // only while active and only for a container still tracked.
            Lifetimes.Remove(lifetime);
            var container = lifetime.Owner;
            if (container != null) ContainerAccess.Forget(container);
            if (!_active || container == null || container.m_inventory == null || !Containers.ContainsKey(container.m_inventory)) return;
            LiveItems.Remove(container.m_inventory);
            Containers.Remove(container.m_inventory);
            Sizes.Remove(container.m_inventory);
            Ready.Remove(container.m_inventory);
            // Every ZDO entry pointing at this container is removed, together with its failure
            // record, so a retry starts fresh once the container is back.
            foreach (var pair in ByZdo.Where(p => ReferenceEquals(p.Value, container)).ToArray())
            {
                ByZdo.Remove(pair.Key);
                LegacyPageFailures.Remove(pair.Key);
            }
        }

        private static void StashGrave(Container container)
        {
            try
            {
                // Stash failures are logged once and swallowed, so the tick continues and custody
                // stays where it was.
                StashGraveCore(container);
            }
            catch (Exception exception)
            {
                try
                {
                    MwLog.WarnOnce("overflow:grave-stash", "Grave stash deferred; custody retained (" + exception.GetType().Name + ")");
                }
                catch (Exception)
                {
                }
            }
        }

        private static void StashGraveCore(Container container)
        {
            var player = Player.m_localPlayer;
            // Runs only for a grave whose ZDO this peer owns and whose owner field is the local
            // player; empty graves and unreadable characters are skipped.
            if (!_active || !Enabled || player == null || container == null || container.GetComponent<TombStone>() == null ||
                container.m_nview?.GetZDO() == null || !container.m_nview.IsOwner() ||
                container.m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) != player.GetPlayerID())
                return;
            if (container.m_inventory.NrOfItems() == 0 || !CharacterReadable(player)) return;
            var ledger = Live(player).Clone();
            var source = GraveSource(container.m_nview.GetZDO());
            // Plans the grave's live contents into a copy of the ledger, with unbuildable records
            // withheld for the duration of the plan.
            var projected = Planned(ledger, player.GetPlayerID(), source,
                () => GraveInventoryRules.Snapshot(ledger, player.GetPlayerID(), source, Records(container.m_inventory), PlayerInventoryPersistence.ProjectItems, true));
            var rollback = CaptureInventory(container.m_inventory);
            var zdo = container.m_nview.GetZDO();
            var state = new GraveInventoryRules.SaveState<Player>(Players, player, player.m_customData, zdo.GetByteArray(ZDOVars.s_items, null), zdo.GetInt(GravePendingHash, 0),
                items =>
                {
                    if (items == null)
                    {
                        zdo.RemoveByteArray(ZDOVars.s_items);
                        return;
                    }
                    zdo.Set(ZDOVars.s_items, items);
                },
                pending => zdo.Set(GravePendingHash, pending, false));
            // The exact native bytes the plan should produce; after the save, the stored items
            // must match them byte for byte.
            var expected = new ZPackage();
            WriteVisible(expected, projected.Visible);
            StashGraveCore(state,
                () =>
                {
                    if (!Install(container.m_inventory, projected.Visible)) return false;
                    Players[player] = ledger;
                    return true;
                },
                container.Save,
                () => zdo.GetByteArray(ZDOVars.s_items, null),
                expected.GetArray(),
                () => WriteCharacter(player, CharacterSnapshot(player)),
                rollback,
                () => container.m_lastRevision = zdo.DataRevision);
        }

        /// <summary>
        /// Order: install, then save, then verify the stored bytes, then write the character. A
        /// false install changes nothing. Any exception, including a byte mismatch, restores the
        /// inventory, the ZDO state and the revision before it is rethrown.
        /// </summary>
        internal static void StashGraveCore<T>(GraveInventoryRules.SaveState<T> state, Func<bool> install, Action save, Func<byte[]> readItems, byte[] expected, Action writeCharacter, Action rollbackInventory, Action syncRevision)
        {
            try
            {
                if (!install()) return;
                save();
                // A missing item array counts as empty, so it matches only an empty expected
                // package.
                if (!(readItems() ?? Array.Empty<byte>()).SequenceEqual(expected))
                    throw new InvalidOperationException("Grave plan was not saved; custody retained");
                writeCharacter();
            }
            catch
            {
                rollbackInventory();
                state.Rollback();
                syncRevision();
                throw;
            }
        }

        private static void ReloadGrave(Container container)
        {
            var player = Player.m_localPlayer;
            // Only a grave this peer owns and that belongs to the local player is reloaded.
            if (player == null || container.GetComponent<TombStone>() == null ||
                container.m_nview?.GetZDO() == null || !container.m_nview.IsOwner() ||
                container.m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) != player.GetPlayerID())
                return;
            var source = GraveSource(container.m_nview.GetZDO());
            if (!CharacterReadable(player)) return;
            // The grave source in the live ledger is replaced with the saved one, so the in-memory
            // custody matches the pages loaded with the grave.
            var ledger = Live(player).Clone();
            if (!PlayerInventoryRules.TryReadLive(player.m_customData, player.GetPlayerID(), out OverflowLedgerRules saved, null, null))
            {
                // A saved ledger that cannot be read marks the player unreadable and leaves the
                // live ledger untouched.
                UnreadableCharacters.Add(player);
                WarnCharacter(player);
                return;
            }
            var records = saved.Get(player.GetPlayerID(), source);
            ledger.Replace(player.GetPlayerID(), source, records);
            Players[player] = ledger;
        }

        private static Player PlayerOf(Inventory inventory)
        {
            // The player being saved is matched first, since it may not be among the registered
            // players.
            if (_saving != null && _saving.GetInventory() == inventory) return _saving;
            return Player.s_players.FirstOrDefault(p => p != null && p.GetInventory() == inventory);
        }

        /// <summary>
        /// Builds a record from a clone. Custom data is sorted by ordinal key and the stack is set
        /// to 1 before saving, so equal items give identical Data, and the count is kept only in
        /// Count.
        /// </summary>
        private static OverflowRules.Record Record(ItemDrop.ItemData item, string id = null)
        {
            var copy = item.Clone();
            copy.m_customData = copy.m_customData
                .OrderBy(p => p.Key, StringComparer.Ordinal)
                .ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            copy.m_stack = 1;
            var package = new ZPackage();
            copy.Save(package);
            return new OverflowRules.Record
            {
                Id = id ?? _identities.For(item),
                Count = item.m_stack,
                X = item.m_gridPos.x,
                Y = item.m_gridPos.y,
                Maximum = VanillaMaximum(item),
                Data = package.GetArray()
            };
        }

        private static ItemDrop.ItemData Item(OverflowRules.Record record)
        {
            // The record bytes give the prefab hash and the saved fields. A missing prefab returns
            // null, so callers treat the record as unbuildable.
            var loaded = ItemDrop.ItemData.Load(new ZPackage(record.Data), (Version.Item)NativeVersion);
            var prefab = ObjectDB.instance.GetItemPrefab(loaded.Item1);
            if (prefab == null) return null;
            // Starts from a fresh prefab clone and copies only the saved per-instance fields, so
            // shared data comes from the current prefab.
            var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            var saved = loaded.Item2;
            item.m_stack = record.Count;
            item.m_gridPos = new Vector2i(record.X, record.Y);
            item.m_durability = saved.m_durability;
            item.m_equipped = saved.m_equipped;
            item.m_quality = saved.m_quality;
            item.m_variant = saved.m_variant;
            item.m_crafterID = saved.m_crafterID;
            item.m_crafterName = saved.m_crafterName;
            item.m_customData = saved.m_customData;
            item.m_worldLevel = saved.m_worldLevel;
            item.m_pickedUp = saved.m_pickedUp;
            item.m_cheated = saved.m_cheated;
            item.m_dropPrefab = prefab;
            // Binding the record's Id keeps the rebuilt item's identity the same across later
            // Records calls.
            _identities.Bind(item, record.Id);
            return item;
        }

        /// <summary>
        /// Also refreshes LiveItems for the inventory. Two items with the same identity throw, so a
        /// projection never maps two objects onto one record.
        /// </summary>
        private static List<OverflowRules.Record> Records(Inventory inventory)
        {
            var live = new Dictionary<string, ItemDrop.ItemData>();
            var records = new List<OverflowRules.Record>();
            foreach (var item in SaveItems(inventory))
            {
                var record = Record(item);
                if (live.ContainsKey(record.Id))
                    throw new InvalidOperationException("Duplicate live inventory item identity");
                records.Add(record);
                live[record.Id] = item;
            }
            LiveItems[inventory] = live;
            return records;
        }

        private static int Maximum(OverflowRules.Record record)
        {
            // Uses the prefab's max stack size. An unbuildable record falls back to its own count,
            // so a record of 120 gets a limit of 120 and is not split.
            return Item(record)?.m_shared.m_maxStackSize ?? record.Count;
        }

        private static int DatabaseItems(ObjectDB db)
        {
            // Returns -1 when there is no database or it has no items by hash yet. The count lets
            // retry logic notice a database that has changed.
            if (db == null || db.m_itemByHash.Count == 0) return -1;
            return db.m_items.Count;
        }

        private static void SeeItemDatabase()
        {
            var db = ObjectDB.instance;
            Unbuildable.Seen(db, DatabaseItems(db));
        }

        /// <summary>
        /// Records already known as unbuildable return false at once. A failure is cached by Id, so
        /// each unbuildable record is tried and warned about once until the item database changes.
        /// </summary>
        private static bool Buildable(OverflowRules.Record record)
        {
            SeeItemDatabase();
            if (Unbuildable.Known(record.Id)) return false;
            var hash = 0;
            if (InventoryPersistenceRules.CanBuild(() =>
            {
                hash = ItemDrop.ItemData.Load(new ZPackage(record.Data), (Version.Item)NativeVersion).Item1;
                var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
                return prefab != null && prefab.GetComponent<ItemDrop>() != null;
            }, out Exception error))
                return true;
            Unbuildable.Add(record.Id);
            try
            {
                // The warning is keyed by record for unreadable bytes and by prefab hash for a
                // missing prefab, so many records of one missing item log once.
                MwLog.WarnOnce(
                    error != null ? "overflow:record:" + record.Id : "overflow:prefab:" + hash,
                    error != null
                        ? "Stored item record is unreadable; custody retained (" + error.GetType().Name + ")"
                        : "Stored item " + hash + " has no prefab; it stays in custody until its mod is back, and the other stored items are restored without it");
            }
            catch (Exception)
            {
            }
            return false;
        }

        private static bool AnyToTry(OverflowLedgerRules ledger, long owner, string source)
        {
            SeeItemDatabase();
            return Unbuildable.AnyToTry(ledger.Tokens(owner, source));
        }

        /// <summary>
        /// Unbuildable records are taken out for the plan and put back in the finally block, so the
        /// ledger keeps them whether the plan succeeds or throws.
        /// </summary>
        private static T Planned<T>(OverflowLedgerRules ledger, long owner, string source, Func<T> plan)
        {
            var withheld = InventoryPersistenceRules.Withhold(ledger, owner, source, Buildable);
            try
            {
                return plan();
            }
            finally
            {
                InventoryPersistenceRules.Return(ledger, owner, source, withheld);
            }
        }

        /// <summary>
        /// Snapshots list order, each item's fields, weight and size. Restoring writes the fields
        /// back into the same objects, so outside references stay valid.
        /// </summary>
        private static Action CaptureInventory(Inventory inventory)
        {
            var original = inventory.m_inventory.ToList();
            var states = original.Select(item => new { Item = item, Saved = item.Clone() }).ToArray();
            var weight = inventory.m_totalWeight;
            var width = inventory.m_width;
            var height = inventory.m_height;
            return () =>
            {
                foreach (var state in states)
                {
                    var item = state.Item;
                    var saved = state.Saved;
                    item.m_dropPrefab = saved.m_dropPrefab;
                    item.m_shared = saved.m_shared;
                    item.m_stack = saved.m_stack;
                    item.m_gridPos = saved.m_gridPos;
                    item.m_equipped = saved.m_equipped;
                    item.m_durability = saved.m_durability;
                    item.m_quality = saved.m_quality;
                    item.m_variant = saved.m_variant;
                    item.m_crafterID = saved.m_crafterID;
                    item.m_crafterName = saved.m_crafterName;
                    item.m_worldLevel = saved.m_worldLevel;
                    item.m_pickedUp = saved.m_pickedUp;
                    item.m_cheated = saved.m_cheated;
                    item.m_customData = new Dictionary<string, string>(saved.m_customData);
                }
                inventory.m_inventory.Clear();
                inventory.m_inventory.AddRange(original);
                inventory.m_totalWeight = weight;
                inventory.m_width = width;
                inventory.m_height = height;
            };
        }

        private static bool Install(Inventory inventory, List<OverflowRules.Record> records, Action commit = null, bool warn = true, Action prepare = null, Action undoPrepare = null, Action<List<ItemDrop.ItemData>> replace = null)
        {
            // Records are materialized from the existing live objects where Ids match, and rebuilt
            // otherwise. If any record cannot be built, nothing is installed and false is
            // returned.
            LiveItems.TryGetValue(inventory, out var originals);
            if (!InventoryPersistenceRules.TryMaterialize<ItemDrop.ItemData>(records,
                r => originals != null && originals.TryGetValue(r.Id, out var original) ? original : Item(r),
                out var items))
            {
                try
                {
                    if (warn)
                        MwLog.WarnOnce("overflow:install-deferred", "A stored item could not be built; this restore is deferred and custody is retained");
                }
                catch (Exception)
                {
                }
                return false;
            }
            var rollback = CaptureInventory(inventory);
            try
            {
                prepare?.Invoke();
                // Materialized items follow the records' order, so index i pairs each item with
                // its record's count and cell.
                for (var i = 0; i < items.Count; i++)
                {
                    items[i].m_stack = records[i].Count;
                    items[i].m_gridPos = new Vector2i(records[i].X, records[i].Y);
                }
                NotifyRestored(items);
                if (replace == null)
                {
                    inventory.m_inventory.Clear();
                    inventory.m_inventory.AddRange(items);
                }
                else
                {
                    replace(items);
                }
                // Graves grow to fit the furthest record but never shrink below native size;
                // records up to X 9 give a width of at least 10.
                if (Containers.TryGetValue(inventory, out var container) && container.GetComponent<TombStone>() != null)
                {
                    inventory.m_width = Math.Max(InventoryPersistenceRules.VanillaWidth, records.Count == 0 ? 0 : records.Max(r => r.X + 1));
                    inventory.m_height = Math.Max(InventoryPersistenceRules.VanillaHeight, records.Count == 0 ? 0 : records.Max(r => r.Y + 1));
                }
                inventory.UpdateTotalWeight();
                // The commit runs last inside the try, so its failure also undoes the prepare step
                // and restores the captured inventory.
                commit?.Invoke();
                return true;
            }
            catch
            {
                try
                {
                    undoPrepare?.Invoke();
                }
                finally
                {
                    rollback();
                }
                throw;
            }
        }

        private static bool InstallPlayer(Player player, List<OverflowRules.Record> records, Action commit)
        {
            var inventory = player.GetInventory();
            // The layout before and after is taken from the current inventory and from the records
            // to install; the hook switches to the next layout and back on failure.
            var before = Geometry(inventory);
            var next = Geometry(inventory, records);
            var rollback = CaptureInventory(inventory);
            LiveItems.TryGetValue(inventory, out var live);
            try
            {
                return Install(inventory, records,
                    () =>
                    {
                        if (PlayerLayout != null && records.Count != 0)
                            inventory.m_height = Math.Max(inventory.m_height, records.Max(r => r.Y + 1));
                        commit();
                    },
                    false,
                    () => PlayerLayout?.Invoke(inventory, next),
                    () => PlayerLayout?.Invoke(inventory, before),
                    items =>
                    {
                        // LiveItems is rebuilt from the installed records, since the whole install
                        // replaces every item.
                        LiveItems[inventory] = Enumerable.Range(0, records.Count).ToDictionary(i => records[i].Id, i => items[i]);
                        PlayerInventoryRules.InstallWhole<ItemDrop.ItemData>(records, items,
                            record =>
                            {
                                // Restore phase order: the hook decides if it is set. Items with
                                // no dedicated slot go to base or extra rows by Y. Slotted items
                                // marked PACK or BACKPACK get the Pack phase, and the rest are
                                // Slotted.
                                if (PlayerRestoreOrder != null)
                                    return (int)PlayerRestoreOrder(inventory, record, next);
                                if (PlayerSlot?.Invoke(inventory, record) == null)
                                    return record.Y < next.BaseRows ? (int)PlayerRestorePhase.BaseRows : (int)PlayerRestorePhase.ExtraRows;
                                return ReadItem(inventory, record).m_customData.TryGetValue(InventoryStackRules.SlotMark, out var slot) && (slot == "PACK" || slot == "BACKPACK") ? (int)PlayerRestorePhase.Pack : (int)PlayerRestorePhase.Slotted;
                            },
                            installed =>
                            {
                                inventory.m_inventory.Clear();
                                inventory.m_inventory.AddRange(installed);
                            },
                            item => EquipRestored(player, item),
                            () => PlayerLayout?.Invoke(inventory, next));
                    });
            }
            catch
            {
                // On failure, the previous LiveItems entry is put back or removed, and the bag is
                // resynced from the captured rollback.
                if (live == null)
                    LiveItems.Remove(inventory);
                else
                    LiveItems[inventory] = live;
                Resync(player, rollback);
                throw;
            }
        }

        private static int PlayerRows(Player player)
        {
            // The row count comes from the player's "invrows" unique key, if present; the rules
            // turn it into the native row count.
            return InventoryPersistenceRules.VanillaRows(player.TryGetUniqueKeyValue("invrows", out var rows) ? rows : null);
        }

        private static OverflowLedgerRules Live(Player player)
        {
            // Returns the cached ledger, or reads it from custom data through ReadCharacter and
            // caches it.
            return CharacterReadRules.Live<Player>(player, player.GetPlayerID(), Players, ReadCharacter);
        }

        private static OverflowLedgerRules Aligned(Player player)
        {
            var ledger = Live(player);
            // Aligning stores the geometry the ledger now matches, which the next alignment takes
            // as its previous layout.
            if (ledger != null)
                PendingGeometry[player] = PlayerInventoryRules.Align(ledger, player.GetPlayerID(), PendingGeometry.TryGetValue(player, out var pending) ? pending : null, Geometry(player.GetInventory()));
            return ledger;
        }

        private static bool CharacterReadable(Player player)
        {
            if (!OverflowLedgerRules.OwnerKnown(player.GetPlayerID())) return false;
            // Live is called for its side effect: a first read may mark the player unreadable
            // before the check below.
            Live(player);
            return !UnreadableCharacters.Contains(player) && (!PlayerRetries.TryGetValue(player, out var retry) || !retry.Deferred);
        }

        /// <summary>
        /// Uses only a ledger already in memory; it never triggers a read, and it returns false for
        /// unknown, unreadable or deferred players.
        /// </summary>
        public static bool TryGetCharacterHeldStackCount(Player player, out int stacks)
        {
            stacks = 0;
            if (player == null) return false;
            var owner = player.GetPlayerID();
            if (!OverflowLedgerRules.OwnerKnown(owner) || UnreadableCharacters.Contains(player) ||
                PlayerRetries.TryGetValue(player, out var retry) && retry.Deferred ||
                !Players.TryGetValue(player, out var ledger))
                return false;
            return PlayerInventoryRules.TryHeldStackCount(ledger, owner, true, out stacks);
        }

        public static void ReconcilePlayerPlacement(Player player)
        {
            // Skipped while another reconcile or Normalize is running, so RestorePlayer is not
            // re-entered.
            if (!Enabled || _busy || player == null) return;
            if (!OverflowLedgerRules.OwnerKnown(player.GetPlayerID()) || !CharacterReadable(player)) return;
            _busy = true;
            var inventory = player.GetInventory();
            _reconcileFrom = Stamp(inventory);
            _reconciling = true;
            try
            {
                RestorePlayer(player, PlayerSource);
                // Changed fires only when the bag's stamp differs, so a reconcile that moved
                // nothing causes no inventory event.
                _reconcileFrom.NotifyIfChanged(Stamp(inventory), () => inventory.Changed(false, false));
            }
            finally
            {
                _reconciling = false;
                _busy = false;
            }
        }

        private static BagStamp Stamp(Inventory inventory)
        {
            var stamp = default(BagStamp);
            stamp.Size(inventory.m_width, inventory.m_height);
            var items = inventory.m_inventory;
            for (var i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // Items are identified by object identity, not by value, so swapping two equal
                // items still changes the stamp.
                stamp.Add(System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(item), item.m_gridPos.x, item.m_gridPos.y, item.m_stack, item.m_equipped, item.m_customData);
            }
            return stamp;
        }

        public static ItemDrop.ItemData ReadItem(Inventory inventory, OverflowRules.Record record)
        {
            // Uses the live object for the record's Id when there is one; otherwise it builds a
            // new item, which may be null.
            if (!LiveItems.TryGetValue(inventory, out var live) || !live.TryGetValue(record.Id, out var item))
                return Item(record);
            return item;
        }

        private static string ZdoKey(ZDO zdo, int hash)
        {
            return "overflow:zdo:" + zdo.m_uid + ":" + hash;
        }

        private static void WarnCharacter(Player player, Exception error = null)
        {
            // Each player gets one retry tracker, which throttles these warnings.
            if (!PlayerRetries.TryGetValue(player, out var retry))
                PlayerRetries[player] = retry = new PlayerRestoreRetry();
            if (!retry.ShouldWarn()) return;
            MwLog.Warn("Inventory restore is deferred or unreadable; the live bag is saved and raw custody pages are retained for retry (" + InventoryPersistenceRules.ExceptionDetails(error) + ")");
        }

        private static OverflowLedgerRules ReadCharacter(Player player)
        {
            // Reading can import staged native records, remap rows from saved geometry, and rejoin
            // lifted items; the current geometry is then stored as the aligned one.
            var ledger = CharacterReadRules.Read<Player>(player, player.GetPlayerID(), player.m_customData, StagedPlayers, UnreadableCharacters,
                () => WarnCharacter(player),
                imported => ImportPlayerGeometry(player, imported),
                LiftedPlayers.TryGetValue(player, out var lifted) ? PlainSaveRules.Rejoin(lifted) : null);
            PendingGeometry[player] = Geometry(player.GetInventory());
            return ledger;
        }

        private static void ImportPlayerGeometry(Player player, OverflowLedgerRules ledger)
        {
            // Rows are remapped only for characters saved as a whole bag, from the geometry saved
            // with them to the current one.
            if (PlayerInventoryRules.Whole(player.m_customData))
                PlayerInventoryRules.RemapRows(ledger, player.GetPlayerID(), PlayerInventoryRules.SavedGeometry(player.m_customData), Geometry(player.GetInventory()));
        }

        private static bool Lift(Player player, ItemDrop.ItemData item)
        {
            // Items are lifted only while the player has a lift list, and only when they carry the
            // native tag.
            if (!LiftedPlayers.TryGetValue(player, out var lifted) || !item.m_customData.TryGetValue(PlainSaveRules.TagKey, out var text)) return false;
            // The tag is removed whether or not it is honored, so it never stays in a live item.
            item.m_customData.Remove(PlainSaveRules.TagKey);
            if (!PlainSaveRules.TryRead(text, out PlainSaveRules.Tag tag) || !PlainSaveRules.Honored(tag, item.m_gridPos.x, item.m_gridPos.y)) return false;
            // An honored tag restores the recorded cell. The item is stored as a new record, and
            // returning true stops RawItem from adding it to the bag.
            item.m_gridPos = new Vector2i(tag.X, tag.Y);
            lifted.Add(new KeyValuePair<OverflowRules.Record, PlainSaveRules.Tag>(Record(item, Guid.NewGuid().ToString("N")), tag));
            return true;
        }

        /// <summary>
        /// Staged records still left after the load could not be built. Those with an honored tag
        /// take back the tagged cell, and a record that cannot be parsed is left as it is.
        /// </summary>
        private static void Unbuilt(Player player)
        {
            if (!StagedPlayers.TryGetValue(player, out var staged)) return;
            foreach (var record in staged)
            {
                try
                {
                    if (ItemDrop.ItemData.Load(new ZPackage(record.Data), (Version.Item)NativeVersion).Item2.m_customData.TryGetValue(PlainSaveRules.TagKey, out var text) &&
                        PlainSaveRules.TryRead(text, out PlainSaveRules.Tag tag) && PlainSaveRules.Honored(tag, record.X, record.Y))
                    {
                        record.X = tag.X;
                        record.Y = tag.Y;
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        internal static void RestoreVariantAndCheatFlag(ItemDrop.ItemData item, int variant, bool cheated)
        {
            // A variant beyond the prefab's range falls back to 0: saved variant 3 with 2 variants
            // gives 0. Variant 0 is always kept.
            if (variant > 0 && variant >= item.m_shared.m_variants)
            {
                MwLog.WarnOnce("inventory.load.variant." + item.m_shared.m_name, "Saved variant no longer exists for " + item.m_shared.m_name + ". Using variant 0.");
                variant = 0;
            }
            item.m_variant = variant;
            // The cheat flag stays set once saved, and is also set when the item's properties say
            // so.
            item.m_cheated = cheated || CheatUtils.HasCheatedProperties(item);
        }

        internal static void ValidateRawRecordCount(int existing)
        {
            // The native count is a ushort, so an inventory that already holds 65535 items cannot
            // take another.
            if (existing >= 65535)
                throw new InvalidOperationException("Inventory record limit exceeded");
        }

        internal static List<OverflowRules.Record> StageNativePlayer(ZPackage package)
        {
            // Reads from the caller's current position, which LoadingInventory resets afterwards,
            // so the native load still sees the full package.
            if (package.ReadInt() != NativeVersion)
                throw new InvalidOperationException("Unsupported staged player inventory");
            var count = package.ReadUShort();
            // More than 4096 items is refused before any item is parsed.
            if (count > 4096)
                throw new InvalidOperationException("Too many player items");
            // GetArray is the whole buffer, so stream positions index into it directly; each
            // item's exact bytes are copied as its Data.
            var bytes = package.GetArray();
            var records = new List<OverflowRules.Record>();
            for (var i = 0; i < count; i++)
            {
                var start = package.GetPos();
                var loaded = ItemDrop.ItemData.Load(package, (Version.Item)NativeVersion);
                var data = new byte[package.GetPos() - start];
                Array.Copy(bytes, start, data, 0, data.Length);
                var item = loaded.Item2;
                records.Add(new OverflowRules.Record
                {
                    Id = Guid.NewGuid().ToString("N"),
                    Count = item.m_stack,
                    X = item.m_gridPos.x,
                    Y = item.m_gridPos.y,
                    Maximum = 65535,
                    Data = data
                });
            }
            return records;
        }

        private static void WriteCharacter(Player player, OverflowLedgerRules ledger)
        {
            // Does nothing for an unreadable character, so its raw pages are never replaced by a
            // ledger built without them.
            if (!CharacterReadable(player)) return;
            OverflowLedger.Write(player.m_customData, ledger);
            PlayerInventoryRules.ClearLivePage(player.m_customData);
        }

        private static OverflowLedgerRules ReadZdo(ZDO zdo, int hash)
        {
            // An unreadable page logs once per ZDO key and reads as an empty ledger; the stored
            // bytes are not touched.
            if (OverflowLedgerRules.TryDecode(zdo.GetByteArray(hash, null), out var ledger)) return ledger;
            MwLog.WarnOnce(ZdoKey(zdo, hash), UnreadableMessage);
            return new OverflowLedgerRules();
        }

        private static OverflowLedgerRules CharacterSnapshot(Player player)
        {
            return CharacterSnapshot(player, false, out _);
        }

        private static OverflowLedgerRules CharacterSnapshot(Player player, bool equipment, out OverflowRules.Projection projection, Dictionary<Inventory, OverflowRules.Projection> graves = null)
        {
            // Works on a copy of the aligned ledger. Records also refreshes LiveItems for the bag.
            var ledger = Aligned(player).Clone();
            var records = Records(player.GetInventory());
            // An unreadable character gets a plain bounded projection, and its overflow is not
            // folded into the ledger copy.
            if (!CharacterReadable(player))
            {
                projection = PlayerInventoryRules.Save(ledger, player.GetPlayerID(), records, InventoryPersistenceRules.VanillaWidth, PlayerRows(player), PlayerInventoryPersistence.ProjectItems, PlayerSource, false, null, null);
                return ledger;
            }
            var geometry = Geometry(player.GetInventory());
            projection = PlayerInventoryRules.WholeSnapshot(records, ledger, player.GetPlayerID(), geometry, PlayerRows(player), NativeRecord,
                r => PlayerSlot?.Invoke(player.GetInventory(), r));
            // The bag source in the copy is replaced by the overflow the whole snapshot leaves
            // over.
            ledger.Replace(player.GetPlayerID(), PlayerSource, projection.Overflow);
            return ledger;
        }

        private static Vector2i ProjectionSize(Inventory inventory, Player player, Container container)
        {
            // The player bag uses native width and its row count, a grave native width and grave
            // height, and any other container the size recorded by Track.
            if (container == null || container.GetComponent<TombStone>() == null)
                return container == null ? new Vector2i(InventoryPersistenceRules.VanillaWidth, PlayerRows(player)) : Sizes[inventory];
            return new Vector2i(InventoryPersistenceRules.VanillaWidth, InventoryPersistenceRules.GraveHeight);
        }

        private static void Project(Inventory inventory, ZPackage package, Player player, Container container)
        {
            var grave = container != null && container.GetComponent<TombStone>() != null;
            var zdo = container?.m_nview?.GetZDO();
            // Only the data owner may save a container's projection; throwing sends the caller to
            // its fallback chain.
            if (container != null && (zdo == null || !container.m_nview.IsOwner()))
                throw new InvalidOperationException("Only the container owner may save overflow");
            // Non-grave containers are written natively with no ledger involvement.
            if (container != null && !grave)
            {
                foreach (var b in ContainerBytes(inventory))
                    package.Write(b);
                return;
            }
            var owner = player;
            if (grave) owner = _moving ?? Player.m_localPlayer;
            var size = ProjectionSize(inventory, player, container);
            // An unreadable custodian cannot take overflow, so the caller must take the recovery
            // path.
            if ((container == null || grave) && owner != null && !CharacterReadable(owner))
                throw new InvalidOperationException("Unreadable custody requires a recovery save");
            var projection = OverflowRules.Project(Records(inventory), size.x, size.y, null);
            // With no custodian, or a grave owned by another player outside a death move, the
            // grave is written without moving anything into a ledger.
            if (owner == null || grave && _moving == null && zdo.GetLong(ZDOVars.s_owner, 0L) != owner.GetPlayerID())
            {
                projection = InventoryPersistenceRules.GraveWithoutCustodian(Records(inventory), size.x, size.y, PlayerInventoryPersistence.ProjectItems);
                WriteVisible(package, projection.Visible);
                return;
            }
            var ownerId = owner.GetPlayerID();
            var source = grave ? GraveSource(zdo) : PlayerSource;
            OverflowLedgerRules ledger;
            // The player's own bag save uses the equipment-aware whole snapshot.
            if (!grave && _saving == player && PlayerInventoryPersistence.ProjectItems != null)
            {
                ledger = CharacterSnapshot(owner, true, out projection);
            }
            else if (grave)
            {
                var graves = new Dictionary<Inventory, OverflowRules.Projection>();
                // For a grave, the custodian's snapshot is planned first, and the grave's contents
                // are then snapshot into that ledger with unbuildable records withheld.
                ledger = CharacterSnapshot(owner, false, out _, graves);
                projection = Planned(ledger, ownerId, source,
                    () => GraveInventoryRules.Snapshot(ledger, ownerId, source, Records(inventory), PlayerInventoryPersistence.ProjectItems, true));
            }
            else
            {
                ledger = CharacterSnapshot(owner);
            }
            WriteVisible(package, projection.Visible);
            if (grave)
            {
                // Grave writes are put off until the native save succeeds. Without the scope of
                // this container save, projection refuses.
                if (_saveScope == null || container != _savingContainer)
                    throw new InvalidOperationException("Grave custody requires a container save");
                var state = new GraveInventoryRules.SaveState<Player>(Players, owner, owner.m_customData, zdo.GetByteArray(ZDOVars.s_items, null), zdo.GetInt(GravePendingHash, 0),
                    items =>
                    {
                        if (items == null)
                        {
                            zdo.RemoveByteArray(ZDOVars.s_items);
                            return;
                        }
                        zdo.Set(ZDOVars.s_items, items);
                    },
                    pending => zdo.Set(GravePendingHash, pending, false));
                // The commit applies the planned ledger to the live state and the grave's pending
                // count, and writes the character through the callback.
                _saveScope.Commit = () => state.Commit(ledger, ownerId, source, () => WriteCharacter(owner, ledger));
                _saveScope.Rollback = () =>
                {
                    state.Rollback();
                    container.m_lastRevision = zdo.DataRevision;
                };
                return;
            }
            // A non-grave projection writes the character at once, since no container save frame
            // is involved.
            WriteCharacter(owner, ledger);
        }

        private static void WriteVisible(ZPackage package, List<OverflowRules.Record> visible, Inventory fallback = null)
        {
            package.Write(NativeVersion);
            package.Write((ushort)visible.Count);
            foreach (var record in visible)
            {
                ItemDrop.ItemData item;
                // Without a fallback inventory, each record is rebuilt from bytes. With one, the
                // live object by Id, then by Origin, is cloned first.
                if (fallback == null)
                    item = Item(record);
                else if (LiveItems[fallback].TryGetValue(record.Id, out var live))
                    item = live.Clone();
                else if (record.Origin != null && LiveItems[fallback].TryGetValue(record.Origin, out var origin))
                    item = origin.Clone();
                else
                    item = Item(record);
                item.m_stack = record.Count;
                item.m_gridPos = new Vector2i(record.X, record.Y);
                item.Save(package);
            }
        }

        private static void RestorePlayer(Player player, string source = PlayerSource)
        {
            if (player == null) return;
            var owner = player.GetPlayerID();
            if (!OverflowLedgerRules.OwnerKnown(owner)) return;
            // A grave source first restores the bag source, and stops if the character turned
            // unreadable on the way.
            if (source != PlayerSource)
            {
                RestorePlayer(player, PlayerSource);
                if (!CharacterReadable(player)) return;
            }
            if (source != PlayerSource && !Live(player).Has(owner, source)) return;
            var current = Aligned(player);
            if (!PlayerRetries.TryGetValue(player, out var retry))
                PlayerRetries[player] = retry = new PlayerRestoreRetry();
            // A grave restore waits while the bag's retry is deferred.
            if (source != PlayerSource && retry.Deferred) return;
            var db = ObjectDB.instance;
            var inventory = player.GetInventory();
            var restored = false;
            Exception error = null;
            try
            {
                // The retry tracker gates attempts by database, item count and real time. Inside,
                // an unreadable character is read again, and the restore continues only if that
                // read works.
                restored = retry.Try(db, DatabaseItems(db), Time.realtimeSinceStartup, () =>
                {
                    if (UnreadableCharacters.Contains(player))
                    {
                        if (!PlayerInventoryRules.TryReadLive(player.m_customData, owner, out current, current, imported => ImportPlayerGeometry(player, imported)))
                            return false;
                        Players[player] = current;
                        UnreadableCharacters.Remove(player);
                    }
                    return RestorePlayerCore(current, owner, source,
                        ledger => Planned<List<OverflowRules.Record>>(ledger, owner, source, () =>
                        {
                            var records = Records(inventory);
                            // A whole-bag character restores through LoadWhole with geometry sized
                            // for the bag plus its held records; other cases merge through Load
                            // with the restore and merge hooks.
                            if (source == PlayerSource && PlayerInventoryRules.Whole(player.m_customData))
                                return PlayerInventoryRules.LoadWhole(ledger, owner, records, Maximum,
                                    all => WholePlayerPlacement?.Invoke(inventory, all),
                                    Geometry(inventory, records.Concat(ledger.Get(owner, source)).ToList()),
                                    ClearSplitSlot,
                                    PlayerInventoryRules.SavedGeometry(player.m_customData));
                            return PlayerInventoryRules.Load(ledger, owner, records, inventory.m_width, inventory.m_height, Maximum,
                                PlayerInventoryPersistence.RestoreItems, PlayerInventoryPersistence.CanMergeItems, source,
                                all => PlayerPlacement?.Invoke(inventory, all));
                        }),
                        record => LiveItems.TryGetValue(inventory, out var live) && live.ContainsKey(record.Id) || Buildable(record),
                        (records, commit) => source == PlayerSource && PlayerInventoryRules.Whole(player.m_customData)
                            ? InstallPlayer(player, records, commit)
                            : Install(inventory, records, commit, false),
                        ledger => Players[player] = ledger);
                });
            }
            catch (Exception exception)
            {
                // During the player's load the exception is rethrown, so LoadPlayer's transaction
                // rolls the load back; otherwise it is kept for the warning.
                if (PlayerInventoryPersistence.Loading == player) throw;
                error = exception;
            }
            if (!restored && retry.Deferred)
                WarnCharacter(player, error);
            if (restored)
            {
                // Inside a reconcile, Changed is left to the stamp comparison.
                if (!_reconciling) inventory.Changed(false, false);
                EquipRestored(player);
                // Staged and lifted data are kept while the load is still running, since
                // ReadCharacter may need them again.
                if (PlayerInventoryPersistence.Loading != player)
                {
                    StagedPlayers.Remove(player);
                    LiftedPlayers.Remove(player);
                }
            }
        }

        private static void ClearSplitSlot(OverflowRules.Record record)
        {
            var item = Item(record);
            if (item == null) return;
            // Slot marks other than "@bag" are removed, and the record's Data is re-serialized so
            // the stored bytes no longer carry the mark.
            if (item.m_customData.TryGetValue(InventoryStackRules.SlotMark, out var slot) && slot != "@bag" && item.m_customData.Remove(InventoryStackRules.SlotMark))
                record.Data = Record(item, record.Id).Data;
        }

        /// <summary>
        /// Plans on a clone and keeps everything not installed. For example, with 5 held records
        /// where 1 is withheld and the plan places 3 of which 1 is unbuilt, the source keeps its
        /// leftovers plus those 2. The commit runs only if install returned true and called its
        /// commit callback.
        /// </summary>
        internal static bool RestorePlayerCore(OverflowLedgerRules current, long owner, string source, Func<OverflowLedgerRules, List<OverflowRules.Record>> plan, Func<OverflowRules.Record, bool> buildable, Func<List<OverflowRules.Record>, Action, bool> install, Action<OverflowLedgerRules> commit)
        {
            if (!OverflowLedgerRules.OwnerKnown(owner)) return false;
            var next = current.Clone();
            var withheld = InventoryPersistenceRules.Withhold(next, owner, source, buildable);
            var planned = plan(next);
            var unbuilt = planned.Where(r => !buildable(r)).ToList();
            next.Replace(owner, source, next.Get(owner, source).Concat(withheld).Concat(unbuilt));
            var ready = false;
            if (!install(planned.Except(unbuilt).ToList(), () => ready = true) || !ready) return false;
            commit(next);
            return true;
        }

        private static bool HasFragments(Inventory inventory)
        {
            // Without a merge hook, fragmentation is never reported.
            if (PlayerInventoryPersistence.CanMergeItems != null)
                return inventory.GetAllItems().Any(i => !PlayerInventoryPersistence.CanMergeItems(Record(i)));
            return false;
        }

        public static void Normalize()
        {
            // A busy reconcile or another Normalize makes this a no-op.
            if (!Enabled || _busy) return;
            _busy = true;
            try
            {
                var player = Player.m_localPlayer;
                if (player == null) return;
                var owner = player.GetPlayerID();
                if (!OverflowLedgerRules.OwnerKnown(owner)) return;
                // A restore runs when a retry is pending, when the character is unreadable, when
                // held records may now build, when some stack is over its maximum, or when some
                // item cannot merge.
                if (PlayerRetries.TryGetValue(player, out var retry) && retry.Deferred ||
                    UnreadableCharacters.Contains(player) ||
                    AnyToTry(Live(player), owner, PlayerSource) ||
                    player.GetInventory().GetAllItems().Any(i => i.m_stack > i.m_shared.m_maxStackSize) ||
                    HasFragments(player.GetInventory()))
                    RestorePlayer(player, PlayerSource);
            }
            catch (Exception exception)
            {
                try
                {
                    MwLog.WarnOnce(InventoryPersistenceRules.TickWarningKey("normalize", exception), "Overflow restore deferred; custody retained (" + exception.GetType().Name + ")");
                }
                catch (Exception)
                {
                }
            }
            finally
            {
                _busy = false;
            }
        }

        private static bool IsCoin(OverflowRules.Record record)
        {
            // Compares the record's prefab hash with the stable hash of "Coins";
            // GraveInventoryRules.Native uses it to treat coins apart from other records.
            return ItemDrop.ItemData.Load(new ZPackage(record.Data), (Version.Item)NativeVersion).Item1 == "Coins".GetStableHashCode();
        }

        private static void PrepareNativeGrave(Inventory inventory)
        {
            // Split records with no live object of their own get a clone of their origin bound to
            // the new Id, so Install reuses live data instead of rebuilding.
            var native = GraveInventoryRules.Native(Records(inventory), IsCoin);
            var live = LiveItems[inventory];
            foreach (var record in native)
            {
                if (!live.ContainsKey(record.Id) && record.Origin != null && live.TryGetValue(record.Origin, out var origin))
                {
                    var copy = origin.Clone();
                    _identities.Bind(copy, record.Id);
                    live.Add(record.Id, copy);
                }
            }
            // A deferred install throws, so the surrounding save cannot go on with a layout that
            // was not installed.
            if (!Install(inventory, native))
                throw new InvalidOperationException("Native grave installation deferred");
        }

        private static void RestoreContainer(Container container)
        {
            // Only the data owner restores. Graves restore only for the local player who owns
            // them; other containers recover old overflow pages.
            if (container.m_nview?.GetZDO() == null || !container.m_nview.IsOwner()) return;
            var zdo = container.m_nview.GetZDO();
            if (container.GetComponent<TombStone>() != null)
            {
                var player = Player.m_localPlayer;
                if (player == null || zdo.GetLong(ZDOVars.s_owner, 0L) != player.GetPlayerID()) return;
                RestoreGrave(player, container, GraveSource(zdo));
                return;
            }
            RecoverContainerPage(container, zdo, false);
        }

        private static void Locate(long sender, string source)
        {
            // Answers only on the server, for stable sources of this world, saying whether the
            // token can be proven absent.
            if (ZNet.instance == null || ZNet.m_loadError || !ZNet.instance.IsServer() ||
                !OverflowRecoveryRules.TryStableSource(source, out var world, out var token) || world != ZNet.instance.GetWorldUID())
                return;
            _rpc.InvokeRoutedRPC(sender, LocatedRpc, source, StableObjectId.CanProveAbsent(token));
        }

        private static void Located(long sender, string source, bool missing)
        {
            // Only replies from the server for a source still awaiting an answer are taken; a
            // "missing" reply is trusted for 3 seconds.
            if (_rpc == null || sender != _rpc.GetServerPeerID() || source == null || !Pending.Remove(source)) return;
            if (missing) Missing[source] = Time.time + 3f;
        }

        private static void Tick()
        {
            try
            {
                TickCore();
            }
            catch (Exception exception)
            {
                try
                {
                    MwLog.WarnOnce(InventoryPersistenceRules.TickWarningKey("tick", exception), "Overflow recovery deferred; custody retained (" + exception.GetType().Name + ")");
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Once a second, one of the local player's grave sources in this world is walked: its
        /// shadows are confirmed, and its custody goes to the loaded grave, a claim on it, or the
        /// bag once the server proves the grave gone.
        /// </summary>
        private static void TickCore()
        {
            var net = ZNet.instance;
            var routed = ZRoutedRpc.instance;
            if (!Enabled || net == null || routed == null) return;
            // Handlers are registered again whenever the routed RPC instance changes, such as
            // after a reconnect.
            if (!ReferenceEquals(_rpc, routed))
            {
                _rpc = routed;
                _rpc.Register<string>(LocateRpc, Locate);
                _rpc.Register<string, bool>(LocatedRpc, Located);
            }
            _world = net.GetWorldUID();
            // The RPC setup and world id run every frame, while the custody walk below runs at
            // most once a second.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            var player = Player.m_localPlayer;
            // No work is done while the player is dead, while another restore is busy, or while
            // the character is unreadable.
            if (player == null || _busy || player.IsDead() || !CharacterReadable(player)) return;
            var owner = player.GetPlayerID();
            var ledger = Live(player);
            RecoverLegacy(player, ledger);
            // Sources come from three places: ledger grave sources, graves with unconfirmed
            // shadows, and loaded graves owned by this player. Only stable sources of this world
            // are kept, and duplicates are removed.
            var sources = ledger.Sources(owner).Where(s => s.StartsWith(OverflowRecoveryRules.GravePrefix, StringComparison.Ordinal))
                .Concat(GraveShadowRules.Graves(ledger, owner))
                .Concat(Containers.Values.Where(c => c != null && c.GetComponent<TombStone>() != null && c.m_nview?.GetZDO() != null &&
                    c.m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) == owner).Select(c => GraveSource(c.m_nview.GetZDO())))
                .Where(s => OverflowRecoveryRules.TryStableSource(s, out var world, out _) && world == _world)
                .Distinct(StringComparer.Ordinal).ToArray();
            if (sources.Length == 0) return;
            // One source per tick in turn; with 3 sources and a cursor of 4, index 1 is chosen.
            var source = sources[_sourceCursor++ % sources.Length];
            var shadows = ledger.Tokens(owner, GraveShadowRules.Source(source));
            if (shadows.Length != 0) GraveWorldCommit.Query(owner, source, shadows);
            var zdo = GraveWorldCommit.Resolve(source);
            Container grave = null;
            if (zdo != null) ByZdo.TryGetValue(zdo.m_uid, out grave);
            // A resolved ZDO means the grave exists; a fresh "missing" reply means it is gone;
            // otherwise it is unknown.
            bool? exists = zdo != null ? true : Missing.TryGetValue(source, out var until) && until > Time.time ? false : (bool?)null;
            // An unknown grave is asked about at most once every 5 seconds.
            if (exists == null && (!Pending.TryGetValue(source, out var asked) || Time.time - asked > 5f))
            {
                Pending[source] = Time.time;
                _rpc.InvokeRoutedRPC(_rpc.GetServerPeerID(), LocateRpc, source);
            }
            switch (OverflowRecoveryRules.Destination(true, zdo == null || zdo.GetLong(ZDOVars.s_owner, 0L) == owner, exists,
                grave != null, grave != null && grave.m_nview.IsOwner()))
            {
                case OverflowDestination.Owner:
                    RestorePlayer(player, source);
                    break;
                case OverflowDestination.ClaimSource:
                    ClaimGrave(grave);
                    break;
                case OverflowDestination.Source:
                    // Receipts that cannot be read count as none, so they only affect the choice
                    // between recovering and stashing.
                    var receipts = OverflowLedgerRules.TryDecode(zdo.GetByteArray(ReceiptHash, null), out var decoded)
                        ? decoded.Tokens(owner, source) : Array.Empty<string>();
                    if (GraveShadowRules.ShouldRecover(ledger.Has(owner, source), true, GraveShadowRules.Covered(ledger, owner, source, receipts)))
                        RestoreGrave(player, grave, source);
                    else
                        StashGrave(grave);
                    break;
            }
        }

        private static void ClaimGrave(Container grave)
        {
            // The ownership hook is tried first; without it, or when it does not return true,
            // ownership is claimed directly.
            if (RequestGraveOwnership?.Invoke(grave) != true)
                grave.m_nview.ClaimOwnership();
        }

        private static void RestoreGrave(Player player, Container grave, string source)
        {
            try
            {
                // Delivery failures are logged once per source and swallowed, so the tick goes on
                // and custody remains.
                RestoreGraveCore(player, grave, source);
            }
            catch (Exception exception)
            {
                try
                {
                    MwLog.WarnOnce("overflow:grave-delivery:" + source, "Grave delivery deferred; custody retained (" + exception.GetType().Name + ")");
                }
                catch (Exception)
                {
                }
            }
        }

        private static void RestoreGraveCore(Player player, Container grave, string source)
        {
            if (!CharacterReadable(player)) return;
            // Runs only with the grave's data owned here and its owner field matching the player.
            if (grave.m_nview?.GetZDO() == null || !grave.m_nview.IsOwner() || grave.m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) != player.GetPlayerID()) return;
            var ledger = Live(player).Clone();
            var owner = player.GetPlayerID();
            // Runs only when the ledger holds records or shadows for this grave.
            if (!ledger.Has(owner, source) && !ledger.Has(owner, GraveShadowRules.Source(source))) return;
            var withheld = InventoryPersistenceRules.Withhold(ledger, owner, source, Buildable);
            var delivery = GraveShadowRules.Delivery(ledger, owner, source);
            var inventory = grave.m_inventory;
            var zdo = grave.m_nview.GetZDO();
            // Unreadable receipts stop delivery, since delivered items could otherwise be counted
            // twice.
            if (!OverflowLedgerRules.TryDecode(zdo.GetByteArray(ReceiptHash, null), out var receipts))
            {
                MwLog.WarnOnce(ZdoKey(zdo, ReceiptHash), UnreadableMessage);
                return;
            }
            InventoryPersistenceRules.GraveBounds(out var width, out var height);
            var current = Records(inventory);
            // For a grave migrated from a legacy source, that source's receipts count as delivered
            // too, and the migrated flag adds extra guards.
            var delivered = RecoveryReceipts(player, receipts, source, out var migrated).ToArray();
            // A migrated delivery waits while the grave is locked, in use, open in the inventory
            // GUI, or inside a take-all window.
            if (migrated &&
                (LegacyGraveDirectory.Locked(zdo) || grave.IsInUse() ||
                 InventoryGui.instance != null && InventoryGui.instance.m_currentContainer == grave ||
                 ContainerAccessRules.TakeAllGranted(grave.m_lastTakeAllTime, Time.time)))
                return;
            var plan = GraveInventoryRules.Restore(current, delivery, delivered, width, height, Maximum, PlayerInventoryPersistence.RestoreItems, PlayerInventoryPersistence.CanMergeItems, null);
            // Migrated graves keep their shadows through Retain. Otherwise the source keeps only
            // what the plan retained and its shadow source is emptied.
            if (migrated)
            {
                GraveShadowRules.Retain(ledger, owner, source, delivery, plan);
            }
            else
            {
                ledger.Replace(owner, source, plan.Retained);
                ledger.Replace(owner, GraveShadowRules.Source(source), Array.Empty<OverflowRules.Record>());
            }
            InventoryPersistenceRules.Return(ledger, owner, source, withheld);
            // When nothing visible or in the receipts changes, only the ledger and character are
            // updated, without touching the grave.
            if (!GraveShadowRules.Changed(current, plan.Visible, delivered, plan.Receipts))
            {
                Players[player] = ledger;
                WriteCharacter(player, CharacterSnapshot(player));
                return;
            }
            // Everything the delivery changes is captured first: live ledger, character pages,
            // stored items, receipts, pending count and lock.
            var previous = Live(player);
            var pages = OverflowLedgerRules.CaptureCharacter(player.m_customData);
            var items = zdo.GetByteArray(ZDOVars.s_items, null);
            var receiptBytes = zdo.GetByteArray(ReceiptHash, null);
            var pending = zdo.GetInt(GravePendingHash, int.MinValue);
            var lockValue = migrated ? zdo.GetString(LegacyGraveDirectory.LockHash, "") : "";
            try
            {
                // A deferred install leaves everything untouched.
                if (!Install(inventory, GraveInventoryRules.Native(plan.Visible, IsCoin))) return;
                Players[player] = ledger;
                grave.Save();
                WriteCharacter(player, CharacterSnapshot(player));
                // A migrated grave records the newly received Ids as receipts, with duplicates
                // removed, and takes a new lock when the plan counts receipts not yet delivered.
                if (migrated)
                {
                    var kept = receipts.Get(owner, source).Concat(delivery.Where(r => plan.Receipts.Contains(r.Id)));
                    receipts.Replace(owner, source, kept.GroupBy(r => r.Id).Select(g => g.First()));
                    zdo.Set(ReceiptHash, receipts.Encode());
                    if (plan.Receipts.Except(delivered).Any())
                        zdo.Set(LegacyGraveDirectory.LockHash, Guid.NewGuid().ToString("N"));
                }
                else if (receipts.Has(owner, source))
                {
                    receipts.Replace(owner, source, Array.Empty<OverflowRules.Record>());
                    zdo.Set(ReceiptHash, receipts.IsEmpty ? Array.Empty<byte>() : receipts.Encode());
                }
                // Only stable sources keep a pending count on the ZDO.
                if (OverflowRecoveryRules.TryStableSource(source, out _, out _))
                    zdo.Set(GravePendingHash, ledger.Get(owner, source).Count, false);
                grave.m_lastRevision = zdo.DataRevision;
            }
            catch
            {
                // Every captured value is put back, with missing fields removed rather than set
                // empty, and the revision is synced so the grave does not reload its own rollback.
                Players[player] = previous;
                OverflowLedgerRules.RestoreCharacter(player.m_customData, pages);
                Install(inventory, current);
                if (items == null)
                    zdo.RemoveByteArray(ZDOVars.s_items);
                else
                    zdo.Set(ZDOVars.s_items, items);
                if (receiptBytes == null)
                    zdo.RemoveByteArray(ReceiptHash);
                else
                    zdo.Set(ReceiptHash, receiptBytes);
                if (pending == int.MinValue)
                    zdo.RemoveInt(GravePendingHash);
                else
                    zdo.Set(GravePendingHash, pending, false);
                if (migrated)
                    zdo.Set(LegacyGraveDirectory.LockHash, lockValue);
                grave.m_lastRevision = zdo.DataRevision;
                throw;
            }
        }

        private static void RecoverContainerPage(Container container, ZDO zdo, bool destroying)
        {
            var primary = zdo.GetByteArray(LedgerHash, null);
            var recovery = zdo.GetByteArray(RecoveryLedgerHash, null);
            var retired = zdo.GetByteArray(RetiredContainerPageHash, null);
            // Nothing to do when there is no recovery page and the primary is absent or kept as
            // unreadable.
            if (recovery == null && (primary == null || KeepsUnreadablePrimary(retired))) return;
            var db = ObjectDB.instance;
            var count = DatabaseItems(db);
            // A failed page is retried only on destruction or after its pages, item database or
            // item count changed.
            if (!destroying && retired == null && LegacyPageFailures.TryGetValue(zdo.m_uid, out var failure) &&
                primary == failure.Item1 && recovery == failure.Item2 && ReferenceEquals(db, failure.Item3) && count == failure.Item4)
                return;
            var spawned = new List<GameObject>();
            // While the container is being destroyed there is no inventory to fill, so all
            // recovered items are dropped at its position.
            var inventory = destroying ? null : container.m_inventory;
            (int, int)? result;
            try
            {
                result = ConsumeLegacyContainerPage(zdo, inventory, container.m_height,
                    record => InventoryItemRecords.Item(record, true),
                    VanillaMaximum,
                    ContainerBytes,
                    item => SpawnLegacyContainerDrop(container, item, spawned),
                    () =>
                    {
                        foreach (var drop in spawned)
                            ZNetScene.instance.Destroy(drop);
                    },
                    zdo.IncreaseDataRevision);
            }
            catch
            {
                // Any failure is recorded so the next load does not repeat it with the same
                // inputs.
                LegacyPageFailures[zdo.m_uid] = (primary, recovery, db, count);
                throw;
            }
            if (!result.HasValue)
            {
                LegacyPageFailures[zdo.m_uid] = (primary, recovery, db, count);
                WarnUnreadableContainerPage(zdo);
                return;
            }
            LegacyPageFailures.Remove(zdo.m_uid);
            if (!destroying) container.m_lastRevision = zdo.DataRevision;
            // A kept unreadable primary still warns after the recovery page was consumed.
            if (KeepsUnreadablePrimary(zdo.GetByteArray(RetiredContainerPageHash, null)))
                WarnUnreadableContainerPage(zdo);
            var (returned, dropped) = result.Value;
            if (returned + dropped != 0)
                MwLog.Info("Recovered old container overflow (" + zdo.m_uid + "): " + returned + " stacks returned, " + dropped + " dropped");
            if (returned != 0)
            {
                // The Changed event is raised with m_loading set, the flag the container uses
                // while it loads.
                container.m_loading = true;
                try
                {
                    inventory.Changed(false, false);
                }
                finally
                {
                    container.m_loading = false;
                }
            }
        }

        private static bool KeepsUnreadablePrimary(byte[] retired)
        {
            // Only a one-byte marker equal to 1 means the primary was kept.
            return retired != null && retired.Length == 1 && retired[0] == 1;
        }

        private static void WarnUnreadableContainerPage(ZDO zdo)
        {
            MwLog.WarnOnce("overflow:container:" + zdo.m_uid, "Old container overflow page could not be read; its bytes are retained (" + zdo.m_uid + ")");
        }

        private static void SpawnLegacyContainerDrop(Container container, ItemDrop.ItemData item, List<GameObject> spawned)
        {
            // Drops spawn half a unit above the container with a small random scatter.
            var position = container.transform.position + Vector3.up * 0.5f + UnityEngine.Random.insideUnitSphere * 0.3f;
            var spawnedObject = UnityEngine.Object.Instantiate(item.m_dropPrefab, position, container.transform.rotation);
            spawned.Add(spawnedObject);
            var drop = spawnedObject.GetComponent<ItemDrop>();
            // A drop this peer does not own throws, so all drops spawned so far are destroyed and
            // the page stays.
            if (drop.m_nview?.IsOwner() != true)
                throw new InvalidOperationException("Container overflow drop has no local owner");
            drop.m_itemData = item;
            if (item.m_quality > 1) drop.SetQuality(item.m_quality);
            drop.m_onDrop?.Invoke(drop);
            drop.Save();
        }

        /// <summary>
        /// Moves an old page's items into the container or onto the ground, then retires the page.
        /// It returns stacks restored and stacks dropped, (0, 0) when there is no page or only a
        /// kept unreadable primary, and null when the page cannot be read or built.
        /// </summary>
        internal static (int, int)? ConsumeLegacyContainerPage(ZDO zdo, Inventory inventory, int height, Func<OverflowRules.Record, ItemDrop.ItemData> build, Func<ItemDrop.ItemData, int> maximum, Func<Inventory, byte[]> serialize, Action<ItemDrop.ItemData> spawn, Action undoDrops, Action changed)
        {
            var primary = zdo.GetByteArray(LedgerHash, null);
            var recovery = zdo.GetByteArray(RecoveryLedgerHash, null);
            if (primary == null && recovery == null) return (0, 0);
            var restored = new HashSet<ItemDrop.ItemData>();
            var drops = new List<ItemDrop.ItemData>();
            var retired = zdo.GetByteArray(RetiredContainerPageHash, null);
            var keepOriginal = KeepsUnreadablePrimary(retired);
            if (keepOriginal && recovery == null) return (0, 0);
            Action rollback = null;
            try
            {
                // With a retirement marker already present, no items are read again; the page is
                // only retired once more, which removes the leftover pages.
                if (retired == null)
                {
                    if (!ContainerCustodyRules.TryReadLegacy(primary, recovery, out var records, out keepOriginal)) return null;
                    List<ItemDrop.ItemData> items;
                    try
                    {
                        if (!InventoryPersistenceRules.TryMaterialize<ItemDrop.ItemData>(records, build, out items)) return null;
                    }
                    catch (Exception exception) when (OverflowLedgerRules.Recoverable(exception))
                    {
                        return null;
                    }
                    if (inventory != null && items.Count != 0)
                        rollback = CaptureInventory(inventory);
                    NotifyRestored(items);
                    var free = FreeContainerCells(inventory, height);
                    foreach (var item in items)
                    {
                        // The stack limit is clamped to 1 to 65535.
                        var limit = Math.Max(1, Math.Min(65535, maximum(item)));
                        // Matching partial stacks are filled first. For example, a 120-stack with
                        // a limit of 50 tops a 30-stack up to 50, leaving 100; those split into
                        // parts of 50 into free cells, and any part without a cell is dropped.
                        if (inventory != null)
                            FillContainerStacks(inventory, height, item, limit, restored);
                        while (item.m_stack > 0)
                        {
                            var part = item.Clone();
                            part.m_stack = Math.Min(item.m_stack, limit);
                            item.m_stack -= part.m_stack;
                            if (free.Count > 0)
                            {
                                part.m_gridPos = free.Dequeue();
                                inventory.m_inventory.Add(part);
                                restored.Add(part);
                            }
                            else
                            {
                                // At most 4096 drops per batch; more throws, so everything is
                                // rolled back.
                                if (drops.Count == 4096)
                                    throw new InvalidOperationException("Container overflow is too large to drop in one batch");
                                drops.Add(part);
                            }
                        }
                    }
                }
                // The container is serialized natively only if something was placed in it, and
                // that package becomes its new stored items.
                var native = restored.Count == 0 ? null : serialize(inventory);
                if (restored.Count != 0) inventory.UpdateTotalWeight();
                foreach (var drop in drops)
                    spawn(drop);
                RetireContainerPage(zdo, native, keepOriginal, changed);
            }
            catch
            {
                try
                {
                    // Spawned drops are destroyed before the inventory rollback, and the rollback
                    // still runs if destroying fails.
                    undoDrops();
                }
                finally
                {
                    rollback?.Invoke();
                }
                throw;
            }
            return (restored.Count, drops.Count);
        }

        private static Queue<Vector2i> FreeContainerCells(Inventory inventory, int height)
        {
            // Free cells in row-major order within the inventory's width and the smaller of its
            // height and the given height; a null inventory yields none.
            var free = new Queue<Vector2i>();
            if (inventory == null) return free;
            var used = new HashSet<Vector2i>(inventory.m_inventory.Select(item => item.m_gridPos));
            for (var y = 0; y < Math.Min(inventory.GetHeight(), height); y++)
            {
                for (var x = 0; x < inventory.GetWidth(); x++)
                {
                    var cell = new Vector2i(x, y);
                    if (!used.Contains(cell)) free.Enqueue(cell);
                }
            }
            return free;
        }

        private static void FillContainerStacks(Inventory inventory, int height, ItemDrop.ItemData item, int limit, HashSet<ItemDrop.ItemData> restored)
        {
            foreach (var stack in inventory.m_inventory)
            {
                if (item.m_stack == 0) return;
                var pos = stack.m_gridPos;
                // A stack merges only inside the grid, below the limit, and when it matches in
                // every saved field and the full custom data.
                if (pos.x >= 0 && pos.x < inventory.GetWidth() && pos.y >= 0 && pos.y < Math.Min(inventory.GetHeight(), height) &&
                    stack.m_stack > 0 && stack.m_stack < limit && InventoryStackRules.CanMerge(item, stack) &&
                    stack.m_durability.Equals(item.m_durability) && stack.m_crafterID == item.m_crafterID &&
                    stack.m_crafterName == item.m_crafterName && stack.m_equipped == item.m_equipped &&
                    stack.m_pickedUp == item.m_pickedUp && stack.m_cheated == item.m_cheated &&
                    stack.m_customData.Count == item.m_customData.Count &&
                    !stack.m_customData.Any(pair => !item.m_customData.TryGetValue(pair.Key, out var value) || value != pair.Value))
                {
                    var moved = Math.Min(item.m_stack, limit - stack.m_stack);
                    stack.m_stack += moved;
                    item.m_stack -= moved;
                    restored.Add(stack);
                }
            }
        }

        private static void RetireContainerPage(ZDO zdo, byte[] native, bool keepOriginal, Action changed)
        {
            // The ZDO's byte-array table is replaced as a whole, so the retirement is applied in
            // one assignment and can be undone by restoring the old table.
            var arrays = ZDOExtraData.s_byteArrays;
            var previous = arrays[zdo.m_uid];
            var next = new BinarySearchDictionary<int, byte[]>();
            foreach (var pair in previous)
            {
                // The recovery page is always dropped, and the primary page is kept only when it
                // was unreadable.
                if (pair.Key != RecoveryLedgerHash && (pair.Key != LedgerHash || keepOriginal))
                    next[pair.Key] = pair.Value;
            }
            if (native != null)
                next[ZDOVars.s_items] = native;
            next[RetiredContainerPageHash] = keepOriginal ? RetiredWithUnreadablePrimary : Array.Empty<byte>();
            arrays[zdo.m_uid] = next;
            try
            {
                // If the change callback throws, the previous table is put back, so the page is
                // not lost.
                changed();
            }
            catch
            {
                arrays[zdo.m_uid] = previous;
                throw;
            }
        }

        private static string LegacyJournalKey(long world)
        {
            return LegacyJournalPrefix + world.ToString(CultureInfo.InvariantCulture);
        }

        private static LegacyJournal ReadLegacyJournal(Player player, long world)
        {
            if (!player.m_customData.TryGetValue(LegacyJournalKey(world), out var text))
                return new LegacyJournal();
            // The journal is refused above 1,048,576 characters, above 4096 decisions or settled
            // tokens, when it holds sources from another world, or when it settles token 0.
            if (text.Length > 1048576)
                throw new InvalidOperationException("Legacy grave settlement is too large");
            var journal = JsonConvert.DeserializeObject<LegacyJournal>(text);
            if (journal?.Decisions == null || journal.Settle == null ||
                journal.Decisions.Count > 4096 || journal.Settle.Count > 4096 ||
                journal.Decisions.Keys.Any(s => !OverflowRecoveryRules.TrySource(s, out var sourceWorld, out _, out _) || sourceWorld != world) ||
                journal.Settle.Contains(0L))
                throw new InvalidOperationException("Invalid legacy grave settlement");
            return journal;
        }

        internal static void LegacyDirectory(long world, long owner, LegacyGraveDirectory.Entry[] stones, Dictionary<string, string[]> receipts)
        {
            // Directory answers are accepted only for the current world and owner; a null stone
            // list is ignored.
            if (_world != world || _legacyOwner != owner || stones == null) return;
            _legacyStones = stones;
            _legacyReceipts = receipts;
        }

        private static void ResetLegacy()
        {
            _legacyOwner = 0L;
            _legacyStones = null;
            _legacyReceipts = null;
            _nextLegacyQuery = 0f;
            LegacyZonesSeen.Clear();
        }

        private static void RecoverLegacy(Player player, OverflowLedgerRules ledger)
        {
            var owner = player.GetPlayerID();
            if (owner == 0L) return;
            // Counts records per ledger source of this world. With none and no journal there is
            // nothing to recover.
            var pending = ledger.Sources(owner)
                .Where(s => OverflowRecoveryRules.TrySource(s, out var sourceWorld, out _, out _) && sourceWorld == _world)
                .ToDictionary(s => s, s => ledger.Tokens(owner, s).Length, StringComparer.Ordinal);
            if (pending.Count == 0 && !player.m_customData.ContainsKey(LegacyJournalKey(_world))) return;
            var journal = ReadLegacyJournal(player, _world);
            // A different local player resets the legacy directory state, so stones are never
            // planned for the wrong owner.
            if (_legacyOwner != owner)
            {
                ResetLegacy();
                _legacyOwner = owner;
            }
            // Tokens already decided whose stable pages are now empty are settled and committed
            // first; that is the only step this tick.
            var settled = journal.Decisions.Values
                .Where(token => token != 0L && !journal.Settle.Contains(token))
                .Where(token => !ledger.Has(owner, OverflowRecoveryRules.Source(_world, token)) &&
                                !ledger.Has(owner, GraveShadowRules.Source(OverflowRecoveryRules.Source(_world, token))))
                .ToArray();
            if (settled.Length != 0)
            {
                journal.Settle.UnionWith(settled);
                CommitLegacy(player, ledger, ledger, journal);
                return;
            }
            // Decided sources leave the pending set; a decision of token 0 keeps custody in the
            // bag and retries any records that may now build.
            foreach (var source in pending.Keys.ToArray())
            {
                if (journal.Decisions.TryGetValue(source, out var token))
                {
                    if (token == 0L && AnyToTry(Live(player), owner, source))
                        RestorePlayer(player, source);
                    pending.Remove(source);
                }
            }
            // Up to 1024 settled tokens without a stable page are queried, at most every 5
            // seconds, as is any pending source or a directory not yet received.
            var queried = _legacyStones?
                .Where(entry => journal.Settle.Contains(entry.Token) && !HasStablePage(ledger, owner, entry.Token))
                .Select(entry => entry.Token)
                .Distinct()
                .Take(1024)
                .ToArray() ?? Array.Empty<long>();
            if (Time.time >= _nextLegacyQuery && (pending.Count != 0 || _legacyStones == null || queried.Length != 0))
            {
                _nextLegacyQuery = Time.time + 5f;
                GraveWorldCommit.QueryLegacy(owner, queried);
            }
            // Planning needs pending sources, a directory, and a loaded area around the player.
            if (pending.Count == 0 || _legacyStones == null || ZNetScene.instance == null || !ZNetScene.instance.IsAreaReady(player.transform.position)) return;
            var stones = new List<LegacyGraveRecoveryRules.Stone>();
            foreach (var entry in _legacyStones)
            {
                if (journal.Settle.Contains(entry.Token)) continue;
                var stable = HasStablePage(ledger, owner, entry.Token);
                // A stone's zone counts as seen once its grave is loaded, owned by this player,
                // and in a ready area.
                if (!stable && !LegacyZonesSeen.Contains(entry.Id) && ByZdo.TryGetValue(entry.Id, out var seen) && seen != null && seen.GetComponent<TombStone>() != null)
                {
                    var seenZdo = seen.m_nview?.GetZDO();
                    if (seenZdo != null && seenZdo.m_uid == entry.Id && seenZdo.GetLong(ZDOVars.s_owner, 0L) == owner && ZNetScene.instance.IsAreaReady(entry.Position))
                        LegacyZonesSeen.Add(entry.Id);
                }
                // Seen legacy stones without a token get one: an owner mints it through
                // GraveSource, and another peer first claims ownership.
                if (!stable && entry.Token == 0L && LegacyZonesSeen.Contains(entry.Id) && ByZdo.TryGetValue(entry.Id, out var grave) && grave != null)
                {
                    var graveZdo = grave.m_nview?.GetZDO();
                    if (graveZdo != null && graveZdo.m_uid == entry.Id && graveZdo.GetLong(ZDOVars.s_owner, 0L) == owner && graveZdo.GetInt(ZDOVars.s_inUse, 0) == 0)
                    {
                        if (grave.m_nview.IsOwner())
                            GraveSource(graveZdo);
                        else
                            ClaimGrave(grave);
                    }
                }
                // A stone is Ready only when its zone was seen and the server reports it
                // committed.
                stones.Add(new LegacyGraveRecoveryRules.Stone
                {
                    Token = entry.Token,
                    Pending = entry.Pending,
                    Ready = LegacyZonesSeen.Contains(entry.Id) && entry.Committed,
                    HasStablePage = stable,
                    ReceiptSource = entry.ReceiptSource
                });
            }
            var decisions = LegacyGraveRecoveryRules.Plan(_world, pending, stones);
            if (decisions == null || decisions.Count == 0) return;
            var current = Live(player);
            var next = current.Clone();
            foreach (var decision in decisions)
            {
                // Records the server reports as delivered are excluded before a source is moved to
                // its stable grave source.
                if (_legacyReceipts != null && _legacyReceipts.TryGetValue(decision.Key, out var delivered))
                    LegacyGraveRecoveryRules.ExcludeDelivered(next, owner, decision.Key, delivered);
                if (decision.Value != 0L)
                    LegacyGraveRecoveryRules.Move(next, owner, decision.Key, OverflowRecoveryRules.Source(_world, decision.Value));
                journal.Decisions.Add(decision.Key, decision.Value);
            }
            // Decisions and settled tokens go into the journal and are committed with the moved
            // ledger.
            journal.Settle.UnionWith(LegacyGraveRecoveryRules.ToSettle(decisions, pending, stones));
            CommitLegacy(player, current, next, journal);
        }

        private static bool HasStablePage(OverflowLedgerRules ledger, long owner, long token)
        {
            // Token 0 never has a stable page.
            if (token == 0L) return false;
            var source = OverflowRecoveryRules.Source(_world, token);
            return ledger.Has(owner, source) || ledger.Has(owner, GraveShadowRules.Source(source));
        }

        private static void CommitLegacy(Player player, OverflowLedgerRules current, OverflowLedgerRules next, LegacyJournal journal)
        {
            var profile = Game.instance?.GetPlayerProfile();
            // Commits only with a profile, a living player, and session flag 1 not set.
            if (profile == null || player.IsDead() || SaveSystem.HasSessionFlag((SaveSystemSessionFlags)1)) return;
            var data = player.m_customData;
            var pages = PlayerInventoryRules.CaptureCharacter(data);
            var key = LegacyJournalKey(_world);
            data.TryGetValue(key, out var previous);
            var playerData = profile.m_playerData;
            var saved = false;
            try
            {
                var text = JsonConvert.SerializeObject(journal);
                if (journal.Settle.Count > 4096 || journal.Decisions.Count > 4096 || text.Length > 1048576)
                    throw new InvalidOperationException("Legacy grave settlement is too large");
                // The live ledger, character snapshot and journal are set, then the profile is
                // saved. If the save does not succeed, the finally block restores all of them,
                // including the profile's player data.
                Players[player] = next;
                WriteCharacter(player, CharacterSnapshot(player));
                data[key] = text;
                profile.SavePlayerData(player);
                if (Minimap.instance != null) Minimap.instance.SaveMapData();
                saved = profile.Save();
                if (!saved)
                    MwLog.WarnOnce("overflow:legacy-save", "Legacy grave recovery is waiting for a successful character save");
            }
            finally
            {
                if (!saved)
                {
                    Players[player] = current;
                    profile.m_playerData = playerData;
                    PlayerInventoryRules.RestoreCharacter(data, pages);
                    if (previous != null)
                        data[key] = previous;
                    else
                        data.Remove(key);
                }
            }
        }

        /// <summary>
        /// For a stable source that a legacy source was moved to, the legacy source's receipts
        /// count too, and migrated is set.
        /// </summary>
        private static IEnumerable<string> RecoveryReceipts(Player player, OverflowLedgerRules receipts, string source, out bool migrated)
        {
            migrated = false;
            var owner = player.GetPlayerID();
            var tokens = receipts.Tokens(owner, source);
            if (!OverflowRecoveryRules.TryStableSource(source, out var world, out var token) || !player.m_customData.ContainsKey(LegacyJournalKey(world)))
                return tokens;
            var legacy = ReadLegacyJournal(player, world).Decisions.FirstOrDefault(pair => pair.Value == token).Key;
            migrated = legacy != null;
            if (legacy != null)
                return tokens.Concat(receipts.Tokens(owner, legacy));
            return tokens;
        }

        /// <summary>
        /// The single store of per-world tables and ZDO keys, reached through the forwarding
        /// properties above.
        /// </summary>
        static class GameState
        {
            internal static readonly Dictionary<Inventory, Container> Containers = new Dictionary<Inventory, Container>();
            internal static readonly Dictionary<ZDOID, Container> ByZdo = new Dictionary<ZDOID, Container>();
            internal static readonly HashSet<OverflowContainerLifetime> Lifetimes = new HashSet<OverflowContainerLifetime>();
            internal static readonly Dictionary<Inventory, Vector2i> Sizes = new Dictionary<Inventory, Vector2i>();
            internal static readonly HashSet<Inventory> Loading = new HashSet<Inventory>();
            internal static readonly HashSet<Inventory> Ready = new HashSet<Inventory>();
            internal static readonly Dictionary<Player, OverflowLedgerRules> Players = new Dictionary<Player, OverflowLedgerRules>();
            internal static readonly HashSet<Player> UnreadableCharacters = new HashSet<Player>();
            internal static readonly Dictionary<Player, List<OverflowRules.Record>> StagedPlayers = new Dictionary<Player, List<OverflowRules.Record>>();
            internal static readonly Dictionary<Player, List<KeyValuePair<OverflowRules.Record, PlainSaveRules.Tag>>> LiftedPlayers = new Dictionary<Player, List<KeyValuePair<OverflowRules.Record, PlainSaveRules.Tag>>>();
            internal static readonly Dictionary<Player, PlayerInventoryRules.Geometry> PendingGeometry = new Dictionary<Player, PlayerInventoryRules.Geometry>();
            internal static readonly Dictionary<Player, PlayerRestoreRetry> PlayerRetries = new Dictionary<Player, PlayerRestoreRetry>();
            internal static readonly Dictionary<Inventory, Queue<OverflowRules.Record>> NativeLoads = new Dictionary<Inventory, Queue<OverflowRules.Record>>();
            internal static readonly Dictionary<Inventory, Dictionary<string, ItemDrop.ItemData>> LiveItems = new Dictionary<Inventory, Dictionary<string, ItemDrop.ItemData>>();
            internal static readonly Dictionary<string, float> Missing = new Dictionary<string, float>();
            internal static readonly Dictionary<string, float> Pending = new Dictionary<string, float>();
            internal static readonly int ReceiptHash = "miteren.cyribex.overflow.receipts.v1".GetStableHashCode();
            internal static readonly int GravePendingHash = "miteren.cyribex.overflow.pending.v1".GetStableHashCode();
        }

        /// <summary>
        /// Removes zero-stack items from the list for the duration of a native save and puts them
        /// back at their indexes afterwards.
        /// </summary>
        internal sealed class NativeSaveState
        {
            private readonly List<ItemDrop.ItemData> _items;
            private readonly KeyValuePair<int, ItemDrop.ItemData>[] _zeros;
            private int _removed;

            internal NativeSaveState(List<ItemDrop.ItemData> items)
            {
                _items = items;
                // Indexes are recorded in ascending order before anything is removed.
                _zeros = items
                    .Select((item, index) => new KeyValuePair<int, ItemDrop.ItemData>(index, item))
                    .Where(entry => entry.Value.m_stack == 0)
                    .ToArray();
            }

            internal void Detach()
            {
                // Removal goes from the last index back, so earlier indexes stay valid; zeros at 1
                // and 4 remove 4, then 1.
                while (_removed < _zeros.Length)
                {
                    _items.RemoveAt(_zeros[_zeros.Length - 1 - _removed].Key);
                    _removed++;
                }
            }

            internal void Restore()
            {
                // Reinsertion goes from the lowest index up, clamped to the list length, so 1 goes
                // back first, then 4.
                while (_removed > 0)
                {
                    var entry = _zeros[_zeros.Length - _removed];
                    _items.Insert(Math.Min(entry.Key, _items.Count), entry.Value);
                    _removed--;
                }
            }
        }

        public sealed class KeptItem
        {
            public string Id;
            public ItemDrop.ItemData Item;
        }

        /// <summary>
        /// Per-world legacy grave settlement saved as JSON in custom data: Decisions maps a legacy
        /// source to its stable token (0 keeps it in the bag), and Settle lists tokens whose
        /// migration is finished.
        /// </summary>
        private sealed class LegacyJournal
        {
            public Dictionary<string, long> Decisions = new Dictionary<string, long>(StringComparer.Ordinal);
            public HashSet<long> Settle = new HashSet<long>();
        }

        static class Patches
        {
            [HarmonyPatch(typeof(Container), nameof(Container.Save))]
            [HarmonyPrefix]
            static bool ContainerSaving(Container __instance, out SaveScope __state, bool __runOriginal = true)
            {
                __state = null;
                // A false __runOriginal means an earlier prefix already skipped the save, and
                // returning false keeps it skipped.
                if (!__runOriginal) return false;
                if (!InventoryPersistenceRules.ContainerSaveAllowed(
                    Enabled,
                    __instance.m_nview?.GetZDO() != null,
                    __instance.m_nview != null && __instance.m_nview.IsOwner()))
                    return false;
                // Pushes a new scope and saving container; ContainerSaved pops them, so nested
                // saves unwind correctly.
                __state = new SaveScope { Previous = _savingContainer, PreviousScope = _saveScope };
                _saveScope = __state;
                _savingContainer = __instance;
                Track(__instance);
                return true;
            }

            [HarmonyPatch(typeof(Container), nameof(Container.Save))]
            [HarmonyFinalizer]
            static Exception ContainerSaved(Container __instance, SaveScope __state, Exception __exception)
            {
                try
                {
                    // CompleteSave commits or rolls back the deferred grave work, depending on
                    // serialization and the exception, and may replace the exception.
                    __exception = GraveInventoryRules.CompleteSave(
                        __state != null && __state.Serialized,
                        __exception,
                        __state != null ? __state.Commit : null,
                        __state != null ? __state.Rollback : null);
                    if (InventoryPersistenceRules.ContainerSaveSucceeded(__state != null && __state.Serialized, __exception) &&
                        __instance.m_inventory != null)
                        Ready.Add(__instance.m_inventory);
                    return __exception;
                }
                finally
                {
                    // The outer save's container and scope are restored even if completion throws.
                    if (__state != null)
                    {
                        _savingContainer = __state.Previous;
                        _saveScope = __state.PreviousScope;
                    }
                }
            }

            [HarmonyPatch(typeof(Container), nameof(Container.Awake))]
            [HarmonyPostfix]
            static void ContainerAwake(Container __instance)
            {
                ContainerAccess.Register(__instance);
                Track(__instance);
                // Each container gets a lifetime component whose end calls Forget.
                var lifetime = __instance.gameObject.AddComponent<OverflowContainerLifetime>();
                lifetime.Owner = __instance;
                Lifetimes.Add(lifetime);
            }

            [HarmonyPatch(typeof(Container), "OnContainerChanged")]
            [HarmonyPrefix]
            static void ContainerChanging(Container __instance)
            {
                Track(__instance);
            }

            [HarmonyPatch(typeof(Container), "Load")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            static void ContainerLoading(Container __instance)
            {
                Track(__instance);
            }

            [HarmonyPatch(typeof(Container), "Load")]
            [HarmonyFinalizer]
            [HarmonyPriority(Priority.Last)]
            static Exception ContainerLoaded(Container __instance, Exception __exception)
            {
                var zdo = __instance.m_nview?.GetZDO();
                // Old page recovery runs after a clean load of a non-grave container that is idle,
                // not loading, up to date with its ZDO revision, and still holding page bytes.
                if (__exception == null && _active && !__instance.m_inUse && !__instance.m_loading && zdo != null &&
                    __instance.m_lastRevision == zdo.DataRevision && HasLegacyContainerBytes(zdo) &&
                    __instance.GetComponent<TombStone>() == null)
                    Guarded("container-load", "Container overflow restore deferred; custody retained", () => RestoreContainer(__instance));
                return __exception;
            }

            [HarmonyPatch(typeof(Container), "OnDestroyed")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.HigherThanNormal)]
            static void ContainerDestroyed(Container __instance, bool __runOriginal = true)
            {
                if (!__runOriginal || !_active) return;
                // On destruction, the owner recovers old pages for non-grave containers by
                // dropping their items at the container.
                if ((__instance.m_nview?.IsOwner() ?? false) && __instance.GetComponent<TombStone>() == null)
                    RecoverContainerPage(__instance, __instance.m_nview.GetZDO(), true);
            }

            [HarmonyPatch(typeof(Inventory), "Save")]
            [HarmonyPrefix]
            static bool Save(Inventory __instance, out NativeSaveState __state, bool __runOriginal = true)
            {
                __state = null;
                if (!__runOriginal) return false;
                // Containers not in a durable save frame, and the player's own inventory, use the
                // native save unchanged.
                if (!PrepareContainerSave(__instance)) return true;
                ContainerCustodyRules.ValidateNative(SaveItems(__instance).Select(item => item.m_stack));
                // Zero-stack items are detached for serialization, Saved puts them back, and the
                // scope notes that native serialization ran.
                __state = new NativeSaveState(__instance.GetAllItems());
                __state.Detach();
                if (_saveScope != null) _saveScope.Serialized = true;
                return true;
            }

            [HarmonyPatch(typeof(Inventory), "Save")]
            [HarmonyFinalizer]
            static Exception Saved(NativeSaveState __state, Exception __exception)
            {
                __state?.Restore();
                return __exception;
            }

            [HarmonyPatch(typeof(Inventory), "Load", new[] { typeof(ZPackage) })]
            [HarmonyPrefix]
            static bool LoadingInventory(Inventory __instance, ZPackage pkg, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!Enabled) return true;
                // The player's native package is staged first and its position reset, so the
                // native load reads it unchanged.
                var player = PlayerInventoryPersistence.Loading;
                if (player != null && player.GetInventory() == __instance)
                {
                    if (!OverflowLedgerRules.OwnerKnown(player.GetPlayerID())) return true;
                    var start = pkg.GetPos();
                    if (pkg.ReadInt() == NativeVersion)
                    {
                        pkg.SetPos(start);
                        var staged = StageNativePlayer(pkg);
                        StagedPlayers[player] = staged;
                        LiftedPlayers[player] = new List<KeyValuePair<OverflowRules.Record, PlainSaveRules.Tag>>();
                        NativeLoads[__instance] = new Queue<OverflowRules.Record>(staged.Where(record =>
                            ItemDrop.ItemData.Load(new ZPackage(record.Data), (Version.Item)NativeVersion).Item1 != 0));
                    }
                    pkg.SetPos(start);
                }
                // Graves reload their custody before the native items come in.
                if (Containers.TryGetValue(__instance, out var container))
                    Guarded("grave-reload", "Grave overflow was not reloaded; custody retained", () => ReloadGrave(container));
                Loading.Add(__instance);
                return true;
            }

            [HarmonyPatch(typeof(Inventory), "Load", new[] { typeof(ZPackage) })]
            [HarmonyFinalizer]
            static Exception LoadedInventory(Inventory __instance, Exception __exception)
            {
                NativeLoads.Remove(__instance);
                var player = PlayerInventoryPersistence.Loading;
                // After a clean player load, items that could not be built take back their tagged
                // cells.
                if (__exception == null && player != null && player.GetInventory() == __instance)
                    Unbuilt(player);
                if (!Loading.Remove(__instance)) return __exception;
                if (__exception == null && Containers.TryGetValue(__instance, out var container) && container != null)
                {
                    // Graves restore custody once loaded; every container is marked Ready.
                    Guarded("container-load", "Container overflow restore deferred; custody retained", () =>
                    {
                        Ready.Add(__instance);
                        if (container.GetComponent<TombStone>() != null)
                            RestoreContainer(container);
                    });
                }
                return __exception;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(int), typeof(int), typeof(float), typeof(Vector2i), typeof(bool), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Dictionary<string, string>), typeof(int), typeof(bool), typeof(bool), typeof(bool) })]
            [HarmonyPrefix]
            static bool RawItem(Inventory __instance, int prefabHash, int stack, float durability, Vector2i pos, bool equipped, int quality, int variant, long crafterID, string crafterName, Dictionary<string, string> customData, int worldLevel, bool pickedUp, bool cheated, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!Loading.Contains(__instance)) return true;
                // A staged record is dequeued before the prefab check, so the queue stays aligned
                // with package order even when an item is left to the native AddItem.
                var staged = NativeLoads.TryGetValue(__instance, out var queue) && queue.Count != 0 ? queue.Dequeue() : null;
                var prefab = ObjectDB.instance.GetItemPrefab(prefabHash);
                if (prefab == null) return true;
                var drop = prefab.GetComponent<ItemDrop>();
                if (drop == null) return true;
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = stack;
                item.m_gridPos = pos;
                item.m_durability = durability;
                item.m_equipped = equipped;
                item.m_quality = quality;
                item.m_crafterID = crafterID;
                item.m_crafterName = crafterName;
                item.m_customData = customData;
                item.m_worldLevel = (byte)worldLevel;
                item.m_pickedUp = pickedUp;
                RestoreVariantAndCheatFlag(item, variant, cheated);
                // Reached only for rebuilt items, which are added without the native checks.
                ValidateRawRecordCount(__instance.m_inventory.Count);
                var player = PlayerInventoryPersistence.Loading;
                var lifted = player != null && player.GetInventory() == __instance && Lift(player, item);
                if (!lifted) __instance.m_inventory.Add(item);
                __result = true;
                if (staged != null)
                {
                    // The rebuilt item takes its staged Id and leaves the staged list; a lifted
                    // item is recorded under its own new Id.
                    if (!lifted) _identities.Bind(item, staged.Id);
                    if (player != null && StagedPlayers.TryGetValue(player, out var records))
                        records.Remove(staged);
                }
                return false;
            }

            [HarmonyPatch(typeof(Inventory), "MoveAll")]
            [HarmonyPrefix]
            static bool TakingGrave(Inventory __instance, Inventory fromInventory, out Inventory __state, bool __runOriginal = true)
            {
                // The outer value is kept and restored by TookGrave.
                __state = _takingGrave;
                if (!__runOriginal) return false;
                var player = PlayerOf(__instance);
                if (Enabled && player != null && Containers.TryGetValue(fromInventory, out var grave) && grave.GetComponent<TombStone>() != null)
                {
                    if (grave.m_nview?.GetZDO()?.GetLong(ZDOVars.s_owner, 0L) == player.GetPlayerID())
                    {
                        _takingGrave = __instance;
                        // A layout hook that handles the whole move skips the native MoveAll.
                        if (TakeGraveLayout?.Invoke(player, fromInventory) ?? false) return false;
                    }
                }
                return true;
            }

            [HarmonyPatch(typeof(Inventory), "MoveAll")]
            [HarmonyFinalizer]
            static void TookGrave(Inventory __state)
            {
                _takingGrave = __state;
            }

            static Tuple<int, int> GraveCell(Inventory inventory, ItemDrop.ItemData item)
            {
                // Only items going into the inventory taking a grave are redirected, and only into
                // an empty cell from the slot hook.
                if (_takingGrave != inventory) return null;
                var cell = PlayerSlot?.Invoke(inventory, Record(item));
                if (cell == null || inventory.GetItemAt(cell.Item1, cell.Item2) != null) return null;
                return cell;
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.HigherThanNormal + 1)]
            static void TakeGraveAt(Inventory __instance, ItemDrop.ItemData item, ref int x, ref int y)
            {
                var cell = GraveCell(__instance, item);
                if (cell != null)
                {
                    // The inventory grows to reach the cell's row; cell (2, 5) with height 4 gives
                    // height 6.
                    __instance.m_height = Math.Max(__instance.m_height, cell.Item2 + 1);
                    x = cell.Item1;
                    y = cell.Item2;
                }
            }

            [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.HigherThanNormal)]
            static bool TakeGraveItem(Inventory __instance, ItemDrop.ItemData item, ref bool __result, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                var cell = GraveCell(__instance, item);
                if (cell == null) return true;
                // The item goes to the positioned AddItem overload at the chosen cell.
                __result = __instance.AddItem(item, item.m_stack, cell.Item1, cell.Item2, false);
                return false;
            }

            [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave")]
            [HarmonyPrefix]
            static void Moving(Inventory __instance, Inventory original)
            {
                if (!Enabled) return;
                _moving = PlayerOf(original);
                _movingInventory = __instance;
            }

            [HarmonyPatch(typeof(Inventory), "MoveInventoryToGrave")]
            [HarmonyFinalizer]
            static Exception Moved(Inventory __instance, Exception __exception)
            {
                try
                {
                    if (__exception == null)
                        Guarded("grave-move", "Overflow was not moved to the grave; custody retained", () => MovedCore(__instance));
                    return __exception;
                }
                finally
                {
                    _moving = null;
                    _movingInventory = null;
                }
            }

            static void MovedCore(Inventory inventory)
            {
                // Moves the dying player's held bag overflow into the grave. Quest items, equipped
                // items and items refused by the hook stay in the bag. Buildable records are
                // installed natively, and the others move into the grave's ledger source.
                if (_moving == null || !CharacterReadable(_moving) || !Containers.TryGetValue(inventory, out var grave)) return;
                var ledger = Live(_moving).Clone();
                var source = GraveSource(grave.m_nview.GetZDO());
                var held = ledger.Get(_moving.GetPlayerID(), PlayerSource);
                var moved = held.Where(r =>
                {
                    if (!Buildable(r)) return true;
                    var item = Item(r);
                    if (item.m_shared.m_questItem || item.m_equipped || PrepareGraveItem?.Invoke(_moving, item) == false) return false;
                    // The hook may change the item, so its bytes are saved again under the same
                    // Id.
                    r.Data = Record(item, r.Id).Data;
                    return true;
                }).ToList();
                var buildable = moved.Where(r => Buildable(r)).ToList();
                var installed = GraveInventoryRules.Native(Records(inventory).Concat(buildable), IsCoin);
                if (!Install(inventory, installed))
                    throw new InvalidOperationException("Native grave installation deferred");
                ledger.Replace(_moving.GetPlayerID(), PlayerSource, held.Except(moved));
                ledger.Replace(_moving.GetPlayerID(), source, ledger.Get(_moving.GetPlayerID(), source).Concat(moved.Except(buildable)));
                Players[_moving] = ledger;
                WriteCharacter(_moving, CharacterSnapshot(_moving));
            }

            [HarmonyPatch(typeof(TombStone), "Setup")]
            [HarmonyPostfix]
            static void GraveSetup(TombStone __instance)
            {
                if (!Enabled) return;
                var container = __instance.GetComponent<Container>();
                // New graves are tracked and saved at once by their owner, so projection and
                // custody are written from the start.
                Track(container);
                if (container?.m_nview != null && container.m_nview.IsOwner())
                    container.Save();
            }

            [HarmonyPatch(typeof(TombStone), "UpdateDespawn")]
            [HarmonyPrefix]
            static bool GraveDespawn(TombStone __instance, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                if (!Enabled) return true;
                Tick();
                var container = __instance.GetComponent<Container>();
                var zdo = container?.m_nview?.GetZDO();
                // Despawn goes ahead when there is no ZDO, when the grave still has items, or when
                // both its pending and legacy counters are 0; otherwise the native check is
                // skipped and the grave stays.
                return zdo == null || container.m_inventory.NrOfItems() != 0 ||
                       zdo.GetInt(GravePendingHash, 0) == 0 && zdo.GetInt(LegacyGraveDirectory.LegacyHash, 0) == 0;
            }

            [HarmonyPatch(typeof(ZNet), "Update")]
            [HarmonyPostfix]
            static void NetworkTick()
            {
                // Drives the overflow tick once per network update; TickCore throttles itself to
                // once a second.
                Tick();
            }
        }
    }
}
