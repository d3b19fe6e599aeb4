namespace Veltaro.Host.Licensing;

/// <summary>
/// One named value in a licence store. The name is also the slot name the string-keyed stores
/// use, so <see cref="LicenseStoreSlots"/> and the validator reach the same values.
/// </summary>
public readonly record struct LicenseSlot(string Name)
{
    // The validator stores its key under "licenseKey" through LicenseStoreSlots; the beta licence
    // must read the same slot, so the two never disagree about the installed key.
    public static readonly LicenseSlot LicenseKey = new("licenseKey");
    public static readonly LicenseSlot LicenseClaim = new("licenseClaim");
    public static readonly LicenseSlot ActivationToken = new("activationToken");
    public static readonly LicenseSlot ActivationHighWater = new("activationHighWater");
    public static readonly LicenseSlot ActivationInvalidated = new("activationInvalidated");
    public static readonly LicenseSlot ActivationLoss = new("activationLoss");
    public static readonly LicenseSlot RedeemGrace = new("redeemGrace");
    public static readonly LicenseSlot RedeemGraceInvalidated = new("redeemGraceInvalidated");
    public static readonly LicenseSlot RedeemRetry = new("redeemRetry");

    /// <summary>The high-water clock of one slot generation, e.g. 1 gives "highWater.v1".</summary>
    public static LicenseSlot HighWater(int generation) => new("highWater.v" + generation.ToString(System.Globalization.CultureInfo.InvariantCulture));

    public override string ToString() => Name;
}
