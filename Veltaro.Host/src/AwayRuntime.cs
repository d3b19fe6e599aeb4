using System.Net.NetworkInformation;
using Veltaro.PhonePad;
using Veltaro.PhonePad.Relay;
using Veltaro.PhonePad.Windows;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>Composition root for Veltaro Away on the desktop host. Owns relay enrolment,
/// presence accruing into the held PreToolUse, transactional relay decisions, encrypted iPad
/// tunnels served from the relay, and the diagnostics the Away popover shows. Production behaviour
/// routes through the same composition root as tests (AwayRuntime golden path).</summary>
public sealed class AwayRuntime : IDisposable
{
    public const string ComputerIdKey = "veltaro.away.macId";

    private readonly object gate = new();
    private readonly PhonePadHost host;
    private readonly PhonePadDefaults defaults;
    private readonly Action<string> log;
    private readonly IRelayKeyStorage keyStorage;
    private readonly RelayRouteStore routeStore;
    private readonly RelayCounterStore counterStore;
    private readonly AwayPresenceMonitor presence;
    private readonly Func<bool> isPhonePadActive;
    private readonly Func<string, (string Label, string Platform)?>? phoneMetadataProvider;
    private readonly Func<string, bool>? isConfirmedPhone;
    private readonly IRelayWebSocketFactory? customWsFactory;
    private readonly IRelayHttpExecuting? customHttpExecutor;
    private readonly IRelayGrantProviding? customGrantProvider;
    private readonly AwayEntitlementProvider? customEntitlementProvider;
    private readonly Func<DateTimeOffset> now;

    private AccountController? account;
    private RelayDeviceKeys? deviceKeys;
    private AwayEntitlementProvider? entitlement;
    private RelayClient? relayClient;
    private RelayEnrolmentCoordinator? enrolment;
    private AwayEngine? engine;
    private string computerId;
    private readonly RelayPendingEphemerals pendingEphemerals = new();
    private readonly WindowsSleepAssertion sleepAssertion = new();
    private readonly SessionHoldDelegate holdDelegate = new();
    /// <summary>Set false when DesktopHost adopts settings after phonepad.away.* hydration
    /// (avoids clobbering CE/agents that Away UI just persisted).</summary>
    internal bool SyncGlobalHookSettings { get; set; } = true;
    private bool allowedOnThisPc = true;
    private string? lastRegisteredFingerprint;
    private System.Threading.Timer? presenceTimer;
    private DateTimeOffset lastPresencePoll = DateTimeOffset.MinValue;
    private string? lastError;
    private bool disposed;

    public AwayRuntime(
        PhonePadHost host, PhonePadDefaults defaults, Action<string> log,
        IRelayKeyStorage? keyStorage = null,
        IAwayIdleTimeSource? idleSource = null,
        string? relayDirectory = null,
        Func<bool>? isPhonePadActive = null,
        Func<string, (string Label, string Platform)?>? phoneMetadataProvider = null,
        IRelayWebSocketFactory? wsFactory = null,
        IRelayHttpExecuting? httpExecutor = null,
        IRelayGrantProviding? grantProvider = null,
        AwayEntitlementProvider? entitlementProvider = null,
        Func<DateTimeOffset>? now = null,
        Func<string, bool>? isConfirmedPhone = null)
    {
        this.host = host;
        this.defaults = defaults;
        this.log = log;
        this.keyStorage = keyStorage ?? new DpapiRelayKeyStorage();
        this.isPhonePadActive = isPhonePadActive ?? (() => true);
        this.phoneMetadataProvider = phoneMetadataProvider;
        this.isConfirmedPhone = isConfirmedPhone;
        customWsFactory = wsFactory;
        customHttpExecutor = httpExecutor;
        customGrantProvider = grantProvider;
        customEntitlementProvider = entitlementProvider;
        now ??= () => DateTimeOffset.UtcNow;
        this.now = now;

        var relayDir = relayDirectory
            ?? Path.Combine(Path.GetDirectoryName(defaults.FilePath) ?? PhonePadPaths.PhonePadDirectory, "relay");
        // The route store asks IsRouteAuthorized live on each check, so routes follow later
        // Authorizer changes without a rewrite.
        routeStore = new RelayRouteStore(relayDir) { IsAuthorized = IsRouteAuthorized };
        counterStore = new RelayCounterStore(relayDir);
        presence = new AwayPresenceMonitor(idleSource ?? new Win32AwayIdleTimeSource());
        computerId = LoadOrCreateComputerId(defaults);

        host.OnRelayReply += HandleHostRelayReply;
        host.OnAwayAnswer += HandleHostAwayAnswer;
        host.OnConnectionLost += connectionId =>
        {
            // This handler calls EnsureInitialized, so a dropped LAN connection can build the
            // whole relay stack.
            EnsureInitialized().enrolment.HandleConnectionLost(connectionId);
            Changed?.Invoke();
        };
        host.StateChanged += status =>
        {
            // Only (re)send the register when the fingerprint actually changes. PhonePadHost emits
            // StateChanged on every relay-capable-phone add/remove; an unconditional "send on every
            // change" would re-register (a full round trip) for every phone connect and disconnect.
            // RelayClient also dedups, but keeping the guard here means we never even attempt the send.
            var fp = status.Fingerprint;
            // Both conditions are needed: no register is sent for an empty fingerprint, or for one
            // already confirmed by TrySendHostRegisterAsync. lastRegisteredFingerprint is set only
            // after a successful send, so a failed send is retried on the next event.
            if (!string.IsNullOrEmpty(fp) && fp != lastRegisteredFingerprint)
                if (relayClient is { } client) _ = TrySendHostRegisterAsync(client, fp);
            if (engine is { } eng)
                _ = eng.HandlePhonesChangedAsync(status.ConnectedPhoneIDs);
            // The Away iPad TCP channel often has no usable Network.framework peer name, but its
            // relay-pk FRAME names a relay-capable phone. Re-check the complete confirmed set on
            // LAN connect/disconnect so the already-entitled host auto-enroils that connected phone.
            if (status.RelayCapablePhoneIDs.Count > 0)
                _ = Task.Run(() => TryAutoEnrolConnectedPhones(status.RelayCapablePhoneIDs));
            Changed?.Invoke();
        };
    }

