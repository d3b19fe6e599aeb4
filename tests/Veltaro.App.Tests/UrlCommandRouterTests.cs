using Veltaro.App;
using Xunit;

namespace Veltaro.App.Tests;

public class UrlCommandRouterTests
{
    [Fact]
    public void RoutesKnownCommandsAndRefusesUnknownOnes()
    {
        var ran = new List<string>();
        var actions = new UrlCommandActions
        {
            On = () => ran.Add("on"), Off = () => ran.Add("off"), Toggle = () => ran.Add("toggle"),
            Settings = () => ran.Add("settings"), SettingsPhone = () => ran.Add("phone"),
            Menu = () => ran.Add("menu"), Overlay = () => ran.Add("overlay"), Update = () => ran.Add("update"),
            Snapshot = () => ran.Add("snapshot"), SnapshotAllowed = () => false, Install = code => ran.Add("install"),
        };
        Assert.True(UrlCommandRouter.Dispatch(new Uri("veltaro://toggle"), actions));
        Assert.True(UrlCommandRouter.Dispatch(new Uri("veltaro://settings/phone"), actions));
        Assert.False(UrlCommandRouter.Dispatch(new Uri("veltaro://format-disk"), actions));
        Assert.False(UrlCommandRouter.Dispatch(new Uri("https://toggle"), actions));
        // A snapshot without developer access does nothing.
        Assert.False(UrlCommandRouter.Dispatch(new Uri("veltaro://snapshot"), actions));
        Assert.Equal(new[] { "toggle", "phone" }, ran);
        Assert.Equal(new Uri("veltaro://menu"), UrlCommandRouter.FromArgs(new[] { "--flag", "veltaro://menu" }));
        Assert.Null(UrlCommandRouter.FromArgs(new[] { "veltaro://nope" }));
    }
}
