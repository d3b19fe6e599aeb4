namespace Veltaro.App;

/// <summary>The Windows notifications (see <see cref="NoticeKind"/>), as pure decisions:
/// which group each lives in, its identifier and text, and when one is due.
/// </summary>
public static class NotificationRules
{
    /// <summary>Settings key that holds the pending update's version across the install, so the
    /// start-up check can tell that the update went through.</summary>
    public const string PendingVersionKey = "veltaro.updates.pendingVersion";

    /// <summary>Launch argument that asks for a pane to be opened.</summary>
    public const string OpenPanelArgument = "openPanel";

    /// <summary>
    /// Each kind in this list maps to a group through Group.
    /// </summary>
    public static readonly NoticeKind[] Kinds = new NoticeKind[3]
    {
        NoticeKind.UpdateInstalling,
        NoticeKind.UpdateInstalled,
        NoticeKind.OfferMilestone
    };
    /// <summary>
    /// Every update notice shares one group, and the offer milestone has its own. Any kind added
    /// later falls into the update group unless it is listed here.
    /// </summary>
    public static string Group(NoticeKind kind)
    {
        if (kind != NoticeKind.OfferMilestone)
        {
            return "veltaro.update";
        }
        return "veltaro.offer";
    }
    public static Notice Installing(string version)
    {
        return new Notice(NoticeKind.UpdateInstalling, "veltaro.update.installing", "Installing Veltaro " + version, "Veltaro closes while Windows Installer updates it, then opens again.");
    }
    public static Notice Installed(string version)
    {
        // The version is part of the identifier, so each installed version gets its own notice
        // instead of replacing an earlier one.
        return new Notice(NoticeKind.UpdateInstalled, "veltaro.update.updated-" + version, "Veltaro updated", "You are now on " + version + ".");
    }
    /// <summary>
    /// Fires only on the step into "Installing", and never while already installing, so repeated
    /// state reports post one notice. For example, "Checking" to "Installing" for 2.1 posts;
    /// "Installing" to "Installing" does not. Enterprise installs and an empty version never post.
    /// </summary>
    public static Notice ForUpdateTransition(bool enterprise, string previousKind, string currentKind, string version)
    {
        if (enterprise || currentKind != "Installing" || previousKind == "Installing" || version.Length == 0)
        {
            return null;
        }
        return Installing(version);
    }
    /// <summary>
    /// The pending version saved under PendingVersionKey must equal the running version. A match
    /// means the install went through; with a mismatch, an empty or null pending value, or an
    /// enterprise install, nothing is posted.
    /// </summary>
    public static Notice AtLaunch(bool enterprise, string pendingVersion, string runningVersion)
    {
        string text;
        if (!enterprise && pendingVersion != null && pendingVersion.Length > 0)
        {
            text = pendingVersion;
            if (!(text != runningVersion))
            {
                return Installed(text);
            }
        }
        return null;
    }
    public static bool MayPost(bool allowedBySystem)
    {
        return allowedBySystem;
    }
    public static Notice ForWaitingSessions(int previousWaiting, int currentWaiting)
    {
        return null;
    }
}
