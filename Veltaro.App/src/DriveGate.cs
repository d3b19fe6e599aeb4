using Veltaro.Host.Licensing;
using Veltaro.PhonePad;

namespace Veltaro.App;

/// <summary>
/// The rule that turns the keypad, and the phone pad that reads the same decision, on
/// or off. It weighs the gating feed, the free beta, this computer's own entitlement and
/// the licence verdict.
/// </summary>
public static class DriveGate
{
    /// <summary>
    /// The feed is checked first and vetoes everything, so even the free beta or this computer's
    /// own entitlement cannot turn the keypad on once the feed says no. For example, freeBeta true
    /// with feedAllows false gives false.
    /// </summary>
    public static bool LicenseAllowsUse(
        bool freeBeta,
        bool feedAllows,
        LicenceVerdict? licence,
        bool awayEntitled = false)
    {
        if (!feedAllows) return false;
        // Beta and entitlement skip the verdict entirely, so a missing or refused licence does not
        // matter here.
        if (freeBeta || awayEntitled) return true;

        // No verdict loaded: the keypad stays off, as the phone pad does.
        return licence?.AllowsUse ?? false;
    }

    /// <summary>
    /// Whether the licence question is settled, so the gate can be driven.
    /// A <i>failed</i> load still counts as ready, or the settings page would wait
    /// forever. <paramref name="awayEntitled"/> settles it without any verdict.
    /// </summary>
    public static bool LicenceReady(bool freeBeta, bool feedAllows, LicenceVerdict? licence, bool loadFailed = false,
        bool awayEntitled = false)
        => freeBeta || awayEntitled || !feedAllows || licence is not null || loadFailed;

    /// <summary>
    /// What the phone pad is told.
    /// </summary>
    public static PadHostStateKind PadAvailability(
        bool freeBeta,
        bool feedAllows,
        LicenceVerdict? licence,
        bool awayEntitled = false)
    {
        // This keeps the same order as LicenseAllowsUse, so the pad and keypad agree. Ready
        // here exactly when LicenseAllowsUse returns true. A feed that says no is the beta's end.
        if (!feedAllows) return PadHostStateKind.BetaExpired;
        if (freeBeta || awayEntitled) return PadHostStateKind.Ready;
        // A missing verdict (signed out) and a verdict that refuses use both ask for a licence.
        if (licence is null) return PadHostStateKind.LicenseRequired;
        return licence.AllowsUse ? PadHostStateKind.Ready : PadHostStateKind.LicenseRequired;
    }
}
