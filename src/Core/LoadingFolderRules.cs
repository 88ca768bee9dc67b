/*
 * Holds pure checks with no Unity dependency: which file names count as pictures, byte and pixel
 * limits, a header check that reads width and height from raw image bytes without decoding them,
 * tip text cleanup, and merging tips into an external list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyriBex.Core
{
    public static class LoadingFolderRules
    {
        public const int MaxImageBytes = 16 * 1024 * 1024;
        public const int MaxTipsBytes = 64 * 1024;

        public static bool ImageName(string path)
        {
            string ext = Path.GetExtension(path ?? "");
            return ext.Equals(".png", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpg", StringComparison.OrdinalIgnoreCase)
                || ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase);
        }

        public static bool Dimensions(int width, int height)
        {
            // Each side may be at most 8192, and the area at most 32 Mi pixels. For example,
            // 8192x4096 is exactly 33,554,432 and passes, while 8192x8192 fails. The long cast
            // keeps the product from overflowing.
            return width > 0 && height > 0 && width <= 8192 && height <= 8192
                && (long)width * height <= 32L * 1024 * 1024;
        }

        public static bool ImageHeader(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 24 || bytes.Length > MaxImageBytes) return false;
            // After an eight-byte signature match, bytes 12-15 must hold a fixed chunk tag, and
            // the width and height are then read big-endian from offsets 16 and 20.
            if (bytes.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            {
                if (bytes[12] != 73 || bytes[13] != 72 || bytes[14] != 68 || bytes[15] != 82) return false;
                return Dimensions(Big32(bytes, 16), Big32(bytes, 20));
            }
            if (bytes[0] != 0xFF || bytes[1] != 0xD8) return false;
            // Otherwise the bytes are walked segment by segment. Extra 0xFF fill bytes are
            // skipped, markers 0x01 and 0xD0-0xD7 have no length field, and reaching 0xD9 or 0xDA
            // first rejects the file.
            int at = 2;
            while (at + 3 < bytes.Length)
            {
                if (bytes[at++] != 0xFF) return false;
                while (at < bytes.Length && bytes[at] == 0xFF) at++;
                if (at + 2 >= bytes.Length) return false;
                byte marker = bytes[at++];
                if (marker == 0xD9 || marker == 0xDA) return false;
                if (marker == 0x01 || (marker >= 0xD0 && marker <= 0xD7)) continue;
                int len = bytes[at] * 256 + bytes[at + 1];
                // The length counts its own two bytes, so anything below 2 or running past the end
                // is rejected.
                if (len < 2 || at + len > bytes.Length) return false;
                // The first segment in 0xC0-0xCF other than 0xC4, 0xC8 and 0xCC gives the height
                // at offset 3 and the width at offset 5, counted from the length field.
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return len >= 8 && Dimensions(bytes[at + 5] * 256 + bytes[at + 6], bytes[at + 3] * 256 + bytes[at + 4]);
                at += len;
            }
            return false;
        }

        /// <summary>
        /// Reads four bytes big-endian. A value with the top bit set comes out negative, and
        /// Dimensions then rejects it.
        /// </summary>
        private static int Big32(byte[] bytes, int at)
            => (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];

        public static string[] Tips(string text)
        {
            // A duplicate tip stays at the place it first appeared, and only the first 256 tips
            // are kept.
            return (text ?? "").Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim()).Where(s => s.Length > 0 && s.Length <= 512 && !s.StartsWith("#"))
                .Distinct(StringComparer.Ordinal).Take(256).ToArray();
        }

        /// <summary>
        /// The owned set records the tips this method has added, so only those are ever removed,
        /// including every copy of them. A wanted tip that was already in native is left unowned.
        /// The method returns true only when native changed.
        /// </summary>
        public static bool SyncTips(IList<string> native, ISet<string> owned, IEnumerable<string> desired)
        {
            if (native == null) return false;
            var wanted = new HashSet<string>(desired ?? new string[0], StringComparer.Ordinal);
            bool changed = false;
            foreach (var old in owned.Where(s => !wanted.Contains(s)).ToArray())
            {
                while (native.Remove(old)) changed = true;
                owned.Remove(old);
            }
            foreach (var tip in wanted)
                if (!native.Contains(tip)) { native.Add(tip); owned.Add(tip); changed = true; }
            return changed;
        }
    }
}
