/*
 * Coordinates remote approval of held requests over a relay. When a request is held and the user
 * is judged away, it seals a `req` envelope for each active route whose phone is not connected
 * locally, records each accepted push with its retained ephemeral key, and extends the hold. The
 * tracked-request map, collapse tokens, applied nonces, audit history and config all sit behind
 * one lock, while sealing, transport sends and hold-delegate calls run outside it. A request
 * leaves tracking when it is answered, released, cancelled on return to the keyboard or disabled;
 * its ephemerals are erased and the other pushed phones are sent sealed `cancel` envelopes. The
 * sleep assertion is resynced whenever requests are removed or pushes complete.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Veltaro.PhonePad.Relay;

// Away/remote-approval orchestrator.
//
// A held request → HandleRequestHeldAsync → for each active EnrolledRelayRoute:
// guard enabled/subscribed/agent/away → seal a push (`req`, approval or
// question render) → relay-accept (bounded retries) → hold extension.
// An answer from one phone sends `cancel` to the other pushed phones; user
// return, disabling or releasing a request cancels every outstanding push.
//
// Sealing goes through RelayEnvelopeCipher and delivery through the
// IAwayRelayTransport seam.
public sealed class AwayEngine
{
    public RelayDeviceKeys DeviceKeys { get; }
    public RelayRouteStore RouteStore { get; }
    /// <summary>
    /// Created by the engine itself rather than injected; the disable path revokes every grant in
    /// it and the session-ended handler revokes one session's grants.
    /// </summary>
    public AwaySessionGrantStore GrantStore { get; } = new();
    public RelayCounterStore CounterStore { get; }
    public AwayPresenceMonitor Presence { get; }
    public IAwayRelayTransport Transport { get; }

    /// in-pipe hold ↕ remote approval. May be null (engine still runs, just
    /// without hold extension/early release).
    public IAwayHoldDelegate? HoldDelegate { get; set; }

    public IAwaySleepAsserting? SleepAssertion { get; }

    /// <summary>
    /// Invoked after the audit lock is released, so a handler may read AuditHistory without
    /// deadlocking on the gate.
    /// </summary>
    public System.Action<AwayAuditEvent>? OnAuditEvent { get; set; }

    /// <summary>
    /// Replaced wholesale, never mutated in place; readers take a clone under the gate so a
    /// concurrent UpdateConfig cannot change values mid-operation.
    /// </summary>
    private AwayEngineConfig config;
    private readonly System.Func<System.Collections.Generic.IReadOnlySet<string>> connectedPhoneIdsProvider;
    private readonly System.Func<System.DateTimeOffset> now;
    /// <summary>
    /// Guards config, tracked, collapseTokens, appliedNonces and auditHistory; no await or external
    /// callback runs while it is held.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Keyed by RequestID; an entry exists from the moment a request is accepted for away handling
    /// until it is consumed, released or cleared.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, TrackedRequest> tracked =
        new(System.StringComparer.Ordinal);

    // Per (routeId, sessionUid) collapse token, stable across pushes within
    // the same session.
    private readonly System.Collections.Generic.Dictionary<string, byte[]> collapseTokens =
        new(System.StringComparer.Ordinal);

    /// <summary>
    /// Nonces already applied, consulted through HasAppliedNonce so an inbound message is not acted
    /// on twice.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> appliedNonces = new(System.StringComparer.Ordinal);
    private readonly System.Collections.Generic.List<AwayAuditEvent> auditHistory = new();

    public AwayEngine(
        AwayEngineConfig config,
        RelayDeviceKeys deviceKeys,
        RelayRouteStore routeStore,
        RelayCounterStore counterStore,
        AwayPresenceMonitor presence,
        IAwayRelayTransport transport,
        IAwayHoldDelegate? holdDelegate = null,
        IAwaySleepAsserting? sleepAssertion = null,
        System.Func<System.Collections.Generic.IReadOnlySet<string>>? connectedPhoneIds = null,
        System.Func<System.DateTimeOffset>? now = null)
    {
        // Stores a private copy so later changes to the caller's config object have no effect
        // until UpdateConfig is called.
        this.config = config.Clone();
        DeviceKeys = deviceKeys;
        RouteStore = routeStore;
        CounterStore = counterStore;
        Presence = presence;
        Transport = transport;
        HoldDelegate = holdDelegate;
        SleepAssertion = sleepAssertion;
        // With the default provider no phone counts as connected, so every active route is treated
        // as remote and gets a push.
        this.connectedPhoneIdsProvider = connectedPhoneIds
            ?? (() => new System.Collections.Generic.HashSet<string>());
        this.now = now ?? (() => System.DateTimeOffset.UtcNow);
    }

    public AwayEngineConfig Config { get { lock (gate) return config.Clone(); } }

    public void UpdateConfig(AwayEngineConfig next)
    {
        lock (gate) config = next.Clone();
    }

    public System.Collections.Generic.IReadOnlyList<AwayAuditEvent> AuditHistory
    {
        // Returns a snapshot list so callers can enumerate it while new events are appended.
        get { lock (gate) return new System.Collections.Generic.List<AwayAuditEvent>(auditHistory); }
    }

    public AwayAuditEvent? LastAuditEvent
    {
        get { lock (gate) return auditHistory.Count == 0 ? null : auditHistory[^1]; }
    }

    // MARK: - Lifecycle / grants

    public void HandleSessionEnded(string sessionUid) => GrantStore.RevokeSession(sessionUid);

    /// <summary>
    /// Detaches one route from every tracked request without untracking the requests themselves, so
    /// holds and other routes' pushes stay in place.
    /// </summary>
    public async Task CancelRouteAsync(byte[] routeId, AwayReleaseReason reason = AwayReleaseReason.AwayDisabled)
    {
        var routeKey = RelayCoding.Base64UrlEncode(routeId);
        // Looked up before touching state; if the route is no longer authorized the pushed states
        // are still removed and erased, but no cancel can be sealed for it.
        var route = RouteStore.AuthorizedRouteForRouteId(routeId);
        var removed = new List<(AwayHeldRequest Request, PushedRouteState State, DateTimeOffset Deadline)>();
        lock (gate)
        {
            foreach (var t in tracked.Values)
            {
                if (t.PushedRoutes.Remove(routeKey, out var state))
                {
                    state.Ephemeral.Erase();
                    // The deadline is captured inside the lock so the cancel's expiry matches the
                    // request's extended deadline at removal time.
                    removed.Add((t.Request, state, t.ExtendedDeadline));
                }
            }
        }

        if (route == null) return;
        foreach (var r in removed)
            await SealAndSendCancelAsync(r.Request.RequestID, r.Request.SessionUID, route,
                r.State.Ca, reason, r.Deadline).ConfigureAwait(false);
    }

    /// <summary>
    /// Revokes all session grants, then drains every tracked request before any network work, so a
    /// concurrent answer finds nothing left to apply.
    /// </summary>
    public async Task DisableAndCancelAllAsync(AwayReleaseReason reason = AwayReleaseReason.AwayDisabled)
    {
        GrantStore.RevokeAll();
        List<TrackedRequest> requests;
        lock (gate)
        {
            requests = tracked.Values.ToList();
            tracked.Clear();
        }

        // Called after clearing, so with no tracked requests it releases the assertion.
        SyncSleepAssertion();
        foreach (var t in requests)
        {
            HoldDelegate?.ReleaseHoldEarly(t.Request.RequestID);
            foreach (var state in t.PushedRoutes.Values)
            {
                state.Ephemeral.Erase();
                if (RouteStore.AuthorizedRouteForRouteId(state.RouteId) is { } route)
                    await SealAndSendCancelAsync(t.Request.RequestID, t.Request.SessionUID,
                        route, state.Ca, reason, t.ExtendedDeadline).ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// Keeps the machine awake for as long as the longest pending request may still wait, capped at
    /// the hold ceiling. Each remaining time is floored at one second; with a 600 s ceiling and
    /// deadlines 30 s and 900 s ahead, the maximum is 900 and the duration 600. A request already
    /// past its deadline contributes 1 s.
    /// </summary>
    internal void SyncSleepAssertion()
    {
        if (SleepAssertion == null) return;
        double? duration = null;
        lock (gate)
        {
            if (tracked.Count > 0)
            {
                var nowDate = now();
                double horizon = config.HoldCeilingSeconds;
                double maxRemaining = tracked.Values
                    .Select(t => System.Math.Max(1.0, (t.ExtendedDeadline - nowDate).TotalSeconds))
                    .Max();
                duration = System.Math.Min(maxRemaining, horizon);
            }
        }

        // The acquire or release happens outside the gate so the assertion implementation cannot
        // block other engine calls.
        if (duration is { } seconds)
            SleepAssertion.Acquire("Veltaro Away waiting for remote approval", seconds);
        else
            SleepAssertion.Release();
    }

    public void RecordAutoAllowAudit(AwaySessionGrant grant)
        => RecordAudit(new AwayAuditEvent(
            System.Guid.NewGuid(), now(), grant.PhoneLabel, grant.SessionUID,
            grant.ToolName, "Allowed (session grant)", true));

    /// <summary>
    /// Keeps only the newest 100 events; when the 101st arrives the oldest entry is dropped.
    /// </summary>
    internal void RecordAudit(AwayAuditEvent ev)
    {
        lock (gate)
        {
            auditHistory.Add(ev);
            if (auditHistory.Count > 100)
                auditHistory.RemoveRange(0, auditHistory.Count - 100);
        }

        OnAuditEvent?.Invoke(ev);
    }

    // MARK: - Fail-closed validation seams

    internal DateTimeOffset CurrentTime() => now();

    /// <summary>
    /// Finds the tracked request whose push on this route used the given ephemeral public key,
    /// matching the raw key bytes exactly. Returns null when the request was already consumed or
    /// the route's push was cancelled, since both remove the pushed state.
    /// </summary>
    internal (TrackedRequest Tracked, PushedRouteState State)? LookupPushedRequest(byte[] routeId, byte[] requestEpPub)
    {
        var routeKey = RelayCoding.Base64UrlEncode(routeId);
        lock (gate)
        {
            foreach (var entry in tracked.Values)
            {
                if (entry.PushedRoutes.TryGetValue(routeKey, out var state) &&
                    state.Ephemeral.PublicKeyRaw.AsSpan().SequenceEqual(requestEpPub))
                    return (entry, state);
            }
        }

        return null;
    }

    internal bool HasAppliedNonce(string nonce) { lock (gate) return appliedNonces.Contains(nonce); }
    internal void RecordAppliedNonce(string nonce) { lock (gate) appliedNonces.Add(nonce); }

    internal TrackedRequest? LookupTrackedRequest(string requestId)
    {
        lock (gate) return tracked.GetValueOrDefault(requestId);
    }

    /// Removes the request and returns the other pushed routes for `cancel`
    /// fan-out.
    internal List<PushedRouteState> ConsumeTrackedRequest(string requestId, byte[] answeringRouteId)
    {
        TrackedRequest? tracked;
        lock (gate)
        {
            if (!this.tracked.Remove(requestId, out tracked)) tracked = null;
        }

        // Runs even when nothing was removed, since it only reflects whatever is still tracked.
        SyncSleepAssertion();
        if (tracked == null) return new List<PushedRouteState>();
        var others = new List<PushedRouteState>();
        foreach (var state in tracked.PushedRoutes.Values)
        {
            state.Ephemeral.Erase();
            if (!state.RouteId.AsSpan().SequenceEqual(answeringRouteId))
                others.Add(state);
        }

        return others;
    }

    /// <summary>
    /// Same removal as ConsumeTrackedRequest, but because the answer came over the local connection
    /// no route is excluded and every pushed route is returned for cancellation.
    /// </summary>
    internal List<PushedRouteState> ConsumeTrackedRequestFromLan(string requestId)
    {
        TrackedRequest? tracked;
        lock (gate)
        {
            if (!this.tracked.Remove(requestId, out tracked)) tracked = null;
        }

        SyncSleepAssertion();
        if (tracked == null) return new List<PushedRouteState>();
        var pushed = new List<PushedRouteState>();
        foreach (var state in tracked.PushedRoutes.Values)
        {
            state.Ephemeral.Erase();
            pushed.Add(state);
        }

        return pushed;
    }

    /// <summary>
    /// Cancels each remaining push with the AnsweredRemotely reason; routes no longer authorized
    /// are skipped silently.
    /// </summary>
    internal async Task SendLanAppliedCancellationsAsync(string requestId, string sessionUid,
        List<PushedRouteState> otherPushed, DateTimeOffset deadline)
    {
        foreach (var pushed in otherPushed)
        {
            if (RouteStore.AuthorizedRouteForRouteId(pushed.RouteId) is { } route)
                await SealAndSendCancelAsync(requestId, sessionUid, route, pushed.Ca,
                    AwayReleaseReason.AnsweredRemotely, deadline).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The answering phone first gets a sealed `note` with status "applied" under its own collapse
    /// token, then every other pushed phone gets a `cancel`.
    /// </summary>
    internal async Task SendAppliedConfirmationAsync(string requestId, string sessionUid,
        EnrolledRelayRoute answeringRoute, byte[] answeringCa, List<PushedRouteState> otherPushed,
        DateTimeOffset deadline)
    {
        await SealAndSendNoteAsync(requestId, sessionUid, answeringRoute, answeringCa,
            "applied", deadline).ConfigureAwait(false);
        foreach (var pushed in otherPushed)
        {
            if (RouteStore.AuthorizedRouteForRouteId(pushed.RouteId) is { } route)
                await SealAndSendCancelAsync(requestId, sessionUid, route, pushed.Ca,
                    AwayReleaseReason.AnsweredRemotely, deadline).ConfigureAwait(false);
        }
    }

    /// Build the phone render.
    public RelayRender BuildRender(AwayHeldRequest request, string computerName)
    {
        var header = string.IsNullOrEmpty(request.SessionTitle)
            ? computerName
            : computerName + " · " + request.SessionTitle;
        if (!request.IsQuestion)
        {
            var pOpts = request.AllowSessionEligible
                ? new[] { "allow", "allow_session", "deny" }
                : new[] { "allow", "deny" };
            return RelayRender.Build(header, request.RequestText,
                System.Array.Empty<RelayRender.Option>(), pOpts);
        }

        if (request.QuestionSpecs.Count == 1 &&
            request.QuestionSpecs[0] is { MultiSelect: false } spec &&
            spec.Options.Count <= 3)
        {
            var opts = spec.Options.Select((lbl, idx) => new RelayRender.Option(idx, lbl)).ToList();
            var qOpts = Enumerable.Range(0, spec.Options.Count).Select(i => "option_" + i)
                .Append("open").ToList();
            return RelayRender.Build(header, spec.Text, opts, qOpts);
        }

        return new RelayRender(header, "New request — open Veltaro",
            System.Array.Empty<RelayRender.Option>(), System.Array.Empty<string>(), false);
    }

    /// <summary>
    /// Keyed by the route's base64url id plus session uid, so all pushes for one session on one
    /// route share an 8-byte token. A copy is returned each time so callers cannot alter the stored
    /// token.
    /// </summary>
    public byte[] CollapseToken(byte[] routeId, string sessionUid)
    {
        var key = RelayCoding.Base64UrlEncode(routeId) + "|" + sessionUid;
        lock (gate)
        {
            if (collapseTokens.TryGetValue(key, out var existing)) return existing.ToArray();
            var token = RelayCoding.RandomBytes(8);
            collapseTokens[key] = token;
            return token.ToArray();
        }
    }

    // MARK: - Hold integration

    public async Task HandleRequestHeldAsync(AwayHeldRequest request)
    {
        // Config is read once here and passed on, so every push for this request uses the same
        // computer name and retry limit.
        var cfg = Config;
        if (!cfg.Enabled || !cfg.Subscribed || !cfg.EnabledAgents.Contains(request.AgentID)) return;
        var routes = RouteStore.AuthorizedRoutes.Where(r => r.Status == RelayRouteStatus.Active).ToList();
        if (routes.Count == 0) return;
        if (!Presence.Evaluate().IsAway) return;

        // The extended deadline is the later of ReceivedAt plus the hold ceiling and the request's
        // own base deadline; received at 12:00:00 with a 300 s ceiling and a base deadline of
        // 12:02 gives 12:05.
        var extended = request.ReceivedAt.AddSeconds(cfg.HoldCeilingSeconds);
        if (request.BaseDeadline > extended) extended = request.BaseDeadline;
        var connected = connectedPhoneIdsProvider();
        // The request must be tracked before pushing, since PushRequestAsync bails out when it
        // finds no tracked entry.
        lock (gate)
        {
            tracked[request.RequestID] = new TrackedRequest
            {
                Request = request,
                ExtendedDeadline = extended,
            };
        }

        var remoteRoutes = routes.Where(r => !connected.Contains(r.PhoneId)).ToList();
        bool hasLanRoute = routes.Any(r => connected.Contains(r.PhoneId));

        // A locally connected phone can answer directly, so the hold is extended even though
        // nothing is pushed to it.
        if (hasLanRoute)
            HoldDelegate?.ExtendHold(request.RequestID, extended);

        if (remoteRoutes.Count == 0)
        {
            SyncSleepAssertion();
            return;
        }

        bool anyAccepted = false;
        // Routes are pushed one after another; each push may retry, so later routes wait for
        // earlier ones.
        foreach (var route in remoteRoutes)
        {
            if (await PushRequestAsync(request, route, extended, cfg).ConfigureAwait(false))
                anyAccepted = true;
        }

        // Success on any single route is enough to keep the request tracked and the hold extended.
        if (anyAccepted)
        {
            HoldDelegate?.ExtendHold(request.RequestID, extended);
            SyncSleepAssertion();
        }
        else if (!hasLanRoute)
        {
            TrackedRequest? removed;
            lock (gate)
            {
                if (!tracked.Remove(request.RequestID, out removed)) removed = null;
            }
            // Erase pushed ephemerals; keep collapse tokens for edits.
            if (removed != null)
                foreach (var state in removed.PushedRoutes.Values) state.Ephemeral.Erase();

            SyncSleepAssertion();
            HoldDelegate?.ReleaseHoldEarly(request.RequestID);
        }
        else SyncSleepAssertion();
    }

    /// Called every time the receiver learns which phone personas are
    /// currently connected: for each enrolled route, LAN is preferred while
    /// connected (its remote push is cancelled), and disconnected routes get
    /// a remote push.
    public async Task HandlePhonesChangedAsync(System.Collections.Generic.IReadOnlySet<string> connectedPhoneIds)
    {
        var cfg = Config;
        var activeRoutes = RouteStore.AuthorizedRoutes.Where(r => r.Status == RelayRouteStatus.Active).ToList();
        if (activeRoutes.Count == 0) return;

        List<TrackedRequest> requests;
        lock (gate)
        {
            if (tracked.Count == 0) return;
            requests = tracked.Values.ToList();
        }

        var presenceState = Presence.Evaluate();
        foreach (var request in requests)
        {
            foreach (var route in activeRoutes)
            {
                var routeKey = route.RouteIdBase64Url;
                if (connectedPhoneIds.Contains(route.PhoneId))
                {
                    PushedRouteState? lanPushed = null;
                    lock (gate)
                    {
                        // Removing under the gate ensures only one caller sends the LanReturned
                        // cancel for a given push.
                        if (tracked.TryGetValue(request.Request.RequestID, out var tr) &&
                            tr.PushedRoutes.Remove(routeKey, out var state))
                        {
                            lanPushed = state;
                        }
                    }

                    if (lanPushed != null)
                    {
                        lanPushed.Ephemeral.Erase();
                        await SealAndSendCancelAsync(request.Request.RequestID, request.Request.SessionUID,
                            route, lanPushed.Ca, AwayReleaseReason.LanReturned, request.ExtendedDeadline).ConfigureAwait(false);
                    }
                    continue;
                }

                if (!cfg.Enabled || !cfg.Subscribed || !cfg.EnabledAgents.Contains(request.Request.AgentID)
                    || !presenceState.IsAway)
                {
                    continue;
                }
                bool needsPush;
                lock (gate)
                {
                    // A route already attempted for this request is never pushed again, even if
                    // that attempt failed, so reconnect churn does not cause repeated pushes.
                    needsPush = tracked.TryGetValue(request.Request.RequestID, out var tr)
                        && !tr.AttemptedRoutes.Contains(routeKey)
                        && !tr.PushedRoutes.ContainsKey(routeKey);
                }
                if (!needsPush) continue;
                // Skips requests the hold delegate no longer holds; without a delegate this check
                // is bypassed.
                if (HoldDelegate != null && HoldDelegate.CurrentHeldRequest(request.Request.RequestID) == null)
                    continue;

                if (await PushRequestAsync(request.Request, route, request.ExtendedDeadline, cfg).ConfigureAwait(false))
                    HoldDelegate?.ExtendHold(request.Request.RequestID, request.ExtendedDeadline);
            }
        }
    }

    /// <summary>
    /// An untracked request returns before touching the sleep assertion or sending anything, so
    /// repeated releases are harmless.
    /// </summary>
    public async Task HandleRequestReleasedAsync(string requestId, string sessionUid, AwayReleaseReason reason)
    {
        TrackedRequest? removed;
        lock (gate)
        {
            if (!tracked.Remove(requestId, out removed)) return;
        }

        SyncSleepAssertion();
        foreach (var state in removed.PushedRoutes.Values)
        {
            state.Ephemeral.Erase();
            if (RouteStore.AuthorizedRouteForRouteId(state.RouteId) is { } route)
                await SealAndSendCancelAsync(requestId, sessionUid, route, state.Ca,
                    reason, removed.ExtendedDeadline).ConfigureAwait(false);
        }
    }

    // MARK: - Presence

    public async Task PollPresenceAsync()
    {
        // The previous state is read before evaluating, so only a transition from away to back at
        // the keyboard triggers the cancellation below.
        var before = Presence.LastState;
        var after = Presence.Evaluate();
        if (!AwayPresenceMonitor.DidReturnToKeyboard(before, after)) return;

        List<TrackedRequest> pending;
        lock (gate)
        {
            pending = tracked.Values.ToList();
            // Unlike the disable path, session grants are left intact here; only pending requests
            // are cancelled with UserReturned.
            tracked.Clear();
        }

        SyncSleepAssertion();
        foreach (var t in pending)
        {
            HoldDelegate?.ReleaseHoldEarly(t.Request.RequestID);
            foreach (var state in t.PushedRoutes.Values)
            {
                state.Ephemeral.Erase();
                if (RouteStore.AuthorizedRouteForRouteId(state.RouteId) is { } route)
                    await SealAndSendCancelAsync(t.Request.RequestID, t.Request.SessionUID,
                        route, state.Ca, AwayReleaseReason.UserReturned, t.ExtendedDeadline)
                        .ConfigureAwait(false);
            }
        }
    }

    // MARK: - Send

    /// Exactly one retained ephemeral remains per accepted push.
    private async Task<bool> PushRequestAsync(AwayHeldRequest request, EnrolledRelayRoute route,
        DateTimeOffset extendedDeadline, AwayEngineConfig cfg)
    {
        var routeKey = route.RouteIdBase64Url;
        bool claimed;
        lock (gate)
        {
            // Claims the route inside the gate, so concurrent callers for the same request and
            // route see the claim and return false instead of pushing twice.
            if (!tracked.TryGetValue(request.RequestID, out var t)) return false;
            claimed = t.AttemptedRoutes.Contains(routeKey) || t.PushedRoutes.ContainsKey(routeKey);
            if (!claimed) t.AttemptedRoutes.Add(routeKey);
        }

        if (claimed) return false;

        RelayRouteContext routeContext;
        RelayRender render;
        string stateHash;
        try
        {
            routeContext = route.RouteContext(DeviceKeys);
            render = BuildRender(request, cfg.ComputerName);
            // Only the second element of the state-hash result is sent and stored.
            stateHash = render.StateHash().Item2;
        }
        catch
        {
            // A route whose context cannot be derived counts as a failed push, but the route stays
            // claimed in AttemptedRoutes.
            return false; // corrupt route
        }

        var ca = CollapseToken(route.RouteId, request.SessionUID);
        var deadlineMs = extendedDeadline.ToUnixTimeMilliseconds();

        string kind = request.IsQuestion ? "question" : "approval";
        var msg = J.O(
            ("type", J.S("req")),
            ("computer", J.O(("id", J.S(cfg.ComputerId)), ("name", J.S(cfg.ComputerName)))),
            ("session", J.O(
                ("uid", J.S(request.SessionUID)), ("agent", J.S(request.AgentID)),
                ("title", J.S(request.SessionTitle)))),
            ("request", J.O(
                ("id", J.S(request.RequestID)), ("kind", J.S(kind)),
                ("tool", J.S(request.ToolName)), ("inputDigest", J.S(request.InputDigest)),
                ("expiresAtMs", J.N(deadlineMs)))),
            ("render", render.ToJObj()),
            ("stateHash", J.S(stateHash)));
        RelaySealedEnvelope sealed1;
        try
        {
            // The sealed envelope must come back with a retained ephemeral, kept so the phone's
            // reply to this push can later be matched and opened; without it the push is
            // abandoned.
            sealed1 = RelayEnvelopeCipher.SealMessage(RelayDirection.MacToPhone,
                routeContext, ca, msg, deadlineMs, CounterStore, null, true);
        }
        catch
        {
            return false;
        }

        var retained = sealed1.RetainedEphemeral;
        if (retained == null) return false;
        bool accepted = false;
        // The same sealed envelope is resent on each attempt; only Unreachable is retried, up to
        // MaxSendAttempts, and a limit of zero or less sends nothing.
        for (int attempt = 0; attempt < cfg.MaxSendAttempts; attempt++)
        {
            var result = await Transport.SendEnvelopeAsync(sealed1.Envelope).ConfigureAwait(false);
            if (result.Status == AwayRelaySendStatus.Accepted) { accepted = true; break; }
            if (result.Status != AwayRelaySendStatus.Unreachable) break; // reject: no retry
        }

        // An unaccepted push leaves no retained key behind.
        if (!accepted)
        {
            retained.Erase();
            return false;
        }

        var state = new PushedRouteState
        {
            RouteId = route.RouteId.ToArray(),
            PhoneId = route.PhoneId,
            Ca = ca,
            Eid = sealed1.Envelope.Eid,
            Ephemeral = retained,
            StateHash = stateHash,
            Render = render,
            PushedAt = now(),
        };
        bool recorded;
        lock (gate)
        {
            // The request may have been answered or released while awaiting the transport; in that
            // case the accepted push is not recorded and its key is erased.
            if (tracked.TryGetValue(request.RequestID, out var t))
            {
                t.PushedRoutes[routeKey] = state;
                recorded = true;
            }
            else recorded = false;
        }

        if (!recorded)
        {
            retained.Erase();
            return false; // resolved mid-send — abandon
        }

        return true;
    }

    /// <summary>
    /// Single attempt with no retry; the result is returned but no caller in this file acts on it.
    /// </summary>
    private async Task<bool> SealAndSendCancelAsync(string requestId, string sessionUid,
        EnrolledRelayRoute route, byte[] ca, AwayReleaseReason reason, DateTimeOffset deadline)
    {
        RelayRouteContext routeContext;
        try
        {
            routeContext = route.RouteContext(DeviceKeys);
        }
        catch
        {
            return false;
        }

        long nowMs = now().ToUnixTimeMilliseconds();
        // Expiry is the later of one minute from now and the request's deadline, so a cancel for
        // an already-expired request still lives 60 s.
        long expires = System.Math.Max(nowMs + 60_000, deadline.ToUnixTimeMilliseconds());
        var msg = J.O(
            ("type", J.S("cancel")), ("requestId", J.S(requestId)),
            ("sessionUid", J.S(sessionUid)), ("reason", J.S(reason.WireValue())), ("atMs", J.N(nowMs)));
        RelaySealedEnvelope sealed1;
        try
        {
            sealed1 = RelayEnvelopeCipher.SealMessage(RelayDirection.MacToPhone,
                routeContext, ca, msg, expires, CounterStore);
        }
        catch
        {
            return false;
        }

        return (await Transport.SendEnvelopeAsync(sealed1.Envelope).ConfigureAwait(false)).IsAccepted;
    }

    /// <summary>
    /// Mirrors the cancel path but carries a status string instead of a reason.
    /// </summary>
    private async Task<bool> SealAndSendNoteAsync(string requestId, string sessionUid,
        EnrolledRelayRoute route, byte[] ca, string status, DateTimeOffset deadline)
    {
        RelayRouteContext routeContext;
        try
        {
            routeContext = route.RouteContext(DeviceKeys);
        }
        catch
        {
            return false;
        }

        long nowMs = now().ToUnixTimeMilliseconds();
        long expires = System.Math.Max(nowMs + 60_000, deadline.ToUnixTimeMilliseconds());
        var msg = J.O(
            ("type", J.S("note")), ("requestId", J.S(requestId)),
            ("sessionUid", J.S(sessionUid)), ("status", J.S(status)), ("atMs", J.N(nowMs)));
        RelaySealedEnvelope sealed1;
        try
        {
            sealed1 = RelayEnvelopeCipher.SealMessage(RelayDirection.MacToPhone,
                routeContext, ca, msg, expires, CounterStore);
        }
        catch
        {
            return false;
        }

        return (await Transport.SendEnvelopeAsync(sealed1.Envelope).ConfigureAwait(false)).IsAccepted;
    }

    /// <summary>
    /// Mutable per-request state; its collections are only read or changed under the engine's gate
    /// while the entry is in the tracked map.
    /// </summary>
    internal sealed class TrackedRequest
    {
        public AwayHeldRequest Request { get; set; } = null!;
        public DateTimeOffset ExtendedDeadline { get; set; }
        /// <summary>
        /// Keyed by base64url route id; an entry exists only for pushes the relay accepted.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, PushedRouteState> PushedRoutes { get; } =
            new(System.StringComparer.Ordinal);
        /// Route handoff slot claimed before composing/sending to an enrolled
        /// remote carrier. Connected LAN routes never claim this remote slot.
        public System.Collections.Generic.HashSet<string> AttemptedRoutes { get; } =
            new(System.StringComparer.Ordinal);
    }

    /// A pushed ephemeral's full context. RETAINED ALIVE — erased only when
    /// the request is consumed, cancelled or released.
    internal sealed class PushedRouteState
    {
        /// <summary>
        /// A copy of the route id, so later changes to the route object do not affect cancel
        /// lookups.
        /// </summary>
        public byte[] RouteId { get; init; } = System.Array.Empty<byte>();
        public string PhoneId { get; init; } = "";
        /// <summary>
        /// The collapse token used for the push, reused for any cancel or note sent to that phone
        /// about this request.
        /// </summary>
        public byte[] Ca { get; init; } = System.Array.Empty<byte>();
        public byte[] Eid { get; init; } = System.Array.Empty<byte>();
        public RelayEphemeralKey Ephemeral { get; init; } = null!;
        public string StateHash { get; init; } = "";
        public RelayRender Render { get; init; } = null!;
        public DateTimeOffset PushedAt { get; init; }
    }
}
