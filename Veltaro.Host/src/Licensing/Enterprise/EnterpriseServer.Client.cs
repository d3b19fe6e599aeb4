/*
 * Posts JSON bodies to the fixed enterprise endpoint and parses a size-capped reply.
 * EnterpriseServer checks the path against a four-entry allow list and serialises the body with
 * its keys in ordinal order. It sends the request without following redirects and reads at most
 * one byte past the cap before handing the bytes to EnterpriseResponse.Parse.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.Host.Licensing.Enterprise;

/// <summary>The declared endpoint base. Redirects are never followed.</summary>
public static class EnterpriseEndpoints
{
    public const string Base = "https://vendor.example/api/enterprise/";
}

/// <summary>The enterprise server carries four paths and no others.</summary>
public interface IEnterpriseServer
{
    Task<(int StatusCode, EnterpriseResponse Answer)> Post(string path, IReadOnlyDictionary<string, string> body);
}

public sealed class EnterpriseServer : IEnterpriseServer
{
    /// <summary>
    /// The cap is 32768 bytes; a longer reply is refused, not truncated.
    /// </summary>
    const int MaxResponseBytes = 32 * 1024;

    readonly HttpClient http;

    public EnterpriseServer(HttpMessageHandler? handler = null)
    {
        // These settings apply only to the default handler; an injected handler is used exactly as
        // given.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    /// <summary>The four paths this client may speak to.</summary>
    public static bool Allows(string path) => new[] { "redeem", "activate", "activations", "deactivate" }.Contains(path);

    public async Task<(int StatusCode, EnterpriseResponse Answer)> Post(string path, IReadOnlyDictionary<string, string> body)
    {
        // An unlisted path throws before any request is built; for example, "status" is refused.
        if (!Allows(path)) throw new InvalidOperationException($"path not allowed: {path}");
        using var request = new HttpRequestMessage(HttpMethod.Post, EnterpriseEndpoints.Base + path);
        request.Headers.TryAddWithoutValidation("Content-Type", "application/json");
        // Keys are sorted ordinally so equal bodies serialise identically. Only reactivate="true"
        // becomes a JSON boolean; every other value, including reactivate="false", stays a string.
        var fields = new JsonObject(
            body.OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => new KeyValuePair<string, JsonNode?>(
                    pair.Key, pair.Key == "reactivate" && pair.Value == "true"
                        ? JsonValue.Create(true) : JsonValue.Create(pair.Value))));
        request.Content = new StringContent(fields.ToJsonString(Json.NoSpaces), Encoding.UTF8, "application/json");
        // ResponseHeadersRead lets the body be streamed, so the size cap is enforced while reading
        // rather than after buffering everything.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        var bytes = new byte[MaxResponseBytes + 1];
        var read = 0;
        await using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
        {
            // Loops because one ReadAsync may return fewer bytes than asked for. Stops at end of
            // stream or once 32769 bytes are held.
            while (read < bytes.Length)
            {
                var got = await stream.ReadAsync(bytes.AsMemory(read)).ConfigureAwait(false);
                if (got == 0) break;
                read += got;
            }
        }
        // One byte more than allowed proves the body was larger than allowed.
        if (read > MaxResponseBytes) throw new HttpRequestException("enterprise response larger than 32 KiB");
        // Only the bytes actually read are parsed, and the status code is returned as is, because
        // non-success codes do not throw here.
        return ((int)response.StatusCode, EnterpriseResponse.Parse(bytes[..read]));
    }
}
