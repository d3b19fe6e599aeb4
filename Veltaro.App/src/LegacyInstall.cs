/*
 * Detects a non-Store, per-user install of the app in two ways: its executable under local
 * application data, or a current-user uninstall entry whose DisplayName is exactly "Veltaro". It
 * reacts either by throwing or by asking the user. The overloads that take a path and a callback
 * let callers substitute both checks, while the parameterless ones bind the real path and registry
 * scan.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Veltaro.App;

public static class LegacyInstall
{
    public const string InstalledAppsUri = "ms-settings:appsfeatures";
    public const string ConflictMessage =
        "Veltaro from veltaro.com is installed. The two versions can fight over the keypad and agent hooks. Remove the veltaro.com version in Settings › Apps › Installed apps before installing agent hooks. Choose OK to open Installed apps and quit this Store launch, or Cancel to continue without installing agent hooks.";

    public static string StandardPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Veltaro", "Veltaro.App.exe");

    public static bool Detect() => Detect(StandardPath, HasStandardUninstallEntry);

    /// <summary>
    /// The file check runs first, and the callback is only invoked when the file is missing,
    /// because || short-circuits.
    /// </summary>
    public static bool Detect(string executablePath, Func<bool> hasUninstallEntry)
        => File.Exists(executablePath) || hasUninstallEntry();

    public static void EnsureNoStandardMsi() => EnsureNoStandardMsi(StandardPath, HasStandardUninstallEntry);

    public static void EnsureNoStandardMsi(string executablePath, Func<bool> hasUninstallEntry)
    {
        // Throws InvalidOperationException carrying ConflictMessage.
        if (Detect(executablePath, hasUninstallEntry)) throw new InvalidOperationException(ConflictMessage);
    }

    private static bool HasStandardUninstallEntry()
    {
        using var root = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall", false);
        if (root is null) return false;
        foreach (var name in root.GetSubKeyNames())
        {
            using var key = root.OpenSubKey(name, false);
            // A missing subkey or a non-string DisplayName yields null here and counts as no
            // match.
            if (key?.GetValue("DisplayName") as string == "Veltaro") return true;
        }
        return false;
    }
}

public static class LegacyInstallPrompt
{
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int MessageBox(nint hWnd, string text, string caption, uint type);

    public static bool ContinueWithoutHooks()
    {
        // Flags are OK/Cancel (0x1), a warning icon (0x30) and Cancel as the default button
        // (0x100). Any result but IDOK (1), including Cancel or a failed call returning 0, returns
        // true.
        if (MessageBox(0, LegacyInstall.ConflictMessage, "Veltaro versions conflict", 0x00000100 | 0x00000001 | 0x00000030) != 1) return true;
        // On OK this opens Installed apps through the shell and returns false, which the message
        // text says ends this launch.
        Process.Start(new ProcessStartInfo(LegacyInstall.InstalledAppsUri) { UseShellExecute = true });
        return false;
    }
}
