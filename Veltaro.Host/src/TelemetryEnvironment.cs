using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Veltaro.Host;

/// <summary>The fields every helper contributes to telemetry, gathered once per app so the builds never drift.</summary>
/// <remarks>
/// Nothing from the user is read — no name, no email, no path, no address.
/// </remarks>
public sealed record TelemetryEnvironment
{
    public required string AppVersion { get; init; }
    public required string Build { get; init; }
    public required string OsVersion { get; init; }
    public required string Arch { get; init; }
    public required string Lang { get; init; }

    /// <summary>
    /// Set on builds assembled away from the release workflow. <see cref="HasReleaseBuildNumber"/> already splits the two
    /// cohorts, but a release-looking build number alone does not prove a release build.
    /// </summary>
    public bool DeveloperBuild { get; init; }

    /// <summary>Reads the running machine. <paramref name="build"/> comes from the helper's own constants file.</summary>
    public static TelemetryEnvironment Current(string appVersion, string build = "", bool developerBuild = false)
    {
        // Only the build number of the OS version is used below, to pick between two reported
        // values.
        var os = Environment.OSVersion.Version;

        // The user's display language, stopped at the first subtag — never the region. It falls to "und" when the
        // language tag does not have the expected shape, rather than reporting nothing at all.
        var tag = CultureInfo.CurrentUICulture.Name.Split('-')[0].ToLowerInvariant();
        // "zh-Hant-TW" gives "zh"; an empty culture name or a tag such as "x" gives "und".
        var lang = Regex.IsMatch(tag, "^[a-z]{2,3}$") ? tag : "und";

        // OsVersion is one of two fixed strings: build 22000 or higher reports "11.0", anything
        // lower "10.0", both matching the IsSendable shape.
        return new()
        {
            AppVersion = appVersion,
            Build = build,
            OsVersion = os.Build >= 22000 ? "11.0" : "10.0",

            // This shell only ever ships as x86_64.
            Arch = "x86_64",
            Lang = lang,
            DeveloperBuild = developerBuild,
        };
    }

    /// <summary>What this app reports about itself.</summary>
    public static TelemetryEnvironment OfThisApp() => Current("1.4.2", VeltaroVariant.Build);

    /// <summary>A release build carries a 1-to-8-digit run number here.</summary>
    public bool HasReleaseBuildNumber => Regex.IsMatch(Build, "^\\d{1,8}$");

    // The flag covers the case the digit test cannot see: a developer build carrying a release-looking number.
    public bool IsDevBuild => DeveloperBuild || !HasReleaseBuildNumber;

    // Developer mode counts toward the dev cohort too.
    public bool CarriesDevMarker(bool developerMode) => developerMode || IsDevBuild;

    /// <summary>
    /// Whether every field has the shape the server accepts.
    /// </summary>
    public bool IsSendable =>
        Regex.IsMatch(AppVersion, "^\\d+\\.\\d+\\.\\d+(-[a-z0-9.]{1,16})?$")
        && Regex.IsMatch(OsVersion, "^\\d{2}\\.\\d{1,2}$")
        && Arch is "arm64" or "x86_64"
        && Regex.IsMatch(Lang, "^[a-z]{2,3}$");
}
