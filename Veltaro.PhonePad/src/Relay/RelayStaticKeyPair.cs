namespace Veltaro.PhonePad.Relay;

using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

/// <summary>
/// A long-lived X25519 keypair used for static-static key agreement, backed by BouncyCastle's
/// `X25519PrivateKeyParameters`.
/// </summary>
public sealed class RelayStaticKeyPair
{
    private readonly X25519PrivateKeyParameters privateKey;
    private readonly byte[] publicKeyRaw;

    /// <summary>Generates a fresh random keypair.</summary>
    public RelayStaticKeyPair()
    {
        privateKey = new X25519PrivateKeyParameters(new SecureRandom());
        publicKeyRaw = privateKey.GeneratePublicKey().GetEncoded();
    }

    /// <summary>Reconstructs a keypair from a 32-byte raw representation (the private scalar).</summary>
    /// <exception cref="RelayCoreException">
    /// <c>RelayCoreErrorKind.InvalidKeyLength</c> if the representation is not 32 bytes; rethrows
    /// <c>InvalidKeyLength</c> if the bytes are not a valid X25519 scalar.
    /// </exception>
    public RelayStaticKeyPair(byte[] rawRepresentation)
    {
        if (rawRepresentation.Length != RelayConstants.KeyBytes)
            throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength, null);
        try
        {
            // Length is checked before this point, so a parse failure here means the bytes were
            // rejected as a scalar. It is reported as InvalidKeyLength as well.
            privateKey = new X25519PrivateKeyParameters(rawRepresentation, 0);
            publicKeyRaw = privateKey.GeneratePublicKey().GetEncoded();
        }
        catch (Exception)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength, null);
        }
    }

    /// <summary>
    /// A copy is returned each time, so a caller cannot change the stored public key.
    /// </summary>
    public byte[] PublicKeyRaw => publicKeyRaw.ToArray();

    /// <summary>The 32-byte X25519 private scalar.</summary>
    public byte[] RawRepresentation => privateKey.GetEncoded();

    /// <summary>The 32-byte X25519 shared secret with <paramref name="peerPublicKeyRaw"/>.</summary>
    public byte[] SharedSecret(byte[] peerPublicKeyRaw) => RelayKeySchedule.X25519(privateKey, peerPublicKeyRaw);

    /// <summary>Never renders key material.</summary>
    public override string ToString() => "RelayStaticKeyPair(<redacted>)";
}
