namespace Veltaro.App;

/// <summary>Launch at login for the current user: the Run key entry LaunchAtLogin writes, starting
/// this executable.</summary>
public static class UserStartup
{
    private static readonly LaunchAtLogin Login = new(new RunKeyStartupStore("Veltaro"));

    public static bool Enabled => Login.Enabled;

    public static void Set(bool enabled) => Login.Set(enabled, "\"" + Environment.ProcessPath + "\"");
}

/// <summary>The preference key of automatic updates.</summary>
public static class UpdatePrefs
{
    public const string Key = AppSettingsKeys.AutomaticUpdates;
}

/// <summary>The running app's version.</summary>
public static class VersionTag
{
    public static string Current => Veltaro.Host.VeltaroVariant.Version;
}

/// <summary>The product name the App shows.</summary>
public static class VeltaroAppBranding
{
    public static string Name => Veltaro.Host.VeltaroVariant.ProductName;
}
