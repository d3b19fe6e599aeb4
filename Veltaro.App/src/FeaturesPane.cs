using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltaro.App;

/// <summary>What a diagnostics export would contain, shown before anything is saved.</summary>
public sealed record ExportPreviewModel(
    bool Participating,
    IReadOnlyList<FeatureDiagnosticLine> Lines,
    IReadOnlyList<FeatureDiagnosticLine> Fields,
    string Note = "Nothing leaves this computer unless you save the export and share it yourself.");

/// <summary>Everything the channel page shows at rest: the rows, the notice, the small
/// "Available until <date>" line, the connection error text, and the advanced block.</summary>
public sealed record FeaturesPaneModel(
    IReadOnlyList<FeatureRowModel> Rows,
    FeaturesNoticeModel? Notice,
    string? EndDateText,
    string? ConnectionText,
    IReadOnlyList<FeatureDiagnosticLine> Advanced);

/// <summary>The panel bundle — rows, notice and copy — computed from one projection and an injected
/// date formatter.</summary>
public static class FeaturesPane
{
    /// <summary>The shared memory feature key.</summary>
    public const string SharedMemory = "shared_memory";

    /// <summary>The crosstalk feature key.</summary>
    public const string Crosstalk = "crosstalk";

    /// <summary>The spawn feature key.</summary>
    public const string Spawn = "spawn";

    /// <summary>Title of the connect section.</summary>
    public const string ConnectTitle = "Connect Claude Code / Codex";

    /// <summary>Why the command is worth running — what it actually makes available.</summary>
    public const string ConnectCaption = "Lets your agents use Shared Memory, Crosstalk and Spawn.";

    /// <summary>The three capabilities together, reused in the notice copy.</summary>
    public const string ThreeFeatures = "Shared Memory, Crosstalk and Spawn";

    /// <summary>Where to get a newer build once this one has ended.</summary>
    public const string UpdateRoute = "Install the newest version from General → Updates.";

    /// <summary>Work that was already accepted never disappears because access is gone.</summary>
    public const string RecoveryLine = "Existing work stays available to cancel, export or remove.";

    /// <summary>Valid-until values at or beyond this many Unix seconds mean "no regular end".</summary>
    public const double NoEndSeconds = 63113904000d;

    /// <summary>The one calm name for a feature — never the raw key.</summary>
    public static string DisplayName(string feature) => feature switch
    {
        SharedMemory => "Shared Memory",
        Crosstalk => "Crosstalk",
        Spawn => "Spawn",
        _ => feature,
    };

    /// <summary>A plain-language sentence about the ON state.</summary>
    public static string PlainDescription(string feature) => feature switch
    {
        SharedMemory => "Share this project's knowledge with your coding agents.",
        Crosstalk => "Let your agent sessions send each other messages.",
        Spawn => "Start agent runs from a brief and review what they change.",
        _ => "",
    };

    /// <summary>What the OFF state actually means for each feature.</summary>
    public static string OffDescription(string feature) => feature switch
    {
        SharedMemory => "Off: no new search or indexing. Removing sources and purging stay available.",
        Crosstalk => "Off: no new messages or connections. Accepted deliveries still finish.",
        Spawn => "Off: no new runs start and queued requests are held. Results and cancel stay available.",
        _ => "",
    };

    /// <summary>The row for one feature.</summary>
    public static FeatureRowModel Row(string feature, FeatureStatusProjection? status,
        Func<double, string> formatDate)
    {
        // A missing status or switch counts as off, so the row shows the off description.
        var toggle = status?.Toggle ?? false;
        var (text, tone) = StatusText(status);
        return new FeatureRowModel(
            feature, DisplayName(feature), toggle ? PlainDescription(feature) : OffDescription(feature),
            toggle, text, tone, Diagnostics(feature, status, formatDate));
    }

