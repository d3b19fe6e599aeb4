namespace Veltaro.PhonePad.Windows;

/// <summary>
/// Registers a DNS-SD instance over mDNS. A seam so tests assert calls and failure handling
/// without touching the live DNS API.
/// </summary>
public interface IDnsSdRegistrar : IDisposable
{
    /// <summary>Registers the instance; THROWS on failure so the caller stops the service and shows the tray error.</summary>
    void Register(DnsSdAdvertisement advertisement, TimeSpan timeout);

    /// <summary>Deregisters the instance; throws on failure.</summary>
    void Deregister(TimeSpan timeout);

    /// <summary>
    /// True between a successful Register and the following Deregister.
    /// </summary>
    bool IsRegistered { get; }

    /// <summary>
    /// The last instance name demanded or the system actually used, e.g. <c>Veltaro (2)</c>.
    /// </summary>
    string? AdvertisedName { get; }
}

/// <summary>
/// The adapter set's Windows network category, as the firewall profile applies to that
/// interface. <c>Unknown</c> covers a category the presenter does not model.
/// </summary>
public enum WindowsNetworkCategory
{
    /// <summary>
    /// Default value, so an uninitialised category never reads as Public or Private.
    /// </summary>
    Unknown,
    Public,
    Private,
    DomainAuthenticated,
}
