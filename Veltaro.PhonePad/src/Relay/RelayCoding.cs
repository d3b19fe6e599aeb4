using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Veltaro.PhonePad.Relay;

/// <summary>
/// Pure codec primitives: random bytes, unpadded base64url/base64, padded base64,
/// canonical Pad JSON, SHA-256 hex, size-class padding, account-tag and collapse-id
/// derivation, coarse 5-minute expiry quantization, render policy hashing,
/// signed-challenge transcripts, direct HTTP message construction, and authorization-
/// grant signing / verification. Malformed hex decode, unpad and grant verification
/// throw typed core errors. No wall-clock, no IO, no retry.
/// </summary>
public static class RelayCoding
{
    private const int MaxSinglePlaintext = 12288;
    private const int TagLength = 16;
    private const int SizeClassStep = 256;
    private const int MaxCiphertext = 16384;
    private const long ExpiryJitterMaxMs = 60000;
    private const long ExpiryBucketMs = 300000;
    private const int Ed25519KeyLength = 32;
    private const string GrantPrefix = "ORBAWAY-";
    private const string RequestSigLabel = "veltaro-relay/1";

    // ---------- Random bytes ----------

    public static byte[] RandomBytes(int count)
    {
        if (count <= 0)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "randomBytes");
        }
        return RandomNumberGenerator.GetBytes(count);
    }

    // ---------- Strict JSON value checks ----------

    public static int? StrictInt(JVal? value)
    {
        var wide = StrictInt64(value);
        // Out-of-range values give null, not a truncated int.
        return wide is >= int.MinValue and <= int.MaxValue ? (int)wide.Value : null;
    }

    public static long? StrictInt64(JVal? value)
    {
        if (value is not JNum number)
        {
            return null;
        }
        var real = number.Real;
        if (!double.IsFinite(real) || Math.Truncate(real) != real)
        {
            return null;
        }
        // The double nearest long.MaxValue is 2^63 and is out of range, so >= rejects it; the cast
        // below then cannot overflow.
        if (real is < long.MinValue or >= long.MaxValue)
        {
            return null;
        }
        return (long)real;
    }

    public static ulong? StrictUInt64(JVal? value)
    {
        if (value is not JNum number)
        {
            return null;
        }
        var real = number.Real;
        // ulong.MaxValue converts to 2^64 as a double, so >= keeps the cast below in range.
        if (!double.IsFinite(real) || real < 0 || Math.Truncate(real) != real || real >= ulong.MaxValue)
        {
            return null;
        }
        return (ulong)real;
    }

    public static bool? StrictBool(JVal? value) => value is JBool b ? b.Value : null;

    // ---------- Hex ----------

    public static string HexEncode(ReadOnlySpan<byte> data) => Convert.ToHexString(data).ToLowerInvariant();

    /// <summary>Decodes lowercase or uppercase hex; throws on odd length or a non-hex character.</summary>
    public static byte[]? HexDecode(string hex)
    {
        // An odd length is reported as a length error; a bad character is reported separately
        // under "hex-char".
        if (hex.Length % 2 != 0)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, nameof(hex));
        }
        try
        {
            return Convert.FromHexString(hex);
        }
        catch (FormatException)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "hex-char");
        }
    }

    // ---------- Unpadded base64url (RFC 4648) ----------

    public static string Base64UrlEncode(ReadOnlySpan<byte> data)
    {
        var text = Convert.ToBase64String(data, Base64FormattingOptions.None);
        return text.Replace("+", "-").Replace("/", "_").TrimEnd('=');
    }

    /// <summary>Null for any character outside the unpadded base64url alphabet or a broken length/bit pattern.</summary>
    public static byte[]? Base64UrlDecode(string str)
    {
        if (str.Length == 0)
        {
            return Array.Empty<byte>();
        }
        foreach (var ch in str)
        {
            bool inAlphabet = ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_';
            if (!inAlphabet)
            {
                return null;
            }
        }
        var remainder = str.Length % 4;
        // A single leftover character carries only 6 bits, which cannot hold a byte, so no valid
        // encoding has that length.
        if (remainder == 1)
        {
            return null;
        }
        var standard = str.Replace('-', '+').Replace('_', '/');
        if (remainder > 0)
        {
            // Padding is added here only so Convert.FromBase64String accepts the input; the
            // canonical check below compares against the unpadded original.
            standard += new string('=', 4 - remainder);
        }
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(standard);
        }
        catch (FormatException)
        {
            return null;
        }
        // Strictly canonical: re-encoding must reproduce the exact input (no dangling bits, no padding).
        return Base64UrlEncode(bytes) == str ? bytes : null;
    }

    // ---------- Base-64 (RFC 4648, padded) ----------

    public static byte[]? Base64Decode(string str)
    {
        if (str.Length % 4 != 0)
        {
            return null;
        }
        foreach (var ch in str)
        {
            bool inAlphabet = ch is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '+' or '/' or '=';
            if (!inAlphabet)
            {
                return null;
            }
        }
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(str);
        }
        catch (FormatException)
        {
            return null;
        }
        // Padded base64 is also round-tripped, so trailing bits and padding must be canonical.
        return Convert.ToBase64String(bytes) == str ? bytes : null;
    }

    // ---------- Base32 RFC 4648, no padding ----------

    /// <summary>RFC 4648 base32 alphabet 'A'-'Z','2'-'7', no padding.</summary>
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Base32Encode(ReadOnlySpan<byte> data)
    {
        var builder = new StringBuilder((data.Length * 8 + 4) / 5);
        uint value = 0;
        int bits = 0;
        foreach (var b in data)
        {
            // The value keeps shifting left across bytes and high bits fall off the uint; at most
            // 12 pending bits are read at a time, so only the low bits matter.
            value = (value << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                builder.Append(Base32Alphabet[(int)((value >>> bits) & 31)]);
            }
        }
        if (bits > 0)
        {
            // Leftover bits are moved to the top of a final 5-bit group with zero fill, which
            // matches the trailing-bit check in Base32Decode.
            builder.Append(Base32Alphabet[(int)((value << (5 - bits)) & 31)]);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Decodes RFC 4648 base32, case-insensitive, skipping space, tab, CR and LF.
    /// Null for any other character outside the alphabet (padding included),
    /// any impossible unpadded length (mod 8 == 1, 3, or 6), or nonzero trailing
    /// bits.
    /// </summary>
    public static byte[]? Base32Decode(string text)
    {
        var values = new List<int>(text.Length);
        foreach (var ch in text)
        {
            if (ch is ' ' or '\n' or '\r' or '\t')
            {
                continue;
            }
            var index = Base32Alphabet.IndexOf(char.ToUpperInvariant(ch));
            if (index < 0)
            {
                return null;
            }
            values.Add(index);
        }
        int remainder = values.Count % 8;
        // An unpadded group of 1, 3 or 6 characters cannot end on a byte boundary, since 5, 15 and
        // 30 bits leave a partial byte with too many spare bits.
        if (remainder is 1 or 3 or 6)
        {
            return null;
        }
        var bytes = new List<byte>(values.Count * 5 / 8);
        int buffer = 0;
        int bits = 0;
        foreach (var v in values)
        {
            // The buffer is never cleared, so older bits shift past the top of the int; only the
            // low bits are read, so the loss does not matter.
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)((buffer >> bits) & 0xFF));
            }
        }
        // Leftover bits below a full byte must be zero, so each byte string has exactly one
        // accepted encoding and re-encoded tokens match bit for bit.
        if (bits > 0 && (buffer & ((1 << bits) - 1)) != 0)
        {
            return null;
        }
        return bytes.ToArray();
    }

    // ---------- Canonical Pad JSON ----------

    public static byte[] CanonicalJson(JObj obj) => PadJson.Write(obj, canonical: true);

    public static string CanonicalJsonString(JObj obj) => Encoding.UTF8.GetString(CanonicalJson(obj));

    // ---------- SHA-256 ----------

    public static string Sha256Hex(ReadOnlySpan<byte> data) => HexEncode(SHA256.HashData(data));

    public static string Sha256Hex(string utf8) => Sha256Hex(Encoding.UTF8.GetBytes(utf8));

    // ---------- Size-class padding ----------

    /// <summary>
    /// padded = BE32(len) ++ plaintext ++ zeros up to the smallest multiple of 256
    /// (at most 16384) with padded.Length + 16 == boundary.
    /// Returns the padded bytes and the chosen total padded ciphertext size.
    /// Empty plaintext is malformed.
    /// </summary>
    public static (byte[] Padded, int ExpectedSz) PadPlaintext(byte[] plaintext)
    {
        if (plaintext.Length == 0)
        {
            throw new RelayCoreException(RelayCoreErrorKind.EmptyPlaintext);
        }
        if (plaintext.Length > MaxSinglePlaintext)
        {
            throw RelayCoreException.WithCount(RelayCoreErrorKind.OversizePlaintext, plaintext.Length);
        }
        // Rounds 4-byte prefix + plaintext + 16-byte tag up to a multiple of 256. Example: 300
        // bytes gives 320, so the boundary is 512 and the padded array is 496 bytes.
        int boundary = (((4 + plaintext.Length + TagLength) + SizeClassStep - 1)
            / SizeClassStep) * SizeClassStep;
        // With at most 12288 plaintext bytes the boundary stays at or below 12544, so this check
        // only acts as a guard if the limits change.
        if (boundary > MaxCiphertext)
        {
            throw RelayCoreException.WithCount(RelayCoreErrorKind.OversizeCiphertext, boundary);
        }
        // The array is zero-filled on allocation, and those zeros are the padding that
        // UnpadPlaintext requires.
        var padded = new byte[boundary - TagLength];
        uint length = (uint)plaintext.Length;
        padded[0] = (byte)((length >> 24) & 0xFF);
        padded[1] = (byte)((length >> 16) & 0xFF);
        padded[2] = (byte)((length >> 8) & 0xFF);
        padded[3] = (byte)(length & 0xFF);
        Buffer.BlockCopy(plaintext, 0, padded, 4, plaintext.Length);
        // Padded.Length + 16 == boundary: already an exact multiple of the size step.
        return (padded, boundary);
    }

    /// <summary>
    /// Inverts <see cref="PadPlaintext"/>. Throws InvalidPadding for an impossible
    /// padded length, a length prefix out of the plaintext range, or a non-zero
    /// padding byte; OversizeCiphertext/InvalidSizeAlignment for a bad ExpectedSz.
    /// </summary>
    public static byte[] UnpadPlaintext(byte[] padded, int expectedSz)
    {
        if (expectedSz > MaxCiphertext)
        {
            throw RelayCoreException.WithCount(RelayCoreErrorKind.OversizeCiphertext, expectedSz);
        }
        // This rejects zero, negative and non-multiple sizes before they are compared with the
        // padded length below.
        if (expectedSz < SizeClassStep || expectedSz % SizeClassStep != 0)
        {
            throw RelayCoreException.WithCount(RelayCoreErrorKind.InvalidSizeAlignment, expectedSz);
        }
        if (padded.Length + TagLength != expectedSz || padded.Length < 4)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidPadding);
        }
        uint length = ((uint)padded[0] << 24) | ((uint)padded[1] << 16) | ((uint)padded[2] << 8) | padded[3];
        // Written as 4u + length so the sum is unsigned; length is already capped at 12288, so it
        // cannot wrap.
        if (length < 1 || length > MaxSinglePlaintext || 4u + length > (uint)padded.Length)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidPadding);
        }
        int len = (int)length;
        // Every byte after the declared plaintext must be zero, so no two padded forms decode to
        // the same plaintext.
        for (int i = 4 + len; i < padded.Length; i++)
        {
            if (padded[i] != 0)
            {
                throw new RelayCoreException(RelayCoreErrorKind.InvalidPadding);
            }
        }
        var plaintext = new byte[len];
        Buffer.BlockCopy(padded, 4, plaintext, 0, len);
        return plaintext;
    }

    // ---------- Account tag and collapse id ----------

    /// <summary>account_tag = first 16 bytes of HMAC-SHA256(rn, utf8(account_id)).</summary>
    public static byte[] AccountTag(byte[] relayNameKey, string accountId) =>
        HMACSHA256.HashData(relayNameKey, Encoding.UTF8.GetBytes(accountId))[..16];

    /// <summary>Base64url(route ++ ca), with a 16-byte route and an 8-byte ca.</summary>
    public static string CollapseId(byte[] route, byte[] ca)
    {
        if (route.Length != 16)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "route");
        }
        if (ca.Length != 8)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "ca");
        }
        var combined = new byte[route.Length + ca.Length];
        Buffer.BlockCopy(route, 0, combined, 0, route.Length);
        Buffer.BlockCopy(ca, 0, combined, route.Length, ca.Length);
        return Base64UrlEncode(combined);
    }

    // ---------- Coarse expiry quantization ----------

    /// <summary>Smallest bucket_end(real_deadline_ms) + jitter_ms with jitter in [0, 60000].</summary>
    public static long CoarseExpiry(long realDeadlineMs, long jitterMs)
    {
        if (realDeadlineMs <= 0)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidDeadline, realDeadlineMs.ToString(CultureInfo.InvariantCulture));
        }
        if (jitterMs < 0 || jitterMs > ExpiryJitterMaxMs)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidJitter, jitterMs.ToString(CultureInfo.InvariantCulture));
        }
        try
        {
            // Rounds up to the end of the 5-minute bucket. Example: 1,000,000 ms becomes 1,200,000
            // ms, and jitter 30,000 gives 1,230,000. A deadline already on a boundary stays
            // unchanged.
            long bucketEnd = checked((realDeadlineMs + ExpiryBucketMs - 1) / ExpiryBucketMs
                                      * ExpiryBucketMs);
            // Overflow in either step is reported as an invalid deadline, not as a raw
            // OverflowException.
            return checked(bucketEnd + jitterMs);
        }
        catch (OverflowException)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidDeadline, realDeadlineMs.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>Production form: uniform random jitter in [0, 60000] ms.</summary>
    public static long CoarseExpiry(long realDeadlineMs)
    {
        // The upper bound is exclusive, so 60,001 makes 60,000 reachable, matching the inclusive
        // jitter range checked above.
        long jitter = RandomNumberGenerator.GetInt32(0, 60_001);
        return CoarseExpiry(realDeadlineMs, jitter);
    }

    // ---------- Render state hash and policy ----------

    /// <summary>Canonical Pad JSON of the render field set, and its lowercase hex SHA-256.</summary>
    public static (string CanonicalJson, string Hash) RenderStateHash(JObj render)
    {
        var text = CanonicalJsonString(render);
        return (text, Sha256Hex(text));
    }

    /// <summary>Throws when complete = false (or absent) but actions are non-empty.</summary>
    public static void ValidateRenderPolicy(JObj render)
    {
        // A missing or non-boolean "complete" counts as incomplete, so any actions make the render
        // invalid.
        bool complete = StrictBool(render.Get("complete")) ?? false;
        // A missing or non-array "actions" field counts as zero actions.
        int actionCount = (render.Get("actions") as JArr)?.Count ?? 0;
        if (!complete && actionCount > 0)
        {
            throw new RelayCoreException(RelayCoreErrorKind.ActionsNotAllowedOnIncompleteRender);
        }
    }

    // ---------- Signed-challenge transcripts ----------

    public static byte[] OfferTranscript(byte[] offerId, byte[] macNonce, byte[] mxPub, byte[] pxPub)
    {
        if (offerId.Length != 16 || macNonce.Length != 16 || mxPub.Length != 32 || pxPub.Length != 32)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "offerTranscript");
        }
        // The layout is domain label, offerId (16), macNonce (16), mxPub (32), pxPub (32). The
        // fixed lengths are checked above, so the byte order alone defines the transcript.
        var result = new byte[RelayConstants.OfferSigDomain.Length + 16 + 16 + 32 + 32];
        int offset = 0;
        Buffer.BlockCopy(RelayConstants.OfferSigDomain, 0, result, offset, RelayConstants.OfferSigDomain.Length);
        offset += RelayConstants.OfferSigDomain.Length;
        Buffer.BlockCopy(offerId, 0, result, offset, offerId.Length); offset += offerId.Length;
        Buffer.BlockCopy(macNonce, 0, result, offset, macNonce.Length); offset += macNonce.Length;
        Buffer.BlockCopy(mxPub, 0, result, offset, mxPub.Length); offset += mxPub.Length;
        Buffer.BlockCopy(pxPub, 0, result, offset, pxPub.Length);
        return result;
    }

    public static byte[] ClaimTranscript(byte[] routeId, byte[] claimNonce)
    {
        if (routeId.Length != 16 || claimNonce.Length != 16)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidFieldLength, "claimTranscript");
        }
        var result = new byte[RelayConstants.ClaimSigDomain.Length + 16 + 16];
        int offset = 0;
        Buffer.BlockCopy(RelayConstants.ClaimSigDomain, 0, result, offset, RelayConstants.ClaimSigDomain.Length);
        offset += RelayConstants.ClaimSigDomain.Length;
        Buffer.BlockCopy(routeId, 0, result, offset, routeId.Length); offset += routeId.Length;
        Buffer.BlockCopy(claimNonce, 0, result, offset, claimNonce.Length);
        return result;
    }

    // ---------- Direct HTTP request and authorization-grant signing / verification ----------

    /// <summary>SHA-256 hex of the body, assembled into the signed request message.</summary>
    public static byte[] HttpRequestMessage(string method, string path, byte[] body, string ts, string nonce)
    {
        var bodySha = Sha256Hex(body);
        // Fields are joined with newlines and the body is included only as its SHA-256 hex.
        // Method, path, ts and nonce are not checked here, so a newline inside one could shift the
        // field boundaries.
        var text = $"{RequestSigLabel}\n{method}\n{path}\n{bodySha}\n{ts}\n{nonce}";
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>
    /// Grants are signed over the grant context followed by CanonicalJson(payload);
    /// payload and signature are written as unpadded base32. Returns the exact payload
    /// JSON, the 64-byte signature, and the display "ORBAWAY-" + payloadB32 + "." +
    /// signatureB32 token string.
    /// </summary>
    public static (string PayloadJson, byte[] Signature, string DisplayToken) IssueGrant(
        JObj payload, RelaySigningKeyPair signingKey)
    {
        var jsonBytes = CanonicalJson(payload);
        // The grant context is placed before the JSON so the signature binds to this use;
        // VerifyGrantRaw builds the same byte sequence.
        var signedBytes = new byte[RelayConstants.GrantContext.Length + jsonBytes.Length];
        Buffer.BlockCopy(RelayConstants.GrantContext, 0, signedBytes, 0, RelayConstants.GrantContext.Length);
        Buffer.BlockCopy(jsonBytes, 0, signedBytes, RelayConstants.GrantContext.Length, jsonBytes.Length);
        var signature = signingKey.Sign(signedBytes);

        // The signed bytes are the exact canonical JSON, so the token carries those bytes and not
        // a re-serialization.
        var display = GrantPrefix
            + Base32Encode(jsonBytes) + "." + Base32Encode(signature);
        return (Encoding.UTF8.GetString(jsonBytes), signature, display);
    }

    /// <summary>
    /// Parses and authenticates a display token, returning the exact payload JSON bytes.
    /// Throws MalformedGrant for any structural break, InvalidSignature on a
    /// signature mismatch.
    /// </summary>
    public static byte[] VerifyGrantRaw(string token, byte[] publicKeyRaw)
    {
        if (!token.StartsWith(GrantPrefix, StringComparison.Ordinal))
        {
            throw new RelayCoreException(RelayCoreErrorKind.MalformedGrant);
        }
        var rest = token[GrantPrefix.Length..];
        // Exactly one dot must follow the prefix; extra dots make the token malformed.
        var parts = rest.Split('.');
        if (parts.Length != 2)
        {
            throw new RelayCoreException(RelayCoreErrorKind.MalformedGrant);
        }
        var payloadBytes = Base32Decode(parts[0]);
        var signature = Base32Decode(parts[1]);
        // An Ed25519 signature is 64 bytes; other lengths are rejected before verification.
        if (payloadBytes == null || signature == null || signature.Length != 64)
        {
            throw new RelayCoreException(RelayCoreErrorKind.MalformedGrant);
        }
        var signedBytes = new byte[RelayConstants.GrantContext.Length + payloadBytes.Length];
        Buffer.BlockCopy(RelayConstants.GrantContext, 0, signedBytes, 0, RelayConstants.GrantContext.Length);
        Buffer.BlockCopy(payloadBytes, 0, signedBytes, RelayConstants.GrantContext.Length, payloadBytes.Length);
        if (!RelaySigningKeyPair.Verify(signature, signedBytes, publicKeyRaw))
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidSignature);
        }
        // The payload bytes are returned exactly as signed, so callers parse what was
        // authenticated.
        return payloadBytes;
    }

    /// <summary>
    /// Authenticates a display token and, when a time is supplied, checks it against
    /// the grant's expiry and entitlement end.
    /// </summary>
    public static RelayGrantPayload VerifyGrant(string token, byte[] publicKeyRaw, long? nowMs = null)
    {
        var raw = VerifyGrantRaw(token, publicKeyRaw);
        var payload = new RelayGrantPayload(raw);
        if (nowMs is { } now)
        {
            // Both expiry and entitlement end are checked with strict greater-than, so a grant is
            // still valid at the exact millisecond of either limit.
            if (now > payload.ExpiresAtMs)
            {
                throw RelayCoreException.Expired(payload.ExpiresAtMs, now);
            }
            if (now > payload.EntitledUntilMs)
            {
                throw RelayCoreException.Expired(payload.EntitledUntilMs, now);
            }
        }
        return payload;
    }

    /// <summary>
    /// Tries each well-formed key in order; a signature mismatch moves on to the next
    /// key. Throws the last signature failure when none verify, or InvalidKeyLength
    /// when no well-formed key is given.
    /// </summary>
    public static RelayGrantPayload VerifyGrant(
        string token, IEnumerable<byte[]> publicKeysRaw, long? nowMs = null)
    {
        RelayCoreException? lastFailure = null;
        bool sawWellFormed = false;
        foreach (var key in publicKeysRaw)
        {
            // Keys that are not 32 bytes are skipped silently and do not count as tried keys.
            if (key.Length != Ed25519KeyLength)
            {
                continue;
            }
            sawWellFormed = true;
            try
            {
                return VerifyGrant(token, key, nowMs);
            }
            catch (RelayCoreException ex) when (ex.Kind == RelayCoreErrorKind.InvalidSignature)
            {
                lastFailure = ex;
            }
        }
        if (!sawWellFormed)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidKeyLength);
        }
        // lastFailure is always set once a well-formed key has been tried, so the fallback here is
        // defensive.
        throw lastFailure ?? new RelayCoreException(RelayCoreErrorKind.InvalidSignature);
    }

    /// <summary>
    /// Values above 0 and below 10^12 are taken as Unix seconds and converted to
    /// milliseconds; others pass through unchanged.
    /// </summary>
    public static long NormalizeUnixMs(long timestamp) =>
        timestamp is > 0 and < 1_000_000_000_000 ? timestamp * 1_000L : timestamp;

    /// <summary>
    /// Reads the "exp" field of a grant token's payload, in milliseconds, without
    /// checking the signature; null when the token or field cannot be read.
    /// </summary>
    public static long? DecodeGrantExpiryMs(string token)
    {
        if (string.IsNullOrEmpty(token) || !token.StartsWith(GrantPrefix, StringComparison.Ordinal))
        {
            return null;
        }
        var rest = token[GrantPrefix.Length..];
        int dot = rest.IndexOf('.');
        // A dot at position 0 means an empty payload, which is treated as unreadable.
        if (dot <= 0)
        {
            return null;
        }
        var payloadBytes = Base32Decode(rest[..dot]);
        if (payloadBytes == null)
        {
            return null;
        }
        // No signature is checked here, so the result is only informative and must not gate
        // access.
        if (PadJson.ParseOrNothing(payloadBytes) is not JObj payload)
        {
            return null;
        }
        if (StrictInt64(payload.Get("exp")) is not long seconds)
        {
            return null;
        }
        return RelayCoding.NormalizeUnixMs(seconds);
    }

}

