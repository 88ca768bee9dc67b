/*
 * Registers a reader with WorldSaveReceipts that turns a long stored on a world object into a
 * delivery. It then checks that a query for that delivery is confirmed only after a world save
 * finishes.
 */
using System.Collections.Generic;
using System.Linq;
using CyriBex.Core;
using UnityEngine;
using Xunit;

namespace CyriBex.Tests
{
    /// <summary>Job 20, grave commit confirmation: receipts carried on world objects are confirmed only by a finished world save.</summary>
    public class JobsGraveCommitTests
    {
        private static readonly int Receipt = "jobs.gravecommit.receipt".GetStableHashCode();
        private static readonly List<string> Confirmed = new List<string>();
        /// <summary>
        /// Guards the registration so that repeated runs in one process add the reader only once.
        /// </summary>
        private static bool _registered;

        /// <summary>A sibling carrying receipts on an object of its own, read back from the saved values.</summary>
        private static void SiblingReader()
        {
            if (_registered) return;
            _registered = true;
            // Saved maps each stored long under the receipt key to a delivery owned by the local
            // player, whose source is the prefix plus the value; 41 gives "jobs.gravecommit:41".
            WorldSaveReceipts.Register(new WorldSaveReceipts.Reader
            {
                Prefix = "jobs.gravecommit:",
                Eligible = zdo => zdo.GetLong(Receipt, 0L) != 0L,
                Saved = (ints, longs, bytes) => longs.Where(p => p.Key == Receipt).Select(p => new GraveCommitRules.Delivery
                    { Owner = Player.m_localPlayer.GetPlayerID(), Source = "jobs.gravecommit:" + p.Value, Tokens = new[] { "stone" } }).ToArray(),
                Loaded = zdo => new GraveCommitRules.Delivery[0],
                Confirm = (world, owner, source, tokens) => Confirmed.Add(owner + " " + source + " " + string.Join(",", tokens)),
            });
        }

        [Fact]
        public void ReceiptsOnWorldObjectsAreConfirmedOnlyAfterTheWorldSaveFinishes()
        {
            Player player = Play.World();
            SiblingReader();
            Confirmed.Clear();
            ZDO marker = ZDOMan.instance.CreateNewZDO(player.transform.position, "jobs.gravecommit".GetStableHashCode());
            marker.Persistent = true;
            marker.Set(Receipt, 41L);
            string expected = player.GetPlayerID() + " jobs.gravecommit:41 stone";
            try
            {
                WorldSaveReceipts.Query(player.GetPlayerID(), "jobs.gravecommit:41", new[] { "stone" });
                Play.Frames(5);
                // Five frames after the query, with no save yet, nothing has been confirmed.
                Assert.Empty(Confirmed);
                ZNet.instance.SaveWorld(true);
                Play.Frames(2);
                // After the save and two frames, exactly one confirmation arrives, naming owner,
                // source and token.
                Assert.Equal(new[] { expected }, Confirmed);
            }
            finally { ZDOMan.instance.DestroyZDO(marker); }
        }
    }
}
