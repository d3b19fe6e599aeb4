using System.Text;
using System.Text.Json;

namespace Veltaro.Sessions;

/// <summary>
/// Canonical JSON: object keys in ordinal order at every level, array order kept, numbers as
/// written, no whitespace. Equal inputs give byte-equal output, which <see
/// cref="DecisionServer.InputDigest"/> hashes and the AskUserQuestion answer envelope re-emits.
/// </summary>
public static class SortedJson
{
    public static string Write(JsonElement input)
    {
        var builder = new StringBuilder();
        Append(builder, input, null);
        return builder.ToString();
    }

    /// <summary>
    /// As <see cref="Write(JsonElement)"/>, with the top-level property named by
    /// <paramref name="replace"/> set to the given string map (added when absent).
    /// </summary>
    public static string Write(JsonElement input, (string, SortedDictionary<string, string>) replace)
    {
        var builder = new StringBuilder();
        Append(builder, input, replace);
        return builder.ToString();
    }

    /// <summary>
    /// A JSON string literal. <paramref name="escapeSlash"/> writes "/" as "\/", the form the
    /// hashed projection uses (as <see cref="Adapter"/>'s Swift projection does).
    /// </summary>
    public static string Quote(string s, bool escapeSlash)
    {
        var builder = new StringBuilder("\"");
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"': builder.Append("\\\""); break;
                case '\\': builder.Append("\\\\"); break;
                case '/' when escapeSlash: builder.Append("\\/"); break;
                case '\n': builder.Append("\\n"); break;
                case '\r': builder.Append("\\r"); break;
                case '\t': builder.Append("\\t"); break;
                case '\b': builder.Append("\\b"); break;
                case '\f': builder.Append("\\f"); break;
                default:
                    if (ch < 32) builder.Append($"\\u{(int)ch:x4}");
                    else builder.Append(ch);
                    break;
            }
        }
        return builder.Append('"').ToString();
    }

    private static void Append(StringBuilder builder, JsonElement e, (string Name, SortedDictionary<string, string> Map)? replace)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Object:
                // Later duplicates win, as a decoder into a dictionary would keep them.
                var members = new SortedDictionary<string, Action>(StringComparer.Ordinal);
                foreach (var p in e.EnumerateObject())
                {
                    var value = p.Value;
                    members[p.Name] = () => Append(builder, value, null);
                }
                if (replace is { } r)
                    members[r.Name] = () => AppendMap(builder, r.Map);
                builder.Append('{');
                var first = true;
                foreach (var (name, write) in members)
                {
                    if (!first) builder.Append(',');
                    first = false;
                    builder.Append(Quote(name, true)).Append(':');
                    write();
                }
                builder.Append('}');
                break;
            case JsonValueKind.Array:
                builder.Append('[');
                var i = 0;
                foreach (var item in e.EnumerateArray())
                {
                    if (i++ > 0) builder.Append(',');
                    Append(builder, item, null);
                }
                builder.Append(']');
                break;
            case JsonValueKind.String: builder.Append(Quote(e.GetString()!, true)); break;
            case JsonValueKind.Number: builder.Append(e.GetRawText()); break;
            case JsonValueKind.True: builder.Append("true"); break;
            case JsonValueKind.False: builder.Append("false"); break;
            default: builder.Append("null"); break;
        }
    }

    private static void AppendMap(StringBuilder builder, SortedDictionary<string, string> map)
    {
        builder.Append('{');
        var first = true;
        foreach (var (key, value) in map)
        {
            if (!first) builder.Append(',');
            first = false;
            builder.Append(Quote(key, true)).Append(':').Append(Quote(value, true));
        }
        builder.Append('}');
    }
}
