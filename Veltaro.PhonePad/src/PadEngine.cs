using Veltaro.PhonePad.Relay;

namespace Veltaro.PhonePad;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// A phone reaching the Pad. Anything unexpected — a record out of order, an
/// unknown type, a bad signature, a grid that does not match — ends the
/// connection. There is no attempt to continue past a protocol error.
/// </summary>
public sealed class PadEngine
{
    /// <summary>Seconds a request waits for the Mac's answer.</summary>
    private const double ApprovalWaitSeconds = 120;

    /// <summary>Hold-offs per phone that never answered, and the total asking.
    /// An unanswered pairing costs the Mac a banner and nothing else, so
    /// asking forever is a banner a minute forever.</summary>
    private const double ApprovalBackoffFirstSeconds = 60;
    private const double ApprovalBackoffSecondSeconds = 300;
    private const int MaxGlobalApprovalRequests = 6;
    private const double GlobalApprovalWindowSeconds = 600;

    private readonly IPadAuthorizer authorizer;
    private readonly Func<double> now;
    private readonly Func<DateTimeOffset> wallNow;
    private readonly Action<string, PadRecord> send;
    private readonly Action<string> close;
    private readonly Action<string, int, bool> input;
    private readonly Action<string> cancel;
    private PadHostStateKind availability;
    private string? owner;
    private int page;
    private PadFocus? focus;
    private uint epoch = 1;
    private int pageCount = 1;
    private string map = "";
    private JObj? stateModel;
    private string[] stateSurfaces = new string[9];
    private string stateTheme = "";
    private readonly Dictionary<PadTileLayout, Dictionary<int, (byte[] Data, ulong At)>> frames = new();
    private readonly Dictionary<PadTileLayout, PadFocusGeometry?> focusGeometries = new();
    private readonly Dictionary<string, Session> sessions = new();
    private readonly Dictionary<string, List<double>> failures = new();
    private readonly Dictionary<string, (int Count, double Until)> approvalBackoffs = new(StringComparer.Ordinal);
    private readonly List<double> approvalPromptTimes = new();
    public string Fingerprint { get; }
    /// <summary>A diagnostic line as it happens, whether or not anyone is
    /// listening.</summary>
    public static event Action<string>? Diagnostic;
    public Action<string, List<PadRecord>>? SendState { get; set; }
    public Action<string, PadDisplayProof>? OnPresented { get; set; }
    public Action<string, string>? OnHeldPresentationMapAdvanced { get; set; }
    public Action<string>? OnPresentationRearmDeferred { get; set; }
    public Action<string>? OnPresentationInvalidated { get; set; }
    public Action? OnPhonesChanged { get; set; }
    /// <summary>Whether the user currently allows asking from the Pad at all.
    /// Layout requests from already-trusted phones are unaffected.</summary>
    public bool ApprovalsOpen { get; set; }
    /// <summary>A waiting phone's code now stands for a decision. The bool is
    /// whether the request came over a relay tunnel.</summary>
    public Action<string, AuthorizedPhone, string, bool>? OnApprovalRequested { get; set; }
    /// <summary>A waiting phone's request has ended. The Mac dismisses any
    /// banner it left on screen, so a dead banner is never tappable.</summary>
    public Action<string>? OnApprovalEnded { get; set; }
    /// <summary>A candidate phone that did not declare approval support. It is
    /// refused here, and the Mac can tell the person why: a refusal the user
    /// never explained reads as the Pad being broken, which it is not.</summary>
    public Action<string>? OnApprovalUnsupported { get; set; }
    // MARK: Relay

    /// <summary>Whether this Mac will do relay enrolment at all.</summary>
    public bool RelaySupported { get; set; } = true;
    /// <summary>Whether the display is currently away. Defaults to
    /// "the display is present".</summary>
    public Func<bool> IsDisplayAway { get; set; } = () => false;
    /// <summary>Whether relay enrolment may proceed while the display is
    /// away. False by default.</summary>
    public Func<bool> AllowRelayEnrolmentWhileAway { get; set; } = () => false;
    /// <summary>Invoked for an authenticated, relay-capable phone's relay
    /// reply. On any other connection the record is a protocol violation.</summary>
    public Action<string, AuthorizedPhone, PadRecord>? OnRelayReply { get; set; }
    /// <summary>A paired phone's answer to the away surface's question over
    /// its existing authenticated socket.</summary>
    public Action<string, AuthorizedPhone, JObj>? OnAwayAnswer { get; set; }
    /// <summary>A phone connection is gone.</summary>
    public Action<string>? OnConnectionLost { get; set; }

    public PadEngine(IPadAuthorizer authorizer, string fingerprint, Action<string, PadRecord> send,
        Action<string> close, Action<string, int, bool> input, Action<string> cancel,
        Func<double>? now = null, Func<DateTimeOffset>? wallNow = null)
    {
        this.authorizer = authorizer;
        Fingerprint = fingerprint;
        this.now = now ?? DefaultNow;
        this.wallNow = wallNow ?? (() => DateTimeOffset.UtcNow);
        this.send = send;
        this.close = close;
        this.input = input;
        this.cancel = cancel;
    }

    /// <summary>
    /// Monotonic seconds since boot, so wall-clock changes do not affect timeouts or hold-offs.
    /// </summary>
    private static double DefaultNow() => Environment.TickCount64 / 1000.0;

    public PadDisplayProof? Presentation(string id) =>
        sessions.TryGetValue(id, out var session) ? session.Proof : null;

    public int AuthenticatedCount => sessions.Values.Count(s => s.Authenticated);

    public HashSet<PadTileLayout> Layouts =>
        sessions.Values.Where(s => s.Authenticated).Select(s => s.Layout).ToHashSet();

    public HashSet<string> ConnectedPhoneIDs =>
        sessions.Values
            .Where(s => s.Authenticated)
            .Select(s => s.Hello?.Id)
            .OfType<string>()
            .ToHashSet();

    /// <summary>Authenticated phones that declared relay support; empty when
    /// relay is off.</summary>
    public HashSet<string> RelayCapablePhoneIDs =>
        RelaySupported
            ? sessions.Values
                .Where(s => s.Authenticated && s.PeerCaps.SupportsRelay)
                .Select(s => s.Hello?.Id)
                .OfType<string>()
                .ToHashSet()
            : new HashSet<string>();

    /// <summary>The relay tunnel's connection key, so a single key space
    /// holds both transports.</summary>
    public static string RelayConnectionId(string tunnelId) => "relay:" + tunnelId;

    /// <summary>Register an inbound relay tunnel as a connection. It then runs
    /// the same Hello → Challenge → Authenticate sequence as a local one.</summary>
    public void OpenRelaySession(string tunnelId) =>
        Open(RelayConnectionId(tunnelId), RelayConnectionId(tunnelId), true);

    /// <summary>Accept one record off an inbound relay tunnel through the full
    /// admission and record-validation pipeline the local path uses.</summary>
    public void ReceiveRelayRecord(string tunnelId, PadRecord record) =>
        Receive(RelayConnectionId(tunnelId), record);

    /// <summary>Tear down a relay tunnel's session when the tunnel is gone.</summary>
    public void CloseRelaySession(string tunnelId) => Lost(RelayConnectionId(tunnelId), true);

    /// <summary>Whether the connection key named belongs to a relay tunnel and
    /// has finished the authenticated handshake.</summary>
    public bool IsRelayTunnelConnection(string connectionId) =>
        RelaySupported
        && sessions.TryGetValue(connectionId, out var s)
        && s.Authenticated
        && s.IsRelayTunnel;

    public bool IsRelayConnection(string connectionId) =>
        IsRelayTunnelConnection(connectionId);

    public bool IsAuthorizedPhoneConnection(string connectionId) =>
        RelaySupported
        && sessions.TryGetValue(connectionId, out var session)
        && session.Authenticated
        && session.Hello is { } phone
        && Authorized(phone.Id, phone.PublicKey) != null;

    public string? PhoneIdForConnection(string connectionId) =>
        sessions.TryGetValue(connectionId, out var session) && session.Authenticated
            ? session.Hello?.Id
            : null;

    /// <summary>The first authenticated connection of the named phone, if
    /// any, and whether it declared relay support.</summary>
    public (string ConnectionId, bool AcceptsRelayPayload)? ConnectedRelaySession(string phoneId)
    {
        foreach (var (connectionId, session) in sessions)
        {
            if (session.Authenticated
                && session.Hello?.Id == phoneId)
            {
                return (connectionId, session.PeerCaps.SupportsRelay);
            }
        }

        return null;
    }

    /// <summary>Send an enrolment offer to the named paired phone's live
    /// connection, if any. Non-throwing: a missing connection is an enrolment
    /// result ("phone not connected"), not a protocol error, and the body
    /// limit is enforced before the record ever reaches the socket.</summary>
    public RelayEnrolmentResult<string> SendRelayOffer(string phoneId, PadRecord record)
    {
        if (!RelaySupported)
        {
            return RelayEnrolmentResult<string>.Failure(RelayEnrolmentErrorKind.EnterpriseNotSupported);
        }

        if (record.Type != PadType.RelayOffer)
        {
            return RelayEnrolmentResult<string>.Failure(
                RelayEnrolmentErrorKind.InvalidOffer, "wrong record type");
        }

        // Bodies over 4096 bytes are refused before they reach the socket.
        if (record.Payload.Length > 4096)
        {
            return RelayEnrolmentResult<string>.Failure(
                RelayEnrolmentErrorKind.BodyTooLarge, record.Payload.Length.ToString());
        }

        // Away, the enrolment proceeds only where the lift policy allows it.
        if (IsDisplayAway() && !AllowRelayEnrolmentWhileAway())
        {
            return RelayEnrolmentResult<string>.Failure(RelayEnrolmentErrorKind.MacLockedOrAway);
        }

        (string ConnectionId, Session Session)? found = null;
        foreach (var (connectionId, session) in sessions)
        {
            if (session.Authenticated
                && session.Hello?.Id == phoneId)
            {
                found = (connectionId, session);
                break;
            }
        }

        if (found == null)
        {
            return RelayEnrolmentResult<string>.Failure(RelayEnrolmentErrorKind.PhoneNotConnected);
        }

        if (!found.Value.Session.PeerCaps.SupportsRelay)
        {
            return RelayEnrolmentResult<string>.Failure(RelayEnrolmentErrorKind.PhoneUnsupported);
        }

        // Revocation is checked at send time, not only at authentication.
        if (found.Value.Session.Hello is not { } hello
            || Authorized(hello.Id, hello.PublicKey) == null)
        {
            return RelayEnrolmentResult<string>.Failure(RelayEnrolmentErrorKind.PhoneRevoked);
        }

        SendGuarded(found.Value.ConnectionId, record);
        return RelayEnrolmentResult<string>.Success(found.Value.ConnectionId);
    }

