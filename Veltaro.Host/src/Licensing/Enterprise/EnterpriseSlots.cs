namespace Veltaro.Host.Licensing.Enterprise;

/// <summary>The enterprise licence's slots, kept in its own store under <see cref="EnterpriseStores.SecretsRoot"/>.</summary>
public static class EnterpriseSlots
{
    public static readonly LicenseSlot LicenseKey = new("licenseKey");
    public static readonly LicenseSlot ActivationToken = new("activationToken");
    public static readonly LicenseSlot HighWater = new("highWater");
    public static readonly LicenseSlot FirstLaunch = new("firstLaunch");
    public static readonly LicenseSlot LastSuccess = new("lastSuccess");
    public static readonly LicenseSlot Seats = new("seats");
    public static readonly LicenseSlot UserDeactivated = new("userDeactivated");
    public static readonly LicenseSlot RemovedAt = new("removedAt");
}

/// <summary>The device id an enterprise seat is bound to: the host's own machine id.</summary>
public static class EnterpriseDeviceId
{
    public static string Resolve(Func<string?>? readMachineGuid = null, string? stateDirectory = null) =>
        MachineID.Resolve(readMachineGuid, stateDirectory);
}
