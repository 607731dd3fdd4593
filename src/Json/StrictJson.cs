/*
 * Turns UTF-8 bytes into a JsonObject tree and turns JsonValue trees back into compact JSON text.
 * DecodeObject checks the whole input for valid UTF-8 and for a leading byte order mark. It then
 * hands a copy to the private recursive-descent Parser, whose single cursor only moves forward
 * while ParseValue dispatches on the next byte to the object, array, string, number or literal
 * parser. Each rejection throws ProtocolException with a Reason value, and the first failure ends
 * the parse. Encoding walks the tree recursively through Write and WriteString and applies the
 * same integer range that parsing enforces.
 */
using System.Buffers;
using System.Globalization;
using System.Text;
using System.Text.Unicode;

namespace LorreNex.AgentProtocol.Json;

/// <summary>
/// Strict JSON parser and serializer for the two enveloped objects: RFC 8259
/// without comments, trailing commas, a BOM, duplicate member names, unpaired
/// UTF-16 surrogates, noncharacters, non-integer numbers, integers outside
/// the safe range, or depth over 16. No named-value conversion of any kind.
/// </summary>
public static class StrictJson
{
    /// <summary>Maximum container depth.</summary>
    public const int MaxDepth = 16;
    /// <summary>Maximum members in any one object.</summary>
    public const int MaxMembers = 256;
    /// <summary>Maximum elements in any one array.</summary>
    public const int MaxElements = 1024;
    /// <summary>|integer| limit, 2^53 - 1.</summary>
    public const long MaxSafeInteger = (1L << 53) - 1;

    private const char LineSeparator = '\u2028';
    private const char ParagraphSeparator = '\u2029';

    /// <summary>
    /// Parse UTF-8 JSON text into an object. Strict rejections (JsonInvalid,
    /// JsonDuplicateKey, JsonNumberInvalid, JsonLimits) all throw
    /// ProtocolException.
    /// </summary>
    public static JsonObject DecodeObject(ReadOnlySpan<byte> bytes)
    {
        // Utf8.IsValid rejects malformed sequences and UTF-8-encoded surrogates across the whole
        // input, so the parser can later copy bytes at or above 0x80 as string content without
        // checking them again.
        if (!Utf8.IsValid(bytes)) { throw ProtocolException.Because(Reason.JsonInvalid, "not UTF-8"); }
        // The BOM test runs on the raw bytes before any whitespace is skipped, so a BOM is refused
        // even though it is valid UTF-8.
        if (bytes.StartsWith("\uFEFF"u8)) { throw ProtocolException.Because(Reason.JsonInvalid, "byte order mark"); }

        // Parser stores a byte[] field because a class cannot hold a span, so the input is copied
        // once here.
        var parser = new Parser(bytes.ToArray());
        parser.SkipWhitespace();
        // This check runs before ParseValue, so a top-level array, string or number is rejected
        // while leading whitespace is allowed; it also guarantees that the cast on return applies
        // to the object ParseObject built.
        if (parser.Peek() != '{') { throw ProtocolException.Because(Reason.JsonInvalid, "top level is not an object"); }

        // Depth 0 here means the top-level object itself is parsed at depth 1, so up to 16 nested
        // containers pass.
        JsonValue root = parser.ParseValue(0);
        parser.SkipWhitespace();
        // ParseValue stops right after the closing brace, so anything other than whitespace after
        // it, such as a second object, is rejected here.
        if (!parser.AtEnd) { throw ProtocolException.Because(Reason.JsonInvalid, "trailing characters"); }
        return (JsonObject)root;
    }

    /// <summary>Serialize to compact JSON text.</summary>
    public static string Encode(JsonValue value)
    {
        var sb = new StringBuilder();
        Write(sb, value);
        return sb.ToString();
    }

    /// <summary>UTF-8 bytes of the encoding.</summary>
    public static byte[] EncodeUtf8(JsonValue value) => Encoding.UTF8.GetBytes(Encode(value));