    /// <summary>Status text from health, the effective flag, the switch and the reason. Health outranks
    /// the rest; an unknown status carries the problem tone.</summary>
    public static (string Text, FeatureStatusTone Tone) StatusText(FeatureStatusProjection? status)
    {
        // A missing status is shown as a problem rather than as off, since the state is not known.
        if (status == null) return ("Unknown", FeatureStatusTone.Problem);
        // Health is checked first so an unavailable or degraded service outranks whatever the
        // switch and grant say.
        switch (status.Health)
        {
            case "unavailable": return ("Unavailable", FeatureStatusTone.Problem);
            case "degraded": return ("Degraded", FeatureStatusTone.Attention);
            case "starting": return ("Starting", FeatureStatusTone.Attention);
        }
        // Effective wins over the switch; a switch that is on but not effective falls through to
        // the reason text.
        if (status.Effective == true) return ("Active", FeatureStatusTone.On);
        if (status.Toggle == false) return ("Off", FeatureStatusTone.Off);
        // A null switch with no effective grant is treated as unknown, not as off.
        if (status.Toggle == null) return ("Unknown", FeatureStatusTone.Problem);
        // Reaching here means the switch is on but the feature is not effective, so the reason
        // explains why.
        return (ReasonText(status.Reason), FeatureStatusTone.Attention);
    }

    /// <summary>A short label for a closed-set grant reason (never a raw key).</summary>
    public static string ReasonText(string? reason) => reason switch
    {
        "ok" => "Active",
        "toggle_off" => "Off",
        "developer_mode_off" => "Developer mode is off",
        "kill_switch" => "Paused by Veltaro",
        "grant_missing" => "Not enabled in this build",
        "grant_expired" => "Access has ended",
        "grant_uncertain" => "Validity uncertain",
        "deadline_passed" => "Access has ended",
        "client_denied" => "Client access denied",
        "provider_unavailable" => "Provider unavailable",
        "quota" => "Usage limit reached",
        _ => "Unknown",
    };

    /// <summary>The per-feature diagnostics block: feature key, grant source, valid-until, switch,
    /// effective and reason.</summary>
    public static IReadOnlyList<FeatureDiagnosticLine> Diagnostics(string feature,
        FeatureStatusProjection? status, Func<double, string> formatDate)
    {
        string YesNo(bool? value, string yes, string no) => value.HasValue
            ? (value.Value ? yes : no)
            : "Unknown";
        // Both spellings of the licence source map to the same label; anything unrecognised,
        // including null, reads as unknown.
        string source = status?.GrantSource switch
        {
            "beta" => "Included",
            "licence" or "license" => "Licence",
            "none" => "None",
            _ => "Unknown",
        };
        string validUntil;
        // A valid-until at or beyond NoEndSeconds shows "No end date" rather than a far-future
        // date.
        if (status?.ValidUntil is double valid)
            validUntil = HasEnd(valid) ? formatDate(valid) : "No end date";
        else
            validUntil = status?.GrantSource == "none" ? "None" : "Unknown";
        return new[]
        {
            new FeatureDiagnosticLine("Feature key", feature),
            new FeatureDiagnosticLine("Grant source", source),
            new FeatureDiagnosticLine("Valid until", validUntil),
            new FeatureDiagnosticLine("Switch", YesNo(status?.Toggle, "On", "Off")),
            new FeatureDiagnosticLine("Effective", YesNo(status?.Effective, "Yes", "No")),
            new FeatureDiagnosticLine("Reason", ReasonText(status?.Reason)),
        };
    }

    /// <summary>Whether a valid-until is a real end rather than the "no regular end" value.</summary>
    public static bool HasEnd(double unixSeconds) => unixSeconds < NoEndSeconds;

