namespace Veltaro.Host;

/// <summary>Where PhonePad's background loop reports back to: log lines and a change
/// notification.</summary>
public interface IHostRuntime
{
    /// <summary>
    /// Either event may have no subscribers, so raise them with a null check.
    /// </summary>
    event Action<string>? Log;
    event Action? Changed;
    Task Run(CancellationToken token);
}
