using System.Collections.Generic;
using System.Text;

namespace CyriBex.Core
{
    // A server's declared values for persisted, type-erased settings.
    public struct ServerEntry
    {
        public string Id;
        public string Value;        // null = an announcement without a value
        public bool Locked;

        public SettingPermission? Permission;
        public ServerEntry(string id, string value, bool locked, SettingPermission? permission = null)
        {
            Id = id; Value = value; Locked = locked; Permission = permission;
        }
    }

    /// <summary>
    /// Example: ServerEntry("x.y", "5", true, Admins) encodes as x.y, tab, LVA, tab, 5, newline.
    /// </summary>
    public static class ServerLayer
    {
        // Flags per line: L = locked, V = a value follows (ids alone announce permission),
        // A = Admins, E = Everyone. One escaped id and value per line.
        public static string Encode(IEnumerable<ServerEntry> entries)
        {
            var sb = new StringBuilder();
            foreach (var entry in entries)
            {
                // Entries without an id are dropped. Decode would skip an empty id anyway.
                if (string.IsNullOrEmpty(entry.Id)) continue;
                sb.Append(Escape(entry.Id)).Append('\t');
                if (entry.Locked) sb.Append('L');
                if (entry.Value != null) sb.Append('V');
                if (entry.Permission == SettingPermission.Admins) sb.Append('A');
                if (entry.Permission == SettingPermission.Everyone) sb.Append('E');
                // A null value is written as empty, so only the missing V flag tells it apart from
                // an empty string.
                sb.Append('\t').Append(Escape(entry.Value ?? "")).Append('\n');
            }
            return sb.ToString();
        }

        // Lines that cannot be read are skipped; the announce simply doesn't cover them.
        public static List<ServerEntry> Decode(string text)
        {
            var result = new List<ServerEntry>();
            if (string.IsNullOrEmpty(text)) return result;
            // The trailing newline leaves an empty last piece, which fails the three-part check
            // and is skipped.
            foreach (var line in text.Split('\n'))
            {
                var parts = line.Split('\t');
                // Escaping leaves exactly two raw tabs in every line Encode writes, so any other
                // count is rejected.
                if (parts.Length != 3 || parts[0].Length == 0) continue;
                string id, value;
                if (!TryUnescape(parts[0], out id) || !TryUnescape(parts[2], out value)) continue;
                var flags = parts[1];
                // If both A and E appear, A wins. Unknown flag letters are ignored.
                var value_permission = flags.IndexOf('A') >= 0 ? SettingPermission.Admins
                    : (flags.IndexOf('E') >= 0 ? SettingPermission.Everyone : (SettingPermission?)null);
                result.Add(new ServerEntry(id, flags.IndexOf('V') >= 0 ? value : null,
                    flags.IndexOf('L') >= 0, value_permission));
            }
            return result;
        }

        // Keeps the characters the format splits on from breaking a line.
        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (var c in s)
                switch (c)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    default: sb.Append(c); break;
                }
            return sb.ToString();
        }

        // A lone backslash, or one followed by anything else, marks a line neither
        // side wrote. Allowing it would let two distinct ids unescape to the same one.
        private static bool TryUnescape(string s, out string result)
        {
            var sb = new StringBuilder(s.Length);
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end has nothing to escape and makes the line unreadable.
                if (++i >= s.Length) { result = null; return false; }
                switch (s[i])
                {
                    case '\\': sb.Append('\\'); break;
                    case 't': sb.Append('\t'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    default: result = null; return false;
                }
            }
            result = sb.ToString();
            return true;
        }
    }
}
