// Stand-in for the USB keypad (vendor 0x046D product 0xC354): there is no HID device on this machine.
// It speaks the keypad's protocol behind IKeypadTransport, writes each key image it receives to a
// folder, and takes key presses from lines appended to <folder>/press.
using System.Text;
using System.Threading.Channels;
using Veltaro.Device;
using Veltaro.Sessions;

namespace Veltaro.Stubs.KeypadStandIn;

/// <summary>
/// A keypad on one transport: answers HID++ 2.0 requests (Root, KeepAlive, ReprogControlsV4,
/// Brightness), acks every image packet, shows each committed image as <c>key-&lt;k&gt;.jpg</c>, and turns
/// the lines of the press file into key snapshots and page-button events.
/// </summary>
public sealed class StandInKeypadTransport : IKeypadTransport
{
    private const byte KeepAliveIndex = 0x05, ReprogIndex = 0x0B, BrightnessIndex = 0x0C;
    private const ushort MinBrightness = 10, MaxBrightness = 410;

    private static readonly Dictionary<ushort, byte> Features = new()
    {
        [Wire.Feature.Root] = 0x00, [Wire.Feature.KeepAlive] = KeepAliveIndex,
        [Wire.Feature.ReprogControlsV4] = ReprogIndex, [Wire.Feature.Brightness] = BrightnessIndex,
    };

    private readonly string folder;
    private readonly string pressFile;
    private readonly Channel<byte[]> inbox = Channel.CreateUnbounded<byte[]>();
    private readonly CancellationTokenSource stop = new();
    private readonly object gate = new();
    // Diverted flag (reporting bit 0) of each page button; a diverted button is reported to the host.
    private readonly Dictionary<ushort, byte> divert = new() { [Wire.CidPageLeft] = 0, [Wire.CidPageRight] = 0 };
    private readonly HashSet<int> keysHeld = new();
    private readonly HashSet<ushort> buttonsHeld = new();
    // Held images are stored and shown only with the next committed one, as the device defers them.
    private readonly List<(string Name, byte[] Jpeg)> deferred = new();
    private ushort brightness = 300;
    private DateTime? keepAliveUntil;
    private MemoryStream? image;
    private (string Name, bool Hold, int Length, int NextSeq) current;
    private long pressOffset;

    public StandInKeypadTransport(string folder)
    {
        this.folder = Directory.CreateDirectory(folder).FullName;
        pressFile = System.IO.Path.Combine(this.folder, "press");
        if (!File.Exists(pressFile)) File.WriteAllBytes(pressFile, []);
        // Presses written before this keypad was opened are not replayed.
        pressOffset = new FileInfo(pressFile).Length;
        _ = Poll(stop.Token);
    }

    public bool IsOpen { get; private set; } = true;

    public void Close()
    {
        IsOpen = false;
        stop.Cancel();
        inbox.Writer.TryComplete();
    }

