/*
 * Holds a small JSON tree model, builders for it, and a reader and writer over UTF-8 bytes. Parse
 * decodes strict UTF-8, then a private Cursor walks the text once, recursing through ParseValue
 * and building JObj and JArr nodes that keep member order. Write walks a tree back into text in
 * insertion or sorted key order, compact or indented, copying each number from its stored token
 * instead of reformatting it. Equal compares two trees structurally, ignoring member order.
 */
using System.Globalization;
using System.Text;

namespace Veltaro.PhonePad;

/// <summary>
/// Any subclass other than the six below falls to the default branches: WriteValue throws and Equal
/// returns false.
/// </summary>
public abstract class JVal { }
/// <summary>
/// The constructor is private, so every JSON null in a tree is this one shared instance.
/// </summary>
public sealed class JNull : JVal { public static readonly JNull Value = new(); private JNull() { } }
public sealed class JBool : JVal { public bool Value { get; } public JBool(bool value) => Value = value; }
/// <summary>Numbers keep a canonical token for byte-exact re-emission.</summary>
public sealed class JNum : JVal {
    /// <summary>
    /// Real is what Equal and Number compare; Token is what the writer emits verbatim.
    /// </summary>
    public double Real { get; } public string Token { get; }
    /// <summary>
    /// Token keeps every decimal digit, while Real is a double and rounds above 2^53: 2^53 + 1 is
    /// held as Real 2^53 but written back exactly.
    /// </summary>
    public JNum(ulong value) { Real = value; Token = value.ToString(CultureInfo.InvariantCulture); }
    /// <summary>
    /// Whole values from 0 to MaxSafeInteger print as plain digits, so 1.0 or 1e2 from the parser
    /// come back as 1 and 100; anything else, negatives included, uses the round-trip format.
    /// Negative zero passes both tests and prints as 0.
    /// </summary>
    public JNum(double value) { Real = value; Token = double.IsInteger(value) && value >= 0 && value <= PadJson.MaxSafeInteger ? ((ulong)value).ToString(CultureInfo.InvariantCulture) : value.ToString("R", CultureInfo.InvariantCulture); }
}
public sealed class JStr : JVal { public string Value { get; } public JStr(string value) => Value = value; }
public sealed class JArr : JVal
{
    /// <summary>
    /// The order of Add is the order written out and compared index by index in Equal.
    /// </summary>
    private readonly List<JVal> items = new List<JVal>();
    public int Count => items.Count;
    public IReadOnlyList<JVal> Items => items;
    public JVal this[int index] => items[index];
    public JArr Add(JVal value) { items.Add(value); return this; }
    /// <summary>
    /// Replaces in place; an index outside 0 to Count − 1 throws from the list.
    /// </summary>
    public void Set(int index, JVal value) => items[index] = value;
    /// <summary>
    /// Nested arrays and objects are copied recursively; strings, numbers, booleans and null are
    /// shared, since those nodes expose no setters.
    /// </summary>
    public JArr Clone() { var r = new JArr(); foreach (var i in items) r.items.Add(i is JObj o ? o.Clone() : i is JArr a ? a.Clone() : i); return r; }
}
public sealed class JObj : JVal
{
    /// <summary>
    /// A list rather than a dictionary so insertion order survives; every lookup below is a linear
    /// scan with ordinal key equality, and Set keeps keys unique.
    /// </summary>
    private readonly List<KeyValuePair<string, JVal>> members = new List<KeyValuePair<string, JVal>>();
    public int Count => members.Count;
    public IEnumerable<string> Keys { get { foreach (var m in members) yield return m.Key; } }
    /// <summary>Members in the order they were added, so `WriteInFieldOrder` can re-emit without reordering.</summary>
    public IEnumerable<KeyValuePair<string, JVal>> Members => members;
    public bool ContainsKey(string key) => members.Exists(m => m.Key == key);
    public JVal? Get(string key) { var i = members.FindIndex(m => m.Key == key); return i >= 0 ? members[i].Value : null; }
    /// <summary>
    /// On a miss, value is set to JNull.Value rather than left null, so callers must test the
    /// return value and not the out value.
    /// </summary>
    public bool TryGetValue(string key, out JVal value) { var i = members.FindIndex(m => m.Key == key); if (i < 0) { value = JNull.Value; return false; } value = members[i].Value; return true; }
    /// <summary>
    /// An existing key is replaced at its original position, so setting it again never moves it;
    /// for duplicate keys in parsed input the last value wins at the first key's place.
    /// </summary>
    public JObj Set(string key, JVal value) { var i = members.FindIndex(m => m.Key == key); if (i >= 0) members[i] = new KeyValuePair<string, JVal>(key, value); else members.Add(new KeyValuePair<string, JVal>(key, value)); return this; }
    /// <summary>
    /// Later members shift up but keep their relative order.
    /// </summary>
    public bool Remove(string key) { var i = members.FindIndex(m => m.Key == key); if (i < 0) return false; members.RemoveAt(i); return true; }
    /// <summary>
    /// Rebuilt through Set, so order is kept; nested containers are deep-copied and leaf nodes
    /// shared as in JArr.Clone.
    /// </summary>
    public JObj Clone() { var r = new JObj(); foreach (var m in members) r.Set(m.Key, m.Value is JObj o ? o.Clone() : m.Value is JArr a ? a.Clone() : m.Value); return r; }
}

