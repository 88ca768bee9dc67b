/*
 * A content-addressed store of table definitions grouped by namespace. Register hashes the
 * namespace and definition into a reference made of the prefix, the namespace, a colon and 64
 * lowercase hex SHA-256 digits, and keeps a copy. Resolve checks an embedded copy against its
 * reference, then tries a transfer snapshot, then the store. Export writes the referenced tables
 * as a length-prefixed snapshot, which Decode reads back and re-verifies entry by entry before
 * Import merges it. Each write builds a new dictionary and replaces the store only after the
 * capacity checks pass, so a throwing call leaves the store as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CyriBex.Core;

/// <summary>
/// The factory registers Dispose with the ledger, so teardown empties and disables the archive.
/// </summary>
public static class HistoricalTableArchive { public static HistoricalTableArchiveRules Create() { var r = new HistoricalTableArchiveRules(); Ledger.Add("historical table archive", r.Dispose); return r; } }

public sealed class HistoricalTableArchiveRules : IDisposable
{
    /// <summary>
    /// The limits are 16 namespaces, 32 tables per namespace, 64 KiB per table and 8 MiB for the
    /// whole encoded archive.
    /// </summary>
    public const int MaxNamespaces=16;
    public const int MaxVersionsPerNamespace=32;
    public const int MaxTableBytes=64*1024;
    public const int MaxArchiveBytes=8*1024*1024;
    public const int MaxReferences=65536;
    /// <summary>
    /// The prefix and the namespace are hashed in ahead of the bytes, so the same definition under
    /// two namespaces gets two references.
    /// </summary>
    const string Prefix="mwtable:1:";
    bool _disposed;
    Dictionary<string,byte[]> _tables=new(StringComparer.Ordinal);

    /// <summary>
    /// Registering again returns the existing reference without storing a copy. Definitions must be
    /// 1 to 65536 bytes long.
    /// </summary>
    public string Register(string tableNamespace,byte[] definition)
    {
        Alive();
        var reference=Fingerprint(tableNamespace,definition);
        if(_tables.ContainsKey(reference))return reference;
        var next=new Dictionary<string,byte[]>(_tables,StringComparer.Ordinal){[reference]=(byte[])definition.Clone()};
        CheckCapacity(next);_tables=next;return reference;
    }

    public byte[]Resolve(string reference,byte[]embedded=null,byte[]transfer=null)
    {
        Alive();
        var packageNamespace=Namespace(reference);
        // Embedded bytes must hash, under the reference's namespace, to the reference itself, or
        // the call throws. A transfer snapshot is fully decoded and validated on every call.
        // Callers always get clones, and null when nothing matches.
        if(embedded!=null){if(Fingerprint(packageNamespace,embedded)!=reference)throw new InvalidDataException("Historical table fingerprint mismatch");return(byte[])embedded.Clone();}
        byte[]value;if(transfer!=null&&Decode(transfer).TryGetValue(reference,out value))return(byte[])value.Clone();
        return _tables.TryGetValue(reference,out value)?(byte[])value.Clone():null;
    }

    public byte[]Export(IEnumerable<string>references)
    {
        Alive();var closure=Closure(references);
        using(var stream=new MemoryStream())using(var writer=new BinaryWriter(stream,Encoding.ASCII))
        {
            // The layout is int32 schema 1, then int32 count, then for each entry an int32 key
            // length, the ASCII key, an int32 table length and the table bytes. Entries are sorted
            // ordinally, so the same set always gives the same bytes.
            writer.Write(1);writer.Write(closure.Count);
            foreach(var reference in closure.OrderBy(r=>r,StringComparer.Ordinal))
            {
                var bytes=Encoding.ASCII.GetBytes(reference);writer.Write(bytes.Length);writer.Write(bytes);
                var table=_tables[reference];writer.Write(table.Length);writer.Write(table);
            }
            writer.Flush();return stream.ToArray();
        }
    }

    public void Import(byte[]snapshot)
    {
        Alive();var decoded=Decode(snapshot);
        var next=new Dictionary<string,byte[]>(_tables,StringComparer.Ordinal);
        // Incoming entries overwrite stored entries with the same reference. Since the reference
        // is the hash, their contents are identical.
        foreach(var item in decoded)next[item.Key]=item.Value;
        CheckCapacity(next);_tables=next;
    }

    public void RetainCompleteReferences(IEnumerable<string>references)
    {
        Alive();var closure=Closure(references);
        // Keeps only the listed references. A listed reference missing from the store throws
        // before anything is dropped.
        _tables=closure.ToDictionary(r=>r,r=>_tables[r],StringComparer.Ordinal);
    }

    /// <summary>
    /// After this, every public call throws ObjectDisposedException. Calling Dispose again is
    /// harmless.
    /// </summary>
    public void Dispose(){_tables.Clear();_disposed=true;}

    void Alive(){if(_disposed)throw new ObjectDisposedException(nameof(HistoricalTableArchiveRules));}

    HashSet<string>Closure(IEnumerable<string>references)
    {
        if(references==null)throw new InvalidDataException("Missing historical table references");
        var result=new HashSet<string>(StringComparer.Ordinal);int seen=0;
        foreach(var reference in references)
        {
            // The limit counts items, so duplicates count too.
            if(++seen>MaxReferences)throw new InvalidDataException("Historical table reference limit exceeded");
            Namespace(reference);
            if(!_tables.ContainsKey(reference))throw new InvalidDataException("Unresolved historical table reference");
            result.Add(reference);
        }
        return result;
    }

    static string Fingerprint(string ns,byte[]definition)
    {
        ValidateNamespace(ns);
        if(definition==null||definition.Length==0||definition.Length>MaxTableBytes)throw new InvalidDataException("Invalid historical table size");
        using(var sha=SHA256.Create())
        {
            var prefix=Encoding.ASCII.GetBytes(Prefix+ns+":");
            var material=new byte[prefix.Length+definition.Length];
            Buffer.BlockCopy(prefix,0,material,0,prefix.Length);Buffer.BlockCopy(definition,0,material,prefix.Length,definition.Length);
            return Prefix+ns+":"+BitConverter.ToString(sha.ComputeHash(material)).Replace("-","").ToLowerInvariant();
        }
    }

    static void ValidateNamespace(string ns)
    {
        if(string.IsNullOrEmpty(ns)||ns.Length>64||ns.Any(c=>!((c>='a'&&c<='z')||(c>='0'&&c<='9')||c=='.'||c=='_'||c=='-')))throw new InvalidDataException("Invalid historical table namespace");
    }

    static string Namespace(string reference)
    {
        // The maximum length is the prefix, 64 namespace characters, a colon and 64 hex digits.
        if(reference==null||reference.Length>Prefix.Length+64+1+64||!reference.StartsWith(Prefix,StringComparison.Ordinal))throw new InvalidDataException("Invalid historical table reference");
        var parts=reference.Substring(Prefix.Length).Split(':');
        if(parts.Length!=2||parts[1].Length!=64||parts[1].Any(c=>!((c>='0'&&c<='9')||(c>='a'&&c<='f'))))throw new InvalidDataException("Invalid historical table reference");
        ValidateNamespace(parts[0]);return parts[0];
    }

    static void CheckCapacity(Dictionary<string,byte[]>tables)
    {
        var groups=tables.Keys.GroupBy(Namespace).ToArray();
        // The size estimate mirrors Export: 8 header bytes plus, per entry, 8 bytes of lengths,
        // the key and the table. For example, one 100-byte table under namespace "core" with a
        // 79-character key gives 8 + 8 + 79 + 100 = 195.
        if(groups.Length>MaxNamespaces||groups.Any(g=>g.Count()>MaxVersionsPerNamespace)||8L+tables.Sum(p=>8L+p.Key.Length+p.Value.Length)>MaxArchiveBytes)throw new InvalidDataException("Historical table archive capacity exceeded");
    }

    static Dictionary<string,byte[]>Decode(byte[]snapshot)
    {
        if(snapshot==null||snapshot.Length<8||snapshot.Length>MaxArchiveBytes)throw new InvalidDataException("Invalid historical table archive size");
        var result=new Dictionary<string,byte[]>(StringComparer.Ordinal);
        using(var stream=new MemoryStream(snapshot,false))using(var reader=new BinaryReader(stream,Encoding.ASCII))
        {
            if(reader.ReadInt32()!=1)throw new InvalidDataException("Unknown historical table archive schema");
            // At most 16 × 32 = 512 entries are allowed.
            int count=ReadLength(reader,MaxNamespaces*MaxVersionsPerNamespace);
            for(int i=0;i<count;i++)
            {
                var keyBytes=ReadBytes(reader,Prefix.Length+64+1+64);if(keyBytes.Any(b=>b>127))throw new InvalidDataException("Invalid historical table reference encoding");
                var reference=Encoding.ASCII.GetString(keyBytes);var ns=Namespace(reference);
                var table=ReadBytes(reader,MaxTableBytes);
                // Each entry is rehashed, so an altered key or table is rejected, and so is a
                // repeated reference.
                if(Fingerprint(ns,table)!=reference||result.ContainsKey(reference))throw new InvalidDataException("Invalid or duplicate historical table");
                result.Add(reference,table);
            }
            // Any bytes left after the last entry reject the whole snapshot.
            if(stream.Position!=stream.Length)throw new InvalidDataException("Trailing historical table data");
        }
        CheckCapacity(result);return result;
    }

    static int ReadLength(BinaryReader reader,int maximum){int n=reader.ReadInt32();if(n<0||n>maximum)throw new InvalidDataException("Invalid historical table length");return n;}
    /// <summary>
    /// The length is checked against the bytes remaining before reading, so a short stream throws
    /// instead of returning a truncated array.
    /// </summary>
    static byte[]ReadBytes(BinaryReader reader,int maximum){int n=ReadLength(reader,maximum);if(n>reader.BaseStream.Length-reader.BaseStream.Position)throw new EndOfStreamException();return reader.ReadBytes(n);}
}
