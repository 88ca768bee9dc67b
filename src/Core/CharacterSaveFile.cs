/*
 * Serializes profile bytes as a length-prefixed block followed by the length and bytes of their
 * SHA-512 digest. WriteLocal writes this to a sibling ".new" file, forces it to disk, then swaps
 * it in, keeping the previous file as ".old".
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CyriBex.Core
{
    public static class CharacterSaveFile
    {
        public static void WriteLocal(string destination, byte[] profileBytes)
        {
            if (profileBytes == null) throw new ArgumentNullException("profileBytes");
            if (string.IsNullOrEmpty(destination) || !Path.IsPathRooted(destination))
                throw new ArgumentException("An absolute local destination is required", "destination");
            string work = destination + ".new";
            // CreateNew throws if a ".new" file is already present.
            FileStream file = new FileStream(work, FileMode.CreateNew,
                FileAccess.Write, FileShare.None);
            try
            {
                using (file)
                {
                    // Flush(true) puts the data on disk before the file is swapped in.
                    Write(file, profileBytes); file.Flush(true);
                }
                if (File.Exists(destination)) File.Replace(work, destination,
                    destination + ".old");
                else File.Move(work, destination);
            }
            catch
            {
                // Any failure after creation removes the partial file, then the exception is
                // rethrown.
                File.Delete(work);
                throw;
            }
        }
        public static void Write(Stream destination, byte[] profileBytes)
        {
            if (destination == null) throw new ArgumentNullException("destination");
            if (profileBytes == null) throw new ArgumentNullException("profileBytes");
            byte[] digest;
            using (SHA512 hash = SHA512.Create()) digest = hash.ComputeHash(profileBytes);
            // leaveOpen keeps the caller's stream usable; 100 profile bytes yield 4 + 100 + 4 + 64
            // = 172 bytes.
            using (BinaryWriter writer = new BinaryWriter(destination, Encoding.UTF8, true))
            {
                writer.Write(profileBytes.Length);
                writer.Write(profileBytes);
                writer.Write(digest.Length);
                writer.Write(digest);
            }
        }
    }
}
