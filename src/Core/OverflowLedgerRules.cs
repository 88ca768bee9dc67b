/*
 * Keeps lists of overflow records keyed by an owner number and a source string, and stores them in
 * a versioned binary format carried as Base64 in a string dictionary. Replace is the write path
 * behind Restore and AddProjection: it copies the records, passes them through
 * OverflowRules.Project, and test-encodes the result so size limits throw before any state
 * changes. CharacterPages splits the ledger into one main page plus one page per shadow source,
 * and TryReadCharacter joins them back together, rejecting bad or duplicate pages.
 * OverflowRecoveryRules builds and parses grave source strings and picks where recovered overflow
 * goes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyriBex.Core {
    public sealed class OverflowLedgerRules {
        public const string Key = "miteren.cyribex.overflow.v1";
        /// <summary>
        /// The recovery and unreadable prefixes are only matched by CaptureCharacter and
        /// RestoreCharacter; CharacterPages never writes keys under them.
        /// </summary>
        public const string RecoveryPrefix = "miteren.cyribex.overflow.v1.recovery:";
        public const string UnreadablePrefix = "miteren.cyribex.overflow.v1.unreadable:";
        /// <summary>
        /// Page keys are this prefix plus a running index (0, 1, 2, ...), one page per shadow
        /// source; shadow identities themselves use a different prefix, checked by IsShadow.
        /// </summary>
        public const string ShadowPagePrefix = "miteren.cyribex.overflow.v1.shadows.v1:";
        private sealed class Source {
            public long Owner;
            public string Identity;
            public List<OverflowRules.Record> Items = new List<OverflowRules.Record>();
        }

        /// <summary>
        /// Replace and Decode never store an empty item list, and they keep each owner plus
        /// identity pair unique; TryReadCharacter enforces the same uniqueness across pages.
        /// </summary>
        private readonly List<Source> _sources = new List<Source>();
        internal bool IsEmpty { get { return _sources.Count == 0; } }

        public IEnumerable<string> Sources(long owner) {
            // ToArray returns a snapshot, so a caller can call Replace while iterating the result.
            return _sources.Where(s => s.Owner == owner).Select(s => s.Identity).ToArray();
        }

        public bool Has(long owner, string source) {
            return _sources.Any(s => s.Owner == owner && s.Identity == source);
        }

        public string[] Tokens(long owner, string source) {
            Source entry = _sources.Find(s => s.Owner == owner && s.Identity == source);
            return entry == null ? Array.Empty<string>() : entry.Items.Select(r => r.Id).ToArray();
        }

        public List<OverflowRules.Record> Get(long owner, string source) {
            Source entry = _sources.Find(s => s.Owner == owner && s.Identity == source);
            // Deep copies are returned, so the caller can edit the list and its byte arrays
            // without touching the ledger until it calls Replace.
            return entry == null ? new List<OverflowRules.Record>() : entry.Items.Select(Copy).ToList();
        }

        public static bool OwnerKnown(long owner) {
            return owner != 0L;
        }

        public void Replace(long owner, string source, IEnumerable<OverflowRules.Record> records) {
            // Owner 0 means unknown; identities of 1 to 256 characters match what Decode accepts.
            if (!OwnerKnown(owner) || string.IsNullOrEmpty(source) || source.Length > 256)
                throw new InvalidDataException("Invalid overflow owner or source");
            List<OverflowRules.Record> copy = records.Select(Copy).ToList(); OverflowRules.Project(copy, 255, 255, null);
            Source entry = new Source { Owner = owner, Identity = source, Items = copy };
            // The old entry is filtered out and the new one appended, so a replaced source moves
            // to the end; an empty list just removes the source.
            List<Source> next = _sources.Where(s => s.Owner != owner || s.Identity != source).ToList(); if (copy.Count != 0) next.Add(entry);
            // The encoded bytes are discarded; the call is here so the 4096-source, 4096-record
            // and 8 MiB limits throw before _sources changes, leaving the ledger intact on
            // failure.
            EncodeSources(next.Where(s => !IsShadow(s.Identity)).ToList());
            // A shadow source gets its own page, so it is also checked alone against the same
            // limits.
            if (IsShadow(source)) EncodeSources(new List<Source> { entry });
            _sources.Clear(); _sources.AddRange(next);
        }

        public List<OverflowRules.Record> Restore(long owner, string source, IEnumerable<OverflowRules.Record> visible,
            Func<OverflowRules.Record, int> maximum, int width, int height) {
            // Get returns a private copy, which is passed to OverflowRules.Restore and then
            // written back whole, so the stored entry matches that list after the call; if it ends
            // empty, the source is dropped.
            List<OverflowRules.Record> saved = Get(owner, source);
            List<OverflowRules.Record> restored = OverflowRules.Restore(visible, saved, maximum, width, height, null, null, null);
            Replace(owner, source, saved);
            return restored;
        }

        public void AddProjection(long owner, string source, IEnumerable<OverflowRules.Record> live, int width, int height) {
            List<OverflowRules.Record> current = Get(owner, source);
            // Only the Overflow part of the projection is appended after the records already saved
            // for this source, then stored through Replace.
            current.AddRange(OverflowRules.Project(live, width, height, null).Overflow);
            Replace(owner, source, current);
        }

        private static bool IsShadow(string source) {
            return source.StartsWith("miteren.cyribex.overflow.shadow.v1:", StringComparison.Ordinal);
        }

        public OverflowLedgerRules Clone() {
            OverflowLedgerRules clone = new OverflowLedgerRules();
            // Records and their byte arrays are copied, so edits to the clone never reach this
            // ledger.
            clone._sources.AddRange(_sources.Select(s => new Source {
                Owner = s.Owner, Identity = s.Identity,
                Items = s.Items.Select(Copy).ToList()
            }));
            return clone;
        }

        public static Dictionary<string, string> CaptureCharacter(IDictionary<string, string> data) {
            // The result is a new ordinal dictionary, which RestoreCharacter relies on to remove
            // keys from data while iterating it.
            return data.Where(p => p.Key == Key || p.Key.StartsWith(ShadowPagePrefix, StringComparison.Ordinal) || p.Key.StartsWith(RecoveryPrefix, StringComparison.Ordinal) || p.Key.StartsWith(UnreadablePrefix, StringComparison.Ordinal)).ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
        }

        public static void RestoreCharacter(IDictionary<string, string> data, IDictionary<string, string> snapshot) {
            // Every captured ledger key is removed first, so a key absent from the snapshot does
            // not survive the restore.
            foreach (string key in CaptureCharacter(data).Keys) data.Remove(key);
            foreach (KeyValuePair<string, string> pair in snapshot) data[pair.Key] = pair.Value;
        }

        public Dictionary<string, string> CharacterPages() {
            Dictionary<string, string> pages = new Dictionary<string, string>(StringComparer.Ordinal);
            byte[] main = EncodeSources(_sources.Where(s=>!IsShadow(s.Identity)).ToList());
            // An encoding with no sources is 8 bytes (int32 version plus int32 count of zero), so
            // the main page is written only when a non-shadow source exists.
            if (main.Length != 8) pages[Key] = Convert.ToBase64String(main);
            int page = 0;
            foreach (Source entry in _sources.Where(s=>IsShadow(s.Identity)))
                pages[ShadowPagePrefix + page++] = Convert.ToBase64String(EncodeSources(new List<Source>{entry}));
            return pages;
        }

        public static bool TryReadCharacter(IDictionary<string, string> data, out OverflowLedgerRules ledger) {
            // A missing or empty main page decodes to an empty ledger and still succeeds, so
            // shadow pages alone can be read.
            data.TryGetValue(Key, out string text);
            if (!TryDecodeText(text, out ledger)) return false;
            HashSet<string> keys = new HashSet<string>(ledger._sources.Select(s=>s.Owner + ":" + s.Identity), StringComparer.Ordinal);
            foreach (KeyValuePair<string,string> pair in data.Where(p=>p.Key.StartsWith(ShadowPagePrefix, StringComparison.Ordinal))) {
                // Each shadow page must hold exactly one shadow source; an empty, undecodable or
                // mixed page fails the whole read.
                if (string.IsNullOrEmpty(pair.Value) || !TryDecodeText(pair.Value, out OverflowLedgerRules page) || page._sources.Count!=1 || !IsShadow(page._sources[0].Identity)) return false;
                // A pair already seen on the main page or an earlier page fails the read instead
                // of merging.
                Source entry = page._sources[0]; if (!keys.Add(entry.Owner + ":" + entry.Identity)) return false; ledger._sources.Add(entry);
            }
            return true;
        }

        public byte[] Encode() {
            return EncodeSources(_sources);
        }

        private static OverflowRules.Record Copy(OverflowRules.Record item) {
            if (item == null || item.Data == null) throw new InvalidDataException("Invalid overflow item");
            // The byte array is cloned, so the stored record never shares Data with the caller's
            // record.
            OverflowRules.Record copy = item.Copy(item.Count);
            copy.Data = (byte[])item.Data.Clone();
            return copy;
        }

        private static byte[] EncodeSources(List<Source> sources) {
            // The limits match Decode: at most 4096 sources and 4096 records in total across all
            // sources.
            if(sources.Count>4096 || sources.Sum(s=>(long)s.Items.Count)>4096) throw new InvalidDataException("Overflow source limit exceeded");
            using (MemoryStream stream = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8)) {
                    // Layout: int32 version 1, int32 source count, then per source int64 owner,
                    // identity text and int32 record count. Each record holds Id text, Origin
                    // text, five int32 fields, then an int32 length and the raw Data bytes.
                    writer.Write(1);
                    writer.Write(sources.Count);
                    foreach (Source source in sources) {
                        writer.Write(source.Owner);
                        WriteText(writer, source.Identity);
                        writer.Write(source.Items.Count);
                        foreach (OverflowRules.Record item in source.Items) {
                            WriteText(writer, item.Id);
                            // A null Origin is written as the Id, so after a round trip Origin
                            // equals Id.
                            WriteText(writer, item.Origin ?? item.Id);
                            writer.Write(item.Offset);
                            writer.Write(item.X);
                            writer.Write(item.Y);
                            writer.Write(item.Count);
                            writer.Write(item.Maximum);
                            writer.Write(item.Data.Length);
                            writer.Write(item.Data);
                        }
                        // The size is checked after each whole source against 8 MiB (8 << 20 =
                        // 8,388,608 bytes).
                        if (stream.Length>8<<20) throw new InvalidDataException("Overflow byte limit exceeded");
                    }
                    return stream.ToArray();
                }
            }
        }
        public static bool TryDecode(byte[] bytes, out OverflowLedgerRules ledger) {
            try{ledger=Decode(bytes); return true;}catch(Exception e)when(Recoverable(e)){ledger=new OverflowLedgerRules();return false;}
        }
        public static bool TryDecodeText(string text,out OverflowLedgerRules ledger) {
            ledger=new OverflowLedgerRules(); if(string.IsNullOrEmpty(text))return true;
            // Text longer than the Base64 length of 8 MiB, (8,388,610 / 3) * 4 = 11,184,812
            // characters, is rejected before decoding.
            if(text.Length>((8<<20)+2)/3*4)return false;
            try{ledger=Decode(Convert.FromBase64String(text));return true;}catch(Exception e)when(Recoverable(e)){ledger=new OverflowLedgerRules();return false;}
        }
        public static bool Recoverable(Exception exception) {
            // These cover Base64 format errors, strict UTF-8 failures (subclasses of
            // ArgumentException), truncated input and the limit checks; other exceptions
            // propagate.
            return exception is InvalidDataException || exception is EndOfStreamException || exception is ArgumentException ||
                exception is IOException || exception is OverflowException || exception is FormatException || exception is InvalidOperationException;
        }
        public static OverflowLedgerRules Decode(byte[] bytes) {
            OverflowLedgerRules ledger = new OverflowLedgerRules();
            if (bytes == null || bytes.Length == 0) return ledger;
            if (bytes.Length>8<<20) throw new InvalidDataException("Overflow byte limit exceeded");
            using (MemoryStream stream = new MemoryStream(bytes, false)) {
                using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8)) {
                    if (reader.ReadInt32() != 1) throw new InvalidDataException("Unsupported overflow version");
                    int sources = ReadCount(reader, 4096), records = 0;
                    HashSet<string> keys=new HashSet<string>(StringComparer.Ordinal);
                    for (int s = 0; s < sources; s++) {
                        long owner = reader.ReadInt64();
                        string source = ReadText(reader, 256);
                        if(!OwnerKnown(owner) || string.IsNullOrEmpty(source)) throw new InvalidDataException("Invalid overflow owner or source");
                        // The owner and identity are joined with a colon to detect a repeated
                        // source; this raises an error rather than merging the two.
                        if(!keys.Add(owner+":"+source)) throw new InvalidDataException("Duplicate overflow source");
                        List<OverflowRules.Record> items = new List<OverflowRules.Record>();
                        int count = ReadCount(reader, 4096);
                        records += count;
                        // The record limit is a running total over all sources, so two sources of
                        // 3000 records each fail on the second.
                        if(records>4096) throw new InvalidDataException("Overflow record limit exceeded");
                        for (int i = 0; i < count; i++) {
                            OverflowRules.Record item = new OverflowRules.Record { Id = ReadText(reader, 128), Origin = ReadText(reader, 128), Offset = reader.ReadInt32(),
                                X = reader.ReadInt32(), Y = reader.ReadInt32(), Count = reader.ReadInt32(), Maximum = reader.ReadInt32() };
                            int dataCount = ReadCount(reader, 8<<20);
                            // BinaryReader.ReadBytes returns a short array at the end of the
                            // stream, so the remaining length is checked first to treat truncation
                            // as an error.
                            if(dataCount>stream.Length-stream.Position) throw new EndOfStreamException();
                            item.Data = reader.ReadBytes(dataCount);
                            items.Add(item);
                        }
                        OverflowRules.Project(items, 255, 255, null);
                        // An empty source is dropped, matching Replace, so a stored empty list
                        // never reappears.
                        if (items.Count != 0) ledger._sources.Add(new Source { Owner = owner, Identity = source, Items = items });
                    }
                    // Bytes left over after the last source make the whole decode fail.
                    if (stream.Position != stream.Length) throw new InvalidDataException("Trailing overflow data");
                }
            }
            return ledger;
        }

        private static int ReadCount(BinaryReader reader, int maximum) {
            int count = reader.ReadInt32();
            if (count < 0 || count > maximum) throw new InvalidDataException("Invalid overflow length");
            return count;
        }

        private static void WriteText(BinaryWriter writer, string value) {
            // The strict encoder throws on unpaired surrogates instead of writing replacement
            // bytes.
            byte[] bytes = new UTF8Encoding(false, true).GetBytes(value);
            writer.Write(bytes.Length);
            writer.Write(bytes);
        }

        private static string ReadText(BinaryReader reader, int maximum) {
            // The byte cap is four times the character cap, for example 1024 bytes for a
            // 256-character identity; the character length is checked again after decoding.
            int count = ReadCount(reader, maximum * 4);
            if(count>reader.BaseStream.Length-reader.BaseStream.Position) throw new EndOfStreamException();
            string value = new UTF8Encoding(false, true).GetString(reader.ReadBytes(count));
            if (value.Length > maximum) throw new InvalidDataException("Invalid overflow identifier");
            return value;
        }
    }

    public static class OverflowRecoveryRules {
        public const string GravePrefix = "inventory:grave:";

        public static string Source(long world, long token) {
            // For example, world 7 and token 42 give "inventory:grave:7:token:42".
            return GravePrefix + world.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":token:" + token.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static string Source(long world, long user, uint id) {
            return GravePrefix + world.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + user.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":" + id.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        public static bool TrySource(string source, out long world, out long user, out uint id) {
            world = 0L; user = 0L; id = 0;
            if (source == null || source.Length > 256 || !source.StartsWith(GravePrefix, StringComparison.Ordinal)) return false;
            string[] parts = source.Substring(GravePrefix.Length).Split(':');
            // NumberStyles.Integer accepts a leading sign and surrounding whitespace, and each
            // number must be nonzero. The token form fails here because "token" does not parse as
            // a long.
            return parts.Length == 3 && long.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out world) && world != 0L
                && long.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out user) && user != 0L
                && uint.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out id) && id != 0;
        }

        public static bool TryStableSource(string source, out long world, out long token) {
            world = 0L; token = 0L;
            if (source == null || source.Length > 256 || !source.StartsWith(GravePrefix, StringComparison.Ordinal)) return false;
            string[] parts = source.Substring(GravePrefix.Length).Split(':');
            // The middle part must be exactly "token"; "inventory:grave:7:token:42" yields world 7
            // and token 42.
            return parts.Length == 3 && parts[1] == "token" && long.TryParse(parts[0], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out world) && world != 0L
                && long.TryParse(parts[2], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out token) && token != 0L;
        }
        /// <summary>
        /// Either source form counts, and since world 0 never parses, InWorld is false for world 0.
        /// </summary>
        internal static bool InWorld(string source, long world) { long sourceWorld,tokenOrUser;uint id;return (TryStableSource(source,out sourceWorld,out tokenOrUser)||TrySource(source,out sourceWorld,out tokenOrUser,out id)) && sourceWorld==world; }
        internal static bool LegacyIdCanIdentify(long user) { return user != 1L; }
        /// <summary>
        /// Checks run in order: wrong world, wrong owner or unknown existence gives Wait; a missing
        /// source gives Owner; an unloaded one gives Wait. Otherwise authority picks the result, so
        /// a loaded, existing, non-authoritative source gives ClaimSource.
        /// </summary>
        public static OverflowDestination Destination(bool sameWorld, bool correctOwner, bool? sourceExists, bool loaded, bool authoritative) {
            if (!sameWorld || !correctOwner || !sourceExists.HasValue) return OverflowDestination.Wait;
            if (sourceExists == false) return OverflowDestination.Owner;
            if (!loaded) return OverflowDestination.Wait;
            return authoritative ? OverflowDestination.Source : OverflowDestination.ClaimSource;
        }
    }
}
