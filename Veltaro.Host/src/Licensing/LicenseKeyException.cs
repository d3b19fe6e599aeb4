/*
 * Carries why a licence key failed verification, with the key's format version or the missing
 * field's name where the reason needs one, and maps it to user-facing wording. The beta licence
 * catches it in Install and InstalledLicence and treats the key as unusable.
 */
namespace Veltaro.Host.Licensing;

/// <summary>Why a key cannot be verified.</summary>
public sealed class LicenseKeyException : Exception
{
    public LicenseKeyError Error { get; }
    public long Version { get; }
    public string Field { get; }

    /// <summary>
    /// The base message is only the enum name. Version and Field default to 0 and empty;
    /// Description reads Version only for UnsupportedVersion and Field only for MissingField.
    /// </summary>
    public LicenseKeyException(LicenseKeyError error, long version = 0, string field = "") : base(error.ToString())
    {
        Error = error;
        Version = version;
        Field = field;
    }

    /// <summary>The user-facing wording for the error.</summary>
    public string Description => Error switch
    {
        LicenseKeyError.Malformed => "This is not an Veltaro licence key. Paste the whole key, starting with VELTARO-.",
        LicenseKeyError.BadSignature => "This licence key is not genuine or was changed.",
        LicenseKeyError.UnsupportedVersion => "This licence key uses format " + Version.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", which this version of Veltaro does not know. Update Veltaro.",
        LicenseKeyError.MissingField => "This licence key has no " + Field + ".",
        LicenseKeyError.InvalidPublicKey => "The licence verification key is damaged. Reinstall Veltaro.",
        _ => Error.ToString(),
    };
}
