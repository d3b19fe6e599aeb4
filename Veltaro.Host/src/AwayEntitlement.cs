/*
 * Fetches the Away entitlement over HTTP with the host's bearer token, checks the signed grant
 * against pinned 32-byte keys and the expected account and device, and caches the result as an
 * immutable snapshot. CurrentGrantAsync goes through RefreshIfNeededAsync. That method returns the
 * cache when the grant outlives a five-minute lead window, or when a fetch was tried in the last
 * 15 seconds. Otherwise it runs a single fetch behind a semaphore. The body then goes to
 * ParseAndValidate, which hands token checks to ParseAndVerifyGrantTokenWithReason and returns an
 * inactive, unavailable or active snapshot. The cached snapshot and the last-attempt time are
 * guarded by one lock, and EntitlementChanged is raised after that lock is released.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using Veltaro.PhonePad.Relay;

namespace Veltaro.Host;

/// <summary>
/// Host-held Away entitlement snapshot (contract D).
/// </summary>
public sealed record AwayEntitlementSnapshot(
    bool Entitled,
    string? Source,
    DateTimeOffset? Until,
    string? GrantToken,
    RelayGrantPayload? ParsedGrant,
    DateTimeOffset FetchedAt,
    string? MacId = null,
    AwayEntitlementState? StateOverride = null,
    string? UnavailableReason = null)
{
    /// <summary>
    /// An explicit override wins; otherwise Entitled alone picks Active or Inactive. So an
    /// unavailable snapshot has Entitled false yet reports Unavailable, not Inactive.
    /// </summary>
    public AwayEntitlementState State => StateOverride ?? (Entitled
        ? AwayEntitlementState.Active
        : AwayEntitlementState.Inactive);

    public bool IsUnavailable => State == AwayEntitlementState.Unavailable;

    /// <summary>
    /// Prefers the device ID inside the verified grant and falls back to the MacId field when there
    /// is no grant or its ID is blank.
    /// </summary>
    public string? CanonicalMacId => string.IsNullOrWhiteSpace(ParsedGrant?.MacId)
        ? MacId
        : ParsedGrant.MacId;
}

/// <summary>
/// Fetches and caches the signed Away grant from the entitlement service. The pushed
/// host's bearer token (contract A) authenticates the request; the response
/// contract is D.
///
/// The host never invents entitlement: only a grant that validates against
/// the pinned verification keys (by default
/// <see cref="RelayConstants.ProductionAwayPublicKeys"/>) is stored as active.
/// Contract D (response 200 with <c>entitled: true</c>) requires a
/// parseable, signature-valid <c>grant</c> token; otherwise the snapshot is
/// marked unavailable. A failed fetch keeps the last snapshot.
/// </summary>
public sealed class AwayEntitlementProvider : IRelayGrantProviding
{
    public const string DefaultEndpoint = "https://entitlements.example/api/away/entitlement";

    private readonly Uri endpoint;
    private readonly Func<string?> tokenProvider;
    private readonly Func<DateTimeOffset> now;
    /// <summary>
    /// Holds only keys of exactly 32 bytes, filtered in the constructor; if none survive, every
    /// grant is rejected with the "no pinned verification key" reason.
    /// </summary>
    private readonly IReadOnlyList<byte[]> verifyingPublicKeys;
    private readonly Func<string?>? expectedAccountIdProvider;
    private readonly Func<string?>? expectedMacIdProvider;
    private readonly HttpFetcher fetcher;
    /// <summary>
    /// Guards cached and lastFetchAttempt for short synchronous reads and writes; it is never held
    /// across an await.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Async gate that lets only one fetch run at a time, because a lock statement cannot span the
    /// awaited HTTP call.
    /// </summary>
    private readonly SemaphoreSlim refreshGate = new(1, 1);

    private AwayEntitlementSnapshot? cached;
    /// <summary>
    /// Starts at MinValue so the first refresh is never held back by the 15-second spacing.
    /// </summary>
    private DateTimeOffset lastFetchAttempt = DateTimeOffset.MinValue;

    private static readonly TimeSpan RefreshLeadTime = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MinFetchSpacing = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Injectable transport that returns the status code and raw body; exceptions it throws are
    /// swallowed by RefreshIfNeededAsync, which then returns the last cache.
    /// </summary>
    public delegate Task<(int StatusCode, byte[] Body)> HttpFetcher(Uri url, string bearerToken, CancellationToken ct);

    /// <summary>Fires when the cached snapshot changes.</summary>
    public event Action<AwayEntitlementSnapshot?>? EntitlementChanged;

    public AwayEntitlementProvider(
        Func<string?> tokenProvider,
        IEnumerable<byte[]>? verifyingPublicKeys = null,
        Uri? endpoint = null,
        HttpFetcher? fetcher = null,
        Func<DateTimeOffset>? now = null,
        Func<string?>? expectedAccountIdProvider = null,
        Func<string?>? expectedMacIdProvider = null)
    {
        this.tokenProvider = tokenProvider;
        this.endpoint = endpoint ?? new Uri(DefaultEndpoint);
        // Keys of any other length are dropped without error.
        this.verifyingPublicKeys = (verifyingPublicKeys ?? RelayConstants.ProductionAwayPublicKeys)
            .Where(k => k.Length == 32).ToArray();
        this.fetcher = fetcher ?? DefaultFetchAsync;
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.expectedAccountIdProvider = expectedAccountIdProvider;
        this.expectedMacIdProvider = expectedMacIdProvider;
    }

    static async Task<(int, byte[])> DefaultFetchAsync(Uri url, string bearerToken, CancellationToken ct)
    {
        // Redirects, cookies and the proxy are all turned off, and a new handler and client are
        // built and disposed on each call.
        using var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseProxy = false
        };
        using var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        // Host-initiated entitlement must stay network-only so revocation is prompt.
        client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);
        // SendAsync does not throw on error status codes; 401, 403 and other failures come back as
        // numbers for the caller to classify, while the 15-second timeout surfaces as an
        // exception.
        using var resp = await client.SendAsync(req, ct).ConfigureAwait(false);
        var body = await resp.Content.ReadAsByteArrayAsync(ct).ConfigureAwait(false);
        return ((int)resp.StatusCode, body);
    }

    /// <summary>
    /// Normalizes Unix-second timestamps into Unix milliseconds; values already in milliseconds pass through.
    /// A value of 0 remains "immediate expiry" rather than mapping to the Unix epoch.
    /// </summary>
    public static long NormalizeUnixMs(long timestamp)
    {
        // Positive values below 10^12 are taken as seconds; anything above is already milliseconds.
        return timestamp is > 0 and < 1_000_000_000_000L ? timestamp * 1000 : timestamp;
    }

    /// <summary>Effective Unix-millisecond expiry: min(exp, entitledUntil), with seconds/ms normalized.</summary>
    private static long EffectiveUntilMs(RelayGrantPayload g)
    {
        // For example, an exp of 1_700_000_000 (seconds) becomes 1_700_000_000_000 ms. With an
        // entitledUntil of 1_699_999_000_000 ms, the earlier value, 1_699_999_000_000, is the
        // effective expiry.
        return Math.Min(NormalizeUnixMs(g.ExpiresAtMs), NormalizeUnixMs(g.EntitledUntilMs));
    }

    public AwayEntitlementSnapshot? Cached
    {
        get { lock (gate) return cached; }
    }

    public bool IsEntitled
    {
        get
        {
            lock (gate)
            {
                // Unlike the refresh fast path, this checks expiry against the current clock with
                // no lead window, so it stays true right up to the effective expiry.
                if (cached is null || !cached.Entitled || cached.State != AwayEntitlementState.Active)
                {
                    return false;
                }

                if (cached.GrantToken is null) return false;
                var g = cached.ParsedGrant;
                if (g is null) return false;
                return EffectiveUntilMs(g) > now().ToUnixTimeMilliseconds();
            }
        }
    }

    public void Clear()
    {
        AwayEntitlementSnapshot? hadCache;
        lock (gate)
        {
            hadCache = cached;
            cached = null;
            // Resetting the attempt time lets the next refresh fetch at once instead of waiting
            // out the spacing.
            lastFetchAttempt = DateTimeOffset.MinValue;
        }
        // Raised only when a snapshot was actually dropped, so repeated clears stay silent.
        if (hadCache is not null) EntitlementChanged?.Invoke(null);
    }

    /// <summary>
    /// IRelayGrantProviding: returns the current verified grant, refreshing
    /// first when needed. Network failure keeps the last verified grant
    /// only until its local expiry, then Away Links fail closed.
    /// </summary>
    public async Task<string?> CurrentGrantAsync(CancellationToken cancellationToken = default)
    {
        // The refresh may return a stale cache after a failed or throttled fetch, so expiry is
        // checked again below before the token is handed out.
        var snap = await RefreshIfNeededAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
        if (snap is null || !snap.Entitled || snap.State != AwayEntitlementState.Active ||
            string.IsNullOrEmpty(snap.GrantToken))
        {
            return null;
        }

        var grant = snap.ParsedGrant;
        if (grant is null || EffectiveUntilMs(grant) <= now().ToUnixTimeMilliseconds()) return null;
        return snap.GrantToken;
    }

    /// <summary>
    /// Ensures the cached grant covers the refresh lead window. Concurrent
    /// expiry boundaries coalesce onto one in-flight fetch.
    /// </summary>
    public async Task<AwayEntitlementSnapshot?> RefreshIfNeededAsync(bool force = false, CancellationToken cancellationToken = default)
    {
        var token = tokenProvider();
        // A blank bearer token clears the cache and raises the change event, because without
        // credentials no grant is kept.
        if (string.IsNullOrWhiteSpace(token))
        {
            Clear();
            return null;
        }

        var now1 = now();
        lock (gate)
        {
            // Fast path: the grant must still be valid five minutes from now. For example, at
            // 12:00 a grant that ends at 12:04 fails this test and falls through to a fetch.
            if (!force && cached is { Entitled: true, GrantToken: { Length: > 0 }, ParsedGrant: { } g1 } &&
                EffectiveUntilMs(g1) > now1.Add(RefreshLeadTime).ToUnixTimeMilliseconds())
            {
                return cached;
            }

            // Throttle: if a fetch was tried less than 15 seconds ago, the existing cache is
            // returned even if it is expiring. With no cache at all, the fetch always proceeds.
            if (!force && now1 - lastFetchAttempt < MinFetchSpacing && cached is not null) return cached;
        }

        // If cancelled while waiting, this throws before the try block, so Release is never called
        // for a slot that was never taken.
        await refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-evaluate against any refresh that completed while waiting.
            token = tokenProvider();
            if (string.IsNullOrWhiteSpace(token))
            {
                Clear();
                return null;
            }

            now1 = now();
            lock (gate)
            {
                // Repeats both cache checks, because a caller that waited on the gate may find a
                // fresh grant left by the fetch that held it.
                if (!force && cached is { Entitled: true, GrantToken: { Length: > 0 }, ParsedGrant: { } g2 } &&
                    EffectiveUntilMs(g2) > now1.Add(RefreshLeadTime).ToUnixTimeMilliseconds())
                {
                    return cached;
                }

                if (!force && now1 - lastFetchAttempt < MinFetchSpacing && cached is not null) return cached;
                // The attempt is recorded before fetching, so even a failed request spaces out the
                // callers that follow it by 15 seconds.
                lastFetchAttempt = now1;
            }

            var (status, body) = await fetcher(endpoint, token, cancellationToken).ConfigureAwait(false);
            if (status is 401 or 403)
            {
                // Rejected credentials replace any cached grant, even one still valid, with a
                // plain not-entitled snapshot whose state is Inactive.
                var revoked = new AwayEntitlementSnapshot(
                    false, null, null, null, null, now1);
                lock (gate) cached = revoked;
                EntitlementChanged?.Invoke(revoked);
                return revoked;
            }

            // Other non-success statuses and empty bodies leave the cache untouched and raise no
            // event.
            if (status < 200 || status >= 300 || body.Length == 0)
            {
                return Cached;
            }

            // Inactive and unavailable snapshots also replace the cache here. Only null, from
            // malformed JSON or a non-object root, keeps the previous snapshot.
            var snap = ParseAndValidate(body, now1);
            if (snap is not null)
            {
                lock (gate) cached = snap;
                EntitlementChanged?.Invoke(snap);
                return snap;
            }
        }
        catch
        {
            // Network failure keeps last good grant until its local expiry.
        }
        finally
        {
            // Released on every path out of the try, including the early returns and swallowed
            // exceptions.
            refreshGate.Release();
        }

        return Cached;
    }

    /// <summary>
    /// Pure contract-D parser + grant verifier (testable without HTTP).
    /// Never marks the host entitled from an unverifiable payload. Flat
    /// response fields (source, until) are informational only.
    /// </summary>
    internal AwayEntitlementSnapshot? ParseAndValidate(byte[] body, DateTimeOffset fetchedAt)
    {
        // Any exception thrown during parsing turns into null, which the caller treats like a
        // failed fetch.
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;

            // Only the JSON literal true counts; a string "true" or the number 1 gives false.
            var entitled = doc.RootElement.TryGetProperty("entitled", out var e) &&
                           e.ValueKind == JsonValueKind.True;
            string? source = null;
            if (doc.RootElement.TryGetProperty("source", out var s) && s.ValueKind == JsonValueKind.String)
            {
                source = s.GetString();
            }

            DateTimeOffset? until = null;
            // An until value that is missing or cannot be parsed is left null without failing the
            // response.
            if (doc.RootElement.TryGetProperty("until", out var u) &&
                u.ValueKind == JsonValueKind.String &&
                DateTimeOffset.TryParse(u.GetString(), out var untilParsed))
            {
                until = untilParsed;
            }

            string? grantStr = null;
            if (doc.RootElement.TryGetProperty("grant", out var g) && g.ValueKind == JsonValueKind.String)
            {
                grantStr = g.GetString();
            }

            // When not entitled, any grant present in the body is ignored and not verified.
            if (!entitled)
            {
                return new AwayEntitlementSnapshot(
                    false, source, until, null, null, fetchedAt,
                    StateOverride: AwayEntitlementState.Inactive);
            }

            if (string.IsNullOrWhiteSpace(grantStr))
            {
                return UnavailableSnapshot(source, until, fetchedAt,
                    "Could not verify Away grant (missing grant)");
            }

            // Expiry is judged at the fetch time passed in, not by reading the clock again.
            var (grant, verifyReason) = ParseAndVerifyGrantTokenWithReason(grantStr, fetchedAt.ToUnixTimeMilliseconds());
            if (grant is null)
            {
                return UnavailableSnapshot(source, until, fetchedAt,
                    verifyReason ?? "Could not verify Away grant");
            }

            // The stored MacId is the trimmed grant value, while the grant payload keeps its
            // original form.
            var boundMac = grant.MacId?.Trim();
            if (string.IsNullOrWhiteSpace(boundMac))
            {
                return UnavailableSnapshot(source, until, fetchedAt,
                    "Could not verify Away grant (missing device ID)");
            }

            return new AwayEntitlementSnapshot(
                true, source, until, grantStr, grant, fetchedAt,
                boundMac, StateOverride: AwayEntitlementState.Active);
        }
        catch
        {
            return null;
        }
    }

    static AwayEntitlementSnapshot UnavailableSnapshot(
        string? source,
        DateTimeOffset? until,
        DateTimeOffset fetchedAt,
        string reason)
    {
        return new AwayEntitlementSnapshot(
            false, source, until, null, null, fetchedAt,
            StateOverride: AwayEntitlementState.Unavailable,
            UnavailableReason: reason);
    }

    internal RelayGrantPayload? ParseAndVerifyGrantToken(string token, long nowMs)
    {
        return ParseAndVerifyGrantTokenWithReason(token, nowMs).Grant;
    }

    internal (RelayGrantPayload? Grant, string? Reason) ParseAndVerifyGrantTokenWithReason(
        string token,
        long nowMs)
    {
        // The account binding is mandatory: with no provider, or a blank result, every grant is
        // rejected before its signature is checked.
        var expectedAccountId = expectedAccountIdProvider?.Invoke();
        if (string.IsNullOrWhiteSpace(expectedAccountId))
        {
            return (null, "Could not verify Away grant (account identity missing)");
        }

        // The ordinal prefix check rejects foreign tokens before any signature work is done.
        if (!token.StartsWith("ORBAWAY-", StringComparison.Ordinal))
        {
            return (null, "Could not verify Away grant (invalid grant format)");
        }

        if (verifyingPublicKeys.Count == 0)
        {
            return (null, "Could not verify Away grant (no pinned verification key)");
        }

        try
        {
            // Every exception from verification is reported under the single signature-or-key
            // reason in the catch below.
            var grant = RelayCoding.VerifyGrant(token, verifyingPublicKeys);
            if (!string.Equals(grant.Plan, "away", StringComparison.Ordinal))
            {
                return (null, "Could not verify Away grant (unexpected grant purpose)");
            }

            // Equality counts as expired; this is also the reason given when the local clock runs
            // ahead of the grant's window.
            if (nowMs >= EffectiveUntilMs(grant))
            {
                return (null, "Could not verify Away grant (expired or system clock ahead)");
            }

            // Account is the mandatory binding; device comes from the grant.
            if (!string.Equals(grant.AccountId, expectedAccountId.Trim(), StringComparison.Ordinal))
            {
                return (null, "Could not verify Away grant (account mismatch)");
            }

            var expectedMacId = expectedMacIdProvider?.Invoke();
            // The device check applies only when the provider returns a non-blank ID. That ID is
            // trimmed, but the grant's MacId is compared untrimmed.
            if (!string.IsNullOrWhiteSpace(expectedMacId) &&
                !string.Equals(grant.MacId, expectedMacId.Trim(), StringComparison.Ordinal))
            {
                return (null, "Could not verify Away grant (device mismatch)");
            }

            return (grant, null);
        }
        catch
        {
            return (null, "Could not verify Away grant (invalid signature or unpinned key)");
        }
    }
}
