/*
 * Runs the Mac side of a phone tunnel. AcceptInit checks a phone's init (ephemeral key, nonce and
 * signature) against the authorizer and an optional pinned key. It replies with its own ephemeral
 * key, nonce, leaf certificate and RSA signature, and derives one ChaCha20-Poly1305 key for each
 * direction through HKDF. After that, EncryptRecord seals outgoing records and DecryptRecord opens
 * incoming ones under strict sequence numbers. The phase moves from AwaitingInit to Established to
 * Closed under a single lock, and a failure while accepting or receiving closes the tunnel and
 * zeroes the keys. The transcript, salt, nonce and AAD builders are public statics, so the exact
 * byte layouts can be rebuilt outside an instance.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Veltaro.PhonePad.Relay;

/// <summary>Mac-side PAD tunnel.</summary>
public sealed class RelayPadTunnel : IDisposable
{
    /// <summary>
    /// The domain byte arrays below spell this identifier out themselves rather than building on
    /// this constant.
    /// </summary>
    public const string ProtocolId = "veltaro-tunnel/1";
    /// <summary>
    /// AcceptInit requires these exact lengths: 32-byte ephemeral key, 32-byte nonce, 64-byte
    /// signature.
    /// </summary>
    public const int EphemeralKeyBytes = 32;
    public const int NonceBytes = 32;
    public const int EdSignatureBytes = 64;
    /// <summary>
    /// A 12-byte nonce and a 16-byte tag, which matches the 128-bit MAC size passed to
    /// AeadParameters.
    /// </summary>
    public const int AeadNonceBytes = 12;
    public const int AeadTagBytes = 16;

    /// <summary>
    /// Each domain names its role and ends in NUL, so a signature over the init transcript cannot
    /// pass as an accept transcript or salt input.
    /// </summary>
    private static readonly byte[] InitDomain =
        Encoding.UTF8.GetBytes("veltaro-tunnel/1\0init\0");
    private static readonly byte[] AcceptDomain =
        Encoding.UTF8.GetBytes("veltaro-tunnel/1\0accept\0");
    private static readonly byte[] KeysDomain =
        Encoding.UTF8.GetBytes("veltaro-tunnel/1\0keys\0");
    /// <summary>
    /// HKDF info labels that split one shared secret and salt into two unrelated directional keys.
    /// </summary>
    private static readonly byte[] M2pInfo = Encoding.UTF8.GetBytes("veltaro-tunnel/1/m2p");
    private static readonly byte[] P2mInfo = Encoding.UTF8.GetBytes("veltaro-tunnel/1/p2m");
    /// <summary>
    /// AAD prefixes tie each frame to its direction, on top of the separate keys.
    /// </summary>
    private static readonly byte[] M2pAadDomain = Encoding.UTF8.GetBytes("veltaro-tunnel/1\0m2p\0");
    private static readonly byte[] P2mAadDomain = Encoding.UTF8.GetBytes("veltaro-tunnel/1\0p2m\0");

    private readonly string tunnelId;
    private readonly string macId;
    /// <summary>
    /// Stored lower-cased so transcripts match whatever casing the caller used.
    /// </summary>
    private readonly string macFp;
    private readonly string phoneId;
    /// <summary>
    /// When set, the approved phone's public key must equal this byte for byte.
    /// </summary>
    private readonly byte[]? expectedPhoneEdPub;
    private readonly byte[] leafCertDer;
    private readonly Func<byte[], byte[]> rsaSigner;
    private readonly IPadAuthorizer authorizer;
    /// <summary>
    /// Decides whether a phone that is not yet approved may be admitted as a candidate; when null,
    /// candidates are always refused.
    /// </summary>
    private readonly Func<string, byte[], bool>? candidateAdmissible;
    private readonly Func<DateTimeOffset> wallNow;
    private readonly Func<int, byte[]> randomBytes;
    private readonly Func<RelayEphemeralKey> ephemeralFactory;
    private readonly object gate = new();
    /// <summary>
    /// Holds buffered decode state across DecryptRecord calls, so records reach it in sequence
    /// order.
    /// </summary>
    private readonly PadDecoder decoder = new();

    /// <summary>
    /// Only moves forward, so an instance accepts at most one init.
    /// </summary>
    private TunnelPhase phase = TunnelPhase.AwaitingInit;
    /// <summary>
    /// Directional keys; null outside Established and zeroed by CloseLocked.
    /// </summary>
    private byte[]? k_m2p;
    private byte[]? k_p2m;
    /// <summary>
    /// Both counters start at 1, so sequence 0 is never accepted on receive.
    /// </summary>
    private ulong txSeq = 1;
    private ulong rxExpectedSeq = 1;

    public string TunnelId => tunnelId;
    public string MacId => macId;
    public string PhoneId => phoneId;
    public bool IsEstablished
    {
        get
        {
            lock (gate)
            {
                return phase == TunnelPhase.Established;
            }
        }
    }

    /// <summary>Construct from the Mac's local identity.</summary>
    public RelayPadTunnel(
        string tunnelId,
        string macId,
        string macFingerprint,
        string phoneId,
        PadIdentity identity,
        IPadAuthorizer authorizer,
        byte[]? expectedPhoneEdPub = null,
        Func<DateTimeOffset>? wallNow = null,
        Func<int, byte[]>? randomBytes = null,
        Func<RelayEphemeralKey>? ephemeralFactory = null,
        Func<string, byte[], bool>? candidateAdmissible = null
    ) : this(
        tunnelId,
        macId,
        macFingerprint,
        phoneId,
        identity.CertificateDer,
        identity.SignSha256Pkcs1,
        authorizer,
        expectedPhoneEdPub,
        wallNow,
        randomBytes,
        ephemeralFactory,
        candidateAdmissible
    ) { }

    /// <summary>Test seam.</summary>
    public RelayPadTunnel(
        string tunnelId,
        string macId,
        string macFingerprint,
        string phoneId,
        byte[] leafCertDer,
        Func<byte[], byte[]> rsaSigner,
        IPadAuthorizer authorizer,
        byte[]? expectedPhoneEdPub = null,
        Func<DateTimeOffset>? wallNow = null,
        Func<int, byte[]>? randomBytes = null,
        Func<RelayEphemeralKey>? ephemeralFactory = null,
        Func<string, byte[], bool>? candidateAdmissible = null
    )
    {
        // Whitespace-only identifiers are rejected as well as null or empty ones.
        if (string.IsNullOrWhiteSpace(tunnelId))
            throw new ArgumentException("tunnelId required", nameof(tunnelId));
        if (string.IsNullOrWhiteSpace(macId))
            throw new ArgumentException("macId required", nameof(macId));
        if (string.IsNullOrWhiteSpace(macFingerprint))
            throw new ArgumentException("macFingerprint required", nameof(macFingerprint));
        if (string.IsNullOrWhiteSpace(phoneId))
            throw new ArgumentException("phoneId required", nameof(phoneId));
        // Checked before any field is set; a wrong length throws RelayTunnelException, not
        // ArgumentException.
        if (expectedPhoneEdPub is not null && expectedPhoneEdPub.Length != Ed25519KeyBytes())
            throw new RelayTunnelException(RelayTunnelFailureKind.InvalidInit, "expectedPhoneEdPub length");

        this.tunnelId = tunnelId;
        this.macId = macId;
        macFp = macFingerprint.ToLowerInvariant();
        this.phoneId = phoneId;
        // Copies both arrays so later changes by the caller do not reach the tunnel.
        this.expectedPhoneEdPub = expectedPhoneEdPub is null ? null : [.. expectedPhoneEdPub];
        this.leafCertDer = [.. leafCertDer];
        this.rsaSigner = rsaSigner;
        this.authorizer = authorizer;
        this.candidateAdmissible = candidateAdmissible;
        this.wallNow = wallNow ?? (() => DateTimeOffset.UtcNow);
        // Defaults: system UTC clock, RelayCoding.RandomBytes and a new RelayEphemeralKey per
        // accept.
        this.randomBytes = randomBytes ?? RelayCoding.RandomBytes;
        this.ephemeralFactory = ephemeralFactory ?? (() => new RelayEphemeralKey());
    }

    private static int Ed25519KeyBytes() => 32;

    // ----- Coordination authorization -----

    public RelayTunnelAcceptMessage AcceptInit(
        string epBase64,
        string nonceBase64,
        string sigBase64
    )
    {
        // Close runs whatever the current phase is, so malformed base64 also tears down an
        // established tunnel.
        byte[] ep, n, s;
        try
        {
            ep = Convert.FromBase64String(epBase64);
            n = Convert.FromBase64String(nonceBase64);
            s = Convert.FromBase64String(sigBase64);
        }
        catch (FormatException)
        {
            Close();
            throw new RelayTunnelException(RelayTunnelFailureKind.InvalidInit, "malformed base64");
        }
        return AcceptInit(ep, n, s);
    }

    public RelayTunnelAcceptMessage AcceptInit(byte[] phoneEphPub, byte[] phoneNonce, byte[] sig)
    {
        lock (gate)
        {
            // A repeated init, or one after close, throws here outside the try, so the tunnel is
            // left as it was.
            if (phase != TunnelPhase.AwaitingInit)
            {
                throw new RelayTunnelException(
                    RelayTunnelFailureKind.InvalidState,
                    "tunnel not awaiting init"
                );
            }
            // Every failure below, including ones from the authorizer, the RNG or the signer,
            // closes the tunnel before the exception is rethrown.
            try
            {
                if (
                    phoneEphPub.Length != EphemeralKeyBytes
                    || phoneNonce.Length != NonceBytes
                    || sig.Length != EdSignatureBytes
                )
                    throw new RelayTunnelException(
                        RelayTunnelFailureKind.InvalidInit,
                        "invalid init field lengths"
                    );

                // Authorized by persistent approval or by a window that has not yet ended: with
                // ValidUntil at 12:00:00 and wallNow at exactly 12:00:00, the check fails.
                var authorized =
                    (authorizer.HasPersistentApproval
                    || (authorizer.ValidUntil is { } until && wallNow() < until));
                var approved = authorizer.Phone(phoneId);
                if (!authorized)
                    throw new RelayTunnelException(RelayTunnelFailureKind.UnauthorizedPhone, phoneId);
                // Falls back to a candidate only when its id matches and candidateAdmissible
                // returns true.
                if (approved is null || approved.Id != phoneId)
                {
                    if (authorizer.Candidate(phoneId) is { } candidate
                        && candidate.Id == phoneId
                        && candidateAdmissible?.Invoke(phoneId, candidate.PublicKey) == true)
                        approved = candidate;
                    else
                        throw new RelayTunnelException(RelayTunnelFailureKind.UnauthorizedPhone, phoneId);
                }
                if (expectedPhoneEdPub is not null && !approved.PublicKey.AsSpan().SequenceEqual(expectedPhoneEdPub))
                {
                    throw new RelayTunnelException(
                        RelayTunnelFailureKind.UnauthorizedPhone,
                        "phone public key mismatch"
                    );
                }

                // Rebuilt locally from the tunnel's own identifiers, so the phone must have signed
                // exactly these bytes.
                var initTranscript = BuildInitTranscript(
                    tunnelId,
                    macId,
                    macFp,
                    phoneId,
                    phoneEphPub,
                    phoneNonce
                );
                if (!Ed25519.Verify(approved.PublicKey, initTranscript, sig))
                    throw new RelayTunnelException(
                        RelayTunnelFailureKind.InvalidSignature,
                        "tunnel_init signature failed"
                    );

                // A fresh ephemeral key per accept, disposed when this scope ends.
                using var ephemeral = ephemeralFactory();
                byte[] macEphPub = ephemeral.PublicKeyRaw;
                byte[] shared;
                try
                {
                    // An agreement failure from the key (RelayCoreException) is reported as
                    // LowOrderKey.
                    shared = ephemeral.SharedSecret(phoneEphPub);
                }
                catch (RelayCoreException)
                {
                    throw new RelayTunnelException(
                        RelayTunnelFailureKind.LowOrderKey,
                        "x25519 agreement failed"
                    );
                }
                finally
                {
                    // Runs whether or not the agreement succeeded, so the private key is cleared
                    // before anything else happens.
                    ephemeral.Erase();
                }

                // A short RNG result is refused, and the shared secret is zeroed before throwing.
                byte[] macNonce = randomBytes(NonceBytes);
                if (macNonce.Length != NonceBytes)
                {
                    CryptographicOperations.ZeroMemory(shared);
                    throw new RelayTunnelException(RelayTunnelFailureKind.InvalidInit, "rng length");
                }

                try
                {
                    // Covers both ephemeral keys and both nonces and is signed with the Mac's RSA
                    // key; the phone checks it against leafCertDer.
                    var replyTranscript = BuildAcceptTranscript(
                        tunnelId, macId, macFp, phoneId,
                        phoneEphPub, macEphPub, phoneNonce, macNonce
                    );
                    var macSig = rsaSigner(replyTranscript);
                    // Same fields as the accept transcript, but under KeysDomain and hashed with
                    // SHA-256 to 32 bytes.
                    var salt = DeriveSalt(
                        tunnelId, macId, macFp, phoneId,
                        phoneEphPub, macEphPub, phoneNonce, macNonce
                    );
                    // The phase turns Established only after the keys are derived, and both
                    // counters are reset here.
                    var (k1, k2) = DeriveSessionKeys(shared, salt);
                    k_m2p = k1;
                    k_p2m = k2;
                    txSeq = 1;
                    rxExpectedSeq = 1;
                    phase = TunnelPhase.Established;
                    return new RelayTunnelAcceptMessage(
                        tunnelId,
                        Convert.ToBase64String(macEphPub),
                        Convert.ToBase64String(macNonce),
                        Convert.ToBase64String(leafCertDer),
                        Convert.ToBase64String(macSig)
                    );
                }
                finally
                {
                    // Zeroes the shared secret on both the success and the failure path.
                    CryptographicOperations.ZeroMemory(shared);
                }
            }
            catch
            {
                // Any failure during acceptance is final: the phase becomes Closed, not
                // AwaitingInit.
                CloseLocked();
                throw;
            }
        }
    }

    // ----- Transcript builders -----

    public static byte[] LengthPrefixed(ReadOnlySpan<byte> bytes)
    {
        // A 4-byte big-endian length comes first; three bytes "abc" become 00 00 00 03 61 62 63.
        var output = new byte[4 + bytes.Length];
        BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(0, 4), (uint)bytes.Length);
        bytes.CopyTo(output.AsSpan(4));
        return output;
    }

    /// <summary>
    /// The prefix counts UTF-8 bytes, not characters: "é" gets a prefix of 2.
    /// </summary>
    public static byte[] LengthPrefixedUtf8(string value) =>
        LengthPrefixed(Encoding.UTF8.GetBytes(value));

    /// <summary>
    /// The length prefixes keep field boundaries unambiguous: "ab"+"c" and "a"+"bc" give different
    /// bytes.
    /// </summary>
    public static byte[] BuildInitTranscript(
        string tunnelId,
        string macId,
        string macFingerprint,
        string phoneId,
        byte[] phoneEphPub,
        byte[] phoneNonce)
    {
        // Lower-cases again because this public method may be called without the constructor's
        // normalization.
        var macFp = macFingerprint.ToLowerInvariant();
        using var buf = new MemoryStream(256);
        buf.Write(InitDomain, 0, InitDomain.Length);
        buf.Write(LengthPrefixedUtf8(tunnelId));
        buf.Write(LengthPrefixedUtf8(macId));
        buf.Write(LengthPrefixedUtf8(macFp));
        buf.Write(LengthPrefixedUtf8(phoneId));
        buf.Write(LengthPrefixed(phoneEphPub));
        buf.Write(LengthPrefixed(phoneNonce));
        return buf.ToArray();
    }

    /// <summary>
    /// Field order is phone key, Mac key, phone nonce, Mac nonce, and the peer must rebuild exactly
    /// this sequence.
    /// </summary>
    public static byte[] BuildAcceptTranscript(
        string tunnelId,
        string macId,
        string macFingerprint,
        string phoneId,
        byte[] phoneEphPub,
        byte[] macEphPub,
        byte[] phoneNonce,
        byte[] macNonce)
    {
        var macFp = macFingerprint.ToLowerInvariant();
        using var buf = new MemoryStream(352);
        buf.Write(AcceptDomain, 0, AcceptDomain.Length);
        buf.Write(LengthPrefixedUtf8(tunnelId));
        buf.Write(LengthPrefixedUtf8(macId));
        buf.Write(LengthPrefixedUtf8(macFp));
        buf.Write(LengthPrefixedUtf8(phoneId));
        buf.Write(LengthPrefixed(phoneEphPub));
        buf.Write(LengthPrefixed(macEphPub));
        buf.Write(LengthPrefixed(phoneNonce));
        buf.Write(LengthPrefixed(macNonce));
        return buf.ToArray();
    }

    public static byte[] DeriveSalt(
        string tunnelId,
        string macId,
        string macFingerprint,
        string phoneId,
        byte[] phoneEphPub,
        byte[] macEphPub,
        byte[] phoneNonce,
        byte[] macNonce)
    {
        var macFp = macFingerprint.ToLowerInvariant();
        using var buf = new MemoryStream(352);
        buf.Write(KeysDomain, 0, KeysDomain.Length);
        buf.Write(LengthPrefixedUtf8(tunnelId));
        buf.Write(LengthPrefixedUtf8(macId));
        buf.Write(LengthPrefixedUtf8(macFp));
        buf.Write(LengthPrefixedUtf8(phoneId));
        buf.Write(LengthPrefixed(phoneEphPub));
        buf.Write(LengthPrefixed(macEphPub));
        buf.Write(LengthPrefixed(phoneNonce));
        buf.Write(LengthPrefixed(macNonce));
        return SHA256.HashData(buf.ToArray());
    }

    public static (byte[] KMacToPhone, byte[] KPhoneToMac) DeriveSessionKeys(
        byte[] sharedSecret,
        byte[] salt)
    {
        // Rejects a secret that is not 32 bytes or is all zero before any key is derived.
        if (sharedSecret.Length != EphemeralKeyBytes || sharedSecret.All(b => b == 0))
            throw new RelayTunnelException(RelayTunnelFailureKind.LowOrderKey, "invalid shared secret");
        // Each key is 32 bytes, the ChaCha20 key size; only the info label differs between them.
        var m2p = RelayKeySchedule.HkdfSha256(sharedSecret, salt, M2pInfo, 32);
        var p2m = RelayKeySchedule.HkdfSha256(sharedSecret, salt, P2mInfo, 32);
        return (m2p, p2m);
    }

    // ----- Frame nonce + AEAD -----

    public static byte[] BuildNonce(ulong seq)
    {
        // Four zero bytes followed by seq as big-endian: seq 1 gives eleven zero bytes then 01.
        var nonce = new byte[AeadNonceBytes];
        BinaryPrimitives.WriteUInt64BigEndian(nonce.AsSpan(4, 8), seq);
        return nonce;
    }

    public static byte[] BuildAad(string direction, string tunnelId, ulong seq)
    {
        // Only "m2p" and "p2m" are accepted; any other direction throws ArgumentException.
        var domain = direction switch
        {
            "m2p" => M2pAadDomain,
            "p2m" => P2mAadDomain,
            _ => throw new ArgumentException("unsupported direction " + direction, nameof(direction))
        };
        var tid = LengthPrefixedUtf8(tunnelId);
        // Layout is domain, then length-prefixed tunnelId, then seq as 8 big-endian bytes, so the
        // AAD carries seq as well as the nonce.
        var aad = new byte[domain.Length + tid.Length + 8];
        domain.CopyTo(aad, 0);
        tid.CopyTo(aad, domain.Length);
        BinaryPrimitives.WriteUInt64BigEndian(aad.AsSpan(domain.Length + tid.Length, 8), seq);
        return aad;
    }

    public static byte[] SealFrame(
        byte[] key,
        string direction,
        string tunnelId,
        ulong seq,
        byte[] plaintext)
    {
        // Returns the ciphertext with the 16-byte Poly1305 tag appended.
        var nonce = BuildNonce(seq);
        var aad = BuildAad(direction, tunnelId, seq);
        return AeadProcess(forEncryption: true, key, nonce, aad, plaintext);
    }

    public static byte[] OpenFrame(
        byte[] key,
        string direction,
        string tunnelId,
        ulong seq,
        byte[] ciphertextAndTag)
    {
        // Input too short to hold a tag gets the same error as a failed tag check.
        if (ciphertextAndTag.Length < AeadTagBytes)
            throw new RelayCoreException(RelayCoreErrorKind.AeadOpenFailed, null);
        var nonce = BuildNonce(seq);
        var aad = BuildAad(direction, tunnelId, seq);
        try
        {
            return AeadProcess(forEncryption: false, key, nonce, aad, ciphertextAndTag);
        }
        catch (Org.BouncyCastle.Crypto.InvalidCipherTextException)
        {
            // Maps BouncyCastle's tag failure to RelayCoreException so callers handle one error
            // type.
            throw new RelayCoreException(RelayCoreErrorKind.AeadOpenFailed, null);
        }
    }

    private static byte[] AeadProcess(
        bool forEncryption,
        byte[] key,
        byte[] nonce,
        byte[] aad,
        byte[] input)
    {
        // A new cipher for each call, initialized with a 128-bit tag.
        var cipher = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
        cipher.Init(
            forEncryption,
            new AeadParameters(new KeyParameter(key), 128, nonce, aad)
        );
        // GetOutputSize is input plus 16 when sealing and input minus 16 when opening; the output
        // is trimmed if DoFinal writes fewer bytes.
        var output = new byte[cipher.GetOutputSize(input.Length)];
        var off = cipher.ProcessBytes(input, 0, input.Length, output, 0);
        off += cipher.DoFinal(output, off);
        return off == output.Length ? output : output[..off];
    }

    public (ulong Seq, string CtBase64) EncryptRecord(byte[] framedPadRecord)
    {
        // An empty record is rejected before the lock and does not close the tunnel.
        if (framedPadRecord is null || framedPadRecord.Length == 0)
            throw new RelayTunnelException(RelayTunnelFailureKind.ProtocolViolation, "empty record");
        lock (gate)
        {
            if (phase != TunnelPhase.Established || k_m2p is null)
                throw new RelayTunnelException(
                    RelayTunnelFailureKind.InvalidState,
                    "tunnel not established"
                );
            // Post-increment, so the first record goes out as seq 1, then 2.
            var seq = txSeq++;
            var ct = SealFrame(k_m2p, "m2p", tunnelId, seq, framedPadRecord);
            return (seq, Convert.ToBase64String(ct));
        }
    }

    public List<PadRecord> DecryptRecord(ulong seq, string ctBase64)
    {
        byte[] ct;
        // Malformed ciphertext base64 closes the tunnel, as the string AcceptInit does.
        try { ct = Convert.FromBase64String(ctBase64); }
        catch (FormatException)
        {
            Close();
            throw new RelayTunnelException(RelayTunnelFailureKind.ProtocolViolation, "invalid ct base64");
        }
        lock (gate)
        {
            // Calling before establishment, or after close, throws without changing state.
            if (phase != TunnelPhase.Established || k_p2m is null)
                throw new RelayTunnelException(
                    RelayTunnelFailureKind.InvalidState,
                    "tunnel not established"
                );
            // Strictly in order: with 3 expected, a replayed 2 or a skipped-to 4 closes the
            // tunnel.
            if (seq == 0 || seq != rxExpectedSeq)
            {
                CloseLocked();
                throw new RelayTunnelException(
                    RelayTunnelFailureKind.SequenceMismatch,
                    $"expected={rxExpectedSeq} got={seq}"
                );
            }
            byte[] plain;
            try
            {
                plain = OpenFrame(k_p2m, "p2m", tunnelId, seq, ct);
            }
            catch (RelayCoreException)
            {
                CloseLocked();
                throw new RelayTunnelException(RelayTunnelFailureKind.DecryptionFailed, "aead auth failed");
            }
            // Advances only after the tag verifies and before decoding, though a decoder failure
            // closes the tunnel anyway.
            rxExpectedSeq++;
            try
            {
                // Returns the list of PadRecords the decoder yields for this plaintext.
                return decoder.Receive(plain);
            }
            catch (PadException ex)
            {
                CloseLocked();
                throw new RelayTunnelException(RelayTunnelFailureKind.ProtocolViolation, ex.Message);
            }
        }
    }

    /// <summary>
    /// Repeat calls are harmless, since CloseLocked skips keys that are already null.
    /// </summary>
    public void Close()
    {
        lock (gate)
        {
            CloseLocked();
        }
    }

    public void Dispose() => Close();

    private void CloseLocked()
    {
        // Closed is final, and each key is zeroed before its reference is dropped.
        phase = TunnelPhase.Closed;
        if (k_m2p is not null)
        {
            CryptographicOperations.ZeroMemory(k_m2p);
            k_m2p = null;
        }
        if (k_p2m is not null)
        {
            CryptographicOperations.ZeroMemory(k_p2m);
            k_p2m = null;
        }
    }

    private enum TunnelPhase { AwaitingInit, Established, Closed }
}
