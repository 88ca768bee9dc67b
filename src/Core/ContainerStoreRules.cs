/*
 * Serializes container records into 32 KiB byte pages and rebuilds them with strict validation.
 * Pack writes a version and count header, then the token, position, item length, SHA-256 hash and
 * items of each record. Unpack reverses this and throws InvalidDataException on any malformed
 * page, header, record, hash or trailing byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using UnityEngine;

namespace CyriBex.Core
{
    internal static class ContainerStoreRules
    {
        internal sealed class Record
        {
            internal readonly long Token;
            internal readonly Vector3 Position;
            internal readonly byte[] Items;
            internal readonly byte[] Hash;
            internal Record(long token,Vector3 position,byte[] items)
            {
                // The hash is taken once here, so later edits to the items array are not reflected
                // in it.
                Token=token;Position=position;Items=items;using(var sha=SHA256.Create())Hash=sha.ComputeHash(items);
            }
            internal bool Matches(byte[] hash)
            {
                return hash!=null&&hash.SequenceEqual(Hash);
            }
        }

        private const int Version=1;
        internal const int PageBytes=32*1024;
        internal const int MaxPages=65534;
        private const int HashBytes=32;

        internal static List<byte[]> Pack(ICollection<Record> records)
        {
            var result=new List<byte[]>();
            // No records yields no pages, which Unpack maps back to an empty dictionary, so a
            // written count is never zero.
            if(records.Count==0)return result;
            using(var buffer=new MemoryStream())using(var writer=new BinaryWriter(buffer)){
                writer.Write(Version);
                writer.Write(records.Count);
                foreach(var record in records){
                    // Checks the fixed 56 record bytes plus the items before writing, keeping the
                    // total under int.MaxValue minus 65535.
                    if(buffer.Length+8+3*4+4+HashBytes+record.Items.Length>int.MaxValue-65535)
                        throw new InvalidDataException("Container store exceeds the world save size limit");
                    writer.Write(record.Token);
                    writer.Write(record.Position.x);writer.Write(record.Position.y);writer.Write(record.Position.z);
                    writer.Write(record.Items.Length);writer.Write(record.Hash);writer.Write(record.Items);
                }
                // GetBuffer returns the backing array, which can be longer than the data, so
                // copying stops at buffer.Length.
                var data=buffer.GetBuffer();
                for(int offset=0;offset<buffer.Length;offset+=PageBytes){
                    // For example, 70000 bytes become pages of 32768, 32768 and 4464 bytes.
                    var page=new byte[Math.Min(PageBytes,(int)buffer.Length-offset)];
                    Buffer.BlockCopy(data,offset,page,0,page.Length);result.Add(page);
                }
            }
            return result;
        }

        internal static Dictionary<long,Record> Unpack(IList<byte[]> pages)
        {
            var result=new Dictionary<long,Record>();
            if(pages.Count==0)return result;
            if(pages.Count>MaxPages)throw new InvalidDataException("Too many container store pages");
            using(var buffer=new MemoryStream()){
                for(int i=0;i<pages.Count;i++){
                    var page=pages[i];
                    // Every page but the last must be exactly full, matching how Pack slices, so a
                    // short middle page means a lost or truncated page.
                    if(page==null||page.Length==0||page.Length>PageBytes||
                       (i<pages.Count-1&&page.Length!=PageBytes))throw new InvalidDataException("Missing or malformed container store page");
                    buffer.Write(page,0,page.Length);
                }
                buffer.Position=0;
                using(var reader=new BinaryReader(buffer)){
                    int version=reader.ReadInt32(),count=reader.ReadInt32();
                    // Each record needs at least 56 bytes, so a count the remaining data cannot
                    // hold is rejected before looping.
                    if(version!=Version||count<=0||count>(buffer.Length-buffer.Position)/(8+3*4+4+HashBytes))
                        throw new InvalidDataException("Invalid container store header");
                    for(int i=0;i<count;i++){
                        long token=reader.ReadInt64();
                        var position=new Vector3(reader.ReadSingle(),reader.ReadSingle(),reader.ReadSingle());
                        int length=reader.ReadInt32();
                        // Rejects zero or repeated tokens, non-finite coordinates, and item
                        // lengths that leave no room for the hash and items.
                        if(token==0||result.ContainsKey(token)||!Finite(position.x)||!Finite(position.y)||!Finite(position.z)||
                           length<=0||length>buffer.Length-buffer.Position-HashBytes)
                            throw new InvalidDataException("Invalid container store record");
                        byte[] hash=reader.ReadBytes(HashBytes);
                        var record=new Record(token,position,reader.ReadBytes(length));
                        // Building the record recomputes the hash, which must equal the stored
                        // one, and the items must also pass ContainerProjectionRules.ValidCustody.
                        if(!record.Matches(hash)||!ContainerProjectionRules.ValidCustody(record.Items))
                            throw new InvalidDataException("Invalid container store item payload");
                        result.Add(token,record);
                    }
                    // Leftover bytes after the last record mean the pages do not match the
                    // declared count.
                    if(buffer.Position!=buffer.Length)throw new InvalidDataException("Trailing container store data");
                }
            }
            return result;
        }

        private static bool Finite(float value)
        {
            return !float.IsInfinity(value)&&!float.IsNaN(value);
        }
    }
}