    private static void Write(StringBuilder sb, JsonValue value)
    {
        switch (value)
        {
            case JsonNull:
                sb.Append("null");
                break;
            case JsonBool b:
                sb.Append(b.Value ? "true" : "false");
                break;
            case JsonNumber n:
                // This mirrors the parse-side bound so that every encoded number can be decoded
                // again; for example 9007199254740992 (2^53) throws ArgumentException, not
                // ProtocolException.
                if (n.Value > MaxSafeInteger || n.Value < -MaxSafeInteger)
                {
                    throw new ArgumentException("integer outside +-(2^53 - 1)");
                }
                // The invariant culture keeps the digits and minus sign free of locale symbols,
                // and formatting a long never produces a fraction or exponent.
                sb.Append(n.Value.ToString(CultureInfo.InvariantCulture));
                break;
            case JsonString s:
                WriteString(sb, s.Value);
                break;
            case JsonArray a:
                sb.Append('[');
                for (int i = 0; i < a.Count; i++)
                {
                    if (i > 0) { sb.Append(','); }
                    Write(sb, a[i]);
                }
                sb.Append(']');
                break;
            case JsonObject o:
                sb.Append('{');
                bool first = true;
                // Members are written in the order JsonObject enumerates them, without sorting.
                foreach (var (key, member) in o)
                {
                    if (!first) { sb.Append(','); }
                    first = false;
                    // Keys go through the same escaping as string values.
                    WriteString(sb, key);
                    sb.Append(':');
                    Write(sb, member);
                }
                sb.Append('}');
                break;
            default:
                throw new ArgumentException("unknown JSON value type");
        }
    }

