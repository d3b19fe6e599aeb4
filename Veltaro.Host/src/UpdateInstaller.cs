namespace Veltaro.Host;

/// <summary>
/// How an installer run ended: the kind (see <see cref="UpdateInstallOutcomeKind"/>) and the
/// exit code when there was one.
///
/// <para>Mapping: 0 Succeeded, 3010 and 1641 the two standard spellings of "I ran and want
/// a restart" (RestartRequired), 1602 Cancelled — a user dismissal, not a failure, 1618
/// another installation still in progress, anything else is a genuine failure. Parse
/// handles a bare number; other text is NotStarted.</para>
/// </summary>
public readonly record struct UpdateInstallOutcome(
    UpdateInstallOutcomeKind Kind, int? ExitCode = null)
{
    /// <summary>Maps a raw exit code to its outcome: 0 → Succeeded, 3010 and 1641 →
    /// RestartRequired, 1602 → Cancelled, 1618 → AnotherInstallRunning, anything
    /// else → Failed.</summary>
    public static UpdateInstallOutcome FromExitCode(int code) => code switch
    {
        0 => new UpdateInstallOutcome(UpdateInstallOutcomeKind.Succeeded, code),
        1641 or 3010 => new UpdateInstallOutcome(UpdateInstallOutcomeKind.RestartRequired, code),
        1602 => new UpdateInstallOutcome(UpdateInstallOutcomeKind.Cancelled, code),
        1618 => new UpdateInstallOutcome(UpdateInstallOutcomeKind.AnotherInstallRunning, code),
        _ => new UpdateInstallOutcome(UpdateInstallOutcomeKind.Failed, code)
    };

    /// <summary>Parses a raw exit code from its textual form.</summary>
    /// <remarks>Blank text gives null; text that isn't a number is NotStarted.</remarks>
    public static UpdateInstallOutcome? Parse(string? text)
    {
        // Null, empty or whitespace text means there is no exit code to read, which is different
        // from an installer that never started.
        if (string.IsNullOrWhiteSpace(text)) return null;
        // Surrounding whitespace, such as a trailing newline from a captured output, is dropped
        // before parsing.
        var trimmed = text.Trim();
        // The invariant culture and integer style accept a leading sign, so "-1" maps to Failed
        // rather than NotStarted.
        return int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                   System.Globalization.CultureInfo.InvariantCulture, out int code)
            ? FromExitCode(code)
            : new UpdateInstallOutcome(UpdateInstallOutcomeKind.NotStarted);
    }
}

/// <summary>The text shown for the restart dialog when handing over to the installer.</summary>
/// <param name="RestartTitle">The dialog's title.</param>
/// <param name="RestartMessage">The dialog's message.</param>
public sealed record UpdateHandoverCopy(string RestartTitle = "", string RestartMessage = "");
