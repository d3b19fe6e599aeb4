using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Veltaro.Host;

/// <summary>WinVerifyTrust — the same verification Windows uses for a downloaded STUB EXE. A verdict from our
/// own PowerShell/.NET would be no verdict at all: it would delegate to the very trust store the attack
/// poisons.</summary>
public sealed class WinTrustAuthenticodeVerifier : IAuthenticodeVerifier
{
    internal const int CERT_E_UNTRUSTEDROOT = unchecked((int)0x800B0109);
    internal const int TRUST_E_NOSIGNATURE = unchecked((int)0x800B0100);

    /// <summary>No 1.0-1.3 self-signed payload survived primary-source forensics (2026-07): every self-signed
    /// .exe on the released path verifies Valid against this key, while every one of its never-released
    /// .msi/.appx/.js/.json siblings was signed by other keys with near-certain automation markers.</summary>
    public const string LegacySelfSignedThumbprint = "4E020052A3D6818C0C70FF74678C85B016051189";

    public const string PublisherThumbprint = "4E020052A3D6818C0C70FF74678C85B016051189";

    /// <summary>Metadata cannot make a relocated local payload look signed or upgraded. The manifest must be
    /// explicit about the later publisher chain that is allowed to succeed.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<string> PublicPublisherThumbprints =
        new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, ref WINTRUST_DATA data);

    public AuthenticodeOutcome Verify(string path)
    {
        // Only CERT_E_UNTRUSTEDROOT and zero may touch the mapper. NOSIGNATURE cannot reach here,
        // and a revoked/expired/invalid payload must not have its thumbprint read after WinVerifyTrust rejects it.
        int trust = WinVerifyTrustVerify(path);
        // Any status other than success or untrusted root is final before the certificate is read.
        if (trust != 0 && trust != CERT_E_UNTRUSTEDROOT)
            return trust == TRUST_E_NOSIGNATURE ? AuthenticodeOutcome.NotSigned : AuthenticodeOutcome.InvalidSignature;

        string? thumbprint;
        // Reads the leaf signer's certificate hash; an unreadable signature counts as not signed.
        try { using var signer = X509Certificate.CreateFromSignedFile(path); thumbprint = signer.GetCertHashString(); }
        catch (System.Security.Cryptography.CryptographicException) { return AuthenticodeOutcome.NotSigned; }
        catch (IOException) { return AuthenticodeOutcome.NotSigned; }
        return EvaluateTrust(trust, thumbprint);
    }

    /// <summary>The unprivileged leaf-signing physics, with the identity mapping as a seam.
    ///
    /// A user-owned code-signing key can validly sign the self-signed update root: WinVerifyTrust then
    /// reports CERT_E_UNTRUSTEDROOT, not an error. That used to stop the chain on the spot (fail
    /// closed), which collapsed the signer-identity gate into a root-priority accident and left the
    /// public chain permanently unreachable. The verdict now depends
    /// only on WHO signed — and what was signed is guaranteed byte-exact by the manifest leaf-SHA +
    /// SHA256SUMS binding upstream.</summary>
    internal static AuthenticodeOutcome EvaluateTrust(int winVerifyTrustStatus, string? signerThumbprint, System.Collections.Generic.IReadOnlySet<string>? publicThumbprints = null)
    {
        // Repeats Verify's status gate so direct callers of this method get the same rules.
        if (winVerifyTrustStatus == TRUST_E_NOSIGNATURE) return AuthenticodeOutcome.NotSigned;
        if (winVerifyTrustStatus != 0 && winVerifyTrustStatus != CERT_E_UNTRUSTEDROOT)
            return AuthenticodeOutcome.InvalidSignature;

        if (string.IsNullOrWhiteSpace(signerThumbprint)) return AuthenticodeOutcome.NotSigned;
        // Leaf thumbprints never change identity after trust; CA rollovers are reviewed rail metadata.
        if (string.Equals(signerThumbprint, LegacySelfSignedThumbprint, StringComparison.OrdinalIgnoreCase))
            return AuthenticodeOutcome.Trusted;
        // The optional set replaces the default for callers; the default set is empty, so nothing
        // reaches the pinned branch unless a set is passed.
        var accepted = publicThumbprints ?? PublicPublisherThumbprints;
        if (IsThumbprintPinned(signerThumbprint, accepted))
            return winVerifyTrustStatus == 0 ? AuthenticodeOutcome.Trusted : AuthenticodeOutcome.InvalidSignature;
        return AuthenticodeOutcome.WrongPublisher;
    }

    private static bool IsThumbprintPinned(string signerThumbprint, System.Collections.Generic.IReadOnlySet<string> thumbprints)
    {
        // An empty set never matches.
        if (thumbprints.Count == 0) return false;
        foreach (string expected in thumbprints)
            if (string.Equals(expected, signerThumbprint, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private static int WinVerifyTrustVerify(string path)
    {
        // Action id for generic Authenticode verification.
        byte[] guid = new Guid("00aac56b-cd44-11d0-8cc2-00c04fc295ee").ToByteArray(); // WINTRUST_ACTION_GENERIC_VERIFY_V2
        IntPtr pGuid = Marshal.AllocHGlobal(guid.Length); Marshal.Copy(guid, 0, pGuid, guid.Length);
        var file = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = Marshal.StringToHGlobalUni(path) };
        IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>()); Marshal.StructureToPtr(file, pFile, false);
        try
        {
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(), dwUIChoice = 2 /* WTD_UI_NONE */,
                fdwRevocationChecks = 0 /* WTD_REVOKE_NONE — an offline machine must still get a verdict */,
                dwUnionChoice = 1 /* WTD_CHOICE_FILE */, pFile = pFile, dwStateAction = 1 /* WTD_STATEACTION_VERIFY */,
            };
            int result = WinVerifyTrust(IntPtr.Zero, pGuid, ref data);
            // A state-close call always follows the verify call, using the handle it returned; its
            // result is ignored.
            data.dwStateAction = 2; WinVerifyTrust(IntPtr.Zero, pGuid, ref data);  // close the state handle, always
            return result;
        }
        finally { Marshal.FreeHGlobal(pFile); Marshal.FreeHGlobal(file.pcwszFilePath); Marshal.FreeHGlobal(pGuid); }
    }

    /// <summary>
    /// Field order and widths must match the native struct exactly, since cbStruct reports its size
    /// to WinVerifyTrust.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct; public IntPtr pPolicyCallbackData; public IntPtr pSIPClientData; public uint dwUIChoice;
        public uint fdwRevocationChecks; public uint dwUnionChoice; public IntPtr pFile; public uint dwStateAction;
        public IntPtr hWvtStateData; public IntPtr pwszURLReference; public uint dwProvFlags; public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO { public uint cbStruct; public IntPtr pcwszFilePath; public IntPtr hFile; public IntPtr pgKnownSubject; }

    /// <summary>Test seam only — a directly constructible IAuthenticodeVerifier, never selected by the product.</summary>
    public sealed class Scripted(AuthenticodeOutcome outcome) : IAuthenticodeVerifier
    {
        /// <summary>
        /// Returns the fixed outcome for any path without touching the file.
        /// </summary>
        public AuthenticodeOutcome Verify(string path) => outcome;
    }
}
