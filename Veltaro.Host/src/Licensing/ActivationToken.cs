using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host.Licensing;

/// <summary>What the licensing server signs: which key and machine the licence is for,
/// and the window in which it can be trusted.</summary>
public sealed record ActivationPayload(int Version, string Label, string KeyHash, string MachineID, long IssuedAt, long ExpiresAt)
{
    /// <summary>Whether the check-in is due, thirty days after issue. The pure half of a refresh check, kept out of <see cref="LicenseActivator.CheckIfDue"/> so it is testable directly.</summary>
    public bool CheckInDue(long now) => now >= IssuedAt + 2592000;
}

/// <summary>Why a token was refused. The activator folds these into a user-facing message;
/// the kind stays available so the window can say something more specific than a
/// generic invalid-licence screen.</summary>
public sealed class ActivationTokenException(ActivationTokenFailure failure) : Exception(failure.ToString())
{
    public ActivationTokenFailure Failure { get; } = failure;
}

/// <summary>
/// Issuing and verification of signed activation tokens.
/// </summary>
public static class ActivationToken
{
    public const string Prefix = "ORBACT-";

    /// <summary>The context string that domain-separates activation tokens from other signed data.</summary>
    public static readonly byte[] Context = "veltaro-activation-v1\n"u8.ToArray();

    /// <summary>Ed25519 fixes the signature at 64 bytes. Checking it first also bounds the work an attacker can make us do before we know the token is genuine.</summary>
    private const int SignatureBytes = 64;

    /// <summary>
    /// Sixty days. A token's expiry must be exactly this far after its issue time.
    /// </summary>
    private const long LifetimeSeconds = 5184000;

    /// <summary>
    /// The one place that issues tokens: signs the canonical payload under the
    /// activation context.
    /// </summary>
    public static string Issue(ActivationPayload payload, byte[] privateKeySeed)
    {
        var canonical = CanonicalPayloadBytes(payload);
        // The context is put in front before signing, so the same canonical bytes signed for
        // another purpose do not verify as an activation token.
        var signed = Context.Concat(canonical).ToArray();
        var signature = LicenseKey.Sign(privateKeySeed, signed);
        // The shape is prefix, Base32 payload, dot, Base32 signature. The Base32 alphabet has no
        // dot, so the split in Verify finds exactly two parts.
        return Prefix + Base32.Encode(canonical) + "." + Base32.Encode(signature);
    }

    /// <summary>
    /// Validates once. Every failure mode is distinct in the exception and all of them
    /// lead to the same verdict at the caller: not licensed.
    /// </summary>
    public static ActivationPayload Verify(string token, IReadOnlyList<string> publicKeysBase64, string keyHash, string machineID, long now)
    {
        if (!token.StartsWith(Prefix, StringComparison.Ordinal)) throw new ActivationTokenException(ActivationTokenFailure.Malformed);
        var parts = token[Prefix.Length..].Split('.');
        // Any part count other than two, or a part that is not strict Base32, ends up as
        // Malformed.
        var canonical = parts.Length == 2 ? Base32.Decode(parts[0]) : null;
        var signature = parts.Length == 2 ? Base32.Decode(parts[1]) : null;
        if (canonical is null || signature is null || signature.Length != SignatureBytes) throw new ActivationTokenException(ActivationTokenFailure.Malformed);

        var signed = Context.Concat(canonical).ToArray();
        // Any one of the listed keys may have signed. Entries that will not parse are skipped, not
        // fatal, so one bad entry does not reject tokens that a good key signed.
        var genuine = publicKeysBase64.Any(encoded =>
        {
            if (ParsePublicKey(encoded) is not { } key) return false;
            return LicenseKey.VerifySignature(key, signed, signature);
        });
        if (!genuine) throw new ActivationTokenException(ActivationTokenFailure.Signature);

        ActivationPayload payload;
        // The payload is decoded only after the signature passes. Bad JSON inside a genuinely
        // signed token is still reported as Malformed.
        try { payload = DecodePayload(canonical); }
        catch (JsonException) { throw new ActivationTokenException(ActivationTokenFailure.Malformed); }

        // The claims must bind to this key and machine, and the lifetime must be the fixed one.
        if (payload.Version != 1 || payload.Label.Length == 0
            || payload.KeyHash != keyHash || payload.MachineID != machineID
            || payload.IssuedAt <= 0 || payload.ExpiresAt != payload.IssuedAt + LifetimeSeconds)
            throw new ActivationTokenException(ActivationTokenFailure.Binding);
        // A token expires at ExpiresAt itself. For example, issued at 1000 it expires at 5185000,
        // and a now of 5185000 already fails.
        if (now >= payload.ExpiresAt) throw new ActivationTokenException(ActivationTokenFailure.Expired);

        return payload;
    }