    /// <summary>
    /// Strict route authorization: BOTH the phone id AND the pinned key must still match the live
    /// confirmed store. Plain Authorizer.Phone(id) doesn't reject the legacy '#ed25519' suffix
    /// (PhonePadHost strips it), nor entries silently dropped from the confirmed store.
    /// </summary>
    private bool IsRouteAuthorized(EnrolledRelayRoute route)
    {
        var authz = host.Configuration.Authorizer;
        if (authz == null) return false;
        // Without persistent approval, a missing or elapsed ValidUntil rejects the route.
        if (!authz.HasPersistentApproval && (authz.ValidUntil is not { } until || now() >= until))
            return false;
        var phone = authz.Phone(route.PhoneId);
        // A route is accepted only if its pinned key matches the current phone record byte for
        // byte. A phone whose key changed after enrolment loses its route.
        return phone != null && phone.PublicKey.AsSpan().SequenceEqual(route.PhoneEdPub);
    }

    private static string LoadOrCreateComputerId(PhonePadDefaults defaults)
    {
        var existing = defaults.GetString(ComputerIdKey);
        if (!string.IsNullOrWhiteSpace(existing)) return existing!;
        var id = Guid.NewGuid().ToString("D").ToLowerInvariant();
        defaults.SetString(ComputerIdKey, id);
        return id;
    }

    private (RelayDeviceKeys keys, AwayEntitlementProvider entitlement, RelayClient client,
        RelayEnrolmentCoordinator enrolment, AwayEngine engine) EnsureInitialized()
    {
        lock (gate)
        {
            // Fast path once every component exists. Each one is built at most once, so later
            // calls return the same instances.
            if (deviceKeys != null && entitlement != null && relayClient != null && enrolment != null && engine != null)
                return (deviceKeys, entitlement, relayClient, enrolment, engine);

            if (deviceKeys is null)
                deviceKeys = RelayDeviceKeys.LoadOrCreate(keyStorage);
            if (entitlement is null)
                entitlement = customEntitlementProvider ?? new AwayEntitlementProvider(
                    tokenProvider: () => account?.Token,
                    expectedAccountIdProvider: () => account?.Profile?.Id,
                    expectedMacIdProvider: () => account?.CurrentDeviceId);
            // This handler and the relayClient/enrolment/engine callbacks below are set outside
            // their null checks. The callbacks are plain assignments; the EntitlementChanged
            // handler is a +=.
            entitlement.EntitlementChanged += snap =>
            {
                AdoptCanonicalMacId(snap?.CanonicalMacId);
                ReconcileSubscriptionAndClient();
                Changed?.Invoke();
            };

            // Reads computerId into mac under the same lock as AdoptCanonicalMacId, so the client
            // and engine start with the same id.
            var mac = computerId;
            var hostNameForRegister = string.IsNullOrWhiteSpace(Environment.MachineName)
                ? "Windows PC" : Environment.MachineName.Trim();
            if (relayClient is null)
                relayClient = new RelayClient(
                    mac, deviceKeys.MacEd, customGrantProvider ?? entitlement, routeStore,
                    customHttpExecutor, customWsFactory);
            relayClient.OnStatusChanged = st =>
            {
                // Register as soon as the relay connection is established (not only on the
                // disconnected->connected FINGERPRINT transition, which is missed when the
                // fingerprint was already known at connect time or changes while offline).
                if (st.Kind == RelayConnectionStatusKind.Connected)
                {
                    var fp = host.Status.Fingerprint;
                    if (!string.IsNullOrEmpty(fp) && fp != lastRegisteredFingerprint)
                        if (relayClient is { } c) _ = TrySendHostRegisterAsync(c, fp);
                }
                Changed?.Invoke();
            };
            relayClient.OnInboundFrame = HandleInboundRelayFrameAsync;
            relayClient.HostInfoProvider = () => (host.Status.Fingerprint, hostNameForRegister);
            relayClient.OnTunnelOpen = (tid, phoneId, edPub, macId) =>
                host.OpenRelayTunnel(tid, phoneId, edPub, macId);
            relayClient.OnTunnelInit = (tid, phoneId, ep, nonce, sig) =>
                HandleTunnelInit(tid, phoneId, ep, nonce, sig);
            relayClient.OnTunnelData = (tid, seq, ct) =>
                host.ReceiveRelayTunnelData(tid, seq, ct);
            relayClient.OnTunnelClose = (tid, _) => host.CloseRelayTunnel(tid);
            relayClient.OnAllTunnelsClosed = _ => host.CloseAllRelayTunnels();

            if (enrolment is null)
                enrolment = new RelayEnrolmentCoordinator(
                    host.Configuration.Authorizer, host.RelayTransport, routeStore, keyStorage,
                    macIdProvider: () => ComputerId,
                    relaySupported: true,
                    counterStore: counterStore, pendingEphemerals: pendingEphemerals,
                    backend: relayClient,
                    accountIdProvider: () => account?.Profile?.Id,
                    isDisplayAway: () => presence.IsDisplayAway);
            enrolment.OnPhaseChanged = _ => Changed?.Invoke();
            enrolment.OnRoutesChanged = _ =>
            {
                ReconcileSubscriptionAndClient();
                Changed?.Invoke();
            };

            var macIdForUi = string.IsNullOrWhiteSpace(Environment.MachineName)
                ? "Windows PC" : Environment.MachineName.Trim();
            // Initial engine flags: a custom grant provider counts as both admitted and
            // subscribed. Later changes come through ReconcileSubscriptionAndClient and
            // UpdatePolicy.
            var admitted = account is { IsSignedIn: true } || customGrantProvider != null;
            var subscribed = customGrantProvider != null || entitlement.IsEntitled;
            if (engine is null)
                engine = new AwayEngine(
                    new AwayEngineConfig(
                        computerId: mac, computerName: macIdForUi,
                        enabled: admitted && subscribed, subscribed: subscribed,
                        holdCeilingSeconds: AwayHookSettings.HoldCeilingSeconds,
                        enabledAgents: AwayHookSettings.EnabledAgents),
                    deviceKeys, routeStore, counterStore, presence, relayClient, holdDelegate, sleepAssertion,
                    connectedPhoneIds: () => host.Status.ConnectedPhoneIDs);
            engine.OnAuditEvent = _ => Changed?.Invoke();

            if (presenceTimer is null)
                presenceTimer = new System.Threading.Timer(_ => _ = TickPresenceAsync(), null,
                    TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(2));

            return (deviceKeys, entitlement, relayClient, enrolment, engine);
        }
    }

