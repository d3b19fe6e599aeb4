using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.PhonePad;

/// <summary>Deterministic JSON writing for signed payloads.</summary>
/// <remarks>
/// Sorted keys, no insignificant whitespace, no trailing newline. Both ends sign and verify what is
/// byte-for-byte the same string, so `JsonNode.ToJsonString()` is not good enough: it preserves whatever insertion
/// order the caller used.
/// </remarks>
public static class CanonicalJson
{
    /// <param name="indented">Human-facing diagnostics only. Signed material is written compact.</param>
    public static string Serialize(JsonNode node, bool indented = false, string indent = "  ")
    {
        // Callers pass the root node; a null root is not accepted here, though null children are
        // written as "null".
        var builder = new StringBuilder();
        Write(node, builder, indented, 0, indent);
        return builder.ToString();
    }

    private static void Write(JsonNode? node, StringBuilder builder, bool indented, int depth, string indent)
    {
        // Compact mode pads with nothing, so separators stay exactly "," and ":" in signed output.
        string Pad(int level) => indented ? "\n" + string.Concat(Enumerable.Repeat(indent, level)) : "";

        switch (node)
        {
            case JsonObject obj:
                builder.Append('{');
                var first = true;

                // Ordinal on the key: "#extra" sorts before "_a".
                foreach (var (key, value) in obj.OrderBy(pair => pair.Key, StringComparer.Ordinal))
                {
                    // The separator goes before every entry but the first, so no trailing comma is
                    // ever written.
                    if (!first) builder.Append(',');
                    first = false;
                    builder.Append(Pad(depth + 1));
                    // Keys go through the JSON string encoder so quotes, backslashes and control
                    // characters are escaped the same way as values.
                    builder.Append(JsonValue.Create(key)!.ToJsonString());
                    builder.Append(indented ? ": " : ":");
                    Write(value, builder, indented, depth + 1, indent);
                }

                // An empty object stays "{}" even when indented, with no newline inside.
                if (!first) builder.Append(Pad(depth));
                builder.Append('}');
                break;

            case JsonArray list:
                builder.Append('[');
                var once = true;
                foreach (var item in list)
                {
                    if (!once) builder.Append(',');
                    once = false;
                    builder.Append(Pad(depth + 1));
                    Write(item, builder, indented, depth + 1, indent);
                }
                // An empty array stays "[]"; array order is kept, never sorted.
                if (!once) builder.Append(Pad(depth));
                builder.Append(']');
                break;

            case null:
                builder.Append("null");
                break;

            default:
                // Leaf values use the library's own formatting, so numbers and strings are written
                // as the node holds them.
                builder.Append(node.ToJsonString());
                break;
        }
    }
}
