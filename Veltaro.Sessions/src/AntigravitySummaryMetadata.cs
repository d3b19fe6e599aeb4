/*
 * Decides whether a stored conversation summary is waiting for the user by walking its blob as
 * protobuf wire format. It returns true once a non-empty length-delimited field 8 is seen, and
 * null for any malformed or oversized input, so callers can tell unknown from not waiting.
 */
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace Veltaro.Sessions;

public static class AntigravitySummaryMetadata
{
    public static bool? Waiting(SqliteReadOnly db, long rowID)
    {
        bool? waiting = null;
        // A false return from WithBlob discards whatever the callback set and yields null.
        return db.WithBlob("conversation_summaries", "raw_summary", rowID, blob =>
            waiting = Waiting(blob.Length, blob.ReadByte)) ? waiting : null;
    }

    public static bool? Waiting(int byteCount, Func<int, byte?> readByte)
    {
        if (byteCount <= 0 || byteCount > 1_048_576) return null;
        var offset = 0;
        ulong? Varint()
        {
            ulong value = 0;
            for (var shift = 0; shift <= 63; shift += 7)
            {
                byte? byteValue = offset < byteCount ? readByte(offset) : null;
                if (byteValue is not { } b) return null;
                offset++;
                // The tenth byte may only supply bit 63, since larger values would overflow a
                // ulong.
                if (shift == 63 && b > 1) return null;
                value |= (ulong)(b & 0x7f) << shift;
                if ((b & 0x80) == 0) return value;
            }
            return null;
        }
        var fields = 0;
        var waiting = false;
        while (offset < byteCount)
        {
            if (++fields > 4096) return null;
            if (Varint() is not { } key || key >> 3 == 0) return null;
            var field = key >> 3;
            switch (key & 7)
            {
                case 0 when Varint() is not null: break;
                case 1: offset += 8; break;
                // Example: bytes 0x42 0x01 0x00 give key 66, field 8, type 2, length 1, so waiting
                // becomes true and offset reaches 3.
                case 2 when Varint() is { } length && length <= (ulong)(byteCount - offset):
                    if (field == 8 && length > 0) waiting = true;
                    offset += (int)length;
                    break;
                case 5: offset += 4; break;
                default: return null;
            }
            if (offset > byteCount) return null;
        }
        return waiting;
    }
}
