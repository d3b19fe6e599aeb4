/*
 * Runs a time-limited pairing window in which a phone proves knowledge of a short code and is then
 * approved or rejected by the user on this machine. Begin opens the window. A CodeHello record
 * from one connection starts an exchange and is answered with a random challenge nonce. A
 * CodeReveal record must open the phone's earlier commitment and carry a valid Ed25519 signature
 * over the full transcript, which yields a six-digit comparison string. Decide stores the phone on
 * approval and closes the window. The session, deadline, single active exchange and failure count
 * are shared by all of these calls, and Tick expires the window.
 */
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.PhonePad;

/// <summary>
/// Code is the six-character code, SessionID is a fresh GUID per window, and Pc is the hash hint
/// derived from the code.
/// </summary>
public sealed record LocalCodePairingSession(string Code, string SessionID, string Pc);

public sealed class LocalCodePairing
{
    /// <summary>
    /// Every hash and signature input starts with this name plus a purpose suffix, so a value
    /// computed for one step cannot be reused as another.
    /// </summary>
    public const string ProtocolName = "veltaro-enterprise-code/1";
    public const int WindowSeconds = 120;
    /// <summary>
    /// Thirty-two symbols, so five random bits select one, and I, L, O and U are left out.
    /// </summary>
    public const string CrockfordAlphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    private readonly LocalTrustStore store;
    private readonly string fingerprint;
    /// <summary>
    /// Returns seconds, and can be injected together with random so the window timing and codes can
    /// be reproduced.
    /// </summary>
    private readonly Func<double> now;
    private readonly Func<int, byte[]> random;
    /// <summary>
    /// A null session means no window is open, and Receive and Decide refuse work while it is null.
    /// </summary>
    private LocalCodePairingSession? session;
    private double deadline;
    /// <summary>
    /// At most one phone exchange runs per window; a second CodeHello while one exists is rejected.
    /// </summary>
    private Exchange? exchange;
    /// <summary>
    /// Counts rejected records in the current window; Begin resets it and five closes the window.
    /// </summary>
    private int failures;

    public Action<LocalCodePairingSession?>? OnSessionChanged { get; set; }
    public Action<PendingCodePhone?>? OnPending { get; set; }
    public Action<string, PadRecord>? Send { get; set; }
    public Action<string>? Close { get; set; }
    public Action<string>? OnEvent { get; set; }