    /// <summary>Waits for the next reply or input report; 0 once closed.</summary>
    public async Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken token)
    {
        if (!await inbox.Reader.WaitToReadAsync(token) || !inbox.Reader.TryRead(out var r)) return 0;
        int n = Math.Min(r.Length, count);
        Array.Copy(r, 0, buffer, offset, n);
        return n;
    }

    public Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken token)
    {
        if (!IsOpen) throw new IOException("Stand-in keypad closed");
        var f = buffer.AsSpan(offset, count).ToArray();
        lock (gate)
        {
            if (f.Length >= 5 && f[0] == Wire.ReportVLPLong && f[2] == Wire.VlpDisplayIndex && f[3] == Wire.SetImageFunction)
                Send(ImagePacket(f));
            else if (f.Length >= 4 && f[0] == Wire.ReportHIDPP) Send(Hidpp(f));
        }
        return Task.CompletedTask;
    }

    private void Send(byte[] report) => inbox.Writer.TryWrite(report);

    /// <summary>Answers one HID++ request: reply [11 FF idx fn data...] or error [11 FF FF idx fn code].</summary>
    private byte[] Hidpp(byte[] f)
    {
        var reply = new byte[Wire.HidppLength];
        Array.Copy(f, reply, 4);
        int fn = f[3] >> 4;
        ushort arg = (ushort)(f[4] << 8 | f[5]);
        byte? error = null;
        switch (f[2], fn)
        {
            case (0x00, 0): reply[4] = Features.GetValueOrDefault(arg); break;
            case (KeepAliveIndex, 1): keepAliveUntil = DateTime.UtcNow.AddMilliseconds(arg); break;
            case (ReprogIndex, 2) or (ReprogIndex, 3) when !divert.ContainsKey(arg): error = 0x02; break;
            case (ReprogIndex, 2): reply[4] = f[4]; reply[5] = f[5]; reply[6] = divert[arg]; break;
            case (ReprogIndex, 3):
                // Bit 1 says bit 0 (divert) is to be taken.
                if ((f[6] & 0x02) != 0) divert[arg] = (byte)(f[6] & 0x01);
                Array.Copy(f, 4, reply, 4, 3);
                break;
            case (BrightnessIndex, 0):
                Wire.BigEndian(reply, 4, MaxBrightness);
                Wire.BigEndian(reply, 8, MinBrightness);
                break;
            case (BrightnessIndex, 1): Wire.BigEndian(reply, 4, brightness); break;
            case (BrightnessIndex, 2):
                if (arg is < MinBrightness or > MaxBrightness) { error = 0x03; break; }
                brightness = arg;
                Wire.BigEndian(reply, 4, arg);
                break;
            case (0x00 or KeepAliveIndex or ReprogIndex or BrightnessIndex, _): error = 0x07; break;
            default: error = 0x06; break;
        }
        if (error is not { } code) return reply;
        var e = new byte[Wire.HidppLength];
        e[0] = Wire.ReportHIDPP; e[1] = Wire.DeviceIndex; e[2] = 0xFF; e[3] = f[2]; e[4] = f[3]; e[5] = code;
        return e;
    }

    /// <summary>Stores one image packet and returns its ack [13 FF 02 2B status s1 s2].</summary>
    private byte[] ImagePacket(byte[] f)
    {
        byte status = f[4];
        bool first = (status & 0x80) != 0, last = (status & 0x40) != 0;
        AckStatus ack;
        if (first && f.Length >= Wire.FirstHeader && (status & 0x0F) == 1)
        {
            int x = f[9] << 8 | f[10], y = f[11] << 8 | f[12], w = f[13] << 8 | f[14], h = f[15] << 8 | f[16];
            current = (NameOf(x, y, w, h), f[6] == 1, f[17] << 16 | f[18] << 8 | f[19], 2);
            image = new MemoryStream();
            image.Write(f, Wire.FirstHeader, Math.Min(current.Length, f.Length - Wire.FirstHeader));
            ack = Finish(last);
        }
        else if (!first && image is not null && (status & 0x0F) == current.NextSeq)
        {
            current.NextSeq++;
            image.Write(f, Wire.ContinuationHeader,
                (int)Math.Min(current.Length - image.Length, f.Length - Wire.ContinuationHeader));
            ack = Finish(last);
        }
        else
        {
            // A packet out of sequence is refused; the host resends the whole image.
            image = null;
            ack = new AckStatus.Busy();
        }
        var (s1, s2) = InputParser.AckBytes(ack);
        return [Wire.ReportVLPShort, Wire.DeviceIndex, Wire.VlpDisplayIndex, Wire.SetImageFunction, status, s1, s2];
    }

    private AckStatus Finish(bool last)
    {
        if (!last) return new AckStatus.PacketReceived();
        var jpeg = image!.ToArray();
        image = null;
        if (jpeg.Length != current.Length) return new AckStatus.Busy();
        deferred.RemoveAll(d => d.Name == current.Name);
        deferred.Add((current.Name, jpeg));
        if (current.Hold) return new AckStatus.Held();
        foreach (var (name, bytes) in deferred) Show(name, bytes);
        deferred.Clear();
        return new AckStatus.Committed();
    }

    /// <summary>key-k for a key's rectangle, else the rectangle itself.</summary>
    private static string NameOf(int x, int y, int w, int h)
    {
        for (int k = 0; k < KeypadGeometry.KeyCount; k++)
        {
            var r = KeypadGeometry.KeyRect(k);
            if (r.X == x && r.Y == y && r.Width == w && r.Height == h) return $"key-{k}";
        }
        return $"rect-{x}-{y}-{w}-{h}";
    }

    /// <summary>Writes via a temp file and a move, so a viewer never sees half an image.</summary>
    private void Show(string name, byte[] jpeg)
    {
        var target = System.IO.Path.Combine(folder, name + ".jpg");
        var temp = target + ".tmp";
        File.WriteAllBytes(temp, jpeg);
        File.Move(temp, target, overwrite: true);
    }

    /// <summary>Reads new press lines and runs the keep-alive clock, every 100 ms until closed.</summary>
    private async Task Poll(CancellationToken token)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(100));
        try
        {
            while (await timer.WaitForNextTickAsync(token))
            {
                lock (gate)
                {
                    if (keepAliveUntil is { } until && DateTime.UtcNow > until)
                    {
                        // Keep-alive ran out: the device says so once (software id 0 marks a notification).
                        keepAliveUntil = null;
                        var n = new byte[Wire.HidppLength];
                        n[0] = Wire.ReportHIDPP; n[1] = Wire.DeviceIndex; n[2] = KeepAliveIndex;
                        Send(n);
                    }
                }
                foreach (var line in NewLines()) Press(line);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>The complete lines appended since the last read; a file that shrank is read from its start.</summary>
    private List<string> NewLines()
    {
        var lines = new List<string>();
        try
        {
            using var s = new FileStream(pressFile, FileMode.OpenOrCreate, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            if (s.Length < pressOffset) pressOffset = 0;
            if (s.Length == pressOffset) return lines;
            s.Position = pressOffset;
            var bytes = new byte[s.Length - pressOffset];
            s.ReadExactly(bytes);
            // A line still being written (no newline yet) is left for the next read.
            int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
            pressOffset += end;
            lines.AddRange(Encoding.UTF8.GetString(bytes, 0, end).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries));
        }
        catch (IOException) { }
        return lines;
    }

    /// <summary>"3" taps key 3, "left"/"right" tap a page button, "down X"/"up X" press or release X.</summary>
    private void Press(string line)
    {
        var words = line.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var (verb, what) = words.Length == 2 ? (words[0], words[1]) : ("tap", words[0]);
        if (words.Length > 2 || verb is not ("tap" or "down" or "up")) return;
        ushort? cid = what switch { "left" => Wire.CidPageLeft, "right" => Wire.CidPageRight, _ => null };
        bool isKey = int.TryParse(what, out int key) && key is >= 0 and < KeypadGeometry.KeyCount;
        if (cid is null && !isKey) return;
        lock (gate)
        {
            foreach (bool down in verb == "tap" ? [true, false] : new[] { verb == "down" })
            {
                if (isKey)
                {
                    if (down) keysHeld.Add(key); else keysHeld.Remove(key);
                    // Key snapshot [13 FF 02 00 00 01 cid... 00]: CIDs 1..9 are keys 0..8.
                    Send([Wire.ReportVLPShort, Wire.DeviceIndex, Wire.VlpDisplayIndex, 0x00, 0x00, 0x01,
                        .. keysHeld.Order().Select(k => (byte)(k + 1)), 0x00]);
                }
                // A page button reaches the host only while diverted; else the device pages itself.
                else if (divert[cid!.Value] != 0)
                {
                    if (down) buttonsHeld.Add(cid.Value); else buttonsHeld.Remove(cid.Value);
                    var r = new byte[Wire.HidppLength];
                    r[0] = Wire.ReportHIDPP; r[1] = Wire.DeviceIndex; r[2] = ReprogIndex;
                    int at = 4;
                    foreach (var b in buttonsHeld.Order()) { Wire.BigEndian(r, at, b); at += 2; }
                    Send(r);
                }
            }
        }
    }
}
