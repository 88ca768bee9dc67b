using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Core;

using Version = System.Version;

/// <summary>
/// Same-version-only join judgement.
/// </summary>
public static class JoinRules
{
    /// <summary>A point at which a refusal being shown is known to be over.</summary>
    public enum Moment
    {
        /// <summary>The refusal itself: nothing here closes it.</summary>
        RefusalShown = 0,
        /// <summary>The connection opened after an earlier refusal.</summary>
        Connected = 1,
        /// <summary>The world was entered after an earlier refusal.</summary>
        WorldEntered = 2,
    }

    /// <summary>Whether this point means an earlier refusal is over, and may close it.</summary>
    public static bool ClosesRefusal(Moment moment) => moment != Moment.RefusalShown;

    /// <summary>What a join comes to, from the two versions alone.</summary>
    public enum Verdict
    {
        Allowed = 0,
        Missing,
        Older,
        Newer,
        Mismatch,
    }

    /// <summary>
    /// Decides a join: only the same version, with matching content, is allowed.
    /// </summary>
    public static Verdict Join(string serverVersion, string clientVersion,
        bool contentMatches = true, bool clientOtherMods = false, bool serverOtherMods = false)
    {
        // A server without a version does not run CyriBex, so any client may join.
        if (serverVersion == null) return Verdict.Allowed;
        if (clientVersion == null) return Verdict.Missing;
        // Compared as text first; parsing only picks the wording. "1.0" against a server's "1.0.0"
        // is Older, and "1.2" against "1.02" parse equal and give Mismatch.
        if (!string.Equals(serverVersion, clientVersion, StringComparison.Ordinal))
        {
            // An unreadable version is a different version, and never joins.
            if (Version.TryParse(serverVersion, out var server)
                && Version.TryParse(clientVersion, out var client))
                return client < server ? Verdict.Older
                     : client > server ? Verdict.Newer
                     : Verdict.Mismatch;
            return Verdict.Mismatch;
        }
        // Content is judged only once the versions match exactly.
        if (!contentMatches) return Verdict.Mismatch;
        return Verdict.Allowed;
    }

    /// <summary>Whether this verdict refuses the join.</summary>
    public static bool Refused(Verdict verdict) => verdict != Verdict.Allowed;

    /// <summary>
    /// How the browser marks one server. Until this client has asked, the mark is
    /// not known at all, and a server whose host does not answer is not thereby
    /// without CyriBex.
    /// </summary>
    public enum ServerState
    {
        /// <summary>This client has not heard from it, so no mark is shown yet.</summary>
        Unknown = 0,
        /// <summary>It answered and is not installed.</summary>
        None,
        /// <summary>It answered and runs the same version.</summary>
        Match,
        /// <summary>It answered and runs a different one.</summary>
        Differs,
    }

    /// <summary>How a remembered server is marked, from the versions alone.</summary>
    public static ServerState State(bool known, string serverVersion, string ownVersion)
    {
        // Not yet asked comes before the version check, so silence never reads as None.
        if (!known) return ServerState.Unknown;
        if (serverVersion == null) return ServerState.None;
        return string.Equals(serverVersion, ownVersion, StringComparison.Ordinal)
            ? ServerState.Match : ServerState.Differs;
    }

    /// <summary>The server version line.</summary>
    public static string VersionLine(ServerState state, string serverVersion, string ownVersion) => state switch
    {
        ServerState.None => Lang.T("core.none", "None"),
        ServerState.Match => Lang.T("core.version_matches", "{0} · matches yours", serverVersion),
        ServerState.Differs => Lang.T("core.version_differs", "{0} · yours is {1}", serverVersion, ownVersion),
        _ => "",
    };

    /// <summary>The dialog's lead.</summary>
    public static string Sentence(Verdict verdict) => verdict switch
    {
        Verdict.Missing => Lang.T("core.this_server_runs_cyribex_and_this_game_does_no", "This server runs CyriBex and this game does not have it."),
        Verdict.Older => Lang.T("core.your_cyribex_is_older_than_the_server_s", "Your CyriBex is older than the server's."),
        Verdict.Newer => Lang.T("core.your_cyribex_is_newer_than_the_server_s", "Your CyriBex is newer than the server's."),
        Verdict.Mismatch => Lang.T("core.your_cyribex_does_not_match_the_server_s", "Your CyriBex does not match the server's."),
        _ => "",
    };