    public string ComputerId { get { lock (gate) return computerId; } }
    public bool IsEntitled => customGrantProvider != null ? true : entitlement?.IsEntitled == true;
    /// <summary>Admitted (grant) + server-signed subscription claim.</summary>
    public bool IsAwayActive => ((account?.IsSignedIn == true) || customGrantProvider != null) && IsEntitled;
    public bool AllowedOnThisPc { get { lock (gate) return allowedOnThisPc; } }
    public RelayRouteStore RouteStore => routeStore;
    public RelayEnrolmentCoordinator Enrolment => EnsureInitialized().enrolment;
    public AwayEngine Engine => EnsureInitialized().engine;

    public event Action? Changed;

    public void AttachAccount(AccountController next)
    {
        // Setting the account under the lock happens first, so the getToken/getAccountId lambdas
        // built in EnsureInitialized see the new account.
        lock (gate) account = next;
        if (next == null) return;
        // Anchor the Mac relay identity to the signed-in account. `account.computer.id` (the Mac
        // UUID, stable in Application Support across app restarts) is same-account-scoped by the
        // relay DB, so using it means the user's phone and this Mac always rendezvous at the same
        // identity after re-logging-in.
        AdoptCanonicalMacId(next.CurrentDeviceId);
        next.Changed += () =>
        {
            // Account refreshes once per remembered login, not every 30-120s (AwayEntitlementProvider caches).
            AdoptCanonicalMacId(next.CurrentDeviceId);
            // If they just signed in, fetch entitlement too (out-of-band with the profile refresh).
            if (next.IsSignedIn && !IsEntitled)
                RefreshEntitlementAndReconcileAsync();
            else
            {
                ReconcileSubscriptionAndClient();
                Changed?.Invoke();
            }
        };
        next.OnProfileVerified += (_, _) =>
        {
            // Re-anchor on every fresh profile fetch (refresh_on_login, the 30-120s tick, login,
            // signup, or a user-triggered refresh). UpdateMacId inside AdoptCanonicalMacId is idempotent.
            AdoptCanonicalMacId(next.CurrentDeviceId);
            if (next.IsSignedIn) RefreshEntitlementAndReconcileAsync();
        };
        if (next.IsSignedIn) RefreshEntitlementAndReconcileAsync();
    }

    /// <summary>
    /// Use the account's canonical Mac id as this PC's relay identity. If the candidate is a fresh
    /// (never-seen-before) Guid and we're migrating from a different value, we don't migrate routes
    /// here — the next host_register will reveal whether the server already knows this Mac under
    /// a different owner.
    /// </summary>
    internal void AdoptCanonicalMacId(string? candidate)
    {
        if (string.IsNullOrWhiteSpace(candidate)) return;
        var trimmed = candidate!.Trim();
        bool changed;
        RelayClient? client;
        AwayEngine? eng;
        lock (gate)
        {
            // Ordinal comparison on the trimmed value: an id that differs only by surrounding
            // whitespace counts as unchanged.
            changed = !string.Equals(computerId, trimmed, StringComparison.Ordinal);
            if (changed)
            {
                computerId = trimmed;
                // Clearing the fingerprint forces a fresh host_register under the new id on the
                // next fingerprint check.
                lastRegisteredFingerprint = null;
            }
            client = relayClient;
            eng = engine;
        }
        if (!changed) return;
        // Persisting is best effort. If SetString fails, the in-memory id still changes and the
        // next launch reads the older stored id.
        try { defaults.SetString(ComputerIdKey, trimmed); } catch { /* best effort */ }
        client?.UpdateMacId(trimmed);
        if (eng is not null)
        {
            // The engine config is cloned and replaced, not edited in place. Other fields of the
            // config are carried over unchanged.
            var cfg = eng.Config.Clone();
            cfg.ComputerId = trimmed;
            eng.UpdateConfig(cfg);
        }
    }

    /// <summary>Syncs the LAN allowRelay flag. Called by DesktopHost right before
    /// PhonePadHost.SetEnabled(true) — at app launch, and NOT at quit.</summary>
    public void SyncAllowRelayBeforeHostEnable()
    {
        host.SetAllowRelayWhileAway(IsAwayActive && AllowedOnThisPc);
    }

    /// <summary>Signals system wake so the client's reconnect loop retries immediately instead of
    /// sleeping out an inflated backoff blind spot — see RelayClient.HandleSystemDidWake.
    /// Also re-fetches the entitlement when signed in.</summary>
    public void HandleSystemDidWake()
    {
        relayClient?.HandleSystemDidWake();
        if (account?.IsSignedIn == true) RefreshEntitlementAndReconcileAsync();
    }

    /// <summary>The Mac network path came back (NWPathMonitor). Lets the relay client reconnect
    /// immediately rather than waiting out the blind-spot backoff. See RelayClient.HandleNetworkPathChanged.</summary>
    public void HandleNetworkRecovered()
    {
        relayClient?.HandleNetworkPathChanged();
        // Also re-fetch the entitlement: the account may now be the other tier (and the entitlement
        // cache is keyed by account), so RefreshEntitlementAndReconcileAsync will adopt the right
        // side too.
        if (account?.IsSignedIn == true) RefreshEntitlementAndReconcileAsync();
    }

