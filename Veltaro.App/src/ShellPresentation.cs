/*
 * Turns shell state into what the tray and offer surfaces show. TrayMenuBuilder flattens a
 * TrayMenuState snapshot into ordered rows, grouped into sections, and adds a separator only after
 * a section that produced rows. TrayMenuDispatch numbers prepared menu items in list order,
 * skipping separators, so a native menu pick can be matched back to its action. TrialBanners
 * chooses and dismisses trial reminders through caller-supplied lookup and mark callbacks. The
 * offer records carry banner and panel text, and OfferBannerVisibility tracks whether the banner
 * was hidden.
 */
using Veltaro.Host;
using Veltaro.Host.Licensing;

namespace Veltaro.App;

public static class TrayMenuBuilder
{
    /// <summary>
    /// Sections come in a fixed order: trial banner, sign-in, alerts, update and licence, then
    /// feedback or snapshot. Every result ends with Settings, a separator and a quit row, even when
    /// every optional state is empty.
    /// </summary>
    public static IReadOnlyList<TrayMenuRow> Build(TrayMenuState state)
    {
        var rows = new List<TrayMenuRow>();
        if (state.TrialBanner is { } trialBanner)
        {
            rows.Add(new(TrayMenuKind.TrialBanner, trialBanner));
            rows.Add(new(TrayMenuKind.DismissTrialBanner, "Dismiss"));
            rows.Add(new(TrayMenuKind.Separator, ""));
        }

        if (state.SignInRequired)
        {
            rows.Add(new(TrayMenuKind.SignIn, "Sign in to use Veltaro…"));
            rows.Add(new(TrayMenuKind.Separator, ""));
        }

        // The count taken here lets the check after the alert rows add a separator only if this
        // section added something. For example, with no enterprise, owner action, problem, notices
        // or install hints, rows.Count still equals alertStart and no separator is added.
        var alertStart = rows.Count;
        if (state.Enterprise)
        {
            rows.Add(new(TrayMenuKind.KeypadStatus, state.KeypadStatus));
            if (state.ConnectCable is { } cable)
            {
                rows.Add(new(TrayMenuKind.ConnectCable, cable));
            }
        }

        if (state.OwnerAction is { } ownerLine)
        {
            rows.Add(new(TrayMenuKind.OwnerAction, ownerLine));
        }

        // Developer mode is listed only for enterprise, so the flag alone does not add the row.
        if (state.Enterprise && state.DeveloperMode)
        {
            rows.Add(new(TrayMenuKind.DeveloperMode, "Developer mode"));
        }

        if (state.Problem is { } problem)
        {
            rows.Add(new(TrayMenuKind.ProblemText, problem));
            rows.Add(new(TrayMenuKind.DismissProblem, "Dismiss problem"));
        }

        foreach (var notice in state.AgentNotices)
        {
            rows.Add(new(TrayMenuKind.AgentNotice, $"{notice.Agent}: {notice.Message} — Review…"));
        }

        foreach (var agentId in state.InstallHints)
        {
            rows.Add(new(TrayMenuKind.InstallHint, StatusCopy.InstallHint(agentId)));
        }

        if (rows.Count > alertStart)
        {
            rows.Add(new(TrayMenuKind.Separator, ""));
        }

        // The same count check as alertStart is used here, covering both the update rows and the
        // licence rows that follow.
        var updateStart = rows.Count;
        if (state.UpdateStatus is { } updateStatus)
        {
            rows.Add(new(TrayMenuKind.UpdateStatus, updateStatus));
            if (state.UpdateReleaseOffer is { } whatsNew)
            {
                rows.Add(new(TrayMenuKind.UpdateWhatsNew, $"{whatsNew.Title}…"));
            }

            if (state.UpdateReady)
            {
                rows.Add(new(TrayMenuKind.InstallUpdate, state.UpdateInstallTitle));
            }

            // While a progress title is set it takes the place of the enterprise check row, so
            // both never appear together.
            if (state.UpdateProgressTitle is { } progressTitle)
            {
                rows.Add(new(TrayMenuKind.UpdateProgress, progressTitle));
            }
            else if (state.Enterprise)
            {
                // Enterprise keeps a one-click check
                rows.Add(new(TrayMenuKind.CheckNow, state.UpdateCheckTitle));
            }
        }

        // These rows need an update status but do not check the Enterprise flag, so an offered
        // version alone is enough once a status is present.
        if (state.UpdateStatus is not null && state.EnterpriseOfferedVersion is not null)
        {
            rows.Add(new(TrayMenuKind.EnterpriseUpdateNotice, state.EnterpriseNoticeText));
            rows.Add(new(TrayMenuKind.EnterpriseUpdate, state.EnterpriseUpdateTitle));
            rows.Add(new(TrayMenuKind.EnterpriseKeep, state.EnterpriseKeepTitle));
        }

        if (state.UpdateNotice is { } updateNotice)
        {
            rows.Add(new(TrayMenuKind.UpdateNotice, updateNotice));
        }

        // Only the first matching licence case adds rows. A required update hides any trial,
        // ended, problem or enterprise licence line.
        if (state.UpdateRequired)
        {
            rows.Add(new(TrayMenuKind.DownloadUpdate, "Update required — Download Update…"));
        }
        else if (state.TrialDaysLeft is { } trialDaysLeft)
        {
            // TrialOffer chooses which copy source words the trial line. Both paths are followed
            // by the same Buy row.
            rows.Add(new(TrayMenuKind.LicenseText, state.TrialOffer
                ? OfferCopy.MenuTrialLine(trialDaysLeft)
                : StatusCopy.TrialRow(trialDaysLeft)));
            rows.Add(new(TrayMenuKind.Buy, "Buy a Licence"));
        }
        else if (state.TrialEnded)
        {
            rows.Add(new(TrayMenuKind.LicenseText, "Trial ended · keypad released"));
            rows.Add(new(TrayMenuKind.Buy, "Buy a Licence"));
        }
        else if (state.LicenceProblem is { } licenceProblem)
        {
            rows.Add(new(TrayMenuKind.LicenseText, licenceProblem));
            if (state.LicenceProblemBuy is { } buy)
            {
                rows.Add(new(TrayMenuKind.Buy, buy));
            }
        }
        else if (state.EnterpriseLicenceLine is { } enterpriseLine)
        {
            rows.Add(new(TrayMenuKind.LicenseText, enterpriseLine));
        }

        if (rows.Count > updateStart)
        {
            rows.Add(new(TrayMenuKind.Separator, ""));
        }

        // Non-enterprise builds always get Feedback. Enterprise builds get Save Keypad Snapshot
        // only when HasSnapshot is true, and otherwise get neither row.
        if (!state.Enterprise)
        {
            rows.Add(new(TrayMenuKind.Feedback, "Send Feedback…"));
        }
        else if (state.HasSnapshot)
        {
            // Enterprise builds offer a keypad snapshot instead of the feedback page.
            rows.Add(new(TrayMenuKind.SaveSnapshot, "Save Keypad Snapshot"));
        }

        rows.Add(new(TrayMenuKind.Settings, "Settings…"));
        rows.Add(new(TrayMenuKind.Separator, ""));
        // Store builds swap the plain quit row for one that also removes hooks.
        rows.Add(state.Store
            ? new(TrayMenuKind.QuitAndRemoveHooks, "Quit and remove hooks…")
            : new(TrayMenuKind.Quit, "Quit Veltaro"));

        return rows;
    }
}

