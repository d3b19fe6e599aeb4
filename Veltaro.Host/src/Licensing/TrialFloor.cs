using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Veltaro.Host.Licensing;
using Veltaro.Device;

/// <summary>
/// The anonymous trial floor's device side: registers with the website over HTTPS. The payload is
/// { version, machineID, generation, start, issuedAt } (ADR-007).
/// </summary>
public sealed class TrialFloor
{
    private const int MaxResponseBytes = 32 * 1024;

    private readonly string machineID;
    private readonly string generation;
    private readonly string[] publicKeys;
    private readonly ILicenseSlotStore registry;
    private readonly HttpClient http;
    private readonly Func<DateTimeOffset> clock;
    private readonly object gate = new();
    private long? lastRetry;

    /// <summary>
    /// ADR-008 Unit B. <paramref name="machineID"/> and <paramref name="generation"/> identify this
    /// installation to the website. <paramref name="publicKeys"/> is the signing set, newest first.
    /// <paramref name="registry"/> is the HKCU reference store. <paramref name="handler"/> and
    /// <paramref name="clock"/> are injected for tests; defaults are platform HTTPS and real time.
    /// </summary>
    public TrialFloor(
        string machineID,
        string generation,
        IReadOnlyList<string> publicKeys,
        ILicenseSlotStore registry,
        HttpMessageHandler handler = null,
        Func<DateTimeOffset> clock = null)
    {
        this.machineID = machineID;
        this.generation = generation;
        this.publicKeys = publicKeys.ToArray();
        this.registry = registry;
        // Redirects, cookies and proxies are turned off only for the default handler; an injected
        // handler keeps its own settings.
        http = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false
        })
        { Timeout = TimeSpan.FromSeconds(15) };
        this.clock = clock ?? (static () => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The marker name changes with the generation, so each generation keeps its own check stamp.
    /// </summary>
    private string Marker => "trialFloorCheckedAt." + generation;

    private async Task<(int, byte[])> Post(IReadOnlyDictionary<string, string> body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "https://veltaro.example/api/trial");
        request.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        // Keys are sorted ordinally so the same body always serialises to the same bytes.
        var json = new JsonObject(body.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => new KeyValuePair<string, JsonNode>(pair.Key, JsonValue.Create(pair.Value))))
            .ToJsonString(Json.NoSpaces);
        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // One byte more than the limit is read, so that an oversized body can be detected without
        // reading the whole stream.
        var bytes = new byte[MaxResponseBytes + 1];
        int read = 0;
        var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
        {
            while (read < bytes.Length)
            {
                int chunk = await stream.ReadAsync(bytes.AsMemory(read)).ConfigureAwait(false);
                if (chunk == 0) break;
                read += chunk;
            }
        }
        // Too large a body throws rather than being cut short.
        if (read > MaxResponseBytes) throw new HttpRequestException("trial response larger than 32 KiB");
        // The status code is returned without checking it; callers decide what non-success means.
        return ((int)response.StatusCode, bytes[..read]);
    }

    /// <summary>A successful check is repeated at most once a day.</summary>
    private const long CheckEverySeconds = 24 * 3600;
    /// <summary>After a failed or refused check, the next attempt waits an hour.</summary>
    private const long RetryAfterSeconds = 3600;
    private const string TokenPrefix = "ORBTRIAL-";

    /// <summary>The context that domain-separates trial tokens from other signed data.</summary>
    public static readonly byte[] Context = "veltaro-trial-v1\n"u8.ToArray();

    /// <summary>
    /// Registers this installation's trial start with the website when a check is due, and applies
    /// the signed start the website answers with as a floor: the trial start can only move
    /// earlier (<see cref="LicenseValidator.ApplyTrialFloor"/>). Every failure is silent and
    /// leaves the local trial as it was.
    /// </summary>
    public async Task SyncIfDueAsync(LicenseValidator validator)
    {
        var now = clock().ToUnixTimeSeconds();
        lock (gate)
        {
            // A stamp from the future does not count, so winding the clock back cannot skip checks.
            if (ParseStamp(registry.Read(Marker)) is { } checkedAt && checkedAt <= now && now - checkedAt < CheckEverySeconds) return;
            if (lastRetry is { } retry && now < retry) return;
            lastRetry = now + RetryAfterSeconds;
        }
        try
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            var (status, body) = await Post(new Dictionary<string, string>
            {
                ["version"] = "1",
                ["machineID"] = machineID,
                ["generation"] = generation,
                ["start"] = validator.TrialStartDate.ToUnixTimeSeconds().ToString(invariant),
                ["issuedAt"] = now.ToString(invariant),
            }).ConfigureAwait(false);
            if (status != 200) return;
            var token = (string?)(System.Text.Json.Nodes.JsonNode.Parse(body) as JsonObject)?["token"];
            if (token is null || Verify(token) is not { } payload) return;
            validator.ApplyTrialFloor(DateTimeOffset.FromUnixTimeSeconds(payload.Start));
            registry.Write(Marker, now.ToString(invariant));
            lock (gate) lastRetry = null;
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or InvalidOperationException or FormatException)
        {
        }
    }

    /// <summary>
    /// "ORBTRIAL-" + Base32 canonical payload + "." + Base32 signature, signed under
    /// <see cref="Context"/> by one of the listed keys and bound to this machine and generation;
    /// null when any of that fails.
    /// </summary>
    private TrialPayload? Verify(string token)
    {
        if (!token.StartsWith(TokenPrefix, StringComparison.Ordinal)) return null;
        var parts = token[TokenPrefix.Length..].Split('.');
        var canonical = parts.Length == 2 ? Base32.Decode(parts[0]) : null;
        var signature = parts.Length == 2 ? Base32.Decode(parts[1]) : null;
        if (canonical is null || signature is not { Length: 64 }) return null;
        var signed = Context.Concat(canonical).ToArray();
        var genuine = publicKeys.Any(encoded =>
        {
            try
            {
                var raw = Convert.FromBase64String(encoded.Trim());
                return raw.Length == 32 && LicenseKey.VerifySignature(new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(raw, 0), signed, signature);
            }
            catch (FormatException) { return false; }
        });
        if (!genuine) return null;
        if (System.Text.Json.Nodes.JsonNode.Parse(canonical) is not JsonObject root) return null;
        var payload = new TrialPayload(
            (int?)root["v"] ?? 0, (string?)root["m"] ?? "", (string?)root["g"] ?? "", (long?)root["s"] ?? 0, (long?)root["iat"] ?? 0);
        return payload.Version == 1 && payload.MachineID == machineID && payload.Generation == generation
            && payload.Start > 0 && payload.IssuedAt > 0 ? payload : null;
    }

    /// <summary>A strict positive decimal second count; any other registry content fails the slot closed.</summary>
    private static long? ParseStamp(string text) => long.TryParse(
        text?.Trim(), System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
}
