/*
 * Holds the decoded form of a channel document: the top-level fields plus optional Windows, store
 * and enterprise sections, each of which keeps the raw JSON object it was read from. Equality
 * compares top-level fields by value and compares sections by a deep comparison of their raw JSON,
 * so sections that differ only in keys that have no typed property still make two documents
 * unequal. GetHashCode combines four fields that Equals also compares, so equal documents hash
 * alike. BetaStatusException carries an error kind and a detail, and logs its raw description as
 * soon as it is constructed.
 */
using System.Text.Json.Nodes;

namespace Veltaro.Host;

/// <summary>
/// The Windows section of a channel document, with its raw JSON kept for comparison.
/// </summary>
public sealed class BetaStatusWindowsSection
{
    /// <summary>
    /// Equality looks at this object, not at the typed properties below.
    /// </summary>
    public required JsonObject Raw { get; init; }
    public string? LatestVersion { get; init; }
    /// <summary>
    /// Unlike the top-level long, this is text; BetaUpdateNotice reads it through
    /// BetaStatusChecker.ParseIso.
    /// </summary>
    public string? LatestReleasedAt { get; init; }
    public string? MsiUrl { get; init; }
    public string? MsiSha256 { get; init; }
    public long? MsiSize { get; init; }
    public string? Message { get; init; }
    public string? MinVersion { get; init; }
    public string? PreviousVersion { get; init; }
    public string[]? WithdrawnVersions { get; init; }
    /// <summary>
    /// Null when the slot is absent or holds anything other than a string.
    /// </summary>
    public string? Trial { get; init; }
}

public sealed class BetaStatusStoreSection
{
    public required JsonObject Raw { get; init; }
    public string? LatestVersion { get; init; }
    public string? LatestReleasedAt { get; init; }
    public string? Message { get; init; }
    public string? MinVersion { get; init; }
    public string? PreviousVersion { get; init; }
    public string[]? WithdrawnVersions { get; init; }
}

/// <summary>
/// Decode creates this only when all four required values are present, so they are always set.
/// </summary>
public sealed class BetaStatusEnterpriseRelease
{
    public required string LatestVersion { get; init; }
    public required string File { get; init; }
    public required string Sha256 { get; init; }
    public required long Size { get; init; }
    public string? ReleasedAt { get; init; }
}

public sealed class BetaStatusEnterpriseSection
{
    public required JsonObject Raw { get; init; }
    public BetaStatusEnterpriseRelease? Windows { get; init; }
}

/// <summary>One decoded channel document, trusted only after its signature verified — decoding alone authenticates nothing.</summary>
public sealed class BetaStatusDocument : IEquatable<BetaStatusDocument>
{
    public required int V { get; init; }
    public required string Channel { get; init; }
    public required BetaServerState State { get; init; }
    public string? MinVersion { get; init; }
    public string? Message { get; init; }
    public string? DownloadURL { get; init; }
    /// <summary>
    /// BetaUpdateNotice compares this with ToUnixTimeSeconds, so it is read as seconds since the
    /// Unix epoch.
    /// </summary>
    public required long IssuedAt { get; init; }

    public long? NotAfter { get; init; }
    public string? LatestVersion { get; init; }
    public long? LatestReleasedAt { get; init; }
    public string? PreviousVersion { get; init; }
    public string[]? WithdrawnVersions { get; init; }

    public BetaStatusWindowsSection? Windows { get; init; }
    public BetaStatusStoreSection? Store { get; init; }
    public BetaStatusEnterpriseSection? Enterprise { get; init; }

    /// <summary>
    /// A null withdrawn list equals an empty one, but order matters, so ["1", "2"] and ["2", "1"]
    /// differ. Each section must be present on both sides or on neither before its raw JSON is
    /// compared.
    /// </summary>
    public bool Equals(BetaStatusDocument? other) =>
        other is not null && V == other.V && Channel == other.Channel && State == other.State
        && MinVersion == other.MinVersion && Message == other.Message && DownloadURL == other.DownloadURL
        && IssuedAt == other.IssuedAt && NotAfter == other.NotAfter && LatestVersion == other.LatestVersion
        && LatestReleasedAt == other.LatestReleasedAt && PreviousVersion == other.PreviousVersion
        && (WithdrawnVersions ?? []).SequenceEqual(other.WithdrawnVersions ?? [])
        && (Windows is null) == (other.Windows is null)
        && (Windows is null || JsonNode.DeepEquals(Windows.Raw, other.Windows!.Raw))
        && (Store is null) == (other.Store is null)
        && (Store is null || JsonNode.DeepEquals(Store.Raw, other.Store!.Raw))
        && (Enterprise is null) == (other.Enterprise is null)
        && (Enterprise is null || JsonNode.DeepEquals(Enterprise.Raw, other.Enterprise!.Raw));

    public override bool Equals(object? obj) => obj is BetaStatusDocument document && Equals(document);
    public override int GetHashCode() => HashCode.Combine(V, Channel, State, IssuedAt);
}

public sealed class BetaStatusException : Exception
{
    /// <summary>
    /// Static, so a single hook is shared by every instance and is called from each constructor.
    /// </summary>
    public static Action<string>? LogHook;

    /// <summary>
    /// The base message is the enum name, and logging happens on construction even if the exception
    /// is never thrown.
    /// </summary>
    public BetaStatusException(BetaStatusError error, string detail = "") : base(error.ToString())
    {
        Error = error;
        Detail = detail;
        // RawDescription reads Error and Detail, so both must be assigned before this call.
        LogRaw(RawDescription);
    }

    public BetaStatusError Error { get; }
    public string Detail { get; }
    /// <summary>
    /// MalformedVersion with detail "1.x" gives "not a dotted version '1.x'"; kinds without a case
    /// fall back to the enum name.
    /// </summary>
    public string RawDescription
    {
        get
        {
            string raw;
            switch (Error)
            {
                case BetaStatusError.Malformed: raw = "not a beta status document"; break;
                case BetaStatusError.BadSignature: raw = "bad signature"; break;
                case BetaStatusError.UnsupportedVersion: raw = "unsupported format v" + Detail; break;
                case BetaStatusError.WrongChannel: raw = "Wrong update status channel"; break;
                case BetaStatusError.InvalidPublicKey: raw = "invalid beta status public key"; break;
                case BetaStatusError.FutureIssuedAt: raw = "issuedAt is in the future"; break;
                case BetaStatusError.ReleasedAtAfterIssuedAt: raw = "latestReleasedAt is after issuedAt"; break;
                case BetaStatusError.MalformedVersion: raw = "not a dotted version '" + Detail + "'"; break;
                default: raw = Error.ToString(); break;
            }

            return raw;
        }
    }
    /// <summary>
    /// Every error kind shows the same user-facing text; the specific reason only reaches the hook
    /// and the log.
    /// </summary>
    public string Description => UpdateHostCopy.StatusCouldNotBeVerified;

    /// <summary>Passes the raw description to the hook and appends it to the app's app.log; a write failure is ignored.</summary>
    private static void LogRaw(string raw)
    {
        // The hook runs before the file write and outside the try, so an exception it throws is
        // not swallowed here.
        LogHook?.Invoke(raw);
        try
        {
            var directory = HookProtocol.StateDirectory;
            Directory.CreateDirectory(directory);
            // Each line starts with a UTC timestamp in round-trip "O" format followed by the raw
            // description.
            AppLog.For(Path.Combine(directory, "app.log"), 20971520L).WriteLine($"{DateTimeOffset.UtcNow:O} {raw}");
        }
        catch
        {
        }
    }
}
