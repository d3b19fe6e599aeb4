/*
 * Drives a HID keypad with image keys. It opens the keypad's vendor HID interfaces and runs one
 * reader per input interface; each reader sorts incoming reports into a HID++ reply channel, an
 * image-acknowledgement channel and key or page-button events. HID++ requests go through Request,
 * which allows one outstanding request at a time, matches replies by feature and function byte,
 * and retries on timeout. StartDisplay uses Request to locate features, take over brightness and
 * the page buttons, and start a heartbeat. Tile sends encoded image packets in one locked burst
 * and checks one acknowledgement per packet. The first I/O error goes to Fail, and DisposeAsync or
 * the static emergency path puts brightness and button reporting back to their saved values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using HidSharp;
using Veltaro.Sessions;

namespace Veltaro.Device;

public sealed class Keypad : IDisplayTransport, IAsyncDisposable
{
    /// <summary>
    /// Weak references let the process-exit handlers reach every open keypad without keeping
    /// disposed or abandoned instances alive; dead entries are pruned only in DisposeAsync.
    /// </summary>
    private static readonly List<WeakReference<Keypad>> ActiveInstances = new();
    private static readonly object InstancesLock = new();

    static Keypad()
    {
        // Both hooks run EmergencyReleaseAll, so a keypad left undisposed still gets its
        // brightness and diverted buttons written back on exit or Ctrl+C. A failure to subscribe
        // to CancelKeyPress is ignored, and only the ProcessExit hook remains.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => EmergencyReleaseAll();
        try
        {
            Console.CancelKeyPress += (_, _) => EmergencyReleaseAll();
        }
        catch
        {
        }
    }

    public static void EmergencyReleaseAll()
    {
        lock (InstancesLock)
        {
            foreach (var wr in ActiveInstances)
            {
                if (wr.TryGetTarget(out var kp)) kp.EmergencyRelease();
            }
        }
    }

    private CancellationTokenSource? beatSource;
    private bool transferFailed;
    private const int RequestTimeoutMs = 1_000;
    private const int KeepAliveTimeoutMs = 500;
    private const int KeepAliveIntervalMs = 1_000;
    private const int MaxRetriesPerImage = 10;
    private const int MaxConsecutiveBusyResponses = 22;
    /// <summary>
    /// 1.5 ms expressed in Stopwatch ticks; with a 10,000,000 Hz Stopwatch this is 10,000,000 * 3 /
    /// 2000 = 15,000 ticks.
    /// </summary>
    private static readonly long BusyRetryDelayTicks = Stopwatch.Frequency * 3 / 2000L;
    private int keepAliveFailures;
    public int KeepAliveFailures => Volatile.Read(ref keepAliveFailures);

    public event Action<int, bool>? KeyChanged;
    public event Action<PageButton, bool>? PageChanged;
    public event Action<KeypadInputEvent>? InputReceived;
    public event Action<Exception>? Failed;
    public event Action? KeepAliveExpired;
    private readonly IKeypadTransport output;
    private readonly IKeypadTransport hidpp;
    /// <summary>
    /// Length of the image interface's output report; every non-HID++ packet is zero-padded to this
    /// size before it is written.
    /// </summary>
    private readonly int outputLength;
    private Task? heartbeat;
    private byte? keepAliveIndex, reprogIndex;
    /// <summary>
    /// Feature indices the input parser needs to recognise keep-alive and reprogrammable-control
    /// notifications; this field stays default until StartDisplay resolves them.
    /// </summary>
    private InputIndices indices;
    private byte? brightnessIndex;
    private (ushort Minimum, ushort Maximum)? brightnessRange;
    private ushort? originalBrightness;
    /// <summary>
    /// Last requested level in 0..1, kept so that a level set before StartDisplay has read the
    /// brightness range can be applied once the range is known.
    /// </summary>
    private double? desiredBrightness;
    /// <summary>
    /// Set once a brightness write has been issued; restore paths skip the device entirely while
    /// this is false.
    /// </summary>
    private bool brightnessChanged;
    private int disposed;
    private Exception? failure;
    public Exception? Failure => Volatile.Read(ref failure);
    public IReadOnlyDictionary<ushort, byte[]> ReprogSnapshot { get { lock (reprogSnapshot) return new Dictionary<ushort, byte[]>(reprogSnapshot); } }
    public byte? ReprogIndex => reprogIndex;
    public byte? KeepAliveIndex => keepAliveIndex;
    public (byte? Index,(ushort Minimum,ushort Maximum)? Range,ushort? Original) Brightness
    {
        get { lock (brightGate) return (brightnessIndex, brightnessRange, originalBrightness); }
    }

    private void Fail(Exception error)
    {
        // Only the first error is recorded and acted on. Later calls return at once, so the
        // channels are completed once and Failed fires once.
        if (Interlocked.CompareExchange(ref failure, error, null) != null) return;
        lifetime.Cancel();
        foreach (var s in streams) try { s.Close(); } catch { }
        // Completing both channels with the error makes any Request or SendImage waiting on a
        // reply throw instead of waiting for its deadline.
        reports.Writer.TryComplete(error);
        acks.Writer.TryComplete(error);
        Failed?.Invoke(error);
    }
    public string Path { get; }
    private readonly List<IKeypadTransport> streams = new();
    private readonly List<Task> readers = new();
    /// <summary>
    /// HID++ replies addressed to the device index; Request drains this channel before each request
    /// and consumes it afterwards.
    /// </summary>
    private readonly System.Threading.Channels.Channel<byte[]> reports =
        System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
    /// <summary>
    /// Image set-image acknowledgements, read by SendImage one per packet sent.
    /// </summary>
    private readonly System.Threading.Channels.Channel<byte[]> acks =
        System.Threading.Channels.Channel.CreateUnbounded<byte[]>();
    private readonly CancellationTokenSource lifetime = new();
    private readonly CancellationTokenSource keepAliveStop = new();
    private readonly SemaphoreSlim outputGate = new(1), requestGate = new(1), imageGate = new(1);
    /// <summary>
    /// Busy counters indexed by key; they persist across Tile calls and are reset only by a
    /// successful send, so keys 0 through 8 are the only ones this array can hold.
    /// </summary>
    private readonly int[] consecutiveBusy = new int[9];
    private readonly PressTracker pressTracker = new();
    /// <summary>
    /// Per control id, the 16 reporting bytes read before diverting it; an entry is removed only
    /// once a restore is confirmed or written in an emergency.
    /// </summary>
    private readonly Dictionary<ushort, byte[]> reprogSnapshot = new();
    private readonly object brightGate = new();

    private Keypad(IReadOnlyList<HidInterface> devices)
    {
        // Single throws unless exactly one interface has the image usage, and that interface
        // supplies Path and the output length.
        var imageDevice = devices.Single(d => d.UsagePage == 0xFF43 && d.Usage == 0x1A10);
        Path = imageDevice.Path;
        outputLength = imageDevice.Output;
        if (outputLength < Wire.ReportLength) throw new IOException("Image output report too small");
        try
        {
            var reportStreams = new List<(IKeypadTransport Stream, int Length)>();
            // Every matching vendor interface is opened and kept in streams; only those with an
            // input report length get a reader.
            foreach (var d in devices.Where(d => d.UsagePage == 0xFF43 && d.Usage is 0x1A02 or 0x1A08 or 0x1A10))
            {
                var stream = d.Device.Open();
                stream.ReadTimeout = Timeout.Infinite;
                stream.WriteTimeout = 2000;
                var transport = new HidStreamTransport(stream);
                streams.Add(transport);
                if (d == imageDevice) output = transport;
                if (d.Usage == 0x1A02) hidpp = transport;
                if (d.Input > 0) reportStreams.Add((transport, d.Input));
            }
            output = output ?? throw new IOException("Image interface not open");
            hidpp = hidpp ?? throw new IOException("HID++ interface not open");
            foreach (var reader in reportStreams) readers.Add(Read(reader.Stream, reader.Length));
        }
        catch
        {
            lifetime.Cancel();
            foreach (var stream in streams) try { stream.Close(); } catch { }
            throw;
        }
        lock (InstancesLock) ActiveInstances.Add(new WeakReference<Keypad>(this));
    }

    /// <summary>
    /// This overload works with supplied transports and reads only the HID++ transport with a
    /// 32-byte buffer. Image packets go to hidppTransport when no output transport is given.
    /// </summary>
    public Keypad(IKeypadTransport hidppTransport, IKeypadTransport? outputTransport = null,
        string path = "test-path")
    {
        Path = path;
        outputLength = Wire.ReportLength;
        hidpp = hidppTransport;
        output = outputTransport ?? hidppTransport;
        streams.Add(hidpp);
        if (outputTransport is not null && !ReferenceEquals(outputTransport, hidpp))
            streams.Add(outputTransport);
        readers.Add(Read(hidpp, 32));
        lock (InstancesLock) ActiveInstances.Add(new WeakReference<Keypad>(this));
    }

    public static Keypad Open() => new(HidInterfaces.List());

    private async Task Read(IKeypadTransport s, int length)
    {
        var b = new byte[length];
        try
        {
            // The buffer is reused, so each read is copied to its own array before it is queued or
            // parsed. A zero-length read is treated as the stream ending and fails the keypad.
            while (!lifetime.IsCancellationRequested)
            {
                int n = await s.ReadAsync(b, 0, b.Length, lifetime.Token);
                if (n == 0) throw new IOException("HID stream ended");
                var p = b.AsSpan(0, n).ToArray();
                if (n >= 7 && p[0] == Wire.ReportVLPShort && p[1] == Wire.DeviceIndex && p[2] == Wire.VlpDisplayIndex && p[3] == Wire.SetImageFunction)
                    acks.Writer.TryWrite(p);
                if (n >= 5 && p[0] == Wire.ReportHIDPP && p[1] == Wire.DeviceIndex) reports.Writer.TryWrite(p);
                // Every report is also parsed as input whether or not it was queued as a reply.
                // PressTracker turns the pressed-set snapshot into down and up events.
                var value = InputParser.Parse(p, indices);
                if (value is DeviceInput.LcdKeys keys)
                {
                    foreach (var e in pressTracker.Update(keys.Keys))
                    {
                        if (e is KeypadInputEvent.KeyDown d) KeyChanged?.Invoke(d.Key, true);
                        else if (e is KeypadInputEvent.KeyUp u) KeyChanged?.Invoke(u.Key, false);
                        InputReceived?.Invoke(e);
                    }
                }
                else if (value is DeviceInput.PageButtons buttons)
                {
                    foreach (var e in pressTracker.Update(buttons.Buttons))
                    {
                        if (e is KeypadInputEvent.PageDown page) PageChanged?.Invoke(page.Button, true);
                        else if (e is KeypadInputEvent.PageUp pageUp) PageChanged?.Invoke(pageUp.Button, false);
                        InputReceived?.Invoke(e);
                    }
                }
                else if (value is DeviceInput.KeepAliveExpired) Recover();
            }
        }
        catch (Exception) when (lifetime.IsCancellationRequested) { }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// The re-arm request runs on a separate task because Request waits on the reports channel that
    /// this reader loop fills. Awaiting it inside Read would block the loop that has to deliver its
    /// reply. The request makes one attempt, and any failure is ignored.
    /// </summary>
    private void Recover()
    {
        if (keepAliveIndex is not { } ka) return;
        _ = Task.Run(async () =>
        {
            try { await Request(ka, 1, Wire.KeepAliveTimeoutParam, lifetime.Token, KeepAliveTimeoutMs, 0); }
            catch { }
        });
        KeepAliveExpired?.Invoke();
    }

    private async Task Write(byte[] packet, CancellationToken token)
    {
        await outputGate.WaitAsync(token);
        try { await WriteLocked(packet, token); }
        finally { outputGate.Release(); }
    }

    /// <summary>
    /// The caller must hold outputGate. HID++ packets are padded to the HID++ length and go to the
    /// HID++ transport, while all others are padded to outputLength and go to the image transport.
    /// </summary>
    private async Task WriteLocked(byte[] packet, CancellationToken token)
    {
        var frame = new byte[packet[0] == Wire.ReportHIDPP ? Wire.HidppLength : outputLength];
        packet.CopyTo(frame, 0);
        var destination = packet[0] == Wire.ReportHIDPP ? hidpp : output;
        try { await destination.WriteAsync(frame, 0, frame.Length, token); }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Fail(ex); throw; }
    }

    public Task SetBrightness(double level, CancellationToken token) => SetBrightnessAsync(level, token);

    /// <summary>
    /// Brings the keypad up: resolves the feature indices through Root, reads the brightness range
    /// and value (then applies a level set before they were known), diverts the page buttons to us
    /// and starts the keep-alive heartbeat. A feature the device lacks is skipped.
    /// </summary>
    public async Task StartDisplay(CancellationToken token)
    {
        keepAliveIndex = await FeatureIndex(Wire.Feature.KeepAlive, token);
        reprogIndex = await FeatureIndex(Wire.Feature.ReprogControlsV4, token);
        indices = new InputIndices(keepAliveIndex, reprogIndex);
        if (await FeatureIndex(Wire.Feature.Brightness, token) is { } bright)
        {
            // getInfo: maximum at bytes 4-5, steps 6, capabilities 7, minimum at 8-9, all big-endian.
            var info = await Request(bright, 0, [], token);
            var current = await Request(bright, 1, [], token);
            double? pending;
            lock (brightGate)
            {
                brightnessIndex = bright;
                brightnessRange = ((ushort)(info[8] << 8 | info[9]), (ushort)(info[4] << 8 | info[5]));
                originalBrightness = (ushort)(current[4] << 8 | current[5]);
                pending = desiredBrightness;
            }
            // Applied outside the lock because the write is an awaited device request.
            if (pending is { } level) await WriteBrightnessAsync(level, token);
        }
        if (reprogIndex is { } rp)
        {
            await DivertPageButton(rp, Wire.CidPageLeft, token);
            await DivertPageButton(rp, Wire.CidPageRight, token);
        }
        // The heartbeat null check keeps a repeated StartDisplay from starting a second heartbeat.
        // The linked source stops the heartbeat on either DisposeAsync or a failure.
        if (keepAliveIndex is { } ka && heartbeat is null)
        {
            beatSource = CancellationTokenSource.CreateLinkedTokenSource(keepAliveStop.Token, lifetime.Token);
            heartbeat = Beat(ka, beatSource.Token);
        }
    }

    /// <summary>Asks the Root feature (index 0, getFeature) for a feature's index; 0 means absent.</summary>
    private async Task<byte?> FeatureIndex(ushort feature, CancellationToken token)
    {
        var reply = await Request(0x00, 0, [(byte)(feature >> 8), (byte)feature], token);
        // Byte 4 of the Root reply carries the index.
        return reply[4] == 0 ? null : reply[4];
    }

    /// <summary>
    /// Re-arms the device's 3 s keep-alive every second, well inside its timeout; a missed reply is
    /// only counted, since the next beat or the expiry notification recovers.
    /// </summary>
    private async Task Beat(byte ka, CancellationToken token)
    {
        try
        {
            while (true)
            {
                try { await Request(ka, 1, Wire.KeepAliveTimeoutParam, token, KeepAliveTimeoutMs, 0); }
                catch (Exception) when (!token.IsCancellationRequested) { Interlocked.Increment(ref keepAliveFailures); }
                await Task.Delay(KeepAliveIntervalMs, token);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task<byte[]> Request(byte feature, byte function, byte[] parameters,
        CancellationToken token, int timeoutMs = RequestTimeoutMs, int retries = 1)
    {
        // requestGate keeps one HID++ request outstanding, so a reply taken from the shared
        // reports channel belongs to this request. Stale replies are drained before sending.
        await requestGate.WaitAsync(token);
        try
        {
            while (reports.Reader.TryRead(out _)) { }
            var packet = Wire.Hidpp(feature, function, parameters);
            int attempt = 1;
            while (true)
            {
                // Each attempt gets a fresh deadline linked to the caller and lifetime, so only an
                // expired deadline is retried. For example, with retries = 1, attempt 1 times out
                // and becomes attempt 2; a second timeout gives 2 > 1 and throws. That is retries
                // + 1 sends in all.
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
                deadline.CancelAfter(timeoutMs);
                try
                {
                    await Write(packet, deadline.Token);
                    while (true)
                    {
                        var r = await reports.Reader.ReadAsync(deadline.Token);
                        // A reply matches on feature index and the packet's function byte;
                        // unrelated reports are skipped. An error report names the feature and
                        // function in bytes 3 and 4 and carries the code in byte 5.
                        if (r[2] == feature && r[3] == packet[3]) return r;
                        if (r.Length >= 6 && r[2] == 0xFF && r[3] == feature && r[4] == packet[3])
                            throw new HidppDeviceException(feature, function, r[5]);
                    }
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested
                    && !lifetime.IsCancellationRequested)
                {
                    if (attempt > retries)
                        throw new TimeoutException(
                            $"HID++ no reply (timeout) feat 0x{feature:X2} fn {function} after {attempt} x {timeoutMs} ms");
                    attempt++;
                }
            }
        }
        finally { requestGate.Release(); }
    }

    public async Task SetBrightnessAsync(double level, CancellationToken token = default)
    {
        var clamped = Math.Clamp(level, 0, 1);
        lock (brightGate) desiredBrightness = clamped;
        // The brightness state is unread until StartDisplay fills it, so the level is only stored
        // here; StartDisplay writes it later.
        var (index, _, original) = Brightness;
        if (original is null) return;
        await WriteBrightnessAsync(clamped, token);
    }

    private async Task WriteBrightnessAsync(double level, CancellationToken token)
    {
        byte index; (ushort Minimum, ushort Maximum) range;
        lock (brightGate)
        {
            if (brightnessIndex is not { } i || brightnessRange is not { } r || originalBrightness is null) return;
            index = i; range = r; brightnessChanged = true;
        }
        // Linear map of 0..1 onto the device range. For example, with min 10, max 250 and level
        // 0.5, raw is 10 + round(240 * 0.5) = 130, sent big-endian as 0x00, 0x82.
        var raw = (ushort)(range.Minimum + Math.Round((range.Maximum - range.Minimum) * level));
        await Request(index, 2, [(byte)(raw >> 8), (byte)(raw & 0xFF)], token);
    }

    private async Task<bool> RestoreBrightnessAsync(CancellationToken token)
    {
        byte index; ushort original;
        lock (brightGate)
        {
            if (brightnessIndex is not { } brightIndex || originalBrightness is not { } brightOriginal
                || !brightnessChanged) return true;
            index = brightIndex; original = brightOriginal;
        }
        // Up to two rounds, each writing the original value and reading it back under a one-second
        // deadline with no inner retries. The round counts only if the read-back equals the
        // original.
        for (int attempt = 0; attempt < 2; attempt++)
            try
            {
                using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                deadline.CancelAfter(RequestTimeoutMs);
                await Request(index, 2, [(byte)(original >> 8), (byte)(original & 0xFF)], deadline.Token, retries: 0);
                var status = await Request(index, 1, [], deadline.Token, retries: 0);
                if ((ushort)(status[4] << 8 | status[5]) == original)
                {
                    // Clearing the state means EmergencyRelease, which runs later, sends nothing
                    // more for brightness.
                    lock (brightGate)
                    {
                        brightnessChanged = false; originalBrightness = null; brightnessRange = null;
                    }
                    return true;
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
                throw;
            }
            catch
            {
            }
        return false;
    }

    private async Task DivertPageButton(byte rp, ushort cid, CancellationToken token)
    {
        byte hi = (byte)(cid >> 8);
        byte lo = (byte)(cid & 0xFF);
        try
        {
            var reporting = await Request(rp, 2, [hi, lo], token);
            // The reply must echo the control id in bytes 4 to 5 before its 16 bytes from offset 4
            // are saved. The new flags keep the reported byte 6 and set its two low bits.
            if (reporting.Length >= 20 && reporting[4] == hi && reporting[5] == lo)
            {
                var saved = new byte[16];
                Array.Copy(reporting, 4, saved, 0, 16);
                lock (reprogSnapshot) reprogSnapshot[cid] = saved;
                byte flags = (byte)(reporting[6] | 0x03);
                await Request(rp, 3, [hi, lo, flags, 0, 0], token);
            }
        }
        catch (HidppDeviceException ex) when (ex.Code == 0x02) { }
    }

    public async Task RestorePageButtonsAsync(CancellationToken token = default)
    {
        if (reprogIndex is not { } rp) return;
        List<ushort> keys;
        // Control ids are taken in descending order from a copy, so the snapshot can shrink while
        // the loop awaits.
        lock (reprogSnapshot) keys = reprogSnapshot.Keys.OrderByDescending(k => k).ToList();
        foreach (var cid in keys)
        {
            var hi = (byte)(cid >> 8); var lo = (byte)(cid & 0xFF);
            byte[] saved;
            lock (reprogSnapshot) { if (!reprogSnapshot.TryGetValue(cid, out var v)) continue; saved = v; }
            // Keeps bit 0 of the saved flags byte (reply byte 6) and sets bit 1. The write is then
            // confirmed by reading the reporting back and comparing all 16 bytes with the
            // snapshot.
            byte flags = (byte)((saved[2] & 0x01) | 0x02);
            bool ok = false;
            for (int attempt = 0; attempt < 2 && !ok; attempt++)
            {
                try
                {
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                    deadline.CancelAfter(RequestTimeoutMs);
                    await Request(rp, 3, [hi, lo, flags, 0, 0], deadline.Token, retries: 0);
                    var check = await Request(rp, 2, [hi, lo], deadline.Token, retries: 0);
                    if (check.Length >= 20 && check.AsSpan(4, 16).SequenceEqual(saved)) ok = true;
                }
                catch { }
            }
            // Only confirmed controls leave the snapshot; the rest stay for a later restore or for
            // EmergencyRelease.
            if (ok) lock (reprogSnapshot) reprogSnapshot.Remove(cid);
        }
    }

    /// <summary>
    /// Synchronous and best-effort: it writes straight to the HID++ transport, bypassing the
    /// request and output gates, and waits for no reply. It does nothing after DisposeAsync has
    /// started or once the transport is closed.
    /// </summary>
    public void EmergencyRelease()
    {
        if (Volatile.Read(ref disposed) != 0 || !hidpp.IsOpen) return;
        lock (brightGate)
        {
            if (brightnessIndex is { } bi && originalBrightness is { } orig && brightnessChanged)
            {
                // Cleared before writing, so a second emergency call does not resend the original
                // brightness.
                brightnessChanged = false;
                var packet = Wire.Hidpp(bi, 2, [(byte)(orig >> 8), (byte)(orig & 0xFF)]);
                try { hidpp.WriteAsync(packet, 0, Wire.HidppLength, CancellationToken.None).GetAwaiter().GetResult(); } catch { }
            }
        }
        if (reprogIndex is not { } ri) return;
        List<KeyValuePair<ushort, byte[]>> snap;
        lock (reprogSnapshot) snap = reprogSnapshot.OrderByDescending(kv => kv.Key).ToList();
        foreach (var kv in snap)
        {
            ushort cid = kv.Key;
            var saved = kv.Value;
            byte hi = (byte)(cid >> 8);
            byte lo = (byte)(cid & 0xFF);
            byte flags = (byte)((saved[2] & 0x01) | 0x02);
            var packet = Wire.Hidpp(ri, 3, [hi, lo, flags, 0, 0]);
            try { hidpp.WriteAsync(packet, 0, Wire.HidppLength, CancellationToken.None).GetAwaiter().GetResult(); } catch { }
        }
        // Each snapshot entry was written once whatever the outcome, so the snapshot is emptied.
        lock (reprogSnapshot) reprogSnapshot.Clear();
    }

    public async Task<int> Tile(int key, byte[] jpeg, CancellationToken token, bool hold = false)
    {
        var packets = Wire.Encode(jpeg, key, hold);
        await imageGate.WaitAsync(token);
        try
        {
            // Once set, transferFailed blocks every later image; the device state is treated as
            // unknown until the keypad is reopened.
            if (transferFailed) throw new IOException("Prior image transfer uncertain; close/reopen required");
            int attempts = 0;
            while (true)
            {
                if (await SendImage(packets, hold, token))
                {
                    consecutiveBusy[key] = 0;
                    PadDump.Record(key, jpeg, hold);
                    KeypadSnapshotImages.Record(key, jpeg);
                    return packets.Count;
                }
                // A busy reply on the final packet counts against both this call and the key's
                // running total. After 22 consecutive busies across calls the keypad is marked
                // failed; after more than 10 retries within one call only this call throws. A call
                // therefore sends at most 11 times.
                if (++consecutiveBusy[key] >= MaxConsecutiveBusyResponses)
                {
                    transferFailed = true;
                    throw new KeypadBusyException(key, -1, true);
                }
                if (++attempts > MaxRetriesPerImage)
                    throw new KeypadBusyException(key, attempts, false);
                // Waits about 1.5 ms by spinning on the Stopwatch while imageGate is still held.
                var resume = Stopwatch.GetTimestamp() + BusyRetryDelayTicks;
                while (Stopwatch.GetTimestamp() < resume)
                    Thread.SpinWait(32);
            }
        }
        catch (KeypadBusyException) { throw; }
        catch (OperationCanceledException) { transferFailed = true; throw; }
        catch (Exception ex) { transferFailed = true; Fail(ex); throw; }
        finally { imageGate.Release(); }
    }

    private async Task<bool> SendImage(IReadOnlyList<byte[]> packets, bool hold, CancellationToken token)
    {
        // Old acknowledgements are drained so the count below starts from this burst; the whole
        // exchange has a five-second limit.
        while (acks.Reader.TryRead(out _)) { }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token);
        deadline.CancelAfter(5000);
        // All packets are written under one hold of outputGate, so no HID++ request can interleave
        // with the image burst.
        await outputGate.WaitAsync(deadline.Token);
        try { foreach (var packet in packets) await WriteLocked(packet, deadline.Token); }
        finally { outputGate.Release(); }
        for (int i = 0; i < packets.Count; i++)
        {
            var response = await acks.Reader.ReadAsync(deadline.Token);
            bool last = i == packets.Count - 1;
            var status = InputParser.ParseAckStatus(response[5], response[6]);
            // The low nibble of byte 4 must equal the 1-based packet position. A busy status on a
            // matching final packet means retry, while intermediate packets must report received.
            // The final packet must report held when hold is set and committed otherwise.
            bool sequenceMatches = (response[4] & 0x0F) == i + 1;
            if (sequenceMatches && last && status is AckStatus.Busy) return false;
            bool success = last
                ? hold ? status is AckStatus.Held : status is AckStatus.Committed
                : status is AckStatus.PacketReceived;
            if (!sequenceMatches || !success)
                throw new IOException("Image ACK mismatch: " + Convert.ToHexString(response.AsSpan(0, 7))
                    + "; close/reopen required");
        }
        return true;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds. The heartbeat is stopped and awaited before restoring, so
        // no keep-alive request contends with the restore requests.
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        lock (InstancesLock)
        {
            ActiveInstances.RemoveAll(w => !w.TryGetTarget(out var kp) || ReferenceEquals(kp, this));
        }
        keepAliveStop.Cancel();
        if (heartbeat is not null) await heartbeat;
        // Restores run while lifetime is still live and the streams are open; errors are swallowed
        // so shutdown continues.
        try { await RestoreBrightnessAsync(CancellationToken.None); } catch { }
        try { await RestorePageButtonsAsync(); } catch { }
        // Cancelling lifetime and closing the streams ends every reader; awaiting them afterwards
        // returns normally because readers drop exceptions once lifetime is cancelled.
        lifetime.Cancel();
        foreach (var stream in streams) try { stream.Close(); } catch { }
        await Task.WhenAll(readers);
        beatSource?.Dispose();
        keepAliveStop.Dispose();
        lifetime.Dispose(); outputGate.Dispose(); requestGate.Dispose(); imageGate.Dispose();
    }
}
