namespace Veltaro.Host;

/// <summary>
/// One parsed POST /v1/pane/input: the frame epoch it was aimed at, what was pressed, and the
/// fields only some kinds carry (the key, the tap point as fractions of the canvas, the settings
/// tab).
/// </summary>
public sealed record PaneInputCommand(
    ulong Epoch, PaneInputKind Kind, int? Key = null, PaneInputEvent InputEvent = PaneInputEvent.Tap,
    double? NormalizedX = null, double? NormalizedY = null, string? SettingsTarget = null);

/// <summary>The HTTP answer to one pane input: a status code and its JSON body.</summary>
public sealed class PaneInputResult
{
    private PaneInputResult(int status, string body) { Status = status; Body = body; }

    public int Status { get; }
    public string Body { get; }

    public static PaneInputResult Ok(ulong epoch, bool handled) =>
        new(200, $$"""{"ok":true,"epoch":{{epoch}},"handled":{{(handled ? "true" : "false")}}}""");

    public static PaneInputResult BadRequest(string error) =>
        new(400, System.Text.Json.JsonSerializer.Serialize(new { error }));

    /// <summary>The pane is not Ready; the body names the state, as the endpoint's own 403 does.</summary>
    public static PaneInputResult Forbidden(string hostState) =>
        new(403, System.Text.Json.JsonSerializer.Serialize(new { error = "host_not_ready", hostState }));

    public static PaneInputResult DeveloperModeRequired() => new(403, """{"error":"developer_mode_required"}""");

    /// <summary>The input aimed at a frame that is no longer shown; the client resyncs to <paramref name="epoch"/>.</summary>
    public static PaneInputResult StaleEpoch(ulong epoch) => new(409, $$"""{"error":"stale_epoch","epoch":{{epoch}}}""");
}

/// <summary>The hardware keypad's grid.</summary>
public static class PadGridLayout
{
    public const int HardwareKeyCount = 9;
}
