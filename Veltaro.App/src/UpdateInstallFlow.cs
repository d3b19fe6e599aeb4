using Veltaro.Host;

namespace Veltaro.App;

/// <summary>App-side update-install flow: the window, the applied/failed/skipped inline
/// beat, and the restart deadline clock.</summary>
public sealed class UpdateInstallFlow : IUpdateProgressActions
{
    /// <summary>The pause before quitting once the swap has started, and the restart
    /// deadline after it: `Restarting` for 20 s turns into the unverified failure.</summary>
    public static readonly TimeSpan QuitDelay = TimeSpan.FromSeconds(2.5);
    /// <summary>
    /// Counted from the quit call, not from the start of the install, so the failure shows about
    /// 22.5 s after the swap starts.
    /// </summary>
    public static readonly TimeSpan QuitWatchdog = TimeSpan.FromSeconds(20);

    private readonly UpdateProgressState state = new();
    private readonly IUpdateInstallTarget target;
    private readonly IUpdateProgressPresenter presenter;
    private readonly Func<bool> pendingInteraction;
    private readonly Action<UpdateInstallEntry> deferredAlert;
    private readonly Action quit;
    /// <summary>
    /// Marshals a callback onto the UI thread; it defaults to running inline, which keeps tests
    /// synchronous.
    /// </summary>
    private readonly Action<Action> post;
    private readonly Func<TimeSpan, Task> delay;

    /// <summary>
    /// Set by CheckNow so the progress of that check may open the window; cleared once the check
    /// answers, errors or is dismissed.
    /// </summary>
    private bool followingCheck;
    /// <summary>
    /// True from Install until the run fails, is refused or times out, so an Error still reaches
    /// the failure panel after the window was dismissed.
    /// </summary>
    private bool installRun;
    private UpdateRelaunchDecision? relaunch;

    public UpdateInstallFlow(
        IUpdateInstallTarget target,
        IUpdateProgressPresenter presenter,
        Func<bool> pendingInteraction,
        Action<UpdateInstallEntry> deferredAlert,
        Action quit,
        Action<Action>? post = null,
        Func<TimeSpan, Task>? delay = null)
    {
        this.target = target;
        this.presenter = presenter;
        this.pendingInteraction = pendingInteraction;
        this.deferredAlert = deferredAlert;
        this.quit = quit;
        this.post = post ?? (static action => action());
        this.delay = delay ?? (static span => Task.Delay(span));
    }

    public UpdateProgressState State => this.state;

    /// <summary>The window is open on the install-failure panel (including the
    /// NotUpdated relaunch panel).</summary>
    public bool ShowsFailure =>
        this.presenter.IsOpen
        && (this.state.Phase == UpdateWindowPhase.Failed
            || this.relaunch is { Kind: UpdateRelaunchKind.NotUpdated });

    /// <summary>The menu's install action: with an interaction pending, the entry goes to
    /// the deferred alert instead. A target that can't install soft-offers the check
    /// instead.</summary>
    public void Install(UpdateInstallEntry entry, bool skipPendingInteraction = false)
    {
        // The pending interaction is checked before CanInstall, so a deferred entry reaches the
        // install checks again only through ResolveDeferred.
        if (!skipPendingInteraction && this.pendingInteraction())
        {
            this.deferredAlert(entry);
            return;
        }
        if (!this.target.CanInstall)
        {
            // Only these states start a check; any other state leaves the request with no effect.
            if (this.target.State.Kind is UpdateStateKind.Idle or UpdateStateKind.UpToDate or UpdateStateKind.Ready or UpdateStateKind.Failed)
                this.CheckNow();
            return;
        }

        // Clears a relaunch panel first, so ShowsFailure and OnStateChanged treat the window as a
        // live install.
        this.relaunch = null;
        this.followingCheck = false;
        this.installRun = true;
        this.state.Reset(this.target.State.Version);
        this.state.To(UpdateWindowPhase.Verifying);
        this.Show();
        _ = this.RunInstallAsync();
    }

    /// <summary>The deferred-install alert's action: install anyway, past the pending
    /// interaction.</summary>
    public void ResolveDeferred(UpdateInstallEntry entry, bool installAnyway)
    {
        if (installAnyway)
            this.Install(entry, skipPendingInteraction: true);
    }

    public void CheckNow()
    {
        // A followed check that comes back with something to install opens the
        // installing window as its progress arrives.
        this.followingCheck = true;
        this.target.CheckAsync(true);
    }

