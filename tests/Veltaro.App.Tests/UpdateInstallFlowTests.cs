using Veltaro.App;
using Veltaro.Host;
using Xunit;

namespace Veltaro.App.Tests;

public class UpdateInstallFlowTests
{
    private sealed class Target : IUpdateInstallTarget
    {
        // The install never finishes here, so the flow stays on the steps the reports drive.
        public UpdateState State { get; set; } = new(UpdateStateKind.Ready, "1.5.0", "");
        public bool CanInstall => true;
        public Task<bool> InstallAsync(Action? quit = null) => new TaskCompletionSource<bool>().Task;
        public Task CheckAsync(bool userInitiated = false) => Task.CompletedTask;
        public void OpenDownloadPage() { }
    }

    private sealed class Presenter : IUpdateProgressPresenter
    {
        public bool IsOpen { get; private set; }
        public void Show(UpdateProgressView view) => IsOpen = true;
        public void Close() => IsOpen = false;
    }

    [Fact]
    public void AnInstallStepsThroughVerifyInstallRestartAndAFailureEndsIt()
    {
        var target = new Target();
        var presenter = new Presenter();
        var flow = new UpdateInstallFlow(target, presenter, () => false, _ => { }, () => { });
        flow.Install(UpdateInstallEntry.SettingsButton);
        Assert.True(presenter.IsOpen);
        Assert.Equal(UpdateWindowPhase.Verifying, flow.State.Phase);
        // A late download report cannot move the window backwards.
        flow.OnProgress(new UpdateProgressReport(UpdateProgressPhase.Downloading, 1, 2));
        Assert.Equal(UpdateWindowPhase.Verifying, flow.State.Phase);
        flow.OnProgress(new UpdateProgressReport(UpdateProgressPhase.Installing, 0, 0));
        Assert.Equal(UpdateWindowPhase.Installing, flow.State.Phase);
        flow.OnStateChanged(new UpdateState(UpdateStateKind.Failed, "1.5.0", "installer exited 1603"));
        Assert.Equal(UpdateWindowPhase.Failed, flow.State.Phase);
        Assert.True(flow.ShowsFailure);
    }
}
