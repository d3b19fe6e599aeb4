using System;
using System.Collections.Generic;
using Veltaro.Sessions;

namespace Veltaro.Device;

/// <summary>
/// The keypad's wire protocol: HID++ 2.0 short requests, the long VLP reports that carry
/// key images, and the short reports that carry a snapshot of the keys currently held.
/// </summary>
public static class Wire
{
    /// <summary>HID++ short report id.</summary>
    public const byte ReportHIDPP = 0x11;

    /// <summary>Short VLP report; carries key snapshots.</summary>
    public const byte ReportVLPShort = 0x13;

    /// <summary>Long VLP report; carries every image packet.</summary>
    public const byte ReportVLPLong = 0x14;

    /// <summary>
    /// Length of an HID++ short report.
    /// </summary>
    public const int HidppLength = 20;
    public const int VlpLongLength = 4095;

    /// <summary>Total report length of an image packet.</summary>
    public const int ReportLength = VlpLongLength;

    /// <summary>Wired device slot.</summary>
    public const byte DeviceIndex = 0xFF;

    /// <summary>Software id carried in the low nibble of every request's function byte.</summary>
    public const byte SoftwareID = 0x0E;

    /// <summary>The VLP image RPC always travels on index 2.</summary>
    public const byte VlpDisplayIndex = 0x02;

    /// <summary>SetImage function id of that RPC; VLP frame byte 3.</summary>
    public const byte SetImageFunction = 0x2B;

    /// <summary>First packet: 0x14 + FF + 02 + 2B + status, then the 15-byte image header.</summary>
    public const int FirstHeader = 20;

    /// <summary>Continuation packet: 0x14 + FF + 02 + 2B + status.</summary>
    public const int ContinuationHeader = 5;

    /// <summary>
    /// 4095 - 20 = 4075 bytes of JPEG data in the first packet.
    /// </summary>
    public const int FirstPayload = VlpLongLength - FirstHeader;          // 4075
    /// <summary>
    /// 4095 - 5 = 4090 bytes of JPEG data in each continuation.
    /// </summary>
    public const int ContinuationPayload = ReportLength - ContinuationHeader; // 4090

    /// <summary>The packet sequence lives in the status byte's low nibble, so an image spans at most 15 packets.</summary>
    public const int MaxPacketsPerImage = 15;

    /// <summary>Largest image that fits: the first packet's payload plus 14 continuations.</summary>
    public const int MaxImageBytes = (MaxPacketsPerImage - 1) * ContinuationPayload + FirstPayload; // 61335

    /// <summary>Control ids of the page navigation keys.</summary>
    public const ushort CidPageLeft = 417;

    public const ushort CidPageRight = 418;

    public static class Feature
    {
        public const ushort Root = 0x0000;
        public const ushort KeepAlive = 0x0008;
        public const ushort ReprogControlsV4 = 0x1B04;
        public const ushort Brightness = 0x8040;
    }

    /// <summary>Splits a key image into the SetImage packets for that key's rectangle.</summary>
    public static IReadOnlyList<byte[]> Encode(byte[] jpeg, int key, bool hold = false)
    {
        ArgumentNullException.ThrowIfNull(jpeg);
        // Keys 0..8 only, matching the nine control ids 1..9 that Keys reports.
        if (key is < 0 or > 8)
        {
            throw new ArgumentOutOfRangeException(nameof(key));
        }

        // An empty image passes and is framed as one packet with size 0.
        if (jpeg.Length > MaxImageBytes)
        {
            // Longer images need packets past the 15 the sequence field allows.
            throw new ArgumentOutOfRangeException(nameof(jpeg));
        }

        return VLPFraming.Packets(jpeg, KeypadGeometry.KeyRect(key), hold);
    }

    /// <summary>Writes a 16-bit value big-endian at the given offset.</summary>
    public static void BigEndian(byte[] b, int at, int value)
    {
        // Only the low 16 bits are written. Callers that can pass larger values clamp them first,
        // as Packets does.
        b[at] = (byte)(value >> 8);
        b[at + 1] = (byte)value;
    }

    /// <summary>Builds an HID++ short request.</summary>
    public static byte[] Hidpp(byte feature, byte function, params byte[] parameters)
    {
        return HIDPPFrame.Request(feature, function, parameters);
    }

    /// <summary>
    /// Parses a key snapshot report into the zero-based keys currently held, or null if the
    /// report is not a key snapshot. Control ids 1..9 map to keys 0..8; the list ends at 00.
    /// </summary>
    public static HashSet<int>? Keys(ReadOnlySpan<byte> b)
    {
        // Byte 4 is never inspected. Bytes 0..3 and byte 5 must match the snapshot form exactly,
        // or the report is not treated as a snapshot.
        if (b.Length < 6
            || b[0] != Wire.ReportVLPShort || b[1] != Wire.DeviceIndex || b[2] != Wire.VlpDisplayIndex
            || b[3] != 0x00 || b[5] != 0x01)
        {
            return null;
        }

        var pressed = new HashSet<int>();
        // Reads until a 00 byte or the end of the span, whichever comes first, so a report with no
        // 00 is read to its end.
        for (var i = 6; i < b.Length && b[i] != 0x00; i++)
        {
            var cid = b[i];
            // Ids outside 1..9 are skipped and do not stop the scan. The set absorbs a repeated
            // id.
            if (cid is >= 1 and <= 9)
            {
                pressed.Add(b[i] - 1);
            }
        }

        return pressed;
    }

    /// <summary>Keep-alive timeout parameter: 3000, big-endian.</summary>
    public static readonly byte[] KeepAliveTimeoutParam = { 0x0B, 0xB8 };
}