    /// <summary>Registers the held-decision channels: the session tracker for CHOICES/everyDecision
    /// and the hook server for QUESTIONS. Called by DesktopHost at launch.</summary>
    public void AttachDecisionServer(DecisionServer server, Veltaro.Sessions.SessionTracker tracker)
    {
        var (_, _, _, _, eng) = EnsureInitialized();
        holdDelegate.Attach(server, tracker);
        // Silent-allow: an approval that arrives while a live AWAY grant matches its envelope is
        // allowed without a phone round trip, so this works on a locked screen too.
        tracker.SetAwaySessionGrantMatcher((session, agent, toolName, toolInputJson) =>
            eng.GrantStore.MatchAndRecordUse(session, agent.RawValue, toolName, toolInputJson) != null);
        // Held attaches a relayed request, Released releases it, SessionEnded cancels the
        // session's held requests.
        tracker.SetAwayApprovalObserver(ev =>
        {
            switch (ev)
            {
                case AwayApprovalLifecycleEvent.Held h:
                    holdDelegate.RecordHeld(h.Info);
                    _ = eng.HandleRequestHeldAsync(holdDelegate.CurrentHeldRequest(h.Info.RequestID));
                    break;
                case AwayApprovalLifecycleEvent.Released rel:
                    holdDelegate.RecordReleased(rel.RequestID);
                    _ = eng.HandleRequestReleasedAsync(rel.RequestID, rel.SessionUID, AwayReleaseReason.AnsweredOnMac);
                    break;
                case AwayApprovalLifecycleEvent.SessionEnded sessionEnded:
                    eng.HandleSessionEnded(sessionEnded.SessionUID);
                    break;
            }
        });
    }

    public void SetDisplayAway(bool away)
    {
        host.SetDisplayAway(away);
        presence.SetDisplayAway(away);
        if (away) enrolment?.HandleDisplayAwayChanged(away: true);
        engine?.PollPresenceAsync();
        Changed?.Invoke();
    }

    /// <summary>Re-evaluate tunnels after PhonePad host or LAN policy changes:
    /// already-open relay tunnels must not outlive LAN policy being turned off.</summary>
    public void NotifyPhonePadStateChanged()
    {
        ReconcileSubscriptionAndClient();
        Changed?.Invoke();
    }

    /// <summary>Global "this PC" toggle; off tears down routes and tunnels locally.</summary>
    public void SetAllowedOnThisPc(bool allowed)
    {
        lock (gate)
        {
            if (allowedOnThisPc == allowed) return;
            allowedOnThisPc = allowed;
        }
        ReconcileSubscriptionAndClient();
        Changed?.Invoke();
    }

    /// <summary>
    /// True when a relay tunnel peer is authorized for Away while the display is locked.
    /// AuthenticatedPhoneIDs stays LAN-gated; Away needs route + authorized-phone auth only.
    /// </summary>
    public bool IsAwayConnectionAllowedWhileLocked(string connectionId)
    {
        // Every gate is checked before the connection itself: Away active, allowed on this PC, and
        // PhonePad active. Any false result refuses the connection.
        if (!IsAwayActive || !AllowedOnThisPc || !isPhonePadActive()) return false;
        return host.IsAuthenticatedRelayOrAwayConnection(
            connectionId,
            phoneId => routeStore.AuthorizedRoutes.Any(r => r.PhoneId == phoneId),
            IsConfirmedLanPhone);
    }

    private bool IsConfirmedLanPhone(string phoneId)
    {
        // An injected predicate replaces the Authorizer lookup completely.
        if (isConfirmedPhone != null) return isConfirmedPhone(phoneId);
        var authz = host.Configuration.Authorizer;
        // An unloaded or unreadable confirmed store refuses every phone instead of falling back to
        // a partial list.
        if (authz is null || !authz.HasLoadedPhoneList || authz.IsConfirmedStoreUnreadable)
            return false;
        // Confirmed-store ids only — desktop v2 publicAddress tickets are not LAN-confirmed.
        if (authz is AccountPhones ap) return ap.ConfirmedIds.Contains(phoneId);
        return authz.Phone(phoneId) is not null;
    }

    /// <summary>Test probe: relay client without resolving entitlement network refresh.</summary>
    internal RelayClient? ClientForTest => EnsureInitialized().client;

    internal AwayEngine? EngineForTest => EnsureInitialized().engine;

    // MARK: - Policy settings

    /// <summary>Diwne-style ceiling m:ss picker delegates here.</summary>
    public void UpdatePolicy(double ceilingSeconds, IReadOnlySet<string> enabledAgents)
    {
        var wasUninitialized = engine is null;
        var (_, ent, _, _, eng) = EnsureInitialized();
        var enabled = IsAwayActive && AllowedOnThisPc;
        var subscribed = customGrantProvider != null || ent.IsEntitled;
        // The stored ceiling is clamped to 30–600 s, for example 5 becomes 30 and 900 becomes 600.
        // AwayHookSettings.Configure below gets the unclamped value.
        var newCeiling = Math.Clamp(ceilingSeconds, 30.0, 600.0);
        // Copied with Ordinal comparison so SetEquals matches the engine's own agent set exactly.
        var newAgents = new HashSet<string>(enabledAgents, StringComparer.Ordinal);
        var cfg = eng.Config;
        var changed = cfg.Enabled != enabled
                      || cfg.Subscribed != subscribed
                      || Math.Abs(cfg.HoldCeilingSeconds - newCeiling) > 0.000001
                      || !cfg.EnabledAgents.SetEquals(newAgents);
        if (SyncGlobalHookSettings)
            AwayHookSettings.Configure(enabled, ceilingSeconds, enabledAgents);
        if (!changed)
        {
            // Even with no config change, the first call after lazy initialization reconciles
            // once, so the client and host flags match the new engine.
            if (wasUninitialized) ReconcileSubscriptionAndClient();
            return;
        }
        var updated = cfg.Clone();
        updated.Enabled = enabled;
        updated.Subscribed = subscribed;
        updated.HoldCeilingSeconds = newCeiling;
        updated.EnabledAgents = newAgents;
        eng.UpdateConfig(updated);
        ReconcileSubscriptionAndClient();
        Changed?.Invoke();
    }

    /// <summary>Settings update kept for existing callers/tests; the enabled flag is derived.</summary>
    public void UpdateSettings(bool enabled, double ceilingSeconds, IReadOnlySet<string> enabledAgents)
        => UpdatePolicy(ceilingSeconds, enabledAgents);

