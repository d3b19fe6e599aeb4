using Veltaro.App;
using Xunit;

namespace Veltaro.App.Tests;

public class TrayMenuBuilderTests
{
    [Fact]
    public void EnterpriseRowsAppearOnlyWithAnOfferedVersion()
    {
        TrayMenuKind[] enterprise = [TrayMenuKind.EnterpriseUpdateNotice, TrayMenuKind.EnterpriseUpdate, TrayMenuKind.EnterpriseKeep];
        var state = new TrayMenuState { UpdateStatus = "Veltaro 1.4.2 installed" };

        Assert.DoesNotContain(TrayMenuBuilder.Build(state), row => enterprise.Contains(row.Kind));

        var offered = TrayMenuBuilder.Build(state with { EnterpriseOfferedVersion = "1.5.0" });
        Assert.Equal(enterprise, offered.Where(row => enterprise.Contains(row.Kind)).Select(row => row.Kind));
    }
}
