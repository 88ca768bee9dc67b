/*
 * Rewrites a stored binary item list so that it fits a native container of a given width, and
 * later reverses the change. Project reads the list, keeps items that already sit in a valid cell,
 * splits oversized stacks into extra cells, and withholds what cannot be placed. It records these
 * in a side blob called the field, along with each written stack's original cell and group, a
 * stamp of the written bytes and any trailing bytes. Restore reads the field back, rejoins split
 * stacks when the stamp still matches, and places withheld items into free cells. The custody
 * methods move withheld items between the field and separate blobs and lay them out as a recovery
 * chest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyriBex.Core;

public static class ContainerProjectionRules
{
    public const string FieldKey = "miteren.cyribex.unload.v1";
    public const int ItemVersion = 110;
    /// <summary>
    /// Highest row index; Cell packs y above the low 8 bits, so rows run 0..255.
    /// </summary>
    public const int LastRow = 255;
    /// <summary>
    /// Upper bound for the projected width; Project clamps nativeWidth into 1..255.
    /// </summary>
    public const int MaxWidth = 255;
    /// <summary>
    /// First byte of every encoded field; ReadField rejects any other value.
    /// </summary>
    private const byte FieldVersion = 3;
    /// <summary>
    /// Shared empty array for "no tail". Several methods also return it as an empty field, which
    /// ReadField reads back as a default layout.
    /// </summary>
    private static readonly byte[] None = new byte[0];

    /// <summary>
    /// One item entry. Head holds the first four bytes, and Rest holds the raw bytes of every
    /// optional section after the count, kept verbatim so that writing reproduces them.
    /// </summary>
    public sealed class Piece
    {
        public int Prefab, X, Y, Count;
        internal byte[] Head, Rest;
        internal byte World;
        internal byte Flags;
        internal ushort Quality;

        /// <summary>
        /// Copies the entry to a new cell and count. Head and Rest are shared by reference, not
        /// cloned, so changing their bytes in one copy changes all copies.
        /// </summary>
        public Piece At(int x, int y, int count)
        {
            return new Piece
            {
                Prefab = Prefab,
                X = x,
                Y = y,
                Count = count,
                Head = Head,
                Rest = Rest,
                World = World,
                Flags = Flags,
                Quality = Quality,
            };
        }

        /// <summary>
        /// Bit 0x08 only says whether a count follows, and Write recomputes it from Count, so it is
        /// masked out. Stacks of the same item with counts 1 and 5 therefore compare equal.
        /// </summary>
        public bool SameItem(Piece other)
        {
            return other != null && Prefab == other.Prefab && World == other.World &&
                Quality == other.Quality && ((Flags ^ other.Flags) & ~0x08) == 0 &&
                Same(Head, other.Head) && Same(Rest, other.Rest);
        }

        internal void Write(BinaryWriter writer)
        {
            // Count 1 is implied when 0x08 is clear, so the bit is set exactly when another value
            // must be stored. The order of writes mirrors ReadPiece.
            byte flags = (byte)(Count != 1 ? Flags | 0x08 : Flags & ~0x08);
            writer.Write(Head);
            writer.Write((byte)X);
            writer.Write((byte)Y);
            writer.Write(World);
            writer.Write(flags);
            if ((flags & 0x04) != 0) writer.Write(Quality);
            if ((flags & 0x08) != 0) writer.Write((ushort)Count);
            writer.Write(Rest);
        }
    }

    /// <summary>
    /// Result of the prefab lookup passed to Project. Unknown (Known false) makes Project stop and
    /// request a retry, Ours marks items that are withheld whole, and Plain carries the stack
    /// maximum.
    /// </summary>
    public readonly struct Kind
    {
        public static readonly Kind Unknown = default;
        public static readonly Kind Ours = new(true, true, 0);
        public readonly bool Known, CyriBexOnly;
        public readonly int Maximum;

        private Kind(bool known, bool ours, int maximum)
        {
            Known = known;
            CyriBexOnly = ours;
            Maximum = maximum;
        }

        public static Kind Plain(int maximum)
        {
            return new Kind(true, false, maximum);
        }
    }

    public sealed class Saved
    {
        public byte[] Items, Field;
    }

    public sealed class Restored
    {
        public byte[] Items, Field;
        public bool Exact;
    }

    /// <summary>
    /// Decoded form of the field. X, Y and Group are parallel lists with one entry per stack
    /// written by Project, giving the original cell and the index of the original item the stack
    /// came from.
    /// </summary>
    private sealed class Layout
    {
        public bool Projected;
        public ulong Stamp;
        public int Width;
        public readonly List<int> X = new(), Y = new(), Group = new();
        public byte[] Tail = None;
        public readonly List<Held> Held = new();
    }

    /// <summary>
    /// An item kept out of the written list. Group names the original item's written stacks so that
    /// Restore can merge the item back, or is -1 when there are none.
    /// </summary>
    private sealed class Held
    {
        public Piece Item;
        public int Group = -1;
    }

    private static bool Same(byte[] a, byte[] b)
    {
        if (a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }

    /// <summary>
    /// Exceptions that mean the input bytes are bad; any other exception propagates. Invalid UTF-8
    /// raises DecoderFallbackException, which derives from ArgumentException and so also lands
    /// here.
    /// </summary>
    private static bool Malformed(Exception exception)
    {
        return exception is InvalidDataException or IOException or ArgumentException
            or FormatException or OverflowException;
    }

    /// <summary>
    /// Deterministic string hash, unlike string.GetHashCode on .NET Core, which is randomized per
    /// process. Even-indexed characters feed one djb2-style xor chain and odd-indexed ones feed
    /// another, stopping at the end or at the first NUL. For "ab", hash takes 'a' and other takes
    /// 'b', and the result is hash + other * 1566083941 with wraparound.
    /// </summary>
    public static int StableHash(string text)
    {
        int hash = 5381, other = 5381;
        for (int i = 0; i < text.Length && text[i] != '\0'; i += 2)
        {
            hash = ((hash << 5) + hash) ^ text[i];
            if (i == text.Length - 1 || text[i + 1] == '\0') break;
            other = ((other << 5) + other) ^ text[i + 1];
        }
        return hash + (other * 1566083941);
    }

    /// <summary>
    /// Skips a string written by BinaryWriter: a 7-bit encoded byte length, low group first, where
    /// a set high bit means another byte follows. The bytes 0x85 0x01 give 5 + (1 &lt;&lt; 7) =
    /// 133. A sixth length byte throws as malformed.
    /// </summary>
    private static void Skip(BinaryReader reader)
    {
        int length = 0, shift = 0;
        byte part;
        do
        {
            if (shift > 28) throw new InvalidDataException("text length");
            part = reader.ReadByte();
            length |= (part & 0x7f) << shift;
            shift += 7;
        } while ((part & 0x80) != 0);
        // A short read means the data ended inside the string.
        if (length < 0 || reader.ReadBytes(length).Length != length) throw new EndOfStreamException();
    }

    /// <summary>
    /// Reads one entry in the format used from version 108 on. The optional sections are parsed
    /// only to find their end and to pick up the prefab hash. The stream is then rewound and the
    /// same bytes are taken raw as Rest, so their content is kept byte for byte.
    /// </summary>
    private static Piece ReadPiece(BinaryReader reader, int version = ItemVersion)
    {
        // Quality defaults to 1 when flag 0x04 is absent, matching Write, which stores it only
        // when the flag is set.
        Piece item = new() { Head = reader.ReadBytes(4), Quality = 1 };
        if (item.Head.Length != 4) throw new EndOfStreamException();
        item.X = reader.ReadByte();
        item.Y = reader.ReadByte();
        item.World = reader.ReadByte();
        item.Flags = reader.ReadByte();
        if ((item.Flags & 0x04) != 0) item.Quality = reader.ReadUInt16();
        item.Count = (item.Flags & 0x08) != 0 ? reader.ReadUInt16() : 1;
        Stream stream = reader.BaseStream;
        long start = stream.Position;
        if ((item.Flags & 0x10) != 0) reader.ReadInt32();
        if ((item.Flags & 0x20) != 0) { reader.ReadInt64(); Skip(reader); }
        if ((item.Flags & 0x40) != 0) item.Prefab = reader.ReadInt32();
        if ((item.Flags & 0x80) != 0)
        {
            int pairs = reader.ReadByte();
            // One byte holds counts below 128. With its high bit set, the low 7 bits become the
            // high part of a 15-bit count, so 0x81 0x2C reads as 300.
            if ((pairs & 0x80) != 0) pairs = ((pairs & 0x7f) << 8) | reader.ReadByte();
            for (int i = 0; i < pairs; i++) { Skip(reader); Skip(reader); }
        }
        // Versions 109 and later end each entry with one extra byte.
        if (version >= 109) reader.ReadByte();
        int length = (int)(stream.Position - start);
        stream.Position = start;
        item.Rest = reader.ReadBytes(length);
        // Normalizes Rest to the current layout. Older entries gain a zero final byte, and for
        // version 109 that byte is forced to zero, so every Rest ends with the byte Write expects.
        if (version < 109) item.Rest = item.Rest.Concat(new byte[1]).ToArray();
        else if (version == 109) item.Rest[item.Rest.Length - 1] = 0;
        return item;
    }

    /// <summary>
    /// Reads one entry of versions 100 to 107 field by field and rebuilds it in the newer shape, so
    /// the rest of the code handles a single form. Each field is read only from the version that
    /// introduced it.
    /// </summary>
    private static Piece ReadOld(BinaryReader reader, int version)
    {
        string prefab = reader.ReadString();
        int count = reader.ReadInt32();
        float durability = reader.ReadSingle();
        int x = reader.ReadInt32();
        int y = reader.ReadInt32();
        bool equipped = reader.ReadBoolean();
        int quality = version >= 101 ? reader.ReadInt32() : 1;
        int variant = version >= 102 ? reader.ReadInt32() : 0;
        long crafter = 0;
        string crafterName = "";
        if (version >= 103) { crafter = reader.ReadInt64(); crafterName = reader.ReadString(); }
        List<string> values = new();
        int world = 0;
        bool equipment = false, hideTitle = false;
        if (version >= 104)
        {
            int storedPairs = reader.ReadInt32();
            // The cap keeps the pair count within the 15 bits the newer encoding can hold.
            if (storedPairs < 0 || storedPairs > 32767) throw new InvalidDataException("pairs");
            for (int i = 0; i < storedPairs * 2; i++) values.Add(reader.ReadString());
        }
        if (version >= 105) world = reader.ReadInt32();
        if (version >= 106) equipment = reader.ReadBoolean();
        if (version == 107) hideTitle = reader.ReadBoolean();
        // Every value must fit the byte or ushort it is packed into below.
        if (x < 0 || x > 255 || y < 0 || y > 255 || count < 0 || count > 65535 ||
            quality is < 0 or > 65535 || world is < 0 or > 255 || float.IsNaN(durability) ||
            float.IsInfinity(durability)) throw new InvalidDataException("item");

        // Durability is kept as hundredths in the four Head bytes, truncated, so 57.5 becomes
        // 5750. The prefab name is reduced to its StableHash.
        Piece item = new() { X = x, Y = y, Count = count, World = (byte)world, Quality = (ushort)quality, Head = BitConverter.GetBytes((int)(durability * 100f)), Prefab = prefab.Length != 0 ? StableHash(prefab) : 0 };
        // Flag bits follow ReadPiece: 1 and 2 for the two booleans, 4 quality, 16 variant, 32
        // crafter, 64 prefab and 128 pairs. Bit 8 is left for Write to set.
        item.Flags = (byte)(((equipment ? 1 : 0) | (equipped ? 2 : 0) | (quality != 1 ? 4 : 0) |
            (variant != 0 ? 16 : 0) | (crafter != 0 ? 32 : 0) | (prefab.Length != 0 ? 64 : 0) |
            (values.Count != 0 ? 128 : 0)));

        using MemoryStream extra = new(); using BinaryWriter writer = new(extra);
        // Optional sections are written in the order ReadPiece walks them, so Rest round-trips
        // through Write and ReadPiece.
        if (variant != 0) writer.Write(variant);
        if (crafter != 0) { writer.Write(crafter); writer.Write(crafterName); }
        if (prefab.Length != 0) writer.Write(item.Prefab);
        if (values.Count != 0)
        {
            int pairCount = values.Count / 2;
            // Pair counts under 128 take one byte. Larger ones set the high bit and spread 15 bits
            // over two bytes, which is why storedPairs is capped at 32767.
            if (pairCount < 128) writer.Write((byte)pairCount); else { writer.Write((byte)(128 | (pairCount >> 8))); writer.Write((byte)pairCount); }
            foreach (string value in values) writer.Write(value);
        }
        // The final byte that entries from version 109 on carry.
        writer.Write((byte)(hideTitle ? 1 : 0));
        item.Rest = extra.ToArray();
        return item;
    }

    internal static bool TryRead(byte[] stored, out List<Piece> items, out byte[] tail)
    {
        return TryRead(stored, out items, out tail, out _);
    }

    /// <summary>
    /// Null input counts as an empty list with no tail. The count is a ushort from version 108 on
    /// and an int before that. Bytes after the last entry are returned as the tail rather than
    /// rejected.
    /// </summary>
    private static bool TryRead(byte[] stored, out List<Piece> items, out byte[] tail, out int version)
    {
        items = new(); tail = None; version = ItemVersion; if (stored == null) return true;
        try
        {
            using MemoryStream memory = new(stored, false); using BinaryReader reader = new(memory, new UTF8Encoding(false, true));
            version = reader.ReadInt32();
            // Versions outside 100..110 are refused without throwing.
            if (version is < 100 or > ItemVersion) return false;
            int count = version >= 108 ? reader.ReadUInt16() : reader.ReadInt32();
            if (count < 0 || count > 65535) return false;
            for (int i = 0; i < count; i++) items.Add(version >= 108 ? ReadPiece(reader, version) : ReadOld(reader, version));
            tail = reader.ReadBytes((int)(memory.Length - memory.Position));
            return true;
        }
        catch (Exception exception) when (Malformed(exception))
        {
            // Outputs are reset so that a partly read list never escapes.
            items = new(); tail = None; return false;
        }
    }

    /// <summary>
    /// Decodes Base64 text; null, empty or invalid text yields null instead of throwing.
    /// </summary>
    public static byte[] FromText(string text)
    {
        if (string.IsNullOrEmpty(text)) return null;
        try { return Convert.FromBase64String(text); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Always writes the current version with a ushort count, whatever version the items were read
    /// from.
    /// </summary>
    private static byte[] Write(IList<Piece> items)
    {
        if (items.Count > 65535) throw new InvalidOperationException("Item list exceeds the native save format");
        using MemoryStream memory = new(); using BinaryWriter writer = new(memory);
        writer.Write(ItemVersion);
        writer.Write((ushort)items.Count);
        foreach (Piece item in items) item.Write(writer);
        return memory.ToArray();
    }

    /// <summary>
    /// 64-bit FNV-1a over the first length bytes, with the length xored in at the end.
    /// </summary>
    private static ulong Stamp(byte[] bytes, int length)
    {
        ulong hash = 14695981039346656037;
        for (int i = 0; i < length; i++) { hash ^= bytes[i]; hash *= 1099511628211; }
        return hash ^ (ulong)length;
    }

    /// <summary>
    /// Packs a cell into one int with x in the low 8 bits, so (3, 2) becomes 515. Requires x below
    /// 256.
    /// </summary>
    private static int Cell(int x, int y) { return (y << 8) | x; }

    public static Saved Project(byte[] stored, byte[] field, int nativeWidth, Func<int, Kind> kind, bool force = false)
    {
        return Project(stored, field, nativeWidth, kind, force, out _);
    }

    /// <summary>
    /// Returns null when nothing needs to change or the data cannot be handled. retry is set only
    /// when a prefab is not yet known. worldCustody lets items that do not fit be withheld instead
    /// of aborting.
    /// </summary>
    internal static Saved Project(
        byte[] stored,
        byte[] field,
        int nativeWidth,
        Func<int, Kind> kind,
        bool force,
        out bool retry,
        bool worldCustody = false)
    {
        retry = false;
        if (stored == null || !TryRead(stored, out List<Piece> items, out byte[] trailer, out int storedVersion) ||
            !ReadField(field, out Layout previous)) return null;
        // The stored bytes are a list this method already wrote, with extra bytes appended after
        // it. The appended part moves into the field, and the list itself is returned without it.
        if (trailer.Length != 0 && Matches(stored, trailer, previous))
        {
            previous.Tail = trailer;
            return new Saved
            {
                Items = stored.Take(stored.Length - trailer.Length).ToArray(),
                Field = Encode(previous),
            };
        }
        // layout.Width starts at the clamped native width and grows to cover the rightmost
        // original column, which Restore uses to size its grid.
        int width = Math.Max(1, Math.Min(MaxWidth, nativeWidth));
        Layout layout = new() { Projected = true, Width = width, Tail = trailer.Length != 0 ? trailer : previous.Tail };
        List<Piece> compact = new();
        List<int> maximums = new();
        List<bool> native = new();
        HashSet<int> retained = new();
        // exact stays true only when no rewrite is needed. That means no trailer, not forced, the
        // current version, every item in its own valid cell within its stack limit, and nothing
        // withheld.
        bool exact = trailer.Length == 0 && !force && storedVersion == ItemVersion;
        int plainCount = 0;
        foreach (var item in items)
        {
            layout.Width = Math.Max(layout.Width, item.X + 1);
            // Entries without a prefab are given their own count as maximum, so they are never
            // split.
            var itemKind = item.Prefab == 0 ? Kind.Plain(item.Count) : kind(item.Prefab);
            if (!itemKind.Known) { retry = true; return null; }
            if (itemKind.CyriBexOnly) { layout.Held.Add(new Held { Item = item }); exact = false; continue; }
            if (item.Prefab == 0) plainCount++;
            int maximum = Math.Max(1, itemKind.Maximum);
            // An entry keeps its cell only if the cell lies inside the width and row range and no
            // earlier entry claimed it. Entries without a prefab always count as placed and claim
            // no cell.
            bool container = item.Prefab == 0 || item.X < width && item.Y <= LastRow && retained.Add(Cell(item.X, item.Y));
            if (!container || item.Count > maximum) exact = false;
            compact.Add(item); maximums.Add(maximum); native.Add(container);
        }
        // A list that already fits while the previous projected field still holds items is
        // returned unchanged, so those items stay recorded.
        if (exact && previous.Held.Count != 0 && previous.Projected && worldCustody)
            return new Saved { Items = stored, Field = field };
        // Nothing to do here. A non-projected field that still holds items falls through and is
        // rebuilt.
        if (exact && (previous.Projected || previous.Held.Count == 0)) return null;

        // Cells left for extra stacks, also capped so that the written count stays within 65535
        // after the plain entries. Width 8 with 10 kept cells gives 2048 − 10 = 2038.
        int reserved = Math.Min(width * 256, 65535 - plainCount) - retained.Count;
        int free = 0, group = 0; List<Piece> walked = new();
        for (int index = 0; index < compact.Count; index++)
        {
            Piece item = compact[index];
            // Stacks needed is the count divided by the maximum, rounded up, and at least one. An
            // entry in its own cell gets that cell on top of the reserve. Count 250 with maximum
            // 100 needs 3 stacks: the original cell plus two reserved ones.
            int needed = Math.Min(Math.Max(1, (item.Count + maximums[index] - 1) / maximums[index]), reserved + (native[index] ? 1 : 0));
            reserved -= Math.Max(0, needed - (native[index] ? 1 : 0));
            int left = item.Count;
            for (int part = 0; part < needed; part++)
            {
                int x = item.X, y = item.Y;
                if (part != 0 || !native[index])
                {
                    while (!retained.Add(Cell(free % width, free / width))) free++;
                    x = free % width; y = free / width; free++;
                }
                int amount = Math.Min(left, maximums[index]);
                walked.Add(item.At(x, y, amount)); left -= amount;
                // Each written stack records the original item's cell and group in step with
                // walked, so TryRejoin can undo the split.
                layout.X.Add(item.X); layout.Y.Add(item.Y); layout.Group.Add(group);
            }
            // An entry that lay inside the width but lost its cell and could not be placed fully
            // aborts the projection, unless custody is allowed.
            if (left > 0 && !native[index] && item.X < width && !worldCustody) return null;
            // The unplaced rest is withheld and tied to the group of its written stacks. When no
            // stack was written, the group is -1.
            if (left > 0) layout.Held.Add(new Held { Group = needed != 0 ? group : -1, Item = item.At(item.X, item.Y, left) });
            if (needed != 0) group++;
        }
        // Items withheld earlier are carried over without a group, since the old group indices no
        // longer apply.
        foreach (Held stale in previous.Held) layout.Held.Add(new Held { Item = stale.Item });
        byte[] itemsBytes = Write(walked);
        // The stamp lets a later call recognize exactly these bytes.
        layout.Stamp = Stamp(itemsBytes, itemsBytes.Length);
        return new Saved { Items = itemsBytes, Field = Encode(layout) };
    }

    /// <summary>
    /// True when the stored bytes, minus the tail, are the list this layout was stamped with.
    /// </summary>
    private static bool Matches(byte[] stored, byte[] tail, Layout layout)
    {
        return layout.Projected && stored != null &&
            Stamp(stored, stored.Length - tail.Length) == layout.Stamp;
    }

    /// <summary>
    /// Returns the saved tail bytes, or null when the field is unreadable or has no tail.
    /// </summary>
    internal static byte[] SavedTrailer(byte[] field)
    {
        return ReadField(field, out Layout layout) && layout.Tail.Length != 0 ? layout.Tail : null;
    }

    internal static byte[] ClearSavedTrailer(byte[] field)
    {
        return ReadField(field, out Layout layout) && layout.Tail.Length != 0 ? ClearTrailer(layout) : null;
    }

    /// <summary>
    /// Drops the tail and re-encodes. A layout with nothing else left becomes an empty field.
    /// </summary>
    private static byte[] ClearTrailer(Layout layout)
    {
        layout.Tail = None;
        return layout.Projected || layout.Held.Count != 0 ? Encode(layout) : None;
    }

    /// <summary>
    /// Leaves the items in place, appends the saved tail when the stored bytes lack one, and clears
    /// the tail from the field. Returns null when no tail was saved.
    /// </summary>
    private static Restored RestoreTrailerOnly(byte[] stored, byte[] tail, Layout layout)
    {
        if (stored == null || layout.Tail.Length == 0) return null;
        return new Restored
        {
            Items = tail.Length != 0 ? stored : stored.Concat(layout.Tail).ToArray(),
            Field = ClearTrailer(layout),
        };
    }

    /// <summary>
    /// Reverses Project. rawLoader widens the grid to cover original coordinates and lifts stack
    /// limits on withheld items. Without it, the native width and per-prefab maximums apply.
    /// </summary>
    public static Restored Restore(
        byte[] stored, byte[] field, Func<int, int> maximum, bool rawLoader, int nativeWidth)
    {
        if (field == null || field.Length == 0 || !ReadField(field, out Layout layout) ||
            !TryRead(stored, out List<Piece> items, out byte[] trailer)) return null;
        // With no usable width, or a prefab whose maximum is not positive, no items are moved and
        // only the tail is restored.
        if (nativeWidth <= 0 || items.Any(item => item.Prefab != 0 && maximum(item.Prefab) <= 0))
            return RestoreTrailerOnly(stored, trailer, layout);
        List<Piece> joined = null;
        // Split stacks are rejoined only when the list is exactly the stamped one and its stacks
        // line up with the recorded groups.
        bool exact = rawLoader && items.Count == layout.Group.Count &&
            Matches(stored, trailer, layout) && TryRejoin(items, layout, out joined);
        if (!exact) joined = new(items);
        // For the raw loader, the width is the largest of the native width, the recorded width and
        // one past the highest column used. An item at column 9 with native and recorded width 8
        // gives 10.
        int width = rawLoader ? Math.Max(nativeWidth, Math.Max(layout.Width,
            1 + (joined.Concat(layout.Held.Select(h => h.Item)).Select(p => p.X).DefaultIfEmpty(0).Max()))) : nativeWidth;
        // Entries without a prefab do not block cells, matching Project.
        HashSet<int> cells = new(joined.Where(item => item.Prefab != 0).Select(item => Cell(item.X, item.Y)));
        int scan = 0;
        Layout withheld = new();
        foreach (Held stash in layout.Held)
        {
            Piece item = stash.Item;
            int count = item.Count;
            int perStack = item.Prefab == 0 ? 65535 : maximum(item.Prefab);
            if (perStack <= 0) { withheld.Held.Add(new Held { Item = item }); continue; }
            // In the exact case, a withheld remainder is added back onto its rejoined stack when
            // it is the same item and the total fits a ushort.
            if (exact && stash.Group >= 0 && stash.Group < joined.Count &&
                joined[stash.Group].SameItem(item) && joined[stash.Group].Count + count <= 65535)
            { joined[stash.Group].Count += count; continue; }
            if (rawLoader) perStack = 65535;
            // The original cell is tried first, then free cells in row-major order. The scan
            // position is shared across all withheld items.
            if (joined.Count < 65535 && item.X < width && item.Y <= LastRow && cells.Add(Cell(item.X, item.Y)))
            {
                int amount = Math.Min(count, perStack); joined.Add(item.At(item.X, item.Y, amount)); count -= amount;
            }
            while (count > 0 && joined.Count < 65535)
            {
                while (scan < width * 256 && !cells.Add(Cell(scan % width, scan / width))) scan++;
                if (scan >= width * 256) break;
                int amount = Math.Min(count, perStack); joined.Add(item.At(scan % width, scan / width, amount)); count -= amount; scan++;
            }
            // Whatever still does not fit stays withheld in the returned field.
            if (count > 0) withheld.Held.Add(new Held { Item = item.At(item.X, item.Y, count) });
        }
        // Without the raw loader, when no withheld item was placed the list is left alone and only
        // the tail is handled.
        if (!rawLoader && withheld.Held.Count == layout.Held.Count && joined.Count == items.Count)
            return RestoreTrailerOnly(stored, trailer, layout);
        byte[] output = Write(joined);
        byte[] trailingBytes = trailer.Length != 0 ? trailer : layout.Tail;
        if (trailingBytes.Length != 0) output = output.Concat(trailingBytes).ToArray();
        // The field keeps only the items still withheld, or is empty.
        return new Restored { Items = output, Exact = exact, Field = withheld.Held.Count != 0 ? Encode(withheld) : None };
    }

    /// <summary>
    /// Moves the withheld items of saved into their own custody blob and rewrites saved.Field
    /// without them. Returns null when there are none.
    /// </summary>
    internal static byte[] DetachCustody(Saved saved)
    {
        if (!ReadField(saved.Field, out Layout layout) || layout.Held.Count == 0) return null;
        Layout custody = new();
        custody.Held.AddRange(layout.Held);
        layout.Held.Clear();
        saved.Field = layout.Projected || layout.Tail.Length != 0 ? Encode(layout) : None;
        return Encode(custody);
    }

    /// <summary>
    /// A custody blob holds only withheld items: it is not projected and has no tail and no stack
    /// records.
    /// </summary>
    internal static bool ValidCustody(byte[] bytes)
    {
        return ReadField(bytes, out Layout layout) && layout.Held.Count != 0 &&
            !layout.Projected && layout.Tail.Length == 0 && layout.Group.Count == 0;
    }

    /// <summary>
    /// Merges two custody blobs; when either side is null, the other is returned. Appended items
    /// lose their group, and unreadable input throws.
    /// </summary>
    internal static byte[] JoinCustody(byte[] first, byte[] second)
    {
        if (first == null) return second;
        if (second == null) return first;
        if (!ReadField(first, out Layout left) || !ReadField(second, out Layout right))
            throw new InvalidDataException("Invalid item custody");
        foreach (Held stash in right.Held) left.Held.Add(new Held { Item = stash.Item });
        return Encode(left);
    }

    /// <summary>
    /// Removes from a custody blob the items already present in the item list or in the field's
    /// withheld set, matched by cell and SameItem. Returns what is still unaccounted for, or null
    /// if nothing is. When paired is set or any input is unreadable, the blob is returned
    /// unchanged.
    /// </summary>
    internal static byte[] ReconcileCustody(byte[] items, byte[] field, byte[] custody, bool paired)
    {
        if (paired) return custody;
        if (!TryRead(items, out List<Piece> all, out _) || !ReadField(field, out Layout layout) ||
            !ReadField(custody, out Layout recorded)) return custody;
        // Entries before this index come from the item list; later ones are copies of the field's
        // withheld items.
        int compact = all.Count;
        foreach (Held stash in layout.Held) all.Add(stash.Item.At(stash.Item.X, stash.Item.Y, stash.Item.Count));
        Layout rest = new();
        foreach (Held stash in recorded.Held)
        {
            Piece remaining = stash.Item;
            int count = remaining.Count;
            for (int index = 0; index < all.Count && count > 0; index++)
            {
                Piece item = all[index];
                if (item.X != remaining.X || item.Y != remaining.Y || !item.SameItem(remaining)) continue;
                // A list entry counts only when the custody item had no group or the field is not
                // projected. Withheld entries always count.
                if (index >= compact || stash.Group < 0 || !layout.Projected)
                {
                    int amount = Math.Min(count, item.Count);
                    // Matched counts are subtracted from the entries themselves, so one entry
                    // cannot satisfy two custody items.
                    item.Count -= amount; count -= amount;
                }
            }
            if (count > 0) rest.Held.Add(new Held { Item = remaining.At(remaining.X, remaining.Y, count) });
        }
        return rest.Held.Count != 0 ? Encode(rest) : null;
    }

    /// <summary>
    /// Adds the custody items to the field's withheld set and runs Restore on the result.
    /// </summary>
    internal static Restored RestoreCustody(byte[] items, byte[] field, byte[] custody,
        Func<int, int> maximum, bool rawLoader, int nativeWidth)
    {
        if (!ReadField(field, out Layout layout) || !ReadField(custody, out Layout saved)) return null;
        layout.Held.AddRange(saved.Held);
        return Restore(items, Encode(layout), maximum, rawLoader, nativeWidth);
    }

    /// <summary>
    /// Packs custody items row-major into a width × height grid, split by per-prefab maximum; with
    /// width 4, the sixth stack lands at (1, 1). Items with no maximum or no room stay in
    /// remaining. When nothing is placed, null is returned and remaining is the original blob.
    /// </summary>
    internal static byte[] RecoveryChest(byte[] custody, int width, int height, Func<int, int> maximum, out byte[] remaining)
    {
        remaining = custody;
        if (!ReadField(custody, out Layout layout)) return null;
        List<Piece> chest = new();
        Layout rest = new();
        foreach (Held stash in layout.Held)
        {
            Piece item = stash.Item;
            int perStack = maximum(item.Prefab);
            int count = item.Count;
            while (count > 0 && perStack > 0 && chest.Count < width * height)
            {
                int amount = Math.Min(count, perStack);
                chest.Add(item.At(chest.Count % width, chest.Count / width, amount));
                count -= amount;
            }
            if (count > 0) rest.Held.Add(new Held { Item = item.At(item.X, item.Y, count) });
        }
        if (chest.Count == 0) return null;
        remaining = rest.Held.Count != 0 ? Encode(rest) : null;
        return Write(chest);
    }

    /// <summary>
    /// Groups must appear as consecutive runs numbered 0, 1, 2 and so on. Each run's first stack is
    /// moved back to the recorded original cell. Later stacks of the run are added to it, provided
    /// they are the same item and the sum fits a ushort.
    /// </summary>
    private static bool TryRejoin(List<Piece> items, Layout layout, out List<Piece> result)
    {
        result = new(); int wanted = -1;
        for (int index = 0; index < items.Count; index++)
        {
            int group = layout.Group[index];
            if (group != wanted) { if (group != wanted + 1) return false; wanted = group; result.Add(items[index].At(layout.X[index], layout.Y[index], items[index].Count)); }
            else
            {
                Piece last = result[result.Count - 1];
                if (!last.SameItem(items[index]) || last.Count + items[index].Count > 65535) return false;
                last.Count += items[index].Count;
            }
        }
        return true;
    }

    /// <summary>
    /// Field layout: version byte, projected flag, stamp, width as ushort, then the stack record
    /// count with x, y and group per record. Next come the tail length and bytes, then the withheld
    /// count with each item's group and entry.
    /// </summary>
    private static byte[] Encode(Layout layout)
    {
        using MemoryStream memory = new(); using BinaryWriter writer = new(memory);
        writer.Write(FieldVersion);
        writer.Write(layout.Projected);
        writer.Write(layout.Stamp);
        writer.Write((ushort)layout.Width);
        writer.Write(layout.Group.Count);
        for (int i = 0; i < layout.Group.Count; i++)
        { writer.Write((byte)layout.X[i]); writer.Write((byte)layout.Y[i]); writer.Write((ushort)layout.Group[i]); }
        writer.Write(layout.Tail.Length); writer.Write(layout.Tail);
        writer.Write(layout.Held.Count);
        foreach (Held item in layout.Held) { writer.Write(item.Group); item.Item.Write(writer); }
        return memory.ToArray();
    }

    private static bool ReadField(byte[] field, out Layout layout)
    {
        // An absent or empty field decodes as a default layout, which callers treat as nothing
        // recorded.
        layout = new(); if (field == null || field.Length == 0) return true;
        try
        {
            using MemoryStream memory = new(field, false); using BinaryReader reader = new(memory);
            if (reader.ReadByte() != FieldVersion) return false;
            layout.Projected = reader.ReadBoolean();
            layout.Stamp = reader.ReadUInt64();
            layout.Width = reader.ReadUInt16();
            int count = reader.ReadInt32();
            if (count < 0 || count > 65535 || layout.Width > 256) return false;
            for (int i = 0; i < count; i++) { layout.X.Add(reader.ReadByte()); layout.Y.Add(reader.ReadByte()); layout.Group.Add(reader.ReadUInt16()); }
            int tail = reader.ReadInt32();
            if (tail < 0 || tail > memory.Length - memory.Position) return false;
            layout.Tail = reader.ReadBytes(tail);
            int held = reader.ReadInt32();
            // Each withheld record takes at least 13 bytes: 4 for the group, 4 head bytes, x, y,
            // world, flags and the final byte. Larger counts cannot fit in the remaining bytes.
            if (held < 0 || held > (memory.Length - memory.Position) / 13) return false;
            for (int i = 0; i < held; i++) layout.Held.Add(new Held { Group = reader.ReadInt32(), Item = ReadPiece(reader) });
            // Leftover bytes after the last record make the field invalid.
            return memory.Position == memory.Length;
        }
        catch (Exception exception) when (Malformed(exception))
        {
            return false;
        }
    }
}
