namespace Veltaro.App;

/// <summary>
/// Display text for one status row in the Remote Hosts management window.
/// `kind` is the host's status kind; `retryIn` is the retry delay in
/// seconds, `reason` the host's last error text (shown only for
/// `disconnected`), `sessions` the connected host's live-session count.
/// </summary>
public static class RemoteHostRowModel
{
    /// <summary>An alias can be added when it is not blank and no listed host already has it.</summary>
    public static bool CanAdd(string text, IEnumerable<string> aliases) =>
        text.Trim() is { Length: > 0 } alias && !aliases.Contains(alias, StringComparer.Ordinal);

    /// <summary>
    /// Any kind other than the three known ones, including unknown strings, shows as Stopped.
    /// </summary>
    public static string StatusWord(string kind) => kind switch
    {
        "connected" => "Connected",
        "connecting" => "Connecting",
        "disconnected" => "Unreachable",
        _ => "Stopped",
    };

    /// <summary>
    /// retryIn is truncated toward zero, so 4.9 shows as "retry in 4 s"; a null reason leaves the
    /// text after the separator empty.
    /// </summary>
    public static string Detail(string kind, double retryIn, string? reason, int sessions) => kind switch
    {
        "connected" => sessions == 1 ? "1 session" : $"{sessions} sessions",
        "disconnected" => $"retry in {(int)retryIn} s  ·  {reason}",
        _ => ""
    };
}
