/*
 * Parses JSON with a recursive-descent Reader that walks one string through a shared position, and
 * escapes strings for writing. Parse accepts only an object at the top and requires the whole text
 * to be consumed, apart from trailing whitespace; otherwise it throws a FormatException carrying
 * the position. Value dispatches on the next character to objects, arrays, strings, literals or
 * numbers, and calls itself for nested members.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace AlbeRia
{
    /// <summary>
    /// The JSON that the config, the manifest and the web API need: Parse gives objects as
    /// Dictionary&lt;string,object&gt;, arrays as List&lt;object&gt;, whole numbers as long, other numbers
    /// as double, true/false as bool and null as null; Str writes a string that Parse reads back.
    /// </summary>
    static class Json
    {
        public static Dictionary<string, object> Parse(string text)
        {
            var reader = new Reader { Text = text };
            var result = reader.Value() as Dictionary<string, object>;
            reader.Space();
            // Example: "{} x" parses an empty object but stops at position 3 of 5, so it throws;
            // "[1]" parses a list, which the cast turns into null.
            if (result == null || reader.Pos != text.Length) throw reader.Error();
            return result;
        }

        public static string Str(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder("\"");
            foreach (char c in s)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else if (c == '\t') sb.Append("\\t");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        sealed class Reader
        {
            public string Text;
            public int Pos;

            public Exception Error()
            {
                return new FormatException("Неверный JSON в позиции " + Pos);
            }

            public void Space()
            {
                while (Pos < Text.Length && char.IsWhiteSpace(Text[Pos])) Pos++;
            }

            bool Take(char c)
            {
                // Take skips whitespace first, so callers can test punctuation without calling
                // Space.
                Space();
                if (Pos < Text.Length && Text[Pos] == c) { Pos++; return true; }
                return false;
            }

            bool Word(string word)
            {
                // Word matches a literal as a prefix and skips no whitespace: "trueX" consumes
                // "true" and leaves X for the caller's comma or bracket check to reject.
                if (string.CompareOrdinal(Text, Pos, word, 0, word.Length) != 0) return false;
                Pos += word.Length;
                return true;
            }

            public object Value()
            {
                Space();
                if (Pos >= Text.Length) throw Error();
                // c is read before Take so the string test below can use it; Space has already
                // run, so Take does not move Pos before a quote.
                char c = Text[Pos];
                if (Take('{'))
                {
                    var d = new Dictionary<string, object>();
                    if (Take('}')) return d;
                    do
                    {
                        Space();
                        // Keys must be quoted strings, so a trailing comma as in {"a":1,} fails
                        // here.
                        if (Pos >= Text.Length || Text[Pos] != '"') throw Error();
                        string key = String();
                        if (!Take(':')) throw Error();
                        // A repeated key keeps its last value.
                        d[key] = Value();
                    } while (Take(','));
                    if (!Take('}')) throw Error();
                    return d;
                }
                if (Take('['))
                {
                    var list = new List<object>();
                    if (Take(']')) return list;
                    // "[1,]" fails because Value then meets ']', which no branch accepts.
                    do list.Add(Value()); while (Take(','));
                    if (!Take(']')) throw Error();
                    return list;
                }
                if (c == '"') return String();
                if (Word("true")) return true;
                if (Word("false")) return false;
                if (Word("null")) return null;
                int start = Pos;
                while (Pos < Text.Length && "+-.eE0123456789".IndexOf(Text[Pos]) >= 0) Pos++;
                string number = Text.Substring(start, Pos - start);
                long whole;
                double real;
                if (long.TryParse(number, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out whole)) return whole;
                if (double.TryParse(number, NumberStyles.Float, CultureInfo.InvariantCulture, out real)) return real;
                Pos = start;
                throw Error();
            }

            string String()
            {
                var sb = new StringBuilder();
                Pos++;
                while (Pos < Text.Length && Text[Pos] != '"')
                {
                    char c = Text[Pos++];
                    if (c != '\\') { sb.Append(c); continue; }
                    if (Pos >= Text.Length) break;
                    char e = Text[Pos++];
                    int code;
                    if (e == 'u' && Pos + 4 <= Text.Length && int.TryParse(Text.Substring(Pos, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code)) { sb.Append((char)code); Pos += 4; }
                    else if (e == 'n') sb.Append('\n');
                    else if (e == 'r') sb.Append('\r');
                    else if (e == 't') sb.Append('\t');
                    else if (e == 'b') sb.Append('\b');
                    else if (e == 'f') sb.Append('\f');
                    else if (e == '"' || e == '\\' || e == '/') sb.Append(e);
                    else throw Error();
                }
                // Reaching the end without a closing quote, including after a lone trailing
                // backslash, is an error.
                if (Pos >= Text.Length) throw Error();
                Pos++;
                return sb.ToString();
            }
        }
    }
}
