/*
 * Records for the host's phone list: a phone awaiting approval that expires at a set time, and a
 * listed phone row whose state defaults to Confirmed.
 */
using Veltaro.PhonePad;

namespace Veltaro.Host;

public sealed record PhonePadPendingApproval(
    string PhoneId,
    string Label,
    string Platform,
    string Code,
    string ConnectionId,
    bool ViaRelay,
    DateTimeOffset ExpiresAt,
    byte[] PublicKey)
{
    /// <summary>
    /// Builds a new identity on each read from the connection, phone id, public key and code.
    /// </summary>
    public PhoneApprovalIdentity Identity => new(ConnectionId, PhoneId, PublicKey, Code);
}

public sealed record PhonePadPhoneRow(
    string    Id,
    string    Label,
    string    Platform,
    bool      Connected,
    string    LastSeen,
    PhonePadPhoneState     State        = PhonePadPhoneState.Confirmed,
    DateTimeOffset? HeldOffUntil  = null);