    public void OnProgress(UpdateProgressReport report) =>
        this.post(() =>
        {
            switch (report.Phase)
            {
                case UpdateProgressPhase.Downloading:
                    // Shown for a followed check; otherwise only while the window
                    // already shows a download.
                    if (!this.followingCheck && (!this.presenter.IsOpen || this.state.Phase != UpdateWindowPhase.Downloading))
                        break;
                    // The first download report resets the state; later ones only update the byte
                    // counts.
                    if (this.state.Phase != UpdateWindowPhase.Downloading)
                    {
                        this.relaunch = null;
                        this.state.Reset(this.target.State.Version);
                        this.state.To(UpdateWindowPhase.Downloading);
                    }
                    this.state.Bytes(report.Received, report.Total);
                    this.Show();
                    break;

                case UpdateProgressPhase.Verifying:
                    // To returns false when the phase doesn't change, so repeated reports don't
                    // redraw the window, and a closed window is never reopened here.
                    if (this.presenter.IsOpen && this.state.To(UpdateWindowPhase.Verifying))
                        this.Show();
                    break;

                case UpdateProgressPhase.Installing:
                    if (this.presenter.IsOpen && this.state.To(UpdateWindowPhase.Installing))
                        this.Show();
                    break;

                case UpdateProgressPhase.Restarting:
                    if (this.presenter.IsOpen && this.state.To(UpdateWindowPhase.Restarting))
                        this.Show();
                    break;
            }
        });

    public void OnStateChanged(UpdateState update) =>
        this.post(() =>
        {
            // A live progress window: open, not a relaunch panel, and mid-phase.
            var active = this.presenter.IsOpen && this.relaunch is null && this.state.Phase is
                not UpdateWindowPhase.Idle and not UpdateWindowPhase.Failed;
            switch (update.Kind)
            {
                case UpdateStateKind.NoWindows:
                case UpdateStateKind.UpToDate:
                case UpdateStateKind.Ready:
                    // The followed check came back with an answer: close its window.
                    if (this.followingCheck && active && this.state.Phase is UpdateWindowPhase.Downloading or UpdateWindowPhase.Verifying)
                        this.presenter.Close();
                    this.followingCheck = false;
                    break;

                case UpdateStateKind.Failed:
                    // A failure while a window, an install run or a followed check waits:
                    // show it on the failure panel.
                    if (active || this.installRun || this.followingCheck && this.presenter.IsOpen)
                    {
                        this.state.Fail(update.Message);
                        this.Show();
                    }
                    this.installRun = false;
                    this.followingCheck = false;
                    break;
            }
        });

    public void ShowRelaunch(UpdateRelaunchDecision decision)
    {
        if (decision.Kind == UpdateRelaunchKind.None)
            return;
        this.relaunch = decision;
        this.presenter.Show(UpdateProgressView.For(decision));
    }

    public void Retry()
    {
        this.presenter.Close();
        this.relaunch = null;
        this.installRun = false;
        // The empty version is replaced when the next download or install resets the state.
        this.state.Reset("");
        this.CheckNow();
    }

    /// <summary>The "Download page" action on the window: open the site and close.</summary>
    public void OpenDownloadPage()
    {
        this.target.OpenDownloadPage();
        this.Dismiss();
    }

    /// <summary>Close x / Escape: dismisses; a live install keeps running.</summary>
    public void Dismiss()
    {
        this.presenter.Close();
        this.followingCheck = false;
        this.relaunch = null;
    }

    private void Show() =>
        this.presenter.Show(UpdateProgressView.For(this.state));

    /// <summary>The 2.5 s beat before quitting: wait, quit, then arm the 20 s
    /// `Restarting` deadline that turns a helper that never relaunches into the honest
    /// unverified failure. Off the UI thread — the quit posts back.</summary>
    private void QuitSoon() => _ = this.QuitAfterDelayAsync();

    private async Task QuitAfterDelayAsync()
    {
        // ConfigureAwait(false) resumes off the UI thread, which is why both the quit and the
        // deadline are posted back.
        await this.delay(QuitDelay).ConfigureAwait(false);
        this.post(this.quit);

        await this.delay(QuitWatchdog).ConfigureAwait(false);
        this.post(() =>
        {
            // Still Restarting after the deadline means the process never exited for the swap.
            if (this.state.Phase == UpdateWindowPhase.Restarting)
            {
                this.installRun = false;
                this.state.Fail("Veltaro couldn't close for the update");
                this.Show();
            }
        });
    }

    private async Task RunInstallAsync()
    {
        bool accepted;
        try
        {
            // QuitSoon is passed as the callback the target runs once the swap starts; the quit
            // then comes from the target, not from this flow.
            accepted = await this.target.InstallAsync(this.QuitSoon).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            // The exception is reported on the UI thread so the state and window change there.
            this.post(() =>
            {
                this.installRun = false;
                this.state.Fail("The update couldn't start: " + e.Message);
                this.Show();
            });
            return;
        }
        if (!accepted)
        {
            this.post(() =>
            {
                this.installRun = false;
                // A refused install closes only the window Install opened, while it still shows
                // Verifying; a later phase is left as shown.
                if (this.state.Phase == UpdateWindowPhase.Verifying)
                    this.presenter.Close();
            });
        }
    }
}
