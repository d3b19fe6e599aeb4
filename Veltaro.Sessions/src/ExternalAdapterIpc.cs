using System.Buffers.Binary;
using System.Globalization;
using System.Security.Principal;
using System.Text;
using System.Text.Json;

namespace Veltaro.Sessions;

/// <summary>The small JSON writer for adapter messages.
///
/// Object keys are written in ordinal order. This makes the output
/// deterministic, stable enough that two renderings of the same value diff
/// cleanly.</summary>
public static class AdapterJson
{
    /// <summary>
    /// Relaxed escaping leaves non-ASCII and HTML-sensitive characters literal in strings and keys,
    /// so display text stays readable in the output.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder
            .UnsafeRelaxedJsonEscaping
    };

    public static string Write(object? value)
    {
        var b = new StringBuilder();
        Append(b, value);
        return b.ToString();
    }

    static void Append(StringBuilder b, object? value)
    {
        switch (value)
        {
            case null: b.Append("null"); return;
            case bool x: b.Append(x ? "true" : "false"); return;
            // Strings go through the serializer so quotes, backslashes and control characters are
            // escaped.
            case string s: b.Append(JsonSerializer.Serialize(s, Options)); return;
            // Integers are written with the invariant culture so no locale can add group
            // separators or change the sign.
            case int or long: b.Append(Convert.ToString(value,
                CultureInfo.InvariantCulture)); return;
            // Doubles use the default options, which round-trip: 1.0 is written as 1 and 0.25 as
            // 0.25.
            case double d: b.Append(JsonSerializer.Serialize(d)); return;
            // A dictionary has to be matched before IEnumerable, because it is enumerable too and
            // would otherwise be written as an array of pairs.
            case IDictionary<string, object?> m:
                b.Append('{');
                bool first = true;
                // Ordinal sorting compares UTF-16 code units, so "Zeta" comes before "alpha" and
                // the order never depends on the culture.
                foreach (string k in m.Keys.OrderBy(k => k, StringComparer.Ordinal))
                {
                    if (!first) b.Append(',');
                    first = false;
                    b.Append(JsonSerializer.Serialize(k, Options)).Append(':');
                    Append(b, m[k]);
                }
                b.Append('}');
                return;
            // A string is enumerable as well, which is why the string case above must stay ahead
            // of this one.
            case System.Collections.IEnumerable e:
                b.Append('[');
                first = true;
                foreach (object? item in e)
                {
                    if (!first) b.Append(',');
                    first = false;
                    Append(b, item);
                }
                b.Append(']');
                return;
            // Any other type falls back to the serializer, and its property order is not sorted.
            default: b.Append(JsonSerializer.Serialize(value, Options)); return;
        }
    }
}

/// <summary>The character-count, text and value checks both wire directions
/// share. Counted in Unicode scalars, not in UTF-16 units or in grapheme
/// clusters.</summary>
public static class AdapterFields
{
    public static string String(JsonValue? v, string field,
        int min, int max, bool required = false)
    {
        if (v == null)
        {
            if (required) throw new AdapterFailure(422, "invalid_field",
                field + ": required", field);
            // An absent optional field yields null, and the caller supplies the default.
            return null;
        }
        string s = v.Str;
        // Bounds count Unicode scalars, so one emoji counts as 1 even though it takes two UTF-16
        // units.
        if (s == null || Scalars(s) < min || Scalars(s) > max)
            throw new AdapterFailure(422, "invalid_field",
                $"{field}: a string of {min} to {max} characters", field);
        return s;
    }

    /// <summary>A display value: measured after the invisible scalars are
    /// stripped, and, when <c>min</c> is above zero, not blank once they
    /// are.</summary>
    public static string Text(JsonValue? v, string field,
        int min, int max, bool required = false, bool keepNewlines = false)
    {
        if (v == null)
        {
            if (required) throw new AdapterFailure(422, "invalid_field",
                field + ": required", field);
            return null;
        }
        string s = v.Str;
        // A non-string value is passed to String so it raises the same "a string of" error.
        if (s == null) return String(v, field, min, max);
        string d = Display(s, keepNewlines);
        // The trim check rejects a value that is only spaces once controls have become spaces,
        // such as a name made of a single tab.
        if (Scalars(d) < min || Scalars(d) > max || (min > 0 && d.Trim().Length == 0))
            throw new AdapterFailure(422, "invalid_field",
                $"{field}: a string of {min} to {max} visible characters", field);
        return d;
    }

