/*
 * Runs the Mac side of a QR-based phone enrollment. Begin opens a session with a random 32-byte
 * secret that is carried in the QR, and Tick ends it after WindowSeconds. The phone sends
 * PairHello and gets a PairChallenge tagged under a key derived from the secret. Its PairProof
 * HMAC and Ed25519 signature over the shared transcript must both verify before OnPending reports
 * the phone. Decide stores an approved phone, sends a tagged PairResult and ends the session. One
 * exchange exists at a time, and five rejected records end the session.
 */
using System.Buffers.Binary;
using System.Text;

namespace Veltaro.PhonePad;

public sealed class LocalPairing
{
    /// <summary>
    /// Also prefixes the transcript, the key-derivation labels and the signature context, so
    /// changing it changes every derived key and tag.
    /// </summary>
    public const string ProtocolName = "veltaro-enterprise-qr/1";
    public const int WindowSeconds = 120;

    private readonly LocalTrustStore store;
    private readonly string fingerprint;
    private readonly Func<double> now;
    private readonly Func<int, byte[]> random;
    /// <summary>
    /// Session state set by Begin and cleared by Cancel; qr and secret are null whenever no session
    /// is open.
    /// </summary>
    private LocalPairingQR qr;
    private byte[] secret;
    private double deadline;
    /// <summary>
    /// Holds the single phone in progress, from an accepted PairHello until Cancel or a failure on
    /// its own connection.
    /// </summary>
    private Exchange exchange;
    /// <summary>
    /// Counts rejected records from any connection within the session; Begin resets it to zero.
    /// </summary>
    private int failures;

    /// <summary>
    /// Called with the verified phone, or with null each time the pending phone is cleared.
    /// </summary>
    public Action<PendingPhone> OnPending { get; set; }
    public Action<string, PadRecord> Send { get; set; }
    public Action<string> Close { get; set; }

