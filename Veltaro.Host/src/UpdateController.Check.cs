using System.Net.Http;

namespace Veltaro.Host;

public sealed partial class UpdateController
{
    /// <summary>
    /// One check: fetch the signed status, accept it through the ledger, and when it offers a newer
    /// release for this channel, download, verify and stage its installer. A check that finds the
    /// actor busy gives up rather than queueing behind it. Whether checks are on decides only the periodic
    /// checks (StartAsync); a user's check and a wake's check run either way.
    /// </summary>
    public async Task CheckAsync(bool userInitiated = false)
    {
        if (disposed || !actor.Wait(0)) return;
        UpdateState result;
        try
        {
            busy = true;
            Set(new UpdateState(UpdateStateKind.Checking, "", ""));
            using var fetcher = new BetaStatusFetcher(appVersion, handler, reportHeaders?.Invoke());
            var (envelope, fresh) = share is null
                ? (await fetcher.FetchAsync().ConfigureAwait(false), false)
                : await share.FetchAsync(fetcher).ConfigureAwait(false);
            BetaStatusDocument document;
            try
            {
                document = Ledger().Accept(envelope, PublicKey(), now());
            }
            catch (UpdateCheckException) when (fresh)
            {
                // An envelope taken from another caller's fetch may already be stale for the
                // ledger; this moment's answer is fetched once and that one stands.
                envelope = await fetcher.FetchAsync().ConfigureAwait(false);
                document = Ledger().Accept(envelope, PublicKey(), now());
            }
            var update = WindowsUpdateRelease.FromDocument(document, appVersion, Channel);
            if (update is null || IsKept(update.Version))
            {
                release = null;
                SetOffer(null);
                ClearReleaseMessage();
                workspace.CleanArtifacts();
                result = new UpdateState(document.Windows is null ? UpdateStateKind.NoWindows : UpdateStateKind.UpToDate, "", "");
            }
            else
            {
                SetOffer(update.Version);
                RecordReleaseMessage(document, update.Version);
                // An installer already staged for this very release is verified again below
                // instead of being downloaded twice.
                if (release?.Version != update.Version || !File.Exists(workspace.InstallerPath))
                {
                    release = null;
                    workspace.EnsureFreeSpace(update.Size);
                    Set(new UpdateState(UpdateStateKind.Downloading, update.Version, ""));
                    using var http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false },
                        disposeHandler: handler is null) { Timeout = TimeSpan.FromMinutes(30) };
                    await WindowsUpdateRelease.DownloadAsync(http, update, workspace.InstallerPath, default, new DownloadSink(ReportDownload))
                        .ConfigureAwait(false);
                }
                Report(new UpdateProgressReport(UpdateProgressPhase.Verifying, 0, 0));
                update.VerifyFile(workspace.InstallerPath);
                RequireTrustedPublisher(workspace.InstallerPath);
                // The envelope is staged beside the installer, so the next launch re-verifies the
                // same signed release without asking the server (RevalidateCachedOffer).
                await File.WriteAllBytesAsync(workspace.EnvelopePath, envelope).ConfigureAwait(false);
                release = update;
                result = new UpdateState(UpdateStateKind.Ready, update.Version, "");
            }
        }
        catch (Exception error) when (error is UpdateCheckException or BetaStatusException or IOException
            or UnauthorizedAccessException or HttpRequestException or TaskCanceledException)
        {
            // A file that failed verification must not stay staged as if it were the release.
            if (error is UpdateCheckException { Reason: UpdateCheckReason.Invalid })
            {
                release = null;
                try { workspace.CleanArtifacts(); } catch (IOException) { }
            }
            result = new UpdateState(UpdateStateKind.Failed, "", UpdateHostCopy.FailedStateText(Describe(error), Channel.IsEnterprise));
        }
        finally
        {
            busy = false;
            lock (gate) lastCheckAt = now();
            actor.Release();
        }
        Set(result);
        if (userInitiated) OnUserCheckFinished?.Invoke(result);
    }
}
