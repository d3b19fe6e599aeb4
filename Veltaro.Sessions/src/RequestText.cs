/*
 * Renders JSON as plain text, recursively: strings as they are, object entries as key then value
 * in ordinal key order, array items in order, blank lines between parts, and other values as
 * encoded JSON.
 */
using System;
using System.Linq;

namespace Veltaro.Sessions;

public static class RequestText
{
    public static string Readable(JsonValue value)
    {
        return value.Tag switch
        {
            JsonValue.TagKind.String => value.Str ?? "",
            JsonValue.TagKind.Object => string.Join("\n\n",
                value.Obj.Keys.OrderBy(k => k, StringComparer.Ordinal)
                    .Select(key => key + ":\n" + Readable(value.Obj[key]))),
            JsonValue.TagKind.Array => string.Join("\n\n",
                value.Arr.Select(Readable)),
            _ => value.Encoded(),
        };
    }
}
