/*
 * RefusalMarkRules — the CyriBex failure codes, rule only (no Unity types).
 *
 * Four bytes of a refusal's reason become a 6-character base-32 code
 * (1,073,741,824 marks). The code is APPENDED AS PLAIN TEXT to what the
 * player already sees.
 */

using System;

namespace CyriBex.Core
{
    public static class RefusalMarkRules
    {
        /// <summary>Thirty-two characters: no I/O and no 0/1, so every
        /// character of a screenshot is unambiguous.</summary>
        public const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        private const int Length = 6;

        public const string Tag = "Code: ";

        // Packs the first 4 bytes into one word and reads it out in six
        // 5-bit groups, lowest first.
        public static string FromBytes(byte[] bytes)
        {
            // Fewer than four bytes gives no code. Bytes past the fourth are ignored.
            if (bytes == null || bytes.Length < 4)
                return null;
            uint word = bytes[0]
                | ((uint)bytes[1] << 8)
                | ((uint)bytes[2] << 16)
                | ((uint)bytes[3] << 24);
            // Six 5-bit groups use only the low 30 bits, so the top two bits of bytes[3] never
            // show. Example: bytes 01 00 00 00 give word 1 and the code "BAAAAA".
            char[] result = new char[Length];
            for (int i = 0; i < Length; i++)
            {
                result[i] = Alphabet[(int)(word & 31)];
                word >>= 5;
            }
            return new string(result);
        }

        /// <summary>
        /// True only for exactly six characters, all taken from Alphabet. Case matters.
        /// </summary>
        public static bool Valid(string mark)
        {
            if (mark == null || mark.Length != Length)
                return false;
            for (int i = 0; i < mark.Length; i++)
            {
                if (Alphabet.IndexOf(mark[i]) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Appends the code on its own line. Idempotent and null-safe — a
        /// text that already carries a code is returned unchanged.
        /// </summary>
        public static string Append(string text, string mark)
        {
            // Null text comes back as an empty string whenever nothing is appended.
            if (!Valid(mark))
                return text == null ? "" : text;
            // A text already carrying a valid code keeps it, so appending twice adds only one
            // line.
            if (Read(text) != null)
                return text == null ? "" : text;
            if (!string.IsNullOrEmpty(text))
                return text + "\n" + Tag + mark;
            return Tag + mark;
        }

        /// <summary>
        /// Finds a valid code after the tag that ends the text, its line, or
        /// is followed by a space; otherwise null.
        /// </summary>
        public static string Read(string text)
        {
            if (string.IsNullOrEmpty(text))
                return null;
            for (int at = 0; at < text.Length; )
            {
                int start = text.IndexOf(Tag, at,
                    System.StringComparison.Ordinal);
                if (start < 0) return null;
                int code = start + Tag.Length;
                if (code + Length <= text.Length)
                {
                    string mark = text.Substring(code, Length);
                    int end = code + Length;
                    if (Valid(mark)
                        && (end == text.Length || text[end] == '\n'
                            || text[end] == ' '))
                        return mark;
                }
                // The search resumes after this tag, so a tag followed by a bad mark doesn't hide
                // a later valid one.
                at = code;
            }
            return null;
        }

        public static string Log(string reason, string mark)
        {
            return reason + " Code: " + mark;
        }
    }
}
