using Veltaro.Host;

namespace Veltaro.App;

// ---------------------------------------------------------------------------
// LicenseState. What the licence allows. Pure domain: a type and a decision
// over it. No WebView2, no decoding, no clock and no network in here.
//
//   LicenseState                 has four shapes (Trial, Licensed, Expired,
//                                Invalid), each carrying only its own payload.
//   LicenseState.AllowsUse       is the decision: trial and licensed may use
//                                Veltaro, everything else may not.
// ---------------------------------------------------------------------------

/// <summary>
/// Whether the install's one licence says this computer may run, and (in the licensed case)
/// on whose behalf.
/// </summary>
public abstract record LicenseState
{
    /// <summary>Whether this computer may use Veltaro at all right now: only a trial or a
    /// licensed install.</summary>
    public bool AllowsUse => this is Trial or Licensed;

    /// <summary>Still inside the trial, with the days left.</summary>
    public sealed record Trial(int DaysLeft) : LicenseState;

    /// <summary>A licence key, verified against the licence host.</summary>
    public sealed record Licensed(string? Name, string? Email) : LicenseState;

    /// <summary>The trial is over.</summary>
    public sealed record Expired : LicenseState;

    /// <summary>The licence-server verdict refuses this installation.</summary>
    /// <param name="Reason">The server's own wording.</param>
    public sealed record Invalid(string Reason) : LicenseState
    {
        /// <summary>Why this installation is invalid.</summary>
        public LicenceCause Cause { get; init; }

        /// <summary>The seat count, when the server gave one.</summary>
        public int? Seats { get; init; }
    }
}
