/*
 * Derives three independent 32-byte values from the sync code with HKDF-SHA256 under different
 * info labels: a public Id, a bearer Auth string and a private AES key. Encrypt and Decrypt use
 * AES-GCM with the layout 12-byte nonce, ciphertext, 16-byte tag, and both cap the sealed size at
 * 32768 bytes.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.Host;

public sealed class SyncCipher
{
    private readonly byte[] key;
    public string Id { get; }
    public string Auth { get; }

    public SyncCipher(SyncCode code)
    {
        // Only the first 16 derived bytes are used, giving 32 lowercase hex characters.
        Id = Convert.ToHexString(Derive("veltaro-sync-id").AsSpan(0, 16).ToArray()).ToLowerInvariant();
        // Base64url without padding: 32 bytes give 44 characters ending in one '=', trimmed to 43.
        Auth = Convert.ToBase64String(Derive("auth"))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        key = Derive("enc");

        byte[] Derive(string domain) => HKDF.DeriveKey(HashAlgorithmName.SHA256, code.Bytes,
            32, Array.Empty<byte>(), Encoding.UTF8.GetBytes(domain));
    }

    public byte[] Encrypt(byte[] data)
    {
        var output = new byte[data.Length + 12 + 16];
        // A fresh random nonce on each call; for example 100 plaintext bytes yield 128 output
        // bytes.
        RandomNumberGenerator.Fill(output.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(output.AsSpan(0, 12), data, output.AsSpan(12, data.Length), output.AsSpan(12 + data.Length, 16));
        if (output.Length > 32768)
            throw new SyncException("the settings are too large to sync", SyncError.TooLarge);
        return output;
    }

    public byte[] Decrypt(byte[] data)
    {
        // Anything shorter than nonce plus tag or longer than the cap is rejected with the
        // TooLarge error.
        if (data.Length is < 12 + 16 or > 32768)
            throw new SyncException("the settings are too large to sync", SyncError.TooLarge);
        var plaintext = new byte[data.Length - 12 - 16];
        using var gcm = new AesGcm(key, 16);
        // A failed tag check becomes InvalidResponse, so tampered or wrongly keyed data never
        // comes back as plaintext.
        try { gcm.Decrypt(data.AsSpan(0, 12), data.AsSpan(12, plaintext.Length), data.AsSpan(12 + plaintext.Length, 16), plaintext); }
        catch (CryptographicException) { throw SyncException.InvalidResponse(); }
        return plaintext;
    }
}