    public LocalCodePairing(
        LocalTrustStore store,
        string fingerprint,
        Func<double>? now = null,
        Func<int, byte[]>? random = null)
    {
        // The fingerprint must be exactly 64 lowercase hex characters, the length of a hex SHA-256
        // digest, because it is compared verbatim against the phone's value.
        if (fingerprint.Length != 64 || fingerprint.Any(c => !(c is >= '0' and <= '9' or >= 'a' and <= 'f')))
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }
        this.store = store;
        this.fingerprint = fingerprint;
        // The default clock is milliseconds since startup turned into seconds, so it does not jump
        // when the wall clock changes.
        this.now = now ?? (() => Environment.TickCount64 / 1000d);
        this.random = random ?? PadCrypto.Random;
    }

    public bool Owns(string connectionID) => exchange?.ConnectionID == connectionID;

    public PendingCodePhone? Pending => exchange?.Pending;

    public LocalCodePairingSession? CurrentSession => session;

    /// <summary>
    /// Rounds up, so 3.2 seconds left reports as 4, and it never goes below zero.
    /// </summary>
    public int RemainingWindowSeconds => session is null ? 0 : Math.Max(0, (int)Math.Ceiling(deadline - now()));

    public static string? Normalize(string code)
    {
        var result = new StringBuilder();
        foreach (var character in code)
        {
            if (character == ' ' || character == '-')
            {
                continue;
            }
            switch (char.ToUpperInvariant(character))
            {
                case 'I':
                case 'L':
                    result.Append('1');
                    break;
                case 'O':
                    result.Append('0');
                    break;
                case 'U':
                    return null;
                case var upper when CrockfordAlphabet.Contains(upper):
                    result.Append(upper);
                    break;
                default:
                    return null;
            }
        }
        // Anything other than six characters after cleanup, including an empty string, is
        // rejected.
        return result.Length == 6 ? result.ToString() : null;
    }

    /// <summary>
    /// Splits a six-character code as "ABC-DEF" and leaves other lengths as they are.
    /// </summary>
    public static string DisplayCode(string code) => code.Length == 6 ? code[..3] + "-" + code[3..] : code;

    /// <summary>
    /// Keeps the first 8 bytes of the SHA-256 digest, giving 16 lowercase hex characters, so a hint
    /// can be matched without sending the code itself.
    /// </summary>
    public static string Pc(string code)
    {
        var input = Encoding.UTF8.GetBytes($"{ProtocolName}/hint\0").Concat(Encoding.UTF8.GetBytes(code)).ToArray();
        return Convert.ToHexString(SHA256.HashData(input)[..8]).ToLowerInvariant();
    }

    /// <summary>
    /// Binds the code, session, this machine's ID, TLS fingerprint, phone identity, label and
    /// public key into one byte string; the length prefix on each field keeps different field
    /// splits from producing the same bytes.
    /// </summary>
    public static byte[] TranscriptH(
        string code,
        string sessionID,
        string macID,
        string fingerprint,
        string phoneID,
        string label,
        byte[] publicKey)
    {
        var result = new List<byte>(Encoding.UTF8.GetBytes($"{ProtocolName}\0enroll\0"));
        foreach (var field in new[]
        {
            Encoding.UTF8.GetBytes(code), Encoding.UTF8.GetBytes(sessionID), Encoding.UTF8.GetBytes(macID),
            Encoding.UTF8.GetBytes(fingerprint), Encoding.UTF8.GetBytes(phoneID), Encoding.UTF8.GetBytes(label),
            publicKey
        })
        {
            AppendField(result, field);
        }
        return result.ToArray();
    }

    /// <summary>
    /// SHA-256 over the transcript and the phone nonce, which the phone sends in CodeHello before
    /// it has seen the machine's nonce.
    /// </summary>
    public static byte[] Commitment(byte[] h, byte[] phoneNonce)
    {
        var input = new List<byte>(Encoding.UTF8.GetBytes($"{ProtocolName}/commit\0"));
        input.AddRange(h);
        AppendField(input, phoneNonce);
        return SHA256.HashData(input.ToArray());
    }

    /// <summary>
    /// Extends the hello transcript with the commitment and both nonces, so the signature and the
    /// comparison string cover both sides' randomness.
    /// </summary>
    public static byte[] TranscriptT(byte[] h, byte[] commitment, byte[] phoneNonce, byte[] macNonce)
    {
        var result = new List<byte>(h);
        foreach (var field in new[] { commitment, phoneNonce, macNonce })
        {
            AppendField(result, field);
        }
        return result.ToArray();
    }

    public static byte[] SasDigest(byte[] t) => SHA256.HashData(
        Encoding.UTF8.GetBytes($"{ProtocolName}/sas\0").Concat(t).ToArray());

    /// <summary>
    /// Reads the first 8 digest bytes as a big-endian number and keeps its last six decimal digits;
    /// a remainder of 42007 prints as "042 007".
    /// </summary>
    public static string SasString(byte[] digest)
    {
        ulong value = 0;
        for (var index = 0; index < 8; index++)
        {
            value = (value << 8) | digest[index];
        }
        var sas = value % 1_000_000;
        return $"{sas / 1000:000} {sas % 1000:000}";
    }

    public LocalCodePairingSession Begin()
    {
        // Closing first ends any earlier window and its exchange connection before the new code
        // replaces it.
        CloseWindow("replaced");
        var raw = random(6);
        if (raw.Length != 6)
        {
            throw new PadException(PadFailureKind.Persistence);
        }
        var builder = new StringBuilder();
        foreach (var value in raw)
        {
            // The low five bits of each byte pick a symbol, and because 256 is a multiple of 32
            // each symbol is equally likely.
            builder.Append(CrockfordAlphabet[value & 0x1f]);
        }
        var code = builder.ToString();
        var newSession = new LocalCodePairingSession(code, Guid.NewGuid().ToString("d"), Pc(code));
        session = newSession;
        failures = 0;
        deadline = now() + WindowSeconds;
        OnSessionChanged?.Invoke(newSession);
        OnEvent?.Invoke($"window opened seconds={WindowSeconds}");
        return newSession;
    }

    public void Cancel() => CloseWindow("cancelled");

    /// <summary>
    /// Clears all window state before it runs callbacks, so a callback that reads CurrentSession or
    /// Pending sees the window closed. The event is logged only when something was open.
    /// </summary>
    private void CloseWindow(string reason)
    {
        if (session is not null || exchange is not null)
        {
            OnEvent?.Invoke($"window closed reason={reason}" + (exchange is { } active ? $" exchange={Short(active.ConnectionID)}{(active.Pending is null ? "" : " pendingDecision=true")}" : ""));
        }
        var connection = exchange?.ConnectionID;
        exchange = null;
        var changed = session is not null;
        session = null;
        deadline = 0;
        // Sent even with no exchange, so any shown pending decision is cleared.
        OnPending?.Invoke(null);
        if (changed)
        {
            OnSessionChanged?.Invoke(null);
        }
        if (connection is not null)
        {
            // The exchange connection is closed last, after its state is gone.
            Close?.Invoke(connection);
        }
    }

    public void Tick()
    {
        if (session is not null && now() >= deadline)
        {
            CloseWindow("expired");
        }
    }

    /// <summary>
    /// Only a drop of the connection that owns the exchange ends the window; other connections are
    /// ignored.
    /// </summary>
    public void Lost(string connectionID)
    {
        if (exchange?.ConnectionID == connectionID)
        {
            CloseWindow("lost");
        }
    }

    public void Receive(string connectionID, PadRecord record)
    {
        // Expiring first means a record that arrives after the deadline is refused as noWindow.
        Tick();
        if (session is null || failures >= 5)
        {
            OnEvent?.Invoke($"record refused connection={Short(connectionID)} reason={(session is null ? "noWindow" : "budget")}");
            Close?.Invoke(connectionID);
            return;
        }
        try
        {
            // Oversized payloads are rejected before any JSON parsing.
            if (record.Payload.Length > 4096)
            {
                throw new PadException(PadFailureKind.ProtocolViolation);
            }
            var obj = record.Object() ?? throw new PadException(PadFailureKind.ProtocolViolation);
            switch (record.Type)
            {
                case PadType.CodeHello:
                    // The hello must name this window's session, this machine and this TLS
                    // fingerprint, carry a canonical phone ID and a label of 1 to 64 UTF-8 bytes,
                    // and arrive while no exchange is active.
                    if (exchange is not null
                        || obj.Get("sessionID") is not JStr helloSession || helloSession.Value != session.SessionID
                        || obj.Get("macID") is not JStr macID || macID.Value != store.MacID
                        || obj.Get("fingerprint") is not JStr tlsFingerprint || tlsFingerprint.Value != fingerprint
                        || obj.Get("phoneID") is not JStr phoneID || !LocalPairing.IsCanonicalID(phoneID.Value)
                        || obj.Get("label") is not JStr label
                        || Encoding.UTF8.GetByteCount(label.Value) is < 1 or > 64)
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }
                    var publicKey = Bytes(obj, "publicKey", 32) ?? throw new PadException(PadFailureKind.ProtocolViolation);
                    var commitment = Bytes(obj, "commitment", 32) ?? throw new PadException(PadFailureKind.ProtocolViolation);
                    // The challenge nonce is made only after the phone has committed, so the phone
                    // cannot choose its nonce to steer the comparison string.
                    var macNonce = random(32);
                    if (macNonce.Length != 32)
                    {
                        throw new PadException(PadFailureKind.Persistence);
                    }
                    exchange = new Exchange
                    {
                        ConnectionID = connectionID,
                        PhoneID = phoneID.Value,
                        Label = label.Value,
                        PublicKey = publicKey,
                        Commitment = commitment,
                        MacNonce = macNonce,
                        TranscriptH = TranscriptH(
                            session.Code,
                            session.SessionID,
                            store.MacID,
                            fingerprint,
                            phoneID.Value,
                            label.Value,
                            publicKey)
                    };
                    OnEvent?.Invoke($"exchange started connection={Short(connectionID)} phone={phoneID.Value}");
                    Send?.Invoke(connectionID, PadRecord.Json(PadType.CodeChallenge, J.O(("macNonce", J.S(Convert.ToBase64String(macNonce))))));
                    break;
                // A reveal is accepted only from the connection that sent the hello and only once;
                // anything else falls to the default and counts as a failure.
                case PadType.CodeReveal when exchange is not null && exchange.ConnectionID == connectionID && exchange.Pending is null:
                    var current = exchange;
                    var phoneNonce = Bytes(obj, "phoneNonce", 32) ?? throw new PadException(PadFailureKind.ProtocolViolation);
                    var signature = Bytes(obj, "signature", 64) ?? throw new PadException(PadFailureKind.ProtocolViolation);
                    // The revealed nonce must reproduce the commitment from the hello.
                    if (!FixedTimeEqual(current.Commitment, Commitment(current.TranscriptH, phoneNonce)))
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }
                    var transcript = TranscriptT(current.TranscriptH, current.Commitment, phoneNonce, current.MacNonce);
                    // The phone signs a separately prefixed copy of the transcript with the key it
                    // sent in its hello.
                    var signedMessage = Encoding.UTF8.GetBytes($"{ProtocolName}/phone-signature\0").Concat(transcript).ToArray();
                    if (!Ed25519.Verify(current.PublicKey, signedMessage, signature))
                    {
                        throw new PadException(PadFailureKind.ProtocolViolation);
                    }
                    // No trust is stored here; the phone waits until Decide is called with the
                    // user's choice.
                    var pending = new PendingCodePhone(connectionID, current.PhoneID, current.Label, current.PublicKey, SasString(SasDigest(transcript)));
                    current.Pending = pending;
                    exchange = current;
                    OnPending?.Invoke(pending);
                    OnEvent?.Invoke($"sas pending connection={Short(connectionID)} phone={current.PhoneID} awaiting decision");
                    break;
                default:
                    throw new PadException(PadFailureKind.ProtocolViolation);
            }
        }
        catch (PadException)
        {
            // Each rejected record costs one attempt; the exchange is dropped only if it belongs
            // to the failing connection, and that connection is always closed.
            failures++;
            OnEvent?.Invoke($"exchange failed connection={Short(connectionID)} record={record.Type} failures={failures}");
            if (exchange?.ConnectionID == connectionID)
            {
                exchange = null;
                OnPending?.Invoke(null);
            }
            Close?.Invoke(connectionID);
            if (failures >= 5)
            {
                CloseWindow("failures");
            }
        }
    }

    /// <summary>
    /// Throws unless a pending phone exists for this connection in an open, unexpired window. The
    /// result is sent and the window closes whether or not the phone was approved.
    /// </summary>
    public void Decide(string connectionID, bool approve)
    {
        Tick();
        if (session is null || exchange is null || exchange.Pending is not { } pending || pending.ConnectionID != connectionID)
        {
            throw new PadException(PadFailureKind.ProtocolViolation);
        }
        if (approve)
        {
            store.Approve(pending.PhoneID, pending.Label, pending.PublicKey);
        }
        Send?.Invoke(connectionID, PadRecord.Json(PadType.CodeResult, J.O(("approved", J.B(approve)))));
        OnEvent?.Invoke($"decision {(approve ? "approved" : "rejected")} connection={Short(connectionID)} phone={pending.PhoneID}");
        CloseWindow(approve ? "approved" : "rejected");
    }

    private static string Short(string connectionID) => connectionID.Length <= 8 ? connectionID : connectionID[..8];

    /// <summary>
    /// Writes a four-byte big-endian length before the bytes; a 32-byte field starts 00 00 00 20.
    /// </summary>
    private static void AppendField(List<byte> result, byte[] field)
    {
        result.Add((byte)(field.Length >> 24));
        result.Add((byte)(field.Length >> 16));
        result.Add((byte)(field.Length >> 8));
        result.Add((byte)field.Length);
        result.AddRange(field);
    }

    private static byte[]? Bytes(JObj obj, string name, int count)
    {
        if (obj.Get(name) is not JStr text)
        {
            return null;
        }
        byte[] data;
        try
        {
            data = Convert.FromBase64String(text.Value);
        }
        catch (FormatException)
        {
            return null;
        }
        // Re-encoding must give back the exact input text, so only canonical base64 of the exact
        // length passes.
        return data.Length == count && Convert.ToBase64String(data) == text.Value ? data : null;
    }

    /// <summary>
    /// Always scans the full length, so the time taken does not show where the first differing byte
    /// is.
    /// </summary>
    private static bool FixedTimeEqual(byte[] left, byte[] right)
    {
        if (left.Length != right.Length)
        {
            return false;
        }
        int difference = 0;
        for (var index = 0; index < left.Length; index++)
        {
            difference |= left[index] ^ right[index];
        }
        return difference == 0;
    }

    /// <summary>
    /// Sas is the "123 456" string both sides show for the user to compare before deciding.
    /// </summary>
    public sealed record PendingCodePhone(
        string ConnectionID,
        string PhoneID,
        string Label,
        byte[] PublicKey,
        string Sas);

    /// <summary>
    /// Holds one phone's hello data until reveal; TranscriptH is computed once at hello and reused
    /// for the commitment check and the signature.
    /// </summary>
    private sealed class Exchange
    {
        public string ConnectionID = "";
        public string PhoneID = "";
        public string Label = "";
        public byte[] PublicKey = [];
        public byte[] Commitment = [];
        public byte[] MacNonce = [];
        public byte[] TranscriptH = [];
        public PendingCodePhone? Pending;
    }
}

/// <summary>
/// Keeps the trust JSON in memory and counts saves.
/// </summary>
public sealed class MemoryPadTrustStorage : IPadTrustStorage
{
    private byte[]? json;
    public int Saves { get; private set; }
    /// <summary>
    /// Both Load and Save copy the array, so callers cannot change the stored bytes through a
    /// reference.
    /// </summary>
    public byte[]? Load() => json is null ? null : (byte[])json.Clone();
    public void Save(byte[] json)
    {
        this.json = (byte[])json.Clone();
        Saves++;
    }
}
