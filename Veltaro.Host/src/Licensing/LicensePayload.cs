namespace Veltaro.Host.Licensing;

/// <summary>
/// The validated claims in a licence key.
/// </summary>
/// <param name="Version">Key format version this payload was read under.</param>
/// <param name="Name">Licence holder's name.</param>
/// <param name="Email">Licence holder's email.</param>
/// <param name="Edition">Licence edition.</param>
/// <param name="IssuedAtSec">Issue time, Unix seconds.</param>
public sealed record LicensePayload(int Version, string Name, string Email, string Edition, long IssuedAtSec);
