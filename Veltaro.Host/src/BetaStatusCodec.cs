/*
 * Verify reads an outer JSON envelope holding a base64 payload and signature, checks an Ed25519
 * signature over the fixed context followed by the payload, and only then decodes the payload with
 * Decode and applies content checks. Each failure surfaces as a BetaStatusException with an error
 * kind: JSON, base64 and decode errors become Malformed, a failed check becomes BadSignature, and
 * the content checks have their own kinds. Decode builds a BetaStatusDocument through small
 * helpers, where Required readers throw JsonException on absence and Optional readers return null.
 * Because the signature is checked before decoding, content errors are only ever reported for
 * signed payloads.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Veltaro.Host;

/// <summary>Verification and decoding of signed channel documents: <c>Verify</c> is the one place a channel document is trusted.</summary>
public static class BetaStatusCodec
{
    /// <summary>The fixed signing context prepended to the payload before the signature is checked.</summary>
    public static readonly byte[] Context = "veltaro-beta-status-v1\n"u8.ToArray();

    /// <summary>
    /// publicKeyRaw must hold the 32-byte Ed25519 public key starting at offset 0, since the key
    /// parameters are read from there.
    /// </summary>
    public static BetaStatusDocument Verify(byte[] envelope, byte[] publicKeyRaw)
    {
        string? payloadText;
        string? signatureText;
        try
        {
            // A root that is an array, a number or the literal null is not an object and counts as
            // Malformed. The BetaStatusException thrown here is not one of the filtered types
            // below, so it passes through unchanged.
            if (JsonNode.Parse(envelope) is not JsonObject outer)
            {
                throw new BetaStatusException(BetaStatusError.Malformed);
            }

            // A missing key reads as null here and is rejected later by the length check, so
            // absence and an empty value fail the same way.
            payloadText = (string?)outer["payload"];
            signatureText = (string?)outer["signature"];
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
                                           or ArgumentException or NotSupportedException)
        {
            throw new BetaStatusException(BetaStatusError.Malformed);
        }

        byte[] payloadBytes;
        byte[] signature;
        try
        {
            // An absent field becomes an empty array, which the check below turns into Malformed;
            // text that is not valid base64 throws FormatException instead.
            payloadBytes = payloadText == null ? [] : Convert.FromBase64String(payloadText);
            signature = signatureText == null ? [] : Convert.FromBase64String(signatureText);
        }
        catch (FormatException)
        {
            throw new BetaStatusException(BetaStatusError.Malformed);
        }

        // Ed25519 signatures are exactly 64 bytes, so any other length is rejected before the
        // verifier runs.
        if (payloadBytes.Length == 0 || signature.Length != 64)
        {
            throw new BetaStatusException(BetaStatusError.Malformed);
        }

        var signer = new Org.BouncyCastle.Crypto.Signers.Ed25519Signer();
        signer.Init(false, new Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters(publicKeyRaw, 0));
        // The signature covers Context and then the payload, in that order; a signature made over
        // the payload alone fails, and changing Context invalidates every document signed before
        // the change.
        signer.BlockUpdate(Context, 0, Context.Length);
        signer.BlockUpdate(payloadBytes, 0, payloadBytes.Length);
        if (!signer.VerifySignature(signature))
        {
            throw new BetaStatusException(BetaStatusError.BadSignature);
        }

        BetaStatusDocument document;
        try
        {
            // Decode runs only on bytes whose signature has already passed.
            document = Decode(payloadBytes);
        }
        // A signed payload that does not decode is still malformed.
        catch (JsonException)
        {
            throw new BetaStatusException(BetaStatusError.Malformed);
        }

        // Content checks run only once integrity and structure are settled.
        if (document.V != 1)
        {
            // Detail carries the version as invariant text, so a document with v 2 gives the raw
            // description "unsupported format v2".
            throw new BetaStatusException(BetaStatusError.UnsupportedVersion, document.V.ToString(CultureInfo.InvariantCulture));
        }

        // The comparison is ordinal and exact, so a channel of "Beta" or "beta " is rejected.
        if (document.Channel != "beta")
        {
            throw new BetaStatusException(BetaStatusError.WrongChannel);
        }

        // Zero and negative values are both rejected.
        if (document.IssuedAt is <= 0)
        {
            throw new BetaStatusException(BetaStatusError.Malformed);
        }

        // Both values are compared as raw integers in the same unit: with issuedAt 1000, a
        // latestReleasedAt of 1001 is rejected while 1000 passes.
        if (document.LatestReleasedAt is { } releasedAt && releasedAt > document.IssuedAt)
        {
            throw new BetaStatusException(BetaStatusError.ReleasedAtAfterIssuedAt);
        }

        // Every named version must parse as a dotted numeric version.
        foreach (var named in NamedVersions(document))
        {
            // Only the top-level version fields are walked; the first name that fails is reported
            // as Detail.
            if (!BetaStatus.IsDottedVersion(named))
            {
                throw new BetaStatusException(BetaStatusError.MalformedVersion, named);
            }
        }

        return document;
    }

    /// <summary>
    /// Yields the latest, previous and withdrawn names in that order, lazily, skipping any that are
    /// absent.
    /// </summary>
    private static IEnumerable<string> NamedVersions(BetaStatusDocument document)
    {
        if (document.LatestVersion is { } latest)
        {
            yield return latest;
        }

        if (document.PreviousVersion is { } previous)
        {
            yield return previous;
        }

        // A missing list is treated as empty.
        foreach (var version in document.WithdrawnVersions ?? [])
        {
            yield return version;
        }
    }

    // MARK: Decoding

    /// <summary>Decodes a payload into a document; a missing required key, an unknown state or a non-integer number throws <see cref="JsonException"/>.</summary>
    public static BetaStatusDocument Decode(byte[] payload)
    {
        // Text that is not JSON also throws JsonException from the parser, so both cases reach
        // Verify's Malformed mapping.
        var root = JsonNode.Parse(payload) as JsonObject
            ?? throw new JsonException();
        // Key names are case-sensitive, and a state other than the two listed aborts the whole
        // decode.
        return new BetaStatusDocument
        {
            V = RequiredInt(root, "v"),
            Channel = RequiredString(root, "channel"),
            State = RequiredString(root, "state") switch
            {
                "active" => BetaServerState.Active,
                "update_required" => BetaServerState.UpdateRequired,
                _ => throw new JsonException()
            },
            MinVersion = OptionalString(root, "minVersion"),
            Message = OptionalString(root, "message"),
            DownloadURL = OptionalString(root, "downloadURL"),
            IssuedAt = RequiredInt(root, "issuedAt"),
            NotAfter = OptionalLong(root, "notAfter"),
            LatestVersion = OptionalString(root, "latestVersion"),
            LatestReleasedAt = OptionalLong(root, "latestReleasedAt"),
            PreviousVersion = OptionalString(root, "previousVersion"),
            WithdrawnVersions = OptionalStrings(root, "withdrawnVersions"),
            Windows = root["windows"] is JsonObject windows ? new BetaStatusWindowsSection
            {
                Raw = windows,
                LatestVersion = OptionalString(windows, "latestVersion"),
                LatestReleasedAt = OptionalString(windows, "latestReleasedAt"),
                MsiUrl = OptionalString(windows, "msiUrl"),
                MsiSha256 = OptionalString(windows, "msiSha256"),
                MsiSize = OptionalLong(windows, "msiSize"),
                Message = OptionalString(windows, "message"),
                MinVersion = OptionalString(windows, "minVersion"),
                PreviousVersion = OptionalString(windows, "previousVersion"),
                WithdrawnVersions = OptionalStrings(windows, "withdrawnVersions"),
                // Anything but a string reads the slot as absent.
                Trial = windows["trial"] is JsonValue { } trial && trial.TryGetValue<string>(out var value) ? value : null,
            } : null,
            Store = root["store"] is JsonObject store ? new BetaStatusStoreSection
            {
                Raw = store,
                LatestVersion = OptionalString(store, "latestVersion"),
                LatestReleasedAt = OptionalString(store, "latestReleasedAt"),
                Message = OptionalString(store, "message"),
                MinVersion = OptionalString(store, "minVersion"),
                PreviousVersion = OptionalString(store, "previousVersion"),
                WithdrawnVersions = OptionalStrings(store, "withdrawnVersions"),
            } : null,
            Enterprise = root["enterprise"] is JsonObject enterprise ? new BetaStatusEnterpriseSection
            {
                Raw = enterprise,
                Windows = EnterpriseRelease(enterprise["windows"]),
            } : null,
        };
    }

    /// <summary>
    /// Builds a release only when latest-version, file and sha256 are strings and size parses as an
    /// integer; otherwise it returns null rather than throwing, so a bad enterprise entry leaves
    /// Windows empty without failing the document.
    /// </summary>
    private static BetaStatusEnterpriseRelease? EnterpriseRelease(JsonNode? node) =>
        node is JsonObject release
        && LenientString(release, "latest-version") is { } version
        && LenientString(release, "file") is { } file
        && LenientString(release, "sha256") is { } sha256
        && release["size"] is { } size && ParseInteger(size) is { } byteSize
            ? new BetaStatusEnterpriseRelease
            {
                LatestVersion = version,
                File = file,
                Sha256 = sha256,
                Size = byteSize,
                ReleasedAt = LenientString(release, "released-at"),
            }
            : null;

    /// <summary>
    /// A value of any other JSON type reads as null instead of throwing.
    /// </summary>
    private static string? LenientString(JsonObject root, string key) =>
        root[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    /// <summary>
    /// An absent key or a JSON null throws JsonException.
    /// </summary>
    private static string RequiredString(JsonObject root, string key) => (string?)root[key] ?? throw new JsonException();
    /// <summary>
    /// Parses the value through ParseInteger and narrows it to int, so "v": 1 gives 1, and a value
    /// such as 1.5 throws JsonException.
    /// </summary>
    private static int RequiredInt(JsonObject root, string key) =>
        checked((int)(root[key] is { } node && ParseInteger(node) is { } value ? value : throw new JsonException()));
    /// <summary>
    /// An absent key and a JSON null both read as null.
    /// </summary>
    private static string? OptionalString(JsonObject root, string key) => (string?)root[key];
    /// <summary>
    /// Absence reads as null, but a present value that is not an integer, such as 4.2, throws
    /// JsonException.
    /// </summary>
    private static long? OptionalLong(JsonObject root, string key) =>
        root[key] is not { } node ? null : ParseInteger(node) ?? throw new JsonException();
    /// <summary>
    /// A non-array reads as null; JSON null entries are dropped, so ["1.0", null] yields a
    /// one-element array.
    /// </summary>
    private static string[]? OptionalStrings(JsonObject root, string key) =>
        root[key] is JsonArray array ? [.. array.Where(item => item is not null).Select(item => (string?)item).OfType<string>()] : null;

    /// <summary>
    /// Reads a value's text as a 64-bit integer; anything that is not a value or does not
    /// parse as one reads as <c>null</c>.
    /// </summary>
    private static long? ParseInteger(JsonNode node) =>
        node is JsonValue value && long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed)
            ? parsed
            : null;
}
