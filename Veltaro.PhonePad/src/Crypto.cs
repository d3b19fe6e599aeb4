using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace Veltaro.PhonePad;

/// <summary>OS randomness (<c>/dev/urandom</c> equivalent).</summary>
public static class PadCrypto
{
    public static byte[] Random(int count)
    {
        // A negative count throws before any randomness is drawn; zero returns an empty array.
        var bytes = new byte[count];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return bytes;
    }
}

/// <summary>HKDF-SHA256 (RFC 5869) over .NET's system HMAC — zero dependencies.</summary>
public static class Hkdf
{
    private const int HashLen = 32;
    private const int MaxOutputBytes = 255 * HashLen; // 8160 (RFC 5869 §2.3)

    /// <summary>
    /// HKDF-SHA256 (RFC 5869). A zero-length salt is replaced with 32 zero bytes per
    /// RFC 5869 §2.2.
    /// </summary>
    public static byte[] DeriveKey(byte[] ikm, byte[] salt, byte[] info, int outputByteCount)
    {
        // RFC 5869 §2.3: L ≤ 255*HashLen for HKDF-SHA256. Beyond that the output counter
        // (1 byte) wraps and the key stops being independent — reject rather than emit it.
        if (outputByteCount > MaxOutputBytes)
        {
            throw new ArgumentOutOfRangeException(
                nameof(outputByteCount), outputByteCount,
                "HKDF-SHA256 outputs at most 255*32 = 8160 bytes (RFC 5869 2.3)");
        }

        // Extract
        using var extractor = new HMACSHA256(salt.Length == 0 ? new byte[HashLen] : salt);
        var prk = extractor.ComputeHash(ikm);

        // Expand
        var okm = new List<byte>(outputByteCount + HashLen);
        // T(0) is empty, so the first block is HMAC(PRK, info || 0x01).
        var t = Array.Empty<byte>();
        // The size cap above limits the loop to 255 rounds, so every block gets a counter from 1
        // to 255.
        byte counter = 1;
        // A count of zero skips the loop and returns an empty key.
        while (okm.Count < outputByteCount)
        {
            using var expander = new HMACSHA256(prk);
            t = expander.ComputeHash(t.Concat(info).Append(counter).ToArray());
            okm.AddRange(t);
            counter++;
        }
        // Whole 32-byte blocks are trimmed to size, e.g. 42 bytes takes two blocks (64 bytes) and
        // keeps the first 42.
        return okm.Take(outputByteCount).ToArray();
    }
}
