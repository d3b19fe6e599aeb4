// Maps a ServicesConnectionError to one plain operator-facing sentence
// naming only the failed service, never an internal cause (socket path,
// PID, exit status, stderr).
namespace Veltaro.App;

/// <summary>
/// Each message names only the service state, never socket paths, PIDs or stderr.
/// </summary>
public static class ServicesConnectionText
{
    /// <summary>
    /// Values outside the defined enum members throw rather than showing a generic message.
    /// </summary>
    public static string For(ServicesConnectionError error) => error switch
    {
        ServicesConnectionError.NotRunning => "Veltaro services are not running on this computer.",
        ServicesConnectionError.VersionMismatch => "The services helper is from another Veltaro build. Restart Veltaro.",
        ServicesConnectionError.Draining => "Veltaro services are restarting for an update.",
        ServicesConnectionError.Refused => "Veltaro services refused this app's connection.",
        ServicesConnectionError.RequestFailed => "Veltaro services could not complete the last request.",
        ServicesConnectionError.NoAnswer => "Veltaro services did not answer.",
        _ => throw new global::System.ArgumentOutOfRangeException(nameof(error), error, "not a ServicesConnectionError")
    };
}
