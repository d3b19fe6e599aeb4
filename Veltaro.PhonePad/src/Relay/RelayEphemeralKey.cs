namespace Veltaro.PhonePad.Relay;

using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

/// <summary>
/// A single-use X25519 private key with explicit erasure. Distinct from `RelayStaticKeyPair`;
/// an ephemeral key is generated per message and must be erased as soon as its shared secret
/// is derived.
///
/// `PublicKeyRaw` stays readable after `Erase` so a message that used the ephemeral
/// can still reference its own public key.
/// </summary>
public sealed class RelayEphemeralKey : IDisposable
{
    /// <summary>
    /// The scalar is kept as raw bytes and not as library parameters, so it can be zeroed in place.
    /// </summary>
    private byte[]? rawScalar; // null once erased
    private readonly byte[] publicKeyRaw;

    private readonly object gate = new();

    /// <summary>32-byte X25519 public key. Always readable, even after <see cref="Erase"/>.</summary>
    public byte[] PublicKeyRaw => publicKeyRaw.ToArray();

    /// <summary>Generates a fresh random ephemeral key.</summary>
    public RelayEphemeralKey()
    {
        var priv = new X25519PrivateKeyParameters(new SecureRandom());
        publicKeyRaw = priv.GeneratePublicKey().GetEncoded();
        rawScalar = priv.GetEncoded();
    }

    /// <summary>
    /// Reconstructs an ephemeral key from its 32-byte raw private scalar.
    /// </summary>
    /// <exception cref="RelayCoreException">`InvalidKeyLength` if <paramref name="rawRepresentation"/> is not exactly 32 bytes.</exception>
    public RelayEphemeralKey(byte[] rawRepresentation)
    {
        if (rawRepresentation.Length != RelayConstants.KeyBytes)
            throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength, null);
        X25519PrivateKeyParameters priv;
        try
        {
            // The parameters are built only to check the bytes and derive the public key; the
            // scalar is then stored as a private copy, so the caller's array is never zeroed.
            priv = new X25519PrivateKeyParameters(rawRepresentation, 0);
        }
        catch (Exception)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength, null);
        }
        publicKeyRaw = priv.GeneratePublicKey().GetEncoded();
        rawScalar = rawRepresentation.ToArray();
    }

    /// <summary>Stops key material from lingering on the managed heap.</summary>
    ~RelayEphemeralKey() => Erase();

    /// <summary>True once <see cref="Erase"/> has been called.</summary>
    public bool IsErased { get { lock (gate) return rawScalar is null; } }

    /// <summary>
    /// Securely zeroes the raw private scalar. Further `SharedSecret` calls throw
    /// `EphemeralKeyErased`. Idempotent.
    /// </summary>
    public void Erase()
    {
        lock (gate)
        {
            if (rawScalar is null) return;
            // The bytes are zeroed before the reference is dropped, so the scalar does not sit in
            // the heap until garbage collection.
            CryptographicOperations.ZeroMemory(rawScalar);
            rawScalar = null;
        }
    }

    public void Dispose()
    {
        Erase();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Derives the 32-byte X25519 shared secret with the peer's public key.
    /// </summary>
    /// <exception cref="RelayCoreException">`EphemeralKeyErased` if <see cref="Erase"/> has been called already.</exception>
    public byte[] SharedSecret(byte[] peerPublicKeyRaw)
    {
        byte[] scalar;
        lock (gate)
        {
            if (rawScalar is null) throw new RelayCoreException(RelayCoreErrorKind.EphemeralKeyErased, null);
            // A copy is taken under the lock, so a concurrent Erase cannot zero the scalar in the
            // middle of an agreement. The copy is zeroed in the finally.
            scalar = rawScalar.ToArray();
        }
        try
        {
            return RelayKeySchedule.X25519(scalar, peerPublicKeyRaw);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(scalar);
        }
    }

    /// <summary>Never renders key material.</summary>
    public override string ToString() => "RelayEphemeralKey(<redacted>)";
}
