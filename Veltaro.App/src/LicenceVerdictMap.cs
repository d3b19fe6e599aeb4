/*
 * Translates the host's licensing verdict into the Settings card's LicenseState, one arm per
 * verdict subtype, carrying over days left, email and name, or the invalid reason, seat count and
 * cause.
 */
using Veltaro.Host.Licensing;

namespace Veltaro.App;

/// Maps the host's licensing verdict onto Settings' card state.
public static class LicenceVerdictMap
{
    /// <summary>
    /// An InvalidCause without its own arm becomes LicenceCause.Other, but a verdict of a subtype
    /// with no arm throws SwitchExpressionException holding that verdict.
    /// </summary>
    public static LicenseState ToCardState(LicenceVerdict verdict) => verdict switch
    {
        LicenceVerdict.Trial t => new LicenseState.Trial(t.DaysLeft),
        LicenceVerdict.Licensed l => new LicenseState.Licensed(l.Email, l.Name),
        LicenceVerdict.Expired => new LicenseState.Expired(),
        LicenceVerdict.Invalid inv => new LicenseState.Invalid(inv.Reason)
        {
            Seats = inv.Seats,
            Cause = inv.Cause switch
            {
                InvalidCause.NotConfirmed => LicenceCause.NotConfirmed,
                InvalidCause.RefundedOrRevoked => LicenceCause.RefundedOrRevoked,
                InvalidCause.Removed => LicenceCause.Removed,
                InvalidCause.SeatLimit => LicenceCause.SeatLimit,
                InvalidCause.SwapLimit => LicenceCause.SwapLimit,
                InvalidCause.KeyUnknown => LicenceCause.KeyUnknown,
                _ => LicenceCause.Other,
            },
        },
        _ => throw new System.Runtime.CompilerServices.SwitchExpressionException(verdict),
    };
}