// Maps a native menu pick back to its action. Separators take no id, so clicks skip them.
public static class TrayMenuDispatch
{
    /// <summary>
    /// Ids start at 1, and every TrayMenuItem uses up an id even when it is disabled or has no
    /// Select. This keeps later ids in step with item positions, but only enabled items with an
    /// action are mapped. For example, [A, separator, B disabled, C] gives A=1, B=2 (unmapped),
    /// C=3.
    /// </summary>
    public static Dictionary<uint, Action> BuildActionMap(IReadOnlyList<object> items)
    {
        var map = new Dictionary<uint, Action>();
        uint id = 1;
        foreach (var item in items)
        {
            if (item is not TrayMenuItem prepared)
            {
                continue; // Separator
            }

            if (prepared.Enabled && prepared.Select is { } select)
            {
                map[id] = select;
            }

            id++;
        }

        return map;
    }

    /// <summary>
    /// The map is rebuilt on each call from the same items list. A pick for a disabled item, an
    /// unknown id or an id of 0 returns false and runs nothing.
    /// </summary>
    public static bool Invoke(IReadOnlyList<object> items, uint chosen)
    {
        if (BuildActionMap(items).TryGetValue(chosen, out var action))
        {
            action();
            return true;
        }

        return false;
    }
}

public static class TrialBanners
{
    /// <summary>
    /// These are the keys passed to the dismissed and mark callbacks, one per banner.
    /// </summary>
    public const string ThreeDayKey = "veltaro.trialBanner.0.3.3d";
    public const string OneDayKey = "veltaro.trialBanner.0.3.1d";

