/*
 * Maps each host state to its wire name, and treats only the ready state as available.
 */
using System;

namespace Veltaro.PhonePad;

/// The wire names of the host states.
public static class PadHostStates
{
    public static string RawName(PadHostStateKind state)
    {
        switch (state)
        {
            case PadHostStateKind.Ready: return "ready";
            case PadHostStateKind.Starting: return "starting";
            case PadHostStateKind.LicenseRequired: return "licenseRequired";
            case PadHostStateKind.BetaExpired: return "betaExpired";
            // A value outside the four named cases, such as a cast integer, throws rather than
            // yielding a wire name.
            default: throw new ArgumentOutOfRangeException(nameof(state));
        }
    }

    public static bool IsAvailable(PadHostStateKind state) => state == PadHostStateKind.Ready;
}
