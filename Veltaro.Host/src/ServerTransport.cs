/*
 * Talks to the sync server over HTTPS for one sync code. The cipher derived from that code
 * supplies the URL path segment, the bearer credential and the encryption key. Read, Write and
 * Delete each go through Request, which sends GET, PUT or DELETE with an optional version
 * precondition and reads at most 32768 bytes of body. Each then maps the status code to a snapshot
 * or a SyncException. Snapshot turns the ETag into a decimal version string, defaulting to "0",
 * and decrypts a non-empty body into a document.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;

namespace Veltaro.Host;

public sealed class ServerTransport : ISyncTransport
{
    /// <summary>
    /// A quoted decimal with no leading zeros and at most 16 digits: "0" and "42" match, while
    /// "042" and an unquoted 42 do not.
    /// </summary>
    private static readonly Regex VersionShape = new("^\"(0|[1-9][0-9]{0,15})\"$", RegexOptions.Compiled);
    private readonly SyncCipher cipher;
    private readonly Uri endpoint;
    private readonly HttpClient http;
    private readonly string accountToken;

    public ServerTransport(SyncCode code, string baseUrl = "https://veltaro.com", string accountToken = null,
        HttpMessageHandler handler = null)
    {
        cipher = new SyncCipher(code);
        // A trailing slash on baseUrl is dropped, so both forms give the same base plus /api/sync/
        // plus the cipher's hex Id.
        endpoint = new Uri(baseUrl.TrimEnd('/') + "/api/sync/" + cipher.Id);
        this.accountToken = accountToken;
        // Without a supplied handler, redirects, cookies and proxies are off, so a 3xx status
        // comes back as is and the callers turn it into an HTTP error.
        http = new HttpClient(handler ?? new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false,
        })
        {
            Timeout = TimeSpan.FromSeconds(15),
        };
        http.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
    }

    private async Task<(byte[] Bytes, HttpResponseMessage Response)> Request(string method, string version, byte[] body)
    {
        // Requests need HTTPS; when an account token is sent, the endpoint must also be that exact
        // host on port 443 with no user info, otherwise nothing is sent.
        if (endpoint.Scheme != "https" || accountToken != null &&
            (endpoint.Host != "veltaro.com" || endpoint.Port != 443 || endpoint.UserInfo.Length != 0))
            throw SyncException.InvalidResponse();
        using var request = new HttpRequestMessage(new HttpMethod(method), endpoint);
        request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + cipher.Auth);
        if (accountToken != null)
            request.Headers.TryAddWithoutValidation("X-Veltaro-Account", "Bearer " + accountToken);
        if (version != null)
            request.Headers.TryAddWithoutValidation(method == "GET" ? "If-None-Match" : "If-Match", $"\"{version}\"");
        if (body != null)
        {
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.TryAddWithoutValidation("Content-Type", "application/octet-stream");
        }
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        // One byte beyond the 32768 cap, so an oversized body fills the buffer and is detected:
        // exactly 32768 bytes pass, 32769 or more throw TooLarge.
        var bytes = new byte[32768 + 1];
        int read = 0;
        var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
        await using (stream.ConfigureAwait(false))
            while (read < bytes.Length)
            {
                int chunk = await stream.ReadAsync(bytes.AsMemory(read)).ConfigureAwait(false);
                if (chunk == 0) break;
                read += chunk;
            }
        if (read > 32768) throw new SyncException("the settings are too large to sync", SyncError.TooLarge);
        return (bytes[..read], response);
    }

    private SyncSnapshot Snapshot(byte[] bytes, HttpResponseMessage response)
    {
        // Quotes are stripped from the ETag, a missing ETag gives "0", and anything not parsing as
        // an unsigned 64-bit number is rejected.
        var version = response.Headers.ETag?.Tag?.Trim('"') ?? "0";
        if (ulong.TryParse(version, out _) == false) throw SyncException.InvalidResponse();
        var document = bytes.Length == 0 ? null : SyncDocument.Parse(cipher.Decrypt(bytes));
        return new SyncSnapshot(document, version);
    }

    public async Task<SyncSnapshot> Read(string version = null)
    {
        var (bytes, response) = await Request("GET", version, null).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.NotModified)
            return new SyncSnapshot(null, version ?? "0", NotModified: true);
        // 404 means nothing is stored: an empty snapshot at version "0".
        if (response.StatusCode == HttpStatusCode.NotFound) return new SyncSnapshot(null);
        if (response.StatusCode != HttpStatusCode.OK) throw SyncException.Http((int)response.StatusCode);
        return Snapshot(bytes, response);
    }

    public async Task<SyncSnapshot> Write(SyncDocument document, string version)
    {
        var (bytes, response) = await Request("PUT", version, cipher.Encrypt(document.Data())).ConfigureAwait(false);
        // On conflict the response body holds the server's current copy, which is decrypted and
        // carried in the exception.
        if (response.StatusCode == HttpStatusCode.Conflict) throw SyncException.ConflictOf(Snapshot(bytes, response));
        if (response.StatusCode != HttpStatusCode.NoContent) throw SyncException.Http((int)response.StatusCode);
        // A 204 has no body, so the returned snapshot holds a null document and only the new
        // version from the ETag.
        return Snapshot(bytes, response);
    }

    public async Task Delete(string version)
    {
        using var response = (await Request("DELETE", version, null).ConfigureAwait(false)).Response;
        if (response.StatusCode == HttpStatusCode.Conflict)
        {
            var tag = response.Headers.ETag?.Tag;
            // The DELETE conflict checks its ETag more strictly than Snapshot: it must be quoted,
            // match VersionShape and not exceed the numeric bound.
            if (tag == null || VersionShape.IsMatch(tag) == false ||
                ulong.TryParse(tag[1..^1], out var modified) == false || modified > 9_007_199_254_740_991)
                throw SyncException.InvalidResponse();
            throw SyncException.ConflictOf(new SyncSnapshot(null, modified.ToString()));
        }
        if (response.StatusCode != HttpStatusCode.NoContent) throw SyncException.Http((int)response.StatusCode);
    }
}