    /// <summary>The notice. Access has ended when the notice kind is `ended`, when every reason other
    /// than "ok"/"toggle_off" is an expiry, or when the deadline has passed; otherwise the kind picks an
    /// ending-soon or newer-build notice, or none.</summary>
    public static FeaturesNoticeModel? NoticeModel(FeaturesProjection projection, double? deadline,
        double nowSec, Func<double, string> formatDate)
    {
        // The notice's version names the build to update to; when absent, the copy mentions no
        // version.
        var banner = projection.Notice?.Version;
        var reasons = (projection.Features ?? Array.Empty<FeatureStatusProjection>())
            .Select(f => f.Reason).Where(r => r != null && r != "ok" && r != "toggle_off").Cast<string>().ToList();
        // Ended only when at least one reason remains after dropping "ok" and "toggle_off", and
        // all of those are expiries. One "quota" among them keeps the notice from reading as
        // ended; no remaining reasons never counts as ended.
        bool unavailable = reasons.Count > 0 && reasons.All(r =>
            r == "grant_expired" || r == "deadline_passed");
        // Any of the three ended signals wins over the notice kind, so an ending-soon or
        // newer-build kind is never shown once access is over.
        if (projection.Notice?.Kind == "ended" || unavailable
            || (deadline is double d && nowSec >= d))
        {
            return new FeaturesNoticeModel(FeaturesNoticeKind.Ended, "Access has ended",
                string.Join(" ", new[] { NoticeCopy(FeaturesNoticeKind.Ended, null, banner),
                    RecoveryLine, UpdateRoute }.Where(s => s.Length > 0)));
        }
        // The far-future no-end value is never formatted; the copy falls back to "the end date"
        // instead.
        string? dateText = deadline is double v && HasEnd(v) ? formatDate(v) : null;
        return projection.Notice?.Kind switch
        {
            "one_day" or "seven_day" => new FeaturesNoticeModel(FeaturesNoticeKind.EndingSoon,
                "Access ends soon", NoticeCopy(FeaturesNoticeKind.EndingSoon, dateText, banner)),
            "newer_build" => new FeaturesNoticeModel(FeaturesNoticeKind.NewerBuild,
                "A newer version is available", NoticeCopy(FeaturesNoticeKind.NewerBuild, dateText, banner)),
            _ => null,
        };
    }

    /// <summary>Notice copy. Without a known newer version the copy names no update.</summary>
    public static string NoticeCopy(FeaturesNoticeKind kind, string? dateText, string? version) => kind switch
    {
        FeaturesNoticeKind.Ended => version is { } v
            ? $"This build's access to {ThreeFeatures} has ended. Update to Veltaro {v}."
            : $"This build's access to {ThreeFeatures} has ended.",
        _ => version is { } v
            ? $"{ThreeFeatures} stay available in this build until {dateText ?? "the end date"}. Update to Veltaro {v} to keep using them."
            : $"{ThreeFeatures} stay available in this build until {dateText ?? "the end date"}.",
    };

    /// <summary>A plain sentence for the pane's connection line, from the store's error kind.</summary>
    public static string ConnectionText(string? errorKind) => errorKind switch
    {
        "notRunning" => "Veltaro services are not running on this computer.",
        // Old or mismatched helper/core builds get their own honest copy, not the generic notRunning one.
        "version_mismatch" or "protocol_mismatch" => "The services helper is from another Veltaro build. Restart Veltaro.",
        "draining" => "Veltaro services are restarting for an update.",
        "refused" => "Veltaro services refused this app's connection.",
        "remote" or "core" => "Veltaro services could not complete the last request.",
        "malformedReply" or "transport" => "Veltaro services did not answer.",
        _ => "Veltaro services are not running on this computer.",
    };

    /// <summary>Decides one switch change's outcome. Off with accepted work is gated behind a
    /// confirmation; any other change is one intent straight away.</summary>
    public static FeatureToggleOutcome Toggle(string feature, bool on, FeaturesProjection? projection)
    {
        // Only turning off with non-empty accepted work asks first; turning on, or off with no
        // work or no projection, goes straight out as a single intent.
        if (!on && projection?.StatusFor(feature)?.AcceptedWork is { IsEmpty: false } work)
        {
            return new FeatureToggleOutcome.Confirm(new DisableConfirmation(
                feature, "Turn off " + DisplayName(feature) + "?",
                WorkLines(feature, work), "Cancel work and turn off", "Turn off, let work finish",
                "Keep on"));
        }
        return new FeatureToggleOutcome.Send(
            new[] { new FeaturesIntent.SetEnabled(feature, on) });
    }