    /// <summary>
    /// Non-trial licences get null. The one-day check comes first, so with days ≤ 1 and that key
    /// undismissed the one-day banner wins; zero or negative days count too. Otherwise it falls
    /// through to the three-day check. For example, days = 2 skips straight to the three-day
    /// banner.
    /// </summary>
    public static TrialBanner? Current(LicenseState license, Func<string, bool> dismissed)
    {
        if (license is not LicenseState.Trial(var days))
        {
            return null;
        }

        if (days <= 1 && !dismissed(OneDayKey))
        {
            return TrialBanner.OneDay;
        }

        if (days <= 3 && !dismissed(ThreeDayKey))
        {
            return TrialBanner.ThreeDays;
        }

        return null;
    }

    // Dismissing the one-day banner also dismisses the three-day one.
    public static void Dismiss(TrialBanner banner, Action<string> mark)
    {
        // Dismissing the three-day banner marks only its own key. The one-day banner can still
        // appear once days drop to 1.
        if (banner == TrialBanner.OneDay)
        {
            mark(OneDayKey);
        }

        mark(ThreeDayKey);
    }

    /// <summary>
    /// Any banner other than OneDay gets the three-day wording.
    /// </summary>
    public static string Text(TrialBanner banner) => banner == TrialBanner.OneDay
        ? "Trial ends tomorrow. A licence keeps the keypad and phone pad going after that."
        : "3 days left in your trial. A licence keeps the keypad and phone pad going.";

    public static string TrayText(TrialBanner banner) => banner == TrialBanner.OneDay
        ? "Your trial ends tomorrow"
        : "3 days left in your trial";
}

// The in-app banner: big sentence, the date it stops, the promise, one action.
public sealed record OfferBannerView(
    string Figure,
    string Off,
    string Line1,
    string Line2,
    string Button,
    string HideName,
    string RegionName);

public sealed record OfferSideRow(string Name, string Value, bool Off);

public static class OfferFocus
{
    // Only a pick from the tray menu opens the panel at the click.
    public static bool OpensPanelAtClick(OfferEntry entry) => entry == OfferEntry.TrayMenu;

    // Take it only when Veltaro is already in front and the panel is not yet showing.
    public static bool OpensPanelOnFailure(bool veltaroInForeground, bool panelVisible)
        => veltaroInForeground && !panelVisible;
}

// What the panel paints.
public sealed record OfferCardView(
    OfferPhase Phase,
    string Kicker,
    string Figure,
    string Title,
    string Body,
    string Caption,
    string PrimaryButton,
    OfferCardAction PrimaryAction,
    string SecondaryButton,
    IReadOnlyList<OfferSideRow> Side,
    int? DayBarOn,
    string Status,
    OfferCardAction SecondaryAction = OfferCardAction.EnterKey,
    bool PrimaryEnabled = true);

// Onscreen state of the in-app banner.
// Hiding pins the milestone; a new milestone surfaces the banner again.
public sealed class OfferBannerVisibility
{
    /// <summary>
    /// Holds the milestone at which the banner was hidden; null means it is not hidden.
    /// </summary>
    private int? hiddenAt;

    /// <summary>
    /// Visibility needs the Trial30 phase and a banner, and the current milestone must differ from
    /// the hidden one. For example, hiding at milestone 7 keeps the banner off until Milestone
    /// changes.
    /// </summary>
    public bool Visible(OfferEvaluation offer)
        => offer.Phase == OfferPhase.Trial30 && offer.Banner is not null && hiddenAt != offer.Milestone;

    public void Hide(OfferEvaluation offer) => hiddenAt = offer.Milestone;

    /// <summary>
    /// Clearing the pin lets the banner show again at the current milestone, as long as the phase
    /// and banner checks still pass.
    /// </summary>
    public void Show() => hiddenAt = null;
}
