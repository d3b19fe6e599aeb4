/*
 * Declares the relay and away-mode contracts. Enums cover delivery outcomes, send and route
 * statuses, directions and error kinds, and constants give the away timing values. Interfaces
 * cover the LAN, relay and WebSocket transports, key storage, the enrolment backend, grants, idle
 * time, sleep assertions and the host's hold hooks. The HTTP and WebSocket interfaces have
 * implementations over HttpClient and ClientWebSocket.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.PhonePad.Relay {

public enum AwayAnswerChoiceKind {
    Allow,
    AllowSession,
    Deny,
    QuestionPicks,
}

public enum AwayDeliveryOutcome {
    Delivered,
    Expired,
    UnknownRequest,
    Stale,
    Invalid,
    Disabled,
    /// <summary>The host could not hand the answer on (no listener, busy); reported as "refused".</summary>
    DeliveryFailed,
}

public enum AwayInboundRefusalKind {
    UnknownRoute,
    RouteNotActive,
    NoPendingPushForRoute,
    CryptoOrWireFailure,
    InvalidAnswerPayload,
    WrongComputer,
    SessionNotWaiting,
    RequestMismatch,
    InputDigestMismatch,
    StateHashMismatch,
    PolicyRefused,
    ReplayedNonce,
    DeliveryFailed,
}

/// <summary>
/// Each constant is a double, like the duration parameters maxDurationSeconds and timeoutSeconds.
/// The two ceiling constants bound a range from 30 to 600.
/// </summary>
public static class AwayLocalFirstConstants {
    public const double LanDropTakeoverSeconds = 8;
    public const double LanReturnTakeoverSeconds = 2;
    public const double RelayFailHoldSeconds = 6;
    public const double MinHoldCeilingSeconds = 30;
    public const double MaxHoldCeilingSeconds = 600;
}

public enum AwayRelaySendStatus {
    Accepted,
    Unauthorized,
    RouteRevoked,
    RateLimited,
    Unreachable,
}

public enum AwayReleaseReason {
    AnsweredOnMac,
    AnsweredRemotely,
    Replaced,
    Expired,
    UserReturned,
    SessionEnded,
    AwayDisabled,
    RelayFailed,
    LanReturned,
}

public interface IAwayHoldDelegate {
    void ExtendHold(string requestId, DateTimeOffset deadline);
    void ReleaseHoldEarly(string requestId);
    bool IsSessionWaiting(string sessionUid, bool isQuestion);
    AwayHeldRequest CurrentHeldRequest(string requestId);
    /// <summary>
    /// Both deliver methods take an extended deadline and report an AwayDeliveryOutcome. The
    /// question form also takes a digest and its picks as a list of int lists.
    /// </summary>
    AwayDeliveryOutcome DeliverRelayApproval(string requestId, bool allow, DateTimeOffset extendedDeadline);
    AwayDeliveryOutcome DeliverRelayQuestion(string requestId, string digest, IReadOnlyList<IReadOnlyList<int>> picks, DateTimeOffset extendedDeadline);
}

public interface IAwayIdleTimeSource {
    double SecondsSinceLastUserInput();
}

public interface IAwayRelayTransport {
    bool IsReachable { get; }
    Task<AwayRelaySendResult> SendEnvelopeAsync(RelayWireEnvelope envelope);
}

public interface IAwaySleepAsserting {
    bool IsActive { get; }
    void Acquire(string reason, double maxDurationSeconds);
    void Release();
}

public interface IRelayEnrolmentBackend {
    Task<RelayEnrollResponse> EnrollRouteAsync(RelayEnrollRequest request, RelaySigningKeyPair signingKey);
    Task RevokeRouteAsync(byte[] routeId, string macId, RelaySigningKeyPair signingKey);
}

public interface IRelayGrantProviding {
    Task<string> CurrentGrantAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// The HttpClient implementation cancels once timeoutSeconds has passed, counting the body read. It
/// returns any status code in the tuple instead of throwing.
/// </summary>
public interface IRelayHttpExecuting {
    Task<(int, IReadOnlyDictionary<string, string>, byte[])> ExecuteAsync(
        string method,
        Uri url,
        IReadOnlyDictionary<string, string> headers,
        byte[]? body,
        double timeoutSeconds,
        CancellationToken cancellationToken = default);
}

public interface IRelayKeyStorage {
    /// <summary>
    /// Load returns a nullable array, so callers must handle a missing entry for the given account.
    /// </summary>
    byte[]? Load(string account);
    void Save(string account, byte[] data);
    void Delete(string account);
}

public interface IRelayLANTransport {
    (string ConnectionId, bool AcceptsRelayPayload)? ConnectedRelaySession(string phoneId);
    /// <summary>
    /// SendRelayOffer yields a string result and SendRelayRoute a bool result. Only the route send
    /// also takes a connection id.
    /// </summary>
    RelayEnrolmentResult<string> SendRelayOffer(string phoneId, PadRecord @record);
    RelayEnrolmentResult<bool> SendRelayRoute(string connectionId, string phoneId, PadRecord @record);
}

/// <summary>
/// In the ClientWebSocket implementation, sends go one at a time. A received message over 512 KiB
/// raises InvalidOperationException, a close frame raises WebSocketException, and Close swallows
/// its own exceptions.
/// </summary>
public interface IRelayWebSocketConnection {
    Task SendTextAsync(string text, CancellationToken cancellationToken = default);
    Task<string> ReceiveTextAsync(CancellationToken cancellationToken = default);
    void Close(int code, string reason);
}

public interface IRelayWebSocketFactory {
    /// <summary>
    /// The ClientWebSocket implementation stops waiting after 15 seconds unless the caller's token
    /// cancels first.
    /// </summary>
    Task<IRelayWebSocketConnection> ConnectAsync(Uri url, IReadOnlyDictionary<string, string> headers, CancellationToken cancellationToken = default);
}

public enum RelayConnectionStatusKind {
    Disconnected,
    Connecting,
    Connected,
    PollingFallback,
    Unavailable,
    SubscriptionRequired,
}

public enum RelayCoreErrorKind {
    InvalidKeyLength,
    InvalidFieldLength,
    InvalidVersion,
    InvalidDirection,
    LowOrderPoint,
    EmptyPlaintext,
    OversizePlaintext,
    OversizeCiphertext,
    InvalidSizeAlignment,
    MissingPeerEphemeral,
    UnexpectedPeerEphemeral,
    RouteMismatch,
    CollapseTokenMismatch,
    PeerEphemeralMismatch,
    EphemeralKeyErased,
    AeadOpenFailed,
    InvalidPadding,
    InvalidPlaintextJson,
    InvalidCounter,
    ReplayedCounter,
    CounterOverflow,
    CounterRegression,
    Expired,
    ClockSkewExceeded,
    InvalidJitter,
    InvalidDeadline,
    ActionsNotAllowedOnIncompleteRender,
    StateHashMismatch,
    RenderTooLarge,
    MalformedGrant,
    InvalidSignature,
    MalformedEnvelope,
    UnknownRoute,
    PersistenceFailed,
}

/// <summary>
/// The explicit byte values start at 1, so a zero byte or default(RelayDirection) names no
/// direction.
/// </summary>
public enum RelayDirection : byte {
    MacToPhone = 1,
    PhoneToMacAnswer = 2,
    PhoneToMacInitiated = 3,
}

public enum RelayEnrolmentErrorKind {
    EnterpriseNotSupported,
    MacLockedOrAway,
    ClickConfirmationRequired,
    PhoneNotConnected,
    PhoneUnsupported,
    PhoneRevoked,
    EnrolmentAlreadyInProgress,
    NoActiveOffer,
    OfferExpired,
    UnexpectedPeer,
    InvalidOffer,
    InvalidReply,
    InvalidRoute,
    InvalidPhoneSignature,
    InvalidPeerKey,
    BodyTooLarge,
    RelayClientNotConfigured,
    BackendFailed,
    PersistenceFailed,
    Cancelled,
}

public enum RelayRouteStatus {
    PendingClaim,
    Active,
}

public enum RelayStreamDirection {
    MacToPhone,
    PhoneToMac,
}

public enum RelayTunnelFailureKind {
    InvalidState,
    UnauthorizedPhone,
    InvalidInit,
    InvalidSignature,
    LowOrderKey,
    SequenceMismatch,
    DecryptionFailed,
    ProtocolViolation,
}

}