/// <summary>Ordinary builders for serializable values.</summary>
public static class J {
    public static JVal S(string value) => new JStr(value);
    /// <summary>
    /// Non-negative values take the ulong constructor for exact digits; negatives go through the
    /// double one, so -3 prints as -3 via the round-trip format.
    /// </summary>
    public static JVal N(int value) => value < 0 ? new JNum(value) : new JNum((ulong)value);
    public static JVal N(uint value) => new JNum(value);
    public static JVal N(long value) => value < 0 ? new JNum(value) : new JNum((ulong)value);
    public static JVal N(ulong value) => new JNum(value);
    public static JVal B(bool value) => new JBool(value);
    public static JVal Null => JNull.Value;
    public static JArr A(params JVal[] items) { var r = new JArr(); foreach (var item in items) r.Add(item); return r; }
    /// <summary>
    /// A repeated key in pairs overwrites the earlier value but keeps its first position.
    /// </summary>
    public static JObj O(params (string Key, JVal Value)[] pairs) { var r = new JObj(); foreach (var (key, value) in pairs) r.Set(key, value); return r; }
}

/// <summary>
/// Derives from FormatException, so handlers for that type also catch parse errors.
/// </summary>
public sealed class JsonFormatException : FormatException
{
    public JsonFormatException(string message) : base(message) { }
}

/// <summary>Decoder, RFC 8785-shaped encoder and equality. Accepts RFC 8259 (a superset); rejects a byte-order mark, trailing content, unpaired surrogates, C0 bytes inside strings, and non-finite numbers.</summary>
public static class PadJson
{
    /// <summary>
    /// throwOnInvalidBytes makes malformed UTF-8 raise DecoderFallbackException on decode, which
    /// Parse turns into a JsonFormatException.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
    /// <summary>2^53 − 1, the largest whole number an ECMAScript number carries exactly.</summary>
    public const ulong MaxSafeInteger = 9007199254740991UL;

    public static JVal Parse(byte[] utf8)
    {
        // Empty input fails here; whitespace-only input decodes and fails later as value expected.
        if (utf8.Length == 0) throw new JsonFormatException("empty");
        string text;
        // GetString does not strip a byte-order mark, so U+FEFF reaches the cursor, is not
        // whitespace, falls to ParseNumber and fails as bad number.
        try { text = Utf8.GetString(utf8); }
        catch (DecoderFallbackException error) { throw new JsonFormatException("invalid UTF-8: " + error.Message); }
        var cursor = new Cursor(text);
        cursor.SkipWhitespace();
        // The top-level value is depth 0 for the nesting limit.
        var value = cursor.ParseValue(0);
        cursor.SkipWhitespace();
        // Anything other than whitespace after the first value is refused, so 1 2 or a second
        // object fails here.
        if (!cursor.AtEnd) throw new JsonFormatException("trailing content");
        return value;
    }

    /// <summary>Null when the bytes are not well-formed JSON.</summary>
    public static JVal? ParseOrNothing(byte[] utf8)
    {
        // Only JsonFormatException becomes null; any other exception still propagates.
        try { return Parse(utf8); }
        catch (JsonFormatException) { return null; }
    }

