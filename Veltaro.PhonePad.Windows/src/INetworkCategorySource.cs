namespace Veltaro.PhonePad.Windows;

/// <summary>
/// A source of the adapter set's network categories, with change notifications. The
/// production is the COM <c>INetworkListManager</c> wrapper; tests
/// double it (native categories are impractical to drive deterministically).
/// </summary>
public interface INetworkCategorySource : IDisposable
{
    /// <summary>One entry per adapter the manager reports.</summary>
    IReadOnlyList<AdapterNetworkCategory> Categories();

    /// <summary>Raised (on an arbitrary thread) whenever a connection's category may have changed.</summary>
    event Action Changed;
}
