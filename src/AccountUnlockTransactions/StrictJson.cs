/*
 * Turns one JSON text into nested dictionaries, object arrays and boxed scalars with a
 * recursive-descent reader that moves a single shared position index along the string. Parse
 * checks the size and that the text opens with an object. ReadValue picks a reader from the next
 * character, and ReadObject and ReadArray call back into ReadValue one level deeper, so the depth
 * count bounds the recursion. Each reader leaves the position on the first character it did not
 * consume, and SkipSpace runs between tokens. Any break in the grammar throws through Error with
 * the index where it was found.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace AccountUnlockTransactions
{
    /// <summary>
    /// Parses exact RFC 8259 JSON into the shapes JavaScriptSerializer returns: objects as
    /// Dictionary&lt;string, object&gt;, arrays as object[], whole numbers as int, then long, then
    /// decimal. Unlike JavaScriptSerializer it refuses a repeated key, which would let the parsed
    /// value differ from the hash-pinned text a reviewer read, and it refuses single quotes,
    /// unquoted keys, comments, leading zeros, unpaired surrogates and trailing content. Every
    /// error is an InvalidDataException.
    /// </summary>
    internal static class StrictJson
    {
        /// <summary>
        /// The limit counts UTF-16 characters of the string, 33,554,432 of them, and is checked
        /// before any parsing starts.
        /// </summary>
        private const int MaximumLength = 32 * 1024 * 1024;
        /// <summary>
        /// The root object is read at depth 0 and each member or element one level deeper, so a
        /// value at depth 129 is refused before the recursion can go further.
        /// </summary>
        private const int MaximumDepth = 128;

        internal static Dictionary<string, object> Parse(string json)
        {
            // An empty or all-space text passes this check and is then refused below as not
            // holding an object.
            if (json == null || json.Length > MaximumLength)
                throw new InvalidDataException("The JSON text is missing or larger than 32 MiB.");
            int position = 0;
            SkipSpace(json, ref position);
            // Checking for '{' before ReadValue is what makes the cast on return hold: a top-level
            // array, string, number or literal never reaches ReadValue.
            if (position >= json.Length || json[position] != '{')
                throw new InvalidDataException("The JSON text must hold one object.");
            object root = ReadValue(json, ref position, 0);
            // Trailing whitespace is allowed; anything else after the object, such as a second
            // object, is refused.
            SkipSpace(json, ref position);
            if (position != json.Length)
                throw Error("Unexpected text after the JSON object", position);
            return (Dictionary<string, object>)root;
        }

        private static object ReadValue(string json, ref int position, int depth)
        {
            if (depth > MaximumDepth)
                throw Error("The JSON text is nested too deeply", position);
            SkipSpace(json, ref position);
            if (position >= json.Length)
                throw Error("The JSON text ends early", position);
            char c = json[position];
            if (c == '{') return ReadObject(json, ref position, depth);
            if (c == '[') return ReadArray(json, ref position, depth);
            if (c == '"') return ReadString(json, ref position);
            if (c == '-' || (c >= '0' && c <= '9')) return ReadNumber(json, ref position);
            if (ReadWord(json, ref position, "true")) return true;
            if (ReadWord(json, ref position, "false")) return false;
            if (ReadWord(json, ref position, "null")) return null;
            throw Error("Unexpected character", position);
        }

        private static Dictionary<string, object> ReadObject(string json, ref int position, int depth)
        {
            // Ordinal keys make "Name" and "name" two distinct keys rather than a repeat.
            Dictionary<string, object> result = new Dictionary<string, object>(StringComparer.Ordinal);
            position++;
            SkipSpace(json, ref position);
            if (position < json.Length && json[position] == '}')
            {
                position++;
                return result;
            }
            while (true)
            {
                SkipSpace(json, ref position);
                // After a comma another key is required, so a trailing comma as in {"a":1,} fails
                // here.
                if (position >= json.Length || json[position] != '"')
                    throw Error("A key must be a double-quoted string", position);
                int keyPosition = position;
                string key = ReadString(json, ref position);
                if (result.ContainsKey(key))
                    throw Error("The key \"" + key + "\" is repeated", keyPosition);
                SkipSpace(json, ref position);
                Expect(json, ref position, ':');
                // The value is read one level deeper than the object that holds it.
                result.Add(key, ReadValue(json, ref position, depth + 1));
                SkipSpace(json, ref position);
                if (position < json.Length && json[position] == ',')
                {
                    position++;
                    continue;
                }
                // Anything but a comma or a closing brace after a value fails here, including the
                // second digit of a leading-zero number such as 01.
                Expect(json, ref position, '}');
                return result;
            }
        }

        private static object[] ReadArray(string json, ref int position, int depth)
        {
            List<object> result = new List<object>();
            position++;
            SkipSpace(json, ref position);
            if (position < json.Length && json[position] == ']')
            {
                position++;
                return result.ToArray();
            }
            while (true)
            {
                // A trailing comma as in [1,] sends ']' to ReadValue, which refuses it as an
                // unexpected character.
                result.Add(ReadValue(json, ref position, depth + 1));
                SkipSpace(json, ref position);
                if (position < json.Length && json[position] == ',')
                {
                    position++;
                    continue;
                }
                Expect(json, ref position, ']');
                // Arrays come back as object[], the exact type PrefabDtoReader.ExpectRows casts
                // to.
                return result.ToArray();
            }
        }

        private static string ReadString(string json, ref int position)
        {
            StringBuilder builder = new StringBuilder();
            // Skips the opening quote; the loop stops just after the closing quote, so the
            // position is left past the whole string.
            position++;
            while (true)
            {
                if (position >= json.Length)
                    throw Error("A string is not closed", position);
                char c = json[position++];
                if (c == '"')
                    break;
                // Raw characters U+0000 to U+001F, tab and newline included, must appear escaped.
                if (c < ' ')
                    throw Error("A control character must be escaped", position - 1);
                if (c != '\\')
                {
                    builder.Append(c);
                    continue;
                }
                if (position >= json.Length)
                    throw Error("A string is not closed", position);
                char escape = json[position++];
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
                    case 'u':
                        // AllowHexSpecifier takes upper- or lower-case digits but no sign or
                        // spaces, so 00e9 parses to 233 while +0e9 is refused.
                        if (position + 4 > json.Length || !int.TryParse(json.Substring(position, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                            throw Error("A \\u escape needs four hex digits", position);
                        // Four hex digits top out at 0xFFFF, so the cast to char always fits; each
                        // half of an escaped surrogate pair is appended on its own and paired by
                        // the check below.
                        builder.Append((char)code);
                        position += 4;
                        break;
                    default:
                        throw Error("Unknown escape", position - 1);
                }
            }
            // Surrogates are checked on the decoded text, so an escaped half and a literal half
            // are treated alike.
            string text = builder.ToString();
            for (int i = 0; i < text.Length; i++)
            {
                // A high half followed by a low half is skipped as one pair; any other surrogate
                // throws, with the position reported just past the closing quote.
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                    i++;
                else if (char.IsSurrogate(text[i]))
                    throw Error("A string holds an unpaired surrogate", position);
            }
            return text;
        }

        /// <summary>
        /// The grammar is checked first (no leading zeros, no bare dot, digits after "e"). A whole
        /// number becomes int or long when it fits, otherwise decimal; a fraction or exponent
        /// becomes decimal, or double beyond decimal's range.
        /// </summary>
        private static object ReadNumber(string json, ref int position)
        {
            int start = position;
            if (json[position] == '-') position++;
            // A leading 0 is consumed alone, so in 01 only the 0 is read and the 1 is left for the
            // caller to refuse; a lone minus sign fails for lack of digits.
            if (position < json.Length && json[position] == '0')
                position++;
            else if (!Digits(json, ref position))
                throw Error("A number needs digits", position);
            bool whole = true;
            // A dot needs at least one digit after it, so 1. is refused; .5 never reaches this
            // method, since ReadValue routes only a minus sign or a digit here.
            if (position < json.Length && json[position] == '.')
            {
                position++;
                whole = false;
                if (!Digits(json, ref position))
                    throw Error("A fraction needs digits", position);
            }
            if (position < json.Length && (json[position] == 'e' || json[position] == 'E'))
            {
                position++;
                whole = false;
                if (position < json.Length && (json[position] == '+' || json[position] == '-')) position++;
                if (!Digits(json, ref position))
                    throw Error("An exponent needs digits", position);
            }
            string text = json.Substring(start, position - start);
            // 42 becomes int and 3000000000, too big for int, becomes long; 1.0 is not whole and
            // becomes decimal, which PrefabDtoReader.GetCount then rejects as not a whole number.
            if (whole && int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int small)) return small;
            if (whole && long.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out long large)) return large;
            // A whole number beyond long, such as 9223372036854775808, becomes decimal; 1e30 is
            // beyond decimal's range and falls through to double.
            if (decimal.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal exact)) return exact;
            // 1e400 overflows double to infinity and is refused on the next line.
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double wide) && !double.IsInfinity(wide)) return wide;
            throw Error("A number is out of range", start);
        }

        private static bool Digits(string json, ref int position)
        {
            int start = position;
            while (position < json.Length && json[position] >= '0' && json[position] <= '9') position++;
            // True only when at least one digit was consumed.
            return position > start;
        }

        private static bool ReadWord(string json, ref int position, string word)
        {
            // The match is by exact case, so True or NULL is refused; a word followed by more
            // letters, as in truex, matches and leaves the rest for the caller to refuse.
            if (string.CompareOrdinal(json, position, word, 0, word.Length) != 0)
                return false;
            position += word.Length;
            return true;
        }

        private static void Expect(string json, ref int position, char expected)
        {
            if (position >= json.Length || json[position] != expected)
                throw Error("Expected '" + expected + "'", position);
            position++;
        }

        /// <summary>
        /// Only the four RFC 8259 whitespace characters are skipped; a form feed or non-breaking
        /// space between tokens ends up as an error.
        /// </summary>
        private static void SkipSpace(string json, ref int position)
        {
            while (position < json.Length && (json[position] == ' ' || json[position] == '\t' || json[position] == '\n' || json[position] == '\r')) position++;
        }

        private static InvalidDataException Error(string message, int position)
        {
            // The index is zero-based and counts UTF-16 characters, not bytes or lines.
            return new InvalidDataException(message + " at character " + position + " of the JSON text.");
        }
    }
}