    /// <summary>
    /// The 16 characters that bind a token to one key: SHA-256 of the key's own
    /// signature segment, Base32-encoded and truncated.
    /// </summary>
    public static string KeyHash(string key)
    {
        // Whitespace is stripped before the prefix test. Upper-casing makes the prefix match
        // case-insensitive.
        var normalised = LicenseKey.StripWhitespace(key);
        // Only the canonical companion form "VELTARO-..." (starts-with, not contains,
        // so a suffix-splice fails).
        if (!normalised.ToUpperInvariant().StartsWith("VELTARO-", StringComparison.Ordinal))
            throw new ActivationTokenException(ActivationTokenFailure.Malformed);
        // The key's final dot-separated token is its 64-byte signature. A token over the
        // short key string instead would be brute-forceable, since 12 characters of
        // charset carry about 60 bits.
        var final = normalised.Split('.', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
        // A 64-byte signature is 103 Base32 characters. Its SHA-256 is 32 bytes, or 52 characters,
        // of which the first 16 (80 bits) are kept.
        var signature = final is null ? null : Base32.Decode(final);
        if (signature is null || signature.Length != SignatureBytes) throw new ActivationTokenException(ActivationTokenFailure.Malformed);
        return Base32.Encode(SHA256.HashData(signature))[..16];
    }

    public static byte[] CanonicalPayloadBytes(ActivationPayload payload)
    {
        // Sorted keys, no spaces, numbers bare, strings escaped. The escaping is not
        // optional: a customer who types a quote into their name must not be able
        // to break JSON and make their own licence unverifiable.
        var json = new StringBuilder()
            .Append("{\"exp\":").Append(payload.ExpiresAt.ToString(CultureInfo.InvariantCulture))
            .Append(",\"iat\":").Append(payload.IssuedAt.ToString(CultureInfo.InvariantCulture))
            .Append(",\"k\":\"").Append(LicenseKey.EscapeJsonString(payload.KeyHash)).Append('"')
            .Append(",\"l\":\"").Append(LicenseKey.EscapeJsonString(payload.Label)).Append('"')
            .Append(",\"m\":\"").Append(LicenseKey.EscapeJsonString(payload.MachineID)).Append('"')
            .Append(",\"v\":").Append(payload.Version.ToString(CultureInfo.InvariantCulture))
            .Append('}')
            .ToString();
        // These bytes must match the issuer's exactly. Any change of field order, spacing or
        // number format makes every existing token fail its signature check.
        return Encoding.UTF8.GetBytes(json);
    }

    private static Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters? ParsePublicKey(string base64)
    {
        try
        {
            var raw = Convert.FromBase64String(base64.Trim());
            // Only a 32-byte raw key is accepted. Any other length yields null, and that entry is
            // skipped.
            return raw.Length == 32 ? new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(raw, 0) : null;
        }
        catch (FormatException) { return null; }
        catch (ArgumentException) { return null; }   // BouncyCastle: wrong length
    }

    /// <summary>
    /// Strict: a missing field is a malformed token, not an empty one. The signature
    /// covers the exact bytes we decoded, so there is nothing to gain from lenient parsing.
    /// </summary>
    private static ActivationPayload DecodePayload(byte[] bytes)
    {
        var root = JsonNode.Parse(bytes) as JsonObject ?? throw new JsonException();
        return new(
            Version: checked((int)RequiredInteger(root, "v")),
            Label: RequiredString(root, "l"),
            KeyHash: RequiredString(root, "k"),
            MachineID: RequiredString(root, "m"),
            IssuedAt: RequiredInteger(root, "iat"),
            ExpiresAt: RequiredInteger(root, "exp"));
    }

    private static string RequiredString(JsonObject root, string key) => (string?)root[key] ?? throw new JsonException();
    private static long RequiredInteger(JsonObject root, string key) => root[key] is { } node && long.TryParse(node.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
        ? value : throw new JsonException();
}
