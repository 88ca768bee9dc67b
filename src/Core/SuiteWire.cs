/*
 * Builds and parses the binary frames SuiteSession exchanges: greetings, request and reply
 * messages, and sliced channel values, plus helpers for channel keys, refusal codes and
 * Base64-packed bodies. Frames are written with BinaryWriter over strict UTF-8. The Try readers
 * check the frame size before parsing, bound each text field, reject trailing bytes, and return
 * false for malformed input instead of throwing.
 */
using System;
using System.IO;
using System.Text;

namespace CyriBex.Core
{
    public static class SuiteWire
    {
        public const int MaxKeyBytes = 134;
        public const int MaxRequestBytes = 49152;
        public const int MaxReplyBytes = 262144;
        internal const int GreetingBytes = 16474;
        internal const int MessageOverhead = 80;
        internal const int RefusalFrameBytes = 32;
        public const int MaxFrameBytes = 196778;
        /// <summary>
        /// No byte order mark, and invalid bytes throw DecoderFallbackException, which BadPacket
        /// treats as a malformed frame.
        /// </summary>
        internal static readonly UTF8Encoding Text =
            new UTF8Encoding(false, true);
        public static string BlobKey(string module, string name)
        {
            if (!ServerBlobRules.ValidPart(module) ||
                !ServerBlobRules.ValidPart(name))
                throw new ArgumentException("Invalid server blob name");
            return "blob:" + module + ":" + name;
        }
        /// <summary>
        /// Besides the two fixed keys, only "blob:" keys of at most MaxKeyBytes characters with
        /// exactly two further colon-separated parts, each accepted by ServerBlobRules.
        /// </summary>
        internal static bool ValidKey(string key)
        {
            if (key == null) return false;
            if (key == "settings" || key == "content-tables")
                return true;
            if (key.Length > MaxKeyBytes ||
                !key.StartsWith("blob:", StringComparison.Ordinal)) return false;
            var parts = key.Split(':');
            return parts.Length == 3 &&
                ServerBlobRules.ValidPart(parts[1]) &&
                ServerBlobRules.ValidPart(parts[2]);
        }
        internal static byte[] Write(Action<BinaryWriter> fields)
        {
            using (var stream = new MemoryStream())
            using (var writer = new BinaryWriter(stream, Text))
            {
                fields(writer);
                return stream.ToArray();
            }
        }
        /// <summary>
        /// The declared length is checked with Fits against the bytes left and max before any bytes
        /// are read, so an oversized length is refused without reading.
        /// </summary>
        internal static string ReadText(BinaryReader reader, int max)
        {
            int length = SuitePackageRules.DecodeLength(reader.ReadByte);
            if (!SuitePackageRules.Fits(length, Remaining(reader), max))
                throw new InvalidDataException();
            var bytes = reader.ReadBytes(length);
            return Text.GetString(bytes);
        }
        internal static long Remaining(BinaryReader reader) =>
            reader.BaseStream.Length - reader.BaseStream.Position;
        /// <summary>
        /// Only these types mean a malformed frame; any other exception reaches the caller.
        /// </summary>
        internal static bool BadPacket(Exception error) =>
            error is IOException || error is InvalidDataException ||
            error is DecoderFallbackException;
        public static byte[] Greeting(long recipient, long sender,
            string current, string minimum, string modules) =>
            Write(writer =>
            {
                writer.Write(recipient); writer.Write(sender);
                writer.Write(current); writer.Write(minimum);
                writer.Write(modules);
            });
        /// <summary>
        /// Version strings are bounded by RefusalFrameBytes and the module list by 16 KiB; both
        /// nonces must be nonzero, and a non-empty module list must give a null Mismatch against
        /// itself.
        /// </summary>
        public static bool TryReadGreeting(byte[] frame,
            out long recipient, out long sender,
            out string current, out string minimum,
            out string modules)
        {
            recipient = sender = 0; modules = null;
            current = minimum = null;
            if (frame == null || frame.Length > GreetingBytes) return false;
            try
            {
                using (var reader = new BinaryReader(
                    new MemoryStream(frame, false)))
                {
                    recipient = reader.ReadInt64();
                    sender = reader.ReadInt64();
                    current = ReadText(reader, RefusalFrameBytes);
                    minimum = ReadText(reader, RefusalFrameBytes);
                    modules = ReadText(reader, 16 * 1024);
                    return Remaining(reader) == 0 && recipient != 0 &&
                        sender != 0 &&
                        (modules.Length == 0 ||
                            ModuleSetRules.Mismatch(
                                modules, modules, null) == null);
                }
            }
            catch (Exception error) when (BadPacket(error))
            {
                return false;
            }
        }
        public static byte[] Message(long recipient, string name, string body) =>
            Write(writer =>
            {
                writer.Write(recipient);
                writer.Write(name);
                writer.Write(body);
            });
        /// <summary>
        /// A frame for another recipient is refused before any text is read; the whole frame may
        /// exceed maxBytes by at most MessageOverhead, and names are bounded at 64 and must be
        /// valid parts.
        /// </summary>
        public static bool TryReadMessage(byte[] frame, long recipient,
            out string name, out string body,
            int maxBytes = MaxRequestBytes)
        {
            name = body = null;
            if (frame == null || frame.Length > maxBytes + MessageOverhead)
                return false;
            try
            {
                using (var reader = new BinaryReader(
                    new MemoryStream(frame, false)))
                {
                    if (reader.ReadInt64() != recipient) return false;
                    name = ReadText(reader, 64);
                    body = ReadText(reader, maxBytes);
                    return Remaining(reader) == 0 &&
                        ServerBlobRules.ValidPart(name);
                }
            }
            catch (Exception error) when (BadPacket(error))
            {
                return false;
            }
        }
        internal static string Refusal(int code, string mark) =>
            ((char)('0' + code)).ToString() + mark;
        /// <summary>
        /// A refusal is one digit followed by a six-character mark that RefusalMarkRules must
        /// accept.
        /// </summary>
        internal static bool TryReadRefusal(string text,
            out int code, out string mark)
        {
            code = 0; mark = null;
            if (text == null || text.Length != 7 ||
                text[0] < '0' || text[0] > '9') return false;
            code = text[0] - '0'; mark = text.Substring(1);
            return RefusalMarkRules.Valid(mark);
        }
        internal static string Pack(Action<BinaryWriter> fields) =>
            Convert.ToBase64String(Write(fields));
        /// <summary>
        /// Base64 makes 4 characters from every 3 bytes, so maxBytes 100 allows 136 characters;
        /// those can decode to 102 bytes, so the decoded length is checked again.
        /// </summary>
        internal static BinaryReader Unpack(string body, int maxBytes)
        {
            if (body == null || body.Length > ((maxBytes + 2) / 3) * 4)
                throw new InvalidDataException();
            byte[] bytes = Convert.FromBase64String(body);
            if (bytes.Length > maxBytes) throw new InvalidDataException();
            return new BinaryReader(new MemoryStream(bytes, false));
        }
        /// <summary>
        /// Ceiling division with a minimum of one, so size 0 still gives one slice.
        /// </summary>
        internal static int SliceCount(int size) =>
            Math.Max(1, (size + SuitePackageRules.SliceBytes - 1) / SuitePackageRules.SliceBytes);
        /// <summary>
        /// Fields go out as recipient, key, total, sequence, index, count, length and the slice
        /// bytes, with total ahead of sequence unlike the parameter order.
        /// </summary>
        public static byte[] ValueFrame(long recipient, string key,
            long sequence, int total, int index, int count,
            byte[] value, int offset, int length) =>
            Write(writer =>
            {
                writer.Write(recipient); writer.Write(key);
                writer.Write(total); writer.Write(sequence);
                writer.Write(index); writer.Write(count);
                writer.Write(length);
                writer.Write(value, offset, length);
            });
    }
}
