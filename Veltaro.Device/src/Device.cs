/*
 * Tracks one keypad display transport as its HID interface appears and disappears, and lists
 * matching HID interfaces on Windows. On each Tick, DeviceSession enumerates paths and closes a
 * transport that failed or whose path vanished. It may then ask an arbiter for ownership, with a
 * backoff, before it opens a transport, forwards its input events, starts the display and writes a
 * startup tile for key 0. WriteTile and SetBrightness pass later work to the open transport, and
 * errors go to a throttled log. HidInterfaces reads each interface's report capabilities through
 * native HID calls.
 */
using HidSharp;
using Microsoft.Win32.SafeHandles;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Veltaro.Sessions;

namespace Veltaro.Device;

/// <summary>
/// Owns the currently present Keypad across disconnects; callers handle acquisition and publication.
/// </summary>
public sealed class DeviceSession : IAsyncDisposable
{
    /// <summary>
    /// Returns the currently enumerated paths; Tick compares them with the open transport's Path.
    /// </summary>
    private readonly Func<IReadOnlyList<string>> enumerate;
    private readonly Func<IDisplayTransport> open;
    private readonly Action<string> emit;
    private readonly Action wake;
    /// <summary>
    /// Kept separate from the tile-busy throttle so the two kinds of repeat are suppressed
    /// independently; a success clears each.
    /// </summary>
    private readonly RepeatedLogThrottle hidErrorThrottle;
    private readonly RepeatedLogThrottle tileBusyThrottle;
    private readonly IKeypadArbiter? arbiter;
    private readonly TimeSpan? busyRetryInterval;
    private IDisplayTransport? device;
    /// <summary>
    /// Chooses between CONNECTED and RECONNECTED and stays true after the first successful connect.
    /// </summary>
    private bool connectedBefore;
    /// <summary>
    /// Set when KEYPAD_BUSY is emitted, so a run of refusals logs once; it is reset only after a
    /// successful connect.
    /// </summary>
    private bool busyReported;
    /// <summary>
    /// Earliest time the arbiter may be asked again; null while no refusal is pending.
    /// </summary>
    private DateTimeOffset? retryAt;

    public DeviceSession(Func<IReadOnlyList<string>> enumerate, Func<IDisplayTransport> open, Action<string> emit, Action wake, IKeypadArbiter? arbiter = null, TimeSpan? busyRetryInterval = null)
    {
        this.enumerate = enumerate;
        this.open = open;
        this.emit = emit;
        this.wake = wake;
        this.arbiter = arbiter;
        this.busyRetryInterval = busyRetryInterval;
        hidErrorThrottle = new RepeatedLogThrottle("HID_ERROR", this.emit, null, null);
        tileBusyThrottle = new RepeatedLogThrottle("TILE BUSY", this.emit, null, null);
    }

