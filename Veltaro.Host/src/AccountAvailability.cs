/*
 * Declares a compile-time flag saying accounts are provisioned, and an on/off mode.
 */
namespace Veltaro.Host;

public static class AccountAvailability
{
    public const bool IsProvisioned = true;
}

public enum AccountAvailabilityMode { On, Off }