    /// <summary>A key as it is quoted back in a warning: clipped, then
    /// stripped of invisible scalars.</summary>
    public static string Key(string k) => Display(ExternalAdapterSource.Clip(k));

    /// <summary>Tells an absent field (false) from a literal null (true with
    /// the default value).</summary>
    public static (bool Present, T? Value) Nullable<T>(
        JsonValue? v, Func<JsonValue, T> read) =>
        v == null ? (false, default) : v.Tag == JsonValue.TagKind.Null
            ? (true, default) : (true, read(v));

    /// <summary><c>below</c> is an exclusive upper bound, for a hue circle
    /// where 360 is the same direction as 0; <c>max</c> is an inclusive
    /// one.</summary>
    public static double? Number(JsonValue? v, string field, double min,
        double? max = null, double? below = null)
    {
        if (v == null) return null;
        // NaN and the infinities are rejected before the bounds are compared.
        if (v.DoubleValue is double d && double.IsFinite(d) && d >= min
            && (max == null || d <= max.Value)
            && (below == null || d < below.Value))
            return d;
        // The message names whichever upper bound was given, such as "from 0.0 to below 360.0".
        string cap = max != null ? SwiftDouble(max.Value)
            : below != null ? "below " + SwiftDouble(below.Value) : "";
        throw new AdapterFailure(422, "invalid_field",
            $"{field}: a number from {SwiftDouble(min)} to {cap}", field);
    }

    /// <summary>A whole-valued bound as "360.0", any other in its round-trip
    /// form.</summary>
    static string SwiftDouble(double d) =>
        d == Math.Floor(d) && Math.Abs(d) < 1e15
            ? d.ToString(
                "0" + System.Globalization.CultureInfo.InvariantCulture.NumberFormat
                    .NumberDecimalSeparator + "0",
                System.Globalization.CultureInfo.InvariantCulture)
            : d.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    public static long? Integer(JsonValue v, string field, long min, long max)
    {
        if (v == null) return null;
        // Whole values only: 3.0 passes and 3.5 fails; the bounds are checked before the cast to
        // long.
        if (v.DoubleValue is double d && double.IsFinite(d)
            && d == Math.Round(d) && d >= min && d <= max) return (long)d;
        throw new AdapterFailure(422, "invalid_field",
            $"{field}: an integer from {min} to {max}", field);
    }

    public static bool? Bool(JsonValue v, string field)
    {
        if (v == null) return null;
        if (v.BoolValue is bool b) return b;
        throw new AdapterFailure(422, "invalid_field",
            field + ": true or false", field);
    }

    static int Scalars(string s)
    {
        int n = 0;
        // EnumerateRunes yields one rune per scalar, and a lone surrogate yields a single
        // replacement rune.
        foreach (var _ in s.EnumerateRunes()) n++;
        return n;
    }

    /// <summary>Drops the bidi controls U+202A-202E and U+2066-2069, the
    /// Arabic letter mark U+061C and the LRM/RLM marks U+200E/200F. Every
    /// other Control-category scalar becomes a space, except that LF and tab
    /// are kept when <c>keepNewlines</c> is set.</summary>
    public static string Display(string s, bool keepNewlines = false)
    {
        var b = new StringBuilder(s.Length);
        foreach (var r in s.EnumerateRunes())
        {
            int v = r.Value;
            bool bidi = v is >= 0x202A and <= 0x202E or >= 0x2066 and <= 0x2069
                or 0x061C or 0x200E or 0x200F;
            if (bidi) continue;
            // Replacing controls with a space instead of dropping them keeps a CR or LF from
            // joining two words.
            if (Rune.GetUnicodeCategory(r) == System.Globalization.UnicodeCategory.Control)
                b.Append(keepNewlines && (v == 10 || v == 9) ? (char)v : ' ');
            else b.Append(r.ToString());
        }
        return b.ToString();
    }

    /// <summary>The end of <c>s</c> in at most <c>bytes</c> UTF-8 bytes; a
    /// cut never leaves it starting on a continuation byte.</summary>
    public static string Tail(string s, int bytes)
    {
        var data = Encoding.UTF8.GetBytes(s);
        if (data.Length <= bytes) return s;
        // The cut is made at the byte count, then moved forward past continuation bytes so the
        // result starts on a character boundary; it can end up shorter than the limit.
        int start = data.Length - bytes;
        while (start < data.Length && (data[start] & 0xC0) == 0x80) start++;
        return Encoding.UTF8.GetString(data, start, data.Length - start);
    }
}
