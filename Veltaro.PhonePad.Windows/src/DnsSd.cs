/*
 * Publishes one DNS-SD service instance through the native Windows DNS-SD calls wrapped by
 * DnsSdNative, and later withdraws it. Register builds a native instance and a zeroed request
 * block, then starts registration. It blocks until the completion callback reports a status or the
 * timeout passes. Deregister reuses the same request block with a different callback pointer.
 * State changes happen under one lock. The callbacks, which run on native threads, touch only
 * volatile fields and never take that lock.
 */
using System.Runtime.InteropServices;
using Veltaro.PhonePad.Windows.Interop;

namespace Veltaro.PhonePad.Windows;

/// <summary>
/// Register joins InstanceName, ServiceType and Domain into the full instance name, turns HostName
/// and Domain into the SRV target, and passes Txt as key/value arrays.
/// </summary>
public sealed record DnsSdAdvertisement(
    string InstanceName,
    string ServiceType,
    string Domain,
    string HostName,
    int Port,
    IReadOnlyDictionary<string, string> Txt);

public sealed class WindowsDnsSdRegistrar : IDnsSdRegistrar, IDisposable
{
    private readonly object gate = new();
    /// <summary>
    /// The delegates are kept in fields so they stay reachable while native code holds function
    /// pointers made from them. A pointer from a collected delegate would be invalid.
    /// </summary>
    private readonly DnsSdNative.RegisterComplete registerCallback;
    private readonly DnsSdNative.RegisterComplete deregisterCallback;
    /// <summary>
    /// request is the unmanaged request block and instance is the native service instance. Both
    /// stay nonzero from a started Register until Cleanup.
    /// </summary>
    private nint request;
    private nint instance;
    /// <summary>
    /// The buffer is pinned so its address stays fixed while both the native register call and a
    /// later cancel use it.
    /// </summary>
    private GCHandle? cancelHandle;
    /// <summary>
    /// These are volatile because the callbacks read and clear them without taking gate. Each holds
    /// the wait for the operation in flight.
    /// </summary>
    private volatile TaskCompletionSource<uint>? registerWait;
    private volatile TaskCompletionSource<uint>? deregisterWait;
    private bool registered;
    private volatile string? advertisedName;

    public bool IsRegistered { get { lock (gate) return registered; } }
    public string? AdvertisedName { get { lock (gate) return advertisedName; } }

    public WindowsDnsSdRegistrar()
    {
        registerCallback = OnRegisterComplete;
        deregisterCallback = OnDeregisterComplete;
    }

    public void Register(DnsSdAdvertisement advertisement, TimeSpan timeout)
    {
        lock (gate)
        {
            // A live request block also counts as registered, so a second Register cannot
            // overwrite the native pointers of the first.
            if (registered || request != nint.Zero) throw new PadException(PadFailureKind.Network, "dns-sd already registered");
            // For example, "Desk", "_svc._tcp" and "local." become "Desk._svc._tcp.local"; only
            // the domain's trailing dots are dropped.
            var fullName = advertisement.InstanceName + "." + advertisement.ServiceType + "." + advertisement.Domain.TrimEnd('.');
            // The native call pairs keys[i] with values[i], so both arrays must come out in
            // matching order.
            var keys = advertisement.Txt.Keys.ToArray();
            var values = advertisement.Txt.Values.ToArray();
            instance = DnsSdNative.DnsServiceConstructInstance(
                fullName,
                SrvTarget(advertisement.HostName, advertisement.Domain),
                0,
                0,
                PortArgument(advertisement.Port),
                0,
                0,
                (uint)keys.Length,
                keys,
                values);
            if (instance == nint.Zero) throw new PadException(PadFailureKind.Network, "dns-sd instance");
            // AllocHGlobal does not zero its memory, so every byte is cleared first. Any field not
            // written below stays zero.
            request = Marshal.AllocHGlobal(DnsSdNative.RegisterRequestSize);
            for (var index = 0; index < DnsSdNative.RegisterRequestSize; index++) Marshal.WriteByte(request, index, 0);
            Marshal.WriteInt32(request, DnsSdNative.OffsetVersion, (int)DnsSdNative.DnsQueryRequestVersion1);
            Marshal.WriteInt32(request, DnsSdNative.OffsetInterfaceIndex, 0);
            Marshal.WriteIntPtr(request, DnsSdNative.OffsetServiceInstance, instance);
            // Completion of the register call is routed to OnRegisterComplete through this
            // pointer.
            Marshal.WriteIntPtr(request, DnsSdNative.OffsetRegisterCallback, Marshal.GetFunctionPointerForDelegate(registerCallback));
            Marshal.WriteIntPtr(request, DnsSdNative.OffsetQueryContext, 0);
            Marshal.WriteIntPtr(request, DnsSdNative.OffsetCredentials, 0);
            Marshal.WriteInt32(request, DnsSdNative.OffsetUnicastEnabled, 0);
            cancelHandle = GCHandle.Alloc(new byte[8], GCHandleType.Pinned);
            // RunContinuationsAsynchronously keeps continuations of this wait off the native
            // callback thread.
            var wait = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
            registerWait = wait;
            var result = DnsSdNative.DnsServiceRegister(request, cancelHandle.Value.AddrOfPinnedObject());
            // Only a pending result means the callback will fire. Any other value ends the attempt
            // at once and frees the native resources.
            if (result != DnsSdNative.DnsRequestPending)
            {
                Cleanup();
                throw new PadException(PadFailureKind.Network, "dns-sd register " + result);
            }
            // On timeout the registration is cancelled and the callback gets up to two more
            // seconds to arrive before native memory is freed. The caller gets a timeout error
            // either way.
            if (!wait.Task.Wait(timeout))
            {
                DnsSdNative.DnsServiceRegisterCancel(cancelHandle.Value.AddrOfPinnedObject());
                wait.Task.Wait(TimeSpan.FromSeconds(2));
                Cleanup();
                throw new PadException(PadFailureKind.Network, "dns-sd register timeout");
            }
            // A nonzero callback status is a failure and is appended to the error message.
            if (wait.Task.Result != 0)
            {
                Cleanup();
                throw new PadException(PadFailureKind.Network, "dns-sd register callback " + wait.Task.Result);
            }
            // registered turns true only here. Every failure path above has already freed the
            // native resources.
            registered = true;
        }
    }