    public async Task RefreshEntitlementAndReconcileAsync(bool force = false)
    {
        var snap = await EnsureInitialized().entitlement.RefreshIfNeededAsync(force, default).ConfigureAwait(false);
        // Adopt the canonical Mac id from /me on this fresh refresh: covers the cold-start path
        // where PadAccount's own GET /me ran BEFORE Entitlement GET /me populated the cache.
        AdoptCanonicalMacId(snap?.CanonicalMacId);
        ReconcileSubscriptionAndClient();
        Changed?.Invoke();
    }

    /// <summary>Called when an iPad is removed from the trusted set (diwne ensureVerified purge):
    /// purge routes, cancel held work for those phones, and drop any enrolment in flight for them.
    /// Also called on Away enable, route replace, and confirmed-store changes (diwne reconcile).</summary>
    public void OnAuthorizedPhonesChanged(IReadOnlySet<string> validPhoneIds)
    {
        var (_, _, _, enrolment, engine) = EnsureInitialized();
        var authorizer = host.Configuration.Authorizer;
        // With no loaded or readable phone list, no route is revoked. Only reconciliation runs, so
        // a read failure cannot wipe enrolments.
        if (authorizer is null || !authorizer.HasLoadedPhoneList || authorizer.IsConfirmedStoreUnreadable)
        {
            ReconcileSubscriptionAndClient();
            Changed?.Invoke();
            return;
        }
        // Diwne '#olverifyPhone': drop valid id/key suffix drift but keep expiry/first-reply binding.
        foreach (var route in routeStore.Routes.Where(r =>
                     !validPhoneIds.Contains(r.PhoneId)
                     || !authorizer.IsPhoneConfirmedIgnoringExpiry(r.PhoneId, r.PhoneEdPub)).ToList())
        {
            // The engine cancel runs first, so held requests are released as AwayDisabled before the
            // route disappears.
            _ = engine.CancelRouteAsync(route.RouteId, AwayReleaseReason.AwayDisabled);
            enrolment.RevokeRouteAsync(route.RouteId);
        }
        ReconcileSubscriptionAndClient();
        Changed?.Invoke();
    }

    /// <summary>diwne #resetIdentity: disconnect, cancel held work, purge enrolments.</summary>
    public void OnSignedOut()
    {
        lock (gate)
        {
            lastError = null;
        }
        entitlement?.Clear();
        enrolment?.CancelPendingEnrolment();
        // CancelAllAsync already disconnects Network.framework peers (diwne NWPeerTunnelStore.disconnect).
        engine?.DisableAndCancelAllAsync(AwayReleaseReason.AwayDisabled);
        // ToList copies the routes first because Remove changes the collection while it is being
        // enumerated.
        foreach (var route in routeStore.Routes.ToList())
            routeStore.Remove(route.RouteId);
        relayClient?.Disconnect();
        Changed?.Invoke();
    }

    // MARK: - Enrolment UI actions

    public RelayEnrolmentResult<RelayEnrolmentCoordinator.PendingConfirmation> RequestEnrolment(string phoneId, string label, string platform)
    {
        lock (gate) lastError = null;
        var result = EnsureInitialized().enrolment.RequestConfirmation(phoneId, label, platform);
        if (!result.IsSuccess)
            lock (gate) lastError = DescribeEnrolmentError(result.Error, result.ErrorDetail);
        Changed?.Invoke();
        return result;
    }

    public async Task<RelayEnrolmentResult<RelayOfferMessage>> ConfirmEnrolmentAsync(Guid confirmationId)
    {
        lock (gate) lastError = null;
        var (_, ent, _, enr, _) = EnsureInitialized();
        // Require a grant signed for THIS host id; NIL_UUID or /me drift must not strand UI.
        var grant = await ent.CurrentGrantAsync().ConfigureAwait(false);
        if (string.IsNullOrEmpty(grant))
        {
            // Cache may be isUnavailable(reason="subscription_required") when the host id drifted; still
            // fail this specific confirm cleanly rather than silently end up in an unavailable cache.
            var reason = ent.Cached?.IsUnavailable == true
                ? (ent.Cached.UnavailableReason ?? "Could not verify Veltaro Away grant.")
                : "Veltaro Away subscription required before enabling a route.";
            lock (gate) lastError = reason;
            enr.CancelPendingEnrolment();
            Changed?.Invoke();
            return RelayEnrolmentResult<RelayOfferMessage>.Failure(
                RelayEnrolmentErrorKind.BackendFailed, "subscription_required");
        }
        var result = enr.ConfirmAndSendOffer(confirmationId);
        if (!result.IsSuccess)
            lock (gate) lastError = DescribeEnrolmentError(result.Error, result.ErrorDetail);
        Changed?.Invoke();
        return result;
    }

    public void CancelEnrolment()
    {
        enrolment?.CancelPendingEnrolment();
        Changed?.Invoke();
    }

    public async Task<bool> RevokeRouteAsync(byte[] routeId)
    {
        var (_, _, _, enr, engine) = EnsureInitialized();
        // The engine cancel is awaited before the route is revoked, so held work is released while
        // the route still exists.
        await engine.CancelRouteAsync(routeId, AwayReleaseReason.AwayDisabled).ConfigureAwait(false);
        var ok = await enr.RevokeRouteAsync(routeId).ConfigureAwait(false);
        ReconcileSubscriptionAndClient();
        Changed?.Invoke();
        return ok;
    }

    public void RevokeGrant(Guid grantId)
    {
        engine?.GrantStore.Revoke(grantId);
        Changed?.Invoke();
    }

    // MARK: - Snapshot for the UI