    /// <summary>
    /// Escapes only the quote, the backslash, the short-form controls, other code units below 0x20,
    /// and U+2028/U+2029. Every other UTF-16 code unit, including non-ASCII characters and DEL, is
    /// appended unchanged. The solidus is never escaped, even though the parser accepts \/.
    /// </summary>
    internal static void WriteString(StringBuilder sb, string value)
    {
        sb.Append('"');
        foreach (char c in value)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case LineSeparator: sb.Append("\\u2028"); break;
                case ParagraphSeparator: sb.Append("\\u2029"); break;
                default:
                    if (c < 0x20)
                    {
                        sb.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(c);
                    }
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Covers U+FDD0 through U+FDEF and the last two code points of every plane: masking the low
    /// bit leaves 0xFFFE for both U+FFFE and U+FFFF, and 0x1FFFF &amp; 0xFFFE also gives 0xFFFE.
    /// </summary>
    private static bool IsNoncharacter(int codePoint) =>
        codePoint is >= 0xFDD0 and <= 0xFDEF || (codePoint & 0xFFFE) == 0xFFFE;

    /// <summary>
    /// A single-pass cursor over the copied bytes. Every parse method starts at _position and
    /// leaves it just past what it consumed, so callers check the following byte themselves.
    /// </summary>
    private sealed class Parser
    {
        private readonly byte[] _text;
        private int _position;

        public Parser(byte[] text) => _text = text;

        public bool AtEnd => _position == _text.Length;

        /// <summary>Next byte or -1 at end. JSON structure is ASCII.</summary>
        public int Peek() => _position < _text.Length ? _text[_position] : -1;

        /// <summary>
        /// Only the four RFC 8259 whitespace bytes are skipped; anything else, such as the slash of
        /// a comment, stops the loop and is rejected by whichever check reads it next.
        /// </summary>
        public void SkipWhitespace()
        {
            while (_position < _text.Length &&
                   (_text[_position] == 0x20 || _text[_position] == 0x09 ||
                    _text[_position] == 0x0A || _text[_position] == 0x0D))
            {
                _position++;
            }
        }

        /// <summary>Parse one value at the given depth (top-level = 0).</summary>
        public JsonValue ParseValue(int depth)
        {
            SkipWhitespace();
            int c = Peek();
            // Dispatch looks at one byte only: -1 at end of input and any unexpected byte both
            // fall to ParseLiteral, which reports end of input or an unexpected character. Only
            // containers raise the depth.
            return c switch
            {
                '{' => ParseObject(depth + 1),
                '[' => ParseArray(depth + 1),
                '"' => new JsonString(ParseString()),
                '-' or >= '0' and <= '9' => ParseNumber(),
                _ => ParseLiteral()
            };
        }

        private JsonObject ParseObject(int depth)
        {
            // The top-level object is depth 1, so the seventeenth nested container throws
            // JsonLimits before its opening byte is consumed.
            if (depth > StrictJson.MaxDepth)
            {
                throw ProtocolException.Because(Reason.JsonLimits, "nesting too deep");
            }
            _position++; // '{'
            var obj = new JsonObject();
            SkipWhitespace();
            if (Peek() == '}') { _position++; return obj; }

            while (true)
            {
                SkipWhitespace();
                // This is reached again after each comma, so a trailing comma such as {"a":1,}
                // fails here with member name expected.
                if (Peek() != '"')
                {
                    throw ProtocolException.Because(Reason.JsonInvalid, "member name expected");
                }
                string name = ParseString();
                if (name.Length == 0 || name.Contains('\0'))
                {
                    throw ProtocolException.Because(Reason.JsonInvalid,
                        "empty member name or U+0000 in a name");
                }
                // The duplicate test comes before the size test, so a repeated name in a full
                // object reports JsonDuplicateKey.
                if (obj.Contains(name))
                {
                    throw ProtocolException.Because(Reason.JsonDuplicateKey, name);
                }
                // Allows 256 members; the 257th name throws after the name is parsed but before
                // its value is read.
                if (obj.Count + 1 > StrictJson.MaxMembers)
                {
                    throw ProtocolException.Because(Reason.JsonLimits, "too many members");
                }
                SkipWhitespace();
                if (Peek() != ':') { throw ProtocolException.Because(Reason.JsonInvalid, "colon expected"); }
                _position++;
                obj.TryAdd(name, JsonNull.Instance); // reserve insertion order before the value
                // The value is parsed at this object's depth, and ParseValue adds one only when
                // the value is itself a container.
                obj[name] = ParseValue(depth);
                SkipWhitespace();
                int c = Peek();
                // The cursor advances past whatever byte was peeked, even a wrong one, because
                // every other case then throws or returns immediately.
                _position++;
                if (c == '}') { return obj; }
                if (c != ',') { throw ProtocolException.Because(Reason.JsonInvalid, "comma or end of object expected"); }
            }
        }

        private JsonArray ParseArray(int depth)
        {
            if (depth > StrictJson.MaxDepth)
            {
                throw ProtocolException.Because(Reason.JsonLimits, "nesting too deep");
            }
            _position++; // '['
            var array = new JsonArray();
            SkipWhitespace();
            // The empty case is checked once before the loop; after a comma, the next ParseValue
            // sees ']' and throws through ParseLiteral, which is how [1,] is rejected.
            if (Peek() == ']') { _position++; return array; }
            while (true)
            {
                // 1024 elements pass; the check made before reading the 1025th element throws.
                if (array.Count + 1 > StrictJson.MaxElements)
                {
                    throw ProtocolException.Because(Reason.JsonLimits, "too many elements");
                }
                array.Add(ParseValue(depth));
                SkipWhitespace();
                int c = Peek();
                _position++;
                if (c == ']') { return array; }
                if (c != ',') { throw ProtocolException.Because(Reason.JsonInvalid, "comma or end of array expected"); }
            }
        }

        /// <summary>Parse a string with \u escapes (unpaired surrogates rejected).</summary>
        private string ParseString()
        {
            _position++; // opening quote
            // Raw bytes and escape results collect here as UTF-8 and are decoded to a string only
            // once, after the closing quote.
            var buffer = new ArrayBufferWriter<byte>();
            while (true)
            {
                // Bulk-copy the unescaped run.
                int runStart = _position;
                // Bytes at or above 0x80 belong to multibyte sequences that DecodeObject already
                // validated, and they are copied unchanged.
                while (_position < _text.Length && _text[_position] != '"' && _text[_position] != '\\')
                {
                    if (_text[_position] < 0x20)
                    {
                        break; // control character: caught below
                    }
                    _position++;
                }
                // The run is flushed before deciding what stopped it, so a quote, backslash,
                // control byte or end of input never enters the buffer.
                buffer.Write(_text.AsSpan(runStart, _position - runStart));

                if (_position >= _text.Length)
                {
                    throw ProtocolException.Because(Reason.JsonInvalid, "unterminated string");
                }
                byte b = _text[_position];
                if (b == '"')
                {
                    _position++;
                    break;
                }
                if (b == '\\')
                {
                    // A backslash as the last byte yields -1, which the default case rejects. The
                    // cursor skips both the backslash and the escape letter before
                    // ParseUnicodeEscape reads the digits.
                    int escaped = _position + 1 < _text.Length ? _text[_position + 1] : -1;
                    _position += 2;
                    switch (escaped)
                    {
                        case '"': buffer.Write("\""u8); break;
                        case '\\': buffer.Write("\\"u8); break;
                        case '/': buffer.Write("/"u8); break;
                        case 'b': buffer.Write("\b"u8); break;
                        case 'f': buffer.Write("\f"u8); break;
                        case 'n': buffer.Write("\n"u8); break;
                        case 'r': buffer.Write("\r"u8); break;
                        case 't': buffer.Write("\t"u8); break;
                        case 'u':
                            // ParseUnicodeEscape never returns a surrogate, so the Rune
                            // constructor always receives a scalar value; four bytes is the
                            // longest UTF-8 form of one.
                            var rune = new Rune(ParseUnicodeEscape());
                            Span<byte> utf8 = buffer.GetSpan(4);
                            int encoded = rune.EncodeToUtf8(utf8);
                            buffer.Advance(encoded);
                            break;
                        default:
                            throw ProtocolException.Because(Reason.JsonInvalid, "invalid escape");
                    }
                    continue;
                }
                // Raw control character.
                throw ProtocolException.Because(Reason.JsonInvalid, "control character in string");
            }

            string result = Encoding.UTF8.GetString(buffer.WrittenSpan);
            // No noncharacter code point in a string.
            foreach (var rune in result.EnumerateRunes())
            {
                if (StrictJson.IsNoncharacter(rune.Value))
                {
                    throw ProtocolException.Because(Reason.JsonInvalid, "noncharacter code point");
                }
            }
            return result;
        }

        /// <summary>
        /// Parse the 4 hex digits after a \u escape, handling the required
        /// surrogate pairing. Unpaired surrogates are rejected.
        /// </summary>
        private int ParseUnicodeEscape()
        {
            // A low surrogate is only valid right after a high one, so one seen first is rejected.
            int unit = ReadHexUnit();
            if (unit is >= 0xDC00 and <= 0xDFFF)
            {
                throw ProtocolException.Because(Reason.JsonInvalid, "lone low surrogate");
            }
            if (unit is >= 0xD800 and <= 0xDBFF)
            {
                if (_position + 1 >= _text.Length || _text[_position] != '\\' || _text[_position + 1] != 'u')
                {
                    throw ProtocolException.Because(Reason.JsonInvalid, "lone high surrogate");
                }
                _position += 2;
                int low = ReadHexUnit();
                if (low is < 0xDC00 or > 0xDFFF)
                {
                    throw ProtocolException.Because(Reason.JsonInvalid, "lone high surrogate");
                }
                unit = 0x10000 + ((unit - 0xD800) << 10) + (low - 0xDC00);
            }
            return unit;
        }

        private int ReadHexUnit()
        {
            if (_position + 4 > _text.Length)
            {
                throw ProtocolException.Because(Reason.JsonInvalid, "invalid \\u escape");
            }
            int value = 0;
            for (int i = 0; i < 4; i++)
            {
                int digit = HexValue(_text[_position + i]);
                if (digit < 0)
                {
                    throw ProtocolException.Because(Reason.JsonInvalid, "invalid \\u escape");
                }
                // Each digit shifts the total by one hex place, so 00e9 builds up as 0, 0, 0xE,
                // 0xE9.
                value = (value << 4) | digit;
            }
            _position += 4;
            return value;
        }

        /// <summary>
        /// Returns -1 for any non-hex byte, which ReadHexUnit turns into an invalid escape.
        /// </summary>
        private static int HexValue(byte b) => b switch
        {
            >= (byte)'0' and <= (byte)'9' => b - '0',
            >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
            >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
            _ => -1
        };

        private bool IsDigit(int index) =>
            index < _text.Length && _text[index] >= '0' && _text[index] <= '9';

        /// <summary>
        /// Integer-only numbers: no leading zero, no fraction,
        /// no exponent, no negative zero, |integer| at most 2^53 - 1.
        /// </summary>
        private JsonNumber ParseNumber()
        {
            int index = _position;
            // Digits are scanned with a local index, and _position is set only once the full shape
            // of the numeral is known.
            bool negative = index < _text.Length && _text[index] == '-';
            if (negative) { index++; }

            int digitsStart = index;
            // A leading 0 consumes one digit only, so 01 parses as 0 and the following 1 then
            // fails the container's comma check as invalid JSON.
            if (index < _text.Length && _text[index] == '0')
            {
                index++;
            }
            else if (index < _text.Length && _text[index] >= '1' && _text[index] <= '9')
            {
                while (IsDigit(index)) { index++; }
            }
            else
            {
                throw ProtocolException.Because(Reason.JsonInvalid, "invalid number");
            }
            int digitsEnd = index;

            bool hasFraction = false;
            // A dot or exponent marker without digits after it is left unconsumed and fails later
            // as invalid JSON; only well-formed fractions and exponents reach the
            // JsonNumberInvalid rejection.
            if (index < _text.Length && _text[index] == '.' && IsDigit(index + 1))
            {
                hasFraction = true;
                index++;
                while (IsDigit(index)) { index++; }
            }
            bool hasExponent = false;
            if (index < _text.Length && (_text[index] == 'e' || _text[index] == 'E'))
            {
                int look = index + 1;
                if (look < _text.Length && (_text[look] == '+' || _text[look] == '-')) { look++; }
                if (IsDigit(look))
                {
                    hasExponent = true;
                    while (IsDigit(look)) { look++; }
                    index = look;
                }
            }

            _position = index;
            if (hasFraction || hasExponent)
            {
                throw ProtocolException.Because(Reason.JsonNumberInvalid, "fraction or exponent");
            }
            // Only the integer digits are kept, without the sign, and they are ASCII digits by
            // construction.
            string digits = Encoding.ASCII.GetString(_text, digitsStart, digitsEnd - digitsStart);
            if (negative && digits == "0")
            {
                throw ProtocolException.Because(Reason.JsonNumberInvalid, "minus zero");
            }
            // 2^53 - 1 has 16 digits, so a longer run is out of range without parsing.
            if (digits.Length > 16)
            {
                throw ProtocolException.Because(Reason.JsonNumberInvalid, "integer outside +-(2^53 - 1)");
            }
            // Sixteen digits always fit a long, and NumberStyles.None accepts only digits,
            // matching what was scanned; a 16-digit value such as 9007199254740992 still exceeds
            // the limit and is refused below.
            long value = long.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
            if (value > StrictJson.MaxSafeInteger)
            {
                throw ProtocolException.Because(Reason.JsonNumberInvalid, "integer outside +-(2^53 - 1)");
            }
            // The value is at most 2^53 - 1, so negation cannot overflow, and -9007199254740991 is
            // the smallest possible result.
            return new JsonNumber(negative ? -value : value);
        }

        private JsonValue ParseLiteral()
        {
            if (_position >= _text.Length)
            {
                throw ProtocolException.Because(Reason.JsonInvalid, "unexpected end of input");
            }
            // Matches compares prefixes, so nulls takes null and leaves s for the container's
            // separator check, which rejects it.
            if (Matches("true"u8)) { return JsonBool.True; }
            if (Matches("false"u8)) { return JsonBool.False; }
            if (Matches("null"u8)) { return JsonNull.Instance; }
            throw ProtocolException.Because(Reason.JsonInvalid, "unexpected character");
        }

        private bool Matches(ReadOnlySpan<byte> literal)
        {
            // The cursor moves only on a full match, so a failed try at true leaves the position
            // unchanged for the next literal.
            if (!_text.AsSpan(_position).StartsWith(literal))
            {
                return false;
            }
            _position += literal.Length;
            return true;
        }
    }
}
