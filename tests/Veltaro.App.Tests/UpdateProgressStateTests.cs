using Veltaro.App;
using Xunit;

namespace Veltaro.App.Tests;

public class UpdateProgressStateTests
{
    [Fact]
    public void StepsMoveForwardOnlyAndAFailureEndsTheRun()
    {
        var state = new UpdateProgressState();
        state.Reset("1.5.0");
        Assert.False(state.To(UpdateWindowPhase.Installing));
        Assert.True(state.To(UpdateWindowPhase.Downloading));
        Assert.True(state.To(UpdateWindowPhase.Verifying));
        Assert.False(state.To(UpdateWindowPhase.Downloading));
        Assert.True(state.To(UpdateWindowPhase.Installing));
        Assert.True(state.To(UpdateWindowPhase.Restarting));
        state.Fail("installer exited 1603");
        Assert.Equal(UpdateWindowPhase.Failed, state.Phase);
    }
}
