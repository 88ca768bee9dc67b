/*
 * RoutedRpcGuard.cs — on the server, drops routed messages of guarded
 * methods whose claimed sender is not the connection they arrived on.
 * Retired methods are dropped everywhere.
 */

using System;
using System.Collections.Generic;
using HarmonyLib;

namespace CyriBex.Core
{
    /// <summary>
    /// A prefix on ZRoutedRpc.RPC_RoutedRPC inspects every incoming routed package before it is
    /// handled. Packages for retired method hashes are refused on every peer. On the server, a
    /// package for a guarded method passes only when its claimed sender equals the peer id of the
    /// connection it arrived on.
    /// </summary>
    public static class RoutedRpcGuard
    {
        /// <summary>
        /// The initial names are kept so the Ledger reset can rebuild Guarded. Methods are matched
        /// by stable hash, not by text.
        /// </summary>
        private static readonly string[] Defaults;
        private static readonly HashSet<int> Retired;
        private static readonly HashSet<int> Guarded;

        static RoutedRpcGuard()
        {
            Defaults = new[]
            {
                "CyriBex_ForeignConfig",
                "MW_OverflowLocate_v1",
                "MW_OverflowLocated_v1",
                "MW_Skills_FoughtBoss",
                "MW_Skills_FoughtBoss.Result",
                "MW_Skills_Mastery.v1",
                "CyriBex.World.Weather",
                "CyriBex.World.Season",
            };
            // Retired is separate from Guarded. Neither Register nor the reset changes it.
            Retired = new HashSet<int> { "MW_Crafting_StationSwitch.1".GetStableHashCode() };
            Guarded = new HashSet<int>();
            Register(Defaults);
        }

        /// <summary>
        /// Each name is stored as its hash, and duplicates are ignored. A null or empty name
        /// throws, but names before it in the array have already been added.
        /// </summary>
        public static void Register(params string[] methods)
        {
            foreach (string method in methods)
            {
                if (string.IsNullOrEmpty(method))
                    throw new ArgumentException("A routed method name is required", "methods");
                Guarded.Add(method.GetStableHashCode());
            }
        }

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.routedguard");
            LedgerTrack.Patch(harmony, "routed sender guard");
            harmony.PatchAll(typeof(Patches));
            Ledger.Add("routed sender guard state", () =>
            {
                // The reset drops every name added later through Register and leaves only the
                // defaults.
                Guarded.Clear();
                Register(Defaults);
            });
        }

        private static class Patches
        {
            /// <summary>
            /// Priority.First makes this prefix run ahead of other prefixes. If __runOriginal is
            /// already false, an earlier prefix has skipped the call, and it stays skipped.
            /// </summary>
            [HarmonyPatch(typeof(ZRoutedRpc), "RPC_RoutedRPC")]
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool RoutedPre(ZRoutedRpc __instance, ZRpc rpc, ZPackage pkg, bool __runOriginal = true)
            {
                if (!__runOriginal) return false;
                int method;
                long claimed;
                // This check comes before the server test, so retired packages are dropped on
                // clients too. A package too short to peek is not treated as retired.
                if (RoutedSender.TryPeek(pkg, Retired, out method, out claimed)) return false;
                if (!__instance.m_server) return true;
                // A package that cannot be peeked, or whose method is not guarded, passes
                // unchanged.
                if (!RoutedSender.TryPeek(pkg, Guarded, out method, out claimed)) return true;
                // With guarded set to true, the arrival peer must be nonzero and equal to the
                // claimed sender. A connection that matches no known peer yields 0, so its
                // packages are dropped.
                if (RoutedSenderRules.Authentic(true, claimed, RoutedSender.ArrivalPeer(__instance, rpc)))
                    return true;
                MwLog.Debug("routed packet dropped: its sender is not the connection it arrived on");
                return false;
            }
        }
    }
}
