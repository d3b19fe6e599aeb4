using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Veltaro.Host;

/// <summary>
/// A verified Veltaro Windows installer, ready to download: the version, where to fetch
/// it, its checksum and size.
/// </summary>
/// <param name="Version">The release version, X.Y.Z.</param>
/// <param name="Url">Where the installer is served from.</param>
/// <param name="Sha256">The installer's SHA-256, lower-case hex.</param>
/// <param name="Size">The installer's size in bytes.</param>
/// <param name="ReleasedAt">When the release was published.</param>
public sealed partial record WindowsUpdateRelease(
    string Version,
    Uri Url,
    string Sha256,
    long Size,
    DateTimeOffset ReleasedAt)
{
    /// <summary>The largest installer that could be a release.</summary>
    public const long MaxInstallerBytes = 128 * 1024 * 1024;

    /// <summary>The pattern a served installer is named by, and the version read from its name.</summary>
    [GeneratedRegex(@"^Veltaro-(\d+\.\d+\.\d+)-x64\.msi$")]
    private static partial Regex InstallerName();

    /// <summary>
    /// Enterprise installers carry their own name pattern, so a consumer installer file can never
    /// pass the Enterprise check, and the reverse.
    /// </summary>
    [GeneratedRegex(@"^Veltaro-Enterprise-(\d+\.\d+\.\d+)-x64\.msi$")]
    private static partial Regex EnterpriseInstallerName();

    /// <summary>
    /// Exactly three numeric parts with nothing after them; a suffixed version string is refused
    /// here even if the version comparison could order it.
    /// </summary>
    [GeneratedRegex(@"^\d+\.\d+\.\d+$")]
    private static partial Regex ProductionVersion();

    /// <summary>The update on offer, or null when the document offers none newer than the
    /// running version.</summary>
    public static WindowsUpdateRelease? FromDocument(
        BetaStatusDocument document,
        string currentVersion,
        UpdateChannel? channel = null)
    {
        channel ??= UpdateChannel.Default;
        // The running version must have exactly three numeric parts, or no newer-than comparison
        // is made at all.
        if (NumericVersion(currentVersion).Length != 3)
            throw UpdateCheckException.Invalid(
                "Running app version is not a release or release candidate");

        return channel.IsEnterprise
            ? FromEnterpriseSection(document, currentVersion, channel)
            : FromWindowsSection(document, currentVersion);
    }

    /// <summary>Reads the Enterprise section, if the document has one.</summary>
    private static WindowsUpdateRelease? FromEnterpriseSection(
        BetaStatusDocument document,
        string currentVersion,
        UpdateChannel channel)
    {
        // A document with no Enterprise Windows entry offers no update rather than failing.
        BetaStatusEnterpriseRelease? windows = document.Enterprise?.Windows;
        if (windows is null) return null;

        // Only 64 lower-case hex characters pass, because the digest computed by VerifyFile is
        // lower-cased and compared as an exact string; upper-case hex would never match.
        if (windows.Sha256.Length != 64 ||
            !windows.Sha256.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')))
            throw UpdateCheckException.Invalid("Update metadata is missing or invalid");
        // Zero, negative, or over 128 MiB (134,217,728 bytes) is rejected before any download
        // starts.
        if (windows.Size <= 0 || windows.Size > MaxInstallerBytes)
            throw UpdateCheckException.Invalid("Update metadata is missing or invalid");

        var version = windows.LatestVersion;
        var match = EnterpriseInstallerName().Match(windows.File);
        // The version must be three bare numbers, must equal the one in the file name, and the
        // file name must be exactly what the channel would build, so the address is derived from
        // the channel and never taken from the document.
        if (!ProductionVersion().IsMatch(version) || !match.Success || match.Groups[1].Value != version ||
            windows.File != channel.InstallerName(version))
            throw UpdateCheckException.Invalid(
                "the downloaded installer isn't an Veltaro Enterprise release");

        // With no release date of its own, the release is dated at the document's issue time.
        DateTimeOffset releasedAt = DocumentTime(document);
        if (windows.ReleasedAt is not null)
        {
            var parsed = BetaStatus.ParseIso(windows.ReleasedAt);
            // A release dated after the document was issued is refused, and so is a date that
            // fails to parse.
            if (parsed is not { } parsedValue || parsedValue.ToUnixTimeSeconds() > document.IssuedAt)
                throw UpdateCheckException.Invalid("Update metadata is missing or invalid");
            releasedAt = parsedValue;
        }

        // Validation runs before the version comparison, so malformed metadata throws even when
        // the offer is not newer.
        if (!BetaStatus.VersionIsOlder(currentVersion, version)) return null;
        return new WindowsUpdateRelease(
            version,
            channel.InstallerUri(windows.File),
            windows.Sha256,
            windows.Size,
            releasedAt);
    }

    /// <summary>When the document says it was issued, in UTC. The document's
    /// <c>issuedAt</c> is a Unix timestamp, not an ISO string.</summary>
    private static DateTimeOffset DocumentTime(BetaStatusDocument document)
        => DateTimeOffset.FromUnixTimeSeconds(document.IssuedAt);

    /// <summary>Adopts the release's top-level Windows section when it names a
    /// newer build.</summary>
    private static WindowsUpdateRelease? FromWindowsSection(
        BetaStatusDocument document,
        string currentVersion)
    {
        BetaStatusWindowsSection? windows = document.Windows;
        if (windows is null) return null;

        string? optionalVersion = windows.LatestVersion;
        string? optionalUrl = windows.MsiUrl;
        string? optionalSha256 = windows.MsiSha256;
        string? optionalReleasedAt = windows.LatestReleasedAt;
        // Every field is required here; a Windows section with any of them missing throws instead
        // of offering nothing.
        if (optionalVersion is null || optionalUrl is null || optionalSha256 is null ||
            optionalReleasedAt is null || windows.MsiSize is not { } size)
            throw UpdateCheckException.Invalid("Update metadata is missing or invalid");

        var version = optionalVersion;
        var url = optionalUrl;
        var sha256 = optionalSha256;
        var releasedAt = optionalReleasedAt;
        if (sha256.Length != 64 ||
            !sha256.All(c => (c is >= '0' and <= '9') || (c is >= 'a' and <= 'f')))
            throw UpdateCheckException.Invalid("Update metadata is missing or invalid");
        if (size <= 0 || size > MaxInstallerBytes)
            throw UpdateCheckException.Invalid("Update metadata is missing or invalid");

        // The last path segment is the file name; for a URL ending in "/" it is empty and the name
        // check fails.
        var file = url.Split('/')[^1];
        var match = InstallerName().Match(file);
        // The whole URL must be rebuilt exactly from the matched version, so no other host,
        // scheme, path, query or fragment passes. The version in the name must also equal the
        // declared version.
        if (!match.Success ||
            url != $"https://veltaro.com/download/Veltaro-{match.Groups[1].Value}-x64.msi" ||
            match.Groups[1].Value != version)
            throw UpdateCheckException.Invalid(
                "The installer must be a release from veltaro.com/download");
        var released = BetaStatus.ParseIso(releasedAt);
        if (released is not { } releasedAtValue ||
            releasedAtValue.ToUnixTimeSeconds() > document.IssuedAt)
            throw UpdateCheckException.Invalid("Update metadata is missing or invalid");
        // A version equal to or older than the running one offers nothing.
        if (!BetaStatus.VersionIsOlder(currentVersion, version)) return null;
        return new WindowsUpdateRelease(version, new Uri(url), sha256, size, releasedAtValue);
    }

    /// <summary>A version's numeric parts in order.</summary>
    private static int[] NumericVersion(string version) => BetaStatus.NumericParts(version);

    /// <summary>Proves the finished file is the installer the release describes, before
    /// anything runs it.</summary>
    public void VerifyFile(string path)
    {
        if (!File.Exists(path)) throw UpdateCheckException.Invalid("The download is incomplete");
        // A reparse point is refused so the check cannot pass through a link to some other file.
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw UpdateCheckException.Invalid("The download isn't a valid installer file");

        using FileStream stream = File.OpenRead(path);
        // Checking the length first avoids hashing a file that cannot match.
        if (stream.Length != Size) throw UpdateCheckException.Invalid(
            "The installer's size doesn't match the release");
        // The hash advances one buffer at a time; the installer is never read whole.
        var digest = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        // Both values are lower-case hex, so plain string equality is enough.
        if (digest != Sha256) throw UpdateCheckException.Invalid(
            "The installer's checksum doesn't match the release");
    }

    /// <summary>Downloads into <paramref name="path"/>, reporting progress in bytes,
    /// verifying the finished file's size against the release before returning — a
    /// failed, truncated or oversized download throws instead of becoming an
    /// installer.</summary>
    public static async Task DownloadAsync(
        HttpClient http,
        WindowsUpdateRelease release,
        string path,
        CancellationToken token = default,
        IProgress<UpdateDownloadProgress>? progress = null,
        Func<long>? clockMs = null,
        string? bearerToken = null)
    {
        var throttle = new UpdateProgressThrottle(clockMs ?? (() => Environment.TickCount64));

        using var request = new HttpRequestMessage(HttpMethod.Get, release.Url);
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue
        {
            NoCache = true,
            NoStore = true
        };
        // Only downloads made with a licence bearer carry the Authorization header.
        if (bearerToken is not null)
            request.Headers.TryAddWithoutValidation("Authorization", $"Bearer {bearerToken}");
        using HttpResponseMessage response = await http.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);

        // A 401 is reported as a licence problem only when a bearer was sent; without one it falls
        // through to the generic response error.
        if (response.StatusCode == HttpStatusCode.Unauthorized && bearerToken is not null)
            throw UpdateCheckException.Invalid(
                "Updates need an active licence on this computer. Activate it in Settings, Licence, or ask your IT administrator.");
        if (response.StatusCode != HttpStatusCode.OK)
            throw UpdateCheckException.Invalid(UpdateHostCopy.UnexpectedResponse);
        // A declared length that differs from the release is refused before writing anything; a
        // response with no declared length is still bounded by the loop below.
        if (response.Content.Headers.ContentLength is { } length && length != release.Size)
            throw UpdateCheckException.Invalid(UpdateHostCopy.UnexpectedResponse);

        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing goes to a ".part" file, so the final path only ever holds a download of the full
        // size.
        var temporary = path + ".part";
        try
        {
            await using (var output = File.Create(temporary))
            {
                await using Stream stream = await response.Content
                    .ReadAsStreamAsync(token).ConfigureAwait(false);
                var chunk = new byte[64 * 1024];
                long count = 0;
                // The zero report is unconditional and restarts the throttle, so the first
                // throttled report comes at least one interval later.
                progress?.Report(new UpdateDownloadProgress(0, release.Size));
                throttle.Reported();
                for (;;)
                {
                    int read = await stream.ReadAsync(chunk, token).ConfigureAwait(false);
                    if (read == 0) break;
                    count += read;
                    // Checked before writing, so the file on disk never grows past the release
                    // size.
                    if (count > release.Size)
                        throw UpdateCheckException.Invalid(
                            "The installer is larger than the release allows");
                    await output.WriteAsync(chunk.AsMemory(0, read), token).ConfigureAwait(false);
                    // The final byte always reports; a pane that lost one redraw to the
                    // throttle would otherwise never read complete.
                    if (progress is not null && count < release.Size && throttle.Due())
                        progress.Report(new UpdateDownloadProgress(count, release.Size));
                }
                // A stream that ends early is refused; combined with the overflow check, the byte
                // count equals Size exactly.
                if (count != release.Size)
                    throw UpdateCheckException.Invalid("The download is incomplete");
                progress?.Report(new UpdateDownloadProgress(count, release.Size));
            }
            // The move happens only after the output stream is disposed, so the file is flushed
            // and closed when renamed.
            File.Move(temporary, path, overwrite: true);
        }
        finally
        {
            // Always attempted; once the move succeeds the temporary name no longer exists. An
            // IOException from the delete is swallowed so it cannot hide the original error.
            try { File.Delete(temporary); } catch (IOException) { }
        }
    }
}
