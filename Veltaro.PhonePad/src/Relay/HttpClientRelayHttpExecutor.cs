/*
 * Sends relay HTTP requests through HttpClient and returns the status code, a merged header map
 * and the whole body. A non-success status is returned, not thrown. A supplied client is used
 * unchanged. Otherwise one is built with no redirects, cookies or proxy and an infinite client
 * timeout, because ExecuteAsync sets its own deadline on each call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.PhonePad.Relay {

public sealed class HttpClientRelayHttpExecutor : IRelayHttpExecuting {
    private readonly HttpClient client;

    public HttpClientRelayHttpExecutor(HttpClient? client = null) {
        if (client != null) {
            this.client = client;
            return;
        }
        var handler = new HttpClientHandler {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
        };
        this.client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        this.client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    public async Task<(int, IReadOnlyDictionary<string, string>, byte[])> ExecuteAsync(
        string method,
        Uri url,
        IReadOnlyDictionary<string, string> headers,
        byte[]? body,
        double timeoutSeconds,
        CancellationToken cancellationToken = default) {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        cts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
        using var request = new HttpRequestMessage(new HttpMethod(method), url);
        foreach (var (name, value) in headers) {
            // Content-Type is a content header and cannot be set on the request headers, so it
            // goes on the content instead. When there is no body, it is dropped.
            if (!string.Equals(name, "Content-Type", StringComparison.OrdinalIgnoreCase)) {
                request.Headers.TryAddWithoutValidation(name, value);
            }
        }
        if (body != null) {
            request.Content = new ByteArrayContent(body);
            if (headers.TryGetValue("Content-Type", out var contentType)) {
                request.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
            }
        }
        // ResponseHeadersRead returns as soon as the headers arrive, so the body read below runs
        // under the same deadline. With timeoutSeconds 10, headers and body together must finish
        // within 10 seconds.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        byte[] data = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
        var responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var header in response.Headers) {
            responseHeaders[header.Key] = string.Join(",", header.Value);
        }
        // Content headers are written second, so they replace a response header of the same name.
        // Multiple values for one header are joined with commas.
        foreach (var header in response.Content.Headers) {
            responseHeaders[header.Key] = string.Join(",", header.Value);
        }
        return ((int)response.StatusCode, responseHeaders, data);
    }
}

}
