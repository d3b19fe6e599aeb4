using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Veltaro.Host;

/// <summary>
/// A newer Windows build named in the status document, shown to the user as an update notice.
/// </summary>
public sealed record BetaUpdateNotice
{
    /// <summary>
    /// The three-part version parsed from the installer file name, not the section's latestVersion.
    /// </summary>
    public required string Version { get; init; }

    /// <summary>The installer's download page.</summary>
    public required Uri DownloadUrl { get; init; }

    /// <summary>The document's own <c>message</c>, when it carries one.</summary>
    public string? Message { get; init; }

    /// <summary>When the running build stops being able to use the beta; <c>null</c> when no deadline can be derived.</summary>
    public DateTimeOffset? RequiredOn { get; init; }

    /// <summary>The warning-pill text.</summary>
    public string Text => RequiredOn is { } deadline
        ? "Update available — required on " + deadline.ToLocalTime().ToString(
            "MMM d, yyyy", CultureInfo.CurrentCulture)
        : "Veltaro " + Version + " is available";

    /// <summary>
    /// The notice arrives only in state=active, only for a 0.x build, and only when the
    /// Windows section names an Veltaro-…-x64.msi whose three-part version is newer than ours.
    /// </summary>
    public static BetaUpdateNotice? FromDocument(BetaStatusDocument? document, string appVersion)
    {
        // An update_required document never yields a notice; the verdict covers that state.
        if (document is null || document.State is not BetaServerState.Active)
        {
            return null;
        }
        // Only a 0.x beta build is offered an update.
        if (BetaStatus.NumericParts(appVersion) is not { Length: > 0 } mine || mine[0] != 0)
        {
            return null;
        }

        // Windows notice.
        if (document.Windows?.MsiUrl is not { } msiUrl)
        {
            return null;
        }

        // Only the last path segment is matched, so a query string or fragment on the URL keeps it
        // from ending in the suffix and no notice is shown.
        var file = msiUrl.Split('/')[^1];
        const string prefix = "Veltaro-";
        const string suffix = "-x64.msi";
        if (!file.StartsWith(prefix, StringComparison.Ordinal) || !file.EndsWith(suffix, StringComparison.Ordinal))
        {
            return null;
        }

        // For "Veltaro-0.9.3-x64.msi" the slice between prefix and suffix is "0.9.3".
        var version = file[prefix.Length..^suffix.Length];
        // A two- or four-part version in the file name is rejected even when it would compare as
        // newer.
        if (BetaStatus.NumericParts(version).Length != 3 || !BetaStatus.VersionIsOlder(appVersion, version))
        {
            return null;
        }

        return new BetaUpdateNotice
        {
            Version = version,
            DownloadUrl = new Uri("https://downloads.example/download"),
            Message = document.Message,
            RequiredOn = RequiredDeadline(document, appVersion)
        };
    }

    private static DateTimeOffset? RequiredDeadline(BetaStatusDocument document, string appVersion)
    {
        // A release time later than the document's own issue time gives no deadline rather than
        // one built on inconsistent data.
        if (BetaStatusChecker.ParseIso(document.Windows is null ? null : document.Windows.LatestReleasedAt)
            is not { } releasedAt || releasedAt.ToUnixTimeSeconds() > document.IssuedAt)
        {
            return null;
        }

        return BetaStatus.SupersededDeadline(
            appVersion, document.Windows is null ? null : document.Windows.PreviousVersion,
            document.Windows is null ? null : document.Windows.LatestVersion,
            releasedAt, document.Windows is null ? null : document.Windows.WithdrawnVersions);
    }
}
