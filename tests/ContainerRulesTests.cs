/*
 * Checks three sets of container rules. ContainerAccessRules decides whether a chest is handed
 * over, refused with a reason, or granted once sequence numbers catch up. ContainerProjectionRules
 * splits a stored item payload into stacks in the world and restores it byte for byte.
 * ContainerCustodyRules reads the recovery page before the original, plans ledger edits only when
 * a record changes, and falls back step by step in LastResort. The helpers Stored and R build the
 * byte payloads and overflow records that the cases feed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class ContainerRulesTests
    {
        [Fact]
        public void HandOverAnswersTheFirstReasonAndGrantsOnlyOnceCaughtUp()
        {
            // Refusal reads its six flags in order and returns the first reason that applies. The
            // first flag false gives NotOwner, then the second false gives Stale. With both set,
            // the third true gives NotAllowed, or InUse when the sixth is also set. The third
            // false gives Loading, or TakeAll when the fourth is false too.
            Assert.Equal(HandOverRefusal.NotOwner, ContainerAccessRules.Refusal(false, false, true, true, true, false));
            Assert.Equal(HandOverRefusal.Stale, ContainerAccessRules.Refusal(true, false, true, true, true, false));
            Assert.Equal(HandOverRefusal.NotAllowed, ContainerAccessRules.Refusal(true, true, true, true, true, false));
            Assert.Equal(HandOverRefusal.InUse, ContainerAccessRules.Refusal(true, true, true, true, true, true));
            Assert.Equal(HandOverRefusal.Loading, ContainerAccessRules.Refusal(true, true, false, true, true, true));
            Assert.Equal(HandOverRefusal.TakeAll, ContainerAccessRules.Refusal(true, true, false, false, true, true));
            // With the fifth flag false as well, the reason is one that is not sent.
            Assert.False(ContainerAccessRules.SendsRefusal(ContainerAccessRules.Refusal(true, true, false, false, false, true)));
            // Sequence numbers are 16-bit and wrap, so 1 counts as caught up to 65535 but 65535
            // does not count as caught up to 1. The grant also waits for the fourth value to reach
            // the fifth and needs the first flag.
            Assert.True(ContainerAccessRules.GrantReady(true, 1, 65535, 5, 5));
            Assert.False(ContainerAccessRules.GrantReady(true, 65535, 1, 5, 5));
            Assert.False(ContainerAccessRules.GrantReady(true, 3, 3, 4, 5));
            Assert.False(ContainerAccessRules.GrantReady(false, 3, 3, 5, 5));
            // A reply matches only when both id pairs agree, and a code one past TakeAll is
            // refused.
            Assert.True(ContainerAccessRules.MatchesReply(9, 2, 9, 2, (int)HandOverRefusal.TakeAll));
            Assert.False(ContainerAccessRules.MatchesReply(9, 2, 8, 2, 0));
            Assert.False(ContainerAccessRules.MatchesReply(9, 2, 9, 3, 0));
            Assert.False(ContainerAccessRules.MatchesReply(9, 2, 9, 2, (int)HandOverRefusal.TakeAll + 1));
        }

        [Fact]
        public void InUseAndStaleOpenFlagsDependOnWhoOwnsTheChest()
        {
            // In these cases the first flag alone marks the chest in use. Otherwise the second
            // flag set rules it out, and the third flag decides.
            Assert.True(ContainerAccessRules.InUse(true, true, false, false));
            Assert.False(ContainerAccessRules.InUse(false, true, true, true));
            Assert.True(ContainerAccessRules.InUse(false, false, true, true));
            Assert.False(ContainerAccessRules.InUse(false, false, false, true));
            Assert.True(ContainerAccessRules.StaleLocal(true, true, false, false));
            Assert.False(ContainerAccessRules.StaleLocal(true, true, false, true));
            Assert.True(ContainerAccessRules.StaleOpen(true, false, true));
            Assert.True(ContainerAccessRules.RefuseNative(true, false));
            Assert.True(ContainerAccessRules.MayClaim(false, false, false, true));
            // A TakeAll grant lasts from the start time up to, but not including, start plus
            // TakeAllWindow. So 11.9 after a start of 10 passes, a time before the start fails,
            // and a start of 0 gives no grant.
            Assert.False(ContainerAccessRules.TakeAllGranted(0, 1));
            Assert.True(ContainerAccessRules.TakeAllGranted(10, 11.9f));
            Assert.False(ContainerAccessRules.TakeAllGranted(10, 10 + ContainerAccessRules.TakeAllWindow));
            Assert.False(ContainerAccessRules.TakeAllGranted(10, 9));
            Assert.True(ContainerAccessRules.OnlyOpenFlagChanged(3, 3, 4));
            Assert.False(ContainerAccessRules.LoadBeforeUse(true, false, true, true));
            Assert.True(ContainerAccessRules.LoadBeforeUse(true, false, true, false));
        }

        /// <summary>
        /// Builds a stored payload of one item: the version, a ushort item count of 1, eight fixed
        /// bytes of which x and y set two, the stack count, the prefab id and a closing zero byte.
        /// The version takes four bytes, since the tests read the item count as a ushort at offset
        /// 4.
        /// </summary>
        static byte[] Stored(int count, int prefab, byte x = 0, byte y = 0)
        {
            var bytes = new List<byte>();
            bytes.AddRange(BitConverter.GetBytes(ContainerProjectionRules.ItemVersion));
            bytes.AddRange(BitConverter.GetBytes((ushort)1));
            bytes.AddRange(new byte[] { 1, 2, 3, 4, x, y, 0, 0x48 });
            bytes.AddRange(BitConverter.GetBytes((ushort)count));
            bytes.AddRange(BitConverter.GetBytes(prefab));
            bytes.Add(0);
            return bytes.ToArray();
        }

        [Fact]
        public void ChestProjectionSplitsStacksIntoTheWorldAndRestoresTheSameBytes()
        {
            byte[] stored = Stored(25, 77);
            // With stacks of 10, the 25 items project as three stacks (10, 10 and 5), so the count
            // at offset 4 becomes 3. Restoring with the same stack size gives back the exact
            // stored bytes and leaves the field empty.
            var saved = ContainerProjectionRules.Project(stored, null, 2, p => ContainerProjectionRules.Kind.Plain(10));
            Assert.Equal(3, BitConverter.ToUInt16(saved.Items, 4));
            var restored = ContainerProjectionRules.Restore(saved.Items, saved.Field, p => 10, true, 2);
            Assert.True(restored.Exact);
            Assert.Equal(stored, restored.Items);
            Assert.Empty(restored.Field);

            // Nothing is projected when the items fit in one stack, when the prefab kind is
            // unknown, or when the payload is cut short.
            Assert.Null(ContainerProjectionRules.Project(Stored(5, 77), null, 2, p => ContainerProjectionRules.Kind.Plain(10)));
            Assert.Null(ContainerProjectionRules.Project(stored, null, 2, p => ContainerProjectionRules.Kind.Unknown));
            Assert.Null(ContainerProjectionRules.Project(stored.Take(stored.Length - 3).ToArray(), null, 2, p => ContainerProjectionRules.Kind.Plain(10)));

            // An Ours kind keeps every item out of the item list (count 0), yet Restore still
            // rebuilds the stored bytes.
            var held = ContainerProjectionRules.Project(stored, null, 2, p => ContainerProjectionRules.Kind.Ours);
            Assert.Equal(0, BitConverter.ToUInt16(held.Items, 4));
            var back = ContainerProjectionRules.Restore(held.Items, held.Field, p => 10, true, 2);
            Assert.Equal(stored, back.Items);

            // Both hashes agree for the same name, and FromText gives null for text that is not
            // base64.
            Assert.Equal(ContainerProjectionRules.StableHash("MW_A"), RuntimePrefabRules.Hash("MW_A"));
            Assert.Null(ContainerProjectionRules.FromText("not base64!"));
            Assert.Equal(new byte[] { 1, 2 }, ContainerProjectionRules.FromText("AQI="));
        }

        /// <summary>
        /// Builds an overflow record of one item with a single data byte.
        /// </summary>
        static OverflowRules.Record R(string id, byte data) => new OverflowRules.Record { Id = id, Count = 1, Maximum = 1, Data = new[] { data } };

        [Fact]
        public void CustodyReadsRecoveryFirstAndPlansEditsOnlyWhenSomethingChanges()
        {
            var ledger = new OverflowLedgerRules();
            ledger.Replace(ContainerCustodyRules.Owner, ContainerCustodyRules.Source, new[] { R("a", 1), R("b", 2) });
            var store = new Dictionary<string, byte[]> { [ContainerCustodyRules.OriginalKey] = new byte[] { 1, 2, 3 } };
            Func<string, byte[]> get = k => store.TryGetValue(k, out var v) ? v : null;
            // With only the original page stored, PageKey points at it, the page is refused, and
            // nothing is held.
            Assert.Equal(ContainerCustodyRules.OriginalKey, ContainerCustodyRules.PageKey(get));
            Assert.True(ContainerCustodyRules.Refuses(get));
            Assert.Empty(ContainerCustodyRules.Held(get, null));
            // Once a recovery page exists, it is read first.
            store[ContainerCustodyRules.RecoveryKey] = ledger.Encode();
            Assert.Equal(ContainerCustodyRules.RecoveryKey, ContainerCustodyRules.PageKey(get));
            Assert.Equal(new[] { "a", "b" }, ContainerCustodyRules.Held(get, null).Select(r => r.Id));
            // With 4 as the extra argument, the same page yields nothing and is refused.
            Assert.Empty(ContainerCustodyRules.Held(get, null, 4));
            Assert.True(ContainerCustodyRules.Refuses(get, 4));

            // When no record is selected, the plan is Nothing with no edit, even though the
            // rewriter would change the data.
            Assert.Equal(ContainerCustodyRules.EditStatus.Nothing, ContainerCustodyRules.Plan(get, null, r => false, r => new byte[] { 1, 1 }, 0, out var edit));
            Assert.Null(edit);
            // Record a is removed. The selector throws on b, yet the plan goes on and rewrites b
            // with the rewriter's byte, so the written page decodes to b alone holding 7.
            Assert.Equal(ContainerCustodyRules.EditStatus.Changed, ContainerCustodyRules.Plan(get, null, r => r.Id == "a" ? true : throw new Exception(), r => new byte[] { 7 }, 0, out edit));
            Assert.Equal(ContainerCustodyRules.RecoveryKey, edit.Key);
            Assert.Equal("a", edit.Removed.Single().Id);
            Assert.Equal(1, edit.Rewritten);
            Assert.True(OverflowLedgerRules.TryDecode(edit.Page, out var written));
            Assert.Equal(7, written.Get(ContainerCustodyRules.Owner, ContainerCustodyRules.Source).Single().Data[0]);
            // A recovery page that does not decode makes the plan Refused.
            store[ContainerCustodyRules.RecoveryKey] = new byte[] { 9 };
            Assert.Equal(ContainerCustodyRules.EditStatus.Refused, ContainerCustodyRules.Plan(get, null, r => true, null, 0, out _));
        }

        [Fact]
        public void CustodyGuardsEditorsCustodiansNativeLimitsAndTheLastResort()
        {
            Assert.True(ContainerCustodyRules.MayEdit(true, true, false, true));
            Assert.True(ContainerCustodyRules.MayEdit(false, false, true, false));
            Assert.False(ContainerCustodyRules.MayEdit(false, false, true, true));
            Assert.False(ContainerCustodyRules.MayEdit(false, true, true, false));
            Assert.False(ContainerCustodyRules.HasCustodian(true, false, false, 0, 0));
            // With the third flag false, a custodian needs the fourth value to reach the fifth.
            Assert.True(ContainerCustodyRules.HasCustodian(true, true, true, 1, 2));
            Assert.False(ContainerCustodyRules.HasCustodian(true, true, false, 1, 2));
            Assert.True(ContainerCustodyRules.HasCustodian(true, true, false, 2, 2));
            // Ids 1 and 65535 are accepted, while a 0, or 65536 copies of 1, throw.
            ContainerCustodyRules.ValidateNative(new[] { 1, 65535 });
            Assert.Throws<InvalidOperationException>(() => ContainerCustodyRules.ValidateNative(new[] { 0 }));
            Assert.Throws<InvalidOperationException>(() => ContainerCustodyRules.ValidateNative(Enumerable.Repeat(1, 65536)));
            // MayHold accepts 9 bytes when the first argument is null, but refuses them against 8
            // held bytes.
            Assert.True(ContainerCustodyRules.MayHold(null, new byte[9]));
            Assert.False(ContainerCustodyRules.MayHold(new byte[8], new byte[9]));
            // Archived splits the stored text on newlines and keeps the empty piece after the last
            // one.
            Assert.Equal(new[] { "a", "" }, ContainerCustodyRules.Archived(k => Encoding.UTF8.GetBytes("a\n")));

            var log = new List<string>();
            // When the first step fails, LastResort runs the rollback and ignores the rollback's
            // own exception. It skips a first fallback that gives an empty array and takes the
            // second. The warning with the first failure's message comes after the rollback.
            byte[] got = ContainerCustodyRules.LastResort(() => throw new Exception("f"), () => { log.Add("rollback"); throw new Exception(); },
                () => new byte[0], () => new byte[] { 4 }, e => log.Add("warn " + e.Message));
            Assert.Equal(new byte[] { 4 }, got);
            Assert.Equal(new[] { "rollback", "warn f" }, log);
            // A non-empty first fallback wins, and when every step fails the result is an empty
            // array rather than an exception.
            Assert.Equal(new byte[] { 5 }, ContainerCustodyRules.LastResort(() => throw new Exception(), () => { }, () => new byte[] { 5 }, () => new byte[] { 4 }, e => { }));
            Assert.Empty(ContainerCustodyRules.LastResort(() => throw new Exception(), () => { }, () => throw new Exception(), () => throw new Exception(), e => { }));
        }
    }
}
