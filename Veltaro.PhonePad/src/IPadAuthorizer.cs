using System;

namespace Veltaro.PhonePad;

/// <summary>
/// Shared host state consumed by the WebSocket and coordination paths.
/// </summary>
public interface IPadAuthorizer
{
    /// <summary>The verified phone for a handshake, or null if unknown.</summary>
    AuthorizedPhone Phone(string id);

    /// <summary>The candidate phone for the mobile UI, if any. The default reports none.</summary>
    AuthorizedPhone Candidate(string id) => null;

    /// <summary>The shared remote-input approval deadline, independent of phone identities.</summary>
    System.DateTimeOffset? ValidUntil { get; }

    /// <summary>Whether account coordination currently holds a persistent approval.</summary>
    bool HasPersistentApproval { get; }

    /// <summary>
    /// Whether the verified phone list has been loaded. The default is always loaded.
    /// </summary>
    bool HasLoadedPhoneList => true;

    /// <summary>
    /// Requests a refresh of the authorizer's state; <paramref name="reason"/> describes
    /// what triggered it.
    /// </summary>
    void RequestRefresh(string reason);

    /// <summary>
    /// Whether the phone store is confirmed unreadable. Adapters without history report false.
    /// </summary>
    bool IsConfirmedStoreUnreadable => false;

    /// <summary>
    /// Whether the phone recorded for the id still has the same public key. A key change
    /// or a different id is not confirmed.
    /// </summary>
    bool IsPhoneConfirmedIgnoringExpiry(string id, byte[] publicKey)
    {
        var phone = Phone(id);
        // Checks the returned record's own id as well. The keys must match byte for byte,
        // including length.
        return phone is not null && phone.Id == id &&
               phone.PublicKey.AsSpan().SequenceEqual(publicKey);
    }
}

/// <summary>
/// Authorizer that knows no phones, grants no approval and never reports the phone list
/// as loaded.
/// </summary>
public sealed class DenyingPadAuthorizer : IPadAuthorizer
{
    public AuthorizedPhone Phone(string id) => null;
    public System.DateTimeOffset? ValidUntil => null;
    public bool HasPersistentApproval => false;
    /// <summary>
    /// Overrides the default of true, so anything waiting for a loaded list never proceeds.
    /// Candidate and IsConfirmedStoreUnreadable keep the interface defaults.
    /// </summary>
    public bool HasLoadedPhoneList => false;
    /// <summary>
    /// Refresh requests are ignored, so this state never changes.
    /// </summary>
    public void RequestRefresh(string reason) { }
}
