/*
 * Ties grave and receipt confirmations to a world save whose finish is proven, and carries those
 * confirmations between server and clients over one RPC. On the server, the PrepareSave postfix
 * builds a snapshot of deliveries from the objects about to be saved. The save thread takes that
 * snapshot into a thread-static Worker, which the BeginSave, FileWriter.Finish and EndSave hooks
 * fill with the main marker path and the write outcome. When the thread exits, GraveCommitRules
 * decides whether the snapshot completed, and completed snapshots are queued under Sync for the
 * ZNet.Update tick to publish on the owner thread. Clients say hello at most once per server
 * connection, then query by source in messages of up to 64 tokens. Loading a world rebuilds the
 * cache and legacy directory from the loaded objects, and stopping clears the shared state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core;

internal static class GraveWorldCommit {
  /// <summary>
  /// RPC name registered on every attached connection; message kinds 0 to 6 all travel under this
  /// one name.
  /// </summary>
  private const string Rpc = "MW_OverflowCommitted_v2";
  /// <summary>
  /// Largest token count in one question, answer or confirmation; Send splits longer lists and
  /// Receive rejects counts above it.
  /// </summary>
  private const int Batch = 64;
  /// <summary>
  /// Guards Rules, _prepared, _preparedData and Completed, which both the save thread and the owner
  /// thread touch.
  /// </summary>
  private static readonly object Sync = new object();
  private static readonly GraveCommitRules Rules = new GraveCommitRules();
  /// <summary>
  /// Snapshots the save thread judged complete, waiting for Drain on the owner thread; once it
  /// holds 16, a further completed snapshot is not queued.
  /// </summary>
  private static readonly Queue<GraveCommitRules.Snapshot> Completed = new Queue<GraveCommitRules.Snapshot>();
  /// <summary>
  /// Connections on which Rpc is registered; Attach adds them, and Drop and Clear unregister and
  /// remove them.
  /// </summary>
  private static readonly HashSet<ZRpc> Connections = new HashSet<ZRpc>();
  private static readonly GraveCommitCacheRules Cache = new GraveCommitCacheRules();
  /// <summary>
  /// Client query throttles keyed by source, or by "loaded:" plus source for reconcile queries:
  /// Sent holds the last send time, Asked counts reconcile attempts, and Answered marks keys the
  /// server replied to with kind 4. All three reset when the server connection changes.
  /// </summary>
  private static readonly Dictionary<string, float> Sent = new Dictionary<string, float>();
  private static readonly Dictionary<string, int> Asked = new Dictionary<string, int>();
  private static readonly HashSet<string> Answered = new HashSet<string>(StringComparer.Ordinal);
  /// <summary>
  /// Prefab hash of the player tombstone, passed to GraveCommitRules.Eligible to pick out graves.
  /// </summary>
  private static readonly int GravePrefab = "Player_tombstone".GetStableHashCode();
  /// <summary>
  /// Scratch list reused by SweepPeers, so Connections is not changed while it is being enumerated.
  /// </summary>
  private static readonly List<ZRpc> Dropped = new List<ZRpc>();

  /// <summary>
  /// One Worker per save thread, created in WorkerStarted and reset in WorkerFinished; hooks
  /// running on other threads see null.
  /// </summary>
  [ThreadStatic]
  private static Worker _worker;

  /// <summary>
  /// Per-save record of the prepared snapshot, the world, the main marker path and the outcome
  /// flags set by the save hooks; Failed is only ever turned on.
  /// </summary>
  private sealed class Worker {
    internal GraveCommitRules.Snapshot Snapshot;
    internal World World;
    internal string Marker;
    internal bool MarkerClosed;
    internal bool Ended;
    internal bool Failed;
  }

  /// <summary>
  /// The snapshot from the last Prepare and the save data it was built from; WorkerStarted uses the
  /// snapshot only for that same save data object.
  /// </summary>
  private static GraveCommitRules.Snapshot _prepared;
  private static object _preparedData;
  /// <summary>
  /// _active gates every Guard call; _helloSent and _supported track the client's hello and the
  /// server's kind 2 reply for the current _server.
  /// </summary>
  private static bool _active, _helloSent, _supported;
  private static ZRpc _server;
  /// <summary>
  /// Unscaled time after which SweepPeers may run again, set one second after each sweep.
  /// </summary>
  private static double _peerSweepDue;

  /// <summary>
  /// The ledger entry turns _active off before Clear, so any later Guard call does nothing while
  /// state is being emptied.
  /// </summary>
  internal static void Init() {
    Harmony harmony = new Harmony("miteren.cyribex.core.gravecommit");
    LedgerTrack.Patch(harmony, "grave world commit");
    harmony.PatchAll(typeof(Patches));
    _active = true;
    Ledger.Add("grave world commit state", () => { _active = false; Clear(); });
  }

  /// <summary>
  /// Empties shared state under Sync, unregisters Rpc from every attached connection while ignoring
  /// unregister errors, and resets the client handshake and throttles.
  /// </summary>
  private static void Clear() {
    lock (Sync) { Rules.Clear(); _prepared = null; _preparedData = null; Completed.Clear(); }
    foreach (ZRpc rpc in Connections)
      try { rpc.Unregister(Rpc); } catch (Exception) { }
    Connections.Clear();
    Cache.Clear();
    Sent.Clear();
    Asked.Clear();
    Answered.Clear();
    Dropped.Clear();
    _server = null;
    _helloSent = _supported = false;
    _peerSweepDue = 0.0;
    LegacyGraveDirectory.Clear();
    WorldSaveReceipts.BeginLoaded();
  }

  /// <summary>
  /// Hooks and entry points run through this, so an exception here never reaches the game's own
  /// save, network or update code.
  /// </summary>
  private static void Guard(Action action) {
    try { if (_active) action(); }
    // A degraded grave ledger leaves retained copies in charge; gameplay saves
    // continue and retention fails closed instead of aborting with their data.
    catch (Exception ex) { try { MwLog.WarnOnce("overflow:commit", "Grave commit confirmation unavailable; retained copies kept (" + ex.GetType().Name + ")"); } catch (Exception) { } }
  }
  /// <summary>
  /// Rebuilds the prepared snapshot from the ZDOMan's current save data and logs how many
  /// deliveries it holds.
  /// </summary>
  internal static void Reprepare(ZDOMan man) { Guard(() => MwLog.Info("grave confirmations re-prepared: " + Prepare(man) + " deliveries")); }

  /// <summary>
  /// The old snapshot is cleared first, so a client, a failed load, an early return or an exception
  /// leaves no snapshot for a save thread to confirm.
  /// </summary>
  private static int Prepare(ZDOMan man) {
    lock (Sync) { _prepared = null; _preparedData = null; Rules.Clear(); }
    if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.m_loadError) return 0;
    long world = ZNet.instance.GetWorldUID();
    List<GraveCommitRules.Delivery> deliveries = new List<GraveCommitRules.Delivery>();
    HashSet<long> preparedGraves = new HashSet<long>();
    // Walks the objects as they are laid out in m_saveData, so only state that this save writes
    // produces deliveries.
    foreach (Tuple<ZoneSystem.ChunkIndex, List<ZDO>> chunk in man.m_saveData.m_objectsByChunk)
      foreach (ZDO grave in chunk.Item2) {
        bool eligible = GraveCommitRules.Eligible(grave.GetPrefab(), GravePrefab);
        // Non-grave objects still pass when WorldSaveReceipts is interested in them, but only the
        // eligible branch below reads grave fields.
        if (!eligible && !WorldSaveReceipts.Interested(grave)) continue;
        // Reads the object's saved int, long, string and byte fields; the float, vector,
        // quaternion and connection outputs are discarded.
        ZDOExtraData.GetSaveData(grave.m_uid, out List<KeyValuePair<int, float>> _,
            out List<KeyValuePair<int, Vector3>> _, out List<KeyValuePair<int, Quaternion>> _,
            out List<KeyValuePair<int, int>> ints, out List<KeyValuePair<int, long>> longs,
            out List<KeyValuePair<int, string>> strings, out List<KeyValuePair<int, byte[]>> bytes,
            out ZDOConnectionHashData _);
        deliveries.AddRange(WorldSaveReceipts.Saved(grave, ints, longs, bytes));
        if (eligible) {
          // Records the stable ids of graves present in this save, so PrepareMissing below never
          // treats them as deleted.
          long preparedId = longs.FirstOrDefault(p => p.Key == StableObjectId.Hash).Value;
          if (preparedId != 0L) preparedGraves.Add(preparedId);
        // An eligible grave without an owner contributes only its stable id, plus whatever
        // WorldSaveReceipts returned above.
        long owner = longs.FirstOrDefault(p => p.Key == ZDOVars.s_owner).Value;
        if (owner != 0L) {
          long token = longs.FirstOrDefault(p => p.Key == StableObjectId.Hash).Value;
          // Each FirstOrDefault yields 0 or null when the key is absent, and the legacy directory
          // receives that value as it is.
          GraveCommitRules.Delivery result = LegacyGraveDirectory.Saved(owner, token,
              LegacyGraveDirectory.Pending(ints.FirstOrDefault(p => p.Key == LegacyGraveDirectory.LegacyHash).Value, token,
              ints.FirstOrDefault(p => p.Key == InventoryPersistence.GravePendingHash).Value));
          if (result != null) deliveries.Add(result);
          byte[] receipts = bytes.FirstOrDefault(p => p.Key == InventoryPersistence.ReceiptHash).Value;
          // Lock and receipt deliveries are built only when the grave carries a receipt blob that
          // decodes.
          if (receipts != null && OverflowLedgerRules.TryDecode(receipts, out OverflowLedgerRules ledger)) {
            string secret = strings.FirstOrDefault(p => p.Key == LegacyGraveDirectory.LockHash).Value;
            GraveCommitRules.Delivery locked = LegacyGraveDirectory.SavedLock(owner, token, secret);
            // The lock delivery is added only if the ledger records this grave's own stable source
            // for the owner.
            if (locked != null && ledger.Has(owner, OverflowRecoveryRules.Source(world, token))) deliveries.Add(locked);
            deliveries.AddRange(GraveReceipts(grave, world, owner, token, ledger));
          }
        }
        }
      }
    // A deleted grave leaves no saved object to replay. Its exact token ledger
    // can still prove that zero local copies remain. Stable identities without
    // proof of absence are withheld: keeping their ledger is the safe outcome.
    deliveries.AddRange(WorldSaveReceipts.Preparing(SaveSystem.GetSaveNumber() + 1u));
    // The predicate returns true for sources to withhold: anything that is not a stable source, is
    // from another world, is still saved in this save, or cannot be proved absent.
    deliveries.AddRange(Cache.PrepareMissing(source => {
      if (!OverflowRecoveryRules.TryStableSource(source, out long sourceWorld, out long id)) return true;
      return sourceWorld != world || preparedGraves.Contains(id) || !StableObjectId.CanProveAbsent(id);
    }));
    // m_saveData is kept beside the snapshot so WorkerStarted can check that the thread writes
    // exactly this prepared data.
    lock (Sync) { _prepared = Rules.Prepare(world, deliveries); _preparedData = man.m_saveData; }
    return deliveries.Count;
  }

  /// <summary>
  /// Yields one delivery per ledger source of the owner, carrying the ids of that source's records
  /// as tokens. The grave's own stable source counts only when its token resolves to this very
  /// grave; any other source counts when TrySource parses it as belonging to this world.
  /// </summary>
  private static IEnumerable<GraveCommitRules.Delivery> GraveReceipts(
      ZDO grave, long world, long owner, long token, OverflowLedgerRules receipts) {
    string stable = token != 0L && StableObjectId.Resolve(token)?.m_uid == grave.m_uid
        ? OverflowRecoveryRules.Source(world, token) : null;
    foreach (string source in receipts.Sources(owner)) {
      if (source == stable || OverflowRecoveryRules.TrySource(source, out long sourceWorld, out _, out _)
          && sourceWorld == world)
        yield return new GraveCommitRules.Delivery { Owner = owner, Source = source,
            Tokens = receipts.Get(owner, source).Select(r => r.Id).ToArray() };
    }
  }

  /// <summary>
  /// Maps a source to a live object by stable token, or by legacy ZDO id and index when
  /// LegacyIdCanIdentify accepts that id; anything that is not a tombstone-eligible object yields
  /// null.
  /// </summary>
  internal static ZDO Resolve(string source) {
    ZDO grave = null;
    long world;
    if (OverflowRecoveryRules.TryStableSource(source, out world, out long token))
      grave = StableObjectId.Resolve(token);
    else if (OverflowRecoveryRules.TrySource(source, out world, out long id, out uint index)
        && OverflowRecoveryRules.LegacyIdCanIdentify(id))
      grave = ZDOMan.instance?.GetZDO(new ZDOID(id, index));
    return grave == null || !GraveCommitRules.Eligible(grave.GetPrefab(), GravePrefab) ? null : grave;
  }

  /// <summary>
  /// Asks for confirmation of tokens under one source; the server answers itself, while a client
  /// needs a finished handshake with the current server connection.
  /// </summary>
  internal static void Query(long owner, string source, string[] tokens,
      bool reconcile = false, long[] epochs = null) {
    Guard(() => {
    // An empty token list, or an epoch array of a different length, is dropped without sending.
    if (tokens.Length == 0 || (epochs != null && epochs.Length != tokens.Length)) return;
    ZNet net = ZNet.instance;
    if (net == null || ZNet.m_loadError || (!net.IsServer() && (!ModuleSetParity.MayTalk ||
        !_supported || !ReferenceEquals(_server, net.GetServerRPC())))) return;
    string key = reconcile ? "loaded:" + source : source;
    Asked.TryGetValue(key, out int attempts);
    // Throttles repeats per key; QueryWait sets the wait from the reconcile mode, whether the
    // server already answered, and the attempts so far.
    if (Sent.TryGetValue(key, out float last) && Time.time - last < GraveCommitRules.QueryWait(
        reconcile, Answered.Contains(key), attempts)) return;
    Sent[key] = Time.time;
    if (net.IsServer()) { Answer(null, owner, source, tokens); return; }
    ZRpc rpc = net.GetServerRPC();
    if (rpc == null) return;
    Attach(rpc);
    // The attempt count stops rising at 8, so QueryWait never sees more than 8.
    if (reconcile && attempts < 8) Asked[key] = attempts + 1;
    long world = net.GetWorldUID();
    // Questions splits the tokens into messages of at most Batch tokens, and each is sent as its
    // own RPC call.
    foreach (byte[] bytes in GraveCommitRules.Questions(reconcile, world, owner,
        source, tokens, epochs, Batch))
      rpc.Invoke(Rpc, new ZPackage(bytes));
    });
  }

  /// <summary>
  /// HashSet.Add returns false for a known connection, so Rpc is registered at most once per ZRpc
  /// while it stays in Connections.
  /// </summary>
  private static void Attach(ZRpc rpc) {
    if (!Connections.Add(rpc)) return;
    rpc.Register<ZPackage>(Rpc, Receive);
  }

  /// <summary>
  /// A null rpc means the server asked itself, and Send then confirms locally instead of sending.
  /// </summary>
  private static void Answer(ZRpc rpc, long owner, string source, string[] tokens) {
    ZNet net = ZNet.instance;
    // Sources handled by WorldSaveReceipts are answered from the cache alone, filtered by
    // Confirmed to the tokens that were asked, without resolving any grave.
    if (net.IsServer() && WorldSaveReceipts.Handles(source)) {
      GraveCommitRules.Delivery cached = Cache.Query(owner, source, true);
      if (cached != null) {
        cached.Tokens = GraveCommitRules.Confirmed(cached.Tokens, tokens);
        Send(rpc, net.GetWorldUID(), cached);
      }
      return;
    }
    long world = net.GetWorldUID();
    // Only the authoritative server interprets world coordinates and ZDO ids.
    if (!net.IsServer() || !OverflowRecoveryRules.InWorld(source, world)) return;
    ZDO grave = Resolve(source);
    // A grave that still exists must belong to the asking owner; a grave that no longer resolves
    // passes this check.
    if (grave != null && grave.GetLong(ZDOVars.s_owner, 0L) != owner) return;
    bool stableSource = OverflowRecoveryRules.TryStableSource(source, out _, out long stableId);
    // Cache.Query's third argument is false only for a stable source whose absence can be proved.
    bool missing = stableSource && StableObjectId.CanProveAbsent(stableId);
    GraveCommitRules.Delivery changes = Cache.Query(owner, source, !missing);
    if (changes != null) {
      // Null tokens mean the whole source is confirmed, and Send writes them as a count of -1.
      if (changes.Tokens != null)
        changes.Tokens = GraveCommitRules.Confirmed(changes.Tokens, tokens);
      Send(rpc, world, changes);
      return;
    }
    // With no cached answer, a live grave's sector is marked dirty, but only when
    // Cache.RequestRefresh allows a refresh for this source.
    if (grave != null && Cache.RequestRefresh(source)) net.m_zdoMan.SetDirtySector(grave);
  }

  /// <summary>
  /// Dispatches every kind on the shared RPC: 2 is hello and reply, 0 a question, 3 a reconcile
  /// question, 4 a reconcile answer, 1 a confirmation, and 5 and 6 the legacy directory request and
  /// reply.
  /// </summary>
  private static void Receive(ZRpc rpc, ZPackage package) {
    Guard(() => {
    ZNet net = ZNet.instance;
    // Every message starts with an int kind and a long world, 4 plus 8 equals 12 bytes; a server
    // accepts up to 16 KiB and a client up to 1 MiB.
    if (net == null || ZNet.m_loadError || package.Size() < 12 ||
        package.Size() > (net.IsServer() ? 16 * 1024 : 1024 * 1024)) return;
    int kind = package.ReadInt();
    long world = package.ReadLong();
    if (world != net.GetWorldUID()) return;
    if (kind == 5 || kind == 6) { ReceiveLegacy(net, rpc, package, kind, world); return; }
    // Every kind except the legacy pair is capped at 16 KiB on both sides.
    if (package.Size() > 16 * 1024) return;
    if (kind == 2) {
      // A hello or its reply carries nothing after the world id.
      if (package.GetPos() != package.Size()) return;
      // A client marks the server as supporting this protocol only when TrustedConnection accepts
      // the sender against the server RPC.
      if (!net.IsServer()) { if (GraveCommitRules.TrustedConnection(rpc, net.GetServerRPC())) _supported = true; return; }
      // The server replies only to a ready peer, echoing kind 2 with its world id.
      if (net.GetPeer(rpc)?.IsReady() != true) return;
      ZPackage ack = new ZPackage();
      ack.Write(2);
      ack.Write(world);
      rpc.Invoke(Rpc, ack);
      return;
    }
    if (kind == 0 || kind == 3) {
      if (!net.IsServer()) return;
      // Questions are answered only for a ready peer whose character object carries the asked
      // owner as its player id.
      ZNetPeer peer = net.GetPeers().FirstOrDefault(p => ReferenceEquals(p.m_rpc, rpc));
      if (peer?.IsReady() != true) return;
      if (!GraveCommitRules.TryDecodeQuestion(package.GetArray(), Batch, out GraveCommitRules.Question question)) return;
      long owner = question.Owner;
      string source = question.Source;
      string[] tokens = question.Tokens;
      if (ZDOMan.instance.GetZDO(peer.m_characterID)?.GetLong(ZDOVars.s_playerID, 0L) != owner)
        return;
      if (kind == 0) {
        Answer(rpc, owner, source, tokens);
        return;
      }
      // Unless Reconcile returns exactly one state per token, nothing is sent back.
      ReceiptState[] states = WorldSaveReceipts.Reconcile(
          owner, source, tokens, question.Epochs);
      if (states == null || states.Length != tokens.Length) return;
      // Reply layout is kind 4, world, owner, source, count, then token and state pairs, the order
      // the kind 4 branch reads back.
      ZPackage answer = new ZPackage();
      answer.Write(4);
      answer.Write(world);
      answer.Write(owner);
      answer.Write(source);
      answer.Write(tokens.Length);
      for (int i = 0; i < tokens.Length; i++) {
        answer.Write(tokens[i]);
        answer.Write((int)states[i]);
      }
      rpc.Invoke(Rpc, answer);
      return;
    }
    if (kind == 4) {
      if (net.IsServer() || !GraveCommitRules.TrustedConnection(rpc, net.GetServerRPC())) return;
      long owner = package.ReadLong();
      string source = package.ReadString();
      int count = package.ReadInt();
      // Bounds mirror the question limits: a source of at most 128 characters, 1 to Batch tokens,
      // and states 0 to 5.
      if (source.Length > 128 || count < 1 || count > Batch) return;
      string[] tokens = new string[count];
      ReceiptState[] states = new ReceiptState[count];
      for (int i = 0; i < count; i++) {
        tokens[i] = package.ReadString();
        int state = package.ReadInt();
        if (tokens[i].Length < 1 || tokens[i].Length > 128 ||
            state < 0 || state > 5) return;
        states[i] = (ReceiptState)state;
      }
      // Trailing bytes discard the whole answer before any state is applied.
      if (package.GetPos() != package.Size()) return;
      // Marks the reconcile key as answered, which QueryWait takes into account.
      Answered.Add("loaded:" + source);
      WorldSaveReceipts.Reconciled(world, owner, source, tokens, states);
      return;
    }
    // Only kind 1 from the trusted server connection gets past here; any other kind is ignored.
    if (kind != 1 || net.IsServer() || !GraveCommitRules.TrustedConnection(rpc, net.GetServerRPC()))
      return;
    long confirmOwner = package.ReadLong();
    string confirmSource = package.ReadString();
    int tokenCount = package.ReadInt();
    // A count of -1 stands for null tokens and confirms the source as a whole, so the loop below
    // runs zero times.
    if (confirmSource.Length > 128 || tokenCount < -1 || tokenCount > Batch) return;
    string[] confirmTokens = tokenCount == -1 ? null : new string[tokenCount];
    for (int i = 0; i < tokenCount; i++) {
      confirmTokens[i] = package.ReadString();
      if (confirmTokens[i].Length < 1 || confirmTokens[i].Length > 128) return;
    }
    // Partial and trailing bytes leave retention in force.
    if (package.GetPos() != package.Size()) return;
    Confirm(world, confirmOwner, confirmSource, confirmTokens);
    });
  }

  /// <summary>
  /// Settles the listed legacy graves for owner and requests the owner's directory and receipts,
  /// directly on the server or as a kind 5 message from a client that finished the hello.
  /// </summary>
  internal static void QueryLegacy(long owner, long[] settle) {
    Guard(() => {
    ZNet net = ZNet.instance;
    if (net == null || ZNet.m_loadError || owner == 0L || settle.Length > 4096) return;
    if (net.IsServer()) {
      foreach (long grave in settle) LegacyGraveDirectory.Settle(owner, grave);
      InventoryPersistence.LegacyDirectory(net.GetWorldUID(), owner,
          LegacyGraveDirectory.Read(owner), LegacyGraveDirectory.ReadReceipts(owner));
      return;
    }
    if (!ModuleSetParity.MayTalk || !_supported || !ReferenceEquals(_server, net.GetServerRPC())) return;
    ZPackage package = new ZPackage();
    package.Write(5);
    package.Write(net.GetWorldUID());
    package.Write(owner);
    package.Write(settle.Length);
    // Each grave id is 8 bytes, which the server checks against the remaining package length.
    foreach (long grave in settle) package.Write(grave);
    _server.Invoke(Rpc, package);
    });
  }

  private static void ReceiveLegacy(ZNet net, ZRpc rpc, ZPackage package, int kind, long world) {
    long owner = package.ReadLong();
    int count = package.ReadInt();
    if (owner == 0L || count < 0 || count > 4096) return;
    if (kind == 5) {
      // Kind 5 is server-only and allows at most 1024 graves, and the rest of the package must be
      // exactly count longs, so 3 graves need 24 bytes.
      if (!net.IsServer() || count > 1024 || package.Size() - package.GetPos() != count * 8) return;
      ZNetPeer peer = net.GetPeer(rpc);
      // The sender must be ready, and its character id must carry the peer's own id as user id;
      // the character must be a Player owned by that peer, with owner as its player id.
      if (peer?.IsReady() != true || peer.m_characterID.IsNone() ||
          peer.m_characterID.UserID != peer.m_uid) return;
      ZDO character = ZDOMan.instance.GetZDO(peer.m_characterID);
      if (character == null || character.GetOwner() != peer.m_uid ||
          character.GetPrefab() != "Player".GetStableHashCode() ||
          character.GetLong(ZDOVars.s_playerID, 0L) != owner) return;
      for (int i = 0; i < count; i++) LegacyGraveDirectory.Settle(owner, package.ReadLong());
      LegacyGraveDirectory.Entry[] entries = LegacyGraveDirectory.Read(owner);
      // A missing or oversized directory sends no reply at all.
      if (entries == null || entries.Length > 4096) return;
      // Reply layout is kind 6, world, owner, entry count, six fields per entry, then the receipt
      // map as source, token count and tokens.
      ZPackage answer = new ZPackage();
      answer.Write(6);
      answer.Write(world);
      answer.Write(owner);
      answer.Write(entries.Length);
      foreach (LegacyGraveDirectory.Entry entry in entries) {
        answer.Write(entry.Id);
        answer.Write(entry.Position);
        answer.Write(entry.Pending);
        answer.Write(entry.Token);
        answer.Write(entry.Committed);
        answer.Write(entry.ReceiptSource);
      }
      Dictionary<string, string[]> receipts = LegacyGraveDirectory.ReadReceipts(owner);
      // Receipts are capped at 4096 tokens summed over all sources, the same total that the
      // client's shared budget allows.
      if (receipts.Count > 4096 || receipts.Values.Sum(v => (long)v.Length) > 4096L) return;
      answer.Write(receipts.Count);
      foreach (KeyValuePair<string, string[]> source in receipts) {
        answer.Write(source.Key);
        answer.Write(source.Value.Length);
        foreach (string token in source.Value)
          answer.Write(token);
      }
      rpc.Invoke(Rpc, answer);
      return;
    }
    // No historical replay can be imported from a peer: the authoritative
    // server already owns and exactly counts its whole directory/ledger.
    if (net.IsServer() || !GraveCommitRules.TrustedConnection(rpc, net.GetServerRPC())) return;
    // Entries need distinct non-empty ids, a nonzero Pending and a receipt source of at most 96
    // characters; one bad entry drops the whole message.
    LegacyGraveDirectory.Entry[] exact = new LegacyGraveDirectory.Entry[count];
    HashSet<ZDOID> exactIds = new HashSet<ZDOID>();
    for (int i = 0; i < count; i++) {
      LegacyGraveDirectory.Entry entry = new LegacyGraveDirectory.Entry {
        Id = package.ReadZDOID(), Position = package.ReadVector3(),
        Pending = package.ReadInt(), Token = package.ReadLong(),
        Committed = package.ReadBool(), ReceiptSource = package.ReadString() };
      if (entry.Id.IsNone() || !exactIds.Add(entry.Id) ||
          entry.Pending == 0 || entry.ReceiptSource.Length > 96) return;
      exact[i] = entry;
    }
    Dictionary<string, string[]> loaded = new Dictionary<string, string[]>(StringComparer.Ordinal);
    // remaining is one token budget shared by every source: sources of 4000 and then 200 tokens
    // fail on the second, because 200 exceeds the 96 left.
    int sourceCount = package.ReadInt(), remaining = 4096;
    if (sourceCount < 0 || sourceCount > 4096) return;
    for (int i = 0; i < sourceCount; i++) {
      string source = package.ReadString();
      int tokenCount = package.ReadInt();
      // Each source must parse, belong to this world, carry at least one token and appear only
      // once.
      if (!OverflowRecoveryRules.TrySource(source, out long sourceWorld, out _, out uint _) ||
          sourceWorld != world || tokenCount < 1 || tokenCount > remaining || loaded.ContainsKey(source)) return;
      remaining -= tokenCount;
      string[] tokens = new string[tokenCount];
      for (int t = 0; t < tokenCount; t++) {
        tokens[t] = package.ReadString();
        if (tokens[t].Length < 1 || tokens[t].Length > 128) return;
      }
      loaded.Add(source, tokens);
    }
    // A malformed, partial or trailer-bearing message leaves the explicit block
    // in force.
    if (package.Size() == package.GetPos()) InventoryPersistence.LegacyDirectory(world, owner, exact, loaded);
  }

  /// <summary>
  /// Routes a confirmation to WorldSaveReceipts for sources it handles, and to InventoryPersistence
  /// for all others.
  /// </summary>
  private static void Confirm(long world, long owner, string source, string[] tokens) {
    if (WorldSaveReceipts.Handles(source)) WorldSaveReceipts.Confirm(world, owner, source, tokens);
    else InventoryPersistence.ConfirmGrave(world, owner, source, tokens);
  }

  /// <summary>
  /// Confirms locally when rpc is null, and otherwise sends kind 1 messages of at most Batch
  /// tokens. Null tokens send one message with count -1, while an empty array sends nothing. With
  /// 130 tokens, index takes the values 0, 64 and 128, giving batches of 64, 64 and 2.
  /// </summary>
  private static void Send(ZRpc rpc, long world, GraveCommitRules.Delivery delivery) {
    int count = delivery.Tokens?.Length ?? 0;
    if (delivery.Tokens != null && count == 0) return;
    if (rpc == null) { Confirm(world, delivery.Owner, delivery.Source, delivery.Tokens); return; }
    for (int index = 0; index < Math.Max(1, count); index += Batch) {
      ZPackage package = new ZPackage();
      package.Write(1);
      package.Write(world);
      package.Write(delivery.Owner);
      package.Write(delivery.Source);
      int batch = delivery.Tokens == null ? -1 : Math.Min(Batch, count - index);
      package.Write(batch);
      for (int i = 0; i < batch; i++) package.Write(delivery.Tokens[index + i]);
      rpc.Invoke(Rpc, package);
    }
  }

  /// <summary>
  /// Publishes a completed snapshot, but only while this instance is still the server for the same
  /// world.
  /// </summary>
  private static void Publish(GraveCommitRules.Snapshot snapshot) {
    ZNet net = ZNet.instance;
    if (net == null || !net.IsServer() || net.GetWorldUID() != snapshot.World) return;
    // Commit is called for every delivery, and those for which it returns true are left out; the
    // rest go to WorldSaveReceipts, the cache and, for the host's own player, a local
    // confirmation.
    GraveCommitRules.Delivery[] completed = snapshot.Deliveries.Where(delivery =>
        !LegacyGraveDirectory.Commit(delivery)).ToArray();
    WorldSaveReceipts.Committed(completed);
    Cache.Remember(completed);
    // Other owners get no push here; they receive these results when they query and Answer reads
    // the cache.
    foreach (GraveCommitRules.Delivery delivery in completed)
      if (Player.m_localPlayer != null && Player.m_localPlayer.GetPlayerID() == delivery.Owner)
        Send(null, snapshot.World, delivery);
  }

  /// <summary>
  /// After a world load on the server, rebuilds the cache, legacy directory and receipt state from
  /// every loaded object, between BeginLoaded and EndLoaded.
  /// </summary>
  private static void Loaded(ZDOMan man) {
    if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.m_loadError) return;
    Cache.Clear();
    LegacyGraveDirectory.Clear();
    WorldSaveReceipts.BeginLoaded();
    long world = ZNet.instance.GetWorldUID();
    // Every object may yield receipt deliveries, and only eligible graves go on to the legacy
    // directory.
    foreach (ZDO z in man.m_objectsByID.Values) {
      Cache.Remember(WorldSaveReceipts.Loaded(z));
      if (!GraveCommitRules.Eligible(z.GetPrefab(), GravePrefab)) continue;
      long owner = z.GetLong(ZDOVars.s_owner, 0L);
      long token = z.GetLong(StableObjectId.Hash, 0L);
      LegacyGraveDirectory.AddLoaded(z, world, owner, token);
      if (owner == 0L || !OverflowLedgerRules.TryDecode(
          z.GetByteArray(InventoryPersistence.ReceiptHash), out OverflowLedgerRules receipts)) continue;
      // As in Prepare, the lock delivery is committed only if the ledger holds the grave's own
      // stable source.
      GraveCommitRules.Delivery locked = LegacyGraveDirectory.SavedLock(
          owner, token, z.GetString(LegacyGraveDirectory.LockHash));
      if (locked != null && receipts.Has(owner, OverflowRecoveryRules.Source(world, token)))
        LegacyGraveDirectory.Commit(locked);
      // The grave's receipt backlog is committed and cached at load, so queries can be answered
      // before the next save.
      GraveCommitRules.Delivery[] backlog = GraveReceipts(z, world, owner, token, receipts).ToArray();
      foreach (GraveCommitRules.Delivery delivery in backlog)
        LegacyGraveDirectory.Commit(delivery);
      Cache.Remember(backlog);
    }
    WorldSaveReceipts.EndLoaded();
    LegacyGraveDirectory.FinishLoad();
  }

  /// <summary>
  /// Only a connection still in Connections is unregistered, so dropping the same connection twice
  /// does nothing.
  /// </summary>
  private static void Drop(ZRpc rpc) {
    if (rpc == null || !Connections.Remove(rpc)) return;
    try { rpc.Unregister(Rpc); } catch (Exception) { }
  }

  /// <summary>
  /// Attaches every ready peer, then drops attached connections that are no longer in m_peers,
  /// collecting them in Dropped first.
  /// </summary>
  private static void SweepPeers(ZNet net) {
    // The vanilla peer list is the established topology.
    List<ZNetPeer> peers = net.m_peers;
    int count = peers?.Count ?? 0;
    for (int i = 0; i < count; i++) {
      ZNetPeer peer = peers[i];
      if (peer != null && peer.IsReady()) Attach(peer.m_rpc);
    }
    // With nothing attached there is nothing to drop.
    if (Connections.Count == 0) return;
    Dropped.Clear();
    foreach (ZRpc rpc in Connections) {
      bool found = false;
      for (int i = 0; i < count; i++)
        if (peers[i] != null && ReferenceEquals(peers[i].m_rpc, rpc)) { found = true; break; }
      if (!found) Dropped.Add(rpc);
    }
    for (int i = 0; i < Dropped.Count; i++) Drop(Dropped[i]);
    Dropped.Clear();
  }

  /// <summary>
  /// Runs each frame: the client's handshake state first, then a peer sweep at most once per
  /// second, then draining completed snapshots.
  /// </summary>
  private static void Tick() {
    ZNet net = ZNet.instance;
    if (net == null || ZNet.m_loadError) return;
    if (!net.IsServer()) {
      ZRpc server = net.GetServerRPC();
      // A new or lost server connection resets the handshake and every query throttle.
      if (!ReferenceEquals(_server, server)) {
        _server = server;
        _helloSent = _supported = false;
        Sent.Clear();
        Asked.Clear();
        Answered.Clear();
      }
      // The hello goes out once per server connection, and the server's kind 2 reply later sets
      // _supported.
      if (InventoryPersistence.Enabled && ModuleSetParity.MayTalk && server != null && !_helloSent) {
        Attach(server);
        ZPackage hello = new ZPackage();
        hello.Write(2);
        hello.Write(net.GetWorldUID());
        server.Invoke(Rpc, hello);
        _helloSent = true;
      }
    }
    double now = Time.unscaledTimeAsDouble;
    if (GraveCommitRules.PeerSweepDue(now, _peerSweepDue)) {
      _peerSweepDue = now + 1.0;
      SweepPeers(net);
    }
    Drain();
  }

  /// <summary>
  /// Dequeues one snapshot at a time under Sync and publishes it outside the lock, so Publish never
  /// holds the lock the save thread needs.
  /// </summary>
  private static void Drain() {
    for (;;) {
      GraveCommitRules.Snapshot snapshot;
      lock (Sync) {
        if (Completed.Count == 0) return;
        snapshot = Completed.Dequeue();
      }
      Publish(snapshot);
    }
  }

  private static class Patches {
    /// <summary>
    /// After any ZDO deserializes on the server, the legacy directory may restore committed state
    /// onto it; Priority.Last runs this after other postfixes.
    /// </summary>
    [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize)), HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void UpdatedGrave(ZDO __instance) {
      if (ZNet.instance != null && ZNet.instance.IsServer())
        LegacyGraveDirectory.RestoreCommitted(__instance);
    }
    /// <summary>
    /// Attaches a connection as soon as its peer info makes the peer ready, without waiting for the
    /// next sweep.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), "RPC_PeerInfo"), HarmonyPostfix]
    private static void PeerReady(ZNet __instance, ZRpc rpc) {
      Guard(() => { if (__instance.GetPeer(rpc)?.IsReady() ?? false) Attach(rpc); });
    }
    /// <summary>
    /// Both load paths rebuild state through Loaded.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.LoadChunks)), HarmonyPostfix]
    private static void ChunksLoaded(ZDOMan __instance) { Guard(() => Loaded(__instance)); }
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.Load)), HarmonyPostfix]
    private static void OldLoaded(ZDOMan __instance) { Guard(() => Loaded(__instance)); }
    /// <summary>
    /// Builds the snapshot from the save data that PrepareSave has just produced.
    /// </summary>
    [HarmonyPatch(typeof(ZDOMan), "PrepareSave"), HarmonyPostfix]
    private static void Prepared(ZDOMan __instance) { Guard(() => Prepare(__instance)); }
    [HarmonyPatch(typeof(ZNet), "SaveWorldThread"), HarmonyPrefix]
    private static void WorkerStarted(ZNet __instance) {
      // A fresh worker must never confirm because a skipped exit left state.
      _worker = null;
      // The snapshot is taken only if this thread saves the same save data object it was prepared
      // from; otherwise the worker stays null and this save confirms nothing.
      Guard(() => {
        lock (Sync)
          if (_prepared != null && ReferenceEquals(_preparedData, __instance.m_zdoMan.m_saveData))
            _worker = new Worker { Snapshot = _prepared, World = ZNet.m_world };
      });
    }
    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.BeginSave)), HarmonyPostfix]
    private static void Begun(FileHelpers.FileSource fileSource) {
      // Records the full path of the main OK marker in the world's save directory for this file
      // source.
      Guard(() => { if (_worker != null) _worker.Marker = _worker.World.GetSaveDirectory(fileSource) + SaveSystem.MainOKFileName(false); });
    }
    // This synchronous worker observer proves the exact main marker closed,
    // not merely that zero errors were seen.
    [HarmonyPatch(typeof(FileWriter), nameof(FileWriter.Finish)), HarmonyFinalizer]
    private static Exception MarkerFinished(FileWriter __instance, Exception __exception) {
      // Only the writer for the recorded marker path counts, and its exception is passed on
      // unchanged.
      Guard(() => { if (_worker != null && __instance.m_path == _worker.Marker) {
        _worker.MarkerClosed = __exception == null && __instance.Status == FileWriter.WriterStatus.Finished;
        _worker.Failed |= !_worker.MarkerClosed;
      } });
      return __exception;
    }
    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.EndSave)), HarmonyPostfix]
    private static void Ended(bool writeOK) {
      // A failed EndSave marks the worker failed even if an earlier call succeeded.
      Guard(() => { if (_worker != null) { _worker.Ended |= writeOK; _worker.Failed |= !writeOK; } });
    }
    [HarmonyPatch(typeof(ZNet), "SaveWorldThread"), HarmonyFinalizer]
    private static Exception WorkerFinished(Exception __exception) {
      // Rules.Complete receives the end, marker and failure flags, with an escaping exception
      // counted as failure; the finally clears the thread-static worker even if Guard throws.
      try { Guard(() => { Worker worker = _worker; if (worker == null) return;
        lock (Sync) if (Rules.Complete(worker.Snapshot, worker.Ended, worker.MarkerClosed,
            worker.Failed || __exception != null) && Completed.Count < 16) Completed.Enqueue(worker.Snapshot); }); }
      finally { _worker = null; }
      return __exception;
    }
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Disconnect)), HarmonyPrefix]
    private static void Disconnected(ZNetPeer peer) { Guard(() => { if (peer != null) Drop(peer.m_rpc); }); }
    // This owner-thread tick polls, sweeps and drains worker-complete snapshots.
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Update)), HarmonyPostfix]
    private static void Updated() { Guard(Tick); }
    /// <summary>
    /// Pending snapshots are published before Clear empties them, and each step is guarded on its
    /// own so one failure does not skip the others.
    /// </summary>
    [HarmonyPatch(typeof(ZNet), nameof(ZNet.StopAll)), HarmonyFinalizer]
    private static Exception WorldExited(Exception __exception) {
      Guard(Drain); Guard(Clear); Guard(InventoryPersistence.WorldExited);
      return __exception;
    }
  }
}
