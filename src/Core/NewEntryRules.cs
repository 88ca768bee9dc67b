using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace CyriBex.Core
{
    /// <summary>
    /// Which compendium entries the character has come to know and not opened yet. Every known id
    /// is kept in the character's data, in the order it became known, one line each: seen flag,
    /// the day it became known, and the id. The first look records what is known already as seen,
    /// so only later discoveries count as new.
    /// </summary>
    public static class NewEntryRules
    {
        public const string Key = "cyribex.core.compendium.new";

        public sealed class Entry
        {
            public string Id;
            public int Day;
            public bool Seen;
        }

        /// <summary>Oldest first; missing data gives an empty list, unreadable lines are skipped.</summary>
        public static List<Entry> Load(IDictionary<string, string> data)
        {
            var entries = new List<Entry>();
            if (data == null || !data.TryGetValue(Key, out string raw) || string.IsNullOrEmpty(raw)) return entries;
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (string line in raw.Split('\n'))
            {
                string[] parts = line.Split(new[] { '|' }, 3);
                if (parts.Length != 3 || (parts[0] != "0" && parts[0] != "1")
                    || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int day)
                    || !CompendiumBookRules.IsValidId(parts[2]) || !ids.Add(parts[2]))
                    continue;
                entries.Add(new Entry { Id = parts[2], Day = day, Seen = parts[0] == "1" });
            }
            return entries;
        }

        /// <summary>Unseen entries that are among the ids known now.</summary>
        public static int UnreadCount(IEnumerable<Entry> entries, ICollection<string> known)
            => entries.Count(e => !e.Seen && known.Contains(e.Id));

        /// <summary>Adds the ids known now that were not recorded yet, as new from the given day.</summary>
        public static void Observe(IDictionary<string, string> data, IEnumerable<string> known, int day)
        {
            if (data == null || known == null) return;
            bool first = !data.ContainsKey(Key);
            List<Entry> entries = Load(data);
            var recorded = new HashSet<string>(entries.Select(e => e.Id), StringComparer.Ordinal);
            int before = entries.Count;
            foreach (string id in known)
                if (CompendiumBookRules.IsValidId(id) && id.IndexOf('\n') < 0 && recorded.Add(id))
                    entries.Add(new Entry { Id = id, Day = day, Seen = first });
            if (first || entries.Count != before) Save(data, entries);
        }

        /// <summary>Marks one entry as seen, or every entry when id is null.</summary>
        public static void MarkSeen(IDictionary<string, string> data, string id = null)
        {
            if (data == null) return;
            List<Entry> entries = Load(data);
            bool changed = false;
            foreach (Entry e in entries)
                if (!e.Seen && (id == null || e.Id == id)) { e.Seen = true; changed = true; }
            if (changed) Save(data, entries);
        }

        static void Save(IDictionary<string, string> data, List<Entry> entries)
        {
            var sb = new StringBuilder();
            foreach (Entry e in entries)
            {
                if (sb.Length > 0) sb.Append('\n');
                sb.Append(e.Seen ? '1' : '0').Append('|').Append(e.Day.ToString(CultureInfo.InvariantCulture)).Append('|').Append(e.Id);
            }
            data[Key] = sb.ToString();
        }
    }
}
