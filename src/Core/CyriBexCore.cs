/*
 * Gives persistent networked objects a random 64-bit token stored in one of their long fields. It
 * keeps an in-memory index from tokens to object ids and replaces tokens that turn up on more than
 * one object. Harmony postfixes on load, deserialize, owner change and long writes feed each
 * observed token into the index, and a pool-release prefix drops entries. Lookups trust a token
 * only when its index entry has a single holder and the object still stores it. Non-owners may ask
 * the owning peer over a routed RPC to assign a token. A second part clamps negative stamina costs
 * to zero, in block handling through an IL rewrite and in UseStamina.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;
using HarmonyLib;

namespace CyriBex.Core
{
    public static class StableObjectId
    {
        /// <summary>
        /// Key is a const, so it already has its value when this initializer runs, even though it
        /// is declared below.
        /// </summary>
        internal static readonly int Hash = Key.GetStableHashCode();
        private const string Key = "cyribex.core.object-id.v1";
        private static readonly StableObjectIdRules<ZDOID> Index =
            new StableObjectIdRules<ZDOID>();
        private const string RequestRpc = "MW_StableObjectId_v1";
        /// <summary>
        /// While false, every public entry point returns 0, null or false, and Observe ignores
        /// objects.
        /// </summary>
        private static bool _active;

        /// <summary>
        /// Patches, registers the RPC name, then activates; the ledger callback later deactivates
        /// and empties the index.
        /// </summary>
        internal static void Init()
        {
            Harmony harmony = new Harmony("miteren.cyribex.core.objectid");
            LedgerTrack.Patch(harmony, "saved object identity");
            harmony.PatchAll(typeof(Patches));
            RoutedRpcGuard.Register(RequestRpc);
            _active = true;
            Ledger.Add("saved object identities", () =>
            {
                _active = false;
                Index.Clear();
            });
        }

        public static long Read(ZDO zdo)
        {
            if (!_active || zdo == null) return 0L;
            long token = zdo.GetLong(Hash, 0L);
            ZDOID? id = Index.Resolve(token);
            // Returns the stored token only when the index lists exactly this object as holder
            // with no copies; a token shared by two objects reads as 0 on both.
            return id.HasValue && id.Value == zdo.m_uid ? token : 0L;
        }

        public static long Ensure(ZDO zdo)
        {
            if (!_active || zdo == null || !zdo.Persistent || zdo.m_uid.IsNone()) return 0L;
            long token = zdo.GetLong(Hash, 0L);
            // Only the owner writes a fresh token; a non-owner just records what it sees, so it
            // may get 0 until the owner assigns one.
            if (token == 0L && zdo.IsOwner())
                Assign(zdo);
            else
                Observe(zdo);
            token = zdo.GetLong(Hash, 0L);
            // Owns accepts the original holder even while copies of its token exist, unlike Read.
            return Index.Owns(zdo.m_uid, token) ? token : 0L;
        }

        internal static long EnsureOnServer(ZDO zdo)
        {
            if (!zdo.Persistent || zdo.m_uid.IsNone())
                return 0L;
            // After teardown, a stored token is returned as is, without index checks.
            if (!_active && zdo.GetLong(Hash, 0L) != 0L)
                return zdo.GetLong(Hash, 0L);
            long token = Ensure(zdo);
            if (token != 0L)
                return token;
            // Reached when Ensure yields nothing, as for a non-owned object or a duplicate copy;
            // writes a new token with no ownership check.
            Assign(zdo);
            return zdo.GetLong(Hash, 0L);
        }

        public static ZDO Resolve(long token)
        {
            ZDOID? id = Index.Resolve(token);
            ZDO zdo = id.HasValue && ZDOMan.instance != null
                ? ZDOMan.instance.GetZDO(id.Value) : null;
            // The object's field must still hold the same token, so a stale index entry yields
            // null.
            return zdo != null && zdo.GetLong(Hash, 0L) == token ? zdo : null;
        }

        public static bool CanProveAbsent(long token)
        {
            // True only while active and the token is absent from the index entirely, including
            // tokens held only by copies.
            return _active && ZDOMan.instance != null && !Index.Contains(token);
        }

        public static bool Request(ZDO zdo)
        {
            ZNet net = ZNet.instance;
            ZRoutedRpc routed = ZRoutedRpc.instance;
            if (!_active || net == null || routed == null || zdo == null || zdo.IsOwner() ||
                (!net.IsServer() && !ModuleSetParity.MayTalk)) return false;
            long owner = zdo.GetOwner();
            if (owner == 0L) return false;
            // Goes to the owning peer, whose Requested handler decides whether to assign.
            routed.InvokeRoutedRPC(owner, RequestRpc, zdo.m_uid);
            return true;
        }

        private static void Requested(long sender, ZDOID id)
        {
            if (!_active || ZNet.instance == null || ZNetScene.instance == null || id.IsNone())
                return;
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !zdo.IsOwner() || !zdo.Persistent || Read(zdo) != 0L) return;
            ZNetScene scene = ZNetScene.instance;
            // A request from the server is honored only for prefabs containing a TeleportWorld
            // component.
            if (!ZNet.instance.IsServer() && sender == ZRoutedRpc.instance.GetServerPeerID())
            {
                GameObject prefab = scene.GetPrefab(zdo.GetPrefab());
                if (prefab != null && prefab.GetComponentInChildren<TeleportWorld>(true) != null)
                    Ensure(zdo);
                return;
            }
            GameObject instance = scene.FindInstance(id);
            if (instance == null) return;
            Container container = instance.GetComponent<Container>();
            Bed bed = instance.GetComponent<Bed>();
            // Otherwise the object must be a bed, or a container that ContainerAccess deems
            // stationary and that is not under a TombStone.
            if (bed == null && (container == null || container.GetComponentInParent<TombStone>() != null ||
                !ContainerAccess.Stationary(container))) return;
            // Only the first player whose ZDO the sender owns, who is alive and within 10 units
            // (100 is the squared distance) is checked; the loop stops there whether access passes
            // or not.
            foreach (Player player in Player.GetAllPlayers())
            {
                ZDO peer = player.m_nview?.GetZDO();
                if (peer == null || peer.GetOwner() != sender || player.IsDead() ||
                    (player.transform.position - zdo.GetPosition()).sqrMagnitude > 100f) continue;
                long playerId = player.GetPlayerID();
                if (playerId != 0L && (bed != null
                    ? bed.GetOwner() == playerId : container.CheckAccess(playerId))) Ensure(zdo);
                break;
            }
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake)), HarmonyPostfix]
            private static void NetworkReady()
            {
                ZRoutedRpc.instance?.Register<ZDOID>(RequestRpc, Requested);
            }

            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Load)), HarmonyPostfix]
            private static void Loaded(ZDO __instance) { Observe(__instance); }

            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Deserialize)), HarmonyPostfix]
            private static void Received(ZDO __instance)
            {
                // On the server, an incoming object whose token differs from the last observed one
                // has its sector marked dirty, and portal prefabs also refresh the portal set.
                if (_active && ZNet.instance != null && ZNet.instance.IsServer() &&
                    Index.Observed(__instance.m_uid) != __instance.GetLong(Hash, 0L))
                {
                    ZDOMan.instance.SetDirtySector(__instance);
                    DirtyPortal(__instance);
                }
                Observe(__instance);
            }

            [HarmonyPatch(typeof(ZDO), nameof(ZDO.SetOwnerInternal)), HarmonyPostfix]
            private static void OwnerChanged(ZDO __instance) { Observe(__instance); }

            /// <summary>
            /// This overload also catches Assign's own write, so a new token is observed right
            /// after it is written.
            /// </summary>
            [HarmonyPatch(typeof(ZDO), nameof(ZDO.Set), new Type[] { typeof(int), typeof(long) })]
            [HarmonyPostfix]
            private static void LongChanged(ZDO __instance, int hash)
            {
                if (hash != Hash || !_active) return;
                DirtyPortal(__instance);
                Observe(__instance);
            }

            [HarmonyPatch(typeof(ZDOPool), nameof(ZDOPool.Release), new Type[] { typeof(ZDO) })]
            [HarmonyPrefix]
            private static void Releasing(ZDO zdo) { Index.Forget(zdo.m_uid); }
        }

        /// <summary>
        /// Draws cryptographic random values until one is nonzero and not in the index; 0 means no
        /// token throughout.
        /// </summary>
        private static void Assign(ZDO zdo)
        {
            byte[] bytes = new byte[8];
            long token;
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                do
                {
                    random.GetBytes(bytes);
                    token = BitConverter.ToInt64(bytes, 0);
                } while (token == 0L || Index.Contains(token));
            // This write fires the LongChanged postfix, which observes the new token.
            zdo.Set(Hash, token);
        }
        private static void DirtyPortal(ZDO zdo)
        {
            if (Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
                ZDOMan.instance.SetDirtyPortals();
        }
        private static void Observe(ZDO zdo)
        {
            if (!_active || zdo.m_uid.IsNone()) return;
            // Non-persistent objects are observed with token 0, which removes any entry they had.
            long token = zdo.Persistent ? zdo.GetLong(Hash, 0L) : 0L;
            // False with a nonzero token means another id is the token's original holder, so an
            // owning copy takes a new token while the original keeps its own.
            if (!Index.Observe(zdo.m_uid, token) && token != 0L && zdo.IsOwner())
                Assign(zdo);
        }
    }

    /// <summary>
    /// Each token records its first holder (Original) and how many other ids (Copies) carry it;
    /// each id maps to at most one token.
    /// </summary>
    internal sealed class StableObjectIdRules<T> where T : struct, IEquatable<T>
    {
        private sealed class Entry { internal T? Original; internal int Copies; }
        private readonly Dictionary<long, Entry> _tokens = new Dictionary<long, Entry>();
        private readonly Dictionary<T, long> _objects = new Dictionary<T, long>();

        internal bool Observe(T id, long token)
        {
            // Re-observing the same id and token changes nothing and reports whether this id is
            // the original.
            if (_objects.TryGetValue(id, out long previous) && previous == token) return
                _tokens[token].Original.HasValue && _tokens[token].Original.Value.Equals(id);
            // Releases any older token of this id first, so changing an id's token moves it
            // cleanly.
            Forget(id);
            if (token == 0L) return false;
            _objects.Add(id, token);
            if (!_tokens.TryGetValue(token, out Entry value))
            {
                // The first holder becomes Original and gets true; later holders only raise
                // Copies. Example: A observes 5, true; B observes 5, false with Copies 1;
                // Resolve(5) is null until B is forgotten.
                _tokens.Add(token, new Entry { Original = id });
                return true;
            }
            value.Copies++;
            return false;
        }

        internal void Forget(T id)
        {
            if (!_objects.TryGetValue(id, out long token)) return;
            _objects.Remove(id);
            Entry value = _tokens[token];
            // Dropping the original leaves Original null while copies remain; the entry disappears
            // once Copies reaches 0, and the next observer becomes the new original.
            if (value.Original.HasValue && value.Original.Value.Equals(id)) value.Original = null;
            else value.Copies--;
            if (value.Original == null && value.Copies == 0) _tokens.Remove(token);
        }

        internal T? Resolve(long token)
        {
            // Resolves only unshared tokens; Copies above zero yields null.
            return _tokens.TryGetValue(token, out Entry value) && value.Copies == 0
                ? value.Original : null;
        }
        internal bool Contains(long token) { return _tokens.ContainsKey(token); }
        internal long Observed(T id) { return _objects.TryGetValue(id, out long token) ? token : 0L; }
        internal bool Owns(T id, long token)
        {
            return _tokens.TryGetValue(token, out Entry value) && value.Original.HasValue &&
                value.Original.Value.Equals(id);
        }
        internal void Clear() { _tokens.Clear(); _objects.Clear(); }
    }

    public static class StaminaCostRules
    {
        /// <summary>
        /// Example: -3 becomes 0, 4.5 stays 4.5; NaN fails the comparison and passes through
        /// unchanged.
        /// </summary>
        public static float Floor(float cost) { return cost < 0f ? 0f : cost; }
    }

    internal static class StaminaCosts
    {
        internal static void Init()
        {
            Harmony harmony = new Harmony("miteren.cyribex.core.staminacosts");
            LedgerTrack.Patch(harmony, "stamina cost floor");
            harmony.PatchAll(typeof(Patches));
        }

        /// <summary>
        /// Takes a ref so the injected IL can pass the local's address and have it clamped in
        /// place.
        /// </summary>
        internal static void FloorUsage(ref float cost) { cost = StaminaCostRules.Floor(cost); }

        /// <summary>
        /// Finds the calls to aggregate, and after each inserts a load of the cost local's address
        /// plus a call to FloorUsage, clamping the aggregated value right after it is computed.
        /// </summary>
        internal static IEnumerable<CodeInstruction> RewriteBlock(
            IEnumerable<CodeInstruction> instructions, MethodInfo aggregate)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo floor = AccessTools.Method(typeof(StaminaCosts), nameof(FloorUsage));
            int[] sites = code.Select((instruction, index) => new { instruction, index })
                .Where(site => site.instruction.Calls(aggregate)).Select(site => site.index).ToArray();
            // Requires exactly two calls, each with an ldloca two instructions earlier, meaning
            // the cost local passed by reference; any other shape throws, so the patch fails
            // rather than rewriting unexpected IL.
            if (sites.Length != 2 || sites.Any(i => i < 2 || (code[i - 2].opcode != OpCodes.Ldloca &&
                code[i - 2].opcode != OpCodes.Ldloca_S)))
                throw new InvalidOperationException("Block stamina changed: expected two aggregated local costs");
            // Inserting from the last site backwards keeps the earlier indices valid.
            foreach (int index in sites.Reverse())
                code.InsertRange(index + 1, new[] {
                    new CodeInstruction(OpCodes.Ldloca, code[index - 2].operand),
                    new CodeInstruction(OpCodes.Call, floor) });
            return code;
        }

        private static class Patches
        {
            [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack)), HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Block(IEnumerable<CodeInstruction> instructions)
            {
                return RewriteBlock(instructions, AccessTools.Method(typeof(SEMan),
                    nameof(SEMan.ModifyBlockStaminaUsage)));
            }

            /// <summary>
            /// Priority.Last makes this prefix run after other prefixes, so it floors the value
            /// they leave.
            /// </summary>
            [HarmonyPatch(typeof(Player), nameof(Player.UseStamina)), HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void Use(ref float v) { FloorUsage(ref v); }
        }
    }
}
