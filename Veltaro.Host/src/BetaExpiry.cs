namespace Veltaro.Host;

/// <summary>Why a feedback message was refused.</summary>
public enum FeedbackError { InvalidMessage, InvalidEmail, InvalidMachineHash, QueueFull, PayloadTooLarge }

/// <summary>The telemetry preference keys.</summary>
public static class TelemetryKeys
{
    /// <summary>
    /// These strings are stored preference keys, so renaming one leaves earlier saved values
    /// unread.
    /// </summary>
    public const string Disabled = "veltaro.app.telemetryDisabled";
    public const string Forgotten = "veltaro.app.telemetryForgotten";
    public const string Endpoint = "veltaro.app.telemetryEndpoint";

    /// <summary>The default telemetry endpoint.</summary>
    public const string DefaultEndpoint = "https://vendor.example/api/t";
}
