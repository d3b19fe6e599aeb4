namespace Veltaro.PhonePad.Relay;

using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

/// <summary>
/// A long-lived Ed25519 keypair used to sign relay wire messages and protocol transcripts,
/// backed by BouncyCastle's `Ed25519Signer`. Separate from the X25519 `RelayStaticKeyPair`.
/// </summary>
public sealed class RelaySigningKeyPair
{
    private readonly Ed25519PrivateKeyParameters privateKey;
    private readonly byte[] publicKeyRaw;

    /// <summary>Generates a fresh random keypair.</summary>
    public RelaySigningKeyPair()
    {
        privateKey = new Ed25519PrivateKeyParameters(new SecureRandom());
        publicKeyRaw = privateKey.GeneratePublicKey().GetEncoded();
    }

    /// <summary>Reconstructs a keypair from a 32-byte raw representation (the private seed).</summary>
    /// <exception cref="RelayCoreException">
    /// <c>RelayCoreErrorKind.InvalidKeyLength</c> if the representation is not 32 bytes; rethrows
    /// <c>InvalidKeyLength</c> if the bytes are not a valid Ed25519 seed.
    /// </exception>
    public RelaySigningKeyPair(byte[] rawRepresentation)
    {
        if (rawRepresentation.Length != RelayConstants.KeyBytes)
            throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength, null);
        try
        {
            privateKey = new Ed25519PrivateKeyParameters(rawRepresentation, 0);
            publicKeyRaw = privateKey.GeneratePublicKey().GetEncoded();
        }
        catch (Exception)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength, null);
        }
    }

    public byte[] PublicKeyRaw => publicKeyRaw.ToArray();

    /// <summary>The 32-byte Ed25519 seed (private key).</summary>
    public byte[] RawRepresentation => privateKey.GetEncoded();

    /// <summary>Signs <paramref name="message"/>, returning the 64-byte Ed25519 signature.</summary>
    public byte[] Sign(byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, privateKey);
        signer.BlockUpdate(message, 0, message.Length);
        return signer.GenerateSignature();
    }

    /// <summary>Verifies <paramref name="signature"/> over <paramref name="message"/> against THIS key's own public key.</summary>
    public bool Verify(byte[] signature, byte[] message) => Verify(signature, message, publicKeyRaw);

    /// <summary>Signs an `offer` transcript.</summary>
    public byte[] SignOffer(byte[] offerId, byte[] macNonce, byte[] mxPub, byte[] pxPub)
    {
        var msg = RelayCoding.OfferTranscript(offerId, macNonce, mxPub, pxPub);
        return Sign(msg);
    }

    /// <summary>Signs a `claim` transcript.</summary>
    public byte[] SignClaim(byte[] routeId, byte[] claimNonce)
    {
        var msg = RelayCoding.ClaimTranscript(routeId, claimNonce);
        return Sign(msg);
    }

    /// <summary>Signs an HTTP request transcript.</summary>
    public byte[] SignHttpRequest(string method, string path, byte[] body, string ts, string nonce)
    {
        var msg = RelayCoding.HttpRequestMessage(method, path, body, ts, nonce);
        return Sign(msg);
    }

    // MARK: verification helpers (static; usable without knowing the private key)

    /// <summary>Verifies a raw Ed25519 signature over an arbitrary message with a 32-byte public key.</summary>
    public static bool Verify(byte[] signature, byte[] message, byte[] publicKeyRaw)
    {
        // A wrong signature or key length returns false instead of throwing, so callers only ever
        // need to test the bool.
        if (signature.Length != RelayConstants.SignatureBytes || publicKeyRaw.Length != RelayConstants.KeyBytes) return false;
        try
        {
            var pub = new Ed25519PublicKeyParameters(publicKeyRaw, 0);
            var verifier = new Ed25519Signer();
            verifier.Init(false, pub);
            verifier.BlockUpdate(message, 0, message.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception)
        {
            // Any library failure, such as a bad public key encoding, is treated as failed
            // verification.
            return false;
        }
    }

    /// <summary>Verifies an Ed25519 signature over the offer transcript. Returns `false` for a malformed transcript.</summary>
    public static bool VerifyOffer(byte[] signature, byte[] offerId, byte[] macNonce, byte[] mxPub, byte[] pxPub, byte[] phoneEdPubRaw)
    {
        try
        {
            var msg = RelayCoding.OfferTranscript(offerId, macNonce, mxPub, pxPub);
            return Verify(signature, msg, phoneEdPubRaw);
        }
        catch (RelayCoreException)
        {
            // A transcript that cannot be built counts as not verified. Only RelayCoreException is
            // caught, so other exceptions still pass through.
            return false;
        }
    }

    /// <summary>Verifies an Ed25519 signature over the claim transcript. Returns `false` for a malformed transcript.</summary>
    public static bool VerifyClaim(byte[] signature, byte[] routeId, byte[] claimNonce, byte[] phoneEdPubRaw)
    {
        try
        {
            var msg = RelayCoding.ClaimTranscript(routeId, claimNonce);
            return Verify(signature, msg, phoneEdPubRaw);
        }
        catch (RelayCoreException)
        {
            return false;
        }
    }

    /// <summary>Verifies an Ed25519 signature over an HTTP request transcript.</summary>
    public static bool VerifyHttpRequest(byte[] signature, string method, string path, byte[] body, string ts, string nonce, byte[] publicKeyRaw)
    {
        // Unlike the offer and claim checks, a transcript error here is not caught and passes to
        // the caller.
        var msg = RelayCoding.HttpRequestMessage(method, path, body, ts, nonce);
        return Verify(signature, msg, publicKeyRaw);
    }

    /// <summary>Never renders key material.</summary>
    public override string ToString() => "RelaySigningKeyPair(<redacted>)";
}
