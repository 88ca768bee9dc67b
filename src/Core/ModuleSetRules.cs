/*
 * Pure rules for checking that client and server carry the same content: each side encodes a
 * sorted key=value table of module fingerprints, the server publishes its table only once it is
 * complete, and the two tables are compared into a refusal reason. Encode and Decode define the
 * text format that ServerModule, PendingReadiness and Mismatch read back. The login gate chains
 * HoldRefusal, EarlyRefusal and ServerAdmission into admit, defer, refuse or late. A refusal
 * travels as a small integer from RefusalCode, and the client turns it back into text with
 * RefusalMessage. Timing helpers compare a caller-supplied now against deadlines, so the class
 * keeps no mutable state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core
{
    /// <summary>
    /// Unknown means the table could not be judged, such as a null or undecodable advertisement,
    /// and is kept apart from Absent.
    /// </summary>
    public enum ModulePresence
    {
        Unknown,
        Present,
        Partial,
        Absent
    }

    /// <summary>
    /// ServerModule treats Plain as Absent for every module and Unknown as Unknown, and reads the
    /// table only for CyriBex.
    /// </summary>
    public enum ServerPresence
    {
        Unknown,
        Plain,
        CyriBex
    }

    public static class ModuleSetRules
    {
        /// <summary>
        /// 16 * 1024 = 16384 characters; Encode throws above it and Decode treats longer text as
        /// unreadable.
        /// </summary>
        public const int Limit = 16 * 1024;

        // A module is "installed" on a side when that side's table carries protocol/<module>/installed = 1.
        public const string ProtocolPrefix = "protocol/";
        /// <summary>
        /// So module "equipment" gets the key "protocol/equipment/installed"; Mismatch also ignores
        /// protocol keys that only one side carries.
        /// </summary>
        public const string InstalledName = "installed";

        public const double ServerStartTimeout = 90;
        public const string StillStartingMessage = "The CyriBex server is still starting. Try again in a moment.";
        /// <summary>
        /// RefusalCode returns this code for StillStartingMessage, and RefusalMessage maps it back
        /// to the same text.
        /// </summary>
        public const int StillStartingCode = 6;
        public const double ClientReadyTimeout = 30;
        public const double ServerReadyTimeout = 45;
        public const string ClientLateMessage = "CyriBex server data is late: the join continues and the data applies when it arrives.";
        public const string ServerLateMessage = "CyriBex content parity: a client's server data is late; its login runs now and its remaining tables are compared once it reports ready.";
        public const string RuntimePrefabsKey = "core/runtime-prefabs";
        /// <summary>
        /// BoundReason keeps at most this many characters after trimming.
        /// </summary>
        public const int ReasonLimit = 512;
        public const string NotInstalledMessage = "CyriBex is not installed on this client. Install the same suite package as the server.";
        public const string MissingTableMessage = "CyriBex content mismatch: missing client module table. Install the same suite package as the server.";
        public const string ServerBuildFailedMessage = "CyriBex refused the join: the server's CyriBex content failed to build; the server admin should check the server log.";
        public const string GateBypassedMessage = "CyriBex content parity could not hold the login: another mod replaced the peer info handler. The peer is admitted and compares its server data tables itself.";
        /// <summary>
        /// Ascending thresholds indexed by the caller's warned counter, so a caller that advances
        /// warned after each warning logs at most four times.
        /// </summary>
        public static readonly double[] StuckWarningTimes = { 90, 180, 300, 600 };

        // The server logs once per crossing while it waits for modules that never load.
        public static string StuckWarning(IEnumerable<string> declared, ICollection<string> ready, double elapsed, int warned)
        {
            // Only the threshold at index warned is checked: with warned = 1 and elapsed = 150,
            // 150 < 180 gives null; with warned = 0 and elapsed = 400, one 90 s warning is
            // produced and the caller must advance warned.
            if (warned < 0 || warned >= StuckWarningTimes.Length || elapsed < StuckWarningTimes[warned])
                return null;
            // Nothing is logged when every declared module is ready, even after a threshold has
            // passed.
            var stuck = StuckModules(declared, ready);
            if (stuck.Length == 0)
                return null;
            return "CyriBex server still starting after " + ((int)StuckWarningTimes[warned]) +
                " s: waiting for " + string.Join(", ", stuck) +
                ". Joins are turned away until these modules have loaded their data.";
        }

        /// <summary>
        /// A throwing table build in ModuleTableBuildRules is retried after this interval.
        /// </summary>
        public const double PumpInterval = 1;

        // An eligible peer whose peer info is still outstanding gets the table again.
        public static bool PeerSendDue(int connections, int sent) => connections > 0 && sent != connections;

        /// <summary>
        /// A module name uses the key alphabet with no slash, so "a/b" fails and the
        /// "&lt;module&gt;/" prefix tests in DeferredKey and PendingReadiness cannot match across
        /// modules.
        /// </summary>
        public static bool ValidModule(string module) => ValidKey(module) && module.IndexOf('/') < 0;

        /// <summary>
        /// Not validated here; AddInstalled and the presence checks test the module first.
        /// </summary>
        public static string ProtocolKey(string module, string name) => ProtocolPrefix + module + "/" + name;

        /// <summary>
        /// The "N" format gives 32 lowercase hex digits with no hyphens, which both ValidKey and
        /// ValidValue accept.
        /// </summary>
        public static string ModuleId(Guid moduleVersionId) => moduleVersionId.ToString("N");

        public static string InstalledKey(string module) => ProtocolKey(module, InstalledName);

        /// <summary>
        /// Invalid names are skipped rather than thrown, and a repeated name writes the same key
        /// with "1" again.
        /// </summary>
        public static void AddInstalled(IDictionary<string, string> entries, IEnumerable<string> modules)
        {
            foreach (var module in modules)
                if (ValidModule(module))
                    entries[InstalledKey(module)] = "1";
        }

        /// <summary>
        /// Order matters: an invalid name is Absent before the server kind is looked at, and only a
        /// CyriBex server's table is decoded.
        /// </summary>
        public static ModulePresence ServerModule(ServerPresence server, string serverTable, string module)
        {
            if (!ValidModule(module))
                return ModulePresence.Absent;
            if (server == ServerPresence.Plain)
                return ModulePresence.Absent;
            if (server != ServerPresence.CyriBex)
                return ModulePresence.Unknown;
            return InstalledModule(serverTable, module);
        }

        // null advertisement: a pre-fact peer or an undecodable table - Unknown, never Absent.
        internal static ModulePresence InstalledModule(string advertised, string module)
        {
            // Presence of the key alone counts, so any value, not just "1", reads as Present.
            if (!ValidModule(module))
                return ModulePresence.Absent;
            var decoded = Decode(advertised);
            // Decode returns null for a null, oversized or malformed table, which reads as
            // Unknown.
            if (decoded == null)
                return ModulePresence.Unknown;
            return decoded.ContainsKey(InstalledKey(module)) ? ModulePresence.Present : ModulePresence.Absent;
        }

        /// <summary>
        /// Keys are 1 to 128 characters of lowercase letters, digits, '/', '_' and '-'; with no '='
        /// allowed, splitting a line at its first '=' always recovers the key.
        /// </summary>
        static bool ValidKey(string key) =>
            !string.IsNullOrEmpty(key) && key.Length <= 128 &&
                key.All(c => c >= 'a' && c <= 'z' || c >= '0' && c <= '9' || c == '/' || c == '_' || c == '-');

        /// <summary>
        /// Ordinal sorting makes equal entries always encode to equal text whatever their input
        /// order, so tables can be compared as strings in WithholdTable and Publication.
        /// </summary>
        public static string Encode(IEnumerable<KeyValuePair<string, string>> entries)
        {
            var set = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (var e in entries)
            {
                // A bad key, a bad value or a repeated key throws before any size check.
                if (!ValidKey(e.Key) || !ValidValue(e.Value) || set.ContainsKey(e.Key))
                    throw new ArgumentException("Invalid content table");
                set.Add(e.Key, e.Value);
            }
            // The version line "1" comes first, then one key=value per line: {b=2, a=1} becomes
            // "1\na=1\nb=2", and no entries give "1\n".
            var encoded = "1\n" + string.Join("\n", set.Select(e => e.Key + "=" + e.Value));
            // The limit covers the whole text, header included.
            if (encoded.Length > Limit)
                throw new ArgumentException("Content table too large");
            return encoded;
        }

        /// <summary>
        /// The base64 alphabet plus '.' and '-', with no newline, so a value cannot break the line
        /// format.
        /// </summary>
        static bool ValidValue(string value) =>
            !string.IsNullOrEmpty(value) && value.Length <= 128 &&
                value.All(c => c >= 'A' && c <= 'Z' || c >= 'a' && c <= 'z' ||
                    c >= '0' && c <= '9' || c == '+' || c == '/' || c == '=' || c == '.' || c == '-');

        /// <summary>
        /// Unlike Encode, any flaw returns null instead of throwing, and callers read null as
        /// "cannot judge".
        /// </summary>
        static Dictionary<string, string> Decode(string text)
        {
            if (text == null || text.Length > Limit || !text.StartsWith("1\n", StringComparison.Ordinal))
                return null;
            var set = new Dictionary<string, string>(StringComparer.Ordinal);
            // "1\n" alone yields one empty line, which is skipped, so it decodes to an empty table
            // rather than null.
            foreach (var line in text.Substring(2).Split('\n'))
            {
                if (line.Length == 0)
                    continue;
                var separator = line.IndexOf('=');
                // Rejects lines with no '=' and lines with an empty key; any later '=' stays
                // inside the value.
                if (separator <= 0)
                    return null;
                var key = line.Substring(0, separator);
                var value = line.Substring(separator + 1);
                // One repeated key makes the whole table unreadable.
                if (!ValidKey(key) || !ValidValue(value) || set.ContainsKey(key))
                    return null;
                set.Add(key, value);
            }
            return set;
        }

        /// <summary>
        /// An empty declared set counts as complete.
        /// </summary>
        public static bool ServerTableComplete(IEnumerable<string> declared, ICollection<string> ready) =>
            declared.All(ready.Contains);

        /// <summary>
        /// Ordinal sorting keeps the module list in warnings in a stable order.
        /// </summary>
        public static string[] StuckModules(IEnumerable<string> declared, ICollection<string> ready) =>
            declared.Where(m => !ready.Contains(m)).OrderBy(m => m, StringComparer.Ordinal).ToArray();

        // The server publishes one content table, and only a complete one (null until every module that
        // declared a ready callback has reported ready).
        public static string ServerTable(bool complete, string local) => complete ? local : null;

        /// <summary>
        /// Withholds while there is no complete table, and also while the published text differs
        /// from it.
        /// </summary>
        public static bool WithholdTable(string published, string complete) => complete == null || published != complete;

        // A client remembers whether the server has accepted its table, and expires that memory when it resets
        // from server data. A server answering with an empty value (a failed build) carries no claim.
        public static bool ClientTakesSynced(bool resettingFromServer, string value) =>
            !resettingFromServer && !string.IsNullOrEmpty(value);

        /// <summary>
        /// Module "x" defers "x/y" but not "xy/z"; the runtime prefabs key is deferred only when at
        /// least one module is listed.
        /// </summary>
        public static bool DeferredKey(string key, IEnumerable<string> modules)
        {
            // Records whether the sequence had any element, which gates the runtime prefabs key.
            bool declared = false;
            foreach (var module in modules)
            {
                declared = true;
                if (key.StartsWith(module + "/", StringComparison.Ordinal))
                    return true;
            }
            return declared && key == RuntimePrefabsKey;
        }

        /// <summary>
        /// Defer holds the login; Late admits it after the deadline even though the client never
        /// reported ready.
        /// </summary>
        public enum Admission
        {
            Admit,
            Defer,
            Refuse,
            Late
        }

        /// <summary>
        /// Wait keeps holding, Send sends the table, and Late goes on once the deadline has passed.
        /// </summary>
        public enum ClientReadiness
        {
            Wait,
            Send,
            Late
        }

        // The whole login gate as a pure decision: an existing refusal settles at once, and a declared-ready
        // module holds the login until the client reports ready or the deadline lets it in as late.
        public static Admission ServerAdmission(
            bool waitsForReadiness, bool clientReady, string refusal, double now, double deadline) =>
            refusal != null ? Admission.Refuse :
            waitsForReadiness && !clientReady ? now < deadline ? Admission.Defer : Admission.Late :
            Admission.Admit;

        // The code travels as an ordinary reason word and each client maps it back to its own premade text.
        public static int RefusalCode(string reason)
        {
            // Exact messages are tested before the prefix because MissingTableMessage itself
            // starts with "CyriBex content mismatch:" and must keep code 2. A null or
            // unrecognized reason gets 5.
            if (reason == NotInstalledMessage)
                return 1;
            if (reason == MissingTableMessage)
                return 2;
            if (reason == ServerBuildFailedMessage)
                return 3;
            if (reason != null && reason.StartsWith("CyriBex content mismatch:", StringComparison.Ordinal))
                return 4;
            // This message lacks the mismatch prefix, so its place after the prefix test does not
            // change its code.
            if (reason == StillStartingMessage)
                return StillStartingCode;
            // Anything else, such as version failures joined by HoldRefusal, gets 5, which
            // RefusalMessage shows as a version mismatch.
            return 5;
        }

        // The client's own premade text for a code, so no reason-derived string is ever shown verbatim.
        public static string RefusalMessage(int code)
        {
            // Codes 1 to 3 and 6 return exactly the constants RefusalCode matched, so those round
            // trips are exact; 4 and 5 give fixed text.
            switch (code)
            {
                case 1: return NotInstalledMessage;
                case 2: return MissingTableMessage;
                case 3: return ServerBuildFailedMessage;
                // The key list carried in the server's mismatch reason is not shown; this fixed
                // text takes its place.
                case 4: return "CyriBex content mismatch. Install the same modules and suite package as the server.";
                case 5: return "CyriBex version mismatch. Install the same suite package as the server.";
                case StillStartingCode: return StillStartingMessage;
                default: return "CyriBex refused the join. Check that the client and server use the same suite package.";
            }
        }

        // The native reason word is client-influenced through RPC_PeerInfo: collapse it to one line of
        // printable text, with the label delimiters neutralized, before it ever enters a display string.
        public static string BoundReason(string reason)
        {
            // Null, empty or whitespace-only reasons give null.
            if (string.IsNullOrWhiteSpace(reason))
                return null;
            // Control characters and DEL become spaces, and angle brackets become fullwidth
            // look-alikes, one for one, before the cut: "a\nb<c>" becomes "a b＜c＞".
            return new string(reason.Trim().Select(c => c < ' ' || c == 127 ? ' ' :
                c == '<' ? '＜' : c == '>' ? '＞' : c).Take(ReasonLimit).ToArray());
        }

        // An established login holds only while its handshake and versions stand.
        public static string HoldRefusal(bool handshakeSeen, IEnumerable<string> versionFailures)
        {
            // A missing handshake outranks any version failure.
            if (!handshakeSeen)
                return NotInstalledMessage;
            // A null list counts as empty, blanks are dropped, repeats keep their first place:
            // ["A", "", "A", "B"] gives "A B".
            var failures = (versionFailures ?? Enumerable.Empty<string>())
                .Where(f => !string.IsNullOrWhiteSpace(f)).Distinct().ToArray();
            return failures.Length > 0 ? string.Join(" ", failures) : null;
        }

        /// <summary>
        /// Unlike HoldRefusal, a missing handshake gives null here, so only version problems are
        /// reported.
        /// </summary>
        public static string VersionRefusal(bool handshakeSeen, IEnumerable<string> versionFailures) =>
            handshakeSeen ? HoldRefusal(true, versionFailures) : null;

        public static string EarlyRefusal(bool handshakeSeen, IEnumerable<string> versionFailures,
            bool tableSent, string clientTable, string local, Func<string, bool> deferred,
            bool serverStarting = false)
        {
            // The handshake and version verdict comes first; while the server is starting, table
            // checks are skipped entirely.
            string refusal = HoldRefusal(handshakeSeen, versionFailures);
            if (serverStarting)
                return refusal;
            // With no table sent, the login is refused as missing a table.
            if (refusal == null && !tableSent)
                refusal = MissingTableMessage;
            // Without a local table there is no content verdict; otherwise the client table is
            // compared as required, skipping deferred keys.
            return refusal == null && local != null ? Refusal(false, clientTable, local, null, true, deferred) : refusal;
        }

        // The client's tick-time judgment: a saved version failure keeps priority over a content verdict.
        public static string ClientRefusal(string versionFailure, bool authority, string remote, string local,
            string existingFailure, Func<string, bool> deferred) =>
            versionFailure ?? Refusal(authority, remote, local, existingFailure, false, deferred);

        /// <summary>
        /// A blank reason leaves the text as it is, and empty text takes the reason alone.
        /// </summary>
        public static string AppendReason(string text, string reason)
        {
            if (string.IsNullOrWhiteSpace(reason))
                return text;
            if (string.IsNullOrEmpty(text))
                return reason;
            return HoldsReason(text, reason) ? text : text + "\n" + reason;
        }

        /// <summary>
        /// Applies only on the server, to a peer that is none of admitted, held, late or rejected;
        /// a starting server refuses as still starting, and one with no local table refuses as a
        /// failed build.
        /// </summary>
        public static string BypassedLoginRefusal(bool server, bool admitted, bool hasLocal, bool held,
            bool late, bool rejected, bool starting = false) =>
            !server || admitted || held || late || rejected
                ? null
                : starting
                    ? StillStartingMessage
                    : hasLocal
                        ? null
                        : ServerBuildFailedMessage;

        /// <summary>
        /// Matches only whole lines: "AB" does not hold "B", but "A\nB" does.
        /// </summary>
        static bool HoldsReason(string text, string reason)
        {
            int from = 0;
            while (true)
            {
                int position = text.IndexOf(reason, from, StringComparison.Ordinal);
                if (position < 0)
                    return false;
                int end = position + reason.Length;
                if ((position == 0 || text[position - 1] == '\n') &&
                    (end == text.Length || text[end] == '\n'))
                    return true;
                // The search resumes one character past each hit, so a later whole-line match is
                // still found.
                from = position + 1;
            }
        }

        // The names still unresolved, in a fixed order; empty once nothing announced is missing.
        public static string[] PendingReadiness(IEnumerable<string> declared,
            ICollection<string> ready, string serverTable)
        {
            // With no server table, or one that cannot be decoded, every unready module is
            // pending; otherwise only unready modules with a key under "<module>/" count.
            var published = serverTable == null ? null : Decode(serverTable);
            return declared.Where(m => !ready.Contains(m) &&
                (published == null || published.Keys.Any(k => k.StartsWith(m + "/", StringComparison.Ordinal))))
                .OrderBy(m => m, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// double.MaxValue means not armed; the deadline is set once to now + 30 and later calls
        /// leave it unchanged.
        /// </summary>
        public static double ClientDeadline(double current, bool peerInfoSent, bool serverHasCyriBex, double now) =>
            current == double.MaxValue && peerInfoSent && serverHasCyriBex
                ? now + ClientReadyTimeout
                : current;

        /// <summary>
        /// Send needs nothing pending and a fresh table; an unarmed MaxValue deadline keeps the
        /// result at Wait.
        /// </summary>
        public static ClientReadiness ClientState(bool pending, bool tableFresh, double now, double deadline) =>
            pending || !tableFresh
                ? now < deadline ? ClientReadiness.Wait : ClientReadiness.Late
                : ClientReadiness.Send;

        public static bool ClientCompares(bool leaving, bool failed, bool serverLacksCyriBex, bool hasLocal) =>
            !leaving && !failed && !serverLacksCyriBex && hasLocal;

        /// <summary>
        /// -1 means no refusal; logout waits for a frame after the refusal's frame.
        /// </summary>
        public static bool ShouldLogout(bool authority, int refusalFrame, int frame) =>
            !authority && refusalFrame >= 0 && frame > refusalFrame;

        public static bool PumpDue(double now, double next) => now >= next;

        public static bool ClientWaiting(bool connected, bool mayTalk, bool readySent) =>
            connected && mayTalk && !readySent;

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so changed inputs are due at once whatever the timer
        /// says.
        /// </summary>
        public static bool ClientReadinessDue(bool inputsChanged, bool waiting, double now, double next) =>
            inputsChanged || waiting && now >= next;

        /// <summary>
        /// Only the "equipment" module can need the fallback, and only when it lacks its declared
        /// tables.
        /// </summary>
        public static bool NeedsBinaryFallback(string module, bool hasDeclaredTables) =>
            module == "equipment" && !hasDeclaredTables;

        public static bool NeedsBinaryFallback(string module, IEnumerable<string> tables)
        {
            var keys = new HashSet<string>(tables, StringComparer.Ordinal);
            // Declared means all four "<module>/<name>" tables are present; missing any one of
            // them triggers the fallback.
            return NeedsBinaryFallback(module,
                new[] { "gems", "runes", "trinkets", "ember-arrow" }.All(t => keys.Contains(module + "/" + t)));
        }

        /// <summary>
        /// A null current counts as "", and a null fresh is never published; null means nothing
        /// new.
        /// </summary>
        public static string Publication(string current, string fresh) =>
            fresh != null && fresh != (current ?? "") ? fresh : null;

        /// <summary>
        /// Checks run in order: the authority never refuses, an existing failure sticks, and a
        /// missing remote refuses only when required.
        /// </summary>
        public static string Refusal(bool authority, string remote, string local, string existingFailure, bool required,
            Func<string, bool> deferred = null)
        {
            if (authority)
                return null;
            if (existingFailure != null)
                return existingFailure;
            if (local == null)
                return "CyriBex content parity unavailable on this side. Retry after the local module table is rebuilt.";
            if (remote == null)
                return required ? MissingTableMessage : null;
            return Mismatch(local, remote, deferred);
        }

        public static string Mismatch(string server, string client, Func<string, bool> deferred = null)
        {
            var expected = Decode(server);
            var actual = Decode(client);
            if (expected == null || actual == null)
                return "CyriBex content mismatch: invalid module table. Install the same suite package as the server.";
            // Deferred keys are skipped. A key on both sides differs by value, and a key on one
            // side counts unless it is under "protocol/": server {a=1, protocol/x/installed=1}
            // against client {a=2} lists only "a".
            var differing = expected.Keys.Union(actual.Keys).OrderBy(k => k, StringComparer.Ordinal)
                .Where(k => deferred == null || !deferred(k))
                .Where(k => expected.ContainsKey(k) && actual.ContainsKey(k)
                    ? expected[k] != actual[k] : !k.StartsWith(ProtocolPrefix, StringComparison.Ordinal)).ToArray();
            // The prefix makes RefusalCode map this text to 4.
            return differing.Length > 0
                ? "CyriBex content mismatch: " + string.Join(", ", differing) + ". Install the same modules and suite package as the server."
                : null;
        }
    }
}
