using System.Globalization;

namespace Veltaro.Host;

/// <summary>Beta policy: status origin, version rules and deadlines.</summary>
public static class BetaStatus
{
    /// <summary>
    /// Base64 of the status-signing public key. PublicKey accepts it only when it decodes to
    /// exactly 32 bytes.
    /// </summary>
    public const string EmbeddedPublicKeyBase64 = "g8eIezM0JqLCYJWNu0TAbCPQfUck3gX7/8utQKUL6u8=";
    public const string StatusUrl = "https://veltaro.example/beta/status.json";
    public const string DefaultDownloadUrl = "https://veltaro.example/download.html";
    public const string DownloadHost = "veltaro.example";
    /// <summary>
    /// A status document issued more than this far ahead of the local clock is rejected, and it
    /// also caps a stored high-water mark at startup.
    /// </summary>
    public static readonly TimeSpan MaxFutureSkew = TimeSpan.FromDays(1);
    public static readonly TimeSpan SupersededAfter = TimeSpan.FromDays(5);

    public static byte[]? PublicKey(string base64)
    {
        try
        {
            // Surrounding whitespace is trimmed first. Bad padding or characters throw
            // FormatException, which yields null.
            var key = Convert.FromBase64String(base64.Trim());
            return key.Length == 32 ? key : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }

    public static Uri? AllowedDownloadURL(string? text)
    {
        // A null, relative or unparsable text yields null, just like a URL from another origin.
        if (text is null || !Uri.TryCreate(text, UriKind.Absolute, out var url) || !IsProductOrigin(url))
        {
            return null;
        }
        return url;
    }

    // The only origin a download URL may use.
    public static bool IsProductOrigin(Uri url) =>
        url.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) &&
        url.Host.Equals(DownloadHost, StringComparison.OrdinalIgnoreCase) &&
        string.IsNullOrEmpty(url.UserInfo) &&
        (url.IsDefaultPort || url.Port == 443);

    /// <summary>
    /// Only the exact form "2024-05-01T12:00:00Z" parses, read as UTC. Offsets, fractions and null
    /// all yield null.
    /// </summary>
    public static DateTimeOffset? ParseIso(string? text) =>
        text is not null && DateTimeOffset.TryParseExact(
            text.Trim(), "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var date)
            ? date
            : null;

    // Beta policy applies only below 1.0; an unparsable version applies too.
    public static bool AppliesToVersion(string version)
    {
        var parts = NumericParts(version);
        // An empty result means the version had no leading number, and beta rules still apply to
        // it.
        return parts.Length == 0 || parts[0] == 0;
    }

    // Versions from 0.3 on, and every 1.x or later, report generation "0.3"; an unparsable version reports "1".
    public static string TrialGeneration(string version)
    {
        var parts = NumericParts(version);
        if (parts.Length == 0)
        {
            return "1";
        }
        // For example "0.3.1" and "2.0" give "0.3", while "0.2" gives "0". Only the first two
        // labels matter.
        if (parts[0] >= 1 || (parts.Length >= 2 && parts[1] >= 3))
        {
            return "0.3";
        }
        return parts[0].ToString(CultureInfo.InvariantCulture);
    }

    public static bool HonorsTrialSwitch(string version) => TrialGeneration(version) == "0.3";

    // Releases below 0.3 are free; from 0.3 on, only while the trial switch is off.
    public static bool FreeBeta(string version, bool trialSwitchedOn)
    {
        var parts = NumericParts(version);
        if (parts.Length == 0)
        {
            return true;
        }
        if (parts[0] != 0)
        {
            return false;
        }
        if (parts.Length < 2)
        {
            return true;
        }
        // A bare "0" counts as below 0.3 and is free.
        return parts[1] < 3 || !trialSwitchedOn;
    }

    // Numeric comparison. Missing labels count as zero, and a "-rc<number>" build sorts below the release.
    public static bool VersionIsOlder(string a, string b)
    {
        var x = NumericParts(a);
        var y = NumericParts(b);
        // Labels beyond the shorter version count as zero, so "1.2" and "1.2.0" compare equal
        // here.
        for (var i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            var left = i < x.Length ? x[i] : 0;
            var right = i < y.Length ? y[i] : 0;
            if (left != right)
            {
                return left < right;
            }
        }
        var lrc = Rc(a);
        var rrc = Rc(b);
        // This is reached only when the numbers tie. rc2 is older than rc3, rc1 is older than the
        // plain release, and the plain release is never older than an rc.
        return (lrc, rrc) switch
        {
            ({ } l, { } r) when l > 0 && r > 0 => l < r,
            ({ } l, 0) when l > 0 => true,
            _ => false,
        };
    }

    // Status comparisons ignore any suffix after the first '-'.
    public static bool CoreVersionIsOlder(string a, string b) => VersionIsOlder(Core(a), Core(b));
    private static string Core(string version) => version.Split('-', 2)[0];

    // True when the text begins with at least two numeric labels.
    public static bool IsDottedVersion(string version) => NumericParts(version).Length >= 2;

    // Leading decimal labels; anything after the first non-number is ignored.
    public static int[] NumericParts(string version)
    {
        // Everything after the first '-' is dropped, so "-rc" suffixes never reach the numeric
        // labels.
        var core = version.Split('-', 2)[0];
        var labels = new List<int>();
        foreach (var label in core.Split('.'))
        {
            if (label.Length == 0 || !label.All(char.IsAsciiDigit))
            {
                break;
            }
            // A very long run of digits makes int.Parse throw OverflowException rather than stop.
            labels.Add(int.Parse(label, CultureInfo.InvariantCulture));
        }
        return labels.ToArray();
    }

    // "1.0.0-rc2" sorts above "1.0.0-rc1" and the release beats every candidate.
    private static int Rc(string version)
    {
        // A suffix such as "-rc2x" is not all digits and yields 0, the same as a release.
        var parts = version.Split("-rc", 2);
        return parts.Length == 2 && parts[1].Length > 0 && parts[1].All(char.IsAsciiDigit)
            ? int.Parse(parts[1], CultureInfo.InvariantCulture)
            : 0;
    }

    // A build two releases behind stays usable until SupersededAfter past the latest release.
    public static DateTimeOffset? SupersededDeadline(
        string appVersion, string? previousVersion, string? latestVersion,
        DateTimeOffset? latestReleasedAt, IReadOnlyList<string>? withdrawnVersions)
    {
        if (previousVersion is null || latestVersion is null || latestReleasedAt is null)
        {
            return null;
        }
        // The app must be strictly older than previousVersion, which must be strictly older than
        // latestVersion. An app on previousVersion is never superseded.
        if (!CoreVersionIsOlder(appVersion, previousVersion) || !CoreVersionIsOlder(previousVersion, latestVersion))
        {
            return null;
        }
        var withdrawn = withdrawnVersions ?? [];
        // When either newer release was withdrawn, no deadline applies.
        if (withdrawn.Contains(previousVersion) || withdrawn.Contains(latestVersion))
        {
            return null;
        }
        // Example: a latest release at 2024-05-01T00:00Z gives a deadline of 2024-05-06T00:00Z.
        return latestReleasedAt.Value + SupersededAfter;
    }
}
