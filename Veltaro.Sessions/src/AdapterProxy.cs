/*
 * Keeps one queue of events per adapter. Each channel makes a random token when it is built and
 * holds sequence counters, the request IDs it has used and a TokenBucket named Taps. Each event is
 * an immutable record that turns itself into a dictionary with camelCase keys, ready for JSON.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;

namespace Veltaro.Sessions;

// MARK: - Event store

/// <summary>
/// One adapter's event queue with its sequence counters.
/// </summary>
public sealed class AdapterEventChannel
{
    /// <summary>256-bit random credential, URL-safe base64.</summary>
    public string Token { get; }

    /// <summary>The high-water sequence that has been queued.</summary>
    public int Sequence { get; set; }
    public int Delivered { get; set; }
    public int Acknowledged { get; set; }
    public List<AdapterEvent> Events { get; set; } = new();
    public HashSet<string> UsedRequestIDs { get; } = new();
    public TokenBucket Taps = new(10, 20);

    public AdapterEventChannel()
    {
        var bytes = System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        // 32 bytes encode to 44 base64 characters ending in one '='. After the swaps and the trim,
        // the token is 43 URL-safe characters.
        Token = Convert.ToBase64String(bytes)
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }
}

/// <summary>
/// One adapter event.
/// </summary>
public sealed record AdapterEvent
{
    public required int Sequence { get; init; }
    public required string Type { get; init; }
    public required string SessionID { get; init; }
    public required string Host { get; init; }
    public string? RequestID { get; init; }
    public string? Decision { get; init; }
    public IReadOnlyList<IReadOnlyList<int>>? Picks { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }

    public Dictionary<string, object?> Json()
    {
        var d = new Dictionary<string, object?>
        {
            ["sequence"] = Sequence, ["type"] = Type,
            ["sessionId"] = SessionID, ["host"] = Host,
        };
        // Optional fields are added only when they are non-null, so a missing value leaves its key
        // out instead of writing null.
        if (RequestID != null) d["requestId"] = RequestID;
        if (Decision != null) d["decision"] = Decision;
        if (Picks != null)
            d["picks"] = Picks.Select(p => p.Select(i => (object?)i).ToList()).ToList();
        // Gives seconds with a millisecond fraction, so 1500 ms becomes 1.5.
        if (ExpiresAt is { } e) d["expiresAt"] = e.ToUnixTimeMilliseconds() / 1000.0;
        return d;
    }
}
