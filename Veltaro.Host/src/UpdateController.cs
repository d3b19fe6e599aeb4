// The verified download-and-install flow. A release only runs after its installer's file and publisher are verified.

using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>The one object that asks, downloads, verifies, and installs; every natural action starts from it.</summary>
public sealed partial class UpdateController : IDisposable, IUpdateInstallTarget
{
    public const string AcceptedEnvelopeKey = "veltaro.updates.acceptedEnvelope";
    public const string KeptVersionKey = "enterpriseUpdatesKeptVersion";

    /// <summary>How long to wait before checking veltaro.com again while the app stays open.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(4);

    /// <summary>A computer can sleep for days. On wake, check only when the previous result is at least 30 minutes old.</summary>
    public static readonly TimeSpan WakeCheckMinimumGap = TimeSpan.FromMinutes(30);

    public UpdateChannel Channel { get; }

    /// <summary>The operator switches off auto-update. A check that never reaches the decision returns before doing anything.</summary>
    public bool ChecksEnabled => checksEnabled();

    readonly string appVersion;
    readonly HttpMessageHandler? handler;
    readonly IAuthenticodeVerifier authenticode;
    readonly Func<DateTimeOffset> now;
    readonly Func<IReadOnlyDictionary<string, string>>? reportHeaders;
    readonly IUpdateSettings? settings;
    readonly Func<bool> checksEnabled;
    readonly StatusFetchShare? share;
    readonly string publicKeyBase64;
    readonly Func<string, string, bool> launch;
    readonly int processId;
    readonly string appPath;
    readonly UpdateWorkspace workspace;
    /// <summary>
    /// The actor serialises check, keep, and install, and the non-blocking Wait(0) callers give up
    /// instead of queueing. The gate only guards the fields read from other threads.
    /// </summary>
    readonly SemaphoreSlim actor = new(1, 1);
    readonly object gate = new();
    Timer? timer;
    UpdateState state = UpdateState.Idle;
    WindowsUpdateRelease? release;
    string? offeredVersion;
    string? releaseMessageVersion;
    string? verifiedReleaseMessage;
    DateTimeOffset? lastCheckAt;
    bool busy;
    bool disposed;

    /// <summary>The version that is staged and ready to install, if any.</summary>
    public string? ReadyVersion
    {
        get { if (State is { Kind: UpdateStateKind.Ready, Version: { } version }) return version; return null; }
    }

    public string? ReleaseMessage => ReleaseMessageFor(ReadyVersion ?? OfferedVersion);

    /// <summary>The message belongs to one verified release, so dismissing a notice cannot reveal a newer release's copy
    /// before the next verified status says that release is current.</summary>
    public string? ReleaseMessageFor(string? version)
    {
        if (version is null) return null;
        lock (gate)
        {
            var current = state.Kind == UpdateStateKind.Ready ? state.Version : offeredVersion;
            // The message is returned only while the version it was recorded for is still the one
            // offered or staged, so a later offer cannot show an earlier message.
            return releaseMessageVersion == version && current == version ? verifiedReleaseMessage : null;
        }
    }

    public UpdateHandoverCopy HandoverCopy { get; set; } = new("", "");

    /// <summary>An explicit Check for Updates completed: what it found, even when nothing was newer.</summary>
    public event Action<UpdateState>? OnUserCheckFinished;

    /// <summary>The state or the offer changed: the warm menu redraws here, never on the click.</summary>
    public event Action? Changed;

    /// <summary>Download and install progress for the native window's medallion. Emitted on any thread; the window marshals.</summary>
    public event Action<UpdateProgressReport>? Progress;

    public UpdateWorkspace Workspace => workspace;

    void Report(UpdateProgressReport report) => Progress?.Invoke(report);

