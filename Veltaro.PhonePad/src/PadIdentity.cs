/*
 * Creates or restores a self-signed RSA certificate with its private key through an
 * IPadIdentityStore, and signs data with that key. When the store has nothing, the constructor
 * makes a new certificate, packs certificate and key into one length-prefixed blob and saves it. A
 * new blob and a stored one are then rebuilt by the same Deserialize call, so both paths end the
 * same way. Fingerprint and CertificateDer both come from the DER export of the rebuilt
 * certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Veltaro.PhonePad;

public sealed class PadIdentity
{
    public X509Certificate2 Certificate { get; }

    public string Fingerprint { get; }

    public PadIdentity(IPadIdentityStore store)
    {
        var blob = store.Load();
        if (blob == null)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=Veltaro Phone Pad", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity starts five minutes in the past, so a verifier whose clock lags a little
            // does not see it as not yet valid, and lasts 3650 days.
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(3650));
            blob = Serialize(created, rsa);
            store.Save(blob);
        }
        Certificate = Deserialize(blob);
        Fingerprint = FingerprintOf(Certificate.Export(X509ContentType.Cert));
    }

    public byte[] CertificateDer => Certificate.Export(X509ContentType.Cert);

    /// <summary>Signs data with SHA-256 and PKCS#1 v1.5 padding.</summary>
    public byte[] SignSha256Pkcs1(byte[] data)
    {
        // The key is fetched on each call and disposed afterwards; a certificate without an RSA
        // private key raises a persistence failure.
        using var rsa = Certificate.GetRSAPrivateKey() ?? throw new PadException(PadFailureKind.Persistence, "identity missing RSA private key");
        return rsa.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    }

    /// <summary>
    /// Lowercase hex of the SHA-256 of the DER bytes, always 64 characters.
    /// </summary>
    public static string FingerprintOf(byte[] certificateDer) => Convert.ToHexString(SHA256.HashData(certificateDer)).ToLowerInvariant();

    private static byte[] Serialize(X509Certificate2 certificate, RSA privateKey)
    {
        var der = certificate.Export(X509ContentType.Cert);
        var pkcs8 = privateKey.ExportPkcs8PrivateKey();
        // Layout is a 4-byte big-endian certificate length, the DER, a 4-byte big-endian key
        // length, then the PKCS#8 key; with an 800-byte DER the key length sits at offset 804 and
        // the key starts at 808.
        var blob = new byte[4 + der.Length + 4 + pkcs8.Length];
        WriteU32(blob, 0, der.Length);
        der.CopyTo(blob, 4);
        WriteU32(blob, 4 + der.Length, pkcs8.Length);
        pkcs8.CopyTo(blob, 8 + der.Length);
        return blob;
    }

    private static X509Certificate2 Deserialize(byte[] blob)
    {
        // Any malformed blob (too short, bad lengths, unreadable key or certificate) surfaces as
        // the same persistence PadException.
        try
        {
            if (blob.Length < 8) throw new PadException(PadFailureKind.Persistence, "identity blob");
            var certLength = ReadU32(blob, 0);
            var der = blob.AsSpan(4, certLength).ToArray();
            var keyLength = ReadU32(blob, 4 + certLength);
            using var rsa = RSA.Create();
            rsa.ImportPkcs8PrivateKey(blob.AsSpan(8 + certLength, keyLength), out _);
            return new X509Certificate2(der).CopyWithPrivateKey(rsa);
        }
        catch (Exception error) when (error is CryptographicException or ArgumentOutOfRangeException or IndexOutOfRangeException or FormatException or PadException)
        {
            throw new PadException(PadFailureKind.Persistence, "identity blob");
        }
    }

    private static void WriteU32(byte[] buffer, int offset, int value)
    {
        buffer[offset] = (byte)(value >> 24);
        buffer[offset + 1] = (byte)(value >> 16);
        buffer[offset + 2] = (byte)(value >> 8);
        buffer[offset + 3] = (byte)value;
    }

    /// <summary>
    /// Big-endian, matching WriteU32: bytes 00 00 03 20 read back as 800.
    /// </summary>
    private static int ReadU32(byte[] buffer, int offset) => (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];
}
