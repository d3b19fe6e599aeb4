namespace Veltaro.App;

/// Pairing-code strings and rules, kept here so they can be checked without a window.
public static class CodePairingCopy
{
    public const string Expired = "This code has expired. Click Pair with a code to get a new one.";

    /// The countdown caption; null once no time is left.
    public static string? ExpiresIn(int seconds) =>
        seconds <= 0 ? null : seconds == 1 ? "Expires in 1 second" : $"Expires in {seconds} seconds";

    public static bool ShowsCancel(bool windowOpen, bool expired) => windowOpen && !expired;
}
