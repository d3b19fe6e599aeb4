namespace Veltaro.Host.Licensing;

/// <summary>
/// What the licence says about using Veltaro now: a verified key, a key that does not hold, an
/// ended trial, or a running trial with the days it has left.
/// </summary>
public abstract record LicenceVerdict
{
    /// <summary>Only a verified licence and a running trial allow use.</summary>
    public bool AllowsUse => this is Licensed or Trial;

    public sealed record Licensed(string Name, string Email) : LicenceVerdict;

    /// <summary>
    /// Cause stays Other and Seats null unless the caller knows more; Seats is set only for the
    /// seat-limit cause.
    /// </summary>
    public sealed record Invalid(string Reason) : LicenceVerdict
    {
        public InvalidCause Cause { get; init; }
        public int? Seats { get; init; }
    }

    public sealed record Expired() : LicenceVerdict;

    public sealed record Trial(int DaysLeft) : LicenceVerdict;
}

/// <summary>Whether this computer runs on the trial or on a paid licence.</summary>
public enum Tier { Trial, Paid }