    /// <summary>Forward a Mac-initiated relay route over the specific
    /// connection named. A route for a connection with no live session is
    /// refused, and so is a route for a phone other than the one bound to
    /// that connection.</summary>
    public RelayEnrolmentResult<bool> SendRelayRoute(string connectionId, string phoneId, PadRecord record)
    {
        if (!RelaySupported)
        {
            return RelayEnrolmentResult<bool>.Failure(RelayEnrolmentErrorKind.EnterpriseNotSupported);
        }

        if (record.Type != PadType.RelayRoute)
        {
            return RelayEnrolmentResult<bool>.Failure(
                RelayEnrolmentErrorKind.InvalidRoute, "wrong record type");
        }

        if (record.Payload.Length > 4096)
        {
            return RelayEnrolmentResult<bool>.Failure(
                RelayEnrolmentErrorKind.BodyTooLarge, record.Payload.Length.ToString());
        }

        if (IsDisplayAway() && !AllowRelayEnrolmentWhileAway())
        {
            return RelayEnrolmentResult<bool>.Failure(RelayEnrolmentErrorKind.MacLockedOrAway);
        }

        // The route is refused unless the named connection is authenticated and bound to that
        // exact phone.
        if (!sessions.TryGetValue(connectionId, out var session)
            || !session.Authenticated
            || session.Hello is not { } hello
            || hello.Id != phoneId)
        {
            return RelayEnrolmentResult<bool>.Failure(RelayEnrolmentErrorKind.PhoneNotConnected);
        }

        if (!session.PeerCaps.SupportsRelay)
        {
            return RelayEnrolmentResult<bool>.Failure(RelayEnrolmentErrorKind.PhoneUnsupported);
        }

        if (Authorized(hello.Id, hello.PublicKey) == null)
        {
            return RelayEnrolmentResult<bool>.Failure(RelayEnrolmentErrorKind.PhoneRevoked);
        }

        SendGuarded(connectionId, record);
        return RelayEnrolmentResult<bool>.Success(true);
    }

    /// <summary>A v3 phone in object-state mode composes from state on a
    /// Rect2×4 layout, or on any layout when it declares the "notice"
    /// surface.</summary>
    private static bool SupportsZeroJpegState(Session session) =>
        session.V3
        && session.Caps is { Mode: PadRenderMode.Phone } caps
        && (session.Layout.Kind == PadTileKind.Rect2x4
            || caps.Surfaces.Contains("notice"));

    /// <summary>Keys each layout still needs as images: every key that some
    /// authenticated phone on that layout does not compose itself.</summary>
    public Dictionary<PadTileLayout, HashSet<int>> ImageKeys
    {
        get
        {
            var result = new Dictionary<PadTileLayout, HashSet<int>>();
            foreach (var session in sessions.Values.Where(s => s.Authenticated))
            {
                var native = NativeKeys(session);
                // Keys this phone does not compose still need images for its layout; a phone
                // composing all nine adds nothing.
                var keys = Enumerable.Range(0, 9).Where(key => !native[key]).ToHashSet();
                if (keys.Count == 0)
                {
                    continue;
                }

                if (!result.TryGetValue(session.Layout, out var known))
                {
                    result[session.Layout] = known = new HashSet<int>();
                }

                known.UnionWith(keys);
            }

            return result;
        }
    }

    /// <summary>Whether anyone is connected who composes from state.
    /// Fallback-pinned sessions do not count: they receive nothing of the
    /// model.</summary>
    public bool StateWanted => sessions.Values.Any(s =>
        s.Authenticated && SupportsZeroJpegState(s) && !s.StateUnfit);

    /// <summary>Each authenticated v3 phone's negotiated mode, keyed by phone
    /// identity.</summary>
    public Dictionary<string, PadRenderMode> RenderModes
    {
        get
        {
            var modes = new Dictionary<string, PadRenderMode>();
            foreach (var session in sessions.Values.Where(s => s.Authenticated && s.V3))
            {
                if (session.Hello?.Id is { } id && session.Caps is { } caps)
                {
                    modes[id] = caps.Mode;
                }
            }

            return modes;
        }
    }

    /// <summary>The authentication challenge transcript: protocol tag, phone
    /// ID, the Mac's fingerprint, then the nonce.</summary>
    public static byte[] Transcript(string phoneID, string fingerprint, byte[] nonce) =>
        Encoding.UTF8.GetBytes("veltaro-pad/2\n" + phoneID + "\n" + fingerprint + "\n")
            .Concat(nonce).ToArray();

    private bool IsListValid() =>
        authorizer.HasPersistentApproval ||
        (authorizer.ValidUntil is { } date && wallNow() < date);

    private AuthorizedPhone? Authorized(string phoneID, byte[] key)
    {
        if (!IsListValid())
        {
            return null;
        }

        var phone = authorizer.Phone(phoneID);
        if (phone == null || phone.Id != phoneID || !phone.PublicKey.AsSpan().SequenceEqual(key))
        {
            return null;
        }

        return phone;
    }

    private AuthorizedPhone? CandidatePhone(string phoneID, byte[] key)
    {
        // No approval offer once the credential itself has gone bad.
        if (!IsListValid())
        {
            return null;
        }

        var phone = authorizer.Candidate(phoneID);
        if (phone == null || phone.Id != phoneID || !phone.PublicKey.AsSpan().SequenceEqual(key))
        {
            return null;
        }

        return phone;
    }

    private bool IsInApprovalCooldown(byte[] publicKey)
    {
        // Hold-offs are keyed by public key, not phone id, so a new id with the same key stays
        // held off.
        var key = Convert.ToBase64String(publicKey);
        return approvalBackoffs.TryGetValue(key, out var backoff)
               && now() < backoff.Until;
    }

    private bool IsGlobalApprovalLimitReached()
    {
        var now = this.now();
        // Expired prompt times are pruned here, so this check also trims the list.
        approvalPromptTimes.RemoveAll(at => now - at >= GlobalApprovalWindowSeconds);
        return approvalPromptTimes.Count >= MaxGlobalApprovalRequests;
    }

    private void RecordUnansweredApproval(byte[] publicKey)
    {
        var key = Convert.ToBase64String(publicKey);
        var count = approvalBackoffs.TryGetValue(key, out var existing)
            ? existing.Count + 1
            : 1;

        // First unanswered request: 60 s hold-off. The second and every later one: 300 s. The
        // count only grows until an approval or a signed reapproval clears it.
        var delay = count == 1 ? ApprovalBackoffFirstSeconds : ApprovalBackoffSecondSeconds;
        approvalBackoffs[key] = (count, now() + delay);
    }

    private void ClearApprovalBackoff(byte[] publicKey) =>
        approvalBackoffs.Remove(Convert.ToBase64String(publicKey));

    /// <summary>
    /// Checks that do not reveal whether a caller already holds the current
    /// approval epoch. The socket supplies the signature proof afterwards; a
    /// failed proof never creates this preflight burden.
    /// </summary>
    public ApprovalLimits GetApprovalLimits()
    {
        var now = this.now();
        var backoffs = new Dictionary<string, double>(StringComparer.Ordinal);
        // Only hold-offs still running are reported, as seconds remaining.
        foreach (var (key, backoff) in approvalBackoffs)
        {
            if (backoff.Until > now)
            {
                backoffs[key] = backoff.Until - now;
            }
        }

        approvalPromptTimes.RemoveAll(at => now - at >= GlobalApprovalWindowSeconds);
        // Example: six prompts with the oldest at t=100 and now at t=500 give a retry-after of 100
        // + 600 − 500 = 200 seconds. Below six prompts, no limit is reported.
        double? retryAfter = approvalPromptTimes.Count < MaxGlobalApprovalRequests
            ? null
            : approvalPromptTimes.Min() + GlobalApprovalWindowSeconds - now;

        return new ApprovalLimits(backoffs, retryAfter);
    }

    /// <summary>
    /// A signed reapproval is an explicit current decision. It is not a passive
    /// status check, so it may start a fresh decision for that key immediately.
    /// Validity and cryptographic proof of possession are established by the
    /// transport before it calls this.
    /// </summary>
    public void ResetApprovalHoldOff(byte[] publicKey) =>
        ClearApprovalBackoff(publicKey);

    /// <summary>
    /// A candidate handshake is admissible only when its stable identity,
    /// public key, current pairing epoch, cooldown and concurrency gate all
    /// match. The service supplies the signature proof separately.
    /// </summary>
    public bool CandidateAdmissible(string phoneId, byte[] publicKey)
    {
        if (!ApprovalsOpen)
        {
            return false;
        }

        if (CandidatePhone(phoneId, publicKey) == null)
        {
            return false;
        }

        if (sessions.Values.Any(s => s.Waiting))
        {
            return false;
        }

        if (IsInApprovalCooldown(publicKey))
        {
            return false;
        }

        if (IsGlobalApprovalLimitReached())
        {
            return false;
        }

        return true;
    }

    private int RecentFailures(string peer)
    {
        var now = this.now();
        // The failure window reuses the 60-second constant: failures older than 60 s are
        // forgotten. A peer with no recent failures loses its entry altogether.
        var recent = failures.TryGetValue(peer, out var existing)
            ? existing.Where(t => now - t < ApprovalBackoffFirstSeconds).ToList()
            : new List<double>();

        if (recent.Count == 0)
        {
            failures.Remove(peer);
        }
        else
        {
            failures[peer] = recent;
        }

        return recent.Count;
    }

    private static bool ConsumeLayoutToken(Session session, double t)
    {
        // Token bucket for layout and mode changes: it refills at 2 tokens per second, caps at 4,
        // and each change costs 1. Example: at 0 tokens, 0.25 s later the bucket holds 0.5 and the
        // request is ignored without error; 1 s later it holds 2.
        session.LayoutTokens = Math.Min(4, session.LayoutTokens + Math.Max(0, t - session.LayoutTokensAt) * 2);
        session.LayoutTokensAt = t;
        if (session.LayoutTokens < 1) return false;
        session.LayoutTokens -= 1;
        return true;
    }

    public void Open(string id, string peer = "", bool isRelayTunnel = false)
    {
        // Five failures within 60 s from one peer refuse every further connection from it until
        // they age out. All relay tunnels share the peer string they were opened with.
        if (RecentFailures(peer) >= 5)
        {
            close(id);
            return;
        }

        // Duplicate ids are refused. At most four connections may sit in the handshake at once;
        // waiting approvals and authenticated sessions do not count.
        if (sessions.ContainsKey(id) || sessions.Values.Count(s => !s.Authenticated && !s.Waiting) >= 4)
        {
            close(id);
            return;
        }

        // The new session's handshake deadline starts now.
        sessions[id] = new Session(now(), peer, isRelayTunnel);
    }

    public void Receive(string id, PadRecord record)
    {
        if (!sessions.TryGetValue(id, out var session) || record.Object() is not { } obj)
        {
            Terminate(id, "protocol");
            return;
        }

        try
        {
            // Authenticated sessions must have sent a heartbeat within 6 s, or 15 s over a relay.
            // Before that the handshake deadline applies.
            var timeout = session.IsRelayTunnel ? 15.0 : 6.0;
            if (!session.Authenticated
                ? now() >= session.Deadline
                : now() - session.HeartbeatAt >= timeout)
            {
                Terminate(id, "timeout");
                return;
            }

            // A waiting approval may only disconnect; any other record ends it as a protocol
            // violation.
            if (session.Waiting && record.Type != PadType.Disconnect)
            {
                throw new PadException(PadFailureKind.ProtocolViolation);
            }

            switch (record.Type)
            {
                case PadType.PairHello:
                case PadType.PairChallenge:
                case PadType.PairProof:
                case PadType.PairResult:
                case PadType.CodeHello:
                case PadType.CodeChallenge:
                case PadType.CodeReveal:
                case PadType.CodeResult:
                    throw new PadException(PadFailureKind.ProtocolViolation);
                case PadType.Hello:
                    ReceiveHello(id, session, obj);
                    break;
                case PadType.Authenticate:
                    ReceiveAuthenticate(id, session, obj);
                    break;
                case PadType.LayoutRequest:
                    // A layout request identical to the current one costs nothing and moves
                    // nothing.
                    if (!session.Authenticated || !PadTileLayout.TryParse(obj, out var requested))
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }

                    if (requested != session.Layout)
                    {
                        // A request over the rate budget is dropped quietly, not treated as a
                        // violation.
                        if (!ConsumeLayoutToken(session, now()))
                        {
                            break;
                        }

                        session.Layout = requested;
                        AdvanceEpoch();
                        OnPhonesChanged?.Invoke();
                    }
                    break;
                case PadType.RenderMode:
                    // Only an authenticated v3 phone may switch its render
                    // mode; a change costs a layout token and moves the epoch.
                    if (!session.Authenticated || !session.V3
                        || obj.Get("mode") is not JStr name || PadRenderModes.FromName(name.Value) is not { } modeValue)
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }

                    // A switch to the mode already in use is free.
                    if (session.Caps?.Mode == modeValue)
                    {
                        break;
                    }

                    if (!ConsumeLayoutToken(session, now()))
                    {
                        break;
                    }

                    // V3 is set only when Caps were present at Ready, so Caps is not null here.
                    session.Caps!.Mode = modeValue;
                    AdvanceEpoch();
                    OnPhonesChanged?.Invoke();
                    break;
                case PadType.Resync:
                    if (!session.Authenticated || !session.V3 || Number(obj, "have") is null)
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }

                    // Quiet recovery: no epoch advance, no layout, and a rate
                    // budget — one snapshot answers any number of asks inside
                    // it; an ask refused for rate is retried by the periodic
                    // pass.
                    session.NeedsSnapshot = true;
                    // At most one snapshot per second; asks inside that window are remembered and
                    // served by Tick.
                    if (now() - session.LastSnapshotAt < 1)
                    {
                        session.ResyncPending = true;
                        break;
                    }

                    SendStateTo(id, session);
                    break;
                case PadType.Displayed:
                    ReceiveDisplayed(id, session, obj);
                    break;
                case PadType.Heartbeat:
                    if (!session.Authenticated
                        || Number(obj, "sequence") is not { } hb
                        || hb <= session.HeartbeatIn
                        || session.HeartbeatIn == 0 && hb != 1)
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }

                    session.HeartbeatIn = hb;
                    session.HeartbeatAt = now();
                    break;
                case PadType.Touch:
                case PadType.Cancel:
                    ReceiveTouch(id, session, record.Type, obj);
                    break;
                case PadType.RelayOffer:
                case PadType.RelayRoute:
                    // Offers and routes go from the Mac to the phone only.
                    throw new PadException(PadFailureKind.ProtocolViolation);
                case PadType.RelayReply:
                    // A reply is accepted only from an authenticated, relay-capable phone, with a
                    // body of at most 4096 bytes.
                    if (!RelaySupported
                        || !session.Authenticated
                        || !session.PeerCaps.SupportsRelay
                        || record.Payload.Length > 4096
                        || session.Hello is not { } replyPhone)
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }

                    // Away and not permitted ends the connection with "locked" rather than
                    // forwarding the reply.
                    if (IsDisplayAway() && !AllowRelayEnrolmentWhileAway())
                    {
                        Terminate(id, "locked");
                        break;
                    }

                    if (Authorized(replyPhone.Id, replyPhone.PublicKey) == null)
                    {
                        Terminate(id, "revoked");
                        break;
                    }

                    OnRelayReply?.Invoke(id, replyPhone, record);
                    break;
                case PadType.AwayAnswer:
                    if (!RelaySupported || !session.Authenticated
                        || record.Payload.Length > 16384
                        || session.Hello is not { } awayPhone)
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }

                    // Revocation is checked at every answer.
                    if (Authorized(awayPhone.Id, awayPhone.PublicKey) == null)
                    {
                        Terminate(id, "revoked");
                        break;
                    }

                    // The display availability gate: a phone
                    // answering while the host is unavailable is refused.
                    if (!PadHostStates.IsAvailable(availability))
                    {
                        // The refusal echoes requestId and nonce; when they are absent or not
                        // strings it echoes empty strings.
                        var requestId = (obj.Get("requestId") as JStr)?.Value ?? "";
                        var nonce = (obj.Get("nonce") as JStr)?.Value ?? "";
                        Emit(id, PadType.AwayAnswerResult, J.O(
                            ("requestId", J.S(requestId)),
                            ("nonce", J.S(nonce)),
                            ("ok", J.B(false)),
                            ("status", J.S("refused")),
                            ("reason", J.S("unavailable"))));
                        break;
                    }

                    OnAwayAnswer?.Invoke(id, awayPhone, obj);
                    break;
                case PadType.AwayAnswerResult:
                    // Mac→phone only, same as RelayOffer/RelayRoute above.
                    throw new PadException(PadFailureKind.ProtocolViolation);
                case PadType.Disconnect:
                    // The disconnect reason must be a string of at most 64 UTF-8 bytes, but
                    // whatever it says, the session ends with "user".
                    if (obj.Get("reason") is not JStr reason || Encoding.UTF8.GetByteCount(reason.Value) > 64)
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }
                    Terminate(id, "user");
                    break;
                default:
                    throw new PadException(PadFailureKind.ProtocolViolation);
            }
        }
        catch (PadException)
        {
            // Only pre-authentication failures count against the peer, so a paired phone's
            // protocol error never blocks its address.
            if (!session.Authenticated)
            {
                NoteFailure(session.Peer);
            }

            Terminate(id, "protocol");
        }
    }

    private void ReceiveHello(string id, Session session, JObj obj)
    {
        // Hello is accepted once per connection, must be version 2, and must not carry a token. It
        // needs a canonical lowercase UUID, a name of 1 to 64 UTF-8 bytes, and a 32-byte key.
        if (RecentFailures(session.Peer) >= 5 || session.Hello != null || session.Authenticated
            || Number(obj, "version") != 2
            || obj.ContainsKey("token")
            || obj.Get("phoneID") is not JStr phoneID || !IsCanonicalUuid(phoneID.Value)
            || obj.Get("name") is not JStr name
            || Encoding.UTF8.GetByteCount(name.Value) is < 1 or > 64
            || Base64(obj, "publicKey", 32) is not { } publicKey)
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }

        // Layout parsing failures behave exactly like ordinary invalid records.
        var claimedId = phoneID.Value;
        // A Hello without a layout gets the default layout.
        var layout = PadTileLayout.Pad236;
        if (obj.TryGetValue("layout", out var layoutValue))
        {
            if (layoutValue is not JObj layoutObj
                || !PadTileLayout.TryParse(layoutObj, out var parsedLayout))
            {
                throw new PadException(PadFailureKind.ProtocolViolation);
            }

            layout = parsedLayout;
        }

        session.Layout = layout;
        if (obj.TryGetValue("render", out var renderValue))
        {
            if (renderValue is not JObj renderObj
                || PadRenderCaps.TryCreate(renderObj) is not { } caps)
            {
                throw new PadException(PadFailureKind.ProtocolViolation);
            }

            session.Caps = caps;
        }

        if (obj.TryGetValue("caps", out var capsValue))
        {
            if (capsValue is not JObj capsObj
                || Veltaro.PhonePad.Relay.PadCapabilities.TryParse(capsObj) is not { } peerCaps)
            {
                throw new PadException(PadFailureKind.ProtocolViolation);
            }

            session.PeerCaps = peerCaps;
        }

        // A listed phone that connects clears its approval hold-off.
        if (Authorized(claimedId, publicKey) is { } authorized)
        {
            ClearApprovalBackoff(publicKey);
            session.Hello = authorized;
        }
        else if (CandidatePhone(claimedId, publicKey) is { } candidate)
        {
            // A candidate may be answered only on a socket that negotiated
            // approval support, and only inside the admission gates. A phone
            // without approval support is refused too, and that refusal
            // names itself to the Mac.
            if (!session.PeerCaps.SupportsApprove)
            {
                NoteFailure(session.Peer);
                OnApprovalUnsupported?.Invoke(candidate.Id);
                Terminate(id, "notAuthorized");
                return;
            }

            // A candidate blocked by a gate is refused without counting a failure against its
            // peer.
            if (!CandidateAdmissible(claimedId, publicKey))
            {
                Terminate(id, "notAuthorized");
                return;
            }

            session.Hello = candidate;
            session.Candidate = true;
        }
        else
        {
            NoteFailure(session.Peer);
            // The Mac's list does not hold this phone — "unknown phone".
            authorizer.RequestRefresh("unknownPhone");
            Terminate(id, "notAuthorized");
            return;
        }

        var nonce = PadCrypto.Random(32);
        session.Nonce = nonce;
        // The handshake deadline restarts at the challenge: 5 s, or 15 s over a relay.
        session.Deadline = now() + (session.IsRelayTunnel ? 15.0 : 5.0);
        Emit(id, PadType.Challenge, J.O(("nonce", J.S(Convert.ToBase64String(nonce)))));
    }

    private void ReceiveAuthenticate(string id, Session session, JObj obj)
    {
        if (session.Authenticated
            || session.Hello is not { } hello
            || session.Nonce is not { } challenge
            || Base64(obj, "signature", 64) is not { } signature
            || !Ed25519.Verify(hello.PublicKey, Transcript(hello.Id, Fingerprint, challenge), signature))
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }

        // The nonce is cleared as soon as it has been verified, so one challenge admits one
        // signature only.
        session.Nonce = null;

        // A candidate that held everything to the last line — identity,
        // caps.approve, epoch, cooldown, concurrency, signature — is a
        // decision now, not an admission, and the session never reaches the
        // grid's lifecycle.
        if (session.Candidate)
        {
            // Everything is checked again at signature time, since approvals, cooldown, the global
            // window or another waiting phone may have changed since Hello.
            if (!ApprovalsOpen
                || CandidatePhone(hello.Id, hello.PublicKey) is not { } approved
                || !session.PeerCaps.SupportsApprove
                || IsInApprovalCooldown(hello.PublicKey)
                || IsGlobalApprovalLimitReached()
                || sessions.Values.Any(s => !ReferenceEquals(s, session) && s.Waiting))
            {
                Terminate(id, "notAuthorized");
                return;
            }

            session.Candidate = false;
            session.Waiting = true;
            // From now on the deadline is the approval wait, not the handshake timeout. Any record
            // other than Disconnect ends the session.
            session.Deadline = now() + ApprovalWaitSeconds;
            // Only a request that reaches the user counts toward the global window.
            approvalPromptTimes.Add(now());

            // A uniformly drawn code of exactly six digits with leading zeros kept, formatted
            // culture-invariant: 42 becomes "000042".
            var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
            Emit(id, PadType.Approval, J.O(
                ("state", J.S("pending")),
                ("code", J.S(code)),
                ("expiresIn", J.N((ulong)ApprovalWaitSeconds))));
            OnApprovalRequested?.Invoke(id, approved, code, session.IsRelayTunnel);
            return;
        }

        // Key possession is not enough by itself once revocation has happened.
        if (Authorized(hello.Id, hello.PublicKey) == null)
        {
            Terminate(id, "notAuthorized");
            return;
        }

        var samePhoneAlreadyAuthenticated = sessions.Values.Any(s =>
            s.Authenticated
            && s.Hello?.Id == hello.Id);

        // A full house admits only a reconnection of a phone already present,
        // which then replaces its older connection.
        if (AuthenticatedCount >= 4 && !samePhoneAlreadyAuthenticated)
        {
            Terminate(id, "busy");
            return;
        }

        // Older authenticated connections of the same phone are ended first. This frees their
        // slot, so a reconnection is admitted even when the house is full.
        foreach (var other in sessions.ToArray())
        {
            if (other.Key != id
                && other.Value is { Authenticated: true } otherSession
                && otherSession.Hello?.Id == hello.Id)
            {
                // The replaced connection is told "user" as its reason.
                Terminate(other.Key, "user");
            }
        }

        // Checked again after the evictions, which may not have freed a slot.
        if (AuthenticatedCount >= 4)
        {
            Terminate(id, "busy");
            return;
        }

        session.Authenticated = true;
        session.HeartbeatAt = now();
        var ready = J.O(
            ("version", J.N(2)),
            ("phoneID", J.S(hello.Id)),
            ("heartbeatMs", J.N(2000)));
        // The session becomes v3 only when the phone's render caps agree on a state version.
        if (session.Caps?.AgreedVersion() is { } stateVersion)
        {
            session.V3 = true;
            var streamed = new JArr();
            // Surfaces are listed in ordinal order, so Ready is identical for identical caps.
            foreach (var surface in session.Caps.StreamedSurfaces().OrderBy(s => s, StringComparer.Ordinal))
            {
                streamed.Add(J.S(surface));
            }

            ready.Set("render", J.O(
                ("stateVersion", J.N(stateVersion)),
                ("surfaces", streamed)));
        }

        // Relay and LAN-answer keys appear only when this Mac supports relay
        // and the phone declared them, so an ordinary Ready is unchanged.
        if (RelaySupported)
        {
            var macCaps = new JObj();
            if (session.PeerCaps.SupportsRelay)
            {
                macCaps.Set("relay", J.N(1));
            }
            if (session.PeerCaps.SupportsLanAnswer)
            {
                macCaps.Set("lanAnswer", J.N(1));
            }
            if (macCaps.Count > 0)
            {
                ready.Set("caps", macCaps);
            }
        }

        // Order matters: Ready, then host state, then layout (which may carry state), then cached
        // frames for this layout.
        Emit(id, PadType.Ready, ready);
        SendHostState(id);
        SendLayout(id);
        SendCachedFrames(id);
        OnPhonesChanged?.Invoke();
    }

    /// <summary>A decision by the user on a waiting phone. The phone is told
    /// the outcome and the waiting connection is closed with the decision as
    /// its reason.</summary>
    public void ApprovalDecided(string connectionId, bool approved)
    {
        if (!sessions.TryGetValue(connectionId, out var session) || !session.Waiting)
        {
            return;
        }

        // Recorded before Terminate so Lost does not count this as an unanswered request.
        session.ApprovalDecided = true;
        // An approval clears the phone's hold-off.
        if (approved && session.Hello is AuthorizedPhone approvedPhoneById)
        {
            ClearApprovalBackoff(approvedPhoneById.PublicKey);
        }

        // Sent before Terminate removes the session. Approval is allowed through before
        // authentication.
        Emit(connectionId, PadType.Approval, J.O(("state", J.S(approved ? "approved" : "denied"))));
        Terminate(connectionId, approved ? "approved" : "notAuthorized");
    }

    private void ReceiveDisplayed(string id, Session session, JObj obj)
    {
        // The epoch must fit in 32 bits and cannot be zero, since zero is never a valid epoch.
        if (!session.Authenticated
            || Number(obj, "epoch") is not { } epoch
            || epoch is 0 or > uint.MaxValue
            || obj.Get("sequences") is not JArr array || array.Count != 9)
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }

        var sequences = new ulong[9];
        for (var i = 0; i < 9; i++)
        {
            // A zero sequence in any cell is a violation.
            if (Number(array[i]) is not { } sequence || sequence == 0)
            {
                throw new PadException(PadFailureKind.ProtocolViolation);
            }
            sequences[i] = sequence;
        }

        // Nothing counts as displayed while the host is unavailable. A
        // Displayed from another epoch is not judged against the current
        // cells: the phone gets the current layout once instead.
        if (!PadHostStates.IsAvailable(availability))
        {
            return;
        }

        if (epoch != this.epoch)
        {
            SendLayout(id);
            return;
        }

        for (var i = 0; i < 9; i++)
        {
            // Native cells carry state sequences; the
            // others carry the JPEG frames' counter.
            var sequence = sequences[i];
            if (session.LayoutEpoch == this.epoch && session.Native[i])
            {
                // A native cell's acknowledgement must lie within this epoch's state stream: from
                // the first state sequence the layout announced, up to the last sequence sent. It
                // may never move backwards from the last acknowledgement.
                if (sequence < session.EpochStateSeq || sequence > session.StateStream.Seq || sequence < session.Acknowledged[i])
                {
                    throw new PadException(PadFailureKind.ProtocolViolation);
                }
            }
            else if (session.FirstEpochSequence[i] == 0
                || sequence < session.FirstEpochSequence[i]
                || sequence > session.FrameSequence[i]
                || sequence < session.Acknowledged[i])
            {
                throw new PadException(PadFailureKind.ProtocolViolation);
            }
        }

        // All nine sequences replace the previous acknowledgements together, and only after every
        // cell has passed.
        session.Acknowledged = sequences;
        for (var key = 0; key < 9; key++)
        {
            if (session.Inflight.TryGetValue(key, out var list))
            {
                // Frames at or below the acknowledged sequence are delivered and release their
                // in-flight budget; only later ones still count.
                session.Inflight[key] = list.Where(entry => entry.Seq > sequences[key]).ToList();
            }
        }
        // Acknowledgements free in-flight room, so held frames get another chance to go out.
        FlushPendingFrames(id, session);

        if (session.RearmProofAfterContacts)
        {
            // A provisional proof becomes real only once every key has reached the state sequence
            // recorded at the in-place map advance.
            if (sequences.All(s => s >= session.ProofMinSeq))
            {
                session.RearmProofAfterContacts = false;
                // The confirmed proof keeps the original ReceivedAt when there was one.
                session.Proof = new PadDisplayProof(this.epoch, map, session.Proof?.ReceivedAt ?? now());
                OnPresented?.Invoke(id, session.Proof);
            }
        }
        else
        {
            if (session.Proof == null
                && (session.ProofMinSeq == 0
                    || sequences.All(s => s >= session.ProofMinSeq)))
            {
                session.Proof = new PadDisplayProof(this.epoch, map, now());
            }

            if (session.Proof is { } current)
            {
                // The current proof is reported again on every valid acknowledgement, not only
                // when it is first created.
                OnPresented?.Invoke(id, current);
            }
        }
    }

    // MARK: Touch
    //
    // Validation order: authenticated, sequence increased, timestamp not
    // earlier, control known, epoch current, phase legal, and finally
    // ownership. No cell's content is consulted anywhere here.

    private void ReceiveTouch(string id, Session session, PadType type, JObj obj)
    {
        if (!session.Authenticated
            || Number(obj, "sequence") is not { } sequence || sequence <= session.TouchSequence
                || (session.TouchSequence == 0 && sequence != 1)
            || Number(obj, "timeUs") is not { } time || time < session.TouchTime)
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }

        // Sequence and time advance even for a touch that is later dropped for epoch or
        // availability.
        session.TouchSequence = sequence;
        session.TouchTime = time;
        if (type == PadType.Cancel)
        {
            // Lost gesture: this connection's contacts end, seat intact.
            CancelContacts(id);
            return;
        }

        // Controls run from 0 to 10, although grid cells and contact cell names use only 0 to 8.
        if (Number(obj, "control") is not { } control || control > 10
            || Number(obj, "epoch") is not { } epoch || epoch is 0 or > uint.MaxValue
            || obj.Get("phase") is not JStr phase || phase.Value is not ("down" or "up"))
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }

        if (!PadHostStates.IsAvailable(availability))
        {
            // The display state gate closes input the same as proof.
            return;
        }

        // Another epoch's touch drops without a response and resends the
        // truth once; contacts and ownership belong to one epoch.
        if (epoch != this.epoch)
        {
            // A stale touch while this phone still holds contacts cancels every connection's
            // contacts and moves to a new epoch.
            if (session.Contacts.Count > 0)
            {
                CancelAll();
            }

            SendLayout(id);
            return;
        }

        var contact = (int)control;
        var down = phase.Value == "down";
        // A second down on a held control, or an up on an unheld one, is a violation.
        if (down ? session.Contacts.Contains(contact) : !session.Contacts.Contains(contact))
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }

        // A new contact while a rearmed proof is not yet backed by the
        // acknowledged watermark withdraws that proof.
        if (down && session.RearmProofAfterContacts
            && !session.Acknowledged.All(s => s >= session.ProofMinSeq))
        {
            session.RearmProofAfterContacts = false;
            session.Proof = null;
            OnPresentationInvalidated?.Invoke(id);
        }

        // Exactly one connection owns the grid; the others get nothing until
        // the owner is gone.
        if (down)
        {
            // A second connection that touches while another owns the grid is disconnected, not
            // ignored.
            if (owner != null && owner != id)
            {
                Terminate(id, "busy");
                return;
            }

            owner = id;
            session.Contacts.Add(contact);
        }
        else
        {
            session.Contacts.Remove(contact);
        }

        // The input is reported only after ownership and contacts are updated.
        input(id, contact, down);
        if (session.Contacts.Count == 0)
        {
            // Releasing the last contact frees the grid for other connections.
            owner = null;
            if (session.RearmProofAfterContacts)
            {
                session.RearmProofAfterContacts = false;
                if (!session.Acknowledged.All(s => s >= session.ProofMinSeq))
                {
                    // The new state was not yet acknowledged everywhere: the
                    // provisional proof is withdrawn rather than carried on.
                    session.Proof = null;
                    OnPresentationRearmDeferred?.Invoke(id);
                }
            }
        }
    }

    public void Lost(string id, bool countAsUnanswered = true)
    {
        // Everything needed afterwards is read before the session is removed.
        var existed = sessions.TryGetValue(id, out var session);
        var authenticated = existed && session!.Authenticated;
        var waiting = existed && session!.Waiting;
        // The phone this session's own approval request belonged to, held
        // before the session is removed, so its banner can be dismissed.
        var releasedPhone = waiting ? session!.Hello : null;
        // Whether the user already decided, captured before the session goes.
        var provedByDisplay = existed && session!.ApprovalDecided;
        // Presentation and contacts are cleared while the session still exists; both helpers
        // return early once it is gone.
        InvalidatePresentation(id);
        CancelContacts(id);
        sessions.Remove(id);
        // Per-layout frame memory must not outlive its last player.
        var inUse = Layouts;
        foreach (var layout in frames.Keys.Where(layout => !inUse.Contains(layout)).ToList())
        {
            frames.Remove(layout);
        }
        // An undecided request that ended extends the phone's hold-off.
        OnConnectionLost?.Invoke(id);
        if (waiting && releasedPhone is { } waitingPhone)
        {
            // An approval the user decided, or a shutdown that passed false, does not extend the
            // phone's hold-off.
            if (!provedByDisplay && countAsUnanswered)
            {
                RecordUnansweredApproval(waitingPhone.PublicKey);
            }

            OnApprovalEnded?.Invoke(waitingPhone.Id);
        }
        // Only an authenticated device leaving changes the phone list.
        if (authenticated)
        {
            OnPhonesChanged?.Invoke();
        }
    }

    public void Terminate(string id, string reason, bool countAsUnanswered = true)
    {
        if (sessions.ContainsKey(id))
        {
            // A Disconnect is sent only to a connection that still has a session. close is called
            // either way.
            Emit(id, PadType.Disconnect, J.O(("reason", J.S(reason))));
        }
        Lost(id, countAsUnanswered);
        close(id);
    }

    private void NoteFailure(string peer)
    {
        // Prunes stale failures first, so the list holds only the last 60 s plus this one.
        RecentFailures(peer);
        if (!failures.TryGetValue(peer, out var peerFailures))
        {
            failures[peer] = peerFailures = new List<double>();
        }

        peerFailures.Add(now());
    }

    /// <summary>Ends every connection: each open one is told why, told
    /// goodbye, and counted as gone.</summary>
    public void Stop(string reason = "disabled")
    {
        foreach (var id in sessions.Keys.ToArray())
        {
            // A shutdown is not the user ignoring a request, so no hold-off is recorded.
            Terminate(id, reason, countAsUnanswered: false);
        }
        frames.Clear();
    }

    /// <summary>Ends every connection with the given reason except
    /// authenticated relay tunnels and authenticated phones among the
    /// confirmed ones, while relay is supported.</summary>
    public void StopNonAwayCapable(
        string reason = "locked",
        IReadOnlySet<string>? confirmedPhoneIds = null)
    {
        foreach (var id in sessions.Keys.ToArray())
        {
            var session = sessions[id];
            // A phone is kept across the lock only if it is still listed and the caller confirmed
            // it.
            var relayCapableNow = confirmedPhoneIds != null
                && session.Hello is { } phone
                && Authorized(phone.Id, phone.PublicKey) != null
                && confirmedPhoneIds.Contains(phone.Id);

            var keep =
                RelaySupported
                && session.Authenticated
                && (session.IsRelayTunnel || relayCapableNow);

            if (!keep)
            {
                Terminate(id, reason, countAsUnanswered: false);
            }
        }

        // Frames are dropped only when no connection at all survives.
        if (sessions.Count == 0)
        {
            frames.Clear();
        }
    }

    /// <summary>Wind down only waiting approvals. Authenticated viewers keep
    /// their normal lifecycle.</summary>
    public void CancelWaitingApprovals(string reason = "notAuthorized")
    {
        foreach (var id in sessions.Keys.ToArray())
        {
            // Sessions of other kinds are left alone; waiting ones end without a hold-off.
            if (sessions[id] is var session && session.Waiting)
            {
                Terminate(id, reason, countAsUnanswered: false);
            }
        }
    }

    /// <summary>Discard every open touch (contacts end with no delayed press)
    /// and invalidate all displayed proof.</summary>
    public void CancelAll()
    {
        // Nobody touching: nothing to discard, and no new epoch to mint.
        if (!sessions.Values.Any(s => s.Contacts.Count > 0))
        {
            return;
        }

        // The epoch never wraps: at its 32-bit limit everything stops instead.
        if (epoch >= uint.MaxValue)
        {
            Stop("protocol");
            return;
        }

        epoch += 1;
        foreach (var id in sessions.Keys.ToArray())
        {
            InvalidatePresentation(id);
            CancelContacts(id);
        }

        // Only authenticated connections get the new arrangement: a candidate
        // has no epoch or caps yet and gets its layout with Ready.
        foreach (var pair in sessions.Where(pair => pair.Value.Authenticated).ToList())
        {
            SendLayout(pair.Key);
            SendCachedFrames(pair.Key);
        }
    }

    /// <summary>Withdraws proof and drops held contacts; a wake also moves to
    /// a fresh epoch and resends the layout.</summary>
    public void SetAvailability(PadHostStateKind state)
    {
        if (state == availability)
        {
            return;
        }

        // Only a change from unavailable to available counts as a wake, and only a wake mints a
        // new epoch.
        var woke = PadHostStates.IsAvailable(state) && !PadHostStates.IsAvailable(availability);
        availability = state;
        foreach (var id in sessions.Keys.ToArray())
        {
            InvalidatePresentation(id);
            CancelContacts(id);
        }

        if (!PadHostStates.IsAvailable(state))
        {
            foreach (var session in sessions.Values)
            {
                // Every connection needs a full snapshot after unavailability, since its baseline
                // is no longer trusted.
                session.NeedsSnapshot = true;
            }
        }

        // Wake example: epoch 7 becomes 8, and each authenticated phone gets the host state, a new
        // layout and cached frames.
        if (woke)
        {
            if (epoch >= uint.MaxValue)
            {
                Stop("protocol");
                return;
            }

            epoch += 1;
        }

        // Host state is sent on every transition, awake or not; layout and frames only on a wake.
        foreach (var pair in sessions.Where(pair => pair.Value.Authenticated).ToList())
        {
            SendHostState(pair.Key);
            if (woke)
            {
                SendLayout(pair.Key);
                SendCachedFrames(pair.Key);
            }
        }
    }

    private void SendHostState(string id)
    {
        Emit(id, PadType.HostState, J.O(
            ("available", J.B(PadHostStates.IsAvailable(availability))),
            ("reason", J.S(PadHostStates.RawName(availability)))));
    }

    /// <summary>An approval refresh may change which phones are still
    /// welcome. A waiting phone that is now paired is approved; a candidate
    /// no longer offered and an authenticated phone no longer listed are
    /// ended.</summary>
    public void Reauthorize()
    {
        // Read once, so every revocation in this pass gets the same reason.
        var entryValid = IsListValid();
        foreach (var entry in sessions.ToArray())
        {
            var id = entry.Key;
            var session = entry.Value;
            if (session.Hello is not { } hello)
            {
                continue;
            }

            if (session.Candidate || session.Waiting)
            {
                // A waiting phone that is now listed counts as approved, as if the user had tapped
                // it.
                if (session.Waiting && Authorized(hello.Id, hello.PublicKey) is not null)
                {
                    ApprovalDecided(id, true);
                }
                else if (CandidatePhone(hello.Id, hello.PublicKey) == null)
                {
                    Terminate(id, "notAuthorized");
                }
            }
            else if (Authorized(hello.Id, hello.PublicKey) == null)
            {
                // "revoked" when the list is valid but the phone is gone; "notAuthorized" when the
                // list itself has lapsed.
                Terminate(id, entryValid ? "revoked" : "notAuthorized");
            }
        }
    }

    public void Tick()
    {
        foreach (var id in sessions.Keys.ToArray())
        {
            if (!sessions.TryGetValue(id, out var session))
            {
                continue;
            }

            if (!session.Authenticated)
            {
                // Unauthenticated and waiting sessions end at their deadline, even when they send
                // nothing.
                if (now() >= session.Deadline)
                {
                    Terminate(id, "timeout");
                }

                continue;
            }

            var timeout = session.IsRelayTunnel ? 15.0 : 6.0;
            if (now() - session.HeartbeatAt >= timeout)
            {
                Terminate(id, "timeout");
                continue;
            }

            // A resync refused for rate earlier is retried once the rate
            // window has passed.
            if (session.ResyncPending && now() - session.LastSnapshotAt >= 1)
            {
                SendStateTo(id, session);
            }

            // Outgoing heartbeats start at 1 on the first tick after authentication.
            session.HeartbeatOut += 1;
            Emit(id, PadType.Heartbeat, J.O(("sequence", J.N(session.HeartbeatOut))));
        }
    }

    public void UpdateLayout(int page, int pageCount, string map,
        PadFocus? focus = null, bool setsFocus = false)
    {
        var nextFocus = setsFocus ? focus : this.focus;
        // Invalid page values, or a layout identical to the current one including focus, change
        // nothing and mint no epoch.
        if (page < 0 || pageCount <= 0 || page >= pageCount
            || (this.page == page && this.pageCount == pageCount && this.map == map && Equals(this.focus, nextFocus)))
        {
            return;
        }

        if (epoch >= uint.MaxValue)
        {
            Stop("protocol");
            return;
        }

        epoch += 1;
        this.page = page;
        this.pageCount = pageCount;
        this.map = map;
        // Cached frames belong to the old map and are dropped for all layouts.
        frames.Clear();
        // Touch ownership was checked against the old map only; once that map
        // changes, a still-held contact could invoke a different action.
        foreach (var id in sessions.Keys.ToArray())
        {
            InvalidatePresentation(id);
            CancelContacts(id);
        }

        if (!Equals(this.focus, nextFocus))
        {
            this.focus = nextFocus;
            // Focus geometry is cached per layout and recomputed only after the focus changes.
            focusGeometries.Clear();
        }
        foreach (var pair in sessions.Where(pair => pair.Value.Authenticated).ToList())
        {
            SendLayout(pair.Key);
        }
    }

    public void Publish(int key, byte[] jpeg, ulong hostTimeUs,
        PadTileLayout? layout = null)
    {
        // Frames without a layout belong to the default layout.
        var tileLayout = layout ?? PadTileLayout.Pad236;
        // Keys run from 0 to 8, and a JPEG must be 1 to 262144 bytes; anything else is dropped
        // silently.
        if (key is < 0 or > 8 || jpeg.Length is 0 or > 262144)
        {
            return;
        }

        if (!frames.TryGetValue(tileLayout, out var latestFrames))
        {
            frames[tileLayout] = latestFrames = new Dictionary<int, (byte[], ulong)>();
        }

        // Only the newest frame per key is cached, for late joiners and new epochs.
        latestFrames[key] = (jpeg, hostTimeUs);
        foreach (var pair in sessions.Where(pair =>
                     pair.Value.Authenticated && pair.Value.Layout == tileLayout).ToList())
        {
            SendFrame(pair.Key, pair.Value, key, jpeg, hostTimeUs);
        }
    }

    // MARK: State

    /// <summary>Stores the latest staged model and surface map and pushes to
    /// every state-capable session. Called on every agent change. The layout
    /// cause feeds in FIRST, so one cause is one epoch.</summary>
    public void PublishState(
        JObj model, string[] surfaces, string theme, int page, int pageCount, string map, PadFocus? focus)
    {
        // Anything but exactly nine surfaces is ignored, and the stored model stays unchanged.
        if (surfaces.Length != 9)
        {
            return;
        }

        stateModel = model;
        // Copied so the caller's array can change without touching stored state.
        stateSurfaces = (string[])surfaces.Clone();
        stateTheme = theme;
        if (CanUpdateNativeGridInPlace(page, pageCount, map, focus))
        {
            // Same epoch, every key native: the map advances in place and
            // only state is sent. A phone with held contacts keeps a
            // provisional proof until the new state is acknowledged.
            var publishedEpoch = epoch;
            this.map = map;
            frames.Clear();
            foreach (var id in sessions.Keys.ToArray())
            {
                // SendStateTo can advance the epoch itself when a phone's state will not fit even
                // trimmed. Once that happens the rest of this in-place pass belongs to a dead
                // epoch and is skipped.
                if (epoch != publishedEpoch
                    || !sessions.TryGetValue(id, out var session)
                    || !session.Authenticated)
                {
                    continue;
                }

                if (session.Contacts.Count == 0)
                {
                    session.RearmProofAfterContacts = false;
                    session.Proof = null;
                    OnPresentationInvalidated?.Invoke(id);
                    SendStateTo(id, session, force: true);
                    // The watermark belongs to this epoch only if the send
                    // did not move it.
                    if (epoch == publishedEpoch)
                    {
                        session.ProofMinSeq = session.StateStream.Seq;
                    }
                    continue;
                }

                SendStateTo(id, session, force: true);
                // As above: only an epoch left unchanged by the send may record a watermark and
                // keep a provisional proof.
                if (epoch == publishedEpoch)
                {
                    var previousProof = session.Proof;

                    session.ProofMinSeq = session.StateStream.Seq;
                    session.RearmProofAfterContacts = true;
                    if (previousProof is { } proof)
                    {
                        // The held proof moves to the new map but keeps its original ReceivedAt,
                        // so its age is not reset.
                        session.Proof = new PadDisplayProof(publishedEpoch, map, proof.ReceivedAt);
                    }

                    OnHeldPresentationMapAdvanced?.Invoke(id, map);
                }
            }

            return;
        }

        var priorEpoch = epoch;
        // A change of page, map or focus goes through UpdateLayout first, so the same cause does
        // not mint a second epoch below.
        UpdateLayout(page, pageCount, map, focus, setsFocus: true);
        // A phone whose native placement would now differ from what its current layout announced
        // needs a new epoch, even without a layout change.
        var advanceForPlacement =
            epoch == priorEpoch
            && sessions.Values.Any(s =>
                s.Authenticated && s.V3 && s.LayoutEpoch == epoch
                && !NativeKeys(s).SequenceEqual(s.Native));
        // A change of the native placement without a layout change still
        // needs its own epoch.
        if (epoch == priorEpoch && advanceForPlacement)
        {
            AdvanceEpoch();
        }

        if (epoch != priorEpoch || advanceForPlacement)
        {
            OnPhonesChanged?.Invoke();
        }

        // State goes only to v3 phones laid out in the current epoch with some native key.
        foreach (var pair in sessions.Where(pair =>
                     pair.Value.Authenticated && pair.Value.V3 && pair.Value.LayoutEpoch == epoch
                     && pair.Value.Native.Any(n => n)).ToList())
        {
            SendStateTo(pair.Key, pair.Value);
        }
    }

    /// <summary>Whether the new map can be applied inside the current epoch:
    /// same page and grid scope, no focus, and every authenticated phone v3
    /// with all keys native, a current baseline, and any held contacts still
    /// on cells of the same name.</summary>
    private bool CanUpdateNativeGridInPlace(int page, int pageCount, string map, PadFocus? focus)
    {
        // The map must change within the same prefix and topic suffix, with no focus on either
        // side.
        if (!PadHostStates.IsAvailable(availability)
            || page < 0 || pageCount <= 0 || page >= pageCount
            || this.page != page || this.pageCount != pageCount
            || this.focus != null || focus != null
            || this.map == map
            || !SameNativeGridScope(this.map, map))
        {
            return false;
        }

        // With no authenticated phone nothing can be updated in place.
        var sessions = this.sessions.Values.Where(s => s.Authenticated).ToList();
        return sessions.Count > 0
            && sessions.All(session =>
                session.V3
                && session.LayoutEpoch == epoch
                && !session.NeedsSnapshot
                && HeldGridContactsUnchanged(session.Contacts, this.map, map)
                && (session.Contacts.Count == 0 || session.Proof != null)
                && session.Native.All(n => n)
                && NativeKeys(session).SequenceEqual(session.Native));
    }

    private static (string Prefix, string[] Slots, string Suffix)? SplitNativeGridMap(string map)
    {
        string prefix, body;
        int topic;
        string[] slots;
        if (map.StartsWith("grid:", StringComparison.Ordinal))
        {
            prefix = "grid";
            body = map["grid:".Length..];
        }
        else if (map.StartsWith("subagents(parentUID: \"", StringComparison.Ordinal))
        {
            var closing = map.IndexOf("):", StringComparison.Ordinal);
            // "):" must come after the quoted parent opening; an earlier one or none at all
            // rejects the map.
            if (closing < "subagents(parentUID: \"".Length)
            {
                return null;
            }

            var payload = map["subagents(parentUID: \"".Length..closing];
            var delimiter = payload.LastIndexOf("\", page: ", StringComparison.Ordinal);
            if (delimiter < 0)
            {
                return null;
            }

            var uid = payload[..delimiter];
            var pageValue = payload[(delimiter + "\", page: ".Length)..];
            // The page must be all digits. The uid may not contain any delimiter, or the split
            // would be ambiguous.
            if (pageValue.Length == 0 || !pageValue.All(c => c is >= '0' and <= '9')
                || uid.Contains('"') || uid.Contains("):") || uid.Contains('|') || uid.Contains(":topic:"))
            {
                return null;
            }

            prefix = map[..(closing + 1)];
            // The body starts after the two characters of "):".
            body = map[(closing + 2)..];
        }
        else
        {
            return null;
        }

        // The last ":topic:" splits the cell list from the suffix.
        topic = body.LastIndexOf(":topic:", StringComparison.Ordinal);
        string[] allSlots;
        string suffix;
        if (topic >= 0)
        {
            allSlots = body[..topic].Split('|');
            suffix = body[topic..];
            // suffix[7..] skips the seven characters of ":topic:" itself, so a second topic marker
            // inside the suffix is rejected.
            if (suffix.Contains('|') || suffix.Contains("):") || suffix[7..].Contains(":topic:")
                || allSlots.Any(s => s.Contains("):") || s.Contains(":topic:")))
            {
                return null;
            }
        }
        else
        {
            allSlots = body.Split('|');
            suffix = "";
        }

        slots = allSlots;
        // Exactly nine cells, or the map is not a native grid. Example: "grid:a|b|c|d|e|f|g|h|i"
        // gives nine cells and an empty suffix.
        return slots.Length == 9 && slots.All(s => !s.Contains("):"))
            ? (prefix, slots, suffix)
            : null;
    }

    private static (string Prefix, string Presentation, string Suffix)? ParseNativeGridScope(string map)
    {
        var parsed = SplitNativeGridMap(map);
        return parsed is { } value
            ? (value.Prefix, string.Join('|', value.Slots), value.Suffix)
            : null;
    }

    private static bool SameNativeGridScope(string previous, string next)
    {
        var lhs = ParseNativeGridScope(previous);
        var rhs = ParseNativeGridScope(next);
        // Two maps share a scope when prefix and suffix match; the cells may differ.
        return lhs is { } a && rhs is { } b
            && a.Prefix == b.Prefix && a.Suffix == b.Suffix;
    }

    /// <summary>The nine cell labels of a full-image map, independent of whether
    /// a subagents scope prefix or selected item topic is present. The topic
    /// suffix is identity, not a cell label. Returns null for a non-grid or
    /// malformed/ambiguous map.</summary>
    private static string[]? NativeGridSlots(string map) =>
        SplitNativeGridMap(map) is { } parsed ? parsed.Slots : null;

    /// <summary>True when every contacted cell reads the same name under both
    /// maps (and both maps are well-formed grids): a held contact then still
    /// identifies its own control.</summary>
    private static bool HeldGridContactsUnchanged(IReadOnlyCollection<int> contacts, string previous, string next)
    {
        if (contacts.Count == 0)
        {
            return true;
        }

        if (NativeGridSlots(previous) is not { } a || NativeGridSlots(next) is not { } b)
        {
            return false;
        }

        // A held cell keeps its contact only if its name is identical in both maps.
        return contacts.All(c => c is >= 0 and < 9 && a[c] == b[c]);
    }

    /// <summary>Asks the named authenticated v3 phone to switch its render
    /// mode. False when no such phone is connected.</summary>
    public bool RequestRenderMode(string phoneID, PadRenderMode mode)
    {
        var pair = sessions.FirstOrDefault(pair =>
            pair.Value.Authenticated
            && pair.Value.V3
            && pair.Value.Hello?.Id == phoneID);
        // FirstOrDefault on a dictionary gives a default pair whose Value is null when nothing
        // matches.
        if (pair.Value is null)
        {
            return false;
        }

        Emit(pair.Key, PadType.RenderMode, J.O(("mode", J.S(PadRenderModes.RawName(mode)))));
        return true;
    }

    /// <summary>Counters for tests and diagnostics — not the protocol.</summary>
    public (ulong Sequence, int Snapshots, int Deltas)? StateCounts(string id) =>
        sessions.TryGetValue(id, out var s) ? (s.StateStream.Seq, s.StateStream.Snapshots, s.StateStream.Deltas) : null;
    public (int Emitted, int Queued, int Held, int Waiting)? FrameCounts(string id) =>
        sessions.TryGetValue(id, out var s)
            ? (s.EmittedFrames, s.SuppressedFrames, s.PendingFrames.Count,
               s.Inflight.Values.Sum(list => list.Count))
            : null;

    /// <summary>Which keys this session is composing itself: none
    /// when it does not compose from state.</summary>
    private bool[] NativeKeys(Session session)
    {
        if (!SupportsZeroJpegState(session)
            || session.StateUnfit
            || !PadHostStates.IsAvailable(availability)
            || stateModel is null)
        {
            // Nothing is native while unavailable, when the state is unfit, or before a model
            // exists.
            return new bool[9];
        }

        return session.Caps!.Native(stateSurfaces, stateTheme);
    }

    /// <summary>Moves to a fresh epoch: presentations and contacts are
    /// dropped, and every authenticated phone gets the new layout and the
    /// cached frames.</summary>
    private void AdvanceEpoch()
    {
        if (epoch >= uint.MaxValue)
        {
            Stop("protocol");
            return;
        }

        epoch += 1;
        foreach (var id in sessions.Keys.ToArray())
        {
            InvalidatePresentation(id);
            CancelContacts(id);
        }

        foreach (var pair in sessions.Where(pair => pair.Value.Authenticated).ToList())
        {
            SendLayout(pair.Key);
            SendCachedFrames(pair.Key);
        }
    }

    /// <summary>Sends this phone its state: a full snapshot when it has no
    /// baseline, otherwise the changes since the last one.</summary>
    private void SendStateTo(string id, Session session, bool force = false)
    {
        if (!session.Authenticated)
        {
            return;
        }

        // Nothing is sent while the host is unavailable, to a non-v3 phone,
        // without a model, or when no key is native; the reason is logged
        // once.
        if (!PadHostStates.IsAvailable(availability)
            || !session.V3 || stateModel == null
            || !session.Native.Any(n => n))
        {
            var blocker = !PadHostStates.IsAvailable(availability)
                ? $"unavailable {PadHostStates.RawName(availability)}"
                : !session.V3
                    ? "no shared state version" : stateModel == null ? "no state model published" : "no native key";
            if (blocker != session.LoggedStateSkip)
            {
                session.LoggedStateSkip = blocker;
                Note($"PHONE_PAD state not sent epoch={epoch} reason={blocker} phone={PhoneTag(session)}");
            }

            return;
        }

        session.LoggedStateSkip = null;
        // The phone's state budget, 16384 bytes by default, is capped at 262144.
        var maxStateBytes = Math.Min(session.Caps?.MaxStateBytes ?? 16384, 262144);
        // Clamped so that a clock before the epoch cannot wrap into a huge unsigned value.
        var displayedAt = (ulong)Math.Max(0, wallNow().ToUnixTimeMilliseconds());

        // One retry: a model that exceeds the phone's budget is trimmed and
        // tried once more.
        var modelToSend = stateModel;
        for (var attempt = 0; attempt < 2; attempt += 1)
        {
            try
            {
                List<PadRecord> records;
                if (session.NeedsSnapshot)
                {
                    records = session.StateStream.Snapshot(
                        modelToSend!, epoch, displayedAt, maxStateBytes);
                    // The baseline flags are cleared only after Snapshot returns; a capacity
                    // failure leaves them set for the retry.
                    session.NeedsSnapshot = false;
                    session.ResyncPending = false;
                    session.LastSnapshotAt = now();
                }
                else
                {
                    records = session.StateStream.Delta(
                        modelToSend!, epoch, displayedAt, maxStateBytes, force: force);
                }

                if (!session.LoggedFirstState && records.Count > 0)
                {
                    session.LoggedFirstState = true;
                    Note($"PHONE_PAD state first snapshot epoch={epoch} " + $"bytes={records.Sum(record => record.Payload.Length)} parts={records.Count} " + $"maxStateBytes={maxStateBytes} phone={PhoneTag(session)}");
                }

                // With a SendState handler, records go out as one batch, and an empty batch is not
                // sent.
                if (SendState != null)
                {
                    if (records.Count > 0)
                    {
                        SendState(id, records);
                    }
                }
                else
                {
                    foreach (var record in records)
                    {
                        SendGuarded(id, record);
                    }
                }

                break;
            }
            catch (PadException exception) when (exception.Failure == PadFailureKind.Capacity && attempt == 0)
            {
                // The first capacity failure trims the model and tries once more.
                modelToSend = TrimModelToFit(modelToSend!, maxStateBytes);
                continue;
            }
            catch (PadException exception) when (exception.Failure == PadFailureKind.Capacity)
            {
                // Even trimmed, the state does not fit: this phone gets cell
                // images from the next epoch on.
                session.StateUnfit = true;
                Note($"PHONE_PAD state unfit epoch={epoch} " + $"modelBytes={PadJson.Write(modelToSend!, pretty: true).Length} maxStateBytes={maxStateBytes} phone={PhoneTag(session)}");
                AdvanceEpoch();
                OnPhonesChanged?.Invoke();
                break;
            }
        }
    }

    /// <summary>Hands a diagnostic line to any listener.</summary>
    private static void Note(string line)
    {
        Diagnostic?.Invoke(line);
    }

    private static string PhoneTag(Session session) =>
        session.Hello?.Id is { } id ? id.Split('-')[0] : "?";

    private string NativeBlocker(Session session)
    {
        if (!session.V3)
        {
            return "v3=false";
        }

        if (session.StateUnfit)
        {
            return "stateUnfit";
        }

        if (!PadHostStates.IsAvailable(availability))
        {
            return "unavailable:" + PadHostStates.RawName(availability);
        }

        if (stateModel == null)
        {
            return "stateModel=null";
        }

        if (session.Layout.Kind != PadTileKind.Rect2x4 && session.Caps?.Surfaces.Contains("notice") != true)
        {
            return $"layout={PadTileKinds.RawName(session.Layout.Kind)}";
        }

        if (session.Caps is not { } caps)
        {
            return "caps=null";
        }

        if (caps.Mode != PadRenderMode.Phone)
        {
            return "mode=" + PadRenderModes.RawName(caps.Mode);
        }

        if (caps.AgreedVersion() is null)
        {
            return "noStateVersion";
        }

        return "surfaces=" + string.Join("|", stateSurfaces.Select(surface => surface ?? "-"))
            + " theme=" + stateTheme;
    }

    /// <summary>Logs a layout epoch's native pattern and, when nothing is
    /// native, why. The same line within a minute is not repeated.</summary>
    private void NoteNative(Session session)
    {
        if (Diagnostic == null)
        {
            return;
        }

        session.EpochsSinceNativeLog += 1;
        var pattern = new string(session.Native.Select(n => n ? '1' : '0').ToArray());
        var blocker = $"native={pattern}"
            + (session.Native.Any(n => n) ? "" : $" blocked={NativeBlocker(session)}");
        var now = this.now();
        // The 60-second constant also rate-limits repeats of the same log line.
        if (blocker == session.LoggedNative && now - session.LoggedNativeAt < ApprovalBackoffFirstSeconds)
        {
            return;
        }

        Note($"PHONE_PAD layout epoch={epoch} kind={PadTileKinds.RawName(session.Layout.Kind)} " + $"{blocker} epochs={session.EpochsSinceNativeLog} phone={PhoneTag(session)}");
        session.LoggedNative = blocker;
        session.LoggedNativeAt = now;
        session.EpochsSinceNativeLog = 0;
    }

    /// <summary>Sends the cached frames of this connection's layout, in key
    /// order.</summary>
    private void SendCachedFrames(string id)
    {
        if (!sessions.TryGetValue(id, out var session)
            || !frames.TryGetValue(session.Layout, out var layoutFrames))
        {
            return;
        }

        // Keys are sent in ascending order.
        foreach (var pair in layoutFrames.OrderBy(pair => pair.Key))
        {
            SendFrame(id, session, pair.Key, pair.Value.Data, pair.Value.At);
        }
    }

    private void InvalidatePresentation(string id)
    {
        if (!sessions.TryGetValue(id, out var session) || !session.Authenticated)
        {
            return;
        }

        session.Proof = null;
        // Zero means no pending watermark.
        session.ProofMinSeq = 0;
        session.RearmProofAfterContacts = false;
        session.FirstEpochSequence = new ulong[9];
        session.Acknowledged = new ulong[9];
        session.LastFrames.Clear();
        // A baseline belongs to the connection's current window; the epoch
        // change may follow immediately, and its send must carry state.
        session.NeedsSnapshot = true;
        // In-flight bookkeeping belongs to the old epoch; its frames no longer hold back new ones.
        session.Inflight.Clear();
        OnPresentationInvalidated?.Invoke(id);
    }

    private void CancelContacts(string id)
    {
        if (!sessions.TryGetValue(id, out var session))
        {
            return;
        }

        // A Cancel ends this connection's contacts and nothing else: the seat
        // and the other connections' contacts remain intact.
        var wasRearming = session.RearmProofAfterContacts;
        // Read and cleared first, so the proof check below also covers a proof being rearmed.
        session.RearmProofAfterContacts = false;
        if (session.Contacts.Count > 0)
        {
            session.Contacts.Clear();
            // The cancel callback fires only when contacts were actually held.
            cancel(id);
        }

        if (owner == id)
        {
            owner = null;
        }

        // A proof not backed by the acknowledged watermark is withdrawn.
        if (wasRearming || session.Proof != null)
        {
            // A proof survives a cancel only if the acknowledgements already reach its watermark.
            if (!session.Acknowledged.All(s => s >= session.ProofMinSeq))
            {
                session.Proof = null;
                OnPresentationInvalidated?.Invoke(id);
            }
        }
    }

    private void SendLayout(string id)
    {
        // Nothing is laid out while the host is unavailable.
        if (!PadHostStates.IsAvailable(availability) || !sessions.TryGetValue(id, out var session))
        {
            return;
        }

        var value = J.O(
            ("epoch", J.N(epoch)),
            ("fps", J.N(30)),
            ("page", J.N((ulong)page)),
            ("pageCount", J.N((ulong)pageCount)));
        var focusGeometry = FocusGeometry(session.Layout);
        if (focusGeometry is not null)
        {
            value.Set("focus", focusGeometry.LayoutField());
        }

        // A v3 phone that can compose keys gets this epoch's native placement
        // and the state sequence its first state record will carry. The
        // placement is fixed once per epoch, and its state follows the layout.
        var wantsNative = false;
        if (session.V3
            && (session.Layout.Kind == PadTileKind.Rect2x4 || session.Caps?.Surfaces.Contains("notice") == true))
        {
            // Placement is computed only on the first Layout of an epoch; later resends in the
            // same epoch repeat the stored flags.
            if (session.LayoutEpoch != epoch)
            {
                session.LayoutEpoch = epoch;
                session.Native = NativeKeys(session);
                // The layout announces the sequence the first state record of the epoch will
                // carry. Example: stream at 41 means stateSeq 42. Zero means nothing is native.
                session.EpochStateSeq = session.Native.Any(n => n)
                    ? session.StateStream.Seq + 1
                    : 0;
                wantsNative = true;
                NoteNative(session);
            }

            var flags = new JArr();
            foreach (var native in session.Native)
            {
                flags.Add(J.B(native));
            }

            value.Set("native", flags);
            value.Set("stateSeq", J.N(session.EpochStateSeq));
        }

        // The layout's own fields fill in what is not already set.
        foreach (var field in session.Layout.LayoutFields().Members)
        {
            if (!value.ContainsKey(field.Key))
            {
                value.Set(field.Key, field.Value);
            }
        }

        Emit(id, PadType.Layout, value);
        // State follows the Layout record that announced it, and only on the first send of an
        // epoch with some native key.
        if (wantsNative && session.Native.Any(n => n))
        {
            SendStateTo(id, session, force: true);
        }
    }

    /// <summary>The focus evaluated against one Rect2×4 layout's tile size,
    /// cached per layout.</summary>
    public PadFocusGeometry? FocusGeometry(PadTileLayout layout)
    {
        if (focus == null || layout.Kind != PadTileKind.Rect2x4)
        {
            return null;
        }

        if (focusGeometries.TryGetValue(layout, out var cached))
        {
            return cached;
        }

        // A failed geometry is not cached, so it is tried again on the next call.
        var geometry = PadFocusGeometry.TryCreate(focus, layout);
        if (geometry == null)
        {
            return null;
        }

        focusGeometries[layout] = geometry;
        return geometry;
    }

    private void SendFrame(string id, Session session, int key, byte[] jpeg, ulong hostTimeUs)
    {
        if (!PadHostStates.IsAvailable(availability))
        {
            return;
        }

        // A cell the phone composes has no image: never stored or sent.
        if (session.V3 && session.LayoutEpoch == epoch && session.Native[key])
        {
            return;
        }

        // A frame identical to the last one sent is skipped, and any older held frame for that key
        // is discarded.
        if (session.LastFrames.TryGetValue(key, out var last) && last.AsSpan().SequenceEqual(jpeg))
        {
            session.PendingFrames.Remove(key);
            session.SuppressedFrames++;
            return;
        }

        // Identical to the frame already held for this epoch: nothing to do.
        if (session.PendingFrames.TryGetValue(key, out var held)
            && held.Epoch == epoch && held.Data.AsSpan().SequenceEqual(jpeg))
        {
            session.SuppressedFrames++;
            return;
        }

        // Admission counts the payload as the JPEG plus 25 bytes; a 1000-byte JPEG counts as 1025.
        if (!Admits(session, key, 25 + jpeg.Length))
        {
            // At most one held frame per key; a newer one replaces it.
            session.PendingFrames[key] = (epoch, jpeg, hostTimeUs);
            return;
        }

        EmitFrame(id, session, key, jpeg, hostTimeUs);
    }

    /// <summary>Per key: at most 12 messages awaiting delivery; per
    /// connection: 1 MiB. A key's first frame of the epoch
    /// never waits.</summary>
    private bool Admits(Session session, int key, int bytes)
    {
        // The first frame of a key in an epoch always goes out, so every key gets one image even
        // when the byte cap is full.
        if (session.FirstEpochSequence[key] == 0)
        {
            return true;
        }

        var connection = session.Inflight.Values.SelectMany(list => list).Sum(entry => entry.Bytes);
        session.Inflight.TryGetValue(key, out var list);
        // A connection with nothing in flight always admits the frame, so a single frame larger
        // than 1 MiB can still leave. Example: nothing in flight plus a 1.2 MB frame is admitted;
        // 900 KB in flight plus a 200 KB frame is held.
        return (list?.Count ?? 0) < 12 &&
               (connection == 0 || connection + bytes <= 1048576);
    }

    /// <summary>A queued send signalled that the phone will never receive
    /// this frame — its slot is freed now.</summary>
    public void FrameDropped(string id, PadRecord record)
    {
        if (!sessions.TryGetValue(id, out var session) || record.Type != PadType.Frame
            || record.Payload.Length < 9)
        {
            return;
        }

        var buf = record.Payload;
        var key = buf[0];
        // The sequence is read after the length check of 9, but only used once the key and epoch
        // pass.
        var sequence = BinaryPrimitives.ReadUInt64BigEndian(buf.AsSpan(1, 8));
        if (key > 8)
        {
            return;
        }

        if (buf.Length < 13)
        {
            return;
        }

        // A previous window's send failing says nothing about this one.
        var sentEpoch = BinaryPrimitives.ReadUInt32BigEndian(buf.AsSpan(9, 4));
        // Drops from an earlier epoch leave this epoch's budget alone.
        if (sentEpoch != epoch)
        {
            return;
        }

        if (session.Inflight.TryGetValue(key, out var list))
        {
            session.Inflight[key] = list.Where(entry => entry.Seq != sequence).ToList();
        }

        // When the latest frame is lost, forgetting it lets an identical republish go out instead
        // of being skipped.
        if (sequence == session.FrameSequence[key])
        {
            session.LastFrames.Remove(key);
        }

        FlushPendingFrames(id, session);
    }

    /// <summary>Admits the single pending image per key as soon as its cap has
    /// room. Nothing is flushed while the host is unavailable.</summary>
    private void FlushPendingFrames(string id, Session session)
    {
        if (!PadHostStates.IsAvailable(availability) || session.PendingFrames.Count == 0)
        {
            return;
        }

        for (var key = 0; key < 9; key++)
        {
            if (!session.PendingFrames.TryGetValue(key, out var entry))
            {
                continue;
            }

            // A pending image never outlives its epoch.
            if (entry.Epoch != epoch)
            {
                session.PendingFrames.Remove(key);
                continue;
            }

            if (!Admits(session, key, 25 + entry.Data.Length))
            {
                continue;
            }

            session.PendingFrames.Remove(key);
            EmitFrame(id, session, key, entry.Data, entry.At);
        }
    }

    private void EmitFrame(string id, Session session, int key, byte[] jpeg, ulong hostTimeUs)
    {
        // A held frame's key can have become native by the time it drains.
        if (session.V3 && session.LayoutEpoch == epoch && session.Native[key])
        {
            return;
        }

        // Frame sequences keep counting across epochs. The first one sent in an epoch becomes that
        // epoch's lower bound for acknowledgements.
        session.FrameSequence[key] += 1;
        if (session.FirstEpochSequence[key] == 0)
        {
            session.FirstEpochSequence[key] = session.FrameSequence[key];
        }

        // Focus geometry takes precedence over the layout's own cell size.
        var (w, h) = FocusGeometry(session.Layout)?.Size(key)
            ?? session.Layout.Size(key);
        var payload = PadFrames.EncodePayload(key, session.FrameSequence[key], epoch,
            hostTimeUs, w, h, jpeg);
        session.LastFrames[key] = jpeg;
        session.EmittedFrames++;
        SendGuarded(id, new PadRecord(PadType.Frame, payload));
        if (!session.Inflight.TryGetValue(key, out var list))
        {
            session.Inflight[key] = list = new List<(ulong, int)>();
        }

        list.Add((session.FrameSequence[key], payload.Length));
    }

    /// <summary>The Mac's answer to a phone's away question. It rides the
    /// authenticated socket the question came in on; a connection that has
    /// gone away drops it.</summary>
    public void SendAwayAnswerResult(string connectionId, JObj payload)
    {
        if (!sessions.TryGetValue(connectionId, out var session) || !session.Authenticated)
        {
            return;
        }

        Emit(connectionId, PadType.AwayAnswerResult, payload);
    }

    private void Emit(string id, PadType type, JObj obj)
    {
        try
        {
            // Emit swallows encoding failures; SendGuarded still applies the pre-authentication
            // filter.
            SendGuarded(id, PadRecord.Json(type, obj));
        }
        catch (PadException)
        {
            // Records built locally are bounded; this is purely defensive.
        }
    }

    private void SendGuarded(string id, PadRecord record)
    {
        // Before authentication only Challenge, Disconnect and Approval records may leave. Every
        // other record, frames and state included, is dropped silently here. An unknown connection
        // id is passed straight through to the transport.
        var sanitized = sessions.TryGetValue(id, out var session) && !session.Authenticated
            && record.Type is not (PadType.Challenge or PadType.Disconnect or PadType.Approval);
        if (sanitized)
        {
            return;
        }

        send(id, record);
    }

    /// <summary>Strict standard base64 (rejects URL-safe and non-canonical
    /// text): the decoded length must be exact, and re-encoding must return
    /// the original string — otherwise two spellings name one key.</summary>
    private static byte[]? Base64(JObj obj, string field, int count)
    {
        if (obj.Get(field) is not JStr value)
        {
            return null;
        }

        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(value.Value);
        }
        catch (FormatException)
        {
            return null;
        }

        // Round-tripping the decoded bytes rejects URL-safe alphabets, missing padding and
        // non-zero trailing bits. Without it one 32-byte key could arrive under several spellings,
        // and the exact-length check alone would not catch that.
        return bytes.Length == count && Convert.ToBase64String(bytes) == value.Value
            ? bytes : null;
    }

    /// <summary>
    /// Trims a model to fit: theme icons first, then the focus's transcript,
    /// children and long text, then session lines, then topic entries.
    /// </summary>
    private static JObj TrimModelToFit(JObj source, int maxBytes)
    {
        int Bytes(JVal val) => PadJson.Write(val, pretty: true).Length;

        // Keeps the first maxLen characters; a negative limit gives an empty string.
        string Truncate(string at, int maxLen) =>
            at.Length > maxLen ? at[..Math.Max(0, maxLen)] : at;

        // Start tight enough to leave headroom for the record header.
        var target = Math.Max(4096, maxBytes - 512);
        var clone = source.Clone();

        if (clone.Get("theme") is JObj theme)
        {
            // Icons are dropped first and unconditionally, before any size is checked.
            if (theme.Get("icons") is JObj icons && icons.Count > 0)
            {
                theme.Set("icons", new JObj());
            }
        }

        if (clone.Get("focus") is JObj focus && Bytes(focus) > target)
        {
            if (focus.Get("transcript") is JArr transcript && transcript.Count > 0)
            {
                var list = transcript.Items.ToList();
                while (list.Count > 0 && Bytes(focus) > target)
                {
                    // The oldest transcript entries go first; children and topic entries are
                    // dropped from the end.
                    list.RemoveAt(0);
                    focus.Set("transcript", J.A(list.ToArray()));
                }
            }

            if (focus.Get("children") is JArr children && children.Count > 0)
            {
                var list = children.Items.ToList();
                while (list.Count > 0 && Bytes(focus) > target)
                {
                    list.RemoveAt(list.Count - 1);
                    focus.Set("children", J.A(list.ToArray()));
                }
            }

            if (Bytes(focus) > target && focus.Get("body") is JStr body)
            {
                // The body keeps a quarter of the target, but never less than 64 characters.
                focus.Set("body", J.S(Truncate(body.Value, Math.Max(64, target / 4))));
            }

            if (Bytes(focus) > target && focus.Get("heading") is JStr heading)
            {
                focus.Set("heading", J.S(Truncate(heading.Value, 128)));
            }

            if (Bytes(focus) > target && focus.Get("request") is JObj request)
            {
                if (request.Get("prompt") is JStr prompt)
                {
                    request.Set("prompt", J.S(Truncate(prompt.Value, Math.Max(64, target / 4))));
                }

                if (request.Get("command") is JStr command)
                {
                    request.Set("command", J.S(Truncate(command.Value, 256)));
                }
            }
        }

        if (clone.Get("sessions") is JObj sessions && Bytes(sessions) > target)
        {
            // Sessions lose their lines one at a time in key order, until the section fits.
            foreach (var key in sessions.Keys.ToList())
            {
                if (Bytes(sessions) <= target)
                {
                    break;
                }

                if (sessions.Get(key) is not JObj session)
                {
                    continue;
                }

                if (session.Get("lines") is JArr)
                {
                    session.Set("lines", new JArr());
                }
            }
        }

        if (clone.Get("topics") is JObj topics && Bytes(topics) > target)
        {
            if (topics.Get("entries") is JArr entries && entries.Count > 0)
            {
                var list = entries.Items.ToList();
                while (list.Count > 0 && Bytes(topics) > target)
                {
                    list.RemoveAt(list.Count - 1);
                    topics.Set("entries", J.A(list.ToArray()));
                }
            }
        }

        // The source model is cloned, so the stored model is never trimmed.
        return clone;
    }

    private static ulong? Number(JObj obj, string field) => PadJson.Number(obj.Get(field));
    private static ulong? Number(JVal value) => PadJson.Number(value);

    /// <summary>
    /// Only the lowercase hyphenated form with no braces passes the round trip, so one phone has a
    /// single spelling of its id.
    /// </summary>
    private static bool IsCanonicalUuid(string value) =>
        Guid.TryParseExact(value, "d", out var guid) && guid.ToString("d") == value;

    private sealed class Session
    {
        public AuthorizedPhone? Hello;
        public byte[]? Nonce;
        public bool Authenticated;
        public bool Candidate;
        public bool Waiting;
        public bool ApprovalDecided;
        public double Deadline;
        public double HeartbeatAt;
        public ulong HeartbeatIn;
        public ulong HeartbeatOut;
        public HashSet<int> Contacts = new();
        public ulong[] FrameSequence = new ulong[9];
        public ulong[] FirstEpochSequence = new ulong[9];
        public ulong[] Acknowledged = new ulong[9];
        public ulong TouchSequence;
        public ulong TouchTime;
        public PadDisplayProof? Proof;
        public PadRenderCaps? Caps;
        public Veltaro.PhonePad.Relay.PadCapabilities PeerCaps;
        public bool V3;
        public PadTileLayout Layout = PadTileLayout.Pad236;
        public PadStateEncoder StateStream = new();
        public uint LayoutEpoch;
        /// <summary>This epoch's native placement: keys
        /// the phone composes itself. Computed at the epoch's Layout send, so
        /// the set is stable for the epoch.</summary>
        public bool[] Native = new bool[9];
        /// <summary>When the last full snapshot was sent; -infinity until the
        /// first.</summary>
        public double LastSnapshotAt = double.NegativeInfinity;
        /// <summary>The connection has no current state baseline: its next
        /// state step must be a complete snapshot.</summary>
        public bool NeedsSnapshot = true;
        /// <summary>The first state sequence of this epoch's native
        /// placement; zero when nothing is native.</summary>
        public ulong EpochStateSeq;
        /// <summary>A provisional proof is held across an in-place map advance
        /// while contacts are down; it is confirmed once the new state is
        /// acknowledged, and withdrawn otherwise.</summary>
        public bool RearmProofAfterContacts;
        /// <summary>Set when a full-snapshot request was refused for rate;
        /// the periodic pass retries it after the rate window elapses.</summary>
        public bool ResyncPending;
        /// <summary>The sequence every key must have acknowledged before a
        /// proof counts.</summary>
        public ulong ProofMinSeq;
        /// <summary>The state did not fit this phone's budget even trimmed:
        /// it gets cell images from now on; other v3 phones keep state.</summary>
        public bool StateUnfit;
        public int EmittedFrames, SuppressedFrames;
        /// <summary>Last logged native/blocker label, for once-per-pattern logging.</summary>
        public string? LoggedNative;
        /// <summary>
        /// Negative infinity lets the first log line through.
        /// </summary>
        public double LoggedNativeAt = double.NegativeInfinity;
        /// <summary>Epochs elapsed since the last layout log for this connection.</summary>
        public uint EpochsSinceNativeLog;
        public bool LoggedFirstState;
        public string? LoggedStateSkip;
        public readonly bool IsRelayTunnel;
        public Dictionary<int, List<(ulong Seq, int Bytes)>> Inflight = new();
        public Dictionary<int, byte[]> LastFrames = new();
        /// <summary>At most one image per key, replaced as it grows stale and
        /// dropped if its epoch moves on.</summary>
        public Dictionary<int, (uint Epoch, byte[] Data, ulong At)> PendingFrames = new();
        /// <summary>Token bucket over layout/mode reconfigurations.</summary>
        public double LayoutTokens = 4;
        public double LayoutTokensAt;
        public double Opened;
        public string Peer = "";

        public Session(double now, string peer, bool isRelayTunnel = false)
        {
            Opened = now;
            Peer = peer;
            IsRelayTunnel = isRelayTunnel;
            // The first deadline covers Hello: 5 s, or 15 s over a relay.
            Deadline = now + (isRelayTunnel ? 15.0 : 5.0);
            HeartbeatAt = now;
            LayoutTokensAt = now;
        }
    }
}
