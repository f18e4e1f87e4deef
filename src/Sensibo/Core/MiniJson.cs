/*
 * A small JSON reader and writer for the client. Parse turns objects into
 * Dictionary<string, object> in the text's key order, arrays into List<object>, numbers into
 * double, and keeps strings, bools and null; malformed text or anything after the value throws
 * FormatException. Serialize writes those shapes back, plus int, with the invariant culture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvvoNia.Sensibo.Core
{
    /// <summary>
    /// Values move between text and the shapes Dictionary, List, string, double, bool and null; the
    /// models read them with the JsonExtensions helpers.
    /// </summary>
    internal static class MiniJson
    {
        public static object Parse(string text)
        {
            // Null is read as empty text, which fails in ReadValue with "unexpected end" at
            // position 0.
            text = text ?? "";
            var reader = new Reader(text);
            var value = reader.ReadValue();
            reader.SkipSpace();
            // Anything but whitespace after the first value is rejected: "1 2" reads 1, skips the
            // space, and throws at position 2.
            if (reader.Position < text.Length) throw reader.Error("unexpected text after the value");
            return value;
        }

        /// <summary>
        /// Throws ArgumentException on any value shape Write does not handle.
        /// </summary>
        public static string Serialize(object value)
        {
            var sb = new StringBuilder();
            Write(sb, value);
            return sb.ToString();
        }

        private static void Write(StringBuilder sb, object value)
        {
            // The order of the tests matters: a string is IEnumerable and a dictionary enumerates
            // its pairs, so both must be caught before the general IEnumerable case. Doubles use
            // "R" so they read back to the same value, and types such as long or float fall to the
            // exception.
            if (value == null) sb.Append("null");
            else if (value is bool) sb.Append((bool)value ? "true" : "false");
            else if (value is string) WriteString(sb, (string)value);
            else if (value is int) sb.Append(((int)value).ToString(CultureInfo.InvariantCulture));
            else if (value is double) sb.Append(((double)value).ToString("R", CultureInfo.InvariantCulture));
            else if (value is IDictionary<string, object>)
            {
                // Members are written in the dictionary's enumeration order, a comma before every
                // member but the first.
                sb.Append('{');
                var first = true;
                foreach (var kv in (IDictionary<string, object>)value)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    WriteString(sb, kv.Key);
                    sb.Append(':');
                    Write(sb, kv.Value);
                }
                sb.Append('}');
            }
            else if (value is IEnumerable)
            {
                sb.Append('[');
                var first = true;
                foreach (var item in (IEnumerable)value)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Write(sb, item);
                }
                sb.Append(']');
            }
            else throw new ArgumentException("Cannot serialize " + value.GetType().Name + " as JSON.");
        }

        private static void WriteString(StringBuilder sb, string text)
        {
            sb.Append('"');
            foreach (var c in text)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }

        /// <summary>
        /// Recursive-descent reader over the text; Position is the index of the next character.
        /// </summary>
        private sealed class Reader
        {
            private readonly string _text;

            public Reader(string text) { _text = text; }

            public int Position { get; private set; }

            /// <summary>
            /// Reports the position reached when the error was found, which is where reading
            /// stopped.
            /// </summary>
            public FormatException Error(string what)
            {
                return new FormatException("Invalid JSON at position " + Position + ": " + what + ".");
            }

            /// <summary>
            /// char.IsWhiteSpace accepts more characters than JSON's four whitespace characters, so
            /// those are skipped too.
            /// </summary>
            public void SkipSpace()
            {
                while (Position < _text.Length && char.IsWhiteSpace(_text[Position])) Position++;
            }

            /// <summary>
            /// Chooses the reader from the first character that is not whitespace; each reader
            /// leaves Position just past its value.
            /// </summary>
            public object ReadValue()
            {
                SkipSpace();
                if (Position >= _text.Length) throw Error("unexpected end");
                var c = _text[Position];
                if (c == '{') return ReadObject();
                if (c == '[') return ReadArray();
                if (c == '"') return ReadString();
                if (c == '-' || char.IsDigit(c)) return ReadNumber();
                // Literal checks only the word's own characters; whatever follows is left to the
                // caller, so "truex" at the top level reads true and then fails with unexpected
                // text after the value.
                if (Literal("true")) return true;
                if (Literal("false")) return false;
                if (Literal("null")) return null;
                throw Error("unexpected character '" + c + "'");
            }

            private bool Literal(string word)
            {
                // Near the end of the text the compared part is shorter than the word, so the
                // comparison is nonzero and the literal does not match.
                if (string.CompareOrdinal(_text, Position, word, 0, word.Length) != 0) return false;
                Position += word.Length;
                return true;
            }

            /// <summary>
            /// Like Next, but a missing character is an error instead of a false result.
            /// </summary>
            private void Expect(char c)
            {
                SkipSpace();
                if (Position >= _text.Length || _text[Position] != c) throw Error("'" + c + "' expected");
                Position++;
            }

            /// <summary>True, past the character, when the next one is c.</summary>
            private bool Next(char c)
            {
                SkipSpace();
                if (Position >= _text.Length || _text[Position] != c) return false;
                Position++;
                return true;
            }

            /// <summary>
            /// Position++ steps past '{', and "{}" returns through Next('}'). A repeated key keeps
            /// its last value. A trailing comma, as in {"a":1,}, fails with "key expected".
            /// </summary>
            private Dictionary<string, object> ReadObject()
            {
                var result = new Dictionary<string, object>();
                Position++;
                if (Next('}')) return result;
                do
                {
                    SkipSpace();
                    if (Position >= _text.Length || _text[Position] != '"') throw Error("key expected");
                    var key = ReadString();
                    Expect(':');
                    result[key] = ReadValue();
                } while (Next(','));
                Expect('}');
                return result;
            }

            /// <summary>
            /// "[]" returns empty; a trailing comma, as in [1,], fails in ReadValue on the ']'.
            /// </summary>
            private List<object> ReadArray()
            {
                var result = new List<object>();
                Position++;
                if (Next(']')) return result;
                do
                {
                    result.Add(ReadValue());
                } while (Next(','));
                Expect(']');
                return result;
            }

            /// <summary>
            /// Position++ steps past the opening quote. Raw control characters inside the string
            /// are kept as they are, and the closing quote ends the loop.
            /// </summary>
            private string ReadString()
            {
                var sb = new StringBuilder();
                Position++;
                while (true)
                {
                    if (Position >= _text.Length) throw Error("unterminated string");
                    var c = _text[Position++];
                    if (c == '"') return sb.ToString();
                    if (c != '\\')
                    {
                        sb.Append(c);
                        continue;
                    }
                    if (Position >= _text.Length) throw Error("unterminated string");
                    var e = _text[Position++];
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            int code;
                            if (Position + 4 > _text.Length || !int.TryParse(_text.Substring(Position, 4),
                                NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                                throw Error("bad \\u escape");
                            sb.Append((char)code);
                            Position += 4;
                            break;
                        default: throw Error("bad escape");
                    }
                }
            }

            /// <summary>
            /// Takes any run of sign, digit, dot and exponent characters, then lets double.TryParse
            /// decide: "1e3" gives 1000, while "-" or "1.2.3" fails with "bad number".
            /// </summary>
            private double ReadNumber()
            {
                var start = Position;
                while (Position < _text.Length && "+-0123456789.eE".IndexOf(_text[Position]) >= 0) Position++;
                double value;
                if (!double.TryParse(_text.Substring(start, Position - start), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out value))
                    throw Error("bad number");
                return value;
            }
        }
    }
}