    public UpdateController(string appVersion, string? stateDirectory = null, HttpMessageHandler? handler = null,
                            IAuthenticodeVerifier? authenticode = null, Func<DateTimeOffset>? now = null,
                            Func<IReadOnlyDictionary<string, string>>? reportHeaders = null,
                            IUpdateSettings? settings = null, string? publicKeyBase64 = null,
                            Func<string, string, bool>? launch = null,
                            int? processId = null, string? appPath = null, UpdateChannel? channel = null, Func<bool>? checksEnabled = null,
                            StatusFetchShare? statusShare = null)
    {
        this.appVersion = appVersion;
        Channel = channel ?? UpdateChannel.Default;
        this.checksEnabled = checksEnabled ?? (() => true);
        // The enterprise channel never shares status fetches or sends report headers; both stay
        // null there whatever the caller passes.
        share = Channel.IsEnterprise ? null : statusShare;
        this.handler = handler;
        this.authenticode = authenticode ?? new WinTrustAuthenticodeVerifier();
        this.now = now ?? (() => DateTimeOffset.UtcNow);
        this.reportHeaders = Channel.IsEnterprise ? null : reportHeaders;
        this.settings = settings;
        this.publicKeyBase64 = publicKeyBase64 ?? "g8eIezM0JqLCYJWNu0TAbCPQfUck3gX7/8utQKUL6u8=";
        this.launch = launch ?? DefaultLaunch;
        this.processId = processId ?? Environment.ProcessId;
        this.appPath = appPath ?? Environment.ProcessPath ?? "";
        workspace = new UpdateWorkspace(Path.Combine(stateDirectory ?? HookProtocol.StateDirectory, "Updates"));
    }

