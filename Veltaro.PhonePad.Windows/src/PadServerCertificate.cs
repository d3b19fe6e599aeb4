using System.Security.Cryptography.X509Certificates;

namespace Veltaro.PhonePad.Windows;

/// <summary>Materialize a PKCS#12-loaded certificate for Schannel.</summary>
public static class PadServerCertificate
{
    /// <summary>Export, reimport as PFX with a persisted key, first for the logon
    /// account and then for the machine. Returns null when neither import works.</summary>
    public static X509Certificate2 PersistedCopy(X509Certificate2 certificate)
    {
        // Exporting then reimporting gives the key a persisted container. Schannel needs one, and
        // a key that exists only in memory cannot be used there.
        byte[] export = certificate.Export(X509ContentType.Pfx);
        var attempts = new[]
        {
            X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet,
            X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet,
        };
        foreach (X509KeyStorageFlags flags in attempts)
        {
            // The password is null because the export above used none.
            try { return new X509Certificate2(export, (string?)null, flags); }
            catch (System.Security.Cryptography.CryptographicException) { /* try the next scope */ }
        }
        // Callers must check for null despite the non-null return type.
        return null!;
    }

    /// <summary>HRESULT 0x8009030E triggers identity rotation. Message filtering is
    /// a fallback.</summary>
    public static bool KeyUnavailable(Exception e) =>
        e.InnerException is System.ComponentModel.Win32Exception native && native.NativeErrorCode == unchecked((int)0x8009030E)
        || e.Message.Contains("ephemeral", System.StringComparison.OrdinalIgnoreCase);
}
