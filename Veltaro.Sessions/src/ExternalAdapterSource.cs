/*
 * Holds the owner-side state of a local HTTP adapter API: adapter registrations, their sessions,
 * pending approval or question requests, and per-adapter event queues, all guarded by one lock. A
 * request is first screened by HeadVerdict on headers alone, then goes through Submit or Respond
 * into Handle, which checks token and headers again, applies rate limits and dispatches to the
 * route handlers. Every state change ends in PushIfChanged, which rebuilds an immutable Output
 * snapshot and marks it dirty; Locked then calls onChange outside the lock. UI actions such as
 * Tap, Decide and AnswerQuestion queue events that adapters collect with POST events, either at
 * once or through a parked long poll finished by Enqueue or its timer.
 */
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
namespace Veltaro.Sessions;

/// Adapter API v1 owner state and verdicts. It is Codable-free and network-free; the app owns listeners,
/// popups and writes while the tested library keeps the security and ownership invariants.
public sealed class ExternalAdapterSource : IDisposable {
	/// <summary>
	/// Enforced twice: by HeadVerdict against the declared Content-Length before the body is read,
	/// and by Handle against the body actually received.
	/// </summary>
	public const int MaxBodyBytes = 65536;
	public const int MaxConnections = 8;
	public const int MaxBacklog = 256;
	public const int MaxLiveAdapters = 8;
	public const int MaxRememberedAdapters = 32;
	public const int MaxSessionsPerAdapter = 32;
	/// <summary>
	/// Rate and burst for each adapter's TokenBucket; Info reports the rate truncated to int as
	/// requestsPerSecond.
	/// </summary>
	public const double PerAdapterRate = 20d;
	public const int PerAdapterBurst = 60;
	public const double GlobalRate = 100d;
	public const int GlobalBurst = 100;
	/// <summary>
	/// Seconds a new session stays online without renewal; PushIfChanged and SessionOnline compare
	/// RenewedAt plus this Ttl against the clock.
	/// </summary>
	public const double DefaultTTL = 120d;
	public const int TtlMin = 10;
	public const int TtlMax = 3600;
	/// <summary>
	/// Sweep drops a session only after its Ttl plus this many seconds without renewal, so with the
	/// default Ttl of 120 it shows as offline first and disappears after 720 seconds.
	/// </summary>
	public const double RemoveAfterOffline = 600d;
	/// <summary>
	/// A registration whose LastSeenAt is at least this many seconds old is ended by
	/// ReapSilentRegistrations, which runs on each handled request and on each sweep.
	/// </summary>
	public const double RegistrationReapAfter = 60d;
	/// <summary>
	/// Sessions count as offline once their adapter has been silent this long, even while their own
	/// Ttl has not run out.
	/// </summary>
	public const double SilentOfflineAfter = 15d;
	public const int MessageBytes = 4096;
	public const int DisabledRetryAfter = 30;
	/// <summary>
	/// Cap on queued events per channel; Enqueue returns false once it is reached, which Decide and
	/// AnswerQuestion report as UnknownRequest.
	/// </summary>
	public const int MaxEvents = 128;
	/// <summary>
	/// Cap on request ids one channel remembers; since ids can never be reused, a registration that
	/// reaches it must re-register to get a fresh channel.
	/// </summary>
	public const int MaxRequestIDs = 4096;
	public const string BasePath = "/a/v1";
	/// <summary>
	/// Every mutable field below is read and written only while holding this lock; backlog and
	/// latest are the exceptions.
	/// </summary>
	readonly object gate = new();
	/// <summary>
	/// All timestamps come from this clock, which defaults to DateTimeOffset.UtcNow.
	/// </summary>
	readonly Func<DateTimeOffset> now;
	/// <summary>
	/// Runs inside the lock just before each request passed to Submit is handled.
	/// </summary>
	readonly Action? beforeHandle;
	/// <summary>
	/// Handed to SessionUpdate.Parse for session updates; defaults to the Windows check at the end
	/// of this class.
	/// </summary>
	readonly Func<int, bool> isOwnLiveProcess;
	/// <summary>
	/// Receives the latest snapshot after a change, always called outside the lock.
	/// </summary>
	readonly Action<Output> onChange;
	/// <summary>
	/// Holds registered adapters and remembered unregistered ones, up to MaxRememberedAdapters in
	/// total.
	/// </summary>
	readonly Dictionary<AgentKind, Adapter> adapters = [];
	/// <summary>
	/// Reassigned to a new dictionary by Reset, EndRegistration, ReplaceSessions and SweepLocked;
	/// elsewhere entries are added, replaced or removed in place.
	/// </summary>
	Dictionary<SessionKey, Stored> sessions = [];
	/// <summary>
	/// One bucket shared by every request that reaches Handle; Reset replaces it with a full one.
	/// </summary>
	TokenBucket global = new(GlobalRate, GlobalBurst);
	/// <summary>
	/// Null means the API is off; Handle answers 503 api_disabled.
	/// </summary>
	byte[]? token;
	/// <summary>
	/// Counts requests inside Submit; changed only with Interlocked, outside the lock.
	/// </summary>
	int backlog = 0;
	HashSet<AgentKind> allowed = [];
	HashSet<AgentKind> denied = [];
	/// <summary>
	/// Fingerprint of the registration the user approved per adapter; IsAllowed requires it to
	/// equal the adapter's current fingerprint, so a changed descriptor needs a new approval.
	/// </summary>
	readonly Dictionary<AgentKind, string> approved = [];
	/// <summary>
	/// Base-hue overrides read only by Register, so a change takes effect on the next registration.
	/// </summary>
	Dictionary<AgentKind, double> hues = [];
	/// <summary>
	/// Compared under the lock to detect a real change; latest is the same value, published for
	/// lock-free reads through Latest.
	/// </summary>
	Output lastOutput = Output.Empty;
	volatile Output latest = Output.Empty;
	int? loopbackPort;
	/// <summary>
	/// Adapters whose pending requests may be answered from the keypad; it also decides whether
	/// request ids reach the snapshot.
	/// </summary>
	HashSet<AgentKind> approveAgents = [];
	/// <summary>
	/// Set by PushIfChanged and cleared by Locked in the same critical section, which then fires
	/// onChange once.
	/// </summary>
	bool dirty;
	readonly Timer? sweepTimer;
	/// <summary>
	/// At most one parked long poll per adapter, and at most MaxLongPolls in total.
	/// </summary>
	readonly Dictionary<AgentKind, Poll> polls = [];
	public const int MaxLongPolls = 4;
	public ExternalAdapterSource(Func<DateTimeOffset>? now = null, Action? beforeHandle = null, Func<int, bool>? isOwnLiveProcess = null, Action<Output>? onChange = null, TimeSpan? sweepEvery = null) {
		this.now = now ?? (() => DateTimeOffset.UtcNow);
		this.beforeHandle = beforeHandle;
		this.isOwnLiveProcess = isOwnLiveProcess ?? IsOwnLiveProcess; this.onChange = onChange ?? (_ => { });
		// With a period given, Sweep runs on every tick; an ObjectDisposedException thrown during
		// a tick is swallowed.
		if (sweepEvery is TimeSpan every) sweepTimer = new Timer(_ => { try { Sweep(); } catch (ObjectDisposedException) { } }, null, every, every);
	}
	/// <summary>
	/// Stops the sweep timer and each parked poll's timer; the polls stay in the dictionary.
	/// </summary>
	public void Dispose() { sweepTimer?.Dispose(); lock (gate) foreach (var p in polls.Values) p.Timer?.Dispose(); }
	public Output Latest => latest;
	/// <summary>
	/// Reads and clears dirty inside the lock, then calls onChange after releasing it, so the
	/// callback never runs under the gate; it passes the current latest, which another thread may
	/// already have replaced.
	/// </summary>
	T Locked<T>(Func<T> f) { T result; bool d; lock (gate) { result = f(); d = dirty; dirty = false; } if (d) onChange(latest); return result; }
	void Locked(Action f) => Locked(() => { f(); return 0; });

