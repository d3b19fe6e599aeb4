/*
 * Holds the fixed sizes, limits, time windows and domain-separation strings for version 2 of the
 * relay envelope, plus the decoded set of production away-signer public keys. Every value is
 * either a compile-time constant or set once by the static initializer, so any relay code can
 * share them without coordination.
 */
namespace Veltaro.PhonePad.Relay;

using System.Text;
using Veltaro.PhonePad;

/// <summary>Wire/crypto constants for relay v2.</summary>
public static class RelayConstants
{
    public const int EnvelopeVersion = 2;
    public const int MaxPlaintextBytes = 12288;
    public const int MaxCiphertextBytes = 16384;
    public const int PadQuantum = 256;
    public const int AeadTagBytes = 16;
    public const int LengthPrefixBytes = 4;
    public const int MaxPushRenderBytes = 1536;

    /// <summary>
    /// In milliseconds: 300_000 is five minutes, 60_000 is one minute and 900_000 is fifteen
    /// minutes.
    /// </summary>
    public const long CoarseBucketMs = 300_000L;
    public const long CoarseMaxJitterMs = 60_000L;
    public const long MaxClockSkewMs = 900_000L;
    public const ulong CounterGapThreshold = 64UL;

    public const int RouteIdBytes = 16;
    public const int EnvelopeIdBytes = 16;
    public const int CollapseTokenBytes = 8;
    public const int NonceBytes = 12;
    public const int KeyBytes = 32;
    public const int SignatureBytes = 64;
    public const int OfferIdBytes = 16;
    public const int MacNonceBytes = 16;
    public const int ClaimNonceBytes = 16;
    public const int RouteTokenBytes = 32;
    public const int AccountTagBytes = 16;

    public const string HttpSigDomain = "veltaro-relay/1";

    /// <summary>HKDF salt domain (bytes '/2').</summary>
    public static readonly byte[] SaltDomain = Encoding.UTF8.GetBytes("veltaro-relay/2");
    public static readonly byte[] AuthInfo = Encoding.UTF8.GetBytes("veltaro-relay/2/auth");
    public static readonly byte[] MsgInfo = Encoding.UTF8.GetBytes("veltaro-relay/2/msg");
    public static readonly byte[] OfferSigDomain = Encoding.UTF8.GetBytes("veltaro-relay-offer/1");
    public static readonly byte[] ClaimSigDomain = Encoding.UTF8.GetBytes("veltaro-relay-claim/1");
    /// <summary>
    /// Unlike the other byte domains, GrantContext ends in a newline character, and that newline is
    /// part of its bytes.
    /// </summary>
    public static readonly byte[] GrantContext = Encoding.UTF8.GetBytes("veltaro-away-grant-v1\n");

    public const string GrantPrefix = "ORBAWAY-";
    public const string TruncatedPointerBody = "New request — open Veltaro";

    /// <summary>Production away-signer public keys (raw 32-byte Ed25519), DENC-P3 keyset.</summary>
    public static readonly string[] ProductionAwayPublicKeysBase64 =
    {
        "s88IL7B6LIs3rBgc82Lw+OIvnueQRlxL0dBbvRImoSk=",
        "qLJOjakhPb3A4rlWp7qf2jtgMbZ9E2BPXZ34qaxi43s=",
    };

    /// <summary>
    /// Decoded once when the class is initialized. A decoded key that is not exactly KeyBytes (32)
    /// long is silently dropped, while a string that is not valid base64 makes
    /// Convert.FromBase64String throw and fails type initialization.
    /// </summary>
    public static readonly byte[][] ProductionAwayPublicKeys =
        ProductionAwayPublicKeysBase64.Select(s => Convert.FromBase64String(s)).Where(k => k.Length == KeyBytes).ToArray();
}
