/*
 * Declares just enough Network List Manager COM surface to list each connection's adapter and
 * network category and to hear about connectivity changes. Creating the coclass yields a manager
 * cast to INetworkListManager, whose GetNetworkConnections returns an enumerator; each
 * INetworkConnection gives its adapter id and, via GetNetwork, an INetwork whose GetCategory
 * reports the category. Notifications come through the OLE connection-point pair:
 * FindConnectionPoint with the events interface id, then Advise a sink implementing
 * INetworkListManagerEvents and keep the returned cookie for Unadvise.
 */
using System.Runtime.InteropServices;

namespace Veltaro.PhonePad.Windows.Interop;

/// <summary>
/// <c>INetworkListManager</c> surface to the extent the adapter-set gate uses it:
/// enumerate connections → adapter id + network category, and receive connectivity
/// notifications.
/// </summary>
internal enum NlmNetworkCategory
{
    /// <summary>
    /// The numbers must equal the native category values, because GetCategory writes the raw
    /// integer straight into this enum.
    /// </summary>
    Public = 0,
    Private = 1,
    DomainAuthenticated = 2,
}

/// <summary>
/// The Network List Manager coclass (CLSID_NetworkListManager); <c>new</c> creates the COM object
/// that is then cast to <see cref="INetworkListManager"/>.
/// </summary>
[ComImport, Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
internal class NetworkListManagerCoClass
{
}

/// <summary>
/// COM dispatches by vtable slot, not by name, and a dual interface's slots follow the IDispatch
/// ones. Members must therefore stay in native order; removing or reordering one shifts every later
/// call onto the wrong method.
/// </summary>
[ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface INetworkListManager
{
    void GetNetworks(int flags, out IEnumNetworks networks);
    void GetNetwork(ref Guid networkId, out INetwork network);
    void GetNetworkConnections(out IEnumNetworkConnections connections);
}

[ComImport, Guid("B196B284-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOleConnectionPointContainer
{
    void EnumConnectionPoints(out object points);
    void FindConnectionPoint(ref Guid interfaceId, out IOleConnectionPoint point);
}

[ComImport, Guid("B196B286-BAB4-101A-B69C-00AA00341D07"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IOleConnectionPoint
{
    void GetConnectionInterface(out Guid interfaceId);
    void GetConnectionPointContainer(out IOleConnectionPointContainer container);
    /// <summary>
    /// The cookie written here is the only handle Unadvise accepts, so it has to be kept for as
    /// long as the sink stays registered.
    /// </summary>
    void Advise([MarshalAs(UnmanagedType.IUnknown)] object sink, out int cookie);
    void Unadvise(int cookie);
    void EnumConnections(out object connections);
}

[ComImport, Guid("DCB00003-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IEnumNetworks
{
    /// <summary>
    /// Kept only to hold its slot, so that Next and the methods after it land on their native
    /// entries.
    /// </summary>
    void get__NewEnum([MarshalAs(UnmanagedType.IUnknown)] out object enumerator);
    /// <summary>
    /// Called with count 1, fetched reports 1 while items remain and 0 once the enumeration is
    /// exhausted.
    /// </summary>
    void Next(int count, out INetwork network, out int fetched);
    void Skip(int count);
    void Reset();
    void Clone(out IEnumNetworks clone);
}

[ComImport, Guid("DCB00006-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface IEnumNetworkConnections
{
    void get__NewEnum([MarshalAs(UnmanagedType.IUnknown)] out object enumerator);
    void Next(int count, out INetworkConnection connection, out int fetched);
    void Skip(int count);
    void Reset();
    void Clone(out IEnumNetworkConnections clone);
}

[ComImport, Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface INetwork
{
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetName();

    void SetName([MarshalAs(UnmanagedType.BStr)] string name);

    [return: MarshalAs(UnmanagedType.BStr)]
    string GetDescription();

    void SetDescription([MarshalAs(UnmanagedType.BStr)] string description);
    void GetNetworkId(out Guid networkId);
    void GetDomainType(out int domainType);
    void GetNetworkConnections(out IEnumNetworkConnections connections);
    void GetTimeCreatedAndConnected(out uint createdLow, out uint createdHigh, out uint connectedSeconds);
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_IsConnectedToInternet();
    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_IsConnected();
    void GetConnectivity(out int connectivity);
    /// <summary>
    /// A category outside the three declared members still arrives here as its plain numeric value.
    /// </summary>
    void GetCategory(out NlmNetworkCategory category);
}

[ComImport, Guid("DCB00005-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
internal interface INetworkConnection
{
    void GetNetwork(out INetwork network);

    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_IsConnectedToInternet();

    [return: MarshalAs(UnmanagedType.VariantBool)]
    bool get_IsConnected();

    void GetConnectivity(out int connectivity);
    void GetConnectionId(out Guid connectionId);
    void GetAdapterId(out Guid adapterId);
    void GetDomainType(out int domainType);
}

/// <summary>
/// Declared IUnknown-based with a single slot, so the sink receives the new connectivity value on
/// every change.
/// </summary>
[ComImport, Guid("DCB00001-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface INetworkListManagerEvents
{
    void ConnectivityChanged(int newConnectivity);
}
