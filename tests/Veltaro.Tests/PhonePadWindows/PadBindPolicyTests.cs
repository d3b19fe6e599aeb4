using System.Net;
using Veltaro.PhonePad.Windows;
using Xunit;

namespace Veltaro.Tests.PhonePadWindows;

public class PadBindPolicyTests
{
    [Fact]
    public void BindAddressesKeepsPrivateAddressesOfUpAdaptersOnPrivateOrDomainNetworks()
    {
        Guid home = Guid.NewGuid(), cafe = Guid.NewGuid(), office = Guid.NewGuid(), unplugged = Guid.NewGuid();
        var categories = new[]
        {
            new AdapterNetworkCategory(home, WindowsNetworkCategory.Private, true),
            new AdapterNetworkCategory(cafe, WindowsNetworkCategory.Public, true),
            new AdapterNetworkCategory(office, WindowsNetworkCategory.DomainAuthenticated, true),
            new AdapterNetworkCategory(unplugged, WindowsNetworkCategory.Private, true),
        };
        var interfaces = new[]
        {
            // "{GUID}" form; link-local IPv6 and a non-private address are never bound.
            new InterfaceAddresses(home.ToString("B"), true,
                new[] { IPAddress.Parse("fd12::5"), IPAddress.Parse("192.168.1.20"), IPAddress.Parse("fe80::1"), IPAddress.Parse("203.0.113.5") }),
            // A Public network contributes nothing.
            new InterfaceAddresses(cafe.ToString("B"), true, new[] { IPAddress.Parse("10.0.0.7") }),
            // Bare GUID form; the address shared with "home" appears once.
            new InterfaceAddresses(office.ToString("D"), true,
                new[] { IPAddress.Parse("192.168.1.20"), IPAddress.Parse("10.1.2.3") }),
            // An interface that is down contributes nothing.
            new InterfaceAddresses(unplugged.ToString("B"), false, new[] { IPAddress.Parse("172.16.0.9") }),
        };

        var addresses = PadBindPolicy.BindAddresses(categories, interfaces, allowLoopback: false);

        // IPv4 first, each family in order.
        Assert.Equal(new[] { "10.1.2.3", "192.168.1.20", "fd12::5" }, addresses.Select(a => a.ToString()));
    }
}
