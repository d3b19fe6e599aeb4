/*
 * Derives relay session keys. It provides a raw X25519 agreement with length and all-zero checks,
 * an HKDF-SHA256 helper, and DeriveKeys. DeriveKeys hashes a direction-specific transcript of
 * route, ids and public keys into a salt, then chains two HKDF steps. The shared secrets come from
 * the X25519 methods, but DeriveKeys re-checks their lengths and rejects all-zero values itself.
 * Every bad input surfaces as a RelayCoreException whose kind names the failure.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Agreement;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace Veltaro.PhonePad.Relay;

public static class RelayKeySchedule
{
    public static byte[] X25519(byte[] privateKeyRaw, byte[] publicKeyRaw)
    {
        // Both lengths are checked before BouncyCastle sees the bytes, so a wrong-size key fails
        // as InvalidKeyLength rather than as a library exception.
        if (privateKeyRaw.Length != 32 || publicKeyRaw.Length != 32)
            throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength);
        X25519PrivateKeyParameters sk;
        try { sk = new X25519PrivateKeyParameters(privateKeyRaw, 0); } // clamp внутри BC
        catch (Exception) { throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength); }
        return X25519(sk, publicKeyRaw);
    }

    internal static byte[] X25519(X25519PrivateKeyParameters privateKey, byte[] publicKeyRaw)
    {
        if (publicKeyRaw.Length != 32) throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength);
        X25519PublicKeyParameters pk;
        // Маленький порядок обнаруживается проверкой на all-zero agreement.
        try { pk = new X25519PublicKeyParameters(publicKeyRaw, 0); }
        catch (Exception) { throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength); }
        var agreement = new X25519Agreement();
        agreement.Init(privateKey);
        var shared = new byte[32];
        // Argument or state errors raised during the agreement are reported as LowOrderPoint, the
        // same kind the all-zero check below uses.
        try { agreement.CalculateAgreement(pk, shared, 0); }
        catch (Exception e) when (e is InvalidOperationException or ArgumentException)
        { throw new RelayCoreException(RelayCoreErrorKind.LowOrderPoint); }
        if (shared.All(b => b == 0)) throw new RelayCoreException(RelayCoreErrorKind.LowOrderPoint);
        return shared;
    }

    public static byte[] HkdfSha256(byte[] ikm, byte[] salt, byte[] info, int length = 32)
    {
        var gen = new HkdfBytesGenerator(new Sha256Digest());
        gen.Init(new HkdfParameters(ikm, salt, info));
        var outBytes = new byte[length];
        gen.GenerateBytes(outBytes, 0, length);
        return outBytes;
    }

    public static RelayDerivedKeys DeriveKeys(
        RelayDirection direction, byte[] route, byte[] eid, byte[] ca,
        byte[] mxPub, byte[] pxPub, byte[] staticZ, byte[] ephemeralZ,
        byte[] epPub, byte[]? pePub)
    {
        // ca is 8 bytes, route and eid are 16, and every key or shared secret is 32. pePub is
        // checked separately for each direction below.
        if (route.Length != 16 || eid.Length != 16 || ca.Length != 8 ||
            mxPub.Length != 32 || pxPub.Length != 32 || epPub.Length != 32 ||
            staticZ.Length != 32 || ephemeralZ.Length != 32)
            throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "deriveKeys");
        if (staticZ.All(b => b == 0) || ephemeralZ.All(b => b == 0))
            throw new RelayCoreException(RelayCoreErrorKind.LowOrderPoint);

        // The transcript is written in fixed order: domain, one direction byte, route, eid, ca,
        // mxPub, pxPub, then the ephemeral keys. 160 is only the starting capacity.
        using var ms = new MemoryStream(160);
        ms.Write(RelayConstants.SaltDomain);
        ms.WriteByte((byte)direction);
        ms.Write(route);
        ms.Write(eid);
        ms.Write(ca);
        ms.Write(mxPub);
        ms.Write(pxPub);
        // Only the answer direction carries a peer ephemeral, written before our own, so it hashes
        // 64 bytes of ephemerals. The other two directions hash epPub alone and reject a supplied
        // pePub.
        switch (direction)
        {
            case RelayDirection.MacToPhone:
                if (pePub != null) throw new RelayCoreException(RelayCoreErrorKind.UnexpectedPeerEphemeral);
                ms.Write(epPub);
                break;
            case RelayDirection.PhoneToMacAnswer:
                if (pePub == null || pePub.Length != 32) throw new RelayCoreException(RelayCoreErrorKind.MissingPeerEphemeral);
                ms.Write(pePub);
                ms.Write(epPub);
                break;
            case RelayDirection.PhoneToMacInitiated:
                if (pePub != null) throw new RelayCoreException(RelayCoreErrorKind.UnexpectedPeerEphemeral);
                ms.Write(epPub);
                break;
            default:
                throw new RelayCoreException(RelayCoreErrorKind.InvalidDirection);
        }

        // Hashing the whole transcript binds both derived keys to this direction, route and key
        // set, so changing any byte changes the salt.
        var salt = SHA256.HashData(ms.ToArray());
        var authKey = HkdfSha256(staticZ, salt, RelayConstants.AuthInfo);
        // The message-key input is ephemeralZ followed by authKey, 32 + 32 = 64 bytes, so it
        // depends on both the ephemeral and the static agreement.
        var ikm2 = new byte[ephemeralZ.Length + authKey.Length];
        Buffer.BlockCopy(ephemeralZ, 0, ikm2, 0, ephemeralZ.Length);
        Buffer.BlockCopy(authKey, 0, ikm2, ephemeralZ.Length, authKey.Length);
        byte[] messageKey;
        try
        {
            messageKey = HkdfSha256(ikm2, salt, RelayConstants.MsgInfo);
        }
        finally
        {
            // The concatenated secret is cleared even if HKDF throws. staticZ, ephemeralZ and
            // authKey are handed on in the result instead.
            CryptographicOperations.ZeroMemory(ikm2);
        }
        return new RelayDerivedKeys(staticZ, ephemeralZ, salt, authKey, messageKey);
    }
}
