/*
 * Reports the Windows network category for each adapter connection, using the COM Network List
 * Manager and the networks it enumerates with the connected flag, and raises Changed whenever that
 * manager calls back with a connectivity change. The constructor creates the manager and registers
 * a private sink on its event connection point. If that registration fails with a COM error, the
 * source still answers Categories but never raises Changed. Categories walks the networks and
 * their connections one COM object at a time, releasing each as it goes. Dispose unregisters the
 * sink if it was registered and then releases the manager.
 */
using System.Runtime.InteropServices;
using Veltaro.PhonePad.Windows.Interop;

namespace Veltaro.PhonePad.Windows;

public sealed class NlmNetworkCategorySource : INetworkCategorySource, IDisposable
{
    private const int NlmEnumNetworkConnected = 1;
    private readonly INetworkListManager manager;
    private readonly IOleConnectionPoint? connectionPoint;
    private readonly EventsSink sink;
    /// <summary>
    /// Registration cookie from Advise; zero means nothing is registered, and Dispose then skips
    /// Unadvise.
    /// </summary>
    private int cookie;

    public event Action? Changed;

    public NlmNetworkCategorySource()
    {
        manager = (INetworkListManager)new NetworkListManagerCoClass();
        sink = new EventsSink(this);
        try
        {
            IOleConnectionPointContainer container = (IOleConnectionPointContainer)manager;
            var interfaceId = new Guid("DCB00001-570F-4A9B-8D69-199FDBA5723B");
            container.FindConnectionPoint(ref interfaceId, out IOleConnectionPoint point);
            connectionPoint = point;
            // If Advise throws, the catch below nulls connectionPoint even though it was already
            // assigned, so Dispose never tries to Unadvise.
            point.Advise(sink, out cookie);
        }
        catch (COMException)
        {
            connectionPoint = null;
        }
    }

    public IReadOnlyList<AdapterNetworkCategory> Categories()
    {
        var result = new List<AdapterNetworkCategory>();
        manager.GetNetworks(NlmEnumNetworkConnected, out IEnumNetworks networks);
        try
        {
            while (true)
            {
                networks.Next(1, out INetwork network, out int fetched);
                if (fetched == 0) break;
                try
                {
                    network.GetCategory(out NlmNetworkCategory category);
                    // Any category outside the three named values maps to Unknown.
                    WindowsNetworkCategory mapped = category switch
                    {
                        NlmNetworkCategory.Public => WindowsNetworkCategory.Public,
                        NlmNetworkCategory.Private => WindowsNetworkCategory.Private,
                        NlmNetworkCategory.DomainAuthenticated => WindowsNetworkCategory.DomainAuthenticated,
                        _ => WindowsNetworkCategory.Unknown,
                    };

                    network.GetNetworkConnections(out IEnumNetworkConnections connections);
                    try
                    {
                        while (true)
                        {
                            connections.Next(1, out INetworkConnection connection, out int connectionFetched);
                            if (connectionFetched == 0) break;
                            try
                            {
                                connection.GetAdapterId(out Guid adapterId);
                                // A network yields one entry per connection, all with the
                                // network's mapped category. A Private network with two
                                // connections gives two Private entries, and a network without
                                // connections gives none.
                                result.Add(new AdapterNetworkCategory(adapterId, mapped, Connected: true));
                            }
                            finally { Marshal.ReleaseComObject(connection); }
                        }
                    }
                    finally { Marshal.ReleaseComObject(connections); }
                }
                finally { Marshal.ReleaseComObject(network); }
            }
        }
        finally { Marshal.ReleaseComObject(networks); }
        return result;
    }

    public void Dispose()
    {
        if (connectionPoint != null && cookie != 0)
        {
            // Unadvise errors are swallowed so that the connection point and the manager are still
            // released.
            try { connectionPoint.Unadvise(cookie); }
            catch (COMException) { /* Windows service may have stopped delivery. */ }
            cookie = 0;
            Marshal.ReleaseComObject(connectionPoint);
        }
        Marshal.ReleaseComObject(manager);
    }

    private sealed class EventsSink : INetworkListManagerEvents
    {
        private readonly NlmNetworkCategorySource owner;
        public EventsSink(NlmNetworkCategorySource owner) { this.owner = owner; }
        /// <summary>
        /// The new connectivity value is not passed on; Changed carries no data.
        /// </summary>
        public void ConnectivityChanged(int newConnectivity)
        {
            owner.Changed?.Invoke();
        }
    }
}
