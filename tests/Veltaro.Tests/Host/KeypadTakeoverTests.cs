/*
 * Checks that toggling a keypad takeover that was requested but never connected clears the request
 * and leaves the link not connected.
 */
using Veltaro.Host;
using Veltaro.PhonePad.Windows;
using Veltaro.Stubs.WindowsStandIns;
using Xunit;

namespace Veltaro.Tests.Host;

public class KeypadTakeoverTests
{
    [Fact]
    public void ToggleCancelsATakeoverWishBeforeTheKeypadConnects()
    {
        var state = Directory.CreateTempSubdirectory("veltaro-takeover-").FullName;
        using var host = new HostService(displayValue: _ => null, stateDirectory: state,
            phonePad: new PhonePadRuntime(awayKeyStorage: new MemoryRelayKeys(), hostConfiguration:
                new PhonePadHostConfiguration { NetworkCategories = new NoNetworkList(), Policy = new NoPolicyRegistry() }));
        host.Keypad.SetTakeover(true);
        Assert.True(host.Keypad.WantsTakeover);

        // Toggle is called while WantsTakeover is true and no keypad has connected, which is the
        // case the test expects to cancel.
        host.Keypad.ToggleTakeover();

        Assert.False(host.Keypad.WantsTakeover);
        Assert.Equal(KeypadLink.NotConnected, host.Keypad.Link);
    }
}
