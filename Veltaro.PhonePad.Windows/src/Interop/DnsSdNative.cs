using System.Runtime.InteropServices;

namespace Veltaro.PhonePad.Windows.Interop;

/// <summary>
/// Native Windows DNS-SD registration surface (mDNS publication), marshalled by hand. Only the
/// request blocks are hand-packed; the result structs are read with fixed offsets.
/// </summary>
internal static class DnsSdNative
{
    /// <summary>
    /// Written at OffsetVersion in every request block; the API rejects a request without a known
    /// version.
    /// </summary>
    public const uint DnsQueryRequestVersion1 = 0x1;
    /// <summary>
    /// Registration and resolve calls return this when they were accepted and the result will
    /// arrive through the callback, so it is the success code here, not an error.
    /// </summary>
    public const uint DnsRequestPending = 0x2522;

    /// <summary>DNS_SERVICE_REGISTER_REQUEST (x64): version@0, ifIndex@4, instance@8, callback@16, context@24, credentials@32, unicastEnabled@40; size 48.</summary>
    public const int RegisterRequestSize = 48;
    /// <summary>
    /// Offsets assume x64 pointer size and alignment: the 4-byte version and ifIndex share the
    /// first 8 bytes, then each pointer takes 8. A 32-bit process would need different values.
    /// </summary>
    public const int OffsetVersion = 0;
    public const int OffsetInterfaceIndex = 4;
    public const int OffsetServiceInstance = 8;
    public const int OffsetRegisterCallback = 16;
    public const int OffsetQueryContext = 24;
    public const int OffsetCredentials = 32;
    public const int OffsetUnicastEnabled = 40;

    /// <summary>DNS_SERVICE_RESOLVE_REQUEST (x64): version@0, ifIndex@4, name@8, callback@16, context@24; size 32.</summary>
    public const int ResolveRequestSize = 32;

    /// <summary>
    /// Instances of these delegates are handed to native code as function pointers and must stay
    /// referenced until the callback fires or the request is cancelled, or the GC may collect them.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate void RegisterComplete(uint status, nint queryContext, nint instance);

    [UnmanagedFunctionPointer(CallingConvention.Winapi)]
    public delegate void ResolveComplete(uint status, nint queryContext, nint instance);

    /// <summary>
    /// Returns a native instance that must be released with DnsServiceFreeInstance; 0 means
    /// construction failed.
    /// </summary>
    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
    public static extern nint DnsServiceConstructInstance(
        string serviceName, string hostName,
        nint ip4, nint ip6, ushort port, ushort priority, ushort weight,
        uint propertyCount, string?[]? keys, string?[]? values);

    [DllImport("dnsapi.dll")]
    public static extern void DnsServiceFreeInstance(nint instance);

    [DllImport("dnsapi.dll")]
    public static extern uint DnsServiceRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    public static extern uint DnsServiceDeRegister(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    public static extern uint DnsServiceRegisterCancel(nint cancel);

    [DllImport("dnsapi.dll", CharSet = CharSet.Unicode)]
    public static extern uint DnsServiceResolve(nint request, nint cancel);

    [DllImport("dnsapi.dll")]
    public static extern uint DnsServiceResolveCancel(nint cancel);

    /// <summary>DNS_SERVICE_INSTANCE reads: name UTF-16 at 0, port at 32, count at 40, properties at 48 (keys) / 56 (values).</summary>
    public static string? InstanceName(nint instance)
    {
        // A zero instance, such as a failed or cancelled result, yields null rather than a read
        // through a null pointer.
        if (instance == 0)
        {
            return null;
        }

        var name = Marshal.ReadIntPtr(instance);
        return name == 0 ? null : Marshal.PtrToStringUni(name);
    }

    /// <summary>
    /// The port is an unsigned 16-bit field, so the signed read is reinterpreted unchecked: a
    /// stored 0xC350 becomes 50000, not a negative number.
    /// </summary>
    public static ushort InstancePort(nint instance) =>
        instance == 0 ? (ushort)0 : unchecked((ushort)Marshal.ReadInt16(instance, 32));

    public static Dictionary<string, string> InstanceProperties(nint instance)
    {
        var properties = new Dictionary<string, string>();
        if (instance == 0)
        {
            return properties;
        }

        // The property count sits at 40 in the instance struct.
        var count = Marshal.ReadInt32(instance, 40);
        // The keys array pointer is at 48; the values array follows at 56.
        var keys = Marshal.ReadIntPtr(instance, 48);
        var values = Marshal.ReadIntPtr(instance, 56);
        // Each array holds count pointers of IntPtr.Size bytes, so entry i is at i * 8 on x64.
        for (var i = 0; i < count; i++)
        {
            var key = Marshal.PtrToStringUni(Marshal.ReadIntPtr(keys, i * IntPtr.Size));
            var value = Marshal.PtrToStringUni(Marshal.ReadIntPtr(values, i * IntPtr.Size));
            if (key is not null)
            {
                // A null value is stored as an empty string; a null key is skipped, and a repeated
                // key keeps the last value.
                properties[key] = value ?? "";
            }
        }

        return properties;
    }
}