    // The handoff runs hidden, without a window or console of its own.
    static bool DefaultLaunch(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo
        {
            FileName = fileName,
            Arguments = arguments,
            UseShellExecute = false,
            CreateNoWindow = true,
        });
        // Only a failure to start counts as false. The handoff's own outcome is read later from
        // the result file.
        return process is not null;
    }

    public UpdateState State { get { lock (gate) return state; } }

    public string? OfferedVersion { get { lock (gate) return offeredVersion; } }

    /// <summary>The version the editor's Keep asked to stop offering. A cached identical offer must not survive it.</summary>
    public string? KeptVersion
    {
        // An empty stored value counts as nothing kept.
        get => settings?.GetString(KeptVersionKey) is { Length: > 0 } kept ? kept : null;
    }

    public bool Working => State.Working;

    public void Dispose()
    {
        disposed = true;
        timer?.Dispose();
        actor.Dispose();
    }

    void Set(UpdateState next)
    {
        lock (gate) state = next;
        Changed?.Invoke();
    }

    /// <summary>Discard the cached offer and stop listing this version until a newer one exists (<see cref="BetaStatus.VersionIsOlder"/>).</summary>
    public void KeepCurrentVersion()
    {
        // This returns at once if disposed or if another action holds the actor, so a Keep during
        // a check or install is dropped, not deferred.
        if (disposed || !actor.Wait(0)) return;
        try
        {
            if (busy) return;
            string? version;
            lock (gate)
                version = offeredVersion ?? (state.Kind == UpdateStateKind.Ready ? state.Version : release?.Version);
            if (string.IsNullOrEmpty(version)) return;
            settings?.SetString(KeptVersionKey, version);
            workspace.CleanArtifacts();
            release = null;
            SetOffer(null);
            ClearReleaseMessage();
            Set(UpdateState.Idle);
        }
        finally { actor.Release(); }
    }

    public async Task StartAsync(CancellationToken token = default)
    {
        if (!checksEnabled()) return;
        await actor.WaitAsync(token).ConfigureAwait(false);
        try
        {
            if (timer is null && !disposed)
                timer = new Timer(_ => _ = CheckAsync(), null, CheckInterval, CheckInterval);
            await RevalidateCachedOffer(token).ConfigureAwait(false);
        }
        finally { actor.Release(); }
        // This runs after the actor is released, so CheckAsync can take the actor itself.
        await CheckAsync().ConfigureAwait(false);
    }

    /// <summary>When the last check finished, however it went.</summary>
    public DateTimeOffset? LastCheckAt { get { lock (gate) return lastCheckAt; } }

    /// <summary>On resume: while automatic checks are on, check again only once the previous check is at least
    /// <see cref="WakeCheckMinimumGap"/> old; otherwise always check.</summary>
    public Task CheckOnWakeAsync(bool automaticOn)
    {
        DateTimeOffset? last;
        lock (gate) last = lastCheckAt;
        // With automatic checks off, a wake always checks, however recent the last check was.
        if (automaticOn && last is { } previous && now() - previous < WakeCheckMinimumGap)
            return Task.CompletedTask;
        return CheckAsync();
    }

    async Task RevalidateCachedOffer(CancellationToken token)
    {
        // Launch must never become a second independent server request. The envelope already in the staging folder
        // is reverified under the same key, floor, age, and expiry rules, then the retained file hash is checked.
        if (!File.Exists(workspace.EnvelopePath) || !File.Exists(workspace.InstallerPath)) return;
        Set(new UpdateState(UpdateStateKind.Checking, "", ""));
        try
        {
            var envelope = await File.ReadAllBytesAsync(workspace.EnvelopePath, token).ConfigureAwait(false);
            var document = Ledger().Accept(envelope, PublicKey(), now());
            var update = WindowsUpdateRelease.FromDocument(document, appVersion, Channel);
            // A null release means the verified status offers nothing newer for this version and
            // channel, so the staged files are removed.
            if (update is null)
            {
                workspace.CleanArtifacts();
                Set(new UpdateState(UpdateStateKind.UpToDate, "", ""));
                return;
            }
            RecordReleaseMessage(document, update.Version);
            // Both the file hash and the publisher are checked again before the cached installer
            // is marked Ready.
            update.VerifyFile(workspace.InstallerPath);
            RequireTrustedPublisher(workspace.InstallerPath);
            release = update;
            Set(new UpdateState(UpdateStateKind.Ready, update.Version, ""));
        }
        catch (Exception error) when (error is UpdateCheckException or BetaStatusException or IOException)
        {
            // Any verification failure removes both staged files, so the next launch does not
            // retry the same rejected cache.
            workspace.CleanArtifacts();
            Set(new UpdateState(UpdateStateKind.Failed, "", "Cached update is unavailable: " + Describe(error) +
                " Check for Updates before installing."));
        }
    }

    void ReportDownload(UpdateDownloadProgress bytes) =>
        Report(new UpdateProgressReport(UpdateProgressPhase.Downloading, bytes.Received, bytes.Total));

    private sealed class DownloadSink(Action<UpdateDownloadProgress> report) : IProgress<UpdateDownloadProgress>
    {
        public void Report(UpdateDownloadProgress value) => report(value);
    }

    UpdateEnvelopeLedger Ledger()
    {
        var key = Channel.AcceptedEnvelopeKey;
        return new UpdateEnvelopeLedger(
            () => settings?.GetString(key) is { Length: > 0 } envelope ? Encoding.UTF8.GetBytes(envelope) : null,
            envelope => settings?.SetString(key, Encoding.UTF8.GetString(envelope)));
    }

    void SetOffer(string? version) { lock (gate) offeredVersion = version; }

    void RecordReleaseMessage(BetaStatusDocument document, string? version)
    {
        lock (gate)
        {
            releaseMessageVersion = version;
            verifiedReleaseMessage = string.IsNullOrWhiteSpace(document.Message) ? null : document.Message.Trim();
        }
    }

    void ClearReleaseMessage() { lock (gate) { releaseMessageVersion = null; verifiedReleaseMessage = null; } }

    /// <summary>
    /// A kept version hides any offer that is not newer than it. Keeping 2.1 hides 2.1 but not 2.2.
    /// </summary>
    bool IsKept(string version) => KeptVersion is { } kept && !BetaStatus.VersionIsOlder(kept, version);

    byte[] PublicKey() => BetaStatus.PublicKey(publicKeyBase64);

    void RequireTrustedPublisher(string path)
    {
        switch (authenticode.Verify(path))
        {
            case AuthenticodeOutcome.Trusted: return;
            case AuthenticodeOutcome.WrongPublisher: throw UpdateCheckException.Invalid("The installer isn't signed by Veltaro");
            default: throw UpdateCheckException.Invalid("The installer's signature is damaged or was changed");
        }
    }

    static string Describe(Exception error) => error switch
    {
        UpdateCheckException check => check.Description,
        BetaStatusException status => status.Description,
        _ => "The update could not be completed",
    };

    // --- The native progress window's stage: state transitions, never a second download path. ---

    public bool CanInstall => !busy && State is { Kind: UpdateStateKind.Ready } && release is not null && File.Exists(workspace.InstallerPath);

    /// <summary>Re-reads and re-verifies the staged installer — its signed status and file byte count, match, and hash, and a
    /// still-valid Authenticode publisher — then launches the detached updater that waits for this process's exact ID,
    /// installs only that verified file, and restarts, quits this process, and returns. A false return means nothing started.</summary>
    public async Task<bool> InstallAsync(Action? quit = null)
    {
        // One install ever: the menu, the sheet, the window wizard, and a second click each reach this exactly once.
        // Disposal outranks late actor waits, so the window closing after an install begins cannot release the worker's claim.
        if (disposed || !actor.Wait(0)) return false;
        // No update, nothing to do. After the mutex so a second, colliding call finds this one finished and bows out.
        if (!CanInstall) { actor.Release(); return false; }
        var staged = release!;
        // While busy is set, CanInstall is false and Keep returns without acting.
        busy = true;
        try
        {
            Report(new UpdateProgressReport(UpdateProgressPhase.Verifying, 0, 0));
            var msi = workspace.InstallerPath;
            // Verification runs again just before launch, off the calling thread, because the
            // staged file may have changed since it was marked Ready.
            await Task.Run(() => { staged.VerifyFile(msi); RequireTrustedPublisher(msi); }).ConfigureAwait(false);
            if (appPath.Length == 0) throw UpdateCheckException.Invalid("Veltaro could not find its own program file");
            // A stale outcome would otherwise name the attempt that preceded this one.
            try { File.Delete(workspace.InstallResultPath); } catch (IOException) { }
            Set(new UpdateState(UpdateStateKind.Installing, staged.Version, ""));
                Report(new UpdateProgressReport(UpdateProgressPhase.Installing, 0, 0));
            // The script waits on this exact process ID, so the app must actually quit for the
            // installer to run before the timeout.
            var script = UpdateHandover.Script(processId, msi, workspace.InstallLogPath, workspace.InstallResultPath, appPath, HandoverCopy);
            if (!launch("powershell.exe", UpdateHandover.Arguments(script)))
                throw UpdateCheckException.Invalid("The installer could not be started");
            Report(new UpdateProgressReport(UpdateProgressPhase.Restarting, 0, 0));
            quit?.Invoke();
        }
        catch (Exception error) when (error is UpdateCheckException or IOException
            or InvalidOperationException or System.ComponentModel.Win32Exception
            or UnauthorizedAccessException)
        {
            Set(new UpdateState(UpdateStateKind.Failed, "", UpdateHostCopy.FailedStateText(Describe(error), Channel.IsEnterprise)));
        }
        finally { busy = false; actor.Release(); }
        // True is returned even after a caught failure. False means only that no install was tried
        // at all.
        return true;
    }

    /// <summary>Reads the handoff's one-word outcome, if a previous install attempt left one.</summary>
    public UpdateInstallOutcome? ReadInstallResult()
    {
        var path = workspace.InstallResultPath;
        try
        {
            // A result file that is a reparse point is ignored rather than read through.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return null;
            return UpdateInstallOutcome.Parse(File.ReadAllText(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>Removes a reported outcome after the next launch has shown it, so it cannot be repeated.</summary>
    public void ClearInstallResult()
    {
        try { File.Delete(workspace.InstallResultPath); } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    public void OpenDownloadPage() => Process.Start(new ProcessStartInfo("https://veltaro.com/download.html") { UseShellExecute = true });
}

/// <summary>One updates transaction's staging directory and its concrete reserve check.</summary>
public sealed class UpdateWorkspace(string root)
{
    /// <summary>Even a small launcher release leaves this much room for Windows Installer's own work afterwards.</summary>
    const long ReserveBytes = 64L * 1024 * 1024;

    public string Root { get; } = root;
    public string EnvelopePath => Path.Combine(Root, "status.envelope");
    public string InstallerPath => Path.Combine(Root, "update.msi");
    public string InstallLogPath => Path.Combine(Root, "install.log");

    /// <summary>Where the detached handoff reports the installer's one-word outcome, so the next launch can say how it ended.</summary>
    public string InstallResultPath => Path.Combine(Root, "install-result.txt");

    public void EnsureFreeSpace(long installerBytes)
    {
        var driveRoot = Path.GetPathRoot(Root);
        // With no drive root the current drive is used.
        var drive = new DriveInfo(driveRoot is { Length: > 0 } ? driveRoot : ".");
        // The needed space is the installer size plus a 64 MiB reserve. A 10 MiB installer needs
        // 74 MiB free.
        if (!drive.IsReady || drive.AvailableFreeSpace < installerBytes + ReserveBytes)
            throw UpdateCheckException.Invalid("There isn't enough free disk space to download the update");
    }

    public void CleanArtifacts()
    {
        // A reparse point here (a junction or symlink planted in advance) must never be followed for a delete.
        try
        {
            foreach (var path in new[] { EnvelopePath, InstallerPath })
                if (File.Exists(path))
                {
                    // This IOException is not caught here and reaches the caller; only
                    // access-denied errors are ignored.
                    if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("refusing reparse point");
                    File.Delete(path);
                }
        }
        catch (UnauthorizedAccessException) { }
    }
}

/// <summary>The user-facing update copy and the failure lines built from it.</summary>
public static class UpdateHostCopy
{
    /// <summary>How a managed failure line names the IT contact (kept in lockstep with the copy's enterprise variant).</summary>
    public const string SupportContact = "your IT administrator";

    /// <summary>The enterprise refusal that names nothing to fetch: a notice cannot download an installer.</summary>
    public const string EnterpriseFailureNextStep = "Ask your IT administrator for the latest installer.";

    /// <summary>The enterprise refusal page whose retry can still reach the same invalid or unavailable release.</summary>
    public const string EnterpriseTryAgainNextStep = "Try again, or ask your IT administrator for the latest installer.";

    /// <summary>The tail an enterprise alert uses; its own refusal reasons end in exactly this (kept in lockstep with the copy's variant).</summary>
    public const string EnterpriseAlertTail = "Try again later, or ask your IT administrator for the latest installer.";

    /// <summary>The one enterprise refusal that isn't about software distribution: turning updates on needs a licence too.</summary>
    public const string NeedsActiveLicence =
        "Updates need an active licence on this computer. Activate it in Settings, Licence, or ask your IT administrator.";
    public const string EnterpriseInstallerMustBe = "the downloaded installer isn't an Veltaro Enterprise release";
    public const string EnterpriseInstallerMustBeSentence = "This installer isn't an Veltaro Enterprise release.";
    public const string Site = "veltaro.com";
    public const string InstallerMustBe = "The installer must be a release from veltaro.com/download";
    public static string CannotReachSite => "Veltaro couldn't reach veltaro.com";
    public static string UnexpectedResponse => "veltaro.com sent an unexpected response";
    public static string StatusCouldNotBeVerified => "The update information from veltaro.com could not be verified";

    /// <summary>Whether checking again can change the same server result. A licence or wrong-release answer is not transient.</summary>
    public static bool RetryCanHelp(string reason, bool enterprise) => !enterprise
        || !reason.Contains(SupportContact, StringComparison.Ordinal)
        || reason.EndsWith(EnterpriseFailureNextStep, StringComparison.Ordinal);

    /// <summary>One failed update line. A public failure names the download page; the enterprise variant names IT instead,
    /// taken off the refusal reason's own "try again" ending since it already names who to ask.</summary>
    public static string FailedLine(string reason, bool enterprise)
    {
        if (!enterprise) return "Update failed: " + reason + ". " + FailureNextStepFor(false);
        // One trailing period is removed so the line does not end with two periods once ". " is
        // appended.
        var subject = reason.EndsWith('.') ? reason[..^1] : reason;
        return RetryCanHelp(reason, true)
            ? "Update failed: " + subject + ". " + EnterpriseFailureNextStep
            : "Update failed: " + subject + ".";
    }

    /// <summary>The menu's failed-state text: an enterprise failure that needs no trailing sentence is the reason on its own.</summary>
    public static string FailedStateText(string reason, bool enterprise) => enterprise && reason == NeedsActiveLicence
        ? NeedsActiveLicence
        : FailedLine(reason, enterprise);

    /// <summary>The tail that points somewhere actionable: public hosts name the download page, while enterprise hosts
    /// ask the IT contact instead.</summary>
    public static string FailureNextStepFor(bool enterprise) => !enterprise ? "Use the download page." : EnterpriseFailureNextStep;
}
