using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace Veltaro.Host.Licensing;
using Veltaro.Device;
using Veltaro.Shared;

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

    /// <summary>A strict positive decimal second count; any other registry content fails the slot closed.</summary>
    private static long? ParseStamp(string text) => long.TryParse(
        text?.Trim(), System.Globalization.NumberStyles.Integer,
        System.Globalization.CultureInfo.InvariantCulture, out var value) && value > 0 ? value : null;
}