	// Bearer token: null turns the API off and resets all state. Changing it ends every
	// live registration; a port change (an IPv6→IPv4 preference switch) must not strand them.
	public void SetLoopbackPort(int? port) { lock (gate) loopbackPort = port; }
	/// <summary>
	/// An empty string is treated like null and turns the API off.
	/// </summary>
	public void SetToken(string? value) {
		byte[]? bytes = string.IsNullOrEmpty(value) ? null : System.Text.Encoding.UTF8.GetBytes(value);
		bool changed;
		lock (gate) {
			// changed is false for null to null and for equal bytes, and true when exactly one
			// side is null or the bytes differ; for example "a" to "a" gives false, "a" to "b"
			// gives true.
			changed = (token != null || bytes != null)
				&& (token == null || bytes == null || !token.AsSpan().SequenceEqual(bytes));
			token = bytes;
		}
		// Turning the API off always resets, even when the token was already null; only a real
		// change of a non-null token ends registrations.
		if (bytes == null) Reset();
		else if (changed) Locked(() => {
			// Keys are copied first because the loop runs code that rewrites state tied to the
			// adapters.
			foreach (var id in adapters.Keys.ToList()) EndRegistration(id);
			PushIfChanged();
		});
	}
	/// <summary>
	/// Clears registrations, remembered adapters, sessions and the global bucket; policy,
	/// approvals, hues, keypad agents, token and port are kept.
	/// </summary>
	public void Reset() => Locked(() => {
		foreach (var id in adapters.Keys.ToList()) EndRegistration(id);
		adapters.Clear(); sessions = new(); global = new(GlobalRate, GlobalBurst); PushIfChanged();
	});
	/// <summary>
	/// For each id in the new allow list a persisted fingerprint wins; an id allowed for the first
	/// time approves the fingerprint of its current adapter entry, or gets no approval if none is
	/// known; ids that were already allowed keep their approval; ids removed from the list lose it.
	/// </summary>
	public void SetPolicy(IEnumerable<AgentKind> allowedIDs, IEnumerable<AgentKind> deniedIDs, IReadOnlyDictionary<AgentKind, string>? persisted = null) => Locked(() => {
		var newAllowed = allowedIDs.ToHashSet();
		foreach (var id in allowed.Except(newAllowed)) approved.Remove(id);
		foreach (var id in newAllowed) {
			if (persisted != null && persisted.TryGetValue(id, out var fp)) approved[id] = fp;
			else if (!allowed.Contains(id)) { if (adapters.TryGetValue(id, out var adapter)) approved[id] = adapter.Fingerprint; else approved.Remove(id); }
		}
		// Requests of adapters that are now hidden are marked decided and their queued events
		// pruned before the snapshot is rebuilt.
		allowed = newAllowed; denied = deniedIDs.ToHashSet();
		RevokeHiddenEvents(); PushIfChanged();
	});
	/// <summary>
	/// Pins approval to the live registration's current fingerprint; it makes the adapter visible
	/// only if it is also in the allow list and not denied.
	/// </summary>
	public void AllowCurrentRegistration(AgentKind id) => Locked(() => {
		if (!adapters.TryGetValue(id, out var adapter) || !adapter.Registered) return;
		approved[id] = adapter.Fingerprint; PushIfChanged();
	});
	public void SetHues(IReadOnlyDictionary<AgentKind, double> value) { lock (gate) hues = new(value); }

	/// <summary>
	/// Only sessions in Done change; each goes back to Idle with ActivitySince reset to now, and an
	/// unknown uid changes nothing.
	/// </summary>
	public void Acknowledge(string uid) => Locked(() => {
		foreach (var stored in sessions.Values.Where(s => s.Session.Uid == uid && s.Session.Activity == SessionActivity.Done)) stored.Session = stored.Session with { Activity = SessionActivity.Idle, ActivitySince = now() };
		PushIfChanged();
	});
	public void Sweep() => Locked(SweepLocked);
	public IReadOnlyList<ExternalAdapterInfo> AdaptersForTest { get { lock (gate) return BuildAdapters(); } }
	public int PendingPollCountForTest { get { lock (gate) return polls.Count; } }

	/// Cheap pre-read verdict: headers only, no owner state touched, so a request shape
	/// that must not be answered is dropped before the HTTP layer reads its body.
	/// Requests that did not arrive over the adapter transport get 404.
	public HttpResponse? HeadVerdict(string method, string path, IReadOnlyDictionary<string, string> headers, bool chunked, int length, bool overAdapterTransport) {
		if (!overAdapterTransport) return HttpResponse.NotFound;
		byte[]? currentToken; int? currentPort;
		lock (gate) { currentToken = token; currentPort = loopbackPort; }
		if (currentToken == null) return Error(503, "api_disabled", "the adapter API is turned off in Veltaro", retryAfter: DisabledRetryAfter);
		var verdict = HeaderVerdict(headers, currentToken, currentPort);
		if (verdict != null) return verdict;
		if (chunked) return Error(411, "length_required", "send a Content-Length body; chunked is refused");
		if (length > MaxBodyBytes) return Error(413, "payload_too_large", $"body larger than {MaxBodyBytes} bytes");
		return null;
	}
	/// <summary>
	/// Returns false without calling reply once more than MaxBacklog requests are in flight here;
	/// otherwise reply gets the response after the lock is released and after onChange, unless the
	/// request was parked as a long poll.
	/// </summary>
	public bool Submit(HttpRequest req, Action<HttpResponse> reply) {
		if (Interlocked.Increment(ref backlog) > MaxBacklog) { Interlocked.Decrement(ref backlog); return false; }
		HttpResponse? immediate = null;
		try {
			// Only a successful event poll can be parked; TryLongPoll decides by looking at the
			// body and the already built response.
			Locked(() => { beforeHandle?.Invoke(); var response = Handle(req); if (response.Status == 200 && req.Method == "POST" && req.Path.EndsWith("/events", StringComparison.Ordinal) && TryLongPoll(req, response, reply)) return; immediate = response; });
		} finally { Interlocked.Decrement(ref backlog); }
		if (immediate != null) reply(immediate);
		return true;
	}
	/// <summary>
	/// Parks a poll only when waitSeconds is 1 or 2 and the response carries no events; any parse
	/// or field failure returns false, so Submit sends the immediate response instead.
	/// </summary>
	bool TryLongPoll(HttpRequest req, HttpResponse resp, Action<HttpResponse> reply) {
		try {
			var body = ObjectBody(req);
			var wait = AdapterFields.Integer(body.GetValueOrDefault("waitSeconds"), "waitSeconds", 0, 2);
			if (wait is not > 0) return false;
			// The adapter id is the path segment just before "events", e.g. "com.example.agent" in
			// "/a/v1/adapters/com.example.agent/events".
			var parts = req.Path.Split('/'); if (parts.Length < 2) return false; var id = AdapterID(parts[^2]);
			using var doc = JsonDocument.Parse(resp.Body);
			if (!doc.RootElement.TryGetProperty("events", out var events) || events.GetArrayLength() != 0) return false;
			// Returning true after replying here keeps Submit from sending the 200 response as
			// well.
			if (polls.Count >= MaxLongPolls) { reply(Error(503, "poll_limit", "too many waiting event polls", retryAfter: 1)); return true; }
		// The generation id lets the timer finish only this poll; once the poll is finished by an
		// event and a newer one parks under the same adapter, the old timer finds a different Id
		// and does nothing.
		var generation = Guid.NewGuid(); var after = (int)(AdapterFields.Integer(body.GetValueOrDefault("after"), "after", 0, 9007199254740991) ?? 0);
			var poll = new Poll { Id = generation, After = after, Reply = reply };
			polls[id] = poll;
			// The timer goes through Locked, so a change it causes still triggers onChange; the
			// wait is 1 or 2 seconds.
			poll.Timer = new Timer(_ => Locked(() => { if (polls.TryGetValue(id, out var current) && current.Id == generation) FinishPoll(id); }), null, TimeSpan.FromSeconds(wait!.Value), Timeout.InfiniteTimeSpan);
			return true;
		} catch (AdapterFailure) { return false; } catch (JsonException) { return false; }
	}
	/// Handles one request synchronously under the owner lock, against the active token and port.
	public HttpResponse Respond(HttpRequest req) => Locked(() => Handle(req));

