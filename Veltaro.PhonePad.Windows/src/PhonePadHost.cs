/*
 * Runs a phone pad server that listens for TLS connections on private-network addresses,
 * advertises itself over DNS-SD, and connects each phone's records to a PadEngine. Incoming bytes
 * go through a per-peer decoder into the engine. Engine output goes into per-peer mailboxes, and
 * one write loop per peer empties each mailbox. Relay tunnels are installed as synthetic peers
 * under ids from PadEngine.RelayConnectionId, so LAN and relay connections share the same mailbox,
 * write and close path. Mutable host state is guarded by `gate`, which public entry points take
 * through TryRun. Publish and PublishState merge bursts under `batchGate` before applying them
 * under `gate`. A two-second timer reconciles enablement with policy and expires stale peers and
 * tunnels.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Veltaro.PhonePad.Relay;
using Veltaro.Sessions;

namespace Veltaro.PhonePad.Windows;

/// <summary>Owns the phone pad TLS listener, relay tunnel peers, and DNS-SD advertisement.</summary>
public sealed class PhonePadHost : IDisposable
{
    /// <summary>
    /// Caps LAN and relay peers together: HandleConnection and AcceptRelayTunnelInit both refuse
    /// new peers once `peers` holds this many.
    /// </summary>
    const int MaxPeers = 8;
    /// <summary>
    /// Used as both the first delay and the period of the sweep timer.
    /// </summary>
    static readonly TimeSpan SweepInterval = TimeSpan.FromSeconds(2);

    // MARK: - Instance

    public PhonePadHostConfiguration Configuration { get; }

    /// <summary>
    /// Offered during the TLS handshake; a connection that negotiates any other protocol is dropped
    /// right after the handshake.
    /// </summary>
    private string Alpn => "veltaro-pad/2";

    /// <summary>
    /// DNS-SD service type registered by Advertise.
    /// </summary>
    private string ServiceType => "_veltaro-pad._tcp";

    private readonly PhonePadPolicyGate policy;

    // Mutable state is guarded by `gate`; pending batches and state by `batchGate`.
    private readonly object gate = new();
    /// <summary>
    /// Records handshake failures by exception signature and is cleared after the first successful
    /// handshake.
    /// </summary>
    private readonly RepeatedLogThrottle handshakeErrorThrottle;
    private readonly Timer sweep;
    private PadIdentity? identity;
    private PadEngine? engine;
    private readonly PadAvailabilityGate availabilityGate = new();
    /// <summary>
    /// Volatile because HandleConnection reads it before taking `gate`, and a failed handshake can
    /// replace it outside the lock.
    /// </summary>
    private volatile X509Certificate2? serverCertificate;
    /// <summary>
    /// Limits the key-unavailable fallback in HandleConnection to one attempt. ServerCertificateFor
    /// also sets it when it adopts a persisted copy, which rules that fallback out.
    /// </summary>
    private volatile bool certificateSwapped;
    /// <summary>
    /// Tracks outstanding input per connection: DeliverInput begins a ticket, CancelPeerInput
    /// reports whether one was cancelled, and InputDelivered completes it.
    /// </summary>
    private readonly PadInputDelivery inputDelivery = new(limit: 64);
    /// <summary>Provenance for the installed copy. We only adopt certificates made by PadServerCertificate.</summary>
    private X509Certificate2? persistedCertificate;
    /// <summary>
    /// The user's own wish; policy.EffectiveEnabled combines it with policy wherever enablement is
    /// decided.
    /// </summary>
    private bool userEnabled;
    private bool running;
    /// <summary>Set while the display is locked or the user is away.</summary>
    private bool displayAway;
    /// <summary>
    /// Changes Locked from a full engine stop to stopping only non-away-capable sessions, and lets
    /// Start run with no bind addresses.
    /// </summary>
    private bool allowRelayWhileAway;
    /// <summary>
    /// One listener per bind address, all sharing one port.
    /// </summary>
    private List<System.Net.Sockets.TcpListener> listeners = new();
    /// <summary>
    /// LAN peers are keyed by a fresh GUID string, relay peers by PadEngine.RelayConnectionId of
    /// their tunnel id.
    /// </summary>
    private readonly Dictionary<string, Peer> peers = new();
    /// <summary>
    /// Presentation lease per connection; DeliverInput hands the current lease, or null, to the
    /// input ticket.
    /// </summary>
    private readonly Dictionary<string, PadPresentationLease> presentations = new();
    /// <summary>
    /// Written by OpenRelayTunnel, consumed by AcceptRelayTunnelInit, and dropped by Sweep after 15
    /// seconds.
    /// </summary>
    private readonly Dictionary<string, PendingTunnel> pendingTunnels = new();
    /// <summary>
    /// Its token cancels accepts, reads, writes, handshakes and the close delay once Dispose runs.
    /// </summary>
    private readonly CancellationTokenSource disposed = new();
    /// <summary>
    /// Kept across engine restarts; ConfigureEngine replays it to each new engine.
    /// </summary>
    private PadHostStateKind availability = PadHostStateKind.Starting;
    private string? error;
    /// <summary>
    /// Address shown in QrEndpoint; null while stopped or while running relay-only with no
    /// addresses.
    /// </summary>
    private IPAddress? boundHost;
    private int boundPort;
    /// <summary>
    /// The address set of the last Start, which OnNetworkChanged compares against to decide whether
    /// to rebind.
    /// </summary>
    private IPAddress[] currentBindAddresses = Array.Empty<IPAddress>();
    private bool batchScheduled;
    private readonly object batchGate = new();
    /// <summary>
    /// Holds only the latest batch per layout; a second Publish for a layout before the drain
    /// replaces the first, frames included.
    /// </summary>
    private Dictionary<PadTileLayout, (int, int, string, List<(int, byte[])>, ulong, PadFocus?)> pendingBatches = new();
    private bool stateScheduled;
    /// <summary>
    /// Single slot: only the most recent PublishState before a drain reaches the engine.
    /// </summary>
    private (JObj Model, string[] Surfaces, string? Theme, int Page, int PageCount, string? Map, PadFocus Focus)? pendingState;
    /// <summary>
    /// Backing field for ApprovalRequested; whether it has subscribers feeds engine.ApprovalsOpen.
    /// </summary>
    private Action<PadApprovalRequest>? approvalRequested;

    /// <summary>Raised when a phone asks for approval; while subscribed, the engine keeps approvals open.</summary>
    public event Action<PadApprovalRequest>? ApprovalRequested
    {
        // Both accessors take `gate` so ApprovalsOpen is recomputed against a consistent `running`
        // and `displayAway`.
        add { lock (gate) { approvalRequested += value; UpdateApprovalsOpen(); } }
        remove { lock (gate) { approvalRequested -= value; UpdateApprovalsOpen(); } }
    }
    public event Action<string>? ApprovalEnded;
    public event Action<string>? ApprovalUnsupported;
    // The callbacks below run under `gate`.
    public event Action<string, int, bool, PadInputTicket>? InputReceived;
    public event Action<string>? InputCancelled;
    public event Action<string, PadDisplayProof>? Presented;
    public event Action<PhonePadStatus>? StateChanged;
    public event Action<string>? Log;
    /// <summary>
    /// Set on every failed handshake, and reset to null when the persisted certificate copy is
    /// installed.
    /// </summary>
    public Exception? LastHandshakeError { get; private set; }
    public string? LastPeerClose { get; private set; }
    /// <summary>
    /// Counts LAN and relay peers together.
    /// </summary>
    internal int PeerCount { get { lock (gate) return peers.Count; } }
    /// <summary>Adapter through which the relay reaches the engine's relay sessions.</summary>
    public IRelayLANTransport RelayTransport { get; }
    /// <summary>Relay replies, away answers and lost connections reported by the engine.</summary>
    public event Action<string, AuthorizedPhone, PadRecord>? OnRelayReply;
    public event Action<string, AuthorizedPhone, JObj>? OnAwayAnswer;
    public event Action<string>? OnConnectionLost;

    /// <summary>A phone's request for approval, raised through ApprovalRequested.</summary>
    public sealed record PadApprovalRequest(string ConnectionID, AuthorizedPhone Phone, string Code, bool ViaRelay);

    /// <summary>
    /// The sweep timer starts ticking here, so two seconds later Sweep applies
    /// policy.EffectiveEnabled even if SetEnabled was never called.
    /// </summary>
    public PhonePadHost(PhonePadHostConfiguration? configuration = null)
    {
        Configuration = configuration ?? new PhonePadHostConfiguration();
        handshakeErrorThrottle = new RepeatedLogThrottle(
            "PHONE_PAD peer handshake failed",
            line => Log?.Invoke(line));
        policy = new PhonePadPolicyGate(Configuration.Policy);
        // Timer callbacks run on the thread pool and go through TryRun, so Sweep always runs
        // holding `gate`.
        sweep = new Timer(_ => TryRun(Sweep), null, SweepInterval, SweepInterval);
        RelayTransport = new HostRelayTransport(this);
        // Removed again in Dispose; while attached, network changes can restart the listeners.
        Configuration.NetworkCategories.Changed += OnNetworkChanged;
    }

    public bool IsDisplayAway { get { lock (gate) return displayAway; } }

    /// <summary>
    /// Does nothing beyond a status report when no engine is running.
    /// </summary>
    public void DecideApproval(string connectionID, bool approve)
        => TryRun(() => { engine?.ApprovalDecided(connectionID, approve); Report(); });

    /// <summary>
    /// Falls back to empty limits with no second value while the host is stopped.
    /// </summary>
    public ApprovalLimits GetApprovalLimits()
    {
        lock (gate)
            return engine?.GetApprovalLimits()
                   ?? new ApprovalLimits(new Dictionary<string, double>(), null);
    }

    public void ResetApprovalHoldOff(byte[] publicKey)
        => TryRun(() => engine?.ResetApprovalHoldOff(publicKey));

    /// <summary>
    /// Approvals are open only while running, the display is present and someone listens to
    /// ApprovalRequested. For example, Locked sets displayAway and then calls this, which closes
    /// them. Callers hold `gate`.
    /// </summary>
    private void UpdateApprovalsOpen()
    {
        if (engine is not null)
            engine.ApprovalsOpen = running && !displayAway && approvalRequested is not null;
    }

    public PhonePadStatus Status
    {
        get
        {
            // When no engine exists, counts are zero and sets empty, but the image-key map is null
            // because it has no fallback.
            lock (gate)
            {
                return new PhonePadStatus(
                    running,
                    engine?.AuthenticatedCount ?? 0,
                    engine?.ConnectedPhoneIDs ?? new HashSet<string>(),
                    identity?.Fingerprint ?? engine?.Fingerprint,
                    error,
                    engine?.Layouts ?? new HashSet<PadTileLayout>(),
                    engine?.ImageKeys.ToDictionary(pair => pair.Key, pair => (IReadOnlySet<int>)pair.Value),
                    engine?.StateWanted ?? false,
                    engine?.RenderModes.ToDictionary(pair => pair.Key, pair => pair.Value)
                    ?? new Dictionary<string, PadRenderMode>(),
                    engine?.RelayCapablePhoneIDs ?? new HashSet<string>());
            }
        }
    }

    /// <summary>
    /// Start or Stop only runs when the combined enablement differs from `running`.
    /// </summary>
    public void SetEnabled(bool enabled) => TryRun(() => { userEnabled = enabled; ApplyEnablement(); });

    /// <summary>Forwards a host state change to the availability gate and the engine.</summary>
    public void SetAvailability(PadHostStateKind state) => TryRun(() =>
    {
        // An unchanged state returns early, so repeated calls send no duplicate reports.
        if (availability == state) return;
        availabilityGate.Set(state);
        availability = state;
        engine?.SetAvailability(state);
        Report();
    });

    /// <summary>
    /// Merges frame batches. Callers outside `gate` only write pendingBatches. The first caller
    /// after a drain schedules the apply step through TryRun, which waits for `gate`. Calls
    /// arriving while that caller waits only replace their layout's entry. With no layout given,
    /// the batch goes to Pad236.
    /// </summary>
    public void Publish(int page, int pageCount, string map, IEnumerable<(int Key, byte[] Bytes)> frames, ulong hostTimeUs, PadTileLayout? layout = null, PadFocus? focus = null)
    {
        var layoutKey = layout ?? PadTileLayout.Pad236;
        lock (batchGate)
        {
            // ToList enumerates the frames on the caller's thread, so a lazy sequence is never
            // enumerated later while `gate` is held.
            pendingBatches[layoutKey] = (page, pageCount, map, frames.ToList(), hostTimeUs, focus);
            if (batchScheduled) return; batchScheduled = true;
        }
        TryRun(() =>
        {
            Dictionary<PadTileLayout, (int, int, string, List<(int, byte[])>, ulong, PadFocus?)> pending;
            // Swapping the dictionary and clearing the flag together means any Publish after this
            // point schedules its own drain rather than being lost.
            lock (batchGate) { pending = pendingBatches; pendingBatches = new(); batchScheduled = false; }
            foreach (var (tileLayout, (batchPage, batchPageCount, batchMap, batchFrames, batchUs, batchFocus)) in pending)
            {
                // A batch sets the focus only when it carries one; a batch without focus keeps
                // the focus the last state publish set.
                engine?.UpdateLayout(batchPage, batchPageCount, batchMap, batchFocus, setsFocus: batchFocus is not null);
                // Every frame of a batch carries that batch's host timestamp and its own layout.
                foreach (var (key, bytes) in batchFrames)
                    engine?.Publish(key, bytes, batchUs, tileLayout);
            }
        });
    }

    /// <summary>
    /// Same merging scheme as Publish, with a single slot instead of one entry per layout.
    /// </summary>
    public void PublishState(JObj model, string[] surfaces, string? theme, int page, int pageCount, string? map, PadFocus focus)
    {
        lock (batchGate)
        {
            pendingState = (model, surfaces, theme, page, pageCount, map, focus);
            if (stateScheduled) return; stateScheduled = true;
        }
        TryRun(() =>
        {
            (JObj, string[], string?, int, int, string?, PadFocus)? state;
            lock (batchGate) { state = pendingState; pendingState = null; stateScheduled = false; }
            // The null check covers a drain that finds the slot already emptied by an earlier
            // drain.
            if (state is { } s) engine?.PublishState(s.Item1, s.Item2, s.Item3, s.Item4, s.Item5, s.Item6, s.Item7);
        });
    }

    /// <summary>Asks the engine to switch one phone's render mode.</summary>
    public void RequestRenderMode(string phoneID, PadRenderMode mode)
        => TryRun(() => engine?.RequestRenderMode(phoneID, mode));

    public void Reauthorize()
        => TryRun(() => { engine?.Reauthorize(); Report(); });

    /// <summary>
    /// Stop clears the identity and the engine. The next Sweep starts the host again if
    /// policy.EffectiveEnabled still returns true for userEnabled.
    /// </summary>
    public void SignedOut()
        => TryRun(() => Stop("signedOut"));

    public void SetAllowRelayWhileAway(bool allow)
        => TryRun(() => allowRelayWhileAway = allow);

    /// <summary>The user's terminal is locked. Stops the engine, or only its sessions that are not away-capable when relay use while away is allowed.</summary>
    public void Locked(IReadOnlySet<string>? confirmedPhoneIds = null)
        => TryRun(() =>
        {
            // Set before UpdateApprovalsOpen so approvals close before waiting approvals are
            // cancelled.
            displayAway = true;
            UpdateApprovalsOpen();
            engine?.CancelWaitingApprovals("notAuthorized");
            // confirmedPhoneIds is only used on the away-capable path; a plain lock stops every
            // session.
            if (!allowRelayWhileAway) engine?.Stop("locked");
            else engine?.StopNonAwayCapable("locked", confirmedPhoneIds);
            Report();
        });

    /// <summary>
    /// Unlike Locked, this never stops sessions and does not report status.
    /// </summary>
    public void SetDisplayAway(bool away)
        => TryRun(() =>
        {
            displayAway = away;
            UpdateApprovalsOpen();
            if (away) engine?.CancelWaitingApprovals("notAuthorized");
        });

    public void SendAwayAnswerResult(string connectionId, JObj payload)
        => TryRun(() => engine?.SendAwayAnswerResult(connectionId, payload));

    public void CancelInput()
        => TryRun(() => engine?.CancelAll());

    /// <summary>The bridge attempted to deliver the message accepted by InputReceived.</summary>
    public void InputDelivered()
        => TryRun(() => inputDelivery.Completed());

    /// <summary>Synchronous stop for app quit.</summary>
    public void Shutdown() { lock (gate) Stop("disabled"); }

    public void Dispose()
    {
        // Cancelling first ends the accept, read and write loops before state is torn down, and
        // disposing the timer keeps Sweep from restarting the host.
        disposed.Cancel();
        sweep.Dispose();
        Configuration.NetworkCategories.Changed -= OnNetworkChanged;
        // No report is sent during disposal.
        lock (gate) Stop("disabled", report: false);
        // Registrar failures during disposal are swallowed so the network monitor is still
        // disposed.
        try { Configuration.Registrar.Dispose(); } catch (PadException) { }
        Configuration.NetworkCategories.Dispose();
    }

    private void ApplyEnablement()
    {
        // Starts or stops only on a mismatch, so repeated calls with the same inputs do nothing.
        var want = policy.EffectiveEnabled(userEnabled);
        if (want && !running) Start();
        else if (!want && running) Stop("disabled");
    }

    /// <summary>
    /// Loads the identity, picks bind addresses, binds one port on all of them, creates the engine,
    /// starts accept loops and advertises. Any failure records a message in `error` and runs
    /// Stop("disabled"), so `running` stays false.
    /// </summary>
    private void Start()
    {
        if (running) return;
        try { identity = Configuration.Identity(); }
        catch (Exception error) when (error is PadException or InvalidOperationException or System.Security.Cryptography.CryptographicException or IOException or UnauthorizedAccessException)
        {
            // `this.error` because the catch variable shadows the field.
            this.error = "Phone pad identity could not start."; Stop("disabled"); return;
        }
        // Explicit BindAddresses in the configuration bypass the category and interface policy.
        var addresses = (Configuration.BindAddresses
                         ?? PadBindPolicy.BindAddresses(Configuration.NetworkCategories.Categories(), Configuration.InterfaceAddresses.Interfaces()))
            .ToArray();
        // Loopback is put first when allowed and not already present.
        if (Configuration.AllowLoopback && !addresses.Contains(IPAddress.Loopback))
            addresses = new[] { IPAddress.Loopback }.Concat(addresses).ToArray();
        currentBindAddresses = addresses;
        // With no addresses, relay-only mode runs the engine without listeners or advertisement,
        // but only when relay use while away is allowed.
        if (addresses.Length == 0)
        {
            if (allowRelayWhileAway)
            {
                listeners = new();
                boundPort = 0;
                boundHost = null;
                ConfigureEngine();
                running = true;
                UpdateApprovalsOpen();
                error = null;
                // TCP deliberately stays down while this address set is empty.
                Report();
                return;
            }
            error = "No private network to listen on."; Stop("disabled"); return;
        }
        // A fixed port wins over the stored default. Values outside 1024..65535 become 0, meaning
        // any free port. Example: 80 becomes 0. 5123 is tried first and, if any address fails to
        // bind, all addresses are bound again on a system-chosen port.
        var preferred = Configuration.FixedPort
                        ?? Configuration.Defaults.GetInt("veltaro.app.phonePadPort", 0);
        var port = preferred is >= 1024 and <= 65535 ? preferred : 0;
        var bound = BindAll(addresses, port) ?? (port == 0 ? null : BindAll(addresses, 0));
        if (bound is not (var boundListeners, var actualPort))
        { this.error = "Phone pad listener could not bind."; Stop("disabled"); return; }
        listeners = boundListeners;
        boundPort = actualPort;
        boundHost = addresses.FirstOrDefault(address => !IPAddress.IsLoopback(address)) ?? addresses[0];
        // Stores the actual port so the next Start tries to reuse it.
        Configuration.Defaults.SetInt("veltaro.app.phonePadPort", boundPort);
        ConfigureEngine();
        running = true;
        UpdateApprovalsOpen();
        error = null;
        // Each loop runs without being awaited and ends on its own when the listener stops or the
        // token is cancelled.
        foreach (var listener in listeners) AcceptLoop(listener);
        Advertise();
        Report();
    }

    /// <summary>
    /// Binds every address on one port with a backlog of 8. With port 0, the first listener's
    /// system-chosen port is reused for the rest. Example: A gets 51000, so B is bound on 51000.
    /// Any SocketException stops everything bound so far and returns null.
    /// </summary>
    private (List<System.Net.Sockets.TcpListener>, int)? BindAll(IPAddress[] addresses, int port)
    {
        var boundListeners = new List<System.Net.Sockets.TcpListener>();
        try
        {
            foreach (var address in addresses)
            {
                var listener = new System.Net.Sockets.TcpListener(address, port);
                listener.Start(8);
                boundListeners.Add(listener);
                if (port == 0) port = ((IPEndPoint)boundListeners[0].LocalEndpoint).Port;
            }
            return (boundListeners, ((IPEndPoint)boundListeners[0].LocalEndpoint).Port);
        }
        catch (SocketException)
        {
            foreach (var listener in boundListeners) listener.Stop();
            return null;
        }
    }

    /// <summary>
    /// Creates a fresh engine wired to this host. Its send, close, input and cancel callbacks feed
    /// Enqueue, ClosePeer, DeliverInput and CancelPeerInput. Its event hooks keep the presentation
    /// leases in step. Requires `identity` to be set.
    /// </summary>
    private void ConfigureEngine()
    {
        var identity = this.identity!;
        // May swap in a persisted certificate copy before any handshake uses it.
        serverCertificate = ServerCertificateFor(identity.Certificate);
        var authorizer = Configuration.Authorizer;

        engine = new PadEngine(
            authorizer,
            identity.Fingerprint,
            send: (id, record) => Enqueue(id, record),
            close: id => ClosePeer(id),
            input: (id, control, down) => DeliverInput(id, control, down),
            cancel: id => CancelPeerInput(id));
        // The engine starts with the host's current availability, not its own default.
        engine.SetAvailability(availability);
        engine.SendState = (id, records) =>
        {
            if (!peers.TryGetValue(id, out var peer)) return;
            // Replaces the peer's queued state records, then starts writing if the peer is idle.
            peer.Mailbox.SetState(records);
            Drain(id);
        };
        engine.OnPresented = (id, proof) =>
        {
            // A repeated proof for the same epoch and map keeps the existing valid lease.
            if (presentations.TryGetValue(id, out var existing)
                && existing.IsValid && existing.Epoch == proof.Epoch && existing.Map == proof.Map)
                return;
            // A new epoch or map replaces the lease, and Presented is raised only in that case.
            presentations[id] = new PadPresentationLease(proof.Epoch, proof.Map, null, availabilityGate);
            Presented?.Invoke(id, proof);
        };
        engine.OnHeldPresentationMapAdvanced = (id, map) =>
        {
            if (presentations.TryGetValue(id, out var lease)) lease.AdvanceMap(map);
        };
        // A deferred re-arm drops the lease without invalidating it, unlike
        // OnPresentationInvalidated.
        engine.OnPresentationRearmDeferred = id => presentations.Remove(id);
        engine.OnPresentationInvalidated = id =>
        {
            if (presentations.Remove(id, out var lease)) lease.Invalidate();
            CancelPeerInput(id);
        };
        // These read live fields, so later changes to displayAway or allowRelayWhileAway reach the
        // engine without rewiring.
        engine.IsDisplayAway = () => displayAway;
        engine.AllowRelayEnrolmentWhileAway = () => allowRelayWhileAway;
        engine.OnRelayReply = (id, phone, record) => OnRelayReply?.Invoke(id, phone, record);
        engine.OnAwayAnswer = (id, phone, payload) => OnAwayAnswer?.Invoke(id, phone, payload);
        engine.OnConnectionLost = id => OnConnectionLost?.Invoke(id);
        engine.OnApprovalRequested = (connId, phone, code, viaRelay) =>
            approvalRequested?.Invoke(new PadApprovalRequest(connId, phone, code, viaRelay));
        engine.OnApprovalEnded = id => ApprovalEnded?.Invoke(id);
        engine.OnApprovalUnsupported = id => ApprovalUnsupported?.Invoke(id);
        UpdateApprovalsOpen();
        // Any change in the engine's phone set triggers a status report.
        engine.OnPhonesChanged += Report;
    }

    /// <summary>
    /// Reuses the adopted copy when its thumbprint matches. Otherwise it asks PadServerCertificate
    /// for a persisted copy and falls back to the given certificate when none is produced. Adoption
    /// also marks the certificate as swapped.
    /// </summary>
    private X509Certificate2 ServerCertificateFor(X509Certificate2 certificate)
    {
        if (persistedCertificate is { } persisted && persisted.Thumbprint == certificate.Thumbprint)
            return persisted;
        var adopted = PadServerCertificate.PersistedCopy(certificate);
        if (adopted is null)
            return certificate;
        persistedCertificate = adopted;
        certificateSwapped = true;
        return adopted;
    }

    /// <summary>
    /// Registration uses an eight-second timeout. A PadException is recorded in `error`, but the
    /// host keeps running.
    /// </summary>
    private void Advertise()
    {
        try
        {
            Configuration.Registrar.Register(
                new DnsSdAdvertisement(Configuration.ServiceName, ServiceType,
                    Configuration.Domain, Dns.GetHostName(), boundPort,
                    PhonePadServiceContract.TxtValues(identity!.Fingerprint)),
                TimeSpan.FromSeconds(8));
        }
        catch (PadException error) { this.error = "DNS-SD advertisement failed: " + error.Message; }
    }

    /// <summary>
    /// Order matters: listeners stop first so no new peers arrive, then pending tunnels and peers
    /// are closed with relay notification still on. Approvals are closed before the engine stops,
    /// and the engine and identity are dropped. The server certificate fields are kept. Callers
    /// hold `gate`.
    /// </summary>
    private void Stop(string reason, bool report = true)
    {
        foreach (var listener in listeners) listener.Stop();
        listeners = new();
        pendingTunnels.Clear();
        foreach (var peer in peers.Values) SafeClose(peer);
        peers.Clear();
        presentations.Clear();
        if (engine is { } ended) ended.ApprovalsOpen = false;
        engine?.Stop(reason);
        engine = null;
        identity = null;
        boundHost = null;
        running = false;
        // Deregistration failures are ignored; Stop also runs when nothing was registered.
        TryDeregister();
        if (report) Report();
    }

    private void TryDeregister()
    {
        try { Configuration.Registrar.Deregister(TimeSpan.FromSeconds(3)); } catch (PadException) { }
    }

    /// <summary>Two-second safety net: deadlines, pending tunnels, and Start/Stop on policy changes.</summary>
    private void Sweep()
    {
        // Skips this tick if `gate` cannot be entered at once.
        if (!Monitor.TryEnter(gate)) return;
        try
        {
            var want = policy.EffectiveEnabled(userEnabled);
            // A stop ends this tick without ticking the engine or sweeping.
            if (running && !want) { Stop("disabled"); return; }
            if (!running && want) Start();
            engine?.Tick();
            var now = NowSeconds;
            // Snapshotted with ToList because ClosePeer can remove entries from `peers` while the
            // loop runs.
            foreach (var (id, peer) in peers.Where(pair => !pair.Value.PadOpened && now - pair.Value.OpenedAt >= 130).ToList())
                ClosePeer(id);
            foreach (var id in pendingTunnels.Where(pair => now - pair.Value.OpenedAt >= 15).Select(pair => pair.Key).ToList())
                pendingTunnels.Remove(id);
        }
        finally { Monitor.Exit(gate); }
    }

    // MARK: - Peers

    private async void AcceptLoop(System.Net.Sockets.TcpListener listener)
    {
        while (true)
        {
            System.Net.Sockets.TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(disposed.Token); }
            catch (Exception error) { LastPeerClose = "accept-loop: " + error.GetType().Name + ": " + error.Message; break; }
            _ = Task.Run(() => HandleConnection(client));
        }
    }

    /// <summary>
    /// Admits the connection under `gate`, then does the TLS handshake outside the lock, checks
    /// ALPN, and feeds decoded records to the engine until EOF or failure. Every exit path after
    /// admission removes the peer, either through PeerLost or through explicit removal.
    /// </summary>
    private async Task HandleConnection(System.Net.Sockets.TcpClient client)
    {
        // Captured before locking so the handshake uses the certificate current at accept time.
        var certificate = serverCertificate;
        string? id = null;
        Peer? peer = null;
        lock (gate)
        {
            var address = (client.Client.RemoteEndPoint as IPEndPoint)?.Address;
            // Rejects when stopped, at MaxPeers, without a certificate, or when PadBindPolicy
            // refuses the remote address. The reason string omits the address check.
            if (!running || address is null || !PadBindPolicy.AllowsPeer(address) || peers.Count >= MaxPeers || certificate is null)
            {
                var reason = "rejected:running=" + running + ",peers=" + peers.Count + ",cert=" + (certificate is not null);
                LastPeerClose = reason;
                SafeClose(client);
                return;
            }
            id = Guid.NewGuid().ToString("d");
            // Disposing the SslStream also disposes the network stream beneath it.
            peer = new Peer { Client = client, Stream = new System.Net.Security.SslStream(client.GetStream(), false), OpenedAt = NowSeconds, PeerAddress = address.ToString() };
            peers[id] = peer;
            // Lets the engine learn which frames the mailbox discarded for this connection.
            peer.Mailbox.OnFrameDropped = record => engine?.FrameDropped(id, record);
        }
        try
        {
            // TLS 1.2 or 1.3 only, no client certificate and no revocation check; the phone's
            // identity is left to the pad protocol.
            await peer!.Stream.AuthenticateAsServerAsync(new System.Net.Security.SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ApplicationProtocols = new() { new System.Net.Security.SslApplicationProtocol(Alpn) },
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                ClientCertificateRequired = false,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            }, disposed.Token);
        }
        catch (AuthenticationException error) when (PadServerCertificate.KeyUnavailable(error) && !certificateSwapped)
        {
            // The server key was unavailable: install the persisted copy once for later handshakes
            // and drop this peer.
            certificateSwapped = true;
            // Installed only for later handshakes; this peer is dropped either way.
            var swapped = PadServerCertificate.PersistedCopy(certificate);
            if (swapped is not null) serverCertificate = swapped;
            // Clears the error when the copy was installed, so a successful recovery shows no
            // handshake error.
            LastHandshakeError = swapped is null ? error : null;
            Log?.Invoke("PHONE_PAD peer handshake failed: server key unavailable, persisted copy " + (swapped is null ? "failed" : "installed"));
            PeerLost(id!, notifyRelay: true);
            return;
        }
        catch (Exception error)
        {
            LastHandshakeError = error;
            handshakeErrorThrottle.Record(
                RepeatedLogThrottle.ExceptionSignature(error),
                "PHONE_PAD peer handshake failed: " + error.GetType().Name
                + (error.InnerException is null ? "" : " / " + error.InnerException.GetType().Name));
            PeerLost(id!, notifyRelay: true);
            return;
        }
        // A success resets the throttle so the next failure is logged again.
        handshakeErrorThrottle.Clear();
        // A client that offers no matching protocol negotiates an empty one, which fails this
        // comparison.
        if (peer!.Stream.NegotiatedApplicationProtocol.ToString() != Alpn)
        {
            // Removed directly rather than through PeerLost, so no input is cancelled and no
            // report is sent.
            lock (gate) { engine?.Lost(id!, countAsUnanswered: true); peers.Remove(id!); }
            LastPeerClose = "alpn:" + peer.Stream.NegotiatedApplicationProtocol.ToString();
            SafeClose(peer);
            return;
        }
        // Reported after the handshake, since only then can the peer exchange records.
        Report();
        // One 64 KiB buffer per connection; each read hands the decoder a copied slice of just the
        // bytes read.
        var buffer = new byte[64 * 1024];
        try
        {
            while (true)
            {
                var length = await peer.Stream.ReadAsync(buffer, disposed.Token);
                // A zero-length read means the phone closed its side.
                if (length == 0) break;
                List<PadRecord> records;
                try { records = peer.Decoder.Receive(buffer[..length]); }
                catch (PadException) { LastPeerClose = "protocol"; lock (gate) { engine?.Terminate(id!, "protocol", true); } break; }
                // Records are applied under `gate` so engine callbacks see consistent host state.
                lock (gate) ReceiveRecords(id!, peer, records);
            }
        }
        catch (Exception) { }
        LastPeerClose ??= "eof";
        PeerLost(id!, notifyRelay: true);
    }

    /// <summary>
    /// The first record of a LAN peer opens its pad session with the remote address before any
    /// record reaches the engine. Relay peers are created already opened.
    /// </summary>
    private void ReceiveRecords(string id, Peer peer, List<PadRecord> records)
    {
        foreach (var record in records)
        {
            if (!peer.PadOpened) { engine?.Open(id, peer.PeerAddress); peer.PadOpened = true; }
            engine?.Receive(id, record);
        }
    }

    /// <summary>
    /// Cancels input, tells the engine, and removes and closes the peer. notifyRelay false keeps
    /// the relay close callback from running. A second call finds no peer but still informs the
    /// engine and reports.
    /// </summary>
    private void PeerLost(string id, bool notifyRelay = true)
    {
        lock (gate)
        {
            CancelPeerInput(id);
            engine?.Lost(id, countAsUnanswered: true);
            if (peers.Remove(id, out var peer))
            {
                if (!notifyRelay) peer.NotifyRelayOnClose = false;
                SafeClose(peer);
            }
            Report();
        }
    }

    /// <summary>
    /// Routes engine output into the peer's mailbox. Frames are keyed by their first payload byte,
    /// or 0 for an empty payload. A HostState record with available false suppresses queued
    /// presentation. Any PadException drops the peer.
    /// </summary>
    private void Enqueue(string id, PadRecord record)
    {
        lock (gate)
        {
            if (!peers.TryGetValue(id, out var peer)) return;
            try
            {
                if (record.Type == PadType.Frame)
                    peer.Mailbox.Frame(record.Payload.Length > 0 ? record.Payload[0] : 0, record);
                else
                {
                    // A control record that marks the pad unavailable suppresses any queued presentation.
                    if (record.Type == PadType.HostState && record.Object()?.Get("available") is JBool { Value: false })
                        peer.Mailbox.SuppressPresentation();
                    if (record.Type == PadType.Layout) peer.Mailbox.Layout(record);
                    else peer.Mailbox.Control(record);
                }
            }
            catch (PadException)
            {
                if (peers.Remove(id, out var dropped)) SafeClose(dropped);
                engine?.Lost(id, countAsUnanswered: true);
                return;
            }
        }
        // Drain takes `gate` itself, so it runs after the lock above is released.
        Drain(id);
    }

    /// <summary>
    /// Starts a write loop only when the peer is idle and has something queued; `Writing` keeps it
    /// to one writer per peer. An idle closing peer with an empty mailbox is removed here.
    /// </summary>
    private void Drain(string id)
    {
        Peer peer; byte[] bytes;
        lock (gate)
        {
            if (!peers.TryGetValue(id, out peer) || peer.Writing) return;
            // Null from the mailbox is treated as an empty record so both cases follow the same
            // path.
            bytes = peer.Mailbox.Next()?.Encoded() ?? Array.Empty<byte>();
            if (bytes.Length == 0)
            {
                if (peer.Closing && peers.Remove(id)) SafeClose(peer);
                return;
            }
            peer.Writing = true;
        }
        _ = WriteLoop(id, peer, bytes);
    }

    /// <summary>
    /// Sends through the relay callback or the TLS stream. After each write it takes the next
    /// record under `gate` and clears `Writing` only when the mailbox is empty. Any write failure
    /// drops the peer.
    /// </summary>
    private async Task WriteLoop(string id, Peer peer, byte[] first)
    {
        var bytes = first;
        while (true)
        {
            try
            {
                if (peer.RelayWrite is { } relayWrite)
                    await relayWrite(bytes, disposed.Token);
                else
                {
                    // Each record is flushed on its own so it leaves without waiting for more.
                    await peer.Stream.WriteAsync(bytes, disposed.Token);
                    await peer.Stream.FlushAsync(disposed.Token);
                }
            }
            catch (Exception) { PeerLost(id); return; }
            lock (gate)
            {
                var next = peer.Mailbox.Next()?.Encoded() ?? Array.Empty<byte>();
                if (next.Length == 0)
                {
                    peer.Writing = false;
                    // A closing peer is removed only after its last queued record has been
                    // written. This is what lets the close record reach the phone before the
                    // socket goes. A peer replaced under the same id meanwhile is left in place.
                    if (peer.Closing && peers.TryGetValue(id, out var live) && ReferenceEquals(live, peer) && peers.Remove(id)) SafeClose(peer);
                    break;
                }
                bytes = next;
            }
        }
    }

    /// <summary>
    /// Marks the peer closing, discards queued frames, and starts draining so the close record is
    /// sent. A 0.5-second backstop removes the peer even if the write never finishes.
    /// </summary>
    private void ClosePeer(string id)
    {
        CancelPeerInput(id);
        if (!peers.TryGetValue(id, out var peer)) return;
        peer.Closing = true;
        // Drop queued frames but keep the close record.
        peer.Mailbox.ClearFrames();
        Drain(id);
        // Give the close record half a second to drain, then drop the peer regardless.
        _ = Task.Delay(TimeSpan.FromSeconds(0.5), disposed.Token).ContinueWith(_ =>
        {
            lock (gate)
            {
                // The identity check avoids removing or closing a peer that was replaced under the
                // same id during the delay.
                if (peers.TryGetValue(id, out var stuck) && ReferenceEquals(stuck, peer) && peers.Remove(id))
                    SafeClose(stuck);
            }
        }, TaskScheduler.Default);
    }

    /// <summary>
    /// InputCancelled is raised only when a ticket was actually outstanding for this connection.
    /// </summary>
    private void CancelPeerInput(string id)
    {
        if (inputDelivery.Cancel(id)) InputCancelled?.Invoke(id);
    }

    /// <summary>
    /// Drops input when policy disallows it. The lease may be null when nothing was presented. A
    /// PadException from Begin terminates the session as a protocol error.
    /// </summary>
    private void DeliverInput(string id, int control, bool down)
    {
        if (!policy.InputAllowed) return;
        PadInputTicket ticket;
        try
        {
            ticket = inputDelivery.Begin(
                id, presentations.GetValueOrDefault(id));
        }
        catch (PadException)
        {
            engine?.Terminate(id, "protocol", true);
            return;
        }
        InputReceived?.Invoke(id, control, down, ticket);
    }

    /// <summary>
    /// Builds a fresh status snapshot, which takes `gate`, on every report.
    /// </summary>
    private void Report() => StateChanged?.Invoke(Status);

    private void OnNetworkChanged()
    {
        if (!Configuration.MonitorNetwork || Configuration.BindAddresses is not null) return;
        TryRun(() =>
        {
        if (!running || boundHost is not null && IPAddress.IsLoopback(boundHost)) return;
        var addresses = PadBindPolicy.BindAddresses(Configuration.NetworkCategories.Categories(),
            Configuration.InterfaceAddresses.Interfaces()).ToArray();
        if (Configuration.AllowLoopback) addresses = new[] { IPAddress.Loopback }.Concat(addresses).ToArray();
        if ((addresses.Length == 0 && !allowRelayWhileAway) || addresses.SequenceEqual(currentBindAddresses)) return;
        // Stop without a report; Start reports the result.
        Stop("disabled", report: false);
        // Start() rebinds on the changed addresses.
        Start();
        });
    }

    /// <summary>
    /// Monitor is reentrant, so both branches run the action holding `gate`; the first avoids a
    /// nested lock.
    /// </summary>
    private void TryRun(Action action)
    {
        // Runs directly when the gate is already held; otherwise takes the gate first.
        if (Monitor.IsEntered(gate)) { action(); return; }
        lock (gate) action();
    }

    // MARK: - Helpers

    private static void SafeClose(Peer peer)
    {
        if (peer.NotifyRelayOnClose)
            try { peer.RelayClose?.Invoke(); } catch (Exception) { }
        try { peer.Tunnel?.Dispose(); } catch (Exception) { }
        // TcpClient owns the socket beneath the TLS layer; disposing only SslStream leaves it open.
        try { peer.Stream?.Dispose(); } catch (Exception) { }
        try { peer.Client?.Dispose(); } catch (Exception) { }
    }

    /// <summary>
    /// LAN peers carry Client and Stream; relay peers carry Tunnel, RelayWrite and RelayClose and
    /// have no stream. The flag fields are read and written under `gate`.
    /// </summary>
    private sealed class Peer
    {
        public TcpClient? Client { get; init; }
        public SslStream? Stream { get; init; }
        /// <summary>Non-null when the stream is a relay tunnel, not a TLS stream.</summary>
        public Func<byte[], CancellationToken, Task>? RelayWrite { get; init; }
        /// <summary>Tear down the relay tunnel when this peer closes.</summary>
        public Action? RelayClose { get; init; }
        /// <summary>The relay tunnel that owns <see cref="RelayWrite"/>.</summary>
        public RelayPadTunnel? Tunnel { get; init; }
        /// <summary>
        /// Cleared when the relay already knows the tunnel is gone, so SafeClose does not call back
        /// into it.
        /// </summary>
        public bool NotifyRelayOnClose { get; set; } = true;
        /// <summary>
        /// One decoder per peer, fed each chunk read from that peer in order.
        /// </summary>
        public PadDecoder Decoder { get; } = new();
        public PadMailbox Mailbox { get; } = new();
        public bool Writing, Closing, PadOpened;
        /// <summary>
        /// In NowSeconds units; Sweep uses it for the 130-second opening limit.
        /// </summary>
        public double OpenedAt;
        public string PeerAddress = "";
    }

    /// <summary>A tunnel under construction keeps its phone id so the transport can validate the exchange.</summary>
    private sealed record PendingTunnel(
        string TunnelId, string PhoneId, string? PhoneEdPub, string? MacId, double OpenedAt);

    /// <summary>
    /// Based on the monotonic tick count, so wall-clock changes do not affect the expiry rules.
    /// </summary>
    static double NowSeconds => Environment.TickCount64 / 1000.0;

    public string? QrEndpoint()
    {
        lock (gate)
        {
            if (!running || boundHost is null) return null;
            var host = boundHost.AddressFamily == AddressFamily.InterNetworkV6 ? "[" + boundHost + "]" : boundHost.ToString();
            return "tls://" + host + ":" + boundPort.ToString();
        }
    }

    // MARK: - Pad relay transport.

    /// <summary>The transport adapter; every call runs under the gate.</summary>
    private sealed class HostRelayTransport : IRelayLANTransport
    {
        private readonly PhonePadHost host;
        public HostRelayTransport(PhonePadHost host) => this.host = host;
        public (string ConnectionId, bool AcceptsRelayPayload)? ConnectedRelaySession(string phoneId)
        { (string, bool)? value = null; host.TryRun(() => value = host.engine?.ConnectedRelaySession(phoneId)); return value; }
        public RelayEnrolmentResult<string> SendRelayOffer(string phoneId, PadRecord record)
        { RelayEnrolmentResult<string>? value = null; host.TryRun(() => value = host.engine?.SendRelayOffer(phoneId, record) ?? RelayEnrolmentResult<string>.Failure(RelayEnrolmentErrorKind.PhoneNotConnected)); return value ?? RelayEnrolmentResult<string>.Failure(RelayEnrolmentErrorKind.PhoneNotConnected); }
        public RelayEnrolmentResult<bool> SendRelayRoute(string connectionId, string phoneId, PadRecord record)
        { RelayEnrolmentResult<bool>? value = null; host.TryRun(() => value = host.engine?.SendRelayRoute(connectionId, phoneId, record) ?? RelayEnrolmentResult<bool>.Failure(RelayEnrolmentErrorKind.PhoneNotConnected)); return value ?? RelayEnrolmentResult<bool>.Failure(RelayEnrolmentErrorKind.PhoneNotConnected); }
    }

    /// <summary>
    /// Ignored while stopped. A repeated tunnel id overwrites the earlier entry and restarts its
    /// 15-second expiry.
    /// </summary>
    public void OpenRelayTunnel(string tunnelId, string phoneId, string? phoneEdPubBase64, string? macId)
    {
        lock (gate)
        {
            if (!running || identity is null || engine is null) return;
            pendingTunnels[tunnelId] = new PendingTunnel(tunnelId, phoneId, phoneEdPubBase64, macId, NowSeconds);
        }
    }

    /// <summary>Verify the single `tunnelInit`, install an established tunnel through a synthetic peer so
    /// <see cref="Enqueue"/>/<see cref="Drain"/>/<see cref="ReceiveRecords"/> stay the only mailbox writer,
    /// and hand back the `tunnelAccept` payload — or a reason.</summary>
    public RelayTunnelAcceptMessage? AcceptRelayTunnelInit(
        string tunnelId, string? phoneIdFromRelay, string? fallbackMacId,
        string epBase64, string nonceBase64, string sigBase64,
        Func<RelayPadTunnel, byte[], CancellationToken, Task> relayWrite,
        Action relayClose, out string? failureReason)
    {
        // Defaults to no reason; every failure path below sets one before returning null.
        failureReason = null;
        lock (gate)
        {
            // Removed before any check, so each pending entry is used at most once whatever the
            // outcome.
            pendingTunnels.Remove(tunnelId, out var pending);
            if (!running || identity is null || engine is null) { failureReason = "host_stopped"; return null; }
            if (peers.Count >= MaxPeers) { failureReason = "busy"; return null; }
            // Values recorded by OpenRelayTunnel take priority over those supplied with the init
            // message.
            var phoneId = !string.IsNullOrWhiteSpace(pending?.PhoneId) ? pending!.PhoneId : phoneIdFromRelay;
            if (string.IsNullOrWhiteSpace(phoneId)) { failureReason = "missing_phone_id"; return null; }
            var macId = !string.IsNullOrWhiteSpace(pending?.MacId) ? pending!.MacId : fallbackMacId;
            byte[]? phoneEdPub = null;
            if (!string.IsNullOrWhiteSpace(pending?.PhoneEdPub))
            {
                // A pending key that is not valid base64 fails the whole exchange.
                try { phoneEdPub = Convert.FromBase64String(pending!.PhoneEdPub!); }
                catch (FormatException) { failureReason = "invalid_phone_key"; return null; }
            }
            // The admission check calls the engine live, so it follows whichever engine exists
            // when the tunnel consults it.
            var tunnel = new RelayPadTunnel(tunnelId, macId, identity.Fingerprint,
                phoneId, identity, Configuration.Authorizer, phoneEdPub,
                null, null, null,
                (candidatePhoneId, candidateKey) =>
                    engine?.CandidateAdmissible(candidatePhoneId, candidateKey) ?? false);
            RelayTunnelAcceptMessage response;
            try
            {
                response = tunnel.AcceptInit(epBase64, nonceBase64, sigBase64);
            }
            catch (RelayTunnelException error)
            {
                // The failed tunnel is disposed, and the exception kind becomes the reason.
                tunnel.Dispose();
                failureReason = error.Kind.ToString();
                return null;
            }
            var connId = PadEngine.RelayConnectionId(tunnelId);
            // A reconnect replaces any peer still attached to this tunnel id, without notifying the
            // relay about the old one.
            if (peers.Remove(connId, out var orphan))
            {
                orphan.NotifyRelayOnClose = false;
                SafeClose(orphan);
                // The engine forgets the old session before the new peer takes over the id.
                engine.Lost(connId, countAsUnanswered: true);
            }
            var peer = new Peer
            {
                Tunnel = tunnel,
                PeerAddress = connId,
                OpenedAt = NowSeconds,
                PadOpened = true,
                RelayWrite = (bytes, ct) => relayWrite(tunnel, bytes, ct),
                RelayClose = relayClose,
            };
            // Frame drops are reported under the relay connection id, matching LAN peers.
            peer.Mailbox.OnFrameDropped = record => engine?.FrameDropped(connId, record);
            // Registered before OpenRelaySession so engine output for the new session finds its
            // peer.
            peers[connId] = peer;
            // The handshake succeeded, so the relay session opens only now.
            engine.OpenRelaySession(tunnelId);
            Report();
            return response;
        }
    }

    /// <summary>
    /// Decrypts outside `gate`, then applies records only if the same peer object is still
    /// registered; a peer replaced meanwhile gets nothing. A decryption failure drops the peer with
    /// relay notification on.
    /// </summary>
    public void ReceiveRelayTunnelData(string tunnelId, ulong seq, string ctBase64)
    {
        var connId = PadEngine.RelayConnectionId(tunnelId);
        Peer peer; RelayPadTunnel tunnel;
        lock (gate)
        {
            if (!peers.TryGetValue(connId, out peer!)) return;
            if (peer.Tunnel is not { } verified) return;
            tunnel = verified;
        }
        List<PadRecord> records;
        try { records = tunnel.DecryptRecord(seq, ctBase64); }
        catch (RelayTunnelException) { PeerLost(connId); return; }
        lock (gate)
        {
            if (!peers.TryGetValue(connId, out var live) || !ReferenceEquals(live, peer)) return;
            ReceiveRecords(connId, live, records);
        }
    }

    /// <summary>
    /// Closed at the relay's request, so the relay is not called back.
    /// </summary>
    public void CloseRelayTunnel(string tunnelId)
    {
        var connId = PadEngine.RelayConnectionId(tunnelId);
        lock (gate) pendingTunnels.Remove(tunnelId);
        PeerLost(connId, notifyRelay: false);
    }

    /// <summary>Every relay synthetic id uses one exact prefix; ordinary LAN peer ids have no such shape.</summary>
    public void CloseAllRelayTunnels()
    {
        List<string> tunnels;
        lock (gate)
        {
            pendingTunnels.Clear();
            tunnels = peers.Keys.Where(k => k.StartsWith("relay:", StringComparison.Ordinal)).ToList();
        }
        // The relay already knows these tunnels are gone, so it is not notified again.
        foreach (var id in tunnels) PeerLost(id, notifyRelay: false);
    }

    /// <summary>True for an authenticated relay tunnel of an enrolled away phone, or for an authorized
    /// LAN connection of a confirmed phone.</summary>
    public bool IsAuthenticatedRelayOrAwayConnection(
        string connectionId,
        Func<string, bool>? isEnrolledAwayPhone = null,
        Func<string, bool>? isConfirmedLanPhone = null)
    {
        // Relay tunnels pass when no enrolment check is given or the check accepts the phone. LAN
        // connections need a LAN check, engine authorization and that check's approval. Unknown
        // connections and a stopped host return false.
        lock (gate)
        {
            if (engine is null || engine.PhoneIdForConnection(connectionId) is not { } phoneId) return false;
            if (engine.IsRelayTunnelConnection(connectionId))
                return isEnrolledAwayPhone is null || isEnrolledAwayPhone(phoneId);
            return isConfirmedLanPhone is not null
                && engine.IsAuthorizedPhoneConnection(connectionId) && isConfirmedLanPhone(phoneId);
        }
    }

    /// <summary>
    /// Used for connections rejected before any Peer exists.
    /// </summary>
    private static void SafeClose(System.Net.Sockets.TcpClient client)
    {
        try { client.Dispose(); }
        catch (Exception) { }
    }
}
