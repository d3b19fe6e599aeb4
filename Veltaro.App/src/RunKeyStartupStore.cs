/*
 * Keeps one startup command as a string value, named by the constructor argument, under the
 * current user's Run key; Get reads it, Set writes it and Remove deletes it, each opening the key
 * afresh.
 */
using Microsoft.Win32;

namespace Veltaro.App;

public sealed class RunKeyStartupStore : IStartupEntryStore
{
    private readonly string valueName;

    public RunKeyStartupStore(string valueName)
    {
        this.valueName = valueName;
    }

    public string? Get()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunPath, writable: false);
        // Null when the key or the value is absent, or when the value is not a string.
        return run?.GetValue(valueName) as string;
    }

    public void Set(string command)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunPath, writable: true)!;
        run.SetValue(valueName, command, RegistryValueKind.String);
    }

    public void Remove()
    {
        using var run = Registry.CurrentUser.OpenSubKey(RunPath, writable: true);
        if (run is null)
        {
            return;
        }
        run.DeleteValue(valueName, throwOnMissingValue: false);
    }

    private const string RunPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
}