    /// <summary>
    /// <paramref name="canonical"/> forces the sorted, compact form whose bytes signatures and
    /// AAD depend on; <paramref name="pretty"/> indents by two spaces for files read by people.
    /// </summary>
    public static byte[] Write(JVal value, bool sortedKeys = true, bool pretty = false, bool canonical = false)
    {
        var text = new StringBuilder();
        // Canonical overrides both flags: keys are sorted and depth is -1, so pretty is ignored;
        // otherwise pretty starts indenting at level 0.
        WriteValue(value, text, sortedKeys || canonical, pretty && !canonical ? 0 : -1);
        return Utf8.GetBytes(text.ToString());
    }

    /// <summary>Writes the tree in the order its creator established, without ever reordering it.</summary>
    public static byte[] WriteInFieldOrder(JVal value) => Write(value, sortedKeys: false);

    /// <summary>The whole number a value carries, or null when it is not a non-negative integer no larger than 2^53 − 1.</summary>
    public static ulong? Number(JVal value) {
        if (value is not JNum n) return null;
        var v = n.Real;
        // Negative values, NaN and anything above 2^53 − 1, positive infinity included, give null.
        if (double.IsNaN(v) || v < 0 || v > MaxSafeInteger) return null;
        // A fraction such as 2.5 fails this test; 3.0 passes and returns 3.
        if (Math.Round(v) != v) return null;
        return (UInt64)v;
    }

    /// <summary>Structural equality: object members match by key regardless of order, numbers by value.</summary>
    public static bool Equal(JVal? a, JVal? b)
    {
        // Two nulls are equal; a null and a node never are.
        if (a == null && b == null) return true;
        if (a == null || b == null) return false;
        switch (a)
        {
            case JNull _: return b is JNull;
            case JStr sa: return b is JStr sb && sa.Value == sb.Value;
            case JBool ba: return b is JBool bb && ba.Value == bb.Value;
            // Doubles are compared, so 1 and 1.0 from the parser are equal even though their
            // tokens differ.
            case JNum na: return b is JNum nb && na.Real == nb.Real;
            case JObj oa:
                // Equal counts plus every key of a being found in b with an equal value is enough,
                // because JObj.Set keeps keys unique within each object.
                if (!(b is JObj ob) || oa.Count != ob.Count) return false;
                foreach (var (key, member) in oa.Members)
                    if (!ob.TryGetValue(key, out var other) || !Equal(member, other)) return false;
                return true;
            case JArr aa:
                if (!(b is JArr ab) || aa.Count != ab.Count) return false;
                // Arrays are ordered: the same length and pairwise equal elements.
                for (var i = 0; i < aa.Count; i++) if (!Equal(aa[i], ab[i])) return false;
                return true;
            default: return false;
        }
    }

    /// <summary><paramref name="depth"/> is -1 for compact output, else the indent level.</summary>
    private static void WriteValue(JVal? value, StringBuilder sb, bool sortedKeys, int depth = -1)
    {
        switch (value)
        {
            case JNull _: sb.Append("null"); break;
            case JBool b: sb.Append(b.Value ? "true" : "false"); break;
            // The stored token is written unchanged, so parsed integers come back byte for byte.
            case JNum n: sb.Append(n.Token); break;
            case JStr s: WriteString(s.Value, sb); break;
            case JArr a:
                sb.Append('[');
                // A comma separates elements; in pretty mode each one starts on a new line one
                // level deeper, while compact mode passes -1 down so nested values stay compact.
                for (var i = 0; i < a.Count; i++) { if (i > 0) sb.Append(','); Indent(sb, depth + 1, depth); WriteValue(a[i], sb, sortedKeys, depth < 0 ? -1 : depth + 1); }
                // Empty arrays close at once, giving [] in both modes.
                if (a.Count > 0) Indent(sb, depth, depth);
                sb.Append(']');
                break;
            case JObj o:
                sb.Append('{');
                var keys = new List<string>(o.Keys);
                // Ordinal sorting orders keys by UTF-16 code unit, independent of culture; with
                // sorting off the member order is kept.
                if (sortedKeys) keys.Sort(StringComparer.Ordinal);
                var first = true;
                foreach (var key in keys)
                {
                    if (!first) sb.Append(',');
                    first = false;
                    Indent(sb, depth + 1, depth);
                    WriteString(key, sb);
                    // Pretty output adds a space after the colon; {"a":1} at depth 0 becomes an
                    // opening brace, a new line, two spaces, "a": 1, a new line and the closing
                    // brace.
                    sb.Append(depth < 0 ? ":" : ": ");
                    // Keys are unique, so Get returns exactly the value belonging to this key.
                    WriteValue(o.Get(key), sb, sortedKeys, depth < 0 ? -1 : depth + 1);
                }
                if (keys.Count > 0) Indent(sb, depth, depth);
                sb.Append('}');
                break;
            // A null reference or an unknown JVal subclass cannot be written.
            default: throw new JsonFormatException("unknown value");
        }
    }