    /// <summary>True after a reconnection whose first tile write was acknowledged.</summary>
    public bool ReconnectedAndAcknowledged { get; private set; }
    /// <summary>True while the configured HID interface is enumerated, whether ownership was taken or deferred.</summary>
    public bool Present { get; private set; }
    /// <summary>True when recovery reached the open/claim boundary during the last tick. False means it
    /// returned earlier (already connected, nothing enumerated) without attempting an open - callers may
    /// need to retry promptly rather than wait out their poll interval.</summary>
    public bool AttemptedOpen { get; private set; }
    /// <summary>
    /// Subscribers attach to the session, not to a transport, so their handlers survive reconnects.
    /// </summary>
    public event Action<int, bool>? KeyChanged;
    /// <summary>Fired for each page-button change reported by the device.</summary>
    public event Action<PageButton, bool>? PageChanged;
    /// <summary>Every classified Input packet (paging, reconfiguration, model), after
    /// <see cref="KeyChanged"/>/<see cref="PageChanged"/> but including the full <see cref="KeypadInputEvent"/>
    /// detail those don't carry.</summary>
    public event Action<KeypadInputEvent>? InputReceived;
    public event Action? KeepAliveExpired;
    /// <summary>Ensures exclusive access, connects, and writes the startup frame.</summary>
    public async Task Tick(byte[] jpeg, CancellationToken token)
    {
        try
        {
            var paths = enumerate();
            Present = paths.Count > 0;
            AttemptedOpen = false;
            // A transport that reported a failure or whose path is gone is closed first, so the
            // same tick can open a new one if the interface is still enumerated.
            if (device is not null && (device.Failure is not null || !paths.Contains(device.Path)))
            {
                await Disconnect();
            }
            if (device is not null || paths.Count == 0)
            {
                return;
            }
            // Set before the arbiter gate, so a tick that waits out retryAt or is refused still
            // reports an attempt.
            AttemptedOpen = true;
            if (arbiter is not null)
            {
                if (retryAt is { } wait && DateTimeOffset.UtcNow < wait)
                {
                    return;
                }
                if (!arbiter.TryEnter())
                {
                    // With no interval given, a refusal at time t makes every tick before t+10s
                    // return at the check above without asking the arbiter.
                    retryAt = DateTimeOffset.UtcNow + (busyRetryInterval ?? TimeSpan.FromSeconds(10));
                    if (!busyReported)
                    {
                        busyReported = true;
                        emit("KEYPAD_BUSY");
                    }
                    return;
                }
                retryAt = null;
            }
            // Events are attached only after open returns; a failure recorded before that shows
            // only in Failure, which the next check rethrows.
            device = open();
            // Failed records the error and calls wake, but the transport stays assigned until a
            // later Tick sees Failure and disconnects it.
            device.Failed += e => { hidErrorThrottle.Record(RepeatedLogThrottle.ExceptionSignature(e), $"HID_ERROR {e.Message}"); wake(); };
            device.KeyChanged += (key, down) => KeyChanged?.Invoke(key, down);
            device.PageChanged += (button, down) => PageChanged?.Invoke(button, down);
            device.InputReceived += ev => InputReceived?.Invoke(ev);
            device.KeepAliveExpired += () => KeepAliveExpired?.Invoke();
            if (device.Failure is not null)
            {
                throw device.Failure;
            }
            await device.StartDisplay(token);
            int? wrote;
            try
            {
                // A non-stalled busy answer leaves wrote null and keeps the connection; a stalled
                // one falls to the outer catch and disconnects.
                wrote = await device.Tile(0, jpeg, token, hold: false);
            }
            catch (KeypadBusyException b) when (!b.Stalled)
            {
                wrote = null;
            }
            // Failure is checked again because the transport can record a failure during start or
            // write without the awaited call throwing.
            if (device.Failure is not null)
            {
                throw device.Failure;
            }
            busyReported = false;
            hidErrorThrottle.Clear();
            emit(connectedBefore ? "RECONNECTED" : "CONNECTED");
            emit(wrote is int packets ? $"TILE ACK_COMMITTED key=0 packets={packets}" : "TILE BUSY key=0: deferred to the next frame");
            // The first connect gives false; a later reconnect whose tile is acknowledged gives
            // true, and one answered busy gives false.
            ReconnectedAndAcknowledged = connectedBefore && wrote is not null;
            connectedBefore = true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception b)
        {
            // Only a cancellation of this token propagates; any other exception is logged and
            // closes the transport, including an OperationCanceledException from elsewhere.
            hidErrorThrottle.Record(RepeatedLogThrottle.ExceptionSignature(b), $"HID_ERROR {b.GetType().Name}: {b.Message}");
            await Disconnect();
        }
    }

    /// <summary>Presence maintenance that never opens or claims the keypad.</summary>
    public void Probe()
    {
        try
        {
            // Updates Present only; the transport, AttemptedOpen and the arbiter are left
            // untouched.
            Present = enumerate().Count > 0;
            hidErrorThrottle.Clear();
        }
        catch (Exception error)
        {
            hidErrorThrottle.Record(RepeatedLogThrottle.ExceptionSignature(error), $"HID_ERROR {error.GetType().Name}: {error.Message}");
        }
    }