	/// Pure HTTP verdicts. Host must be `localhost`, or once a loopback port is set also `127.0.0.1`
	/// or either of them with that `:port`; Origin is refused; Content-Type must
	/// be application/json; Bearer must match the configured token.
	public static HttpResponse? HeaderVerdict(IReadOnlyDictionary<string, string> h, byte[] token, int? loopbackPort = null) {
		if (h.ContainsKey("origin")) return Error(403, "forbidden_origin", "requests with an Origin header are refused");
		if (!h.TryGetValue("host", out var host) || !LoopbackHost(host.ToLowerInvariant(), loopbackPort)) return Error(400, "bad_request", "Host must be localhost", field: "Host");
		if (!h.TryGetValue("content-type", out var ct) || MediaType(ct) != "application/json") return Error(415, "unsupported_media_type", "Content-Type must be application/json");
		// The scheme word is matched case-insensitively and at least one character must follow it;
		// "Bearer abc" compares the bytes of "abc" against the token.
		if (!h.TryGetValue("authorization", out var auth) || auth.Length <= 7 || !auth[..7].Equals("bearer ", StringComparison.OrdinalIgnoreCase) || !TokenMatches(System.Text.Encoding.UTF8.GetBytes(auth[7..]), token)) return Error(401, "unauthorized", "missing or wrong Bearer token");
		return null;
	}
	static bool LoopbackHost(string host, int? port) => host == "localhost" || (port != null && (host == "127.0.0.1" || host == $"127.0.0.1:{port}" || host == $"localhost:{port}"));
	/// Constant-time byte comparison (length branch only): a wrong token must not be guessable by timing.
	public static bool TokenMatches(byte[] supplied, byte[] expected) => supplied.Length == expected.Length
		&& CryptographicOperations.FixedTimeEquals(supplied, expected);
	/// <summary>
	/// Keeps the part before the first semicolon, trimmed and lowercased: "Application/JSON;
	/// charset=utf-8" becomes "application/json".
	/// </summary>
	public static string MediaType(string value) => value.Split(';', 2)[0].Trim(' ', '\t').ToLowerInvariant();
	/// <summary>
	/// Runs under the lock; token, headers and body size are checked again because Respond skips
	/// HeadVerdict and the token may have changed after HeadVerdict read it.
	/// </summary>
	HttpResponse Handle(HttpRequest req) {
		var currentToken = token;
		if (currentToken == null) return Error(503, "api_disabled", "the adapter API is turned off in Veltaro", retryAfter: DisabledRetryAfter);
		var header = HeaderVerdict(req.Headers, currentToken, loopbackPort); if (header != null) return header;
		if (req.Body.Length > MaxBodyBytes) return Error(413, "payload_too_large", $"body larger than {MaxBodyBytes} bytes");
		const string basePath = "/a/v1/";
		if (!req.Path.StartsWith(basePath, StringComparison.Ordinal)) return Error(404, "not_found", "no such route");
		var at = now();
		// Silent registrations end before routing, so an adapter's own request arriving 60 seconds
		// after its last one finds itself unregistered.
		ReapSilentRegistrations(at);
		// Global ceiling before anything else, including /info and the unknown-route reply:
		// no path may answer around the per-request ceiling.
		if (global.Take(at) is { } wait) return Error(429, "rate_limited", "too many requests", retryAfter: wait);
		// "/a/v1/adapters/com.x.y/sessions/s1" splits into adapters, com.x.y, sessions, s1; a
		// trailing slash adds an empty part and usually turns a route into 404.
		var parts = req.Path[basePath.Length..].Split('/');
		try {
			if (parts[0] == "info" && parts.Length == 1) return req.Method != "GET" ? MethodNotAllowed : Info(req, currentToken);
			if (parts[0] == "adapters" && parts.Length is >= 2 and <= 4) return AdapterRoute(req, parts, at);
			return Error(404, "not_found", "no such route");
		} catch (AdapterFailure failure) { return failure.Response; } catch (Exception) { return Error(500, "internal", "internal error"); }
	}

	/// <summary>
	/// Validates the id, demands the per-registration adapter token while a registration with a
	/// channel is live (re-registration and DELETE included), then charges the adapter's own bucket
	/// before dispatching.
	/// </summary>
	HttpResponse AdapterRoute(HttpRequest req, string[] parts, DateTimeOffset at) {
		var id = AdapterID(parts[1]);
		var path = parts.Skip(2).ToArray();
		if (adapters.TryGetValue(id, out var activeAdapter) && activeAdapter.Registered && activeAdapter.Channel != null) {
			if (!req.Headers.TryGetValue("x-veltaro-adapter-token", out var supplied) || !TokenMatches(System.Text.Encoding.UTF8.GetBytes(supplied), System.Text.Encoding.UTF8.GetBytes(activeAdapter.Channel.Token))) throw new AdapterFailure(403, "adapter_token_required", "the owning adapter token is required");
		}
		if (adapters.TryGetValue(id, out var limited)) {
			// Set before the bucket check, so a throttled request still keeps the registration
			// alive; a request that failed the adapter token check does not.
			limited.LastSeenAt = at;
			if (limited.Bucket.Take(at) is { } wait) return Error(429, "rate_limited", "too many requests for " + id.RawValue, retryAfter: wait);
		}
		var leaf = path.Length > 0 ? path[0] : "";
		// Known leaves with the wrong method get 405, as does any other method on the bare adapter
		// path; everything else is 404. Only session updates accept an empty body.
		return (req.Method, path.Length, leaf) switch {
			("PUT", 0, _) => Register(id, ObjectBody(req), at),
			("DELETE", 0, _) => Unregister(id),
			("PUT", 1, "sessions") => ReplaceSessions(id, ObjectBody(req), at),
			("POST", 1, "events") => PollEvents(id, ObjectBody(req)),
			("POST", 1, "heartbeat") => Heartbeat(id, at),
			("POST", 2, "sessions") => UpdateSession(id, path[1], ObjectBody(req, true), at),
			("DELETE", 2, "sessions") => EndSession(id, path[1], req.Query),
			(_, 1, "sessions" or "events" or "heartbeat") => MethodNotAllowed,
			(_, 2, "sessions") => MethodNotAllowed,
			_ when path.Length == 0 => MethodNotAllowed,
			_ => Error(404, "not_found", "no such route")
		};
	}

	/// <summary>
	/// Reports protocol numbers, app version, activity names and limits; with a nonce header it
	/// adds a proof computed from the token.
	/// </summary>
	HttpResponse Info(HttpRequest req, byte[] t) {
		var fields = new Dictionary<string, object?> {
			["server"] = "veltaro", ["api"] = 1, ["apiMinor"] = 2, ["version"] = AppVersion,
			["activities"] = Activities.Select(a => (object?)ActivityName(a)).ToList(),
			["limits"] = new Dictionary<string, object?> {
				["maxBodyBytes"] = MaxBodyBytes, ["maxSessionsPerAdapter"] = MaxSessionsPerAdapter,
				["maxAdapters"] = MaxLiveAdapters, ["requestsPerSecond"] = (int)PerAdapterRate,
				["burst"] = PerAdapterBurst, ["maxEvents"] = MaxEvents,
				["maxRequestIDs"] = MaxRequestIDs, ["maxLongPolls"] = MaxLongPolls
			}
		};
		if (req.Headers.TryGetValue("x-veltaro-nonce", out var nonce)) {
			var length = System.Text.Encoding.UTF8.GetByteCount(nonce);
			// The characters are all ASCII once the check passes, so the byte count equals the
			// character count.
			if (length < 16 || length > 64 || !nonce.All(c => c < 128 && IsHex((byte)c))) throw new AdapterFailure(400, "bad_request", "X-Veltaro-Nonce must be 16 to 64 hex characters", "X-Veltaro-Nonce");
			fields["proof"] = Proof(t, nonce);
		}
		return Json(200, fields);
	}
	/// <summary>
	/// HMAC-SHA256 keyed with the token over the UTF-8 nonce, as lowercase hex, so a client holding
	/// the token can verify the server holds it without the token being sent back.
	/// </summary>
	public static string Proof(byte[] token, string nonce) => Convert.ToHexString(HMACSHA256.HashData(token, System.Text.Encoding.UTF8.GetBytes(nonce))).ToLowerInvariant();

