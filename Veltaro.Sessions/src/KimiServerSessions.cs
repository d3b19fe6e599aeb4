using System.Text;
using System.Text.Json;

namespace Veltaro.Sessions;

// Decoder for the Kimi server session list response.
//
// REST response shape:
//   {
//     "code": 0,
//     "data": { "items": [{ "id": string, "title"?: string,
//                           "metadata"?: { "cwd"?: string },
//                           "created_at"?: string, "updated_at"?: string,
//                           "status"?: string }],
//               "has_more"?: boolean }
//   }
// Unknown fields under `data` / `data.items[]` are ignored.

/// <summary>Decoded entry from `GET /api/sessions` `data.items`.</summary>
public sealed record KimiServerSessionItem(
    string ID,
    string? Title = null,
    DateTimeOffset? CreatedAt = null,
    DateTimeOffset? UpdatedAt = null,
    string? Cwd = null,
    string? Status = null)
{
    /// <summary>
    /// Decodes one list entry. Returns null when `id` is missing or empty;
    /// other fields are optional and fall back to null.
    /// </summary>
    internal static KimiServerSessionItem? Decode(JsonElement element)
    {
        string? id = KimiSnapshotResponse.Text(element, "id");
        if (string.IsNullOrEmpty(id)) return null;
        // A `metadata` that is not an object leaves `cwd` null instead of failing the item.
        string? cwd = element.TryGetProperty("metadata", out var meta) &&
                meta.ValueKind == JsonValueKind.Object
            ? KimiSnapshotResponse.Text(meta, "cwd")
            : null;
        // Read separately so its UTF-8 length can be checked before it is kept; a 65-byte status
        // becomes null while the item still decodes.
        string? status = KimiSnapshotResponse.Text(element, "status");
        return new KimiServerSessionItem(
            id,
            KimiSnapshotResponse.Text(element, "title"),
            KimiPendingApproval.ParseTimestamp(element, "created_at"),
            KimiPendingApproval.ParseTimestamp(element, "updated_at"),
            cwd,
            // Status longer than 64 UTF-8 bytes is dropped.
            status is not null && Encoding.UTF8.GetByteCount(status) <= 64 ? status : null);
    }
}

/// <summary>
/// Result of `GET /api/sessions`. The wire returns
/// `{ code, data: { items, has_more? } }`. Bodies over 2 MiB, invalid
/// JSON, a missing or non-integer `code`, a non-array `items` or any
/// item without an id make the whole decode return null.
/// </summary>
public sealed record KimiServerSessionsResponse(
    int Code,
    IReadOnlyList<KimiServerSessionItem> Items,
    bool HasMore = false)
{
    public static KimiServerSessionsResponse? Decode(byte[] bytes)
    {
        // Checked before parsing so an oversized body never reaches the JSON parser; 2 MiB is
        // 2,097,152 bytes.
        if (bytes.Length > 2 * 1024 * 1024) return null;
        try
        {
            // MaxDepth 64 makes deeper nesting throw a JsonException, which the catch below turns
            // into null.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
            // `code` must be an int; missing or out-of-range collapses to null.
            // A missing or non-object `data` yields an empty list.
            if (!document.RootElement.TryGetProperty("code", out var codeEl) ||
                !codeEl.TryGetInt32(out var code)) return null;
            // Stays empty when `data` is missing or not an object, so a reply with only `code`
            // decodes to zero sessions.
            var items = new List<KimiServerSessionItem>();
            bool hasMore = false;
            if (document.RootElement.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Object)
            {
                if (data.TryGetProperty("items", out var item))
                {
                    // An `items` that is present but not an array fails the decode; an absent
                    // `items` leaves the list empty.
                    if (item.ValueKind != JsonValueKind.Array) return null;
                    foreach (var element in item.EnumerateArray())
                    {
                        var decoded = KimiServerSessionItem.Decode(element);
                        // One item without an id discards the whole list rather than skipping it,
                        // so a partial reply cannot replace the sessions already known.
                        if (decoded is null) return null;
                        items.Add(decoded);
                    }
                }
                // `has_more` defaults to false.
                hasMore = data.TryGetProperty("has_more", out var hasMoreEl) &&
                    hasMoreEl.ValueKind == JsonValueKind.True;
            }
            return new KimiServerSessionsResponse(code, items, hasMore);
        }
        catch (JsonException) { return null; }
    }
}