    /// <summary>
    /// True whenever a transport is assigned, even one whose Failure is already set, until the next
    /// Tick closes it.
    /// </summary>
    public bool Connected => device is not null;

    /// <summary>Writes one JPEG, returning the packet count when the device acknowledges commit.</summary>
    public async Task<int?> WriteTile(int key, byte[] jpeg, CancellationToken token, bool log = true, bool hold = false)
    {
        // Returns null in three cases: no transport, a non-stalled busy answer, or an error; only
        // the error closes the transport.
        if (device is null)
        {
            return null;
        }
        try
        {
            var packets = await device.Tile(key, jpeg, token, hold);
            tileBusyThrottle.Clear();
            hidErrorThrottle.Clear();
            if (log)
            {
                emit($"TILE ACK_COMMITTED key={key} packets={packets}");
            }
            return packets;
        }
        catch (KeypadBusyException busy) when (!busy.Stalled)
        {
            // Coalescing absorbs this frame; only a repeat episode is worth a line (see RepeatedLogThrottle).
            tileBusyThrottle.Record(RepeatedLogThrottle.ExceptionSignature(busy), $"TILE BUSY {busy.Message}");
            return null;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception b)
        {
            // A stalled busy answer also lands here, so it closes the transport and the next Tick
            // reopens it.
            hidErrorThrottle.Record(RepeatedLogThrottle.ExceptionSignature(b), $"HID_ERROR {b.GetType().Name}: {b.Message}");
            await Disconnect();
            return null;
        }
    }

    /// <summary>Sets the device's output brightness. Best-effort: a cancellation propagates, but an
    /// error reported by the device is logged and swallowed.</summary>
    public async Task SetBrightness(double level, CancellationToken token)
    {
        // The field is read once, so the null check and the call use the same transport even if a
        // disconnect clears the field meanwhile.
        var target = device;
        if (target is null)
        {
            return;
        }
        try
        {
            await target.SetBrightness(level, token);
            hidErrorThrottle.Clear();
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (HidppDeviceException error)
        {
            // Only device error replies are swallowed; other exceptions propagate and leave the
            // transport assigned.
            hidErrorThrottle.Record(RepeatedLogThrottle.ExceptionSignature(error), $"HID_ERROR {error.Message}");
        }
    }

    /// <summary>
    /// Emits RELEASED instead of DISCONNECTED; the arbiter is left as it is here, and only
    /// DisposeAsync leaves it.
    /// </summary>
    public async Task Release()
    {
        if (device is null)
        {
            return;
        }
        await Disconnect(report: false);
        emit("RELEASED");
    }

    private async Task Disconnect(bool report = true)
    {
        // The field is cleared before disposal, so the session counts as disconnected even if
        // disposal throws.
        var target = device;
        device = null;
        if (target is not null)
        {
            try
            {
                await target.DisposeAsync();
            }
            catch (Exception error)
            {
                emit($"CLOSE_ERROR {error.GetType().Name}: {error.Message}");
            }
            if (report)
            {
                emit("DISCONNECTED");
            }
        }
    }

    /// <summary>Releases keypad ownership and closes the device.</summary>
    public ValueTask DisposeAsync()
    {
        // A disposable arbiter is disposed in place of calling Leave; either way this happens
        // before the transport is closed.
        if (arbiter is IDisposable lease)
        {
            lease.Dispose();
        }
        else
        {
            arbiter?.Leave();
        }
        return new(Disconnect(report: false));
    }
}

/// <summary>A DJ105A Input interface.</summary>
public sealed record HidInterface(HidDevice Device, ushort UsagePage, ushort Usage, ushort Input, ushort Output, ushort Feature)
{
    public string Path => Device.DevicePath;
    public override string ToString() => $"VID=046D PID=C354 usage={UsagePage:X4}:{Usage:X4} input={Input} output={Output} feature={Feature} path={Path}";
}

public static class HidInterfaces
{
    public static IReadOnlyList<HidInterface> List()
    {
        var rows = new List<HidInterface>();
        foreach (var device in DeviceList.Local.GetHidDevices(0x046D, 0xC354))
        {
            using var file = Native.CreateFile(device.DevicePath, 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (file.IsInvalid)
            {
                // A device that cannot be opened aborts the whole listing, with its path in the
                // exception, rather than being skipped.
                throw new Win32Exception(Marshal.GetLastWin32Error(), device.DevicePath);
            }
            if (!Native.HidD_GetPreparsedData(file, out var source))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            try
            {
                // Any other status counts as failure; the finally block still frees the preparsed
                // data before the handle is disposed.
                if (Native.HidP_GetCaps(source, out var capabilities) != 0x00110000)
                {
                    throw new IOException("HidP_GetCaps failed");
                }
                rows.Add(new HidInterface(device, capabilities.UsagePage, capabilities.Usage,
                    capabilities.InputReportByteLength, capabilities.OutputReportByteLength,
                    capabilities.FeatureReportByteLength));
            }
            finally
            {
                Native.HidD_FreePreparsedData(source);
            }
        }
        // Sorted ascending by Usage; OrderBy is stable, so equal usages keep enumeration order.
        return rows.OrderBy(device => device.Usage).ToArray();
    }

    /// <summary>
    /// Subscriptions go straight to the library's local device list, so that list raises the
    /// handlers, not this class.
    /// </summary>
    public static event EventHandler<DeviceListChangedEventArgs>? Changed
    {
        add => DeviceList.Local.Changed += value;
        remove => DeviceList.Local.Changed -= value;
    }
}

internal sealed class HidStreamTransport(HidStream stream) : IKeypadTransport, IAsyncDisposable
{
    /// <summary>
    /// Reports open while either direction is available; a disposed stream gives false instead of
    /// throwing.
    /// </summary>
    public bool IsOpen
    {
        get
        {
            try
            {
                return stream.CanRead || stream.CanWrite;
            }
            catch (ObjectDisposedException)
            {
                return false;
            }
        }
    }

