/*
 * Holds one JSON value as an immutable tagged union, built either through the factory methods or
 * by Parse. Parse first scans the raw bytes to cap nesting, then walks a Utf8JsonReader
 * recursively through Read, ReadArray and ReadObject. Encoded writes the value back to text with
 * object keys in ordinal order, so the output does not depend on dictionary order. The typed
 * accessors and indexers return null when the tag does not match, and equality compares structure
 * rather than references.
 */
using System.Text;
using System.Text.Json;

namespace Veltaro.Sessions;

/// <summary>
/// Minimal JSON document value.
/// </summary>
public sealed class JsonValue : IEquatable<JsonValue>
{
    /// <summary>
    /// Shared instance that Read returns for every JSON null; equality still works for other Null
    /// instances because Equals compares only the tag.
    /// </summary>
    public static readonly JsonValue Null = new(TagKind.Null);

    public enum TagKind
    {
        Null,
        Bool,
        Number,
        String,
        Array,
        Object
    }

    /// <summary>
    /// Only the slot that matches Tag is set; the others keep their defaults, which is why the
    /// accessors check Tag before reading a slot.
    /// </summary>
    private readonly bool b;
    private readonly double n;
    private readonly string? s;
    private readonly JsonValue[]? a;
    private readonly IReadOnlyDictionary<string, JsonValue>? o;

    /// <summary>
    /// Counts arrays and objects together: 64 nested openers pass the pre-scan, and the 65th makes
    /// Parse throw.
    /// </summary>
    public const int MaxNestingDepth = 64;

    public TagKind Tag { get; }

    /// <summary>
    /// Each factory passes only the argument for its own tag, which keeps the one-slot-per-tag
    /// rule.
    /// </summary>
    private JsonValue(
        TagKind tag,
        bool b = false,
        double n = 0,
        string? s = null,
        JsonValue[]? a = null,
        IReadOnlyDictionary<string, JsonValue>? o = null)
    {
        Tag = tag;
        this.b = b;
        this.n = n;
        this.s = s;
        this.a = a;
        this.o = o;
    }

    public static JsonValue Bool(bool value) => new(TagKind.Bool, b: value);
    public static JsonValue Number(double value) => new(TagKind.Number, n: value);
    public static JsonValue String(string value) => new(TagKind.String, s: value);
    /// <summary>
    /// The params array is stored as given, not copied, so later writes to a caller's array show
    /// through this value.
    /// </summary>
    public static JsonValue Array(params JsonValue[] items) => new(TagKind.Array, a: items);
    public static JsonValue Object(IReadOnlyDictionary<string, JsonValue> fields) => new(TagKind.Object, o: fields);

    /// <summary>
    /// The Dictionary constructor adds each pair in turn, so a repeated key throws
    /// ArgumentException instead of overwriting.
    /// </summary>
    public static JsonValue Object(params (string Key, JsonValue Value)[] fields) =>
        new(TagKind.Object, o: new Dictionary<string, JsonValue>(fields.Select(p => new KeyValuePair<string, JsonValue>(p.Key, p.Value))));

    public static JsonValue Parse(ReadOnlySpan<byte> data)
    {
        // Read, ReadArray and ReadObject recurse once per nesting level, so the byte scan runs
        // first to bound stack depth before any recursion starts.
        if (NestingExceedsLimit(data))
        {
            throw new JsonException($"JSON nests deeper than {MaxNestingDepth} levels");
        }
        var reader = new Utf8JsonReader(data);
        // Moves the reader onto the first token so that Read can dispatch on its type.
        if (!reader.Read())
        {
            throw new JsonException("Empty JSON");
        }
        // A string with an unpaired surrogate escape makes the reader throw
        // InvalidOperationException; it is reported as malformed JSON like any other.
        try { return Read(ref reader); }
        catch (InvalidOperationException e) { throw new JsonException(e.Message, e); }
    }

