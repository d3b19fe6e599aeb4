/*
 * Describes the outcome of sending through the relay, frames received from it, retry timing and
 * connection state. A send result holds a status plus optional fields, and each factory method
 * fills only the fields its status uses. Accepted results and inbound frames copy their byte
 * arrays, so later writes by the caller cannot change them. The backoff policy turns a failure
 * count into a jittered delay, and the status type gives user text for two of its kinds.
 */
using System;
using System.Linq;

namespace Veltaro.PhonePad.Relay;

public sealed record AwayRelaySendResult(
    AwayRelaySendStatus Status,
    byte[]? Eid = null,
    long? Seq = null,
    string? ErrorCode = null,
    int? RetryAfterSeconds = null)
{
    public bool IsAccepted => Status == AwayRelaySendStatus.Accepted;

    /// <summary>
    /// Copies eid with ToArray, so the result never shares the caller's array.
    /// </summary>
    public static AwayRelaySendResult AcceptedResult(byte[] eid, long? seq = null)
        => new(AwayRelaySendStatus.Accepted, eid.ToArray(), seq);

    public static AwayRelaySendResult UnauthorizedResult(string? reason)
        => new(AwayRelaySendStatus.Unauthorized, ErrorCode: reason);

    public static AwayRelaySendResult RouteRevokedResult()
        => new(AwayRelaySendStatus.RouteRevoked);

    public static AwayRelaySendResult RateLimitedResult(int retryAfterSeconds)
        => new(AwayRelaySendStatus.RateLimited, RetryAfterSeconds: retryAfterSeconds);

    public static AwayRelaySendResult UnreachableResult(string? reason)
        => new(AwayRelaySendStatus.Unreachable, ErrorCode: reason);
}

public sealed class AwayRelayInboundFrame
{
    public long Seq { get; }
    public byte[] RouteId { get; }
    public byte[] Eid { get; }
    public RelayWireEnvelope Envelope { get; }
    public bool Replay { get; }

    /// <summary>
    /// Copies routeId and eid, but stores the envelope reference as given.
    /// </summary>
    public AwayRelayInboundFrame(long seq, byte[] routeId, byte[] eid, RelayWireEnvelope envelope, bool replay = false)
    {
        Seq = seq;
        RouteId = routeId.ToArray();
        Eid = eid.ToArray();
        Envelope = envelope;
        Replay = replay;
    }
}

public sealed record RelayBackoffPolicy(
    double BaseSeconds = 1,
    double MaxSeconds = 60,
    int UnavailableThreshold = 10,
    int PollFallbackFailureThreshold = 3,
    double WsRetryFromPollSeconds = 15 * 60,
    double PingIntervalSeconds = 60)
{
    /// <summary>
    /// Returns 0 when failures is zero or negative. Otherwise the delay starts at BaseSeconds and
    /// doubles for each failure after the first, capped at MaxSeconds. With the defaults and jitter
    /// 0.5, failures 3 gives raw 4 and factor 1.0, so the delay is 4 seconds.
    /// </summary>
    public double Delay(int failures, double jitterFraction = 0.5)
    {
        if (failures <= 0) return 0;
        // Limits the exponent to 16, which keeps Math.Pow finite even for very large failure
        // counts.
        var exponent = Math.Min(failures - 1, 16);
        var raw = Math.Min(MaxSeconds, BaseSeconds * Math.Pow(2, exponent));
        var jitter = Math.Clamp(jitterFraction, 0, 1);
        // Maps the jitter, clamped to 0 to 1, onto a factor from 0.8 to 1.2. The final result
        // stays between 0.1 and MaxSeconds.
        var factor = (1 - 0.2) + (0.4 * jitter);
        return Math.Min(MaxSeconds, Math.Max(0.1, raw * factor));
    }
}

public readonly record struct RelayConnectionStatus(
    RelayConnectionStatusKind Kind,
    int ConsecutiveFailures = 0)
{
    public static RelayConnectionStatus Disconnected => new(RelayConnectionStatusKind.Disconnected);
    public static RelayConnectionStatus Connecting => new(RelayConnectionStatusKind.Connecting);
    public static RelayConnectionStatus Connected => new(RelayConnectionStatusKind.Connected);
    public static RelayConnectionStatus PollingFallback => new(RelayConnectionStatusKind.PollingFallback);
    public static RelayConnectionStatus Unavailable(int consecutiveFailures)
        => new(RelayConnectionStatusKind.Unavailable, consecutiveFailures);
    public static RelayConnectionStatus SubscriptionRequired => new(RelayConnectionStatusKind.SubscriptionRequired);

    /// <summary>
    /// Only Unavailable and SubscriptionRequired produce text; every other kind yields null.
    /// </summary>
    public string? UserFacingStatus => Kind switch
    {
        RelayConnectionStatusKind.Unavailable => "Away from desk unavailable",
        RelayConnectionStatusKind.SubscriptionRequired => "Away from desk is not active",
        _ => null
    };
}
