/*
 * Decides whether a host string is a private-network address by parsing it as an IP literal, so
 * hostnames and unparsable text are never private.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Veltaro.PhonePad;

/// Whether a connection's remote host is a loopback, link-local or private
/// network address.
public static class PadLAN
{
    public static bool IsPrivateAddress(string host)
    {
        if (string.IsNullOrEmpty(host)) { return false; }
        if (!IPAddress.TryParse(host, out IPAddress address)) { return false; }
        // Unwrapping an IPv4-mapped IPv6 address lets it be checked against the IPv4 ranges below.
        if (address.IsIPv4MappedToIPv6) { address = address.MapToIPv4(); }
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            uint a = BinaryPrimitives.ReadUInt32BigEndian(address.GetAddressBytes());
            return a >> 24 == 10  // 10/8
                || a >> 24 == 127  // loopback
                || a >> 16 == 0xA9FE  // 169.254/16
                || a >> 16 == 0xC0A8  // 192.168/16
                || a >> 20 == 0xAC1;  // 172.16/12
        }
        if (address.AddressFamily != AddressFamily.InterNetworkV6) { return false; }
        byte[] bytes = address.GetAddressBytes();
        // Fifteen zero bytes followed by 1 is ::1, the IPv6 loopback.
        if (bytes.Take(15).All(b => b == 0) && bytes[15] == 1) { return true; }
        return (bytes[0] & 0xFE) == 0xFC  // fc00::/7
            || (bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80);  // fe80::/10
    }
}
