namespace Veltaro.App;

using Veltaro.Host;

/// <summary>The inputs that decide whether the Pad promotion footer shows.</summary>
public readonly record struct PadOffloadConditions(bool Enterprise, bool KeypadDevicePresent, int ConnectedPhones, bool Dismissed);

/// <summary>
/// Decides whether a page carries a footer promoting Veltaro Pad, and how tall the host window must grow to include it.
///
/// The footer stays off whenever:
///   - Enterprise is active;
///   - a keypad device is already present;
///   - any phone is connected;
///   - the customer has dismissed it.
/// </summary>
public static class PadOffloadFooter
{
    /// <summary>The footer's height.</summary>
    public const double Height = 140;

    /// <summary>
    /// All four conditions must hold; one connected phone is enough to hide the footer.
    /// </summary>
    public static bool Visible(PadOffloadConditions conditions)
        => !conditions.Enterprise && !conditions.KeypadDevicePresent && conditions.ConnectedPhones == 0 && !conditions.Dismissed;

    /// <summary>How much taller the window is while the footer is showing; nothing while it is not.</summary>
    public static double AddedHeight(PadOffloadConditions conditions) => Visible(conditions) ? Height + 6 : 0;

    /// <summary>The window height with the footer's share added to the height without it.</summary>
    public static double WindowHeight(double withoutFooter, PadOffloadConditions conditions)
        => withoutFooter + AddedHeight(conditions);

    /// <summary>The download QR inside the footer.</summary>
    public static QrCode.Symbol DownloadQr() => QrCode.EncodeBest("https://veltaro.com/phone");
}
