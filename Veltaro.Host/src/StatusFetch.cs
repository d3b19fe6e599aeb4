using System.Net.Http;

namespace Veltaro.Host;

/// <summary>Fetches the signed status document, BetaStatus.StatusUrl, once.</summary>
public sealed class BetaStatusFetcher : IDisposable
{
    const int MaxEnvelopeBytes = 256 * 1024;

    readonly HttpClient http;
    readonly string appVersion;
    readonly IReadOnlyDictionary<string, string>? reportHeaders;

    public BetaStatusFetcher(string appVersion, HttpMessageHandler? handler = null, IReadOnlyDictionary<string, string>? reportHeaders = null)
    {
        this.appVersion = appVersion;
        this.reportHeaders = reportHeaders;
        // The default handler follows no redirect and sends no cookie; an injected one keeps its own settings.
        http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }, disposeHandler: handler is null)
        { Timeout = TimeSpan.FromSeconds(15) };
    }

    /// <summary>The raw envelope. Unreachable, a non-200 answer or an oversized body throws <see cref="UpdateCheckException"/>.</summary>
    public async Task<byte[]> FetchAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BetaStatus.StatusUrl);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
        request.Headers.TryAddWithoutValidation("User-Agent", "Veltaro/" + appVersion + " (Windows)");
        foreach (var (name, value) in reportHeaders ?? new Dictionary<string, string>())
            request.Headers.TryAddWithoutValidation(name, value);
        try
        {
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
            if (response.StatusCode != System.Net.HttpStatusCode.OK) throw UpdateCheckException.Invalid(UpdateHostCopy.UnexpectedResponse);
            // One byte beyond the cap is read, so an oversized body is refused rather than cut.
            var bytes = new byte[MaxEnvelopeBytes + 1];
            var read = 0;
            await using var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
            while (read < bytes.Length)
            {
                var count = await stream.ReadAsync(bytes.AsMemory(read)).ConfigureAwait(false);
                if (count == 0) break;
                read += count;
            }
            if (read > MaxEnvelopeBytes) throw UpdateCheckException.Invalid(UpdateHostCopy.UnexpectedResponse);
            return bytes[..read];
        }
        catch (Exception error) when (error is HttpRequestException or TaskCanceledException or IOException)
        {
            throw new UpdateCheckException(UpdateCheckReason.Network, "");
        }
    }

    public void Dispose() => http.Dispose();
}

/// <summary>
/// One status fetch shared by the beta gate and the updater: a caller that arrives while a fetch
/// runs, or shortly after one finished, gets that envelope instead of asking the server again.
/// </summary>
public sealed class StatusFetchShare(Func<DateTimeOffset>? clock = null, TimeSpan? reuseFor = null, Action<string>? log = null)
{
    readonly Func<DateTimeOffset> now = clock ?? (() => DateTimeOffset.UtcNow);
    readonly TimeSpan reuse = reuseFor ?? TimeSpan.FromMinutes(5);
    readonly object gate = new();
    Task<byte[]>? inFlight;
    byte[]? last;
    DateTimeOffset lastAt;

    /// <summary>
    /// Fresh is true when the envelope came from another caller's fetch, so a caller that needs
    /// this moment's answer can fetch once more itself.
    /// </summary>
    public async Task<(byte[] Envelope, bool Fresh)> FetchAsync(BetaStatusFetcher fetcher)
    {
        Task<byte[]> pending;
        bool shared;
        lock (gate)
        {
            if (inFlight is not null) { pending = inFlight; shared = true; }
            else if (last is { } cached && now() - lastAt < reuse)
            {
                log?.Invoke("status fetch reused");
                return (cached, true);
            }
            else { pending = inFlight = fetcher.FetchAsync(); shared = false; }
        }
        try
        {
            var envelope = await pending.ConfigureAwait(false);
            if (!shared) lock (gate) { last = envelope; lastAt = now(); }
            return (envelope, shared);
        }
        finally
        {
            if (!shared) lock (gate) inFlight = null;
        }
    }
}
