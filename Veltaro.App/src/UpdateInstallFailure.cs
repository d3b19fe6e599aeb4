using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// The notice shown when an update install that was started did not succeed. Its
/// identifier is the tag the toast carries, so there is one notice per failed install.
/// </summary>
public static class UpdateInstallFailure
{
    /// <summary>
    /// Reusing one tag lets a later failure notice replace an earlier one instead of stacking.
    /// </summary>
    public const string NoticeIdentifier = "veltaro.update.failed";

    /// <summary>
    /// The body below carries the host's reason; this title stays fixed.
    /// </summary>
    public static string NoticeTitle => "Update did not install";

    /// <summary>
    /// The reason comes from the host's failed state.
    /// </summary>
    public static string NoticeBody(string reason) => StatusCopy.InstallFailedNoticeBody(reason);

    /// <summary>
    /// Whether the controller just observed an install go from applying to failed. A
    /// failure observed again, Failed coming from Failed, stays silent.
    /// </summary>
    public static bool OwesNotice(UpdateStateKind previous, UpdateStateKind current)
        => previous == UpdateStateKind.Installing && current == UpdateStateKind.Failed;
}
