/*
 * Parses JSON text into plain objects: Dictionary<string, object>, List<object>, string, double,
 * bool and null. TryParse first checks emptiness and length. A recursive-descent Reader then walks
 * the text with one cursor and a depth counter, throwing FormatException at the first problem.
 * TryParse turns that exception into false plus a message naming the position. Quote works the
 * other way, writing one string as a JSON string literal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
namespace CyriBex.Core
{
    /// <summary>
    /// A fail-closed JSON reader with length, depth and repeated-key limits.
    /// </summary>
    public static class BoundedJson
    {
        public static bool TryParse(string text, int maxLength, int maxDepth, bool rejectRepeatedKeys, out object value, out string error)
        {
            value = null;
            error = null;
            if (string.IsNullOrEmpty(text)) { error = "empty document"; return false; }
            // Length is counted in UTF-16 characters, before any parsing starts.
            if (text.Length > maxLength) { error = "document is longer than " + maxLength + " characters"; return false; }
            // Only FormatException becomes an error result.
            try { value = new Reader(text, maxDepth, rejectRepeatedKeys).Document(); return true; }
            catch (FormatException problem) { value = null; error = problem.Message; return false; }
        }

        public static string Quote(string text)
        {
            // Null is written as the empty literal "".
            StringBuilder builder = new StringBuilder((text == null ? 0 : text.Length) + 2).Append('"');
            if (text != null)
            {
                foreach (char c in text)
                {
                    switch (c)
                    {
                        case '"': builder.Append("\\\""); break;
                        case '\\': builder.Append("\\\\"); break;
                        case '\n': builder.Append("\\n"); break;
                        case '\r': builder.Append("\\r"); break;
                        case '\t': builder.Append("\\t"); break;
                        default:
                            if (c < 0x20) builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                            else builder.Append(c);
                            break;
                    }
                }
            }
            return builder.Append('"').ToString();
        }

        private sealed class Reader
        {
            private readonly string text;
            private readonly int maxDepth;
            private readonly bool rejectRepeated;
            /// <summary>
            /// Index of the next unread character; every error message reports it.
            /// </summary>
            private int at;
            private int depth;

            public Reader(string text, int maxDepth, bool rejectRepeated)
            {
                this.text = text;
                this.maxDepth = maxDepth;
                this.rejectRepeated = rejectRepeated;
            }

            public object Document()
            {
                object value = Value();
                Blank();
                // Only whitespace may follow the single top-level value, so "1 2" fails with
                // trailing text.
                if (at != text.Length) throw Error("trailing text");
                return value;
            }

            private FormatException Error(string what) { return new FormatException(what + " at " + at); }

            /// <summary>
            /// Only the four JSON whitespace characters are skipped.
            /// </summary>
            private void Blank()
            {
                while (at < text.Length && (text[at] == ' ' || text[at] == '\t' || text[at] == '\n' || text[at] == '\r')) at++;
            }

            /// <summary>
            /// Running out of text wherever a character is required ends the parse with an error.
            /// </summary>
            private char Peek() { if (at >= text.Length) throw Error("unexpected end"); return text[at]; }

            private void Expect(char c) { if (Peek() != c) throw Error("expected '" + c + "'"); at++; }

            private object Value()
            {
                Blank();
                switch (Peek())
                {
                    case '{': return Object();
                    case '[': return Array();
                    case '"': return String();
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    // Anything else must be a number; a character that cannot start one fails
                    // there with "expected a value".
                    default: return Number();
                }
            }

            private void Word(string word)
            {
                // Matches the literal alone; the next character is checked by the caller, so
                // "truex" fails at the x.
                if (string.CompareOrdinal(text, at, word, 0, word.Length) != 0) throw Error("unknown value");
                at += word.Length;
            }

            /// <summary>
            /// Counts the level before consuming the bracket; with maxDepth 2, [[[]]] fails at the
            /// third bracket, and each matching close decrements the count.
            /// </summary>
            private void Enter() { if (++depth > maxDepth) throw Error("nested deeper than " + maxDepth); at++; }

            private Dictionary<string, object> Object()
            {
                Enter();
                // Keys compare ordinally, so keys that differ only in case are distinct.
                Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
                Blank();
                if (Peek() == '}') { at++; depth--; return result; }
                for (;;)
                {
                    Blank();
                    if (Peek() != '"') throw Error("expected a key");
                    string key = String();
                    // With rejection off, the last value of a repeated key wins.
                    if (rejectRepeated && result.ContainsKey(key)) throw Error("repeated key");
                    Blank(); Expect(':');
                    result[key] = Value();
                    Blank();
                    char next = Peek(); at++;
                    if (next == '}') { depth--; return result; }
                    // After a comma the loop demands another key, so {"a":1,} fails with "expected
                    // a key".
                    if (next != ',') throw Error("expected ',' or '}'");
                }
            }

            private List<object> Array()
            {
                Enter();
                List<object> result = new List<object>();
                Blank();
                if (Peek() == ']') { at++; depth--; return result; }
                for (;;)
                {
                    // A trailing comma in an array reaches Value at the ], which then fails as a
                    // number.
                    result.Add(Value());
                    Blank();
                    char next = Peek(); at++;
                    if (next == ']') { depth--; return result; }
                    if (next != ',') throw Error("expected ',' or ']'");
                }
            }

            private string String()
            {
                Expect('"');
                StringBuilder builder = new StringBuilder();
                for (;;)
                {
                    char c = Peek(); at++;
                    if (c == '"') return builder.ToString();
                    // Raw control characters must be escaped inside strings.
                    if (c < 0x20) throw Error("control character in string");
                    if (c != '\\') { builder.Append(c); continue; }
                    char escape = Peek(); at++;
                    switch (escape)
                    {
                        case '"': builder.Append('"'); break;
                        case '\\': builder.Append('\\'); break;
                        case '/': builder.Append('/'); break;
                        case 'b': builder.Append('\b'); break;
                        case 'f': builder.Append('\f'); break;
                        case 'n': builder.Append('\n'); break;
                        case 'r': builder.Append('\r'); break;
                        case 't': builder.Append('\t'); break;
                        case 'u': builder.Append(Hex()); break;
                        default: throw Error("bad escape");
                    }
                }
            }

            private char Hex()
            {
                int value = 0;
                for (int i = 0; i < 4; i++)
                {
                    char c = Peek();
                    int digit = c >= '0' && c <= '9' ? c - '0' : (c >= 'a' && c <= 'f' ? c - 'a' + 10 : (c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1));
                    if (digit < 0) throw Error("bad \\u escape");
                    value = value * 16 + digit; at++;
                }
                return (char)value;
            }

            private double Number()
            {
                int start = at;
                if (at < text.Length && text[at] == '-') at++;
                // A leading zero ends the integer part, so "01" leaves the 1 unread and fails
                // afterwards.
                if (at < text.Length && text[at] == '0') at++;
                else if (Digits() == 0) throw Error("expected a value");
                // A fraction needs digits on both sides of the point: "1." fails here and ".5"
                // fails as "expected a value".
                if (at < text.Length && text[at] == '.') { at++; if (Digits() == 0) throw Error("bad number"); }
                if (at < text.Length && (text[at] == 'e' || text[at] == 'E'))
                {
                    at++;
                    if (at < text.Length && (text[at] == '+' || text[at] == '-')) at++;
                    if (Digits() == 0) throw Error("bad number");
                }
                string value = text.Substring(start, at - start);
                double number;
                // If TryParse rejects the grammar-checked text, the value falls back to infinity
                // with the text's sign.
                if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return value[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity;
                return number;
            }

            private int Digits()
            {
                int start = at;
                while (at < text.Length && text[at] >= '0' && text[at] <= '9') at++;
                return at - start;
            }
        }
    }
}
