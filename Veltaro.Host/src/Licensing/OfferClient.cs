using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.Host.Licensing;

public sealed record OfferResult(OfferResultKind Kind, Uri? Url = null);

/// <summary>
/// The offer-URL request: a small HTTP client with a hard overall deadline. Network, deadline,
/// over-cap, non-200 and unusable-body failures resolve to <see cref="OfferResultKind.Offline"/>
/// or <see cref="OfferResultKind.Failed"/> rather than an exception. Retries are the caller's
/// concern.
/// </summary>
public sealed class OfferClient {
    public static readonly Uri ProductionEndpoint = new("https://offers.example/api/offer");

    /// <summary>The connection and the whole request, both: one overall deadline.</summary>
    public static readonly TimeSpan DefaultDeadline = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Generous for a small JSON link. A body over the cap is refused whole as
    /// <see cref="OfferResultKind.Failed"/>, never truncated (truncation could point at the
    /// wrong offer).
    /// </summary>
    const int MaxResponseBytes = 32 * 1024;

    readonly HttpClient http;
    readonly Uri endpoint;
    readonly TimeSpan deadline;

    public OfferClient(HttpMessageHandler? handler = null, Uri? endpoint = null, TimeSpan? deadline = null) {
        this.endpoint = endpoint ?? ProductionEndpoint;
        this.deadline = deadline ?? DefaultDeadline;
        // Redirects off: no redirect is ever followed, so a hostile 3xx cannot steer the request
        // (a 3xx then resolves to Failed). Cookies off: no client state is sent or kept.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        // The per-request overall deadline is the linked timeout below; the client's own is off.
        http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// POSTs the four-field request. Contract:
    ///
    /// - Transport failures without a status code and expiry of the deadline resolve to
    ///   <see cref="OfferResultKind.Offline"/>; an over-cap body, a non-200 status, or an unusable
    ///   body resolve to <see cref="OfferResultKind.Failed"/>.
    /// - A cancellation that is not the deadline's (<paramref name="token"/> fired) propagates as
    ///   the OperationCanceledException, so an app-shutdown caller sees the shutdown, not Offline.
    /// - <see cref="OfferResult.Url"/> is always a URL accepted by <see cref="UsableUrl"/> for the
    ///   endpoint.
    /// </summary>
    public async Task<OfferResult> RequestAsync(string machineID, DateTimeOffset trialStart,
        CancellationToken token = default) {
        var requestJson = new JsonObject {
            ["gen"] = "0.3",
            ["mid"] = machineID,
            ["platform"] = "windows",
            ["start"] = trialStart.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture),
        };
        // The linked source fires on the caller's token or on the deadline, so one token covers
        // connection, headers and body read.
        using var overall = CancellationTokenSource.CreateLinkedTokenSource(token);
        overall.CancelAfter(deadline);
        HttpResponseMessage response;
        byte[] body;
        try {
            using var request = new HttpRequestMessage(HttpMethod.Post, endpoint) {
                Content = new StringContent(requestJson.ToJsonString(Json.NoSpaces), Encoding.UTF8, "application/json"),
            };
            // ResponseHeadersRead: the status code arrives before the body, and the body is bounded
            // by ReadCapped, so no response is buffered whole.
            response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, overall.Token)
                .ConfigureAwait(false);
            // The body is read under the same token, so a slow body still counts against the one
            // overall deadline.
            using (response) body = await ReadCapped(response, overall.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException httpError) when (httpError.StatusCode is null) {
            // The transport never delivered a status code for the response: DNS, connect, TLS.
            return new(OfferResultKind.Offline);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested) {
            // Only the deadline's timer cancelled the linked token; the caller's token did not.
            return new(OfferResultKind.Offline);
        }
        catch (IOException) {
            // ReadCapped's refusal of an over-cap body.
            return new(OfferResultKind.Failed);
        }
        // A response arrived but is not a usable answer: redirects are off and 3xx is not a
        // success, so a hostile endpoint cannot steer the request by redirecting it.
        if ((int)response.StatusCode != 200) return new(OfferResultKind.Failed);
        return UsableUrl(body, endpoint) is { } url
            ? new(OfferResultKind.Open, url)
            : new(OfferResultKind.Failed);
    }

    /// <summary>
    /// The offer URL inside a response body, or null: the body must be a JSON object with a
    /// "url" string that parses as an ABSOLUTE URI, is https (or, for a loopback test endpoint,
    /// the endpoint's own scheme) with no userinfo, whose host matches the endpoint and whose port
    /// is the default (or, for a loopback endpoint, the endpoint's port). The path is not compared.
    /// </summary>
    public static Uri? UsableUrl(byte[] body, Uri endpoint) {
        try {
            // An empty object or a non-object root, such as an array or a bare string, yields null
            // instead of an exception.
            if (JsonNode.Parse(body) is not JsonObject { Count: > 0 } parsed) return null;
            if (parsed["url"] is not JsonValue { } urlNode
                || !urlNode.TryGetValue<string>(out var text)) {
                return null;
            }
            if (!Uri.TryCreate(text, UriKind.Absolute, out var url)) return null;
            // SECURITY: an open redirect would turn the offer host into a phishing relay, so the
            // returned URL must be HTTPS and share the endpoint's host. A loopback endpoint, its
            // test fake, additionally accepts its own scheme and port.
            var schemeOK = url.Scheme == Uri.UriSchemeHttps
                || (endpoint.IsLoopback && url.Scheme == endpoint.Scheme);
            // For a non-loopback endpoint only the default port is accepted, so an https URL with
            // an explicit non-default port on the same host is refused.
            var portOK = endpoint.IsLoopback ? url.Port == endpoint.Port : url.IsDefaultPort;
            if (schemeOK && url.UserInfo.Length == 0 && portOK
                && string.Equals(url.Host, endpoint.Host, StringComparison.OrdinalIgnoreCase)) {
                return url;
            }
            return null;
        }
        catch (JsonException) {
            // A body that is not valid JSON.
            return null;
        }
    }

    /// <summary>
    /// Reads at most <see cref="MaxResponseBytes"/>; an over-cap body is refused WHOLLY, since
    /// truncating a signed URL could yield a different, valid one.
    /// </summary>
    static async Task<byte[]> ReadCapped(HttpResponseMessage response, CancellationToken token) {
        // One extra byte lets the loop tell a body of exactly 32768 bytes, which is accepted, from
        // a longer one, which is refused.
        var buffer = new byte[MaxResponseBytes + 1];
        var read = 0;
        var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using (stream.ConfigureAwait(false)) {
            // Reading stops once the buffer is full, so an oversized body is never read further
            // than one byte past the cap.
            while (read < buffer.Length) {
                var count = await stream.ReadAsync(buffer.AsMemory(read), token).ConfigureAwait(false);
                if (count == 0) break;
                read += count;
            }
        }
        // This throws IOException, which RequestAsync maps to Failed; the message reports the cap
        // as 32 KiB.
        if (read > MaxResponseBytes) throw new IOException(
            $"offer response larger than {MaxResponseBytes / 1024} KiB");
        return buffer[..read];
    }
}
