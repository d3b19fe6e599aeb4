/*
 * Turns the license state and the update state into an immutable value for the License settings
 * card, choosing one LicenseCardKind by a fixed precedence. Make is the entry point: a pending
 * update message wins, then beta, then a license that is not ready yet, and only then is the
 * LicenseState matched. Derived properties such as TrialProgress, SellsLicense and
 * SeatLimitUnlisted are recomputed from the stored fields on every read. Only the stored fields
 * take part in equality, hashing and copying.
 */
namespace Veltaro.App;

/// <summary>Which license state the card shows (see <see cref="LicenseCard"/>).</summary>
public enum LicenseCardKind
{
    /// <summary>
    /// Shown while the license is not ready, and also for any license value that Make does not
    /// match, including null.
    /// </summary>
    Loading,
    /// <summary>
    /// Wins over every other kind whenever Make receives a non-null update message, even an empty
    /// one.
    /// </summary>
    UpdateRequired,
    Licensed,
    Trial,
    /// <summary>
    /// Chosen when betaApplies is set: after a pending update, but ahead of any license state.
    /// </summary>
    Beta,
    Expired,
    Invalid,
}

/// <summary>The license state as the License settings card shows it: the message, the licensee,
/// the seat details and the trial progress bar's value. Built from
/// <see cref="LicenseState"/> plus the update state; no UI.
/// </summary>
public sealed record LicenseCard
{
    /// <summary>How long a trial lasts now. A trial that began as a 15-day trial still shows its
    /// progress out of 15 (see <see cref="TotalTrialDays"/>).</summary>
    public const int TrialDays = 10;
    /// <summary>
    /// Taken as the trial length when a trial reports more days left than TrialDays allows.
    /// </summary>
    public const int LegacyTrialDays = 15;
    private readonly LicenseCardKind kind;
    private readonly string message;
    private readonly string name;
    private readonly string email;
    private readonly int daysLeft;
    private readonly LicenceCause cause;
    private readonly bool checking;
    /// <summary>
    /// Null and 0 mean different things here, because only an explicit 0 makes SeatLimitUnlisted
    /// true.
    /// </summary>
    private readonly int? seats;
    /// <summary>
    /// Starts at 10 from the parameterless constructor. A value of 0 or less makes
    /// EffectiveTrialDays infer the length from DaysLeft instead.
    /// </summary>
    private readonly int totalTrialDays;
    /// <summary>
    /// Always this sealed type, so Equals matches only another LicenseCard.
    /// </summary>
    private System.Type EqualityContract
    {
        get
        {
            return typeof(LicenseCard);
        }
    }
    public LicenseCardKind Kind
    {
        get
        {
            return kind;
        }
        init
        {
            kind = value;
        }
    }
    public string Message
    {
        get
        {
            return message;
        }
        init
        {
            message = value;
        }
    }
    public string Name
    {
        get
        {
            return name;
        }
        init
        {
            name = value;
        }
    }
    public string Email
    {
        get
        {
            return email;
        }
        init
        {
            email = value;
        }
    }
    public int DaysLeft
    {
        get
        {
            return daysLeft;
        }
        init
        {
            daysLeft = value;
        }
    }
    public LicenceCause Cause
    {
        get
        {
            return cause;
        }
        init
        {
            cause = value;
        }
    }
    public bool Checking
    {
        get
        {
            return checking;
        }
        init
        {
            checking = value;
        }
    }
    public int? Seats
    {
        get
        {
            return seats;
        }
        init
        {
            seats = value;
        }
    }
    public bool SeatLimitUnlisted
    {
        get
        {
            // A null Seats compares unequal to 0, so an unknown seat count does not count as
            // unlisted.
            if (Kind == LicenseCardKind.Invalid && Cause == LicenceCause.SeatLimit && Seats == 0)
            {
                return true;
            }
            return false;
        }
    }
    public bool SellsLicense
    {
        get
        {
            // Trial, Expired and Invalid cards offer a purchase; Licensed, Beta, Loading and
            // UpdateRequired cards do not.
            switch (Kind)
            {
            case LicenseCardKind.Trial:
            case LicenseCardKind.Expired:
            case LicenseCardKind.Invalid:
                return true;
            default:
                return false;
            }
        }
    }
    public int TotalTrialDays
    {
        get
        {
            return totalTrialDays;
        }
        init
        {
            totalTrialDays = value;
        }
    }
    public int EffectiveTrialDays
    {
        get
        {
            // With no stored length the value is inferred: with TotalTrialDays 0, DaysLeft 7 gives
            // 10 and DaysLeft 12 gives 15.
            if (TotalTrialDays <= 0)
            {
                if (DaysLeft <= TrialDays)
                {
                    return TrialDays;
                }
                return LegacyTrialDays;
            }
            return TotalTrialDays;
        }
    }
    public double TrialProgress
    {
        get
        {
            // Cards that are not trials have no bar, so they report 0.
            if (Kind != LicenseCardKind.Trial)
            {
                return 0.0;
            }
            // Days left divided by the trial length, capped at 1. DaysLeft 4 of 10 gives 0.4,
            // while 20 days left of 15 would give 1.33 and is held at 1.0.
            return System.Math.Min(1.0, (double)DaysLeft / (double)EffectiveTrialDays);
        }
    }
    /// <summary>
    /// The order of the checks sets the precedence. The checking flag reaches only Invalid cards,
    /// and totalTrialDays reaches only Trial cards.
    /// </summary>
    public static LicenseCard Make(bool betaApplies, string? updateMessage, bool licenseReady, LicenseState license, bool checking = false, int totalTrialDays = 10)
    {
        if (updateMessage != null)
        {
            return new LicenseCard
            {
                Kind = LicenseCardKind.UpdateRequired,
                Message = updateMessage
            };
        }
        if (betaApplies)
        {
            return new LicenseCard
            {
                Kind = LicenseCardKind.Beta
            };
        }
        if (!licenseReady)
        {
            return new LicenseCard
            {
                Kind = LicenseCardKind.Loading
            };
        }
        switch (license)
        {
        // With the default totalTrialDays of 10, daysLeft 12 stores 15 and gives progress 12/15 =
        // 0.8, while daysLeft 4 keeps 10 and gives 0.4.
        case LicenseState.Trial (var daysLeft):
        {
            return new LicenseCard
            {
                Kind = LicenseCardKind.Trial,
                DaysLeft = daysLeft,
                // More days left than a current trial has means it began as a legacy 15-day trial.
                TotalTrialDays = ((daysLeft > TrialDays) ? System.Math.Max(totalTrialDays, LegacyTrialDays) : totalTrialDays)
            };
        }
        case LicenseState.Licensed (var name, var email):
        {
            return new LicenseCard
            {
                Kind = LicenseCardKind.Licensed,
                Name = name,
                Email = email
            };
        }
        case LicenseState.Expired:
        {
            return new LicenseCard
            {
                Kind = LicenseCardKind.Expired
            };
        }
        // Carries the reason text, cause and seat count over from the invalid state, plus whether
        // a check is under way.
        case LicenseState.Invalid invalid:
        {
            return new LicenseCard
            {
                Kind = LicenseCardKind.Invalid,
                Message = invalid.Reason,
                Cause = invalid.Cause,
                Checking = checking,
                Seats = invalid.Seats
            };
        }
        // Any other LicenseState, or null, becomes a Loading card rather than an error.
        default:
        {
            return new LicenseCard
            {
                Kind = LicenseCardKind.Loading
            };
        }
        }
    }
    /// <summary>
    /// Builds text in the form LicenseCard { Kind = Beta, Message = , ... }, listing stored and
    /// derived properties alike.
    /// </summary>
    public override string ToString()
    {
        System.Text.StringBuilder stringBuilder = new System.Text.StringBuilder();
        stringBuilder.Append("LicenseCard");
        stringBuilder.Append(" { ");
        if (PrintMembers(stringBuilder))
        {
            stringBuilder.Append(' ');
        }
        stringBuilder.Append('}');
        return stringBuilder.ToString();
    }
    private bool PrintMembers(System.Text.StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException instead of overflowing the stack when
        // formatting nests too deeply.
        System.Runtime.CompilerServices.RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("Kind = ");
        builder.Append(Kind.ToString());
        builder.Append(", Message = ");
        builder.Append((object?)Message);
        builder.Append(", Name = ");
        builder.Append((object?)Name);
        builder.Append(", Email = ");
        builder.Append((object?)Email);
        builder.Append(", DaysLeft = ");
        builder.Append(DaysLeft.ToString());
        builder.Append(", Cause = ");
        builder.Append(Cause.ToString());
        builder.Append(", Checking = ");
        builder.Append(Checking.ToString());
        builder.Append(", Seats = ");
        // A null Seats prints as nothing after the equals sign.
        builder.Append(((object?)Seats)?.ToString() ?? "");
        builder.Append(", SeatLimitUnlisted = ");
        builder.Append(SeatLimitUnlisted.ToString());
        builder.Append(", SellsLicense = ");
        builder.Append(SellsLicense.ToString());
        builder.Append(", TotalTrialDays = ");
        builder.Append(TotalTrialDays.ToString());
        builder.Append(", EffectiveTrialDays = ");
        builder.Append(EffectiveTrialDays.ToString());
        builder.Append(", TrialProgress = ");
        // Derived values are recomputed here, so the text can show a TrialProgress even though
        // Equals never compares it.
        builder.Append(TrialProgress.ToString());
        return true;
    }
    public override int GetHashCode()
    {
        // Folds the type and each stored field together with the same multiplier, over exactly the
        // fields that Equals compares, so equal cards get equal hashes.
        return ((((((((System.Collections.Generic.EqualityComparer<System.Type>.Default.GetHashCode(EqualityContract) * -1521134295 + System.Collections.Generic.EqualityComparer<LicenseCardKind>.Default.GetHashCode(kind)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(message)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(name)) * -1521134295 + System.Collections.Generic.EqualityComparer<string>.Default.GetHashCode(email)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(daysLeft)) * -1521134295 + System.Collections.Generic.EqualityComparer<LicenceCause>.Default.GetHashCode(cause)) * -1521134295 + System.Collections.Generic.EqualityComparer<bool>.Default.GetHashCode(checking)) * -1521134295 + System.Collections.Generic.EqualityComparer<int?>.Default.GetHashCode(seats)) * -1521134295 + System.Collections.Generic.EqualityComparer<int>.Default.GetHashCode(totalTrialDays);
    }
    public bool Equals(LicenseCard? other)
    {
        if ((object)this == other)
        {
            return true;
        }
        // The same reference returns true at once. Otherwise every stored field must match, and
        // strings are compared by ordinal value through the default comparer.
        if ((object)other != null && EqualityContract == other.EqualityContract && System.Collections.Generic.EqualityComparer<LicenseCardKind>.Default.Equals(kind, other.kind) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(message, other.message) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(name, other.name) && System.Collections.Generic.EqualityComparer<string>.Default.Equals(email, other.email) && System.Collections.Generic.EqualityComparer<int>.Default.Equals(daysLeft, other.daysLeft) && System.Collections.Generic.EqualityComparer<LicenceCause>.Default.Equals(cause, other.cause) && System.Collections.Generic.EqualityComparer<bool>.Default.Equals(checking, other.checking) && System.Collections.Generic.EqualityComparer<int?>.Default.Equals(seats, other.seats))
        {
            return System.Collections.Generic.EqualityComparer<int>.Default.Equals(totalTrialDays, other.totalTrialDays);
        }
        return false;
    }
    /// <summary>
    /// Copies each stored field from original, giving a second card with the same values.
    /// </summary>
    private LicenseCard(LicenseCard original)
    {
        kind = original.kind;
        message = original.message;
        name = original.name;
        email = original.email;
        daysLeft = original.daysLeft;
        cause = original.cause;
        checking = original.checking;
        seats = original.seats;
        totalTrialDays = original.totalTrialDays;
    }
    /// <summary>
    /// Text fields start as empty strings rather than null, and the trial length starts at 10, so a
    /// card set up with only Kind, as for Beta, still has these values.
    /// </summary>
    public LicenseCard()
    {
        message = "";
        name = "";
        email = "";
        totalTrialDays = 10;
    }
}
