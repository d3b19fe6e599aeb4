namespace Veltaro.PhonePad.Windows;

/// <summary>
/// Windows locations the PhonePad host uses: the per-user PhonePad state directory (ephemeral
/// <c>state.json</c>, PIN fallback, phone-file root).
/// </summary>
public static class PhonePadPaths
{
    /// <summary>Product subfolder name.</summary>
    public const string ProductName = "Veltaro";

    /// <summary><c>%LocalAppData%\Veltaro\Windows</c> — the host's data root.</summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ProductName,
        "Windows");

    /// <summary>
    /// <c>%LocalAppData%\Veltaro\Windows\phonepad</c> — the native contract's ephemeral state home
    /// (phone-file root, PIN fallback). Deliberately <em>not</em> <c>%ProgramData%</c>: the system
    /// profile's ProgramData is world-readable and world-writable, which would hand local users the
    /// file manager's (intentionally broad) phone-file root and the PIN fallback.
    /// </summary>
    public static string PhonePadDirectory => Path.Combine(DataDirectory, "phonepad");
}
