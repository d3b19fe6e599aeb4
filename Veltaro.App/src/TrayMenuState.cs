using System;
using System.Collections.Generic;

namespace Veltaro.App;

/// <summary>One tray-menu line's identity: its kind plus an optional label.</summary>
public sealed record TrayMenuRow(TrayMenuKind Kind, string Label = "");

/// <summary>A notice from an agent, shown as a line in the tray menu.</summary>
public sealed record TrayMenuNotice(string Agent, string Message);

/// <summary>
/// Maps each tray-menu row kind to the command it triggers.
/// Kept as its own mapping seam so the menu rows and their actions are testable without WinUI.
/// </summary>
public static class TrayMenuWiring
{
    /// <summary>
    /// Several kinds share one action: TrialBanner and Buy both map to Buy, so clicking the trial
    /// banner opens the purchase flow. Kinds with no case here, including any added later, fall
    /// through to None and trigger nothing.
    /// </summary>
    public static TrayMenuAction ActionFor(TrayMenuKind kind) => kind switch
    {
        TrayMenuKind.SignIn => TrayMenuAction.SignIn,
        TrayMenuKind.OwnerAction => TrayMenuAction.OwnerToggle,
        TrayMenuKind.DismissProblem => TrayMenuAction.DismissProblem,
        TrayMenuKind.InstallHint => TrayMenuAction.InstallHint,
        TrayMenuKind.AgentNotice => TrayMenuAction.AgentNotice,
        TrayMenuKind.InstallUpdate => TrayMenuAction.InstallUpdate,
        TrayMenuKind.UpdateWhatsNew => TrayMenuAction.ShowUpdateWhatsNew,
        TrayMenuKind.CheckNow => TrayMenuAction.CheckNow,
        TrayMenuKind.UpdateNotice => TrayMenuAction.UpdateNotice,
        TrayMenuKind.DownloadUpdate => TrayMenuAction.DownloadUpdate,
        TrayMenuKind.Buy => TrayMenuAction.Buy,
        TrayMenuKind.TrialBanner => TrayMenuAction.Buy,
        TrayMenuKind.DismissTrialBanner => TrayMenuAction.DismissTrialBanner,
        TrayMenuKind.EnterpriseUpdate => TrayMenuAction.EnterpriseUpdate,
        TrayMenuKind.EnterpriseKeep => TrayMenuAction.KeepVersion,
        TrayMenuKind.Feedback => TrayMenuAction.Feedback,
        TrayMenuKind.SaveSnapshot => TrayMenuAction.SaveSnapshot,
        TrayMenuKind.Settings => TrayMenuAction.Settings,
        TrayMenuKind.Quit => TrayMenuAction.Quit,
        TrayMenuKind.QuitAndRemoveHooks => TrayMenuAction.QuitAndRemoveHooks,
        _ => TrayMenuAction.None,
    };
}

/// <summary>
/// Immutable snapshot of what the tray menu shows; callers build a new one with "with" rather than
/// mutating it.
/// </summary>
public sealed record TrayMenuState
{
    public bool Store { get; init; }
    public bool SignInRequired { get; init; }
    /// <summary>
    /// Title and text strings with an empty default are never null unless set so; the ones without
    /// a default start as null.
    /// </summary>
    public string KeypadStatus { get; init; } = "";
    public string ConnectCable { get; init; }
    public string OwnerAction { get; init; }
    public bool DeveloperMode { get; init; }
    public string Problem { get; init; }
    /// <summary>
    /// Lists default to empty arrays so the menu can enumerate them without a null check.
    /// </summary>
    public IReadOnlyList<TrayMenuNotice> AgentNotices { get; init; } = Array.Empty<TrayMenuNotice>();
    public IReadOnlyList<string> InstallHints { get; init; } = Array.Empty<string>();
    public string UpdateStatus { get; init; }

    /// <summary>The release behind <see cref="UpdateStatus"/>, used to open its What's-new view.</summary>
    public WhatsNewRelease UpdateReleaseOffer { get; init; }
    public bool UpdateReady { get; init; }
    public string UpdateInstallTitle { get; init; } = "";
    public string UpdateProgressTitle { get; init; } = "";
    public string UpdateCheckTitle { get; init; } = "";
    public string UpdateNotice { get; init; }
    public bool UpdateRequired { get; init; }
    /// <summary>
    /// Null means no trial count is known, which is distinct from zero days left.
    /// </summary>
    public int? TrialDaysLeft { get; init; }
    public bool TrialOffer { get; init; }
    public string LicenceProblem { get; init; }
    /// <summary>
    /// Only this string has a non-empty default, so the buy label for a licence problem reads "Buy
    /// a Licence" unless overridden.
    /// </summary>
    public string LicenceProblemBuy { get; init; } = "Buy a Licence";
    public bool TrialEnded { get; init; }
    public string EnterpriseLicenceLine { get; init; }
    public string TrialBanner { get; init; }

    /// <summary>The version offered in the enterprise "new version available" notice line.</summary>
    public string EnterpriseOfferedVersion { get; init; }
    public string EnterpriseNoticeText { get; init; } = "";
    public string EnterpriseUpdateTitle { get; init; } = "";
    public string EnterpriseKeepTitle { get; init; } = "";
    public bool Enterprise { get; init; }
    public bool HasSnapshot { get; init; }
}
