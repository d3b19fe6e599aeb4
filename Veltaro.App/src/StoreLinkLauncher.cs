using Windows.System;

namespace Veltaro.App;

/// <summary>
/// Opens the app's Store product page through WinRT without waiting for the result.
/// </summary>
public static class StoreLinkLauncher
{
    /// <summary>
    /// The returned operation is discarded, so a failed launch is not reported.
    /// </summary>
    public static void OpenProductPage()
        => _ = Launcher.LaunchUriAsync(new Uri("ms-windows-store://pdp/?productid=YOUR_STORE_PRODUCT_ID"));

}
