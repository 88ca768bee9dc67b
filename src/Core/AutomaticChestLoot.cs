/*
 * Tracks which chests are being filled by addLoot so IsWriting can tell those ZDO writes apart;
 * Run pushes the chest and pops it in finally, so nested runs unwind in order.
 */
using System;
using System.Collections.Generic;
namespace CyriBex.Core
{
    /// <summary>Marks Valheim's private loot writer: its ZDO changes are not player edits.</summary>
    public static class AutomaticChestLoot
    {
        private static readonly List<ZDO> Active = new List<ZDO>();
        public static bool IsWriting(ZDO chest)
        {
            foreach (ZDO active in Active) if (ReferenceEquals(active, chest)) return true;
            return false;
        }
        public static void Run(ZDO chest, Action addLoot)
        {
            Active.Add(chest);
            try { addLoot(); } finally { Active.RemoveAt(Active.Count - 1); }
        }
    }
}
