using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// The keypad section's status lines, so the popover and Settings agree word for word.
/// </summary>
public readonly record struct KeypadStatusLines(string? Status, string? Secondary, string? Cable);

/// <summary>
/// Identifiers below are shared routing strings; changing one breaks links that name the same tab
/// or target.
/// </summary>
internal static class PagerKeypadStatus
{
    public const string SettingsTab = "keypad";
    public const string PhoneTarget = "phone";
    public const string CheckSetupTab = "check-setup";
    public const string CheckSetupTarget = "checkSetup";

    /// <summary>Pure keypad and phone predicates.</summary>
    public static bool KeypadConnected(KeypadLinkState link, string? deviceState = null) =>
        link != KeypadLinkState.NotConnected ||
        (!string.IsNullOrEmpty(deviceState) && !string.Equals(deviceState, "Disconnected", StringComparison.Ordinal));

    /// <summary>
    /// Released means visible to Veltaro but not driven by it, so Seizing and Failed count as
    /// released too when connected.
    /// </summary>
    public static bool KeypadReleased(KeypadLinkState link, string? deviceState = null) =>
        KeypadConnected(link, deviceState) && link != KeypadLinkState.InControl;

    /// <summary>
    /// Zero or negative counts read as no phone.
    /// </summary>
    public static bool PhoneConnected(int connectedCount) => connectedCount > 0;

    // True when PopoverText.Trouble reports the keypad absent.
    public static bool Shows(KeypadLinkState link, bool devicePresent) =>
        PopoverText.Trouble(link, devicePresent, null) == KeypadTrouble.Absent;

    /// <summary>
    /// Any status other than Ok or Problem, including new enum members, maps to Warning.
    /// </summary>
    public static Veltaro.Render.PagerCheckSetupTone ToPagerTone(CheckSetupStatus status) => status switch
    {
        CheckSetupStatus.Ok => Veltaro.Render.PagerCheckSetupTone.Ok,
        CheckSetupStatus.Problem => Veltaro.Render.PagerCheckSetupTone.Problem,
        _ => Veltaro.Render.PagerCheckSetupTone.Warning,
    };
}

/// <summary>
/// Pure popover copy, so every backend reads the same strings.
/// </summary>
public static class PopoverText
{
    public const string PreviousLabel = "Previous page or session, Page Up";
    public const string NextLabel = "Next page or session, Page Down";
    public const string MenuLabel = "Veltaro menu";
    public const string ConnectCable = "Connect the MX Creative Keypad with its USB‑C cable. Sessions are still tracked here.";
    public const string EmptyTitle = "No agent sessions";
    public const string EmptyBody = "Start one in Claude Code, Codex or ZCode.\nIt appears here and on the keypad within a second.";
    public const string ConnectAgents = "Connect Agents…";
    public const string KeypadCardTitle = "Keypad";
    public const string KeypadOwnerLabel = "Keypad owner";
    public const string OwnerVeltaro = "Veltaro";
    public const string OwnerOptionsPlus = "Options+";