	/// <summary>
	/// Re-registering a live adapter skips the live-adapter limit and answers 200 instead of 201;
	/// the bucket and the event channel carry over, so re-registering neither refills limits nor
	/// changes the adapter token.
	/// </summary>
	HttpResponse Register(AgentKind id, IReadOnlyDictionary<string, JsonValue> body, DateTimeOffset at) {
		var registration = Registration.Parse(body, id);
		var wasRegistered = adapters.TryGetValue(id, out var previous) && previous.Registered;
		if (!wasRegistered && adapters.Values.Count(a => a.Registered) >= MaxLiveAdapters) throw new AdapterFailure(422, "limit_exceeded", $"at most {MaxLiveAdapters} adapters can be registered");
		var palette = registration.Descriptor.Palette;
		// A picker hue replaces the requested base hue and drops any per-state colours.
		if (hues.TryGetValue(id, out var pickerHue)) palette = palette with { BaseHue = pickerHue, States = null };
		var warnings = registration.Warnings.Concat([.. palette.HueNotes()]).ToList();
		var bucket = previous?.Bucket ?? new TokenBucket(PerAdapterRate, PerAdapterBurst);
		// A first registration had no bucket to charge in AdapterRoute, so its request takes one
		// token here.
		if (previous == null) bucket.Take(at);
		var fingerprint = RegistrationFingerprint.Make(registration.Descriptor, registration.UrlSchemes, registration.Icon);
		// An allowed adapter without a recorded approval adopts the fingerprint of its first
		// registration.
		if (allowed.Contains(id) && !approved.ContainsKey(id)) approved[id] = fingerprint;
		var wantsChannel = (registration.Descriptor.Capabilities & (AgentCapabilities.TapEvents | AgentCapabilities.KeypadApprovals | AgentCapabilities.KeypadQuestions)) != 0;
		// After EndRegistration the channel is null, so the next registration gets a new channel
		// with a new token and an empty request-id history.
		var channel = previous?.Channel ?? (wantsChannel ? new AdapterEventChannel() : null);
		// Compared against the previous entry even when it was no longer registered, so any
		// descriptor change clears queued events and requests.
		if (previous != null && previous.Fingerprint != fingerprint) {
			channel?.Events.Clear();
			// A changed descriptor ends every old pending-request popup. The next server
			// snapshot may present the request again under the new approved fingerprint.
			foreach (var key in sessions.Keys.Where(key => key.Agent == id)) sessions[key].Request = null;
			if (polls.Remove(id, out var pending)) { pending.Timer?.Dispose(); pending.Reply(Error(409, "registration_changed", "registration changed; reconcile pending UI requests")); }
		}
		adapters[id] = new Adapter {
			Descriptor = registration.Descriptor, UrlSchemes = registration.UrlSchemes, Warnings = warnings,
			Registered = true, LastSeenAt = at, Bucket = bucket, Fingerprint = fingerprint, Channel = channel, Icon = registration.Icon
		};
		ForgetOldAdapters(); PushIfChanged();
		var paletteOut = new Dictionary<string, object?> { ["baseHue"] = palette.BaseHue, ["chroma"] = palette.Chroma, ["lightness"] = palette.Lightness };
		if (palette.AttentionHue is { } ah) paletteOut["attentionHue"] = ah;
		// State colours are written as "#" plus six lowercase hex digits, so 0xFF8800 becomes
		// "#ff8800".
		if (palette.States is { Count: > 0 } states) paletteOut["states"] = states.ToDictionary(kv => ActivityName(kv.Key), kv => (object?)("#" + kv.Value.ToString("x6", System.Globalization.CultureInfo.InvariantCulture)));
		var outFields = new Dictionary<string, object?> {
			["adapter"] = new Dictionary<string, object?> { ["id"] = id.RawValue, ["palette"] = paletteOut, ["resolvedBaseHue"] = palette.ResolvedBaseHue },
			["enabled"] = IsVisible(id),
			["keypadDecisions"] = true
		};
		// Per-registration event-channel credential: returned in the registration response;
		// while the registration is live every route under the adapter must present it
		// beside the global Bearer token.
		if (channel != null) outFields["adapterToken"] = channel.Token;
		// A denied adapter reports disabled_by_user; any other hidden one reports awaiting_user.
		if (!IsVisible(id)) outFields["reason"] = denied.Contains(id) ? "disabled_by_user" : "awaiting_user";
		if (warnings.Count > 0) outFields["warnings"] = warnings.Select(w => (object)w).ToList();
		return Json(wasRegistered ? 200 : 201, outFields);
	}
	/// Ends a live registration; an adapter that is not registered gets 404.
	HttpResponse Unregister(AgentKind id) { RequireRegistered(id); EndRegistration(id); PushIfChanged(); return new(204); }

	/// <summary>
	/// Answers a parked poll with 404, drops the channel, keeps the adapter remembered as
	/// unregistered, and removes all its sessions.
	/// </summary>
	void EndRegistration(AgentKind id) {
		if (polls.Remove(id, out var poll)) { poll.Timer?.Dispose(); poll.Reply(Error(404, "adapter_not_registered", "registration ended")); }
		if (adapters.TryGetValue(id, out var adapter)) { adapter.Channel = null; adapter.Registered = false; }
		sessions = sessions.Where(kv => kv.Key.Agent != id).ToDictionary(kv => kv.Key, kv => kv.Value);
	}
	void ReapSilentRegistrations(DateTimeOffset at) {
		// With LastSeenAt at 10:00:00, a check at 10:01:00 gives exactly 60 seconds and ends the
		// registration.
		var silent = adapters.Where(kv => kv.Value.Registered && (at - kv.Value.LastSeenAt).TotalSeconds >= RegistrationReapAfter).Select(kv => kv.Key).ToList();
		if (silent.Count == 0) return;
		foreach (var id in silent) EndRegistration(id);
		PushIfChanged();
	}

	/// <summary>
	/// LastSeenAt was already refreshed in AdapterRoute; this adds a renewal of each session's Ttl
	/// window.
	/// </summary>
	HttpResponse Heartbeat(AgentKind id, DateTimeOffset at) {
		RequireRegistered(id);
		// Liveness only: a heartbeat renews every session of the adapter but never clears an unanswered popup.
		foreach (var key in sessions.Keys.Where(k => k.Agent == id)) sessions[key].RenewedAt = at;
		PushIfChanged(); return new(204);
	}

