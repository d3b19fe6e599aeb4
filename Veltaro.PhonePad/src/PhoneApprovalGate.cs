using System.Security.Cryptography;

namespace Veltaro.PhonePad;

/// <summary>
/// Immutable approval identity compared across poll boundaries. Including both
/// opaque ids gates a stale consent even if a code string accidentally repeats.
/// </summary>
public sealed class PhoneApprovalIdentity : IEquatable<PhoneApprovalIdentity>
{
    private readonly byte[] publicKey;

    public PhoneApprovalIdentity(string connectionId, string phoneId, byte[] publicKey, string code)
    {
        ConnectionId = connectionId ?? string.Empty;
        PhoneId = phoneId ?? string.Empty;
        // The key is copied in and out so later changes to the caller's array cannot alter
        // equality.
        this.publicKey = publicKey is null ? Array.Empty<byte>() : (byte[])publicKey.Clone();
        Code = code ?? string.Empty;
    }

    public string ConnectionId { get; }
    public string PhoneId { get; }
    /// <summary>Copy; keeps callers from mutating the gate's material.</summary>
    public byte[] PublicKey => (byte[])publicKey.Clone();
    public string Code { get; }

    public bool Equals(PhoneApprovalIdentity other)
    {
        if (other is null) return false;
        if (ReferenceEquals(this, other)) return true;
        return string.Equals(ConnectionId, other.ConnectionId, StringComparison.Ordinal)
            && string.Equals(PhoneId, other.PhoneId, StringComparison.Ordinal)
            && string.Equals(Code, other.Code, StringComparison.Ordinal)
            && publicKey.Length == other.publicKey.Length
            && (publicKey.Length == 0 || CryptographicOperations.FixedTimeEquals(publicKey, other.publicKey));
    }

    public override bool Equals(object obj) => Equals(obj as PhoneApprovalIdentity);

    public override int GetHashCode()
    {
        var h = new HashCode();
        h.Add(ConnectionId, StringComparer.Ordinal);
        h.Add(PhoneId, StringComparer.Ordinal);
        h.Add(Code, StringComparer.Ordinal);
        h.AddBytes(publicKey);
        return h.ToHashCode();
    }
}

/// <summary>
/// Tick-driven arming gate for primary approve/deny controls. <see cref="SetPending"/>
/// is fed from the host's poll; <see cref="CanDecide"/> is consulted immediately
/// before an approve or deny decision. Click callbacks must re-check the gate
/// rather than trusting prior paint.
/// </summary>
public sealed class PhoneApprovalGate
{
    public static readonly TimeSpan DefaultArmingDelay = TimeSpan.FromSeconds(1);

    private readonly Func<DateTimeOffset> clock;
    private readonly TimeSpan armingDelay;
    private PhoneApprovalIdentity pending;
    private DateTimeOffset? pendingSince;

    public PhoneApprovalGate(
        Func<DateTimeOffset> clock = null,
        TimeSpan? armingDelay = null)
    {
        this.clock = clock ?? (() => DateTimeOffset.UtcNow);
        this.armingDelay = armingDelay ?? DefaultArmingDelay;
    }

    public PhoneApprovalIdentity Pending => pending;
    public DateTimeOffset? PendingSince => pendingSince;
    public TimeSpan ArmingDelay => armingDelay;

    /// <summary>
    /// Drive the gate from the current model pending identity. A changed or
    /// cleared identity disarms and restarts the arming window; an identical
    /// non-null poll does not reset the clock.
    /// </summary>
    public void SetPending(PhoneApprovalIdentity identity)
    {
        if (identity is null)
        {
            pending = null;
            pendingSince = null;
            return;
        }
        // An equal identity keeps the original start time, so repeated polls never restart or
        // extend the arming delay.
        if (pending is not null && pending.Equals(identity))
        {
            return;
        }
        pending = identity;
        // Any different identity, even one field changed, restarts the delay so a swapped request
        // cannot inherit an armed state.
        pendingSince = clock();
    }

    /// <summary>
    /// Remaining arming time, or <see cref="TimeSpan.Zero"/> when nothing is
    /// pending or the delay has elapsed.
    /// </summary>
    public TimeSpan ArmingRemaining
    {
        get
        {
            if (pending is null || pendingSince is null)
            {
                return TimeSpan.Zero;
            }
            var elapsed = clock() - pendingSince.Value;
            if (elapsed >= armingDelay)
            {
                return TimeSpan.Zero;
            }
            // A clock that moved backwards yields the full delay rather than a value over it.
            return elapsed < TimeSpan.Zero ? armingDelay : armingDelay - elapsed;
        }
    }

    /// <summary>True when the displayed identity has completed its arming delay.</summary>
    public bool IsArmed => pending is not null && ArmingRemaining <= TimeSpan.Zero;

    /// <summary>
    /// Authoritative synchronous gate for approve/deny actions. Returns true only
    /// when <paramref name="request"/> is the exact current pending identity and
    /// its arming window has elapsed. A null request (nothing displayed) is false.
    /// </summary>
    public bool CanDecide(PhoneApprovalIdentity request)
    {
        if (request is null || pending is null) return false;
        if (!pending.Equals(request)) return false;
        // Identity must match exactly, so a click aimed at an earlier request fails after the
        // pending one changes.
        return IsArmed;
    }
}