    /// <summary>Popover help-card body: title, status, then an optional last prompt line.</summary>
    public static string Help(string? title, string? status, string? lastLine = null)
    {
        // A null title marks an empty key; status and last line are ignored then.
        if (title is null) return "Empty";
        // Empty entries are dropped so no blank lines appear; a null lastLine becomes empty and is
        // dropped.
        var lines = new[] { title, StatusWords.Display(status), lastLine ?? "" }.Where(s => s.Length > 0);
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The key number is shown 1-based; key 0 reads "Key 1".
    /// </summary>
    public static string Accessibility(int key, string? title, string status) =>
        title is null
            ? $"Key {key + 1}, Empty, "
            : $"Key {key + 1}, {title}, {StatusWords.Display(status)}";

    /// <summary>
    /// Page is 0-based on input; a page count of 0 still shows "1 / 1" so the text never reads "/
    /// 0".
    /// </summary>
    public static string Page(int page, int pageCount) => $"{page + 1} / {Math.Max(1, pageCount)}";
    public static string PageAccessibility(int page, int pageCount) => $"Page {page + 1} of {Math.Max(1, pageCount)}";

    public static string KeypadStatus(KeypadLinkState link, double fps = 0) => link switch
    {
        KeypadLinkState.InControl => StatusCopy.KeypadInControl(fps),
        KeypadLinkState.Seizing => "Keypad connected · Taking over…",
        KeypadLinkState.Released => "Keypad connected · Not driven by Veltaro",
        KeypadLinkState.NotConnected => "Keypad not connected",
        _ => "Keypad found",
    };

    /// <summary>Which keypad trouble (if any) to show in the popover footer.</summary>
    public static KeypadTrouble Trouble(KeypadLinkState link, bool devicePresent, string? problem) => link switch
    {
        KeypadLinkState.NotConnected => devicePresent ? KeypadTrouble.OpenFailed : KeypadTrouble.Absent,
        KeypadLinkState.Failed when problem is null || problem == "Another app is using the keypad. Release it there, then try again." => KeypadTrouble.InUseByAnotherApp,
        KeypadLinkState.Failed => KeypadTrouble.OpenFailed,
        _ => KeypadTrouble.None,
    };

    /// <summary>Keypad section copy; <paramref name="openDetail"/> carries Windows' HID reason (access denied / device used).</summary>
    public static KeypadStatusLines StatusRows(KeypadLinkState link, bool devicePresent, string? problem, string? openDetail, double fps = 0) =>
        Trouble(link, devicePresent, problem) switch
        {
            KeypadTrouble.Absent => new("Keypad not connected", null, ConnectCable),
            KeypadTrouble.InUseByAnotherApp => new("Keypad connected · In use by another app", null, null),
            KeypadTrouble.OpenFailed => new(
                "Keypad found, but Veltaro couldn't open it",
                string.IsNullOrEmpty(openDetail) ? null : openDetail,
                null),
            _ => new(KeypadStatus(link, fps), null, null),
        };

    /// <summary>The transport line under "Keypad" in Settings; mechanism only, never an owner label.</summary>
    public static string SettingsDeviceLine(KeypadLinkState link, bool present)
    {
        // Any state not listed, such as Failed, reads as a takeover failure.
        var mode = link switch
        {
            KeypadLinkState.InControl => "In control",
            KeypadLinkState.Seizing => "Taking over",
            KeypadLinkState.Released => "Not driven by Veltaro",
            KeypadLinkState.NotConnected => "Not connected",
            _ => "Takeover failed",
        };
        // Device id is appended only when a keypad is present.
        return present ? $"{mode}  ·  USB  ·  046D:C354" : mode;
    }

    /// <summary>The keypad-owner row's trailing action; names what the click does, never a destination.</summary>
    public static string? OwnerActionTitle(KeypadLinkState link) => link switch
    {
        KeypadLinkState.NotConnected => null, // no button to show without a device
        KeypadLinkState.InControl or KeypadLinkState.Seizing => "Release keypad",
        _ => "Take Over Keypad",
    };

    /// <summary>The cable nudge surfaced under the keypad row while nothing is connected.</summary>
    public static string? ConnectCableCaption(KeypadLinkState link) =>
        link == KeypadLinkState.NotConnected ? ConnectCable : null;

    /// <summary>The agents the detector can see that aren't installed yet, as connect one-liners for
    /// the popover's empty state.</summary>
    public static IReadOnlyList<(string Id, string Hint)> InstallHints(
        IEnumerable<(string Id, string DisplayName, string Status, bool LooseConfig, bool Catalog)> adapters) =>
        adapters
            .Where(a => a.Id is "claude" or "antigravity" or "kimi-code")
            .Where(a => a.Status != "Not installed" && !a.LooseConfig && a.Catalog)
            .Select(a => (a.Id, StatusCopy.InstallHint(a.DisplayName)))
            .ToList();

    /// <summary>The yellow tile tag: what the agent is asking, derived here (not by the caller) so the
    /// popover and main window never disagree.</summary>
    public static string TileTag(string activity, string? statusDetail, string? toolLabel) =>
        activity switch
        {
            "Permission" or "permission" or "waitingPermission" =>
                Split(statusDetail ?? toolLabel ?? "").tool is { Length: > 0 } t ? "Allow " + t : "Approval",
            "Question" or "question" or "waitingQuestion" =>
                "Asks",
            _ => "",
        };

    // Only the first line counts: its first word is the tool, the rest is the detail.
    public static (string tool, string detail) Split(string label)
    {
        // Empty lines are skipped, so leading newlines do not yield an empty tool name. "\n  Bash
        // ls -la" splits to ("Bash", "ls -la").
        var first = label.Split(Newlines, StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault()?.Trim(' ', '\t') ?? "";
        // Only the first space or tab splits; later ones stay in the detail.
        var space = first.IndexOfAny([' ', '\t']);
        return space >= 0 ? (first[..space], first[(space + 1)..].Trim(' ', '\t')) : (first, "");
    }
    /// <summary>
    /// Covers CR, LF and the Unicode line, paragraph, next-line, vertical-tab and form-feed breaks,
    /// so any of them ends the first line.
    /// </summary>
    private static readonly char[] Newlines = ['\n', '\r', '\u2028', '\u2029', '\u0085', '\u000B', '\u000C'];

    /// <summary>
    /// Reached only when nothing is waiting, failed or busy; zero sessions reads differently from
    /// quiet sessions.
    /// </summary>
    public static string EmptyHeader(int sessionCount) => sessionCount == 0 ? "No sessions" : "All quiet";

    /// <summary>The popover's big header line. When a session is waiting or failed, the header states
    /// that instead of the quiet summary. Pure priority:
    /// waiting wins over error, error over busy, busy over quiet.</summary>
    public static string Headline(int waiting, int errors, int busy, int sessionCount) =>
        waiting > 0 ? StatusCopy.SessionsNeedYou(waiting)
        : errors > 0 ? StatusCopy.SessionsFailed(errors)
        : busy > 0 ? StatusCopy.WorkingNoneWaiting(busy)
        : EmptyHeader(sessionCount);

    /// <summary>The popover's sub-header: the per-state breakdown.</summary>
    public static string Summary(int sessions, int working, int done, int errors) =>
        StatusCopy.SummaryLine(sessions, working, done, errors);
}

/// <summary>
/// Stored setting under Key; unknown or missing values fall back to the detail style.
/// </summary>
public static class PopoverTileStylePolicy
{
    /// <summary>
    /// Changing this key orphans previously saved choices.
    /// </summary>
    public const string Key = "veltaro.app.popoverTileStyle";

    /// <summary>Anything but "mirror" resolves to the detail style.</summary>
    public static PopoverTileStyle Resolve(string? raw) =>
        string.Equals(raw, "mirror", StringComparison.OrdinalIgnoreCase)
            ? PopoverTileStyle.Mirror
            : PopoverTileStyle.Detail;
}

/// <summary>
/// Snapshot folder naming shared by the controller and bridges. Folders are named with the local
/// date/time so the newest folder's name is what a human expects on disk.
/// </summary>
public static class KeypadSnapshotModel
{
    /// <summary>
    /// File names here are read back by the controller and bridges, so they must match on both
    /// sides.
    /// </summary>
    public const string FolderName = "Veltaro Snapshots";
    public const string PadPng = "pad.png";
    public const string ManifestName = "snapshot.json";
    /// <summary>
    /// Key files are numbered 1 through KeyCount.
    /// </summary>
    public const int KeyCount = 9;

    /// <summary>
    /// Dots instead of colons keep the stamp legal in Windows file names; invariant culture fixes
    /// the digits and separators.
    /// </summary>
    public static string FolderStamp(DateTimeOffset date, int collision = 0)
    {
        // Sortable year-first layout makes name order match time order within a day's local clock.
        var core = date.ToLocalTime().ToString("yyyy-MM-dd HH.mm.ss", System.Globalization.CultureInfo.InvariantCulture);
        // Collision 0 gives the bare stamp; collision 1 gives "2025-… 2", so the first duplicate
        // is numbered 2.
        return collision > 0 ? $"{core} {collision + 1}" : core;
    }

    /// <summary>
    /// Files use 1-based numbering; index 0 is "key-1.jpg".
    /// </summary>
    public static string KeyJpeg(int index) => $"key-{index + 1}.jpg";
    public static string KeyPng(int index) => $"key-{index + 1}.png";

}

/// <summary>
/// A notice for an agent whose hooks need review. Id is the adapter's id, Message is the
/// adapter's own short status text, and RowLabel is the finished row copy, so every backend
/// prints the same words.
/// </summary>
public sealed record AgentNoticeModel(string Id, string DisplayName, string Message)
{
    /// <summary>The message shown when Codex needs its hooks reviewed.</summary>
    public const string CodexReviewMessage = "Trust Veltaro in Codex › Settings › Hooks";

    /// <summary>
    /// The label joins display name, message and a review action into one line.
    /// </summary>
    public string RowLabel => $"{DisplayName}: {Message} — Review…";

    /// <summary>
    /// Adapters with a null or empty message are skipped even when flagged for review.
    /// </summary>
    public static IReadOnlyList<AgentNoticeModel> FromNeedsReview(
        IEnumerable<(string Id, string DisplayName, bool NeedsReview, string Message)> adapters) =>
        adapters.Where(a => a.NeedsReview && a.Message?.Length > 0)
                .Select(a => new AgentNoticeModel(a.Id, a.DisplayName, a.Message))
                .ToList();
}

/// <summary>
/// The settings Keypad hero's buttons and device line: one mapping, every shell. The device LINE
/// is PopoverText.SettingsDeviceLine exactly: there is no second wording for the same link.
/// </summary>
public static class HeroModel
{
    /// <summary>
    /// Delegates so Settings and the popover share one wording.
    /// </summary>
    public static string StateLine(KeypadLinkState link, bool present) =>
        PopoverText.SettingsDeviceLine(link, present);

    /// <summary>Take over keypad: disabled while no keypad is connected; Release keypad while in control or taking over.</summary>
    public static (string Label, bool Enabled, bool Outline) PrimaryButton(KeypadLinkState link) => link switch
    {
        KeypadLinkState.NotConnected => ("Take over keypad", false, false),
        KeypadLinkState.InControl or KeypadLinkState.Seizing => ("Release keypad", true, true),
        _ => ("Take over keypad", true, false),
    };

    /// <summary>
    /// Identify only works while Veltaro drives the keypad; Seizing and Released keep it disabled.
    /// </summary>
    public static bool IdentifyEnabled(KeypadLinkState link) => link == KeypadLinkState.InControl;
}
