/*
 * Defines the wire framing: a 4-byte big-endian length that counts the type byte plus payload,
 * then the type byte, then the payload. PadRecord builds and encodes records. PadDecoder
 * reassembles them from arbitrary chunks, enforcing per-type size limits and requiring non-frame
 * payloads to be JSON objects. PadFrames lays out a fixed 25-byte header before JPEG data, and
 * PadTileKinds maps tile kinds to wire names.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Veltaro.PhonePad;

public static class PadTypes
{
    public static bool IsKnown(byte raw) =>
        Enum.IsDefined(typeof(PadType), raw);

    /// <summary>
    /// Casts without checking, so the decoder calls IsKnown first.
    /// </summary>
    public static PadType FromRaw(byte raw) => (PadType)raw;
}

public sealed class PadRecord
{
    public PadType Type { get; }
    public byte[] Payload { get; }

    public PadRecord(PadType type, byte[] payload)
    {
        Type = type;
        Payload = payload;
    }

    public static PadRecord Json(PadType type, JObj obj)
    {
        var payload = PadJson.Write(obj, true);
        // These limits match the decoder's: 262144 bytes for State, 16384 for every other JSON
        // type.
        var limit = type == PadType.State ? 262144 : 16384;
        if (payload.Length > limit) throw new PadException(PadFailureKind.ProtocolViolation);
        return new PadRecord(type, payload);
    }

    public JObj Object()
    {
        try
        {
            // Valid JSON that is not an object also yields null through the cast.
            return PadJson.Parse(Payload) as JObj;
        }
        catch (JsonFormatException)
        {
            return null;
        }
    }

    public byte[] Encoded()
    {
        var bytes = new byte[Payload.Length + 5];
        // Length counts the type byte, so a 10-byte payload writes 11 and the record is 15 bytes.
        BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(0, 4), (uint)(Payload.Length + 1));
        bytes[4] = (byte)Type;
        Payload.AsSpan().CopyTo(bytes.AsSpan(5));
        return bytes;
    }
}

public sealed class PadDecoder
{
    private readonly List<byte> buffer = new();

    public List<PadRecord> Receive(byte[] data)
    {
        // 524292 is the largest allowed record, 524288, plus its 4-byte length.
        if (data.Length > 524292)
            throw new PadException(PadFailureKind.ProtocolViolation);
        buffer.AddRange(data);
        var result = new List<PadRecord>();
        var offset = 0;
        while (buffer.Count - offset >= 4)
        {
            var count =
                ((uint)buffer[offset] << 24) |
                ((uint)buffer[offset + 1] << 16) |
                ((uint)buffer[offset + 2] << 8) |
                buffer[offset + 3];
            // A zero length would leave no room for the type byte.
            if (count < 1 || count > 524288)
                throw new PadException(PadFailureKind.ProtocolViolation);
            // Checks the type's limit as soon as the type byte arrives, so an oversized record is
            // refused before its body is buffered.
            if (buffer.Count - offset >= 5)
            {
                var rawType = buffer[offset + 4];
                var maxSize = rawType switch
                {
                    (byte)PadType.Frame => 524288,
                    (byte)PadType.State => 262145,
                    _ => 16385
                };
                if (count > maxSize) throw new PadException(PadFailureKind.ProtocolViolation);
            }
            // Incomplete record: leave it buffered for the next call.
            if (buffer.Count - offset < (int)(count + 4)) break;
            var raw = buffer[offset + 4];
            if (!PadTypes.IsKnown(raw)) throw new PadException(PadFailureKind.ProtocolViolation);
            var type = PadTypes.FromRaw(raw);
            var payloadLength = (int)count - 1;
            var payload = new byte[payloadLength];
            buffer.CopyTo(offset + 5, payload, 0, payloadLength);
            // Frame payloads are binary; every other type must parse as a JSON object.
            if (type != PadType.Frame)
            {
                var maxPayload = type == PadType.State ? 262144 : 16384;
                if (payloadLength > maxPayload) throw new PadException(PadFailureKind.ProtocolViolation);
                if (PadJson.ParseOrNothing(payload) is not JObj)
                    throw new PadException(PadFailureKind.ProtocolViolation);
            }
            result.Add(new PadRecord(type, payload));
            offset += (int)count + 4;
        }
        // Consumed bytes are removed once per call rather than once per record.
        if (offset > 0) buffer.RemoveRange(0, offset);
        if (buffer.Count > 524292)
            throw new PadException(PadFailureKind.ProtocolViolation);
        return result;
    }
}

public static class PadFrames
{
    public static byte[] EncodePayload(
        int key,
        ulong sequence,
        uint epoch,
        ulong hostTimeUs,
        int width,
        int height,
        byte[] jpeg)
    {
        // Layout: key byte at 0, sequence at 1, epoch at 9, host time at 13, width at 21 and
        // height at 23 (16 bits each after the casts), then the JPEG from 25.
        var payload = new byte[25 + jpeg.Length];
        payload[0] = (byte)key;
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(1, 8), sequence);
        BinaryPrimitives.WriteUInt32BigEndian(payload.AsSpan(9, 4), epoch);
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(13, 8), hostTimeUs);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(21, 2), (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(payload.AsSpan(23, 2), (ushort)height);
        jpeg.AsSpan().CopyTo(payload.AsSpan(25));
        return payload;
    }

    public static bool TryDecodePayload(
        byte[] payload,
        out int key,
        out ulong sequence,
        out uint epoch,
        out ulong hostTimeUs,
        out int width,
        out int height,
        out byte[] jpeg)
    {
        key = 0;
        sequence = 0;
        epoch = 0;
        hostTimeUs = 0;
        width = 0;
        height = 0;
        jpeg = Array.Empty<byte>();
        // Shorter than the header: returns false with every output zeroed.
        if (payload.Length < 25) return false;
        key = payload[0];
        sequence = BinaryPrimitives.ReadUInt64BigEndian(payload.AsSpan(1, 8));
        epoch = BinaryPrimitives.ReadUInt32BigEndian(payload.AsSpan(9, 4));
        hostTimeUs = BinaryPrimitives.ReadUInt64BigEndian(payload.AsSpan(13, 8));
        width = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(21, 2));
        height = BinaryPrimitives.ReadUInt16BigEndian(payload.AsSpan(23, 2));
        jpeg = payload.AsSpan(25).ToArray();
        return true;
    }
}

public static class PadTileKinds
{
    /// <summary>
    /// Unknown kinds fall back to "rect2x4", while FromName returns null for any name other than
    /// the two listed.
    /// </summary>
    public static string RawName(PadTileKind kind) => kind switch
    {
        PadTileKind.Pad3x3 => "pad3x3",
        PadTileKind.Rect2x4 => "rect2x4",
        _ => "rect2x4"
    };

    public static PadTileKind? FromName(string name) => name switch
    {
        "pad3x3" => PadTileKind.Pad3x3,
        "rect2x4" => PadTileKind.Rect2x4,
        _ => null
    };
}
