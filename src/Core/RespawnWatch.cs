/*
 * RespawnWatch.cs — while the game waits to respawn the player, logs at the
 * report times what the wait is stuck on.
 */

using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CyriBex.Core
{
    /// <summary>
    /// A Harmony postfix runs Tick after each Game.UpdateRespawn. Tick measures in real time how
    /// long the respawn has been requested. When RespawnWaitRules.Due says a report is due, it
    /// inspects the objects of the player's zone and logs a line naming what the wait is stuck on.
    /// </summary>
    internal static class RespawnWatch
    {
        /// <summary>
        /// The number of reports made in the current wait. Together with _since it drives the Due
        /// schedule.
        /// </summary>
        private static int _made;
        /// <summary>
        /// Real time at which the current wait began, or -1 while no respawn is requested.
        /// </summary>
        private static double _since = -1d;
        /// <summary>
        /// A reused buffer for zone objects. It is emptied after each use and by the Ledger reset.
        /// </summary>
        private static readonly List<ZDO> Objects = new List<ZDO>();

        internal static void Init()
        {
            var harmony = new Harmony("miteren.cyribex.core.respawnwatch");
            harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(harmony, "respawn watch");
            // The action registered with Ledger puts the watch back into the not-waiting state and
            // empties the buffer.
            Ledger.Add("respawn watch state", () =>
            {
                _since = -1d;
                _made = 0;
                Objects.Clear();
            });
        }

        private static void Tick(Game game)
        {
            // Once no respawn is requested, the state resets, so the next wait starts again from
            // the first report time.
            if (!game.m_requestRespawn)
            {
                _since = -1d;
                _made = 0;
                return;
            }
            float now = Time.realtimeSinceStartup;
            // The first tick of a wait only records its start time. Elapsed time is measured from
            // this point.
            if (_since < 0d)
            {
                _since = now;
                _made = 0;
                return;
            }
            if (!RespawnWaitRules.Due(now - _since, _made)) return;
            // The count goes up before the engine instances are checked. A report skipped because
            // one of them is null still uses up its slot in the schedule.
            _made++;

            ZNet net = ZNet.instance;
            ZoneSystem zones = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            ZDOMan zdos = ZDOMan.instance;
            if (net == null || zones == null || scene == null || zdos == null) return;

            Vector2s zone = ZoneSystem.GetZone(net.GetReferencePosition());
            var notCreated = new List<string>();
            Objects.Clear();
            // Collects the objects stored for the zone that contains the reference position.
            zdos.FindSectorObjects(zone, new SimulationDistance(1, 0, false), Objects, null);
            foreach (ZDO zdo in Objects)
            {
                int prefabHash = zdo.GetPrefab();
                GameObject prefab = prefabHash == 0 ? null : scene.GetPrefab(prefabHash);
                // An object counts as not created when its prefab hash resolves to a prefab but
                // the scene has no instance for it. Objects with hash 0 or an unknown prefab count
                // only toward the total.
                if (prefab != null && scene.FindInstance(zdo) == null)
                    notCreated.Add(prefab.name);
            }
            int objects = Objects.Count;
            // The buffer is emptied right away so it does not keep object references between
            // reports.
            Objects.Clear();

            Vector3 start;
            // GetLocationIcon's result is reported as whether the start location is known. The
            // position it returns is not used.
            MwLog.Warn(RespawnWaitRules.Line(now - _since,
                ZNet.GetConnectionStatus() == ZNet.ConnectionStatus.Connected,
                zones.GetLocationIcon(game.m_StartLocation, out start),
                zones.IsZoneLoaded(zone),
                objects, notCreated));
        }

        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Game), "UpdateRespawn")]
            private static void Waiting(Game __instance)
            {
                // Any exception is caught here, so a failing check does not escape into
                // UpdateRespawn. It is logged through WarnOnce under a fixed key.
                try
                {
                    Tick(__instance);
                }
                catch (Exception e)
                {
                    MwLog.WarnOnce("RespawnWatch", "Respawn wait check failed: " + e.Message);
                }
            }
        }
    }
}