    /// <summary>The confirmation's bullets — only what actually still exists for the feature.</summary>
    public static IReadOnlyList<string> WorkLines(string feature, AcceptedWorkProjection work)
    {
        // Only Spawn holds queued requests while off, so only its queued bullet carries that
        // suffix.
        string heldSuffix = feature == Spawn ? ", held while Spawn is off" : "";
        return new[]
        {
            Op(work.Running, "task running", "tasks running"),
            Op(work.Queued, "queued request", "queued requests") is { } q ? q + heldSuffix : null,
            Op(work.Deliveries, "accepted message still being delivered", "accepted messages still being delivered"),
            Op(work.Indexing, "indexing job in progress", "indexing jobs in progress"),
        }.Where(s => s != null).Select(s => s!).ToList();
    }

    /// <summary>The whole pane at rest.</summary>
    public static FeaturesPaneModel Make(FeaturesProjection? projection, string? connectionErrorKind,
        double nowSec, Func<double, string> formatDate,
        string? socketPath = null, string protocolVersion = "1",
        IReadOnlyList<string>? features = null)
    {
        // A missing projection becomes an empty one so every row still renders with unknown
        // status.
        var proj = projection ?? new FeaturesProjection(null, null, null);
        // Rows follow the order of the given feature list, or AllFeatures when none is passed.
        var rows = (features ?? AllFeatures).Select(f => Row(f, proj.StatusFor(f), formatDate)).ToList();
        // Deadline is the earliest of every feature's valid-until plus the notice's until value;
        // null when the projection has no feature list, even if the notice carries a date.
        // Example: values 1700000000 and 1690000000 give 1690000000.
        double? deadline = proj.Features is null ? null : proj.Features
            .Select(f => f.ValidUntil).Where(v => v != null).Select(v => v!.Value).Concat(
                proj.Notice?.UntilSec is double u ? new[] { u } : new double[] { })
            .OrderBy(v => v).Cast<double?>().FirstOrDefault();
        var notice = NoticeModel(proj, deadline, nowSec, formatDate);
        string? endDate = null;
        // The "Available until" line only appears for a future, real end date and is suppressed
        // when the notice already says access has ended, so the two never contradict.
        if (deadline is double d && d > nowSec && HasEnd(d) && notice?.Kind != FeaturesNoticeKind.Ended)
            endDate = "Available until " + formatDate(d);
        return new FeaturesPaneModel(rows, notice, endDate,
            connectionErrorKind is null ? null : ConnectionText(connectionErrorKind),
            new FeatureDiagnosticLine[]
            {
                new("Helper socket", socketPath ?? "(not connected)"),
                new("Protocol", protocolVersion),
            });
    }

    /// <summary>The waiting indicator text: the exact number up to nine, "9+" beyond, and hidden at
    /// zero.</summary>
    public static string? WaitingBadgeText(int count) => count switch
    {
        0 => null,
        <= 9 => count.ToString(CultureInfo.InvariantCulture),
        _ => "9+",
    };

    /// <summary>The accessible label for a live count. Zero is "Nothing waiting"; one exact number
    /// otherwise.</summary>
    public static string WaitingBadgeLabel(int count) =>
        count == 0 ? "Nothing waiting" : $"{count} waiting";

    /// <summary>The features this surface knows.</summary>
    public static readonly string[] AllFeatures = new[] { SharedMemory, Crosstalk, Spawn };

    /// <summary>
    /// Null, zero and negative counts yield no line, so the confirmation lists only work that still
    /// exists. Example: 1 gives "1 task running", 3 gives "3 tasks running".
    /// </summary>
    internal static string? Op(int? n, string one, string many) => n is int c && c > 0
        ? $"{c} {(c == 1 ? one : many)}" : null;
}
