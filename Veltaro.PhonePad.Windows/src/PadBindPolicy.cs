using System.Net;
using System.Net.Sockets;
using Veltaro.PhonePad;

namespace Veltaro.PhonePad.Windows;

/// <summary>One address snapshot. Separate from <see cref="AdapterNetworkCategory"/> so
/// tests can bind a GUID to whatever interface appears on the test machine.</summary>
public sealed record InterfaceAddresses(string Id, bool IsUp, IReadOnlyList<IPAddress> Addresses);

public sealed class SystemInterfaceAddressSource : IInterfaceAddressSource
{
    public IReadOnlyList<InterfaceAddresses> Interfaces() =>
        System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Select(nic => new InterfaceAddresses(
                nic.Id, // already a "{GUID}" string here
                nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up,
                nic.GetIPProperties().UnicastAddresses.Select(address => address.Address).ToArray()))
            .ToList();
}

/// <summary>Which addresses to advertise and which peers to admit. Pure functions of
/// explicit inputs so they are testable without live networking.</summary>
public static class PadBindPolicy
{
    public static bool CategoryAllowsBinding(WindowsNetworkCategory category) =>
        category is WindowsNetworkCategory.Private or WindowsNetworkCategory.DomainAuthenticated;

    /// <summary>IPv4 and IPv6 both: nothing restricts the browser to one family, and
    /// Windows prefers IPv6 for endpoints that resolve to both. Link-local IPv6 is
    /// never an answer because it has no routing meaning across interfaces. Loopback
    /// is opt-in rather than always-on: it is reachable by every local process, so a
    /// user who never needed same-machine access should not have to grant it.</summary>
    public static IReadOnlyList<IPAddress> BindAddresses(
        IEnumerable<AdapterNetworkCategory> categories,
        IEnumerable<InterfaceAddresses> interfaces,
        bool allowLoopback = false)
    {
        // Adapters absent from the categories list, or on Public or Unknown networks, contribute
        // no addresses.
        var allowed = new HashSet<Guid>(
            categories.Where(entry => CategoryAllowsBinding(entry.Category)).Select(entry => entry.AdapterId));

        var addresses = new List<IPAddress>();
        foreach (InterfaceAddresses entry in interfaces)
        {
            // Interfaces that are down, or whose Id parses as neither "{GUID}" nor bare GUID form,
            // are skipped.
            if (!entry.IsUp || !TryParseAdapterId(entry.Id, out Guid adapterId)) continue;
            if (!allowed.Contains(adapterId)) continue;
            foreach (IPAddress address in entry.Addresses)
            {
                // Other families, such as IPv4-mapped forms carried as their own family, are
                // dropped here.
                if (address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)) continue;
                if (address.IsIPv6LinkLocal) continue;
                // Descriptors use textual IP literals. Normalizing loopback would
                // advertise as ::1 while every trusted exact address is 127.0.0.1.
                if (!PadLAN.IsPrivateAddress(address.ToString())) continue;
                // Removes duplicates when two interfaces report the same address.
                if (!addresses.Contains(address)) addresses.Add(address);
            }
        }

        addresses.Sort((left, right) => left.AddressFamily == right.AddressFamily
            ? string.CompareOrdinal(left.ToString(), right.ToString())
            : left.AddressFamily == AddressFamily.InterNetwork ? -1 : 1);
        // Loopback goes first, after sorting, so it leads the list whenever allowLoopback is set.
        if (allowLoopback && !addresses.Contains(IPAddress.Loopback)) addresses.Insert(0, IPAddress.Loopback);
        return addresses;
    }

    /// <summary>Private only. Unlike the Apple side there is no Wi-Fi interface
    /// object here, so IPAddress.IsLoopback() alone cannot distinguish a hostile
    /// remote peer from the local machine.</summary>
    public static bool AllowsPeer(IPAddress address) => PadLAN.IsPrivateAddress(address.ToString());

    /// <summary>
    /// "B" accepts "{GUID}" and "D" accepts the bare hyphenated form.
    /// </summary>
    private static bool TryParseAdapterId(string id, out Guid adapterId) =>
        Guid.TryParseExact(id, "B", out adapterId) || Guid.TryParseExact(id, "D", out adapterId);
}
