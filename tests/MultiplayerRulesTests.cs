/*
 * Specifies the multiplayer admission rules with xUnit facts. These cover version and content
 * checks on join, the reading of refusal text and six-character refusal codes, and the module
 * tables that client and server compare. They also cover the login gate that holds, admits late or
 * refuses peers, wire frames, version claims, package fragment caps and routed-sender checks.
 * Tables built by ModuleSetRules.Encode feed Mismatch, Refusal, the gate and the greeting frame.
 * VersionClaims and LoginGate keep per-peer state, so their facts depend on call order, such as
 * Issue before Signal, or a refusal that still holds for later calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CyriBex.Core;
using Xunit;

namespace CyriBex.Tests
{
    public class MultiplayerRulesTests
    {
        /// <summary>
        /// Shorthand for the key/value pairs fed to ModuleSetRules.Encode.
        /// </summary>
        static KeyValuePair<string, string> E(string k, string v) => new KeyValuePair<string, string>(k, v);

        [Fact]
        public void JoinAllowsOnlyTheSameVersionWithMatchingContent()
        {
            // The first argument is the required version and the second the one found. Both null
            // means neither side requires anything, so the join is allowed.
            Assert.Equal(JoinRules.Verdict.Allowed, JoinRules.Join(null, null));
            Assert.Equal(JoinRules.Verdict.Missing, JoinRules.Join("1.0.1", null));
            // A missing component sorts below zero, so 1.0 counts as older than 1.0.0, and 1.2 is
            // newer than 1.0.1.
            Assert.Equal(JoinRules.Verdict.Older, JoinRules.Join("1.0.0", "1.0"));
            Assert.Equal(JoinRules.Verdict.Newer, JoinRules.Join("1.0.1", "1.2"));
            // Versions that differ only in spelling, such as 1.02 and 1.2, or a version that
            // cannot be read, such as "dev", give Mismatch rather than an order. Equal versions
            // with differing content are a mismatch too.
            Assert.Equal(JoinRules.Verdict.Mismatch, JoinRules.Join("1.02", "1.2"));
            Assert.Equal(JoinRules.Verdict.Mismatch, JoinRules.Join("1.0.1", "dev"));
            Assert.Equal(JoinRules.Verdict.Mismatch, JoinRules.Join("1.0.1", "1.0.1", contentMatches: false));
            Assert.True(JoinRules.Refused(JoinRules.Verdict.Missing));
            // Without a server answer the state is Unknown. An answer with no version gives None,
            // and a different version gives Differs, shown as the server version followed by the
            // local one.
            Assert.Equal(JoinRules.ServerState.Unknown, JoinRules.State(false, null, "1"));
            Assert.Equal(JoinRules.ServerState.None, JoinRules.State(true, null, "1"));
            Assert.Equal(JoinRules.ServerState.Differs, JoinRules.State(true, "2", "1"));
            Assert.Equal("2 · yours is 1", JoinRules.VersionLine(JoinRules.ServerState.Differs, "2", "1"));
            // Only entering the world closes a shown refusal, not the moment it is shown.
            Assert.False(JoinRules.ClosesRefusal(JoinRules.Moment.RefusalShown));
            Assert.True(JoinRules.ClosesRefusal(JoinRules.Moment.WorldEntered));
        }

        [Fact]
        public void RefusalTextIsRecognisedClassifiedAndSplitIntoReasons()
        {
            // The same mismatch line appears twice, with CRLF and LF endings, among unrelated
            // lines. This checks that line endings are handled and that repeated reasons collapse
            // to one.
            string text = "Disconnected\r\nCyriBex version mismatch: requires exactly version 1.0.1. You have version 1.0.0.\r\n"
                + "CyriBex version mismatch: requires exactly version 1.0.1. You have version 1.0.0.\nOther line";
            // Server 1.0.1 against a local 1.0.0 reads as Older. TryVersions returns the required
            // version first.
            Assert.Equal(JoinRules.Verdict.Older, JoinRules.FromText(text));
            Assert.True(JoinRules.TryVersions(text, out string server, out string yours));
            Assert.Equal(("1.0.1", "1.0.0"), (server, yours));
            Assert.Single(JoinRules.Reasons(text));
            Assert.Equal(JoinRules.Verdict.Missing, JoinRules.FromText("CyriBex is not installed on this client"));
            // A refusal text naming equal versions, or a version that cannot be read, is classed
            // as Mismatch.
            Assert.Equal(JoinRules.Verdict.Mismatch, JoinRules.FromText("requires exactly version 1.0. You have version 1.0"));
            Assert.Equal(JoinRules.Verdict.Mismatch, JoinRules.FromText("requires exactly version v1. You have version 2"));
            Assert.False(JoinRules.IsCyriBexRefusal("Connection failed"));
            // Recognition depends on the exact casing, so the lowercase form does not count.
            Assert.False(JoinRules.IsCyriBexRefusal("cyribex is NOT INSTALLED"));
            Assert.True(JoinRules.IsCyriBexRefusal("CyriBex content mismatch: a"));
            // Whitespace-only text is not shown as plain text.
            Assert.False(JoinRules.ShowsPlain(true, "  "));
        }

        [Fact]
        public void RefusalCodesPackFourBytesAndAreReadBackOnlyWhenWhole()
        {
            // Only the first four bytes count, and the fifth is ignored. Six characters hold 30
            // bits, so the top two bits are dropped: 0xC0 in the last byte still gives all "A".
            // The value 1 sets the first character to "B", and all ones give all "9".
            Assert.Equal("BAAAAA", RefusalMarkRules.FromBytes(new byte[] { 1, 0, 0, 0, 9 }));
            Assert.Equal("AAAAAA", RefusalMarkRules.FromBytes(new byte[] { 0, 0, 0, 0xC0 }));
            Assert.Equal("999999", RefusalMarkRules.FromBytes(new byte[] { 255, 255, 255, 255 }));
            // Fewer than four bytes give null rather than a partial code.
            Assert.Null(RefusalMarkRules.FromBytes(new byte[3]));
            // Digits outside the code alphabet and lowercase letters make a code invalid.
            Assert.False(RefusalMarkRules.Valid("BAAAA1"));
            Assert.False(RefusalMarkRules.Valid("baaaaa"));
            // A code is added on a new line only once. Text that already has a code keeps it, and
            // null text gives an empty string.
            string once = RefusalMarkRules.Append("Refused", "BCDEFG");
            Assert.Equal("Refused\nCode: BCDEFG", once);
            Assert.Equal(once, RefusalMarkRules.Append(once, "HJKLMN"));
            Assert.Equal("", RefusalMarkRules.Append(null, "bad"));
            // Read takes only a token of exactly six characters. "BCDEFGX" is too long and is
            // skipped, so the later HJKLMN is found. A lone over-long token gives null.
            Assert.Equal("HJKLMN", RefusalMarkRules.Read("Code: BCDEFGX Code: HJKLMN more"));
            Assert.Null(RefusalMarkRules.Read("Code: BCDEFGH"));
            Assert.True(JoinRules.TryMark("x\nCode: BCDEFG", out string mark));
            Assert.Equal("BCDEFG", mark);
        }

        [Fact]
        public void ModuleTablesEncodeSortedAndCompareOnlySharedOrNonProtocolKeys()
        {
            // Entries are sorted by key under a first line of "1". A value may contain '=', and an
            // empty set keeps only that line.
            string table = ModuleSetRules.Encode(new[] { E("b", "2"), E("a", "x=1") });
            Assert.Equal("1\na=x=1\nb=2", table);
            Assert.Equal("1\n", ModuleSetRules.Encode(new KeyValuePair<string, string>[0]));
            // Uppercase keys, duplicate keys, values with spaces and an oversized table, about 200
            // entries of over 100 characters each, are rejected.
            Assert.Throws<ArgumentException>(() => ModuleSetRules.Encode(new[] { E("A", "1") }));
            Assert.Throws<ArgumentException>(() => ModuleSetRules.Encode(new[] { E("a", "1"), E("a", "1") }));
            Assert.Throws<ArgumentException>(() => ModuleSetRules.Encode(new[] { E("a", "1 2") }));
            Assert.Throws<ArgumentException>(() => ModuleSetRules.Encode(Enumerable.Range(0, 200).Select(i => E("k" + i, new string('v', 100)))));

            // The server's installed-module key appears only on the server. It is left out of the
            // comparison, so the verdict lists a (different value) and d (client only) but not c
            // or the installed key.
            string server = ModuleSetRules.Encode(new[] { E("a", "1"), E("c", "3"), E(ModuleSetRules.InstalledKey("x"), "1") });
            string client = ModuleSetRules.Encode(new[] { E("a", "2"), E("c", "3"), E("d", "4") });
            string verdict = ModuleSetRules.Mismatch(server, client);
            Assert.StartsWith("CyriBex content mismatch: a, d.", verdict);
            // A content mismatch maps to refusal code 4.
            Assert.Equal(4, ModuleSetRules.RefusalCode(verdict));
            // The optional predicate excludes keys from the comparison, and once a and d are
            // excluded nothing differs.
            Assert.Null(ModuleSetRules.Mismatch(server, client, k => k == "a" || k == "d"));
            // A client table with a duplicate key or an empty key is reported as invalid instead
            // of being compared.
            Assert.Contains("invalid module table", ModuleSetRules.Mismatch(server, "1\na=1\na=1"));
            Assert.Contains("invalid module table", ModuleSetRules.Mismatch(server, "1\n=1"));
            // A set first flag gives no refusal. An existing reason is returned unchanged. A
            // missing client table gives MissingTableMessage only when the last flag is set.
            Assert.Null(ModuleSetRules.Refusal(true, null, null, null, true));
            Assert.Equal("old", ModuleSetRules.Refusal(false, client, server, "old", true));
            Assert.Equal(ModuleSetRules.MissingTableMessage, ModuleSetRules.Refusal(false, null, server, null, true));
            Assert.Null(ModuleSetRules.Refusal(false, null, server, null, false));

            // Presence is read from the server's installed key for the module. A table that cannot
            // be read gives Unknown, not Absent. "x/installed" is not treated as the name x, and a
            // plain server reports every module as Absent.
            Assert.Equal(ModulePresence.Present, ModuleSetRules.ServerModule(ServerPresence.CyriBex, server, "x"));
            Assert.Equal(ModulePresence.Absent, ModuleSetRules.ServerModule(ServerPresence.CyriBex, server, "y"));
            Assert.Equal(ModulePresence.Unknown, ModuleSetRules.ServerModule(ServerPresence.CyriBex, "garbage", "x"));
            Assert.Equal(ModulePresence.Absent, ModuleSetRules.ServerModule(ServerPresence.CyriBex, server, "x/installed"));
            Assert.Equal(ModulePresence.Absent, ModuleSetRules.ServerModule(ServerPresence.Plain, server, "x"));
            var entries = new Dictionary<string, string>();
            // Only lowercase names without '/' are added. The key format is
            // protocol/<name>/installed.
            ModuleSetRules.AddInstalled(entries, new[] { "farming", "Bad", "a/b" });
            Assert.Equal(new[] { "protocol/farming/installed" }, entries.Keys);
        }

        [Fact]
        public void LoginGateRefusesHoldsAndMapsCodesToPremadeText()
        {
            // A refusal reason wins. Without one, a peer that is not ready waits while the elapsed
            // time is below the limit, and reaching the limit, 10 of 10, gives Late. With the
            // second flag set the peer is admitted even at 50.
            Assert.Equal(ModuleSetRules.Admission.Refuse, ModuleSetRules.ServerAdmission(true, false, "no", 0, 10));
            Assert.Equal(ModuleSetRules.Admission.Defer, ModuleSetRules.ServerAdmission(true, false, null, 5, 10));
            Assert.Equal(ModuleSetRules.Admission.Late, ModuleSetRules.ServerAdmission(true, false, null, 10, 10));
            Assert.Equal(ModuleSetRules.Admission.Admit, ModuleSetRules.ServerAdmission(true, true, null, 50, 10));
            // Each premade message maps back to its own code, and null text maps to 5. Codes
            // outside the known range, such as 0 and 99, share one fallback message.
            Assert.Equal(2, ModuleSetRules.RefusalCode(ModuleSetRules.MissingTableMessage));
            Assert.Equal(6, ModuleSetRules.RefusalCode(ModuleSetRules.StillStartingMessage));
            Assert.Equal(5, ModuleSetRules.RefusalCode(null));
            Assert.Equal(1, ModuleSetRules.RefusalCode(ModuleSetRules.RefusalMessage(1)));
            Assert.Equal(3, ModuleSetRules.RefusalCode(ModuleSetRules.RefusalMessage(3)));
            Assert.Equal(ModuleSetRules.RefusalMessage(99), ModuleSetRules.RefusalMessage(0));
            // Without the flag the reason is NotInstalledMessage. Otherwise blank entries are
            // dropped and the distinct reasons are joined with spaces in their first-seen order.
            Assert.Equal(ModuleSetRules.NotInstalledMessage, ModuleSetRules.HoldRefusal(false, null));
            Assert.Equal("v1 v2", ModuleSetRules.HoldRefusal(true, new[] { "v1", " ", "v2", "v1" }));
            Assert.Null(ModuleSetRules.VersionRefusal(false, new[] { "v1" }));
            // A missing client table is refused early unless the server is still starting, and
            // identical tables pass.
            Assert.Equal(ModuleSetRules.MissingTableMessage, ModuleSetRules.EarlyRefusal(true, null, false, null, "1\n", null));
            Assert.Null(ModuleSetRules.EarlyRefusal(true, null, false, null, "1\n", null, serverStarting: true));
            Assert.Null(ModuleSetRules.EarlyRefusal(true, null, true, "1\na=1", "1\na=1", null));
            // A reason already given for the client is returned as it stands, before the tables
            // are compared.
            Assert.Equal("v", ModuleSetRules.ClientRefusal("v", false, "1\na=1", "1\na=2", null, null));
            // The last flag gives the still-starting text. Without it the build-failed text is
            // used, and the second flag clears the refusal altogether.
            Assert.Equal(ModuleSetRules.StillStartingMessage, ModuleSetRules.BypassedLoginRefusal(true, false, false, false, false, false, true));
            Assert.Equal(ModuleSetRules.ServerBuildFailedMessage, ModuleSetRules.BypassedLoginRefusal(true, false, false, false, false, false));
            Assert.Null(ModuleSetRules.BypassedLoginRefusal(true, true, false, false, false, false));
            // Outer whitespace is trimmed, the tab becomes a space, and angle brackets become
            // full-width look-alikes so the reason cannot open a rich-text tag. The length is
            // capped at ReasonLimit.
            Assert.Equal("x ＜b＞", ModuleSetRules.BoundReason(" x\t<b> "));
            Assert.Equal(ModuleSetRules.ReasonLimit, ModuleSetRules.BoundReason(new string('a', 600)).Length);
            // A reason is skipped only when it already exists as a whole line. "abc" merely
            // contains "ab", so "ab" is appended.
            Assert.Equal("a\nab", ModuleSetRules.AppendReason("a\nab", "ab"));
            Assert.Equal("abc\nab", ModuleSetRules.AppendReason("abc", "ab"));
        }

        [Fact]
        public void ServerTableWaitsForDeclaredModulesAndClientDeadlineIsSetOnce()
        {
            var ready = new List<string> { "a" };
            // The server table is complete only when every declared module is ready, so an empty
            // declaration is complete at once.
            Assert.False(ModuleSetRules.ServerTableComplete(new[] { "b", "a" }, ready));
            Assert.True(ModuleSetRules.ServerTableComplete(new string[0], ready));
            Assert.Null(ModuleSetRules.ServerTable(false, "t"));
            // The table is held back while the stored and the new table differ.
            Assert.True(ModuleSetRules.WithholdTable("old", "new"));
            Assert.False(ModuleSetRules.WithholdTable("t", "t"));
            // The declared modules that are not ready come back sorted, with B before c.
            Assert.Equal(new[] { "B", "c" }, ModuleSetRules.StuckModules(new[] { "c", "a", "B" }, ready));
            // For these inputs the warning appears at 200 but not at 100, and its text includes
            // 180. When all modules are ready there is no warning.
            Assert.Contains("180", ModuleSetRules.StuckWarning(new[] { "c" }, ready, 200, 1));
            Assert.Null(ModuleSetRules.StuckWarning(new[] { "c" }, ready, 100, 1));
            Assert.Null(ModuleSetRules.StuckWarning(new[] { "a" }, ready, 700, 0));
            // A key is deferred when it starts with a declared module name followed by '/'.
            // farmingx does not match farming. The runtime prefab key is deferred only when at
            // least one module is declared.
            Assert.True(ModuleSetRules.DeferredKey("farming/seeds", new[] { "farming" }));
            Assert.False(ModuleSetRules.DeferredKey("farmingx/seeds", new[] { "farming" }));
            Assert.False(ModuleSetRules.DeferredKey(ModuleSetRules.RuntimePrefabsKey, new string[0]));
            Assert.True(ModuleSetRules.DeferredKey(ModuleSetRules.RuntimePrefabsKey, new[] { "x" }));
            // An unset deadline, double.MaxValue, becomes now plus 30 (100 gives 130). A deadline
            // already set stays at 130 later, and reaching it exactly counts as Late.
            Assert.Equal(130, ModuleSetRules.ClientDeadline(double.MaxValue, true, true, 100));
            Assert.Equal(130, ModuleSetRules.ClientDeadline(130, true, true, 200));
            Assert.Equal(ModuleSetRules.ClientReadiness.Late, ModuleSetRules.ClientState(true, false, 130, 130));
            // Logout happens only once the time is past the deadline, not at it, and a negative
            // deadline turns it off.
            Assert.False(ModuleSetRules.ShouldLogout(false, 5, 5));
            Assert.True(ModuleSetRules.ShouldLogout(false, 5, 6));
            Assert.False(ModuleSetRules.ShouldLogout(false, -1, 6));
            // An unchanged table is not published again, and a first table is published.
            Assert.Null(ModuleSetRules.Publication("t", "t"));
            Assert.Equal("t", ModuleSetRules.Publication(null, "t"));
            Assert.False(ModuleSetRules.ClientTakesSynced(false, ""));
            // The fallback is needed while any of the four expected equipment submodules is
            // missing.
            Assert.True(ModuleSetRules.NeedsBinaryFallback("equipment", new[] { "equipment/gems", "equipment/runes" }));
            Assert.False(ModuleSetRules.NeedsBinaryFallback("equipment", new[] { "equipment/gems", "equipment/runes", "equipment/trinkets", "equipment/ember-arrow" }));
        }

        [Fact]
        public void WireFramesRoundTripAndRefuseForeignOversizedOrTrailingBytes()
        {
            string table = ModuleSetRules.Encode(new[] { E("a", "1") });
            // The greeting round trip keeps the recipient, the sender, both versions and the
            // table.
            byte[] greeting = SuiteWire.Greeting(5, 6, "1.0.1", "1.0.0", table);
            Assert.True(SuiteWire.TryReadGreeting(greeting, out long to, out long from, out string current, out string minimum, out string modules));
            Assert.Equal((5L, 6L, "1.0.1", "1.0.0", table), (to, from, current, minimum, modules));
            // The greeting is refused for a trailing byte, a zero first id, a table Encode would
            // reject, a 33-character version or a frame cut to 20 bytes.
            Assert.False(SuiteWire.TryReadGreeting(greeting.Concat(new byte[] { 0 }).ToArray(), out _, out _, out _, out _, out _));
            Assert.False(SuiteWire.TryReadGreeting(SuiteWire.Greeting(0, 6, "1", "1", ""), out _, out _, out _, out _, out _));
            Assert.False(SuiteWire.TryReadGreeting(SuiteWire.Greeting(5, 6, "1", "1", "1\nA=1"), out _, out _, out _, out _, out _));
            Assert.False(SuiteWire.TryReadGreeting(SuiteWire.Greeting(5, 6, new string('9', 33), "1", ""), out _, out _, out _, out _, out _));
            Assert.False(SuiteWire.TryReadGreeting(greeting.Take(20).ToArray(), out _, out _, out _, out _, out _));

            byte[] message = SuiteWire.Message(9, "admin", "body");
            // The expected id must match the frame. An uppercase name, a body over the passed cap
            // of 50 and bytes that are not valid UTF-8 are all refused.
            Assert.True(SuiteWire.TryReadMessage(message, 9, out string name, out string body));
            Assert.Equal(("admin", "body"), (name, body));
            Assert.False(SuiteWire.TryReadMessage(message, 8, out _, out _));
            Assert.False(SuiteWire.TryReadMessage(SuiteWire.Message(9, "Admin", "b"), 9, out _, out _));
            Assert.False(SuiteWire.TryReadMessage(SuiteWire.Message(9, "a", new string('b', 100)), 9, out _, out _, 50));
            byte[] badUtf8 = SuiteWire.Message(9, "a", "xy");
            badUtf8[badUtf8.Length - 1] = 0xFF;
            Assert.False(SuiteWire.TryReadMessage(badUtf8, 9, out _, out _));
            // Blob keys join the parts with colons, so a part that contains a colon is rejected.
            Assert.Equal("blob:maps:pins", SuiteWire.BlobKey("maps", "pins"));
            Assert.Throws<ArgumentException>(() => SuiteWire.BlobKey("maps", "a:b"));
        }

        [Fact]
        public void VersionClaimsConflictOnAChangedPairAndSignalsNeedTheirChallenge()
        {
            // The instance records a version pair per peer. Each call below depends on what the
            // earlier ones stored.
            var claims = new VersionClaims<string>();
            Assert.Equal(VersionClaims<string>.Verdict.Validated, claims.Handshake("p", "1.0.1", "1.0.0", "1.0.1", "1.0.0"));
            // A signal is dropped until a matching challenge is issued. Issuing 8 replaces 7, and
            // after the wrong answer 9 even the issued 8 is dropped.
            Assert.Equal(VersionClaims<string>.Verdict.Dropped, claims.Signal("p", 7, "1.0.1", "1.0.0", "1.0.1", "1.0.0"));
            claims.Issue("p", 7);
            Assert.Equal(VersionClaims<string>.Verdict.Kept, claims.Signal("p", 7, "1.0.1", "1.0.0", "1.0.1", "1.0.0"));
            claims.Issue("p", 8);
            Assert.Equal(VersionClaims<string>.Verdict.Dropped, claims.Signal("p", 9, "1.0.1", "1.0.0", "1.0.1", "1.0.0"));
            Assert.Equal(VersionClaims<string>.Verdict.Dropped, claims.Signal("p", 8, "1.0.1", "1.0.0", "1.0.1", "1.0.0"));
            // A changed version pair marks the peer as conflicted. The mark stays even when the
            // original pair is sent again.
            Assert.Equal(VersionClaims<string>.Verdict.Conflict, claims.Handshake("p", "1.0.1", "1.0.0", "1.0.2", "1.0.0"));
            Assert.Equal(VersionClaims<string>.Verdict.Conflict, claims.Handshake("p", "1.0.1", "1.0.0", "1.0.1", "1.0.0"));
            Assert.True(claims.Conflicted("p"));
            // q fails its first handshake, and a later valid pair still gives Conflict. Its
            // warning can be taken only once.
            Assert.Equal(VersionClaims<string>.Verdict.Failed, claims.Handshake("q", "1.0.1", "1.0.0", "1.0.0", "1.0.0"));
            Assert.Equal(VersionClaims<string>.Verdict.Conflict, claims.Handshake("q", "1.0.1", "1.0.0", "1.0.1", "1.0.0"));
            Assert.True(claims.TakeWarning("q"));
            Assert.False(claims.TakeWarning("q"));
            // Forget clears the peer's state, so the same handshake validates again.
            claims.Forget("p");
            Assert.False(claims.Conflicted("p"));
            Assert.Equal(VersionClaims<string>.Verdict.Validated, claims.Handshake("p", "1.0.1", "1.0.0", "1.0.1", "1.0.0"));
        }

        [Fact]
        public void LoginGateHoldsUntilReadyThenAdmitsLateOrRefusesForGood()
        {
            var gate = new LoginGate<int>();
            // Peer info passes unless the table is still pending, which holds the peer. A second,
            // different package for the same peer is dropped.
            Assert.Equal(LoginGate<int>.Entry.Pass, gate.OnPeerInfo(1, "pkg1", false, 0));
            Assert.Equal(LoginGate<int>.Entry.Hold, gate.OnPeerInfo(1, "pkg1", false, 0, tablePending: true));
            Assert.Equal(LoginGate<int>.Entry.Drop, gate.OnPeerInfo(1, "other", true, 0));
            // Deciding before the peer is ready defers it and releases nothing. After OnReady the
            // peer stays held until Decide admits it and hands back the stored package.
            Assert.Equal(ModuleSetRules.Admission.Defer, gate.Decide(1, true, null, 10, out object release));
            Assert.Null(release);
            Assert.True(gate.OnReady(1, 11));
            Assert.True(gate.IsHeld(1));
            Assert.Equal(ModuleSetRules.Admission.Admit, gate.Decide(1, true, null, 12, out release));
            Assert.Equal("pkg1", release);

            gate.OnPeerInfo(2, "pkg2", true, 0);
            // Peer 2 never became ready, so Decide at 45 admits it late and still releases its
            // package.
            Assert.Equal(ModuleSetRules.Admission.Late, gate.Decide(2, true, null, 45, out release));
            Assert.Equal("pkg2", release);
            Assert.True(gate.IsLate(2));

            string local = ModuleSetRules.Encode(new[] { E("a", "1") });
            gate.OnPeerInfo(3, "pkg3", true, 0);
            // Validation waits while the local table is pending. A missing peer table then refuses
            // the peer, and that refusal is permanent: OnReady fails, new peer info is dropped and
            // Decide keeps refusing.
            Assert.Equal(ModuleSetRules.Admission.Defer, gate.Validate(3, local, null, true, 10, null, out _, out string refusal, localPending: true));
            Assert.Equal(ModuleSetRules.Admission.Refuse, gate.Validate(3, null, local, true, 10, null, out _, out refusal));
            Assert.Equal(ModuleSetRules.MissingTableMessage, refusal);
            Assert.True(gate.IsRejected(3));
            Assert.False(gate.OnReady(3, 11));
            Assert.Equal(LoginGate<int>.Entry.Drop, gate.OnPeerInfo(3, "again", true, 20));
            Assert.Equal(ModuleSetRules.Admission.Refuse, gate.Decide(3, false, null, 20, out _));

            // Version reasons refuse the peer with their own text, while matching tables admit it
            // with no refusal.
            Assert.Equal(ModuleSetRules.Admission.Refuse, gate.ValidatePeer(4, true, new[] { "v mismatch" }, local, local, false, 0, null, out _, out refusal));
            Assert.Equal("v mismatch", refusal);
            Assert.Equal(ModuleSetRules.Admission.Admit, gate.ValidatePeer(5, true, null, local, local, false, 0, null, out _, out refusal));
            Assert.Null(refusal);
        }

        [Fact]
        public void PackageFragmentsLengthsAndInflationStayWithinCaps()
        {
            // The fragment index must be below the count. A count above MaxFragments, a count that
            // differs from the nonzero third argument, or a set fourth flag is refused.
            Assert.True(SuitePackageRules.AcceptFragment(0, 1, 0, false, 0, 0, 10));
            Assert.True(SuitePackageRules.AcceptFragment(1, 2, 2, false, 10, 10, 10));
            Assert.False(SuitePackageRules.AcceptFragment(2, 2, 0, false, 0, 0, 10));
            Assert.False(SuitePackageRules.AcceptFragment(0, SuitePackageRules.MaxFragments + 1, 0, false, 0, 0, 10));
            Assert.False(SuitePackageRules.AcceptFragment(1, 3, 2, false, 0, 0, 10));
            Assert.False(SuitePackageRules.AcceptFragment(1, 2, 2, true, 0, 0, 10));
            // The sender byte cap, the shared cache cap and the sender's assembly cap each refuse
            // a further fragment once reached.
            Assert.False(SuitePackageRules.AcceptFragment(0, 2, 0, false, SuitePackageRules.MaxSenderBytes, 0, 1));
            Assert.False(SuitePackageRules.AcceptFragment(0, 2, 0, false, 0, SuitePackageRules.MaxCachedBytes, 1));
            Assert.False(SuitePackageRules.AcceptFragment(0, 2, 0, false, 0, 0, 0, SuitePackageRules.MaxSenderAssemblies + 1, 1));
            // Channel fit depends on both values: 3,000,000 fits with 100,000 but 3,100,000 does
            // not, and zero sizes never fit.
            Assert.True(SuitePackageRules.FitsChannel(3000000, 100000));
            Assert.False(SuitePackageRules.FitsChannel(3100000, 100000));
            Assert.False(SuitePackageRules.FitsChannel(0, 0));
            // Fits fails when either bound is violated.
            Assert.False(SuitePackageRules.Fits(10, 9, 20));
            Assert.False(SuitePackageRules.Fits(10, 50, 9));

            // Lengths use 7-bit groups, low group first, with the high bit meaning that another
            // byte follows. So 0xAC,0x02 gives 0x2C=44 plus 2×128=256, 300 in all.
            Func<byte[], int> decode = bytes => { int i = 0; return SuitePackageRules.DecodeLength(() => bytes[i++]); };
            Assert.Equal(300, decode(new byte[] { 0xAC, 0x02 }));
            // Five bytes ending in 0x07 give int.MaxValue exactly. A last byte of 0x08, which
            // would overflow, or a sixth byte gives −1.
            Assert.Equal(int.MaxValue, decode(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x07 }));
            Assert.Equal(-1, decode(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x08 }));
            Assert.Equal(-1, decode(new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x01 }));

            // Deflates 1000 zero bytes. Inflation succeeds when the cap equals the output size,
            // fails at 999, and fails for bytes that are not deflate data.
            var raw = new MemoryStream();
            using (var z = new DeflateStream(raw, CompressionMode.Compress, true)) z.Write(new byte[1000], 0, 1000);
            byte[] packed = raw.ToArray();
            Assert.True(SuitePackageRules.TryInflate(packed, 1000, out byte[] result));
            Assert.Equal(1000, result.Length);
            Assert.False(SuitePackageRules.TryInflate(packed, 999, out _));
            Assert.False(SuitePackageRules.TryInflate(new byte[] { 0xFF, 0xFF, 0xFF }, 1000, out _));
            // An entry with no check, or whose check returns false, is kept. An entry whose check
            // throws is dropped, so 1 and 3 remain.
            var kept = SuitePackageRules.Outgoing(new[] { 1, 2, 3 }, v => v == 1 ? null : v == 2 ? () => throw new Exception() : (Func<bool>)(() => false));
            Assert.Equal(new[] { 1, 3 }, kept);
        }

        [Fact]
        public void RoutedSendersArePeekedInPlaceAndMustMatchTheirArrival()
        {
            // Places a sender id at byte 8 and a method id at byte 36 of a 48-byte buffer.
            var bytes = new byte[48];
            BitConverter.GetBytes(77L).CopyTo(bytes, 8);
            BitConverter.GetBytes(1234).CopyTo(bytes, 36);
            var reader = new BinaryReader(new MemoryStream(bytes));
            // Peeking reads both values without moving the stream. An unlisted method gives false
            // with the sender reset to 0.
            Assert.True(RoutedSenderRules.TryPeek(reader, new HashSet<int> { 1234 }, out int method, out long sender));
            Assert.Equal((1234, 77L), (method, sender));
            Assert.Equal(0, reader.BaseStream.Position);
            Assert.False(RoutedSenderRules.TryPeek(reader, new HashSet<int> { 5 }, out method, out sender));
            Assert.Equal(0L, sender);
            // From position 9 with a null method set, the peek fails and leaves the position at 9.
            reader.BaseStream.Position = 9;
            Assert.False(RoutedSenderRules.TryPeek(reader, null, out _, out _));
            Assert.Equal(9, reader.BaseStream.Position);
            // When the check is off any ids pass. When it is on, the ids must be nonzero and
            // equal.
            Assert.True(RoutedSenderRules.Authentic(false, 1, 2));
            Assert.False(RoutedSenderRules.Authentic(true, 0, 0));
            Assert.False(RoutedSenderRules.Authentic(true, 1, 2));
            Assert.True(RoutedSenderRules.AdminRequestAllowed(false, 0, false));
            Assert.False(RoutedSenderRules.AdminRequestAllowed(true, 3, false));
            Assert.False(RoutedSenderRules.Trusted(false, 0, 0));
            Assert.True(RoutedSenderRules.Trusted(true, 0, 0));
            Assert.False(RoutedSenderRules.FromServer(0, 0));
            // A default rpc is refused when the second flag is set, and allowed when it is clear
            // and the fourth flag is clear too.
            Assert.False(NativeRpcGuardRules.Allow(default(NativeRpc), true, true, true));
            Assert.True(NativeRpcGuardRules.Allow(default(NativeRpc), false, true, false));
        }
    }
}