	/// <summary>
	/// The session id comes from the path and the host from the body, defaulting to "local"; the
	/// session limit applies only to new keys, and a new session needs a title and an activity.
	/// </summary>
	HttpResponse UpdateSession(AgentKind id, string uid, IReadOnlyDictionary<string, JsonValue> body, DateTimeOffset at) {
		var adapter = RequireRegistered(id);
		var sessionID = SessionIDCheck(uid, "sessionId");
		var warnings = new List<string>();
		var update = SessionUpdate.Parse(body, "", warnings, adapter.UrlSchemes, isOwnLiveProcess);
		var key = new SessionKey(update.Host ?? "local", sessionID, id);
		if (!sessions.TryGetValue(key, out var found) && sessions.Keys.Count(k => k.Agent == id) >= MaxSessionsPerAdapter) throw new AdapterFailure(422, "limit_exceeded", $"at most {MaxSessionsPerAdapter} sessions per adapter");
		Stored existing = found ?? NewStored(key, update, "", at);
		// Changes go onto a copy with a cloned request and are stored only at the end, so a
		// failure in Apply or ApplyRequest leaves the stored session as it was.
		var stored = new Stored { Session = existing.Session, Ttl = existing.Ttl, RenewedAt = existing.RenewedAt, Request = existing.Request?.Clone() };
		update.Apply(stored, at);
		var channel = adapter.Channel;
		ApplyRequest(update.RequestPresent, update.Request, stored, channel, adapter.Descriptor.Capabilities, at);
		sessions[key] = stored; PruneEvents(id); PushIfChanged();
		var result = new Dictionary<string, object?> { ["session"] = new Dictionary<string, object?> { ["uid"] = stored.Session.Uid, ["visible"] = IsVisible(id) } };
		if (warnings.Count > 0) result["warnings"] = warnings.Select(w => (object)w).ToList();
		return Json(200, result);
	}
	/// <summary>
	/// Replaces the whole session list of one adapter; every entry is built with NewStored, so each
	/// listed session must carry title and activity even when it already exists.
	/// </summary>
	HttpResponse ReplaceSessions(AgentKind id, IReadOnlyDictionary<string, JsonValue> body, DateTimeOffset at) {
		var adapter = RequireRegistered(id);
		var warnings = new List<string>(); foreach (var key in body.Keys.Where(k => k != "sessions").OrderBy(k => k, StringComparer.Ordinal)) warnings.Add("unknown field '" + key + "' ignored");
		if (body.GetValueOrDefault("sessions")?.Arr is not { } raw) throw new AdapterFailure(422, "invalid_field", "sessions: an array is required", "sessions");
		if (raw.Length > MaxSessionsPerAdapter) throw new AdapterFailure(422, "limit_exceeded", $"at most {MaxSessionsPerAdapter} sessions per adapter", "sessions");
		var next = new Dictionary<SessionKey, Stored>();
		var keys = new List<SessionKey>();
		// ApplyRequest records new request ids as it goes; this copy restores the set if any entry
		// fails, so a rejected batch uses up no ids.
		var channel = adapter.Channel; var used = channel?.UsedRequestIDs.ToHashSet();
		try {
		for (var index = 0; index < raw.Length; index++) {
			var prefix = $"sessions[{index}].";
			var fields = raw[index].Obj is { } map ? new Dictionary<string, JsonValue>(map) : null;
			if (fields is null) throw new AdapterFailure(422, "invalid_field", $"sessions[{index}]: an object is required", $"sessions[{index}]");
			// The id is taken out of the field map before parsing so SessionUpdate.Parse does not
			// see it.
			var sessionID = fields.Remove("id", out var rawID) ? rawID.Str : null;
			if (sessionID is null) throw new AdapterFailure(422, "invalid_field", prefix + "id: required", prefix + "id");
			var uid = SessionIDCheck(sessionID, prefix + "id");
			var update = SessionUpdate.Parse(fields, prefix, warnings, adapter.UrlSchemes, isOwnLiveProcess);
			var key = new SessionKey(update.Host ?? "local", uid, id);
			if (next.ContainsKey(key)) throw new AdapterFailure(422, "invalid_field", prefix + "id: listed twice", prefix + "id");
			var existing = NewStored(key, update, prefix, at);
			update.Apply(existing, at);
			// An unchanged activity keeps its original ActivitySince instead of the time of this
			// request.
			if (sessions.TryGetValue(key, out var replaced) && replaced.Session.Activity == existing.Session.Activity) existing.Session = existing.Session with { ActivitySince = replaced.Session.ActivitySince };
			existing.Request = sessions.TryGetValue(key, out var old) ? old.Request?.Clone() : null;
			// present is always true here: an entry without a request clears the one it had.
			ApplyRequest(true, update.RequestPresent ? update.Request : null, existing, channel, adapter.Descriptor.Capabilities, at);
			next[key] = existing; keys.Add(key);
		}
		} catch { if (channel != null && used != null) { channel.UsedRequestIDs.Clear(); channel.UsedRequestIDs.UnionWith(used); } throw; }
		// Whole list: sessions of this adapter that disappear are gone.
		sessions = sessions.Where(kv => kv.Key.Agent != id).Concat(next).ToDictionary(kv => kv.Key, kv => kv.Value);
		PruneEvents(id); PushIfChanged();
		var result = new Dictionary<string, object?> { ["sessions"] = keys.Select(k => (object)new Dictionary<string, object?> { ["uid"] = next[k].Session.Uid, ["visible"] = IsVisible(id) }).ToList() };
		if (warnings.Count > 0) result["warnings"] = warnings.Select(w => (object)w).ToList();
		return Json(200, result);
	}
	/// <summary>
	/// The host comes from a "host=" query pair, the last one winning, and is validated as given,
	/// without URL decoding; an unknown key answers 404.
	/// </summary>
	HttpResponse EndSession(AgentKind id, string uid, string? query) {
		RequireRegistered(id);
		var sessionID = SessionIDCheck(uid, "sessionId");
		var host = "local";
		foreach (var pair in (query ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries)) if (pair.StartsWith("host=", StringComparison.Ordinal)) host = HostCheck(JsonValue.String(pair[5..]), "host");
		if (!sessions.Remove(new SessionKey(host, sessionID, id))) throw new AdapterFailure(404, "not_found", "no such session");
		PruneEvents(id); PushIfChanged(); return new(204);
	}

	/// <summary>
	/// Throws 404 adapter_not_registered for unknown and unregistered ids alike, naming the
	/// registration route in the message.
	/// </summary>
	Adapter RequireRegistered(AgentKind id) {
		if (!adapters.TryGetValue(id, out var a) || !a.Registered) throw new AdapterFailure(404, "adapter_not_registered", "register with PUT /adapters/" + id.RawValue + " first");
		return a;
	}
	/// <summary>
	/// Visible means registered, allowed with an approval matching the current fingerprint, and not
	/// denied.
	/// </summary>
	bool IsVisible(AgentKind id) => adapters.TryGetValue(id, out var adapter) && adapter.Registered && IsAllowed(id) && !denied.Contains(id);
	bool IsAllowed(AgentKind id) => allowed.Contains(id) && adapters.TryGetValue(id, out var adapter) && approved.TryGetValue(id, out var fingerprint) && fingerprint == adapter.Fingerprint;

	/// <summary>
	/// Evicts the unregistered adapter seen longest ago until the count fits, and stops if only
	/// registered ones are left.
	/// </summary>
	void ForgetOldAdapters() {
		while (adapters.Count > MaxRememberedAdapters) {
			var candidate = adapters.Where(kv => !kv.Value.Registered).OrderBy(kv => kv.Value.LastSeenAt).Select(kv => (AgentKind?)kv.Key).FirstOrDefault();
			if (candidate is not { } id) break;
			adapters.Remove(id);
		}
	}
	/// <summary>
	/// Throws 422 unless the update carries a title and an activity; the new session starts
	/// invisible with the default Ttl, and PushIfChanged works out visibility.
	/// </summary>
	static Stored NewStored(SessionKey key, SessionUpdate update, string fieldPrefix, DateTimeOffset at) {
		if (!update.TitlePresent || update.Title == null) throw new AdapterFailure(422, "invalid_field", fieldPrefix + "title: required for a new session", fieldPrefix + "title");
		if (update.Activity is not { } activity) throw new AdapterFailure(422, "invalid_field", fieldPrefix + "activity: required for a new session", fieldPrefix + "activity");
		return new Stored { Session = new Session { Adapter = key.Agent, Host = key.Host, Id = key.Id, Title = update.Title, Activity = activity, ActivitySince = at, LiveText = true, LastEventAt = at, Visible = false }, Ttl = DefaultTTL, RenewedAt = at };
	}
	/// <summary>
	/// Reaps silent registrations, prunes every channel, removes sessions past Ttl plus
	/// RemoveAfterOffline, and rebuilds the snapshot, which also moves time-expired sessions to
	/// Offline.
	/// </summary>
	void SweepLocked() {
		var at = now(); ReapSilentRegistrations(at);
		foreach (var id in adapters.Keys.ToList()) PruneEvents(id);
		sessions = sessions.Where(kv => (at - kv.Value.RenewedAt).TotalSeconds <= kv.Value.Ttl + RemoveAfterOffline).ToDictionary(kv => kv.Key, kv => kv.Value);
		PushIfChanged();
	}
	/// <summary>
	/// LastSeenAt is cut to whole seconds, so only a new second changes the snapshot; Denied wins
	/// over Allowed; registered adapters come first, then ordinal id order.
	/// </summary>
	List<ExternalAdapterInfo> BuildAdapters() => adapters.Select(kv => new ExternalAdapterInfo { Descriptor = kv.Value.Descriptor, Access = denied.Contains(kv.Key) ? ExternalAdapterAccess.Denied : IsAllowed(kv.Key) ? ExternalAdapterAccess.Allowed : ExternalAdapterAccess.AwaitingUser, IsRegistered = kv.Value.Registered, LastSeenAt = DateTimeOffset.FromUnixTimeSeconds((long)Math.Floor(kv.Value.LastSeenAt.ToUnixTimeMilliseconds() / 1000.0)), UrlSchemes = [.. kv.Value.UrlSchemes], Warnings = [.. kv.Value.Warnings], SessionCount = sessions.Keys.Count(k => k.Agent == kv.Key), Icon = kv.Value.Icon })
		.OrderBy(a => a.IsRegistered ? 0 : 1).ThenBy(a => a.Id.RawValue, StringComparer.Ordinal).ToList();

