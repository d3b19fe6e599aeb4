namespace Veltaro.Host;

/// <summary>Agent identifiers and status words as telemetry reports them.</summary>
public static class TelemetryAgents
{
    /// <summary>
    /// A fixed keypad identifier, reported as given.
    /// </summary>
    public const string KeypadModel = "046d:c354";

    /// <summary>
    /// One agent == one product value.
    /// </summary>
    /// <remarks>
    /// `claude` is the older name of `claude-code`; it is mapped to the current one.
    /// </remarks>
    public static string WireId(string agent) => agent == "claude" ? "claude-code" : agent;

    /// <summary>Status words that mean "doing something right now".</summary>
    public static bool IsBusy(string status) => status is "Starting" or "Thinking" or "Tool" or "Permission" or "Question" or "Compacting";

    // Every agent name the app can read today.
    public static readonly string[] BuiltIns = ["claude-code", "codex", "zcode", "antigravity", "kimi-code"];
}