    public void Deregister(TimeSpan timeout)
    {
        lock (gate)
        {
            if (!registered || request == nint.Zero) return;
            // These are cleared before the native call, so even if it fails the registrar counts
            // as unregistered and AdvertisedName is null.
            registered = false;
            advertisedName = null;
            var wait = new TaskCompletionSource<uint>(TaskCreationOptions.RunContinuationsAsynchronously);
            deregisterWait = wait;
            // The request block still carries the service instance, so only its callback pointer
            // is swapped to send completion to OnDeregisterComplete.
            Marshal.WriteIntPtr(request, DnsSdNative.OffsetRegisterCallback, Marshal.GetFunctionPointerForDelegate(deregisterCallback));
            var result = DnsSdNative.DnsServiceDeRegister(request, 0);
            if (result != DnsSdNative.DnsRequestPending)
            {
                Cleanup();
                throw new PadException(PadFailureKind.Network, "dns-sd deregister " + result);
            }
            // The wait's outcome is not checked. Native resources are freed after the callback or
            // the timeout alike.
            wait.Task.Wait(timeout);
            Cleanup();
        }
    }

    /// <summary>
    /// This runs on a native thread without the lock, because Register holds gate while it waits.
    /// Taking the lock here would stall until Register's wait timed out.
    /// </summary>
    private void OnRegisterComplete(uint status, nint context, nint instancePointer)
    {
        // The name is read from the instance the native side reports, before that instance is
        // freed.
        advertisedName = DnsSdNative.InstanceName(instancePointer);
        if (instancePointer != 0) DnsSdNative.DnsServiceFreeInstance(instancePointer);
        // Interlocked.Exchange clears the wait first, so only the first completion is delivered to
        // it.
        Interlocked.Exchange(ref registerWait, null)?.TrySetResult(status);
    }

    private void OnDeregisterComplete(uint status, nint context, nint instancePointer)
    {
        if (instancePointer != 0) DnsSdNative.DnsServiceFreeInstance(instancePointer);
        Interlocked.Exchange(ref deregisterWait, null)?.TrySetResult(status);
    }

    /// <summary>
    /// Frees each native resource once and zeroes its field, so repeated calls do nothing more.
    /// Callers hold gate.
    /// </summary>
    private void Cleanup()
    {
        if (instance != 0)
        {
            DnsSdNative.DnsServiceFreeInstance(instance);
            instance = 0;
        }
        if (request != 0)
        {
            Marshal.FreeHGlobal(request);
            request = 0;
        }
        if (cancelHandle is { } handle)
        {
            handle.Free();
            cancelHandle = null;
        }
    }

    public void Dispose()
    {
        // Deregister returns early when nothing is registered. Its PadException is swallowed so
        // Cleanup still frees whatever remains.
        try { Deregister(TimeSpan.FromSeconds(2)); }
        catch (PadException) { }
        lock (gate) Cleanup();
    }

    /// <summary>
    /// checked turns a port outside 0 to 65535 into an OverflowException instead of wrapping; 70000
    /// throws rather than becoming 4464.
    /// </summary>
    internal static ushort PortArgument(int port) => checked((ushort)port);

    /// <summary>
    /// Adds the domain unless the host already ends with it, ignoring case and outer dots. "pad-1"
    /// with "local." gives "pad-1.local", and "PAD.Local." with "local" gives "PAD.Local".
    /// </summary>
    internal static string SrvTarget(string hostName, string domain)
    {
        var suffix = "." + domain.Trim('.');
        var trimmed = hostName.TrimEnd('.');
        return trimmed.EndsWith(suffix, StringComparison.OrdinalIgnoreCase) ? trimmed : trimmed + suffix;
    }
}