	/// <summary>
	/// Offline state is derived here from the clock without touching the stored session, so it
	/// appears only when something calls this method, such as a request or Sweep.
	/// </summary>
	void PushIfChanged() {
		var at = now();
		var next = new Output([.. sessions.Values.Select(stored => {
			var session = stored.Session;
			// The offline time is the earlier of session expiry and adapter silence: RenewedAt
			// 10:00:00 with Ttl 120 gives 10:02:00, LastSeenAt 10:00:30 gives 10:00:45, so at
			// 10:00:50 the session shows Offline since 10:00:45.
			var dwellEnd = stored.RenewedAt.AddSeconds(stored.Ttl);
			if (adapters.TryGetValue(session.Adapter, out var adapter)) { var adapterEnd = adapter.LastSeenAt.AddSeconds(SilentOfflineAfter); if (adapterEnd < dwellEnd) dwellEnd = adapterEnd; }
			if (at > dwellEnd && session.Activity != SessionActivity.Offline) session = session with { Activity = SessionActivity.Offline, ActivitySince = dwellEnd };
			session = session with { Visible = IsVisible(session.Adapter), PendingApproval = null, PendingQuestion = null };
			// A request is shown only while undecided, unexpired, visible and online; an approval
			// needs WaitingPermission and a keypad-enabled adapter.
			if (stored.Request is { } request && !request.Decided && session.Visible && session.Activity != SessionActivity.Offline && at <= request.Expiry) {
				if (request.Content is AdapterRequest.RequestContent.Approval) { if (session.Activity == SessionActivity.WaitingPermission && approveAgents.Contains(session.Adapter)) session = session with { PendingApproval = new PendingApprovalInfo { RequestID = request.CorrelationID, ToolName = ((AdapterRequest.RequestContent.Approval)request.Content).Tool, CommandSummary = ((AdapterRequest.RequestContent.Approval)request.Content).Summary, RequestedAt = request.RequestedAt, MaxAgeSeconds = request.MaxAge } }; }
				else if (request.Content is AdapterRequest.RequestContent.Question question && session.Activity == SessionActivity.WaitingQuestion) { var deliver = approveAgents.Contains(session.Adapter); session = session with { PendingQuestion = new PendingQuestionInfo { RequestID = deliver ? request.CorrelationID : null, Digest = deliver ? request.Digest : null, Questions = question.Specs, RequestedAt = request.RequestedAt, MaxAgeSeconds = request.MaxAge } }; }
			}
			return session; }).OrderBy(s => s.Uid, StringComparer.Ordinal)], BuildAdapters());
		// Uses Output's sequence equality, so only a real change publishes a new snapshot and sets
		// dirty.
		if (next.Equals(lastOutput)) return;
		lastOutput = next; latest = next;
		dirty = true;
	}
	/// <summary>
	/// Requests of adapters taken off the keypad list are marked decided, so adding the adapter
	/// back later does not revive them.
	/// </summary>
	public void SetApproveFromKeypad(IEnumerable<AgentKind> agents) => Locked(() => {
		var value = agents.ToHashSet(); var revoked = approveAgents.Except(value).ToHashSet(); approveAgents = value;
		foreach (var stored in sessions.Where(kv => revoked.Contains(kv.Key.Agent))) if (stored.Value.Request is { } request) request.Decided = true; RevokeHiddenEvents(); PushIfChanged();
	});
	/// <summary>
	/// Returns false only when a visible, online session's adapter with tap events declares
	/// TapEventOnly; every other case returns true.
	/// </summary>
	public bool Tap(string uid) => Locked(() => {
		var found = sessions.FirstOrDefault(kv => kv.Value.Session.Uid == uid);
		if (found.Value == null || !IsVisible(found.Key.Agent) || !SessionOnline(found.Value, now()) || !adapters.TryGetValue(found.Key.Agent, out var adapter) || (adapter.Descriptor.Capabilities & AgentCapabilities.TapEvents) == 0) return true;
		if (adapter.Channel is { } channel) {
			// Taps are limited by the channel's own bucket, not the global one;
			// a clipped tap is dropped silently.
		if (channel.Taps.Take(now()) == null) Enqueue(found.Key, "tap");
		}
		return (adapter.Descriptor.Capabilities & AgentCapabilities.TapEventOnly) == 0;
	});
	/// <summary>
	/// Checks in order: undecided approval in WaitingPermission, visible and keypad-enabled,
	/// unexpired, online, queue accepted; only a delivered decision marks the request decided.
	/// </summary>
	public ApprovalDecisionOutcome Decide(string requestID, bool allow) => Locked(() => {
		var found = sessions.FirstOrDefault(kv => kv.Value.Request?.CorrelationID == requestID);
		if (found.Value is not { Request: { Content: AdapterRequest.RequestContent.Approval, Decided: false } request } || found.Value.Session.Activity != SessionActivity.WaitingPermission) return ApprovalDecisionOutcome.UnknownRequest;
		if (!IsVisible(found.Key.Agent) || !approveAgents.Contains(found.Key.Agent)) return ApprovalDecisionOutcome.Disabled;
		if (now() > request.Expiry) return ApprovalDecisionOutcome.Expired;
		if (!SessionOnline(found.Value, now())) return ApprovalDecisionOutcome.UnknownRequest;
		if (!Enqueue(found.Key, "approval", request, allow ? "allow" : "deny")) return ApprovalDecisionOutcome.UnknownRequest;
		request.Decided = true; PushIfChanged(); return ApprovalDecisionOutcome.Delivered;
	});
	/// <summary>
	/// Like Decide, then also requires the digest shown in the snapshot (Stale otherwise) and picks
	/// that fit the question specs; each question's picks are sent sorted ascending.
	/// </summary>
	public QuestionAnswerOutcome AnswerQuestion(string requestID, string digest, IReadOnlyList<IReadOnlyList<int>> picks) => Locked(() => {
		var found = sessions.FirstOrDefault(kv => kv.Value.Request?.CorrelationID == requestID); if (found.Value is not { Request: { Content: AdapterRequest.RequestContent.Question question, Decided: false } request, Session.Activity: SessionActivity.WaitingQuestion } stored) return QuestionAnswerOutcome.UnknownRequest;
		if (!IsVisible(found.Key.Agent) || !approveAgents.Contains(found.Key.Agent)) return QuestionAnswerOutcome.Disabled; if (now() > request.Expiry) return QuestionAnswerOutcome.Expired; if (!SessionOnline(stored, now())) return QuestionAnswerOutcome.UnknownRequest; if (request.Digest != digest) return QuestionAnswerOutcome.Stale; if (!DecisionServer.PicksFit(picks, question.Specs)) return QuestionAnswerOutcome.Invalid;
		if (!Enqueue(found.Key, "question", request, picks: picks.Select(p => (IReadOnlyList<int>)p.OrderBy(i => i).ToList()).ToList())) return QuestionAnswerOutcome.UnknownRequest; request.Decided = true; PushIfChanged(); return QuestionAnswerOutcome.Delivered;
	});
	/// <summary>
	/// Online needs a registered adapter, a non-Offline activity, an unexpired Ttl and an adapter
	/// heard from within SilentOfflineAfter.
	/// </summary>
	bool SessionOnline(Stored stored, DateTimeOffset at) => adapters.TryGetValue(stored.Session.Adapter, out var adapter) && adapter.Registered && stored.Session.Activity != SessionActivity.Offline && (at - stored.RenewedAt).TotalSeconds <= stored.Ttl && (at - adapter.LastSeenAt).TotalSeconds <= SilentOfflineAfter;
	/// <summary>
	/// When present is false the stored request is left alone; present with null clears it; a new
	/// request needs the matching capability, a channel and the matching waiting activity.
	/// </summary>
	void ApplyRequest(bool present, AdapterRequest? update, Stored stored, AdapterEventChannel? channel, AgentCapabilities capabilities, DateTimeOffset at) {
		if (present) {
			if (update != null) {
				var waitingActivity = update.Content is AdapterRequest.RequestContent.Approval ? SessionActivity.WaitingPermission : SessionActivity.WaitingQuestion;
				var requiredCapability = update.Content is AdapterRequest.RequestContent.Approval ? AgentCapabilities.KeypadApprovals : AgentCapabilities.KeypadQuestions;
				if ((capabilities & requiredCapability) == 0 || channel == null || stored.Session.Activity != waitingActivity) throw new AdapterFailure(422, "invalid_field", "pending request requires capability and matching waiting activity");
				// Resending the same id must repeat the same content and keeps the existing
				// object, so RequestedAt and Decided survive.
				if (stored.Request is { } existing && existing.Id == update.Id) { if (!existing.Content.Equals(update.Content)) throw new AdapterFailure(409, "stale_request", "request content changed; use a fresh id"); update = existing; }
				else { if (channel.UsedRequestIDs.Contains(update.Id)) throw new AdapterFailure(409, "stale_request", "request id was already used; use a fresh id"); if (channel.UsedRequestIDs.Count >= MaxRequestIDs) throw new AdapterFailure(422, "limit_exceeded", "registration request id limit reached"); channel.UsedRequestIDs.Add(update.Id); update.RequestedAt = at; }
				stored.Request = update;
			} else stored.Request = null;
		}
		// Drops a request whose kind no longer fits the activity, e.g. an approval once the
		// session has moved on from WaitingPermission.
		if (stored.Request is { } current && ((current.Content is AdapterRequest.RequestContent.Approval && stored.Session.Activity != SessionActivity.WaitingPermission) || (current.Content is AdapterRequest.RequestContent.Question && stored.Session.Activity != SessionActivity.WaitingQuestion))) stored.Request = null;
	}
	/// <summary>
	/// Prunes first so stale events do not count against MaxEvents; each event gets the next
	/// sequence number, and a parked poll is answered at once.
	/// </summary>
	bool Enqueue(SessionKey key, string type, AdapterRequest? request = null, string? decision = null, IReadOnlyList<IReadOnlyList<int>>? picks = null) {
		PruneEvents(key.Agent);
		if (!adapters.TryGetValue(key.Agent, out var adapter) || adapter.Channel is not { } channel || channel.Events.Count >= MaxEvents) return false;
		channel.Sequence++;
		channel.Events.Add(new AdapterEvent { Sequence = channel.Sequence, Type = type, SessionID = key.Id, Host = key.Host, RequestID = request?.Id, Decision = decision, Picks = picks, ExpiresAt = request?.Expiry });
		FinishPoll(key.Agent);
		return true;
	}
	/// <summary>
	/// Requires a live channel and event capabilities and allows one outstanding poll per adapter;
	/// acknowledged events are removed before the reply is built.
	/// </summary>
	HttpResponse PollEvents(AgentKind id, IReadOnlyDictionary<string, JsonValue> body) {
		var adapter = RequireRegistered(id);
		if (adapter.Channel is not { } channel || (adapter.Descriptor.Capabilities & (AgentCapabilities.TapEvents | AgentCapabilities.KeypadApprovals | AgentCapabilities.KeypadQuestions)) == 0) throw new AdapterFailure(409, "events_not_supported", "declare event capabilities first");
		if (polls.ContainsKey(id)) throw new AdapterFailure(409, "poll_pending", "only one outstanding event poll per adapter");
		// after defaults to 0 and ack to the current acknowledged value.
		var after = AdapterFields.Integer(body.GetValueOrDefault("after"), "after", 0, 9007199254740991) ?? 0;
		var ack = AdapterFields.Integer(body.GetValueOrDefault("ack"), "ack", 0, 9007199254740991) ?? channel.Acknowledged;
	// Validated only so a bad waitSeconds fails here with 422; TryLongPoll reads it again.
	AdapterFields.Integer(body.GetValueOrDefault("waitSeconds"), "waitSeconds", 0, 2);
		// Requires Acknowledged ≤ ack ≤ after ≤ Delivered: with Acknowledged 3 and Delivered 7,
		// after 7 with ack 5 passes, while after 8 answers 409.
		if (ack < channel.Acknowledged || ack > after || after > channel.Delivered || after < channel.Acknowledged) throw new AdapterFailure(409, "invalid_cursor", "cursor must follow acknowledged/delivered sequences");
		channel.Acknowledged = (int)ack; channel.Events.RemoveAll(e => e.Sequence <= ack); PruneEvents(id);
		return EventResponse(id, (int)after);
	}
	/// <summary>
	/// A poll already removed by its timer or an earlier event is ignored.
	/// </summary>
	void FinishPoll(AgentKind id) {
		if (!polls.Remove(id, out var poll)) return;
		poll.Timer?.Dispose();
		poll.Reply(EventResponse(id, poll.After));
	}
	/// <summary>
	/// Returns events after the cursor and raises Delivered to the highest sequence sent, never
	/// lowering it; lastSequence and acknowledged let the client plan its next cursor.
	/// </summary>
	HttpResponse EventResponse(AgentKind id, int after) {
		PruneEvents(id);
		if (!adapters.TryGetValue(id, out var adapter) || adapter.Channel is not { } channel) return Error(404, "adapter_not_registered", "registration ended");
		var events = channel.Events.Where(e => e.Sequence > after).ToList();
		channel.Delivered = Math.Max(channel.Delivered, events.LastOrDefault()?.Sequence ?? 0);
		return Json(200, new Dictionary<string, object?> { ["events"] = events.Select(e => e.Json()).ToList(), ["lastSequence"] = channel.Sequence, ["acknowledged"] = channel.Acknowledged });
	}
	/// <summary>
	/// Drops every event of a hidden adapter or of a missing or offline session; taps are kept
	/// otherwise, while request events also need keypad rights, the session's current request id
	/// and an unexpired request.
	/// </summary>
	void PruneEvents(AgentKind id) {
		var at = now();
		if (!adapters.TryGetValue(id, out var adapter) || adapter.Channel is not { } channel) return;
		channel.Events.RemoveAll(evt => {
			if (!IsVisible(id) || !sessions.TryGetValue(new SessionKey(evt.Host, evt.SessionID, id), out var stored) || !SessionOnline(stored, at)) return true;
			if (evt.Type == "tap") return false;
			return !approveAgents.Contains(id) || stored.Request?.Id != evt.RequestID || evt.ExpiresAt is not { } expires || at > expires;
		});
	}
	/// <summary>
	/// Marks the requests of every hidden adapter decided, then prunes all channels.
	/// </summary>
	void RevokeHiddenEvents() { foreach (var stored in sessions.Where(kv => !IsVisible(kv.Key.Agent)).Select(kv => kv.Value)) if (stored.Request != null) stored.Request.Decided = true; foreach (var id in adapters.Keys.ToList()) PruneEvents(id); }
	/// <summary>
	/// Throws 400 unless the body parses as a JSON object; with emptyIsObject an empty body reads
	/// as an empty object.
	/// </summary>
	IReadOnlyDictionary<string, JsonValue> ObjectBody(HttpRequest req, bool emptyIsObject = false) {
		if (req.Body.Length == 0 && emptyIsObject) return new Dictionary<string, JsonValue>();
		if (JsonValue.TryParse(req.Body, out var v) && v?.Obj is { } m) return m;
		throw new AdapterFailure(400, "bad_request", "the body must be a JSON object");
	}