    public LocalPairing(
        LocalTrustStore store,
        string fingerprint,
        Func<double> now = null,
        Func<int, byte[]> random = null)
    {
        // Requires exactly 64 lowercase hex characters; a single uppercase digit is rejected.
        if (fingerprint.Length != 64 ||
            fingerprint.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new PadException(PadFailureKind.ProtocolViolation);
        this.store = store;
        this.fingerprint = fingerprint;
        // TickCount64 counts milliseconds, so dividing by 1000 gives seconds, the unit
        // WindowSeconds and deadline use.
        this.now = now ?? (() => Environment.TickCount64 / 1000.0);
        this.random = random ?? PadCrypto.Random;
    }

    public bool Owns(string connectionID) => exchange?.Pending.ConnectionID == connectionID;
    /// <summary>
    /// Unlike Owns, this exposes the phone only after its PairProof verified.
    /// </summary>
    public PendingPhone Pending => exchange is { Verified: true } ? exchange.Pending : null;
    public LocalPairingQR CurrentQr => qr;

    /// <summary>
    /// The round trip admits only the lowercase hyphenated form, so braces or uppercase hex fail.
    /// </summary>
    public static bool IsCanonicalID(string value) =>
        Guid.TryParseExact(value, "d", out var id) && id.ToString("d") == value;

    public LocalPairingQR Begin(string[] endpoints)
    {
        // Allows 1 to 8 endpoints, each non-empty and at most 256 UTF-8 bytes.
        if (endpoints.Length is < 1 or > 8 ||
            endpoints.Any(endpoint => endpoint.Length == 0 || Encoding.UTF8.GetByteCount(endpoint) > 256))
            throw new PadException(PadFailureKind.ProtocolViolation);
        // Ends any earlier session, closing its connection, before a new secret is issued.
        Cancel();
        var secret = random(32);
        if (secret.Length != 32) throw new PadException(PadFailureKind.Persistence);
        var value = new LocalPairingQR(
            ProtocolName, 1, Guid.NewGuid().ToString("d"), store.MacID, fingerprint,
            endpoints, Convert.ToBase64String(secret), WindowSeconds);
        this.secret = secret;
        qr = value;
        failures = 0;
        deadline = now() + WindowSeconds;
        return value;
    }

    public void Cancel()
    {
        // Read before clearing so the old connection can still be closed after listeners have seen
        // null.
        var existing = exchange?.Pending.ConnectionID;
        exchange = null;
        secret = null;
        qr = null;
        deadline = 0;
        OnPending?.Invoke(null);
        if (existing is not null) Close?.Invoke(existing);
    }

    public void Tick()
    {
        // Expiry goes through Cancel, so the pending connection is closed as well.
        if (qr is not null && now() >= deadline) Cancel();
    }

    public void Lost(string connectionID)
    {
        if (exchange?.Pending.ConnectionID == connectionID) Cancel();
    }

    public static byte[] Transcript(
        string sessionID, string macID, string fingerprint, string phoneID, string label,
        byte[] publicKey, byte[] phoneNonce, byte[] macNonce)
    {
        var transcript = new List<byte>(Encoding.UTF8.GetBytes(ProtocolName + "\0enroll\0"));
        foreach (var field in new[]
        {
            Encoding.UTF8.GetBytes(sessionID), Encoding.UTF8.GetBytes(macID),
            Encoding.UTF8.GetBytes(fingerprint), Encoding.UTF8.GetBytes(phoneID),
            Encoding.UTF8.GetBytes(label), publicKey, phoneNonce, macNonce
        })
        {
            // Each field is a 4-byte big-endian length followed by its bytes, so the label "Desk"
            // adds 00 00 00 04 plus four bytes and neighbouring fields cannot merge.
            transcript.Add((byte)(field.Length >> 24));
            transcript.Add((byte)(field.Length >> 16));
            transcript.Add((byte)(field.Length >> 8));
            transcript.Add((byte)field.Length);
            transcript.AddRange(field);
        }
        return transcript.ToArray();
    }

    /// <summary>
    /// Each direction string ("mac-confirm", "phone-confirm", "mac-result") gives a separate
    /// 32-byte key from the same secret and session id.
    /// </summary>
    public static byte[] Key(byte[] secret, string sessionID, string direction) =>
        Hkdf.DeriveKey(secret, Encoding.UTF8.GetBytes(sessionID),
            Encoding.UTF8.GetBytes(ProtocolName + "/" + direction), 32);

    public void Receive(string connectionID, PadRecord record)
    {
        // Expires a stale session first, so a late record takes the closing path below.
        Tick();
        if (qr is null || secret is null || failures >= 5)
        {
            Close?.Invoke(connectionID);
            return;
        }
        try
        {
            JStr phoneID = null, label = null;
            // Payloads over 4096 bytes and JSON that is not an object both count as protocol
            // failures.
            var payload = record.Payload.Length <= 4096 ? record.Object() : null;
            if (payload is null) throw new PadException(PadFailureKind.ProtocolViolation);
            switch (record.Type)
            {
                case PadType.PairHello:
                    // Allowed only while no exchange exists. Session id, Mac id and fingerprint
                    // must echo the QR, and key and nonce must be 32 bytes in canonical base64.
                    // The assignments to phoneID and label only lift the pattern variables out and
                    // never fail.
                    if (exchange is not null ||
                        payload.Get("sessionID") is not JStr session || session.Value != qr.SessionID ||
                        payload.Get("macID") is not JStr mac || mac.Value != qr.MacID ||
                        payload.Get("fingerprint") is not JStr fingerprint || fingerprint.Value != this.fingerprint ||
                        payload.Get("phoneID") is not JStr id || !IsCanonicalID(id.Value) ||
                        payload.Get("label") is not JStr labelValue ||
                        (phoneID = id) is null ||
                        (label = labelValue) is null ||
                        Encoding.UTF8.GetByteCount(label.Value) is < 1 or > 64 ||
                        Bytes(payload, "publicKey", 32) is not { } publicKey ||
                        Bytes(payload, "phoneNonce", 32) is not { } phoneNonce)
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    var macNonce = random(32);
                    if (macNonce.Length != 32) throw new PadException(PadFailureKind.Persistence);
                    var transcript = Transcript(qr.SessionID, qr.MacID, fingerprint.Value,
                        phoneID.Value, label.Value, publicKey, phoneNonce, macNonce);
                    exchange = new Exchange
                    {
                        Pending = new PendingPhone(connectionID, phoneID.Value, label.Value, publicKey),
                        Transcript = transcript,
                        MacNonce = macNonce
                    };
                    // This tag lets the phone confirm that the Mac holds the QR secret.
                    var tag = HmacSha256(Key(secret, qr.SessionID, "mac-confirm"), transcript);
                    Send?.Invoke(connectionID, PadRecord.Json(PadType.PairChallenge, J.O(
                        ("macNonce", J.S(Convert.ToBase64String(macNonce))),
                        ("mac", J.S(Convert.ToBase64String(tag))))));
                    break;
                case PadType.PairProof:
                    // The proof must come once, from the hello's connection. Its HMAC uses the
                    // phone-confirm key, and its signature covers the phone-signature context plus
                    // the transcript, under the public key sent in the hello.
                    if (exchange is null || exchange.Pending.ConnectionID != connectionID || exchange.Verified ||
                        Bytes(payload, "mac", 32) is not { } phoneTag ||
                        Bytes(payload, "signature", 64) is not { } signature ||
                        !FixedTimeEqual(
                            phoneTag,
                            HmacSha256(Key(secret, qr.SessionID, "phone-confirm"), exchange.Transcript)) ||
                        !Ed25519.Verify(
                            exchange.Pending.PublicKey,
                            Encoding.UTF8.GetBytes(ProtocolName + "/phone-signature\0").Concat(exchange.Transcript).ToArray(),
                            signature))
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }
                    // Marking the exchange verified blocks a second proof and enables Decide.
                    exchange.Verified = true;
                    OnPending?.Invoke(exchange.Pending);
                    break;
                default:
                    throw new PadException(PadFailureKind.ProtocolViolation);
            }
        }
        catch (PadException)
        {
            failures++;
            // The exchange is dropped only if the failing connection owns it, so records from
            // another connection leave that phone's progress intact.
            if (exchange?.Pending.ConnectionID == connectionID)
            {
                exchange = null;
                OnPending?.Invoke(null);
            }
            Close?.Invoke(connectionID);
            // The fifth failure ends the whole session, and the QR is no longer usable.
            if (failures >= 5) Cancel();
        }
    }

