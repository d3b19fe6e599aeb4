using System;
using System.Collections.Generic;
using Veltaro.Sessions;

namespace Veltaro.Device;

/// <summary>
/// Frames a JPEG into VLP SetImage reports: every report is exactly 4095 bytes and starts
/// with the long report id and the 0xFF device index; a status byte (low nibble = packet
/// sequence from 1, 0x80 = first, 0x40 = last) sits at the same offset in every packet;
/// the first packet also carries the key rectangle and the image size.
/// </summary>
public static class VLPFraming
{
    /// <summary>Low nibble is the sequence; 0x20 is always set, 0x80 marks the first packet and 0x40 the last.</summary>
    public static byte StatusByte(int seq, bool first, bool last)
    {
        // Example: seq 1 on a first, non-last packet gives 0x01|0x20|0x80 = 0xA1, and a
        // single-packet image gives 0xE1. Seq 16 would wrap to 0.
        return (byte)((seq & 0x0F) | 0x20 | (first ? 0x80 : 0) | (last ? 0x40 : 0));
    }

    public static int PacketCount(int byteCount)
    {
        // Zero bytes also takes one packet, because the first packet carries the header.
        if (byteCount <= Wire.FirstPayload)
        {
            return 1;
        }

        var rest = byteCount - Wire.FirstPayload;
        // Ceiling division. Example: 10,000 bytes leaves 5,925 after the first packet, which needs
        // 2 continuations, so 3 packets.
        return 1 + (rest + Wire.ContinuationPayload - 1) / Wire.ContinuationPayload;
    }

    public static List<byte[]> Packets(byte[] jpeg, Rect rect, bool deferUpdate)
    {
        // Clamped so each value fits the 16-bit big-endian fields written below.
        var x = Math.Clamp(rect.X, 0, 0xFFFF);
        var y = Math.Clamp(rect.Y, 0, 0xFFFF);
        var w = Math.Clamp(rect.Width, 0, 0xFFFF);
        var h = Math.Clamp(rect.Height, 0, 0xFFFF);
        var total = jpeg.Length;
        var packets = new List<byte[]>(PacketCount(total));

        var sent = 0;
        var seq = 1;
        // A do-while makes an empty JPEG still produce one first packet, with size 0.
        do
        {
            var first = sent == 0;
            var header = first ? Wire.FirstHeader : Wire.ContinuationHeader;
            var chunk = Math.Min(total - sent, Wire.ReportLength - header);
            // Also true on the first packet when the whole image fits, so that packet carries both
            // 0x80 and 0x40.
            var last = sent + chunk >= total;

            var b = new byte[Wire.ReportLength]; // zeros: reserved / unused cells
            b[0] = Wire.ReportVLPLong;
            b[1] = Wire.DeviceIndex;
            b[2] = Wire.VlpDisplayIndex;
            b[3] = Wire.SetImageFunction;
            // (packet & 0x0F) | 0x20, then 0x80 for the first and 0x40 for the last.
            b[4] = StatusByte(seq, first, last);

            if (first)
            {
                // Image header: 01, defer flag, 01, 00, RECT {x,y,w,h} as big-endian ushorts, 24-bit size.
                b[5] = 1;                             // fixed 01
                b[6] = deferUpdate ? (byte)1 : (byte)0;
                b[7] = 1;
                b[8] = 0;
                Wire.BigEndian(b, 9, x);
                Wire.BigEndian(b, 11, y);
                Wire.BigEndian(b, 13, w);
                Wire.BigEndian(b, 15, h);
                // 24-bit size. Encode caps images at 61,335 bytes, well below 2^24.
                b[17] = (byte)(total >> 16);
                b[18] = (byte)(total >> 8);
                b[19] = (byte)total;
            }

            if (chunk > 0)
            {
                Array.Copy(jpeg, sent, b, header, chunk);
            }

            packets.Add(b);
            sent += chunk;
            seq++;
        }
        while (sent < total);

        return packets;
    }
}
