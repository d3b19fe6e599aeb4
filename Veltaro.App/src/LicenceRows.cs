using Veltaro.Host.Licensing;

namespace Veltaro.App;

/// How an invalid cause reads on the card: the host's cause, its status row and its buy CTA.
public static class LicenceRows
{
    /// The host shares the copy table by naming a cause.
    public static InvalidCause Cause(LicenceCause cause) => cause switch
    {
        LicenceCause.NotConfirmed => InvalidCause.NotConfirmed,
        LicenceCause.RefundedOrRevoked => InvalidCause.RefundedOrRevoked,
        LicenceCause.Removed => InvalidCause.Removed,
        LicenceCause.SeatLimit => InvalidCause.SeatLimit,
        LicenceCause.SwapLimit => InvalidCause.SwapLimit,
        LicenceCause.KeyUnknown => InvalidCause.KeyUnknown,
        _ => InvalidCause.Other
    };

    /// <summary>
    /// The status row comes from the host's shared copy table, keyed by the mapped cause plus
    /// whether a check is running and the card's message.
    /// </summary>
    public static string? Row(LicenseCard card) => LicenceStateCopy.Row(Cause(card.Cause), card.Checking, card.Message);

    /// The buy CTA where a buy is offered; null where it isn't.
    public static string? Buy(LicenceCause cause) => cause switch
    {
        LicenceCause.RefundedOrRevoked => "Buy a licence",
        LicenceCause.NotConfirmed or LicenceCause.Removed or LicenceCause.SeatLimit
            or LicenceCause.SwapLimit or LicenceCause.KeyUnknown => null,
        _ => "Buy a Licence"
    };
}