    /// <summary>
    /// Whether a failure that is not a CyriBex refusal is shown in a plain
    /// dialog: only with the restyled skin, and only for text that says something.
    /// </summary>
    public static bool ShowsPlain(bool restyled, string text) => restyled && !string.IsNullOrWhiteSpace(text);

    /// <summary>
    /// Both markers must appear exactly as written, with ordinal case.
    /// </summary>
    private const string Requires = "requires exactly version ";
    private const string Have = "You have version ";

    /// <summary>
    /// Whether shown connection-error text is a CyriBex refusal at all.
    /// </summary>
    public static bool IsCyriBexRefusal(string text)
    {
        // A cheap case-insensitive test for the name, then an exact match on one of the known
        // phrases.
        if (string.IsNullOrEmpty(text) || text.IndexOf("CyriBex", StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        return text.IndexOf("CyriBex is not installed", StringComparison.Ordinal) >= 0
            || text.IndexOf("CyriBex content mismatch", StringComparison.Ordinal) >= 0
            || text.IndexOf("CyriBex version mismatch", StringComparison.Ordinal) >= 0
            || text.IndexOf(Requires, StringComparison.Ordinal) >= 0;
    }

    /// <summary>A dotted version following a marker, else null.</summary>
    private static string Take(string text, string after)
    {
        // Reads digits and dots after the first occurrence of the marker, a dot only when a digit
        // follows: "version 1.2.3." gives "1.2.3", "version v1" gives null.
        if (string.IsNullOrEmpty(text)) return null;
        int start = text.IndexOf(after, StringComparison.Ordinal);
        if (start < 0) return null;
        int i = start + after.Length;
        int end = i;
        while (end < text.Length && (char.IsDigit(text[end])
                || (text[end] == '.' && end + 1 < text.Length && char.IsDigit(text[end + 1]))))
            end++;
        return end > i ? text.Substring(i, end - i) : null;
    }

    /// <summary>
    /// Classifies the reason from its text alone. Anything that is neither
    /// missing, older nor newer counts as a mismatch.
    /// </summary>
    public static Verdict FromText(string text)
    {
        // A missing install is recognised before versions are read.
        if (!string.IsNullOrEmpty(text) && text.IndexOf("not installed", StringComparison.Ordinal) >= 0)
            return Verdict.Missing;
        // Equal versions in refusal text still mean a refusal, so Allowed is reported as Mismatch.
        return TryVersions(text, out var server, out var yours)
            ? Join(server, yours) switch
            {
                Verdict.Older => Verdict.Older,
                Verdict.Newer => Verdict.Newer,
                _ => Verdict.Mismatch,
            }
            : Verdict.Mismatch;
    }

    /// <summary>The structured refusal code attached to shown connection-error text, else null.</summary>
    public static bool TryMark(string text, out string mark)
    {
        // A null code means the text carries none.
        mark = RefusalMarkRules.Read(text);
        return mark != null;
    }

    /// <summary>Both versions from connection-error text, when the text names them.</summary>
    public static bool TryVersions(string text, out string server, out string yours)
    {
        // One version alone counts as neither.
        server = Take(text, Requires);
        yours = Take(text, Have);
        return server != null && yours != null;
    }

    /// <summary>
    /// The reasons to show: each CyriBex refusal line of the text, trimmed and
    /// de-duplicated.
    /// </summary>
    public static List<string> Reasons(string text)
    {
        var list = new List<string>();
        if (string.IsNullOrEmpty(text)) return list;
        // Trim also strips a trailing carriage return, so both line endings give the same lines.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length > 0 && IsCyriBexRefusal(line) && !list.Contains(line)) list.Add(line);
        }
        return list;
    }
}
