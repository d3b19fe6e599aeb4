using Veltaro.App;
using Veltaro.Host.Licensing;
using Veltaro.PhonePad;
using Xunit;

namespace Veltaro.App.Tests;

public class DriveGateTests
{
    [Fact]
    public void FeedVetoesEvenTheFreeBetaAndARefusedLicenceKeepsThePadOff()
    {
        Assert.False(DriveGate.LicenseAllowsUse(freeBeta: true, feedAllows: false, new LicenceVerdict.Licensed("n", "e")));
        Assert.False(DriveGate.LicenseAllowsUse(false, true, new LicenceVerdict.Expired()));
        Assert.False(DriveGate.LicenseAllowsUse(false, true, null));
        Assert.True(DriveGate.LicenseAllowsUse(false, true, new LicenceVerdict.Trial(5)));
        Assert.True(DriveGate.LicenseAllowsUse(false, true, null, awayEntitled: true));
        // The phone pad reads the same decision.
        Assert.Equal(PadHostStateKind.BetaExpired, DriveGate.PadAvailability(true, false, null));
        Assert.Equal(PadHostStateKind.LicenseRequired, DriveGate.PadAvailability(false, true, null));
        Assert.Equal(PadHostStateKind.LicenseRequired, DriveGate.PadAvailability(false, true, new LicenceVerdict.Expired()));
        Assert.Equal(PadHostStateKind.Ready, DriveGate.PadAvailability(false, true, new LicenceVerdict.Trial(5)));
    }
}
