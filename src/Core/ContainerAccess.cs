/*
 * Coordinates which client owns a shared, stationary chest, so that only one peer writes its
 * inventory at a time and nobody saves an out-of-date copy. A non-owner calls Prepare, which sends
 * the owner a request stamped with the current ownership revision. The owner's HandOver checks
 * permission and state, saves, pushes the chest data to the asker, passes ownership and then
 * replies. The reply becomes a Grant, and RevisionReady holds Save, Load, SetInUse and vanilla
 * open or stack responses until the local copy reaches the granted revisions. Harmony patches
 * stamp vanilla open and stack grants the same way, and a coroutine per world session clears stale
 * open flags on owned chests nearby.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    // Hands chest ownership between clients. Only stationary containers take part; tombstones,
    // carts and ships are left to vanilla.
    public static class ContainerAccess
    {
        /// <summary>
        /// Revisions the local ZDO must reach before a granted chest's data may be used: Ownership
        /// is the owner revision expected once the chest is ours, and Data is the data revision the
        /// owner had when it granted.
        /// </summary>
        sealed class Grant
        {
            public ushort Ownership;
            public uint Data;
            /// <summary>
            /// Negative means not waiting. Ready sets it on the first failed check and resets it on
            /// success, so the log can report how long the wait took.
            /// </summary>
            public float WaitingSince = -1f;
        }
        /// <summary>
        /// One outstanding ownership request per chest: the peer asked, the owner and data
        /// revisions seen when asking, and the owner's answer. Answer stays null until a matching
        /// reply arrives, and Grant is set only for an answer of None.
        /// </summary>
        sealed class OwnerAsk
        {
            public long Owner;
            public int Revision;
            public uint DataRevision;
            public HandOverRefusal? Answer;
            /// <summary>
            /// False when no reply is expected, so RevisionReady does not hold the chest for one.
            /// </summary>
            public bool AwaitReply;
            public Grant Grant;
        }
        private const string Request = "MW_ContainerOwner_v1";
        private const string Reply = "MW_ContainerOwnerReply_v2";
        /// <summary>
        /// Hashes of the vanilla response names, compared against incoming routed RPCs in
        /// ReadNativeGrant.
        /// </summary>
        private static readonly int OpenHash = OpenResponse.GetStableHashCode();
        private static readonly int StackHash = StackResponse.GetStableHashCode();
        private const string OpenResponse = "RPC_OpenResponse";
        private const string StackResponse = "RPC_StackResponse";
        private const string OpenRequest = "RPC_RequestOpen";
        private const string StackRequest = "RPC_RequestStack";
        private static readonly Dictionary<Container, OwnerAsk> OwnerAsks = new();
        /// <summary>
        /// Peer that each vanilla open (false) or stack (true) request went to, recorded when the
        /// request is sent. A stamped grant is accepted only from that peer.
        /// </summary>
        private static readonly Dictionary<(Container chest, bool stack), long> NativeAsks = new();
        /// <summary>
        /// Stamped revisions taken from the last accepted vanilla open or stack grant.
        /// </summary>
        private static readonly Dictionary<Container, Grant> NativeGrants = new();
        /// <summary>
        /// Unscaled time plus two seconds, written at each ask and weighed by MayAsk against the
        /// current time to throttle repeat asks.
        /// </summary>
        private static readonly Dictionary<Container, float> Asked = new();
        private static readonly HashSet<Container> Registered = new();
        /// <summary>
        /// Caches the Stationary result per container. The weak table does not keep a destroyed
        /// container alive, which is why Forget need not remove entries from it.
        /// </summary>
        private static ConditionalWeakTable<Container, Kind> Kinds = new();
        /// <summary>
        /// Frame on which the server claimed an ownerless chest; Prepare waits until ClaimSettled
        /// accepts that frame.
        /// </summary>
        private static readonly Dictionary<Container, int> Claimed = new();
        /// <summary>
        /// Unscaled time of the last logged refusal per chest, so HandOver logs at most one refusal
        /// every five seconds per chest.
        /// </summary>
        private static readonly Dictionary<Container, float> Refused = new();
        /// <summary>
        /// Frame of the last ask, letting RefusalFor ignore answers to asks made before a caller's
        /// own frame.
        /// </summary>
        private static readonly Dictionary<Container, int> AskedFrames = new();
        /// <summary>
        /// World instance that runs the heal coroutine, kept so the loop can be stopped on that
        /// same instance.
        /// </summary>
        private static ZNet _healWorld;
        private static Coroutine _healLoop;
        private sealed class Kind
        {
            public bool Excluded;
        }

        // Optional gate set by other modules; a chest it rejects is neither handed over nor healed.
        public static Func<Container, bool> TransferAllowed;

        /// <summary>
        /// A chest takes part only if it exists, is stationary and passes the optional gate.
        /// </summary>
        private static bool Transfers(Container chest)
        {
            return chest != null && Stationary(chest)
                && (TransferAllowed == null || TransferAllowed(chest));
        }

        private static bool WindowShows(Container chest)
        {
            return InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == chest;
        }

        /// <summary>
        /// Only the owner's view counts. Heal runs first, so a stale flag it clears no longer
        /// reports the chest as open.
        /// </summary>
        private static bool OwnerOpen(Container chest, ZNetView view, ZDO zdo)
        {
            if (!view.IsOwner())
            {
                return false;
            }
            Heal(chest, view, zdo);
            return chest.IsInUse() || WindowShows(chest);
        }

        /// <summary>
        /// Wrap-around comparison of 16-bit revisions. For ownership 2 and grant 65535, 2 - 65535 =
        /// -65533 becomes 3 as a short, so it is past. Equal revisions give 0 and an older one goes
        /// negative, so neither is past.
        /// </summary>
        private static bool Past(ushort ownership, ushort grant) => (short)(ownership - grant) > 0;
        private static bool Ready(Grant grant, ZDO zdo)
        {
            // The rule gets the owner flag and both revision pairs. This method adds only the
            // waiting log.
            bool result = ContainerAccessRules.GrantReady(zdo.IsOwner(), zdo.OwnerRevision, grant.Ownership,
                zdo.DataRevision, grant.Data);
            if (!result && grant.WaitingSince < 0f)
            {
                grant.WaitingSince = Time.unscaledTime;
                MwLog.Debug("Chest grant waiting: chest=" + zdo.m_uid + " owner=" + zdo.IsOwner()
                    + " ownership=" + zdo.OwnerRevision + "/" + grant.Ownership
                    + " data=" + zdo.DataRevision + "/" + grant.Data);
            }
            else if (result && grant.WaitingSince >= 0f)
            {
                MwLog.Debug("Chest grant ready: chest=" + zdo.m_uid + " data=" + zdo.DataRevision + "/" + grant.Data
                    + " after " + (Time.unscaledTime - grant.WaitingSince).ToString("F3") + " s");
                grant.WaitingSince = -1f;
            }
            return result;
        }

        /// <summary>
        /// False while a pending grant has not caught up. A native grant counts only until the
        /// ownership revision has moved beyond it, and an ask's grant counts the same way.
        /// </summary>
        private static bool RevisionReady(Container chest, ZDO zdo)
        {
            // Once the owner revision is past the stamped one, a newer transfer has happened and
            // the old native grant no longer applies.
            bool native = NativeGrants.TryGetValue(chest, out Grant nativeGrant)
                && !Past(zdo.OwnerRevision, nativeGrant.Ownership);
            if (native && !Ready(nativeGrant, zdo))
            {
                return false;
            }
            if (!OwnerAsks.TryGetValue(chest, out OwnerAsk ask))
            {
                return true;
            }
            if (ask.Grant != null && !Past(zdo.OwnerRevision, ask.Grant.Ownership))
            {
                // Readiness of the reply's grant decides, for example Ownership 8 against a local
                // revision of 8 and the data revision the owner reported.
                return Ready(ask.Grant, zdo);
            }
            // An ask still waiting for its reply holds the chest once ownership has moved exactly one step.
            return native || !ask.AwaitReply || ask.Answer != null || !zdo.IsOwner()
                || zdo.OwnerRevision != (ushort)(ask.Revision + 1);
        }

        /// <summary>
        /// Ready revisions alone are not enough; the local peer must also own the ZDO.
        /// </summary>
        public static bool GrantReady(Container chest)
        {
            ZNetView view = chest?.m_nview;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && RevisionReady(chest, zdo) && zdo.IsOwner();
        }

        // Any refusal still replies, so the asking peer is not left waiting.
        private static bool Answer(Container chest, long uid, string response)
        {
            ZNetView view = chest?.m_nview;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            if (zdo == null || !view.IsOwner())
            {
                return true;
            }
            // A chest that LegacyGraveDirectory reports as locked skips every check below and is
            // refused outright.
            if (!LegacyGraveDirectory.Locked(zdo))
            {
                // Non-transferring chests keep vanilla behaviour.
                if (!Transfers(chest))
                {
                    return true;
                }
                bool self = uid == ZNet.GetUID();
                // Whether a chest open on the owner blocks the request is left to RefuseNative,
                // which also knows if the request comes from the owner itself.
                HandOverRefusal refusal = ContainerAccessRules.RefuseNative(OwnerOpen(chest, view, zdo), self)
                    ? HandOverRefusal.InUse : HandOverRefusal.None;
                // Take-all is refused only for being in use. Open and stack are also refused while
                // revisions are pending or, for another peer, while the owner's own inventory lags
                // behind the ZDO data.
                if (refusal == HandOverRefusal.None
                    && (response == OpenResponse || response == StackResponse)
                    && (!RevisionReady(chest, zdo) || !self && chest.m_lastRevision != zdo.DataRevision))
                {
                    refusal = HandOverRefusal.Stale;
                }
                if (refusal == HandOverRefusal.None)
                {
                    return true;
                }
                MwLog.Debug("container access refused " + response + " chest=" + zdo.m_uid + " owner=" + zdo.GetOwner()
                    + " to=" + uid + " reason=" + refusal);
            }
            view.InvokeRPC(uid, response, false);
            return false;
        }

        /// <summary>
        /// Minus one when the chest was never asked for.
        /// </summary>
        public static int AskedFrame(Container chest) =>
            chest != null && AskedFrames.TryGetValue(chest, out int frame) ? frame : -1;

        /// <summary>
        /// Reports an owner's refusal only for an ask made on or after sinceFrame, and only while
        /// nothing has moved: this peer is still not the owner, any current owner is the one asked,
        /// and the owner revision is the one asked at. Answers that SendsRefusal rejects read as
        /// None.
        /// </summary>
        public static HandOverRefusal RefusalFor(Container chest, int sinceFrame)
        {
            if (chest == null || AskedFrame(chest) < sinceFrame
                || !OwnerAsks.TryGetValue(chest, out OwnerAsk ask)
                || ask.Answer is not HandOverRefusal refusal || !ContainerAccessRules.SendsRefusal(refusal))
            {
                return HandOverRefusal.None;
            }
            ZNetView view = chest.m_nview;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo == null || view.IsOwner()
                || (zdo.HasOwner() && zdo.GetOwner() != ask.Owner)
                || zdo.OwnerRevision != ask.Revision
                ? HandOverRefusal.None : refusal;
        }

        /// <summary>
        /// Builds the localized "chest: reason" text. The second argument of each Lang.T call is
        /// its fallback, and any value not listed, None included, reads as unavailable.
        /// </summary>
        public static string RefusalText(string chest, HandOverRefusal refusal)
        {
            string reason = refusal switch
            {
                HandOverRefusal.NotOwner => Lang.T("core.chest_refusal_owner", "ownership changed"),
                HandOverRefusal.Stale => Lang.T("core.chest_refusal_stale", "chest data changed"),
                HandOverRefusal.NotAllowed => Lang.T("core.chest_refusal_access", "not yours or access denied"),
                HandOverRefusal.InUse => Lang.T("core.chest_refusal_in_use", "in use"),
                HandOverRefusal.Loading => Lang.T("core.chest_refusal_loading", "busy loading"),
                HandOverRefusal.TakeAll => Lang.T("core.chest_refusal_take_all", "busy taking items"),
                _ => Lang.T("core.chest_refusal_unavailable", "unavailable")
            };
            return Lang.T("core.chest_refusal", "{0}: {1}", chest, reason);
        }

        public static bool RefusedUnchanged(Container chest)
        {
            // Reached only when RefusalFor found both an OwnerAsks entry and a ZDO, so the lookup
            // and GetZDO both have a value. True while the chest data is still the revision seen
            // when asking.
            return RefusalFor(chest, 0) != HandOverRefusal.None
                && chest.m_nview.GetZDO().DataRevision == OwnerAsks[chest].DataRevision;
        }

        /// <summary>
        /// Handles the owner's reply to Request. It is ignored when there is no ask, when a grant
        /// was already taken, or when MatchesReply does not pair the sender, revision and reason
        /// with the ask.
        /// </summary>
        private static void ReceiveReply(Container chest, long sender, int revision, int reason, int dataRevision)
        {
            if (!OwnerAsks.TryGetValue(chest, out OwnerAsk ask) || ask.Grant != null
                || !ContainerAccessRules.MatchesReply(ask.Owner, ask.Revision, sender, revision, reason))
            {
                return;
            }
            ask.Answer = (HandOverRefusal)reason;
            if (ask.Answer == HandOverRefusal.None)
            {
                // Hand-over moves ownership one step, so an ask made at revision 7 expects
                // revision 8. Data is the owner's data revision after its save.
                ask.Grant = new Grant { Ownership = (ushort)(revision + 1), Data = (uint)dataRevision };
            }
        }

        public static bool InUse(Container chest)
        {
            ZNetView view = chest?.m_nview;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            // Without a ZDO only the local flag is known.
            if (zdo == null)
            {
                return chest != null && chest.IsInUse();
            }
            // The synced flag is weighed together with whether its owner is still present, so a
            // flag left behind by a departed owner can be discounted.
            return ContainerAccessRules.InUse(OwnerOpen(chest, view, zdo), view.IsOwner(), OwnerPresent(zdo),
                zdo.GetInt(ZDOVars.s_inUse, 0) == 1);
        }
        // A synced open flag only counts while its recorded owner is still among the players.
        public static bool OpenElsewhere(Container chest)
        {
            ZNetView view = chest?.m_nview;
            ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
            return zdo != null && ContainerAccessRules.OpenElsewhere(view.IsOwner(), OwnerPresent(zdo),
                zdo.GetInt(ZDOVars.s_inUse, 0) == 1);
        }

        /// <summary>
        /// Looks up the ZDO owner in the player list by user ID, stopping at the first match.
        /// Without a ZNet instance the owner counts as absent.
        /// </summary>
        private static bool OwnerPresent(ZDO zdo)
        {
            if (!zdo.HasOwner())
            {
                return false;
            }
            long owner = zdo.GetOwner();
            bool present = false;
            List<ZNet.PlayerInfo> list = ZNet.instance != null ? ZNet.instance.GetPlayerList() : null;
            for (int i = 0; list != null && i < list.Count && !present; i++)
            {
                present = list[i].m_characterID.UserID == owner;
            }
            return ContainerAccessRules.OwnerPresent(true, zdo.IsOwner(), present);
        }

        /// <summary>
        /// Clears open flags that no open window backs any more. It runs only on the owner, with
        /// revisions ready, inventory loaded and no load in progress, and only for stationary
        /// chests that have at least one flag set.
        /// </summary>
        private static void Heal(Container chest, ZNetView view, ZDO zdo)
        {
            if (!view.IsOwner() || !RevisionReady(chest, zdo) || chest.m_loading || chest.m_inventory == null)
            {
                return;
            }
            bool localOpen = chest.IsInUse();
            bool syncedOpen = zdo.GetInt(ZDOVars.s_inUse, 0) == 1;
            if (!localOpen && !syncedOpen || !Stationary(chest))
            {
                return;
            }
            bool showsWindow = WindowShows(chest);
            bool transferClosed = TransferAllowed != null && !TransferAllowed(chest);
            // A chest open in the local window, or one the gate rejects, keeps its flags.
            if (showsWindow || transferClosed)
            {
                return;
            }
            // Close a stale local open and reload, so old window contents are not saved over newer data.
            if (ContainerAccessRules.StaleLocal(true, localOpen, showsWindow, transferClosed))
            {
                // SetInUse needs a local player; without one the field is cleared directly.
                if (Player.m_localPlayer != null)
                {
                    chest.SetInUse(false);
                }
                else
                {
                    chest.m_inUse = false;
                }
                chest.Load();
            }
            if (ContainerAccessRules.StaleOpen(true, chest.IsInUse(), syncedOpen))
            {
                // Writing the flag bumps the data revision. A chest that was current before the
                // write adopts the new revision, so it does not treat its own write as newer data
                // from elsewhere.
                bool wasCurrent = chest.m_lastRevision == zdo.DataRevision;
                zdo.Set(ZDOVars.s_inUse, 0);
                if (wasCurrent)
                {
                    chest.m_lastRevision = zdo.DataRevision;
                }
            }
            else if (!localOpen)
            {
                // Nothing was cleared, so nothing is logged.
                return;
            }
            string state = localOpen ? (syncedOpen ? "local and synced flags" : "local flag") : "synced flag";
            MwLog.Info("Chest closed: stale " + state + " ("
                + Utils.GetPrefabName(chest.gameObject) + ").");
        }

        // Every five seconds the owner heals registered chests near the local player; the loop ends
        // with its world session.
        private static IEnumerator HealNearby(ZNet world)
        {
            // Ends when ZNet is replaced by a new session or destroyed.
            while (world != null && world == ZNet.instance)
            {
                // Waits first, so the first pass runs five seconds after the loop starts.
                yield return new WaitForSecondsRealtime(5f);
                try
                {
                    HealNearbyPass(world);
                }
                catch (Exception e)
                {
                    MwLog.WarnOnce("chest-heal-pass", "Chest flag sweep failed: " + e.GetType().Name);
                }
            }
        }

        private static void HealNearbyPass(ZNet world)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead() || world != ZNet.instance)
            {
                return;
            }
            // The shared chest range doubles as the heal radius, with 30 metres when it is unset.
            // Distances are compared squared.
            float healRange = SharedChestRange.Value ?? 30f;
            Vector3 here = player.transform.position;
            // Iterates a copy, so registrations that change during the pass do not break the loop.
            // Each chest has its own catch, so one failure does not skip the rest.
            foreach (Container chest in Registered.ToArray())
            {
                try
                {
                    ZNetView view = chest != null ? chest.m_nview : null;
                    if (chest == null || view == null || !view.IsValid() || !view.IsOwner()
                        || (chest.transform.position - here).sqrMagnitude > healRange * healRange)
                    {
                        continue;
                    }
                    ZDO zdo = view.GetZDO();
                    if (zdo != null)
                    {
                        Heal(chest, view, zdo);
                    }
                }
                catch (Exception e)
                {
                    MwLog.WarnOnce("chest-heal-container", "Chest flag repair failed: " + e.GetType().Name);
                }
            }
        }

        // Tombstones and containers on carts or ships are not stationary.
        public static bool Stationary(Container chest)
        {
            return chest != null && !Kinds.GetValue(chest, c =>
                new Kind { Excluded = c.GetComponent<TombStone>() != null
                    || c.GetComponentInParent<Vagon>() != null
                    || c.GetComponentInParent<Ship>() != null }).Excluded;
        }

        /// <summary>
        /// Asking needs a valid view owned by someone else, a transferring chest and a loaded
        /// inventory.
        /// </summary>
        public static bool CanAsk(Container chest)
        {
            ZNetView view = chest?.m_nview;
            return view != null && view.IsValid() && !view.IsOwner() && Transfers(chest)
                && chest.m_inventory != null;
        }

        /// <summary>
        /// True only when the peer that would receive the ask, either the owner or, for an
        /// ownerless chest, the server, is connected, ready and has joined the suite with an
        /// accepted version. A server holding an ownerless chest can claim it without asking.
        /// </summary>
        public static bool CanAskKnownOwner(Container chest)
        {
            if (!CanAsk(chest))
            {
                return false;
            }
            ZNet world = ZNet.instance;
            ZDO zdo = chest.m_nview.GetZDO();
            if (world == null || zdo == null)
            {
                return false;
            }
            if (!zdo.HasOwner() && world.IsServer())
            {
                return true;
            }
            long owner = zdo.HasOwner()
                ? zdo.GetOwner()
                : ZRoutedRpc.instance?.GetServerPeerID() ?? 0L;
            ZNetPeer peer = owner != 0L ? world.GetPeer(owner) : null;
            SuitePeer suite = peer?.IsReady() == true
                ? SuiteLink.Instance?.Peer(peer.m_rpc) : null;
            return suite?.Joined == true && suite.VersionAccepted;
        }

        /// <summary>
        /// Lazy enumeration over the live set, so the set must stay unchanged while a caller is
        /// still iterating.
        /// </summary>
        public static IEnumerable<Container> AskableNear(Vector3 origin, float range)
        {
            foreach (Container chest in Registered)
            {
                if (chest != null
                    && (chest.transform.position - origin).sqrMagnitude <= range * range
                    && CanAsk(chest))
                {
                    yield return chest;
                }
            }
        }

        // A plain observation. It never asks for ownership; callers that perform the access
        // may refresh again among their own checks.
        public static bool Inspect(Container chest, bool allowed)
        {
            ZNetView view = chest?.m_nview;
            if (!allowed || view == null || !view.IsValid() || view.GetZDO() == null
                || chest.m_inventory == null || chest.m_loading || !Stationary(chest))
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (!RevisionReady(chest, zdo))
            {
                return false;
            }
            if (chest.m_lastRevision != zdo.DataRevision)
            {
                Heal(chest, view, zdo);
            }
            return chest.m_lastRevision == zdo.DataRevision;
        }

        internal static void Register(Container chest)
        {
            // Chests without a ZDO are not tracked at all.
            if (chest?.m_nview?.GetZDO() == null)
            {
                return;
            }
            // The handlers capture the chest, so each registered view routes requests and replies
            // to its own container.
            chest.m_nview.Register(Request, (long sender, int revision) => HandOver(chest, sender, revision));
            chest.m_nview.Register<int, int, int>(Reply,
                (sender, revision, reason, data) => ReceiveReply(chest, sender, revision, reason, data));
            Registered.Add(chest);
            // ZNet is recreated per session, so the sweep is restarted on the current instance.
            if (ZNet.instance != null && _healWorld != ZNet.instance)
            {
                if (_healWorld != null && _healLoop != null)
                {
                    _healWorld.StopCoroutine(_healLoop);
                }
                _healWorld = ZNet.instance;
                _healLoop = _healWorld.StartCoroutine(HealNearby(_healWorld));
            }
        }

        /// <summary>
        /// Drops every piece of per-chest state and unregisters both RPCs. Kinds is left to its
        /// weak keys.
        /// </summary>
        internal static void Forget(Container chest)
        {
            Asked.Remove(chest);
            OwnerAsks.Remove(chest);
            NativeAsks.Remove((chest, false));
            NativeAsks.Remove((chest, true));
            NativeGrants.Remove(chest);
            AskedFrames.Remove(chest);
            Claimed.Remove(chest);
            Refused.Remove(chest);
            Registered.Remove(chest);
            if (chest?.m_nview != null)
            {
                chest.m_nview.Unregister(Request);
                chest.m_nview.Unregister(Reply);
            }
        }

        /// <summary>
        /// Resets everything for a new session: stops the heal loop, forgets live chests, then
        /// empties the tables, which also drops entries for destroyed chests that Forget skipped.
        /// It also replaces Kinds and removes the gate.
        /// </summary>
        internal static void Clear()
        {
            if (_healWorld != null && _healLoop != null)
            {
                _healWorld.StopCoroutine(_healLoop);
            }
            _healWorld = null;
            _healLoop = null;
            foreach (Container chest in Registered.ToArray())
            {
                if (chest != null)
                {
                    Forget(chest);
                }
            }
            Registered.Clear();
            Asked.Clear();
            OwnerAsks.Clear();
            NativeAsks.Clear();
            NativeGrants.Clear();
            AskedFrames.Clear();
            Claimed.Clear();
            Refused.Clear();
            Kinds = new ConditionalWeakTable<Container, Kind>();
            TransferAllowed = null;
        }

        /// <summary>
        /// Only a Stale answer is retried. Dropping the throttle lets Prepare ask again at once.
        /// </summary>
        public static void RetryStale(Container chest)
        {
            if (RefusalFor(chest, 0) != HandOverRefusal.Stale)
            {
                return;
            }
            Asked.Remove(chest);
            Prepare(chest, true);
        }

        // True once the chest is safe to read or change. Holding the non-owner back here keeps an old
        // local inventory from overwriting newer data.
        public static bool Prepare(Container chest, bool allowed)
        {
            ZNetView view = chest?.m_nview;
            if (!allowed || view == null || !view.IsValid() || view.GetZDO() == null
                || chest.m_inventory == null || chest.m_loading)
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (!RevisionReady(chest, zdo))
            {
                return false;
            }
            if (!view.IsOwner())
            {
                if (!CanAsk(chest))
                {
                    return false;
                }
                if (ZNet.instance != null && ZNet.instance.IsServer()
                    && ContainerAccessRules.MayClaim(zdo.HasOwner(), chest.IsInUse(), false, allowed))
                {
                    view.ClaimOwnership();
                    Claimed[chest] = Time.frameCount;
                    return false;
                }
                // The ask goes to the owner, or to the server peer for an ownerless chest. Without
                // a resolvable peer id nothing is sent.
                if (Player.m_localPlayer != null
                    && ContainerAccessRules.MayAsk(Time.unscaledTime,
                        Asked.TryGetValue(chest, out float time) ? time : 0f)
                    && (zdo.HasOwner() ? zdo.GetOwner() : ZRoutedRpc.instance?.GetServerPeerID() ?? 0L)
                        is long owner && owner != 0L)
                {
                    Asked[chest] = Time.unscaledTime + 2f;
                    AskedFrames[chest] = Time.frameCount;
                    int ownership = zdo.OwnerRevision;
                    SuiteSession session = SuiteLink.Instance?.Session;
                    // A reply is awaited only for an owned chest while the session is the server
                    // or has been accepted by it. Otherwise RevisionReady does not hold the chest
                    // for a reply.
                    OwnerAsks[chest] = new OwnerAsk { Owner = owner, Revision = ownership,
                        DataRevision = zdo.DataRevision,
                        AwaitReply = zdo.HasOwner() && session != null
                            && (session.IsServer || session.ServerAccepted) };
                    // Sends the owner revision seen here, so the owner can refuse if ownership has
                    // moved since.
                    view.InvokeRPC(owner, Request, ownership);
                }
                return false;
            }
            if (Claimed.TryGetValue(chest, out int claimedAt))
            {
                if (!ContainerAccessRules.ClaimSettled(claimedAt, Time.frameCount))
                {
                    return false;
                }
                Claimed.Remove(chest);
            }
            Heal(chest, view, zdo);
            // Heal first, then load a newer revision saved elsewhere.
            if (chest.m_lastRevision != zdo.DataRevision)
            {
                chest.Load();
            }
            return chest.m_lastRevision == zdo.DataRevision && !chest.m_loading;
        }

        /// <summary>
        /// Runs on the owner when Request arrives. The sender must have a living player whose ZDO
        /// it owns, chest access, and, on guard-stone chests, for each enabled ward covering the
        /// chest, either be its creator or be permitted by it.
        /// </summary>
        private static void HandOver(Container chest, long sender, int revision)
        {
            ZNetView view = chest?.m_nview;
            if (view == null || !view.IsValid() || view.GetZDO() == null)
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            bool transferAllowed = Transfers(chest);
            Player player = transferAllowed
                ? Player.GetAllPlayers().FirstOrDefault(p => p.m_nview?.GetZDO() != null
                    && p.m_nview.GetZDO().GetOwner() == sender
                    && p.GetZDOID().UserID == sender)
                : null;
            bool permitted = player != null && !player.IsDead() && chest.CheckAccess(player.GetPlayerID())
                && (!chest.m_checkGuardStone || PrivateArea.m_allAreas.All(w => w == null
                    || !w.IsEnabled() || !w.IsInside(chest.transform.position, 0f)
                    || w.m_piece?.GetCreator() == player.GetPlayerID() || w.IsPermitted(player.GetPlayerID())));
            // A server receiving an ask for an ownerless chest claims it and answers Stale, so the
            // asker retries and meets a regular owner on its next ask.
            if (permitted && !zdo.HasOwner() && zdo.OwnerRevision == revision && Stationary(chest)
                && !chest.IsInUse() && !chest.m_loading && ZNet.instance != null && ZNet.instance.IsServer())
            {
                Prepare(chest, true);
                SendReply(HandOverRefusal.Stale);
                return;
            }
            bool open = transferAllowed && OwnerOpen(chest, view, zdo);
            // The rule combines owner status, whether the revision matches the ask, open and
            // loading state, a recent take-all and permission. Chests the gate rejects are
            // NotAllowed.
            HandOverRefusal refusal = transferAllowed
                ? ContainerAccessRules.Refusal(view.IsOwner(), zdo.OwnerRevision == revision, open,
                    chest.m_loading, ContainerAccessRules.TakeAllGranted(chest.m_lastTakeAllTime, Time.time),
                    permitted)
                : HandOverRefusal.NotAllowed;
            if (!ContainerAccessRules.SendsRefusal(refusal))
            {
                // Even when allowed, the owner must hold current data. Prepare heals and loads,
                // and a chest still behind or loading is refused instead of handing over old
                // contents.
                if (chest.m_lastRevision != zdo.DataRevision || !Prepare(chest, true))
                {
                    refusal = chest.m_loading ? HandOverRefusal.Loading : HandOverRefusal.Stale;
                }
            }
            if (ContainerAccessRules.SendsRefusal(refusal))
            {
                if (ContainerAccessRules.MayLog(Time.unscaledTime,
                    Refused.TryGetValue(chest, out float time) ? time : 0f, Refused.ContainsKey(chest), 5f))
                {
                    Refused[chest] = Time.unscaledTime;
                    bool stale = zdo.OwnerRevision != revision
                        || chest.m_lastRevision != zdo.DataRevision;
                    MwLog.Info("Chest hand-over refused (" + refusal + "): "
                        + Utils.GetPrefabName(chest.gameObject)
                        + " inUse=" + open
                        + " loading=" + chest.m_loading
                        + " stale=" + stale);
                }
                SendReply(refusal);
                return;
            }
            // Save writes the inventory into the ZDO, so the data revision sent afterwards
            // includes it.
            chest.Save();
            // Send the saved data to the new owner before ownership moves.
            ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
            // The ZDO is sent before SetOwner, so the asker already holds the saved data when it
            // becomes owner.
            zdo.SetOwner(sender);
            SendReply(HandOverRefusal.None);

            // Echoes the asker's revision so MatchesReply can pair the reply with its ask.
            void SendReply(HandOverRefusal reason)
            {
                view.InvokeRPC(sender, Reply, revision, (int)reason, (int)zdo.DataRevision);
            }
        }

        // Vanilla open and stack grants are stamped with the owner's revisions, and the receiver waits
        // until its own data has caught up with them.
        internal static class Patches
        {
            /// <summary>
            /// The InvokeRPC overload that takes a target peer and an argument array, which both
            /// vanilla request handlers call to answer.
            /// </summary>
            private static readonly MethodInfo NativeReply = AccessTools.Method(typeof(ZNetView), nameof(ZNetView.InvokeRPC),
                new[] { typeof(long), typeof(string), typeof(object[]) });
            private static readonly MethodInfo StampedReply = AccessTools.Method(typeof(Patches), nameof(SendNativeReply));

            [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> StampOpen(IEnumerable<CodeInstruction> instructions)
                => StampGrant(instructions);

            [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> StampStack(IEnumerable<CodeInstruction> instructions)
                => StampGrant(instructions);

            /// <summary>
            /// Swaps each call to that overload for a static call to SendNativeReply. The instance
            /// call leaves view, uid, method and arguments on the stack, matching the static
            /// parameters, so only opcode and operand change. The copy keeps labels.
            /// </summary>
            private static IEnumerable<CodeInstruction> StampGrant(IEnumerable<CodeInstruction> instructions)
            {
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(NativeReply))
                    {
                        yield return new CodeInstruction(instruction) { opcode = OpCodes.Call, operand = StampedReply };
                        continue;
                    }
                    yield return instruction;
                }
            }

            /// <summary>
            /// Only a positive grant to another peer on a transferring chest gets the two revisions
            /// appended. Everything else goes out unchanged.
            /// </summary>
            private static void SendNativeReply(ZNetView view, long uid, string response, object[] arguments)
            {
                if (uid != ZNet.GetUID() && arguments.Length == 1 && arguments[0] is bool granted && granted
                    && ContainerAccess.Transfers(view.GetComponent<Container>()))
                {
                    ZDO zdo = view.GetZDO();
                    // Payload is a bool plus two ints, nine bytes in all, which is the size
                    // ReadNativeGrant checks for.
                    view.InvokeRPC(uid, response, true,
                        (int)zdo.OwnerRevision, (int)zdo.DataRevision);
                    return;
                }
                view.InvokeRPC(uid, response, arguments);
            }

            // A stamped grant is accepted only from the peer the matching request went to, and only
            // for an ownership revision that is not already past.
            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.HandleRoutedRPC))]
            [HarmonyPrefix]
            private static bool ReadNativeGrant(ZNetView __instance, ZRoutedRpc.RoutedRPCData rpcData,
                bool __runOriginal = true)
            {
                // Keeps a skip decided by an earlier prefix.
                if (!__runOriginal)
                {
                    return false;
                }
                if (rpcData.m_methodHash != OpenHash && rpcData.m_methodHash != StackHash)
                {
                    return true;
                }
                ZPackage package = rpcData.m_parameters;
                // A response with no parameters is dropped.
                if (package == null)
                {
                    return false;
                }
                // Peeks at the stamp and rewinds, so the vanilla handler reads the package from
                // the same position.
                int start = package.GetPos();
                // An unstamped grant or refusal carries a single bool and passes through
                // untouched.
                if (package.Size() - start != 9)
                {
                    return true;
                }
                bool stamped = package.ReadBool();
                int ownership = package.ReadInt();
                uint data = (uint)package.ReadInt();
                package.SetPos(start);

                Container chest = __instance.GetComponent<Container>();
                ZDO zdo = __instance.GetZDO();
                if (!stamped || zdo == null || !ContainerAccess.Transfers(chest))
                {
                    return true;
                }
                // Dropping the RPC means the vanilla response never runs for this grant. That
                // happens for an out-of-range revision, one the local ZDO is already past, a
                // response with no recorded request or from a peer other than the one asked, or a
                // revision equal to the current one while this peer is still not the owner.
                if (ownership < 0 || ownership > ushort.MaxValue || ContainerAccess.Past(zdo.OwnerRevision, (ushort)ownership)
                    || !ContainerAccess.NativeAsks.TryGetValue((chest, rpcData.m_methodHash == StackHash), out long asked)
                    || asked != rpcData.m_senderPeerID || zdo.OwnerRevision == ownership && !zdo.IsOwner())
                {
                    return false;
                }
                ContainerAccess.NativeGrants[chest] = new Grant { Ownership = (ushort)ownership, Data = data };
                return true;
            }

            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.InvokeRPC), typeof(string), typeof(object[]))]
            [HarmonyPrefix]
            private static void RememberNativeAsk(ZNetView __instance, string method)
            {
                if (method != OpenRequest && method != StackRequest)
                {
                    return;
                }
                Container chest = __instance.GetComponent<Container>();
                ZDO zdo = __instance.GetZDO();
                if (zdo != null && ContainerAccess.Transfers(chest))
                {
                    ContainerAccess.NativeAsks[(chest, method == StackRequest)] = zdo.GetOwner();
                }
            }

            /// <summary>
            /// These prefixes run first and let the vanilla request handler continue only when
            /// Answer has sent no refusal.
            /// </summary>
            [HarmonyPatch(typeof(Container), "RPC_RequestOpen")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Open(Container __instance, long uid, bool __runOriginal = true)
                => __runOriginal && ContainerAccess.Answer(__instance, uid, OpenResponse);

            [HarmonyPatch(typeof(Container), "RPC_RequestStack")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Stack(Container __instance, long uid, bool __runOriginal = true)
                => __runOriginal && ContainerAccess.Answer(__instance, uid, StackResponse);

            [HarmonyPatch(typeof(Container), "RPC_RequestTakeAll")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool TakeAll(Container __instance, long uid, bool __runOriginal = true)
                => __runOriginal && ContainerAccess.Answer(__instance, uid, "RPC_TakeAllResponse");

            // A grant may arrive before the local data has caught up. Run before vanilla and replay the
            // grant once it is ready.
            [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool OpenGranted(Container __instance, long uid, bool granted, bool __runOriginal = true)
                => __runOriginal && WaitForGrant(__instance, uid, granted, false);

            /// <summary>
            /// True lets vanilla handle the response now. Refusals, non-transferring chests and
            /// grants already ready pass straight through; other grants are deferred. Without a
            /// world or local player the deferred grant is dropped.
            /// </summary>
            private static bool WaitForGrant(Container chest, long uid, bool granted, bool stack)
            {
                if (!granted || !ContainerAccess.Transfers(chest) || ContainerAccess.GrantReady(chest))
                {
                    return true;
                }
                // The native reply is itself the owner's permission verdict. Only local data waits.
                ZNet world = ZNet.instance;
                Player player = Player.m_localPlayer;
                if (world != null && player != null)
                {
                    world.StartCoroutine(ReplayGrant(chest, uid, stack, world, player));
                }
                return false;
            }

            private static IEnumerator ReplayGrant(Container chest, long uid, bool stack, ZNet world, Player player)
            {
                // Captured once at start. A null grant means only GrantReady decides.
                NativeGrants.TryGetValue(chest, out Grant grant);
                float deadline = Time.unscaledTime + 5f;
                // Gives up after five seconds, on a new session or player, on death, or when the
                // chest stops transferring.
                while (Time.unscaledTime < deadline && world == ZNet.instance && player != null && player == Player.m_localPlayer
                    && !player.IsDead() && ContainerAccess.Transfers(chest))
                {
                    yield return null;
                    ZNetView view = chest != null ? chest.m_nview : null;
                    ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                    // Also abandoned when ownership has moved past the grant or another inventory
                    // window is open.
                    if (zdo == null || grant != null && ContainerAccess.Past(zdo.OwnerRevision, grant.Ownership)
                        || InventoryGui.IsVisible() && !ContainerAccess.WindowShows(chest))
                    {
                        yield break;
                    }
                    if (ContainerAccess.GrantReady(chest))
                    {
                        // The direct call passes through these prefixes again, and WaitForGrant
                        // now lets it run because GrantReady holds.
                        if (stack)
                        {
                            chest.RPC_StackResponse(uid, true);
                        }
                        else
                        {
                            chest.RPC_OpenResponse(uid, true);
                        }
                        yield break;
                    }
                }
            }

            // Keep vanilla Save and Load from touching the data while a granted revision is still on its way.
            [HarmonyPatch(typeof(Container), "Save")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool GuardSave(Container __instance, bool __runOriginal = true)
                => __runOriginal && GuardData(__instance);

            [HarmonyPatch(typeof(Container), "Load")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool GuardLoad(Container __instance, bool __runOriginal = true)
                => __runOriginal && GuardData(__instance);

            /// <summary>
            /// Without a ZDO there is nothing to protect, so vanilla runs.
            /// </summary>
            private static bool GuardData(Container __instance)
            {
                ZDO zdo = __instance.m_nview?.GetZDO();
                return zdo == null || ContainerAccess.RevisionReady(__instance, zdo);
            }

            // When only the open flag changes the data revision, the postfix adopts that revision.
            [HarmonyPatch(typeof(Container), "SetInUse")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Opening(Container __instance, bool inUse,
                out (ZDO zdo, uint revision) __state, bool __runOriginal = true)
            {
                if (!__runOriginal)
                {
                    __state = default;
                    return false;
                }
                __state = default;
                if (__instance.IsInUse() == inUse || !ContainerAccess.Transfers(__instance))
                {
                    return true;
                }
                ZNetView view = __instance.m_nview;
                ZDO zdo = view != null && view.IsValid() && view.IsOwner() ? view.GetZDO() : null;
                if (zdo == null)
                {
                    return !inUse;
                }
                if (!ContainerAccess.RevisionReady(__instance, zdo))
                {
                    return false;
                }
                Refresh(__instance, inUse);
                // The synced flag already matches, so no write follows and nothing needs adopting.
                if (zdo.GetInt(ZDOVars.s_inUse, 0) == (inUse ? 1 : 0))
                {
                    return true;
                }
                __state = (zdo, zdo.DataRevision);
                return true;
            }

            [HarmonyPatch(typeof(Container), "SetInUse")]
            [HarmonyPostfix]
            private static void OpenFlagWritten(Container __instance, bool inUse,
                (ZDO zdo, uint revision) __state, bool __runOriginal = true)
            {
                // Adopts the new revision only when everything still matches: same owned ZDO,
                // local state and synced flag as requested.
                ZDO zdo = __state.zdo;
                ZNetView view = __instance.m_nview;
                if (!__runOriginal || zdo == null || view == null || !view.IsValid()
                    || !view.IsOwner() || view.GetZDO() != zdo || __instance.IsInUse() != inUse
                    || zdo.GetInt(ZDOVars.s_inUse, 0) != (inUse ? 1 : 0))
                {
                    return;
                }
                if (ContainerAccessRules.OnlyOpenFlagChanged(__instance.m_lastRevision,
                    __state.revision, zdo.DataRevision))
                {
                    __instance.m_lastRevision = zdo.DataRevision;
                }
            }

            [HarmonyPatch(typeof(Container), "RPC_StackResponse")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static bool Stacking(Container __instance, long uid, bool granted, bool __runOriginal = true)
            {
                if (!__runOriginal || !WaitForGrant(__instance, uid, granted, true))
                {
                    return false;
                }
                Refresh(__instance, granted);
                return true;
            }

            // A newer revision may have been saved elsewhere meanwhile. Load it before this client
            // starts using the chest, so the next save does not overwrite it.
            private static void Refresh(Container chest, bool turningOn)
            {
                // Only a chest about to be opened by this peer, and not already open, is
                // considered.
                if (!turningOn || chest == null || chest.IsInUse() || !ContainerAccess.Transfers(chest))
                {
                    return;
                }
                ZNetView view = chest.m_nview;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                if (zdo == null || !ContainerAccess.RevisionReady(chest, zdo) || chest.m_inventory == null || chest.m_loading)
                {
                    return;
                }
                if (ContainerAccessRules.LoadBeforeUse(turningOn, chest.IsInUse(), view.IsOwner(),
                    chest.m_lastRevision == zdo.DataRevision))
                {
                    chest.Load();
                }
            }
        }
    }
}
