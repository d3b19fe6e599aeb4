/*
 * Persists telemetry state to a versioned JSON file and sends telemetry bodies over HTTP.
 * TelemetryFile.Load falls back to an empty state whenever the file is missing, has the wrong
 * version, is a reparse point or cannot be parsed. Save writes the optional keys only when they
 * have values, so Load reads back the same state. TelemetrySender owns one HttpClient for its
 * lifetime and posts each body as a new request. Outcome maps the status code and a small body to
 * Accepted, Stop, Rejected or Retry, and Post adds whether the server reported the exits as
 * stored.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using Veltaro.PhonePad;

namespace Veltaro.Host;

/// <summary>telemetry.json file, schema v1. A missing or wrong-version file
/// yields the empty state.</summary>
public sealed class TelemetryFile
{
    public int V { get; set; } = 1;
    public List<DayAggregate> Days { get; set; } = new();
    public bool Running { get; set; }
    public DateTimeOffset? StopUntil { get; set; }
    public DateTimeOffset? LastPartialAt { get; set; }
    public List<JsonObject> Exits { get; set; } = new();

    public static TelemetryFile Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return new();
            // This IOException is caught below, so a reparse point is handled the same way as a
            // missing file and yields the empty state.
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Telemetry file is a reparse point");
            }

            // A root that is not an object, or a "v" that is missing or not 1, yields the empty
            // state, because the nullable cast of a missing key gives null.
            if (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllBytes(path)) is not JsonObject node
                || (int?)node["v"] != 1)
            {
                return new();
            }

            var file = new TelemetryFile
            {
                V = 1,
                Days = new(((JsonArray?)node["days"] ?? new JsonArray())
                    .Select(value => DayAggregate.FromJson((JsonObject)value!))),
                Running = (bool?)node["running"] ?? false,
                StopUntil = BetaStatusChecker.ParseDate((string?)node["stopUntil"]),
                LastPartialAt = BetaStatusChecker.ParseDate((string?)node["lastPartialAt"]),
            };
            // When "exits" is absent or is not an array, Exits stays empty.
            if (node["exits"] is not JsonArray exits) return file;
            // Only object entries that have both "id" and "day" text are kept. DeepClone detaches
            // each entry from the parsed document.
            file.Exits.AddRange(exits.OfType<JsonObject>()
                .Where(exit => ExitRecorder.Text(exit, "id") is not null
                    && ExitRecorder.Text(exit, "day") is not null)
                .Select(exit => (JsonObject)exit.DeepClone()));
            return file;
        }
        catch (Exception ex) when (ex is IOException
            || ex is JsonException or InvalidOperationException or FormatException)
        {
            return new();
        }
    }

    /// <summary>
    /// Optional keys are omitted when unset, and "exits" is omitted when the list is empty. Load
    /// turns both cases back into null or empty.
    /// </summary>
    public void Save(string path)
    {
        // Plain (non-atomic) write; Running lives in the root envelope only.
        var root = new JsonObject
        {
            ["v"] = 1,
            ["days"] = new JsonArray(Days.Select(day => day.ToJson()).ToArray()),
            ["running"] = Running,
        };
        if (StopUntil is { } until) root["stopUntil"] = BetaStatusChecker.FormatDate(until);
        if (LastPartialAt is { } lastPartial)
            root["lastPartialAt"] = BetaStatusChecker.FormatDate(lastPartial);
        if (Exits.Count > 0) root["exits"] = new JsonArray(Exits.Select(exit => exit.DeepClone()).ToArray());
        // Creates the parent directory first so that the first save to a new location succeeds.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, CanonicalJson.Serialize(root, false, "  "));
    }
}

/// <summary>
/// StopDays is set only when Outcome is Stop. ExitsStored is set only by Post.
/// </summary>
public readonly record struct TelemetryResult(
    TelemetryOutcome Outcome, int StopDays = 0, bool ExitsStored = false);

/// <summary>POST sender and response classifier.</summary>
public sealed class TelemetrySender : IDisposable
{
    string appVersion;
    string endpoint;
    public const int TimeoutSec = 20;
    public const int MaxResponseBytes = 4096;
    public const string ExitsHeader = "X-Veltaro-Exits";
    readonly HttpClient http;

    public TelemetrySender(string endpoint, string appVersion, HttpMessageHandler? handler = null)
    {
        this.endpoint = endpoint;
        this.appVersion = appVersion;
        // A handler passed in by the caller is used as it is. The default handler does not follow
        // redirects, so a 3xx reply reaches Outcome and becomes Retry.
        http = new(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
        })
        {
            // Both this client timeout and the per-call token in Post apply, and whichever is
            // shorter ends the call.
            Timeout = TimeSpan.FromSeconds(TimeoutSec),
        };
    }

    public void Dispose() => http.Dispose();

    /// <summary>Build the request: POST, User-Agent, no-cache
    /// request headers, JSON body.</summary>
    public HttpRequestMessage Request(byte[] body)
    {
        // Builds a new message on every call, because one HttpRequestMessage cannot be sent twice.
        var message = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new ByteArrayContent(body),
        };
        message.Headers.TryAddWithoutValidation("User-Agent", $"Veltaro/{appVersion}");
        message.Headers.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true,
        };
        message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        return message;
    }

    public async Task<TelemetryResult> Post(byte[] body, bool requireNoContent = false, int timeoutSec = TimeoutSec)
    {
        // This one token covers both the wait for headers and the later read of the body.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec));
        try
        {
            using var request = Request(body);
            using var response = await http
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token)
                .ConfigureAwait(false);
            // In this mode only 204 counts as Accepted. Every other status, including 400, becomes
            // Retry, and the result never reports Stop or stored exits.
            if (requireNoContent)
            {
                return new(response.StatusCode == HttpStatusCode.NoContent
                    ? TelemetryOutcome.Accepted
                    : TelemetryOutcome.Retry);
            }
            // Reads the whole body here, before Outcome checks its 4096-byte limit.
            var responseBody = response.Content == null
                ? Array.Empty<byte>()
                : await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
            var result = Outcome((int)response.StatusCode, responseBody);
            var stored = response.Headers.TryGetValues(ExitsHeader, out var values)
                && values.Contains("stored");
            // A stored header counts only on Accepted, so a Stop reply that carries the header
            // still has ExitsStored false.
            return result with { ExitsStored = result.Outcome == TelemetryOutcome.Accepted && stored };
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException
            or TaskCanceledException or InvalidOperationException or JsonException)
        {
            // Network failures, timeouts, cancellation and a reply body that is not JSON all
            // become Retry instead of surfacing to the caller.
            return new(TelemetryOutcome.Retry);
        }
    }

    /// <summary>200 body limit 4096 bytes; a 2xx response without a positive
    /// stop value is Accepted.</summary>
    public static TelemetryResult Outcome(int status, byte[] body)
    {
        // For example, 204 gives Accepted, 200 with {"stop":3} gives Stop with 3 days, and a 200
        // body over 4096 bytes gives Accepted without being parsed.
        if (status is >= 200 and <= 299)
        {
            // A body that is not valid JSON throws a JsonException, which Post turns into Retry. A
            // fractional or negative stop value fails this test and gives Accepted.
            if (status == 200 && body.Length is > 0 and <= MaxResponseBytes
                && System.Text.Json.Nodes.JsonNode.Parse(body) is JsonObject node
                && node["stop"] is JsonValue stopNode
                && long.TryParse(stopNode.ToString(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out var stop) && stop > 0)
            {
                // Clamps large values, so a stop of 5000000000 becomes int.MaxValue.
                return new(TelemetryOutcome.Stop, stop > int.MaxValue ? int.MaxValue : (int)stop);
            }
            // Stop absent or <= 0: Accepted.
            return new(TelemetryOutcome.Accepted);
        }
        // Only 400, 413 and 415 count as rejections. Any other status outside 2xx, such as 429,
        // 500 or 302, gives Retry.
        return status is 400 or 413 or 415 ? new(TelemetryOutcome.Rejected) : new(TelemetryOutcome.Retry);
    }
}