    public Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
        stream.ReadAsync(buffer, offset, count, token);

    public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token) =>
        stream.WriteAsync(buffer, offset, count, token);

    /// <summary>
    /// Exceptions from Dispose are swallowed, so DisposeAsync always completes synchronously.
    /// </summary>
    public void Close()
    {
        try
        {
            stream.Dispose();
        }
        catch
        {
            // Cleanup is best-effort.
        }
    }

    public ValueTask DisposeAsync()
    {
        Close();
        return ValueTask.CompletedTask;
    }
}
/// <summary>
/// Carries the feature index, function and code of an error reply; DeviceSession.SetBrightness logs
/// this type and swallows it.
/// </summary>
public sealed class HidppDeviceException : IOException
{
    public const byte InvalidArgument = 0x02;
    public byte Feature { get; }
    public byte Function { get; }
    public byte Code { get; }

    /// <summary>An error reply from the device to request <paramref name="function"/> of feature index <paramref name="feature"/>.</summary>
    public HidppDeviceException(byte feature, byte function, byte code)
        : base($"HID++ error {HIDPPFrame.ErrorName(code)} feat 0x{feature:X2} fn {function}")
    {
        Feature = feature;
        Function = function;
        Code = code;
    }
}
/// <summary>
/// Tick and WriteTile swallow only the non-stalled kind as a skipped frame; a stalled one closes
/// the transport.
/// </summary>
public sealed class KeypadBusyException : IOException
{
    public int Key { get; }
    public bool Stalled { get; }

    /// <summary>
    /// The device answered busy: <paramref name="attempts"/> sends in this call, or, when
    /// <paramref name="stalled"/>, so often in a row that the transfer is given up until reopen.
    /// </summary>
    public KeypadBusyException(int key, int attempts, bool stalled)
        : base(stalled ? $"key={key}: busy too often in a row; close/reopen required"
            : $"key={key}: busy after {attempts} attempts")
    {
        Key = key;
        Stalled = stalled;
    }
}