	/// Adapter ids are client-supplied. Veltaro's own reverse-DNS namespace is owner-reserved.
	static AgentKind AdapterID(string raw) {
		// Ids without a dot, and the com.veltaro namespace, are refused with 409 before the
		// format check.
		if (!raw.Contains('.') || raw.StartsWith("com.veltaro.", StringComparison.Ordinal) || raw == "com.veltaro")
			throw new AdapterFailure(409, "reserved_id", "'" + Clip(raw) + "' is reserved for Veltaro's own adapters", "adapterId");
		// The format check runs only after the reserved-namespace check, so a dotless id gets 409
		// rather than 422.
		if (!AgentKind.IsValidExternalID(raw)) throw new AdapterFailure(422, "invalid_field", "adapterId: lowercase reverse-DNS, at least one dot, 3 to 64 bytes", "adapterId");
		return new AgentKind(raw);
	}
	/// <summary>
	/// Only ASCII letters, digits and . _ : - pass, so the byte count equals the character count;
	/// "s1:task_2" passes, an empty string does not.
	/// </summary>
	public static string SessionIDCheck(string raw, string field) {
		var n = System.Text.Encoding.UTF8.GetByteCount(raw);
		if (n < 1 || n > 128 || !raw.All(c => c < 128 && (IsAlnum((byte)c) || c is '-' or '.' or ':' or '_'))) throw new AdapterFailure(422, "invalid_field", field + ": 1 to 128 of A-Z a-z 0-9 . _ : -", field);
		return raw;
	}
	/// <summary>
	/// Same rule as session ids but without colons and with at most 64 bytes; a non-string value
	/// also fails.
	/// </summary>
	public static string HostCheck(JsonValue v, string field) {
		if (v.Str is not { } s || System.Text.Encoding.UTF8.GetByteCount(s) is < 1 or > 64 || !s.All(c => c < 128 && (IsAlnum((byte)c) || c is '-' or '.' or '_'))) throw new AdapterFailure(422, "invalid_field", field + ": 1 to 64 of A-Z a-z 0-9 . _ -", field);
		return s;
	}
	/// <summary>
	/// ASCII digits, uppercase and lowercase letters.
	/// </summary>
	public static bool IsAlnum(byte b) => b is >= 48 and <= 57 or >= 65 and <= 90 or >= 97 and <= 122;
	public static bool IsHex(byte b) => b is >= 48 and <= 57 or >= 65 and <= 70 or >= 97 and <= 102;
	/// <summary>
	/// Keeps at most the first 64 UTF-16 characters of an echoed value.
	/// </summary>
	public static string Clip(string s) => s.Length > 64 ? s[..64] : s;