    /// <summary>
    /// Encodes the text as UTF-8 and then runs the same pre-scan and reader path.
    /// </summary>
    public static JsonValue Parse(string text) => Parse(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Catches only JsonException; this is enough for surrogate-escape failures because Parse
    /// rethrows them as JsonException.
    /// </summary>
    public static bool TryParse(ReadOnlySpan<byte> data, out JsonValue value)
    {
        try
        {
            value = Parse(data);
            return true;
        }
        catch (JsonException)
        {
            value = null!;
            return false;
        }
    }

    /// <summary>
    /// Expects the reader to sit on the first token of a value; every number becomes a double, so
    /// integers above 2^53 lose precision.
    /// </summary>
    private static JsonValue Read(ref Utf8JsonReader reader)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Null:
                return JsonValue.Null;
            case JsonTokenType.True:
                return JsonValue.Bool(true);
            case JsonTokenType.False:
                return JsonValue.Bool(false);
            case JsonTokenType.Number:
                return JsonValue.Number(reader.GetDouble());
            case JsonTokenType.String:
                return JsonValue.String(reader.GetString()!);
            case JsonTokenType.StartArray:
                return JsonValue.Array(ReadArray(ref reader));
            case JsonTokenType.StartObject:
                return JsonValue.Object(ReadObject(ref reader));
            default:
                throw new JsonException("Unsupported JSON value");
        }
    }

    /// <summary>
    /// Each loop Read moves onto the next element's first token; a nested call leaves the reader on
    /// that element's closing token. For [1,[2]] the reads land on 1, then the inner opener (the
    /// nested call consumes 2 and the inner closer), then the outer closer, which ends the loop.
    /// </summary>
    private static JsonValue[] ReadArray(ref Utf8JsonReader reader)
    {
        var items = new List<JsonValue>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
        {
            items.Add(Read(ref reader));
        }
        return items.ToArray();
    }

    /// <summary>
    /// The first Read lands on a property name and the second moves onto its value; a key that
    /// appears twice keeps its last value because the indexer assigns.
    /// </summary>
    private static IReadOnlyDictionary<string, JsonValue> ReadObject(ref Utf8JsonReader reader)
    {
        var fields = new Dictionary<string, JsonValue>();
        while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
        {
            var key = reader.GetString()!;
            reader.Read();
            fields[key] = Read(ref reader);
        }
        return fields;
    }

    /// <summary>Ignores brackets inside string literals and caps nesting before recursive parsing.</summary>
    private static bool NestingExceedsLimit(ReadOnlySpan<byte> data)
    {
        var depth = 0;
        var inString = false;
        var escaped = false;
        foreach (var value in data)
        {
            // Inside a string only escapes and the closing quote matter, so brackets in text such
            // as "a[" are not counted.
            if (inString)
            {
                // The byte after a backslash is skipped, so an escaped quote does not end the
                // string.
                if (escaped)
                {
                    escaped = false;
                }
                else if (value == (byte)'\\')
                {
                    escaped = true;
                }
                else if (value == (byte)'"')
                {
                    inString = false;
                }
                continue;
            }
            switch (value)
            {
                case (byte)'"':
                    inString = true;
                    break;
                case (byte)'[' or (byte)'{':
                    depth += 1;
                    if (depth > MaxNestingDepth)
                    {
                        return true;
                    }
                    break;
                case (byte)']' or (byte)'}':
                    // Clamped at zero so that stray closers cannot push depth below zero and hide
                    // deeper nesting later in the input.
                    depth = Math.Max(depth - 1, 0);
                    break;
            }
        }
        return false;
    }

    /// <summary>
    /// Builds the text recursively through Write, with no whitespace between tokens.
    /// </summary>
    public string Encoded()
    {
        var builder = new StringBuilder();
        Write(builder);
        return builder.ToString();
    }

    private void Write(StringBuilder builder)
    {
        switch (Tag)
        {
            case TagKind.Null:
                builder.Append("null");
                break;
            case TagKind.Bool:
                builder.Append(b ? "true" : "false");
                break;
            case TagKind.Number:
                builder.Append(JsonSerializer.Serialize(n));
                break;
            case TagKind.String:
                // JsonSerializer supplies the quoting and escaping for the string.
                builder.Append(JsonSerializer.Serialize(s));
                break;
            case TagKind.Array:
                builder.Append('[');
                for (var i = 0; i < a!.Length; i++)
                {
                    if (i > 0)
                    {
                        builder.Append(',');
                    }
                    a[i].Write(builder);
                }
                builder.Append(']');
                break;
            case TagKind.Object:
                builder.Append('{');
                var first = true;
                // Ordinal key order means two objects that are equal under Equals always encode to
                // the same text.
                foreach (var key in o!.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    if (!first)
                    {
                        builder.Append(',');
                    }
                    first = false;
                    builder.Append(JsonSerializer.Serialize(key)).Append(':');
                    o[key].Write(builder);
                }
                builder.Append('}');
                break;
        }
    }

    /// <summary>
    /// A wrong tag or a missing key yields null rather than throwing, so lookups chain as
    /// v["a"]?["b"].
    /// </summary>
    public JsonValue? this[string key] => Tag == TagKind.Object && o!.TryGetValue(key, out var value) ? value : null;

    public JsonValue? this[int index] => Tag == TagKind.Array && index >= 0 && index < a!.Length ? a[index] : null;

    public string? Str => Tag == TagKind.String ? s : null;

    public bool? BoolValue => Tag == TagKind.Bool ? b : null;

    public double? DoubleValue => Tag == TagKind.Number ? n : null;

    /// <summary>Integer view of a JSON number. C#'s (int) cast saturates on out-of-range input,
    /// so a finite double outside [-2^31, 2^31) (e.g. 1e10) and non-finite values map to null;
    /// a fractional part is truncated.</summary>
    public int? IntValue =>
        Tag == TagKind.Number && double.IsFinite(n) && n >= int.MinValue && n < 2147483648d ? (int)n : null;

    public JsonValue[]? Arr => Tag == TagKind.Array ? a : null;

    public IReadOnlyDictionary<string, JsonValue>? Obj => Tag == TagKind.Object ? o : null;

    public static implicit operator JsonValue(bool value) => Bool(value);
    public static implicit operator JsonValue(double value) => Number(value);
    public static implicit operator JsonValue(string value) => String(value);

    /// <summary>
    /// Arrays compare element by element in order through SequenceEqual; objects need the same
    /// count and an equal value under each key, in any order.
    /// </summary>
    public bool Equals(JsonValue? other)
    {
        if (other is null || other.Tag != Tag)
        {
            return false;
        }
        return Tag switch
        {
            TagKind.Null => true,
            TagKind.Bool => b == other.b,
            TagKind.Number => n == other.n,
            TagKind.String => s == other.s,
            TagKind.Array => a!.SequenceEqual(other.a!),
            TagKind.Object => o!.Count == other.o!.Count
                && o.All(kv => other.o!.TryGetValue(kv.Key, out var rhs) && kv.Value.Equals(rhs)),
            _ => false
        };
    }
    public override bool Equals(object? obj) => Equals(obj as JsonValue);

    /// <summary>
    /// Objects and nulls hash by tag alone, which still agrees with Equals because equal objects
    /// share a tag; array hashes fold in element hashes in order, matching the ordered array
    /// comparison.
    /// </summary>
    public override int GetHashCode() => Tag switch
    {
        TagKind.Bool => HashCode.Combine(Tag, b),
        TagKind.Number => HashCode.Combine(Tag, n),
        TagKind.String => HashCode.Combine(Tag, s),
        TagKind.Array => a!.Aggregate(HashCode.Combine(Tag), (h, v) => HashCode.Combine(h, v.GetHashCode())),
        _ => HashCode.Combine(Tag)
    };

    /// <summary>
    /// The reference check comes first, so two nulls compare equal without calling Equals.
    /// </summary>
    public static bool operator ==(JsonValue? left, JsonValue? right) => ReferenceEquals(left, right) || (left is not null && left.Equals(right));
    public static bool operator !=(JsonValue? left, JsonValue? right) => !(left == right);
}