    public AwayUiSnapshot Snapshot()
    {
        var (_, ent, client, enr, eng) = EnsureInitialized();
        string? currentError;
        lock (gate) currentError = lastError;
        var snap = ent.Cached;
        var entOk = IsEntitled;
        AwayEntitlementState? subState;
        string? subIssue;
        // State shown: a custom grant provider or a valid entitlement means Active. No cache means
        // null. A cache that says Active but fails IsEntitled is shown as Unavailable. Any other
        // cached state passes through.
        subState = customGrantProvider != null
            ? AwayEntitlementState.Active
            : entOk
                ? AwayEntitlementState.Active
                : snap is null
                    ? null
                    : snap.State == AwayEntitlementState.Active
                        ? AwayEntitlementState.Unavailable
                        : snap.State;
        // Centralised here so every UI surface that shows the subscription issue shares the wording.
        subIssue = entOk
            ? null
            : snap?.State == AwayEntitlementState.Unavailable
                ? snap.UnavailableReason
                : snap?.State == AwayEntitlementState.Active
                    ? "Could not verify Away grant (grant expired)"
                    : null;
        return new AwayUiSnapshot(
            IsAwayActive,
            entOk,
            eng.Config.HoldCeilingSeconds,
            new HashSet<string>(eng.Config.EnabledAgents, StringComparer.Ordinal),
            client.Status,
            routeStore.AuthorizedRoutes,
            eng.GrantStore.ActiveGrants,
            enr.Phase,
            // relay-capable phones currently connected over LAN — lets the UI clearly say
            // "connect this phone first" instead of silently dropping the enrolment request.
            host.Status.RelayCapablePhoneIDs ?? new HashSet<string>(),
            presence.IsDisplayAway,
            eng.LastAuditEvent?.SummaryLine,
            currentError,
            AllowedOnThisPc,
            subState,
            subIssue);
    }

    // MARK: - Inbound plumbing