    /// <summary>A new line and two spaces per level; nothing in compact output.</summary>
    private static void Indent(StringBuilder sb, int level, int depth)
    {
        // Level sets the indent of the next token; depth only decides between compact and pretty.
        if (depth >= 0) sb.Append('\n').Append(' ', 2 * level);
    }

    private static void WriteString(string value, StringBuilder sb)
    {
        sb.Append('"');
        foreach (var c in value)
        {
            switch (c)
            {
                // Only the quote, the backslash and control characters are escaped, using the
                // short forms where JSON has them.
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default:
                    if (c < 0x20) sb.Append("\\u00").Append(((int)c).ToString("x2"));
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
    }

    /// <summary>
    /// Holds the decoded text and one forward index shared by every parse method; each method
    /// leaves the index just past what it consumed.
    /// </summary>
    private sealed class Cursor
    {
        private readonly string text;
        private int index;
        public Cursor(string text) => this.text = text;
        public bool AtEnd => index >= text.Length;

        public void SkipWhitespace()
        {
            while (index < text.Length && (text[index] == ' ' || text[index] == '\t' || text[index] == '\n' || text[index] == '\r')) index++;
        }

        public JVal ParseValue(int depth)
        {
            // Each container passes depth + 1 to its children, so a value nested more than 256
            // levels below the top is refused before recursion goes deeper.
            if (depth > 256) throw new JsonFormatException("nesting too deep");
            SkipWhitespace();
            if (AtEnd) throw new JsonFormatException("value expected");
            // The first character picks the kind; anything else, a stray ']' or '}' included, goes
            // to ParseNumber and fails there as bad number.
            switch (text[index])
            {
                case '{': return ParseObject(depth);
                case '[': return ParseArray(depth);
                case '"': return new JStr(ParseString());
                // Expect matches the whole literal, so tru fails here, while trueX passes here and
                // fails in the caller on the X.
                case 't': Expect("true"); return new JBool(true);
                case 'f': Expect("false"); return new JBool(false);
                case 'n': Expect("null"); return JNull.Value;
                default: return ParseNumber();
            }
        }

        private JVal ParseObject(int depth)
        {
            // Skips the '{' that ParseValue already looked at.
            index++;
            var r = new JObj();
            SkipWhitespace();
            // An immediately closing brace gives an empty object; otherwise at least one member is
            // required.
            if (!AtEnd && text[index] == '}') { index++; return r; }
            while (true)
            {
                SkipWhitespace();
                // A trailing comma as in {"a":1,} arrives here on '}' and fails.
                if (AtEnd || text[index] != '"') throw new JsonFormatException("object key expected");
                var key = ParseString();
                SkipWhitespace();
                if (AtEnd || text[index] != ':') throw new JsonFormatException("':' expected");
                index++;
                // Set overwrites a repeated key, so {"a":1,"a":2} yields one member a with value
                // 2.
                r.Set(key, ParseValue(depth + 1));
                SkipWhitespace();
                if (AtEnd) throw new JsonFormatException("object not closed");
                if (text[index] == ',') { index++; continue; }
                break;
            }
            // After a member value only ',' or '}' may follow.
            if (text[index] != '}') throw new JsonFormatException("',' or '}' expected");
            index++;
            return r;
        }

        private JVal ParseArray(int depth)
        {
            index++;
            var r = new JArr();
            SkipWhitespace();
            if (!AtEnd && text[index] == ']') { index++; return r; }
            while (true)
            {
                // A trailing comma as in [1,] makes ParseValue see ']' and fail as bad number.
                r.Add(ParseValue(depth + 1));
                SkipWhitespace();
                if (AtEnd) throw new JsonFormatException("array not closed");
                if (text[index] == ',') { index++; continue; }
                break;
            }
            if (text[index] != ']') throw new JsonFormatException("',' or ']' expected");
            index++;
            return r;
        }

        private string ParseString()
        {
            // Skips the opening quote; the loop ends only at an unescaped quote or by throwing.
            index++;
            var sb = new StringBuilder();
            while (true)
            {
                if (AtEnd) throw new JsonFormatException("string not closed");
                var c = text[index++];
                if (c == '"') return sb.ToString();
                // Raw characters below 0x20, tab and new line included, must be escaped inside
                // strings.
                if (c < 0x20) throw new JsonFormatException("raw control character in string");
                // Other characters, non-ASCII and surrogate pairs from the decoded UTF-8 included,
                // are copied as they are.
                if (c != '\\') { sb.Append(c); continue; }
                if (AtEnd) throw new JsonFormatException("escape not closed");
                var e = text[index++];
                switch (e)
                {
                    case '"': sb.Append('"'); break;
                    case '\\': sb.Append('\\'); break;
                    case '/': sb.Append('/'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        var unit = ParseHex4();
                        if (unit is >= 0xD800 and <= 0xDBFF)
                        {
                            if (index + 1 >= text.Length || text[index] != '\\' || text[index + 1] != 'u') throw new JsonFormatException("unpaired high surrogate");
                            index += 2;
                            var low = ParseHex4();
                            if (low is < 0xDC00 or > 0xDFFF) throw new JsonFormatException("unpaired high surrogate");
                            sb.Append((char)unit).Append((char)low);
                        }
                        else if (unit is >= 0xDC00 and <= 0xDFFF) throw new JsonFormatException("unpaired low surrogate");
                        else sb.Append((char)unit);
                        break;
                    // Any other escape letter, such as \x or \', is refused.
                    default: throw new JsonFormatException("unknown escape");
                }
            }
        }

        private int ParseHex4()
        {
            var r = 0;
            for (var i = 0; i < 4; i++)
            {
                if (AtEnd) throw new JsonFormatException("truncated \\u escape");
                var c = text[index++];
                var d = c is >= '0' and <= '9' ? c - '0'
                    : c is >= 'a' and <= 'f' ? c - 'a' + 10
                    : c is >= 'A' and <= 'F' ? c - 'A' + 10 : -1;
                if (d < 0) throw new JsonFormatException("bad hex digit");
                r = r * 16 + d;
            }
            return r;
        }

        private JVal ParseNumber()
        {
            var start = index;
            if (!AtEnd && text[index] == '-') index++;
            // A minus must be followed by a digit; a leading '+' or '.' is refused.
            if (AtEnd || text[index] < '0' || text[index] > '9') throw new JsonFormatException("bad number");
            // A leading zero ends the integer part, so for 012 the token is 0 and the leftover 12
            // is refused by the caller.
            if (text[index] == '0') index++; else while (!AtEnd && text[index] >= '0' && text[index] <= '9') index++;
            // Set when a fraction or exponent is present, which sends the token to the double
            // path.
            var decimalish = false;
            if (!AtEnd && text[index] == '.')
            {
                decimalish = true;
                index++;
                if (AtEnd || text[index] < '0' || text[index] > '9') throw new JsonFormatException("bad fraction");
                while (!AtEnd && text[index] >= '0' && text[index] <= '9') index++;
            }
            if (!AtEnd && (text[index] == 'e' || text[index] == 'E'))
            {
                decimalish = true;
                index++;
                if (!AtEnd && (text[index] == '+' || text[index] == '-')) index++;
                if (AtEnd || text[index] < '0' || text[index] > '9') throw new JsonFormatException("bad exponent");
                while (!AtEnd && text[index] >= '0' && text[index] <= '9') index++;
            }
            var token = text.Substring(start, index - start);
            // Fifteen digits stay below 2^53 (at most 999999999999999), so these tokens parse as
            // exact ulongs; longer, negative or decimal tokens go through double.
            if (!decimalish && !token.StartsWith('-') && token.Length <= 15 && ulong.TryParse(token, NumberStyles.None, CultureInfo.InvariantCulture, out var exact)) return new JNum(exact);
            // -0 arrives here as negative zero, which JNum later prints as 0.
            var d = double.Parse(token, NumberStyles.Float, CultureInfo.InvariantCulture);
            // An exponent too large, such as 1e400, yields infinity, which is refused.
            if (!double.IsFinite(d)) throw new JsonFormatException("number out of range");
            return new JNum(d);
        }

        private void Expect(string literal)
        {
            // The length is checked first, so a literal cut off at the end of the input fails
            // instead of reading past it.
            if (index + literal.Length > text.Length || text.Substring(index, literal.Length) != literal) throw new JsonFormatException("bad literal");
            index += literal.Length;
        }
    }
}
