/*
 * Turns a server reply body into an EnterpriseResponse whose absent fields are null. Seat
 * timestamps and removedAt accept either unix seconds or ISO-8601 UTC text. A body that is not a
 * JSON object, a seat without an id, or an unreadable date throws JsonException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host.Licensing.Enterprise;

/// <summary>
/// Both timestamps are unix seconds after parsing.
/// </summary>
public sealed record EnterpriseDeviceSeat(string Id, long CreatedAt, long LastSeenAt);

public sealed class EnterpriseResponse
{
    public string? Token { get; private init; }
    public int? SeatsUsed { get; private init; }
    public int? SeatLimit { get; private init; }
    public EnterpriseDeviceSeat? ThisDevice { get; private init; }
    public string? Error { get; private init; }
    public long? RemovedAt { get; private init; }
    public string? Key { get; private init; }
    public long? RetryAfter { get; private init; }

    public static EnterpriseResponse Parse(byte[] body)
    {
        // Unknown JSON properties are ignored; missing expected ones are null.
        var root = JsonNode.Parse(body) as JsonObject ?? throw new JsonException();
        // When the removedAt property is present it must hold a readable date; even a JSON null
        // there reaches Date and throws.
        var response = new EnterpriseResponse
        {
            Token = (string?)root["token"],
            SeatsUsed = (int?)root["seatsUsed"],
            SeatLimit = (int?)root["seatLimit"],
            Error = (string?)root["error"],
            Key = (string?)root["key"],
            RetryAfter = (long?)root["retryAfter"],
            RemovedAt = root.ContainsKey("removedAt") ? Date(root["removedAt"]) : null,
            ThisDevice = root["thisDevice"] is JsonObject device ? Seat(device) : null,
        };
        return response;
    }

    private static EnterpriseDeviceSeat Seat(JsonObject seat)
    {
        // A seat object without an id rejects the whole reply.
        var id = (string?)seat["id"] ?? throw new JsonException();
        return new EnterpriseDeviceSeat(id, Date(seat["createdAt"]), Date(seat["lastSeenAt"]));
    }

    /// <summary>Accepts unix seconds or an ISO-8601 UTC date.</summary>
    private static long Date(JsonNode? node)
    {
        // Both numbers and numeric strings pass through ToString here, so 42 and "42" both give 42
        // seconds.
        if (node != null && long.TryParse(node.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var seconds))
        {
            return seconds;
        }
        if ((string?)node is { } iso && ParseIso(iso) is { } date)
        {
            return date.ToUnixTimeSeconds();
        }
        throw new JsonException();
    }

    private static DateTimeOffset? ParseIso(string text)
    {
        // UTC with or without milliseconds.
        if (DateTimeOffset.TryParseExact(text.Trim(), "yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var fractional))
        {
            return fractional;
        }
        return DateTimeOffset.TryParseExact(text.Trim(), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var whole) ? whole : null;
    }
}