/// <summary>Per-route replay window value returned by validation and acceptance.</summary>
public readonly record struct RelayReplayAcceptance(ulong Counter, ulong PreviousLast, ulong SkippedCount, bool IsLargeGap);

/// <summary>
/// Per-route receive counter window that rejects zero and replayed counters.
/// </summary>
public struct RelayReplayWindow
{
    private const ulong LargeGapThreshold = 64;

    public ulong LastCounter { get; private set; }

    public RelayReplayWindow(ulong lastCounter = 0)
    {
        LastCounter = lastCounter;
    }

    /// <summary>Counter 0 is invalid; counters at or below the last accepted one are replays.</summary>
    public readonly RelayReplayAcceptance Validate(ulong counter)
    {
        if (counter == 0)
        {
            throw new RelayCoreException(RelayCoreErrorKind.InvalidCounter, "0");
        }
        if (counter <= LastCounter)
        {
            throw RelayCoreException.ReplayedCounter(counter, LastCounter);
        }
        // counter is greater than LastCounter, so this cannot underflow. Example: last 5 and
        // counter 8 gives 2 skipped.
        ulong skipped = counter - LastCounter - 1;
        // A gap counts as large only when more than 64 counters are skipped; exactly 64 does not.
        return new RelayReplayAcceptance(counter, LastCounter, skipped, skipped > LargeGapThreshold);
    }

    public RelayReplayAcceptance Accept(ulong counter)
    {
        // Validate throws before any state changes, so a rejected counter leaves LastCounter as it
        // was.
        var acceptance = Validate(counter);
        LastCounter = counter;
        return acceptance;
    }
}

/// <summary>
/// Persisted per-route send/receive sequence counters: a fresh route
/// starts at {1, 0}.
/// </summary>
public struct RelayRouteCounters : IEquatable<RelayRouteCounters>
{
    public ulong NextSendCtr { get; set; }

    public ulong LastRecvCtr { get; set; }

    /// <summary>
    /// Send counters start at 1 because the replay window rejects counter 0; receive starts at 0 so
    /// the first valid counter, 1, is accepted.
    /// </summary>
    public RelayRouteCounters(ulong nextSendCtr = 1, ulong lastRecvCtr = 0)
    {
        NextSendCtr = nextSendCtr;
        LastRecvCtr = lastRecvCtr;
    }

    public bool Equals(RelayRouteCounters other) =>
        NextSendCtr == other.NextSendCtr && LastRecvCtr == other.LastRecvCtr;
}
