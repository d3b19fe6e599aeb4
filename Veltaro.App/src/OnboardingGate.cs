/*
 * Chooses which window a fresh launch opens and whether the keypad is taken over at once.
 */
namespace Veltaro.App;

/// <summary>Which window a fresh launch opens, if any.</summary>
public static class OnboardingGate
{
    public static LaunchWindow AtLaunch(bool enterprise, bool accountAllowsUse, bool onboardingDone)
    {
        // Enterprise launches skip the account check and open the welcome only until onboarding is
        // done.
        if (enterprise)
        {
            return onboardingDone ? LaunchWindow.None : LaunchWindow.Onboarding;
        }
        if (!accountAllowsUse)
        {
            return LaunchWindow.AccountSettings;
        }
        return onboardingDone ? LaunchWindow.None : LaunchWindow.Onboarding;
    }

    /// <summary>
    /// Ignores all four arguments and always returns true.
    /// </summary>
    public static bool AccountAllowsUse(bool enterprise, bool requiresAccount, bool betaApplies, bool allowsCoreUse)
        => true;

    /// <summary>
    /// A launch before onboarding finishes never takes over, even with the auto takeover setting
    /// on.
    /// </summary>
    public static bool InitialTakeover(bool autoTakeOverOnLaunch, bool onboardingDone)
        => autoTakeOverOnLaunch && onboardingDone;
}