    public void Decide(string connectionID, bool approve)
    {
        Tick();
        // Valid only for the verified phone on that same connection, and only before expiry.
        if (qr is null || secret is null || exchange is not { Verified: true } ||
            exchange.Pending.ConnectionID != connectionID)
            throw new PadException(PadFailureKind.ProtocolViolation);
        if (approve) store.Approve(exchange.Pending.PhoneID, exchange.Pending.Label, exchange.Pending.PublicKey);
        // Appends 1 for approve or 0 for deny, so the result tag binds the decision to the
        // transcript.
        var final = exchange.Transcript.Concat(new byte[] { (byte)(approve ? 1 : 0) }).ToArray();
        var tag = HmacSha256(Key(secret, qr.SessionID, "mac-result"), final);
        Send?.Invoke(connectionID, PadRecord.Json(PadType.PairResult, J.O(
            ("approved", J.B(approve)), ("mac", J.S(Convert.ToBase64String(tag))))));
        // Runs after Send, so the result is handed over before the connection is closed.
        Cancel();
    }

    /// <summary>
    /// Returns bytes only for a string that decodes to exactly count bytes and re-encodes to the
    /// same text. A 32-byte value must be its 44-character padded form.
    /// </summary>
    private static byte[] Bytes(JObj obj, string name, int count) =>
        obj.Get(name) is JStr s &&
        ((Func<byte[]>)(() => { try { return Convert.FromBase64String(s.Value); } catch (FormatException) { return null; } }))() is { } bytes &&
        bytes.Length == count && Convert.ToBase64String(bytes) == s.Value ? bytes : null;

    private static byte[] HmacSha256(byte[] key, byte[] message)
    {
        using var mac = new System.Security.Cryptography.HMACSHA256(key);
        return mac.ComputeHash(message);
    }

    /// <summary>
    /// ORs the XOR of every byte pair, so the loop always covers the full length whatever position
    /// differs.
    /// </summary>
    private static bool FixedTimeEqual(byte[] left, byte[] right)
    {
        if (left.Length != right.Length) return false;
        var diff = 0;
        for (var index = 0; index < left.Length; index++) diff |= left[index] ^ right[index];
        return diff == 0;
    }

    public sealed record PendingPhone(string ConnectionID, string PhoneID, string Label, byte[] PublicKey);

    /// <summary>
    /// Keeps the transcript between PairHello and PairProof so both tags and the signature cover
    /// the same bytes.
    /// </summary>
    private sealed class Exchange
    {
        public PendingPhone Pending;
        public byte[] Transcript;
        public byte[] MacNonce;
        public bool Verified;
    }
}