	/// True only for a live process owned by the current user: liveness via `GetExitCodeProcess`
	/// returning 259 (STILL_ACTIVE), ownership via its token's user SID. Any failure gives false.
	[DllImport("kernel32.dll", SetLastError = true)] static extern nint OpenProcess(uint access, bool inherit, int pid);
	[DllImport("kernel32.dll", SetLastError = true)] static extern bool GetExitCodeProcess(nint process, out uint code);
	[DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(nint handle);
	[DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(nint process, uint access, out nint token);
	[DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(nint token, int cls, nint info, int length, out int returned);
	/// <summary>
	/// Non-Windows systems and non-positive pids give false; a failed open of the process or its
	/// token gives false, and handles are closed in reverse order of opening.
	/// </summary>
	public static bool IsOwnLiveProcess(int pid) {
		if (pid <= 0 || !OperatingSystem.IsWindows()) return false;
		var process = OpenProcess(0x1000 /*QUERY_LIMITED_INFORMATION*/, false, pid);
		if (process == 0) return false;
		try {
			if (!GetExitCodeProcess(process, out var code) || code != 259 /*STILL_ACTIVE*/) return false;
			if (!OpenProcessToken(process, 0x8 /*TOKEN_QUERY*/, out var token)) return false;
			try {
				// The first call with an empty buffer only asks for the size; a size of zero or
				// less gives false.
				GetTokenInformation(token, 1 /*TOKEN_USER*/, 0, 0, out var need); if (need <= 0) return false;
				var buffer = Marshal.AllocHGlobal(need);
				try {
					if (!GetTokenInformation(token, 1, buffer, need, out _)) return false;
					// A TOKEN_USER buffer starts with a pointer to the user SID, which is read and
					// compared with the current user's SID.
					return new SecurityIdentifier(Marshal.ReadIntPtr(buffer)) == WindowsIdentity.GetCurrent().User;
				} finally { Marshal.FreeHGlobal(buffer); }
			} finally { CloseHandle(token); }
		} finally { CloseHandle(process); }
	}

	/// <summary>
	/// Every value not listed, Offline included, is named "offline".
	/// </summary>
	public static string ActivityName(SessionActivity a) => a switch { SessionActivity.Empty => "empty", SessionActivity.Starting => "starting", SessionActivity.Idle => "idle", SessionActivity.Thinking => "thinking", SessionActivity.Tool => "tool", SessionActivity.Streaming => "streaming", SessionActivity.WaitingPermission => "waitingPermission", SessionActivity.WaitingQuestion => "waitingQuestion", SessionActivity.Done => "done", SessionActivity.Error => "error", SessionActivity.Compacting => "compacting", _ => "offline" };
	/// <summary>
	/// Linear search through the enum values; an unknown name gives null.
	/// </summary>
	public static SessionActivity? ActivityFromName(string raw) => Enum.GetValues<SessionActivity>().Select(a => (SessionActivity?)a).FirstOrDefault(a => ActivityName(a!.Value) == raw);
	/// <summary>
	/// Compared by ordinal, so only the exact lowercase spelling matches.
	/// </summary>
	public static readonly HashSet<string> RefusedSchemes = new(StringComparer.Ordinal) { "file", "javascript", "data", "veltaro", "x-apple.systempreferences", "ms-settings", "ms-msdt", "search-ms", "ms-appinstaller" };
	/// <summary>
	/// Excludes the enum value 0; Info publishes the rest as the accepted activity names.
	/// </summary>
	public static readonly SessionActivity[] Activities = Enum.GetValues<SessionActivity>().Where(a => a != 0).ToArray();
	public static readonly HttpResponse Busy = Error(503, "limit_exceeded", "too many adapter requests waiting", retryAfter: 1);
	/// <summary>
	/// Major.Minor.Build of the assembly version, or "dev" when it has none.
	/// </summary>
	public static readonly string AppVersion = typeof(ExternalAdapterSource).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{v.Build}" : "dev";
	public static readonly HttpResponse MethodNotAllowed = Error(405, "bad_request", "method not allowed on this path");
	/// <summary>
	/// Wraps code, message and optional field in an "error" object and carries the retry seconds on
	/// the response.
	/// </summary>
	public static HttpResponse Error(int status, string code, string message, string? field = null, int? retryAfter = null) {
		var inner = new Dictionary<string, object?> { ["code"] = code, ["message"] = message };
		if (field != null) inner["field"] = field;
		return Json(status, new Dictionary<string, object?> { ["error"] = inner }) with { RetryAfter = retryAfter };
	}
	public static HttpResponse Json(int status, Dictionary<string, object?> obj) => new(status, AdapterJson.Write(obj));
	/// <summary>
	/// Snapshot record; its generated value equality is what lets Output detect changes.
	/// </summary>
	public sealed record Session {
		public required AgentKind Adapter { get; init; } public required string Host { get; init; } public required string Id { get; init; }
		/// <summary>
		/// Joins adapter id, host and session id, e.g. "com.example.agent/local/s1".
		/// </summary>
		public string Uid => Adapter.RawValue + "/" + Host + "/" + Id;
		public required string Title { get; init; } public string? Cwd { get; init; } public string? Project { get; init; } public string? Model { get; init; }
		public SessionActivity Activity { get; init; } public DateTimeOffset ActivitySince { get; init; } public string? ToolLabel { get; init; } public ToolKind? ToolKind { get; init; }
		public string? StatusDetail { get; init; } public string? MessageText { get; init; } public string? MessageID { get; init; } public int SubagentCount { get; init; }
		public int? Pid { get; init; } public Uri? OpenURL { get; init; } public bool IsBackground { get; init; } public bool LiveText { get; init; } = true;
		public DateTimeOffset LastEventAt { get; init; } public bool Visible { get; init; }
		public PendingApprovalInfo? PendingApproval { get; init; } public PendingQuestionInfo? PendingQuestion { get; init; }
	}
	public sealed record Output(IReadOnlyList<Session> Sessions, IReadOnlyList<ExternalAdapterInfo> Adapters) {
		public static readonly Output Empty = new([], []);
		/// <summary>
		/// Equal sequences have equal counts, so hashing by counts alone agrees with this equality.
		/// </summary>
		public bool Equals(Output? o) => o != null && Sessions.SequenceEqual(o.Sessions) && Adapters.SequenceEqual(o.Adapters);
		public override int GetHashCode() => HashCode.Combine(Sessions.Count, Adapters.Count);
	}
	/// <summary>
	/// Mutable per-adapter state; Registered and Channel are reset by EndRegistration while the
	/// entry stays remembered.
	/// </summary>
	sealed class Adapter {
		public required AgentDescriptor Descriptor; public required List<string> UrlSchemes; public required List<string> Warnings;
		public bool Registered; public DateTimeOffset LastSeenAt; public TokenBucket Bucket;
		public required string Fingerprint; public AdapterIconSpec? Icon; public AdapterEventChannel? Channel;
	}
	/// <summary>
	/// Session is replaced through with-expressions; Request is mutated in place when marked
	/// decided.
	/// </summary>
	internal sealed class Stored { public required Session Session; public double Ttl; public DateTimeOffset RenewedAt; public AdapterRequest? Request; }
	/// <summary>
	/// Id is the generation that keeps a stale timer from finishing a newer poll; After is the
	/// cursor the eventual reply uses.
	/// </summary>
	sealed class Poll {
		public required Guid Id;
		public required int After;
		public required Action<HttpResponse> Reply;
		public System.Threading.Timer? Timer;
	}
}