    private void HandleHostRelayReply(string connectionId, AuthorizedPhone phone, PadRecord record)
    {
        var enr = EnsureInitialized().enrolment;
        // The reply is handled off the host's event thread. Errors are stored in lastError instead
        // of being thrown, and Changed fires either way.
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await enr.HandleRelayReplyAsync(connectionId, phone, record).ConfigureAwait(false);
                if (!result.IsSuccess)
                    lock (gate) lastError = DescribeEnrolmentError(result.Error, result.ErrorDetail);
                else
                    ReconcileSubscriptionAndClient();
            }
            catch (Exception ex) { lock (gate) lastError = ex.Message; }
            Changed?.Invoke();
        });
    }

    private void HandleHostAwayAnswer(string connectionId, AuthorizedPhone phone, JObj payload)
    {
        // A missing requestId or nonce becomes an empty string, so the result payload can always
        // be built.
        var requestId = (payload.Get("requestId") as JStr)?.Value ?? "";
        var nonce = (payload.Get("nonce") as JStr)?.Value ?? "";
        var (_, _, _, _, eng) = EnsureInitialized();
        _ = Task.Run(async () =>
        {
            try
            {
                var result = await AwayInbound
                    .AcceptLanAnswerAsync(phone.Id, payload, eng, phoneLabel: phone.Label)
                    .ConfigureAwait(false);
                log(result.IsApplied
                    ? $"AWAY LAN answer applied req={result.Applied?.RequestID} choice={result.Applied?.Choice.AuditLabel}"
                    : $"AWAY LAN answer refused req={requestId} kind={result.Refusal?.Kind} detail={result.Refusal?.Detail ?? ""}");
                var resultPayload = AwayInbound.LanAnswerResultPayload(requestId, nonce, result);
                host.SendAwayAnswerResult(connectionId, resultPayload);
            }
            catch (Exception ex)
            {
                log($"AWAY LAN answer error req={requestId} err={ex.Message}");
                // On an exception the phone still receives a refused result carrying the same
                // requestId and nonce.
                host.SendAwayAnswerResult(connectionId, J.O(
                    ("requestId", J.S(requestId)),
                    ("nonce", J.S(nonce)),
                    ("ok", J.B(false)),
                    ("status", J.S("refused")),
                    ("reason", J.S("refused"))));
            }
            Changed?.Invoke();
        });
    }

    private async Task HandleInboundRelayFrameAsync(AwayRelayInboundFrame frame)
    {
        // Force full engine init: without this, a cold relayClient could advance seq (OnInboundFrame)
        // while engine stays null, drop the frame below, but keep the cursor advanced — phone shows sent.
        var (_, _, client, _, eng) = EnsureInitialized();
        var result = await AwayInbound.AcceptAsync(frame.Envelope, eng).ConfigureAwait(false);
        log(result.IsApplied
            ? $"AWAY inbound applied req={result.Applied?.RequestID} choice={result.Applied?.Choice.AuditLabel}"
            : $"AWAY inbound refused kind={result.Refusal?.Kind} detail={result.Refusal?.Detail ?? ""}");
        // The cursor advances only after AcceptAsync returns, so a frame is acknowledged after the
        // engine has seen it, whether it was applied or refused. If AcceptAsync throws, the cursor
        // stays put and the frame can be delivered again.
        client.SetCursor(frame.Envelope.Route, frame.Seq);
        // Notify the UI so the snapshot reflects the frame as soon as the relay delivers it.
        Changed?.Invoke();
    }

    private async Task TickPresenceAsync()
    {
        if (disposed || engine is null) return;
        var snap = presence.Evaluate();
        // While away, presence polls at most every 10 s; otherwise at most every 2 s, the timer's
        // own period. For example, with the user away, ticks at 2, 4 and 6 s after a poll are
        // skipped.
        var interval = snap.IsAway ? 10.0 : 2.0;
        var now = DateTimeOffset.UtcNow;
        if (now - lastPresencePoll < TimeSpan.FromSeconds(interval)) return;
        lastPresencePoll = now;
        // A failed poll is ignored. lastPresencePoll is already set, so the next attempt waits a
        // full interval.
        try { await engine.PollPresenceAsync().ConfigureAwait(false); }
        catch { /* transient */ }
    }

    private void HandleTunnelInit(string tunnelId, string phoneId, string ep, string nonce, string sig)
    {
        var (_, _, client, _, _) = EnsureInitialized();
        var accept = host.AcceptRelayTunnelInit(tunnelId, phoneId, ComputerId, ep, nonce, sig,
            relayWrite: async (t, framed, ct) =>
            {
                // Every outbound record is encrypted with the tunnel's next sequence number before
                // it is sent to the relay.
                var (seq, ct2) = t.EncryptRecord(framed);
                var ok = await client.SendTunnelDataAsync(tunnelId, seq, ct2, ct).ConfigureAwait(false);
                // A refused send throws, so the host's tunnel writer sees a failure instead of
                // silent loss.
                if (!ok) throw new IOException("relay tunnel send failed");
            },
            relayClose: () => _ = client.SendTunnelCloseAsync(tunnelId, "host_closed", default),
            out var reject);
        // A null accept always produces a close frame, with reason "rejected" when the host gave
        // none.
        if (accept != null) _ = client.SendTunnelAcceptAsync(accept, default);
        else _ = client.SendTunnelCloseAsync(tunnelId, reject ?? "rejected", default);
    }

    // MARK: - LAN-first phone handoff

    /// <summary>
    /// Auto-enrols relay-capable phones connected over LAN that have no authorized route yet,
    /// when Away is active and allowed on this PC. Falls back to the host's current
    /// relay-capable set when none is passed.
    /// </summary>
    internal void TryAutoEnrolConnectedPhones(IReadOnlySet<string>? relayCapablePhoneIDs = null)
    {
        if (disposed || engine is null || entitlement is null || enrolment is null) return;
        var signed = account is { IsSignedIn: true } || customGrantProvider != null;
        // The same three gates as reconciliation: entitled (or a custom grant provider), signed
        // in, allowed on this PC, plus PhonePad active.
        if (!(customGrantProvider != null || entitlement.IsEntitled) || !signed || !AllowedOnThisPc || !isPhonePadActive()) return;
        var ids = relayCapablePhoneIDs ?? host.Status.RelayCapablePhoneIDs;
        if (ids is null || ids.Count == 0) return;
        foreach (var phoneId in ids)
        {
            // Only phones with an Authorized route are skipped. Phones with a route in any other
            // status are offered enrolment again.
            if (routeStore.AuthorizedRoutes.Any(r => r.PhoneId == phoneId && r.Status == RelayRouteStatus.Active))
                continue;
            var meta = phoneMetadataProvider?.Invoke(phoneId);
            // Without metadata the phone is enrolled as "Phone" on "ios".
            var label = meta?.Label ?? "Phone";
            var platform = meta?.Platform ?? "ios";
            enrolment.AutoEnrollConnectedPhone(phoneId, label, platform);
        }
    }

    private async Task TrySendHostRegisterAsync(RelayClient client, string fingerprint)
    {
        var host = string.IsNullOrWhiteSpace(Environment.MachineName) ? "Windows PC" : Environment.MachineName.Trim();
        if (await client.SendHostRegisterAsync(fingerprint, host).ConfigureAwait(false))
            lock (gate) lastRegisteredFingerprint = fingerprint;
    }

    // MARK: - Client/subscription reconciliation

    private void ReconcileSubscriptionAndClient()
    {
        // Skip until initialized: an idle periodic tick must not lazy-construct the engine +
        // Win32 idle probe. Real setting changes still go through UpdatePolicy → EnsureInitialized.
        if (disposed || engine is null || entitlement is null || relayClient is null) return;
        var client = relayClient;
        var ent = entitlement;
        // The account's device id takes priority; the entitlement's cached canonical id is used
        // only when no account id exists. A null or blank result leaves ComputerId as it is.
        var acct = account?.CurrentDeviceId ?? ent.Cached?.CanonicalMacId;
        AdoptCanonicalMacId(acct);
        var signed = (account is { IsSignedIn: true }) || (customGrantProvider != null);
        var subscribed = customGrantProvider != null || ent.IsEntitled;
        // Away is enabled only when all three hold: signed in (or a custom grant provider),
        // subscribed, and allowed on this PC. Turning any of them off leads to the teardown
        // branch.
        var enabled = signed && subscribed && AllowedOnThisPc;
        var eng = engine;
        var updated = eng.Config.Clone();
        updated.Enabled = enabled;
        updated.Subscribed = subscribed;
        updated.ComputerId = ComputerId;
        eng.UpdateConfig(updated);
        if (SyncGlobalHookSettings)
            AwayHookSettings.Configure(enabled, updated.HoldCeilingSeconds, updated.EnabledAgents);
        // Mirror Away enabled into PhonePadHost's allowRelay flag (diwne sensitiveCommandsEnabled).
        host.SetAllowRelayWhileAway(enabled);
        // Enabled path: start or restart the client, re-register only when the fingerprint has
        // changed, then enrol any phones already on the LAN. The early return skips the teardown
        // below.
        if (enabled)
        {
            // A client that is already Disconnected gets RestartIfRunning; Start then opens one
            // that was never started, and does nothing for a loop that runs.
            if (client.Status.Kind == RelayConnectionStatusKind.Disconnected)
                client.RestartIfRunning();
            client.Start();
            var fp = host.Status.Fingerprint;
            if (!string.IsNullOrEmpty(fp) && fp != lastRegisteredFingerprint)
                _ = TrySendHostRegisterAsync(client, fp);
            TryAutoEnrolConnectedPhones(null);
            return;
        }

        // Promote tunnels to iPad Home BEFORE peer teardown can clear locked admission (scan-driven
        // Away off while unlocked, or Away-off while locked without an Away-decision lock).
        if (host.IsDisplayAway)
            host.Locked(null);

        // Held requests are released as AwayDisabled before the relay connection drops, so no hold
        // waits on a phone that can no longer answer.
        _ = engine.DisableAndCancelAllAsync(AwayReleaseReason.AwayDisabled);
        client.Disconnect();
    }

    private static string DescribeEnrolmentError(RelayEnrolmentErrorKind? err, string? detail) => err switch
    {
        RelayEnrolmentErrorKind.MacLockedOrAway => "Unlock this computer before enabling Veltaro Away on a phone.",
        RelayEnrolmentErrorKind.PhoneNotConnected => "Connect that phone over cellular or local Wi-Fi first.",
        RelayEnrolmentErrorKind.PhoneUnsupported => "Update the Veltaro mobile app on that phone to enable Veltaro Away.",
        RelayEnrolmentErrorKind.OfferExpired => "The phone did not respond in time.",
        RelayEnrolmentErrorKind.BackendFailed => "Relay server rejected the enrolment request.",
        _ => detail ?? "Could not enable Veltaro Away for this phone.",
    };

    public void Dispose()
    {
        // Setting disposed first makes TickPresenceAsync, reconciliation and auto-enrol return
        // early while the timer and client are torn down.
        lock (gate) disposed = true;
        presenceTimer?.Dispose();
        relayClient?.Dispose();
        sleepAssertion.Dispose();
    }

    /// <summary>Claim-validate-mutate-commit against the live main-actor hold path.</summary>
    private sealed class SessionHoldDelegate : IAwayHoldDelegate
    {
        private readonly object gate = new();
        private DecisionServer? server;
        private SessionTracker? tracker;
        private readonly Dictionary<string, AwayHeldRequest> heldById = new();

        public void Attach(DecisionServer nextServer, SessionTracker nextTracker)
        {
            lock (gate)
            {
                server = nextServer;
                tracker = nextTracker;
            }
        }

        public void RecordHeld(HeldApproval h)
        {
            IReadOnlyList<AwayQuestionSpec>? questions = null;
            string digest;
            if (h.Questions is not null)
            {
                questions = h.Questions.Select(q => new AwayQuestionSpec(
                    q.Text, q.Header, q.MultiSelect,
                    q.Options.Select(o => o.Label).ToList())).ToList();
                // Questions use the question digest and approvals use the input digest. A missing
                // digest becomes an empty string.
                digest = h.Digest ?? "";
            }
            else
            {
                digest = h.InputDigest ?? "";
            }
            var held = new AwayHeldRequest(
                RequestID: h.RequestID, SessionUID: h.SessionUID,
                SessionTitle: h.CommandSummary, AgentID: h.Agent.RawValue,
                ToolName: h.ToolName, CommandSummary: h.CommandSummary,
                RequestText: h.RequestText ?? h.CommandSummary,
                InputDigest: digest, ReceivedAt: h.ReceivedAt,
                BaseDeadline: h.ReceivedAt.AddSeconds(h.IsQuestion ? 600 : 25),
                IsQuestion: h.IsQuestion,
                AllowSessionEligible: h.Agent != AgentKind.Codex,
                Questions: questions);
            lock (gate) heldById[h.RequestID] = held;
        }

        public void RecordReleased(string requestId)
        {
            lock (gate) heldById.Remove(requestId);
        }

        public void ExtendHold(string requestId, DateTimeOffset deadline)
        {
            SessionTracker? t; DecisionServer? s;
            lock (gate) { t = tracker; s = server; }
            // The session tracker takes priority; the decision server is used only when no tracker
            // is attached.
            if (t is not null)
            {
                t.ExtendAwayPendingApproval(requestId, deadline);
            }
            else
            {
                s?.ExtendPendingApproval(requestId, deadline);
            }
        }

        public void ReleaseHoldEarly(string requestId)
        {
            SessionTracker? t; DecisionServer? s;
            lock (gate) { t = tracker; s = server; }
            if (t is not null)
            {
                t.ReleaseAwayPendingApprovalEarly(requestId);
            }
            else
            {
                s?.ReleaseEarly(requestId);
            }
        }

        public bool IsSessionWaiting(string sessionUid, bool isQuestion)
        {
            lock (gate)
            {
                // Matches on both session and kind, so a held question does not count as a waiting
                // approval for the same session.
                return heldById.Values.Any(r => r.SessionUID == sessionUid && r.IsQuestion == isQuestion);
            }
        }

        public AwayHeldRequest? CurrentHeldRequest(string requestId)
        {
            lock (gate) return heldById.GetValueOrDefault(requestId);
        }

        public AwayDeliveryOutcome DeliverRelayApproval(string requestId, bool allow, DateTimeOffset extendedDeadline)
        {
            SessionTracker? t; DecisionServer? s;
            lock (gate) { t = tracker; s = server; }
            // Pending-id delivery only: an id absent from the live holds map (held -> expired ->
            // released or absolute cap) returns NO_PENDING. There is deliberately NO transcript
            // fallback (Swift Sessions, PendingApprovalWaiter.TryClaim) — completing an already
            // decided or expired tool call from a stale phone decision is exactly the un-live
            // decision a locked/asleep screen must never produce.
            var outcome = t is not null
                ? t.DeliverAwayApprovalDecision(requestId, allow)
                : s?.DeliverRelayApprovalDecision(requestId, allow) ?? ApprovalDecisionOutcome.Disabled;
            return outcome switch
            {
                ApprovalDecisionOutcome.Delivered or ApprovalDecisionOutcome.Sent =>
                    AwayDeliveryOutcome.Delivered,
                // "superseded" = the pending id is GONE from the live holds map (expired->released,
                // absolute cap, quarantine TTL, footer vanish): an expired hold can never be
                // preempted into a fabricated accept/deny (codex-review). The UI surfaces
                // SUPERSEDED as "expired before delivery" as designed.
                ApprovalDecisionOutcome.UnknownRequest =>
                    AwayDeliveryOutcome.UnknownRequest,
                ApprovalDecisionOutcome.Expired => AwayDeliveryOutcome.Expired,
                _ => AwayDeliveryOutcome.DeliveryFailed,
            };
        }

        public AwayDeliveryOutcome DeliverRelayQuestion(string requestId, string digest,
            IReadOnlyList<IReadOnlyList<int>> picks, DateTimeOffset extendedDeadline)
        {
            SessionTracker? t; DecisionServer? s;
            lock (gate) { t = tracker; s = server; }
            var outcome = t is not null
                ? t.DeliverAwayQuestionAnswer(requestId, digest, picks)
                : s?.DeliverRelayQuestionAnswer(requestId, digest, picks) ?? QuestionAnswerOutcome.Disabled;
            return outcome switch
            {
                QuestionAnswerOutcome.Delivered or QuestionAnswerOutcome.Sent => AwayDeliveryOutcome.Delivered,
                QuestionAnswerOutcome.UnknownRequest => AwayDeliveryOutcome.UnknownRequest,
                QuestionAnswerOutcome.Stale => AwayDeliveryOutcome.Expired,
                QuestionAnswerOutcome.Invalid => AwayDeliveryOutcome.Invalid,
                _ => AwayDeliveryOutcome.DeliveryFailed,
            };
        }
    }
}
