using System.Net.Http.Headers;
using System.Text.Json;

namespace Veltaro.Host.Licensing;

/// <summary>
/// Claims a pasted install code for this machine against the licensing server.
/// </summary>
public sealed class InstallClaimClient : IDisposable
{
    /// <summary>
    /// The wait before the first re-ask. A bodiless 429 carries no Retry-After, so
    /// later waits double from this point.
    /// </summary>
    public static readonly TimeSpan FirstDelay = TimeSpan.FromSeconds(60);

    /// <summary>The longest a single wait between re-asks grows to.</summary>
    public static readonly TimeSpan MaxDelay = TimeSpan.FromHours(1);

    /// <summary>
    /// The error name the server returns for a code it does not know.
    /// </summary>
    private const string UnknownCode = "unknown_code";
    public static readonly Uri DefaultEndpoint = new("https://licensing.example/api/install-claim");

    /// <summary>
    /// A success is far smaller and an error is this: anything bigger is not ours and is
    /// not worth buffering an unbounded response to decide that.
    /// </summary>
    private const int MaxResponseBytes = 4096;

    private readonly string machineID, appVersion;
    private readonly Uri endpoint;
    private readonly HttpClient http;
    private readonly Func<TimeSpan, CancellationToken, Task> delay;

    public InstallClaimClient(string machineID, string appVersion, HttpMessageHandler? handler = null, Uri? endpoint = null, Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        this.machineID = machineID;
        this.appVersion = AppVersion(appVersion);
        this.endpoint = endpoint ?? DefaultEndpoint;
        // Never follow a redirect with a machine id aimed at a particular URL, and never
        // let the response change shape through a cookie.
        http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false })
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
        // The wait is injectable so that backoff can run without real time passing.
        this.delay = delay ?? ((wait, token) => Task.Delay(wait, token));
    }

    /// <summary>
    /// Basic grammar, with a safe fallback rather than an invalid request: a missing
    /// version must not stop a paste code redeeming.
    /// </summary>
    public static string AppVersion(string? version)
    {
        if (string.IsNullOrEmpty(version)) return "0";
        // Output is capped at 32 characters. Disallowed characters are dropped, not replaced, so
        // for example "1.2 beta" becomes "1.2beta".
        var kept = new char[Math.Min(version.Length, 32)];
        var used = 0;
        foreach (var ch in version)
        {
            if (!(char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_')) continue;
            if (used == 32) break;
            kept[used++] = ch;
        }
        return used == 0 ? "0" : new string(kept, 0, used);
    }

    /// <summary>
    /// Claims <paramref name="code"/> for this machine. Re-asks after a rate limit, a server error
    /// or a network failure, waiting <see cref="FirstDelay"/> and doubling up to <see cref="MaxDelay"/>,
    /// until the server answers for good or the token is cancelled.
    /// </summary>
    public async Task<InstallClaimOutcome> ClaimAsync(string code, CancellationToken token)
    {
        var wait = FirstDelay;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = new StringContent(
                        new System.Text.Json.Nodes.JsonObject { ["appVersion"] = appVersion, ["code"] = code, ["machineID"] = machineID }.ToJsonString(Json.NoSpaces),
                        System.Text.Encoding.UTF8, "application/json"),
                };
                request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
                if (response.IsSuccessStatusCode) return InstallClaimOutcome.Claimed;
                // Only a code the server does not know is final: the caller forgets it. Every
                // other refusal is asked again after the wait, like a rate limit.
                if (await ErrorNameAsync(response, token).ConfigureAwait(false) == UnknownCode) return InstallClaimOutcome.Forgotten;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) when (!token.IsCancellationRequested) { }
            await delay(wait, token).ConfigureAwait(false);
            wait = wait * 2 < MaxDelay ? wait * 2 : MaxDelay;
        }
    }

    private static async Task<string?> ErrorNameAsync(HttpResponseMessage response, CancellationToken token)
    {
        // Read, never logged with its body: a success response carries the wrapped product
        // key, and "log non-2xx responses" is the natural thing to ask for later.
        try
        {
            await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            // One byte beyond the cap is read, so that an oversize body can be told apart from one
            // exactly at the limit.
            var buffer = new byte[MaxResponseBytes + 1];
            var read = 0;
            while (read < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(read), token).ConfigureAwait(false);
                if (n == 0) break;
                read += n;
            }
            // An empty body also gives null. Only a JSON object with a string "error" yields a
            // name.
            if (read == 0 || read > MaxResponseBytes) return null; // nothing of ours to parse is this big
            using var body = JsonDocument.Parse(buffer.AsMemory(0, read));
            if (body.RootElement.ValueKind != JsonValueKind.Object) return null;
            return body.RootElement.TryGetProperty("error", out var name) && name.ValueKind == JsonValueKind.String
                ? name.GetString() : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or HttpRequestException or TaskCanceledException)
        {
            // Read, cancel and parse failures all become null, which the caller treats the same as
            // having no error name.
            return null;
        }
    }

    public void Dispose() => http.Dispose();
}
