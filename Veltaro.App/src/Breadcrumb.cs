namespace Veltaro.App;

/// <summary>Diagnostic breadcrumbs in the startup log, for steps that fail without a visible error.</summary>
internal static class Breadcrumb
{
    public static void Hooks(string where, string what) => Program.StartupLog($"BREADCRUMB hooks {where}: {what}");
}
