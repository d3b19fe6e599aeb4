using System.Text.Json.Nodes;

namespace Veltaro.Host;

public sealed partial record FeedbackDiagnostics
{
    /// <summary>
    /// A snapshot for one feedback message. The four settings are read from the app's settings
    /// file (app-settings.json in the state directory), each at its shipped default when unset.
    /// </summary>
    public static FeedbackDiagnostics Capture(string appVersion, string appBuild, bool keypadConnected, IEnumerable<string> enabledAgents)
    {
        var settings = new WindowsSettingsStore(Path.Combine(HookProtocol.StateDirectory, "app-settings.json"));
        bool Flag(string key, bool fallback) => settings.Get(key) is JsonValue value && value.TryGetValue<bool>(out var flag) ? flag : fallback;
        return new FeedbackDiagnostics
        {
            AppVersion = appVersion,
            AppBuild = appBuild,
            OsVersion = TelemetryEnvironment.Current(appVersion, appBuild).OsVersion,
            KeypadConnected = keypadConnected,
            EnabledAgents = [.. enabledAgents],
            Settings = (Flag("autoTakeOverOnLaunch", true), Flag("keyActionsEnabled", true),
                Flag("showBackgroundSessions", false), Flag("veltaro.app.handoverOnSleep", true)),
        };
    }
}
