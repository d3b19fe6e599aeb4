/*
 * Keeps byte blobs in files protected by Windows DPAPI for the current user, behind a header of
 * magic bytes, a version and the blob length. DpapiProtectedFile does the framing, the protect and
 * unprotect calls, and a write-then-rename save. It also mixes in entropy built from a purpose
 * string. Each store class wraps one such file, while the relay key store builds one per account.
 * The confirmed-phones store adds a pending sibling file that can be saved, committed by rename or
 * discarded, and it can move an unreadable file aside.
 */
using System.Security.Cryptography;
using System.Text;
using Veltaro.PhonePad;
using Veltaro.PhonePad.Relay;

namespace Veltaro.PhonePad.Windows;

public sealed class DpapiProtectedFile
{
    /// <summary>
    /// The file layout is 4 magic bytes, a 2-byte version, a 4-byte blob length, then the DPAPI
    /// blob. Both integers use BitConverter's machine byte order, so a 200-byte blob gives a
    /// 210-byte file.
    /// </summary>
    private static readonly byte[] Magic = [(byte)'O', (byte)'P', (byte)'P', (byte)'D'];
    private const ushort Version = 1;
    private readonly string path;
    private readonly string purpose;
    private readonly byte[] entropy;
    private readonly Protector protect;
    private readonly Protector unprotect;

    public DpapiProtectedFile(string directory, string fileName, string purpose)
        : this(
            directory,
            fileName,
            purpose,
            static (contents, salt) => ProtectedData.Protect(contents, salt, DataProtectionScope.CurrentUser),
            static (protectedBlob, salt) => ProtectedData.Unprotect(protectedBlob, salt, DataProtectionScope.CurrentUser))
    {
    }

    /// <summary>
    /// The protect and unprotect functions are injected here. The public constructor passes
    /// CurrentUser DPAPI calls.
    /// </summary>
    internal DpapiProtectedFile(string directory, string fileName, string purpose, Protector protect, Protector unprotect)
    {
        path = Path.Combine(directory, fileName);
        this.purpose = purpose;
        // The entropy ties each blob to its purpose. DPAPI will not unprotect a blob with
        // different entropy, and Load reports that as "protected file blob".
        entropy = Encoding.UTF8.GetBytes("Veltaro.PhonePad/" + purpose);
        this.protect = protect;
        this.unprotect = unprotect;
    }

    /// <summary>
    /// A sibling shares directory, purpose and protectors, so it has the same entropy, and its file
    /// can be renamed over this one and still load.
    /// </summary>
    internal DpapiProtectedFile Sibling(string fileName) => new(
        Path.GetDirectoryName(path)!,
        fileName,
        purpose,
        protect,
        unprotect);

    public string FilePath => path;

    /// <summary>
    /// Returns null only when the file or its directory is missing. Other read errors, bad framing,
    /// or a blob that fails to unprotect all raise PadException.
    /// </summary>
    public byte[]? Load()
    {
        byte[] data;
        try { data = File.ReadAllBytes(path); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new PadException(PadFailureKind.Network, "protected file read");
        }

        try
        {
            // 10 is the header size, so anything shorter cannot hold a header.
            if (data.Length < 10 || !data.AsSpan(0, 4).SequenceEqual(Magic) || BitConverter.ToUInt16(data, 4) != Version)
                throw new PadException(PadFailureKind.Network, "protected file header");

            var length = BitConverter.ToInt32(data, 6);
            // The stored length must equal exactly the bytes after the header. Trailing or missing
            // bytes are rejected.
            if (length < 0 || 10 + length != data.Length) throw new PadException(PadFailureKind.Network, "protected file length");
            return unprotect(data.AsSpan(10, length).ToArray(), entropy);
        }
        catch (CryptographicException)
        {
            throw new PadException(PadFailureKind.Network, "protected file blob");
        }
    }

    public void Save(byte[] contents)
    {
        try
        {
            // The directory is created first so a first save into a new location succeeds.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var protectedBlob = protect(contents, entropy);
            var output = new byte[10 + protectedBlob.Length];
            Magic.CopyTo(output, 0);
            BitConverter.GetBytes(Version).CopyTo(output, 4);
            BitConverter.GetBytes(protectedBlob.Length).CopyTo(output, 6);
            protectedBlob.CopyTo(output, 10);
            // The whole file goes to a .tmp neighbour first and is then renamed over the target. A
            // failed write therefore leaves the previous file in place.
            var temp = path + ".tmp";
            File.WriteAllBytes(temp, output);
            File.Move(temp, path, true);
        }
        catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            throw new PadException(PadFailureKind.Network, "protected file write");
        }
    }

    /// <summary>
    /// Probes DPAPI by protecting and unprotecting one byte. Only a CryptographicException counts
    /// as unavailable; any other exception propagates.
    /// </summary>
    public static bool CurrentUserDpapiAvailable()
    {
        var sample = new byte[] { 1 };
        var salt = new byte[] { 2 };
        try
        {
            var protectedBlob = ProtectedData.Protect(sample, salt, DataProtectionScope.CurrentUser);
            ProtectedData.Unprotect(protectedBlob, salt, DataProtectionScope.CurrentUser);
            return true;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Shared signature for protect and unprotect: the input bytes plus entropy in, the transformed
    /// bytes out.
    /// </summary>
    public delegate byte[] Protector(byte[] contents, byte[] entropy);
}

public sealed class DpapiPadIdentityStore : IPadIdentityStore
{
    private readonly DpapiProtectedFile file;
    /// <summary>
    /// A null directory falls back to PhonePadPaths.PhonePadDirectory. The "identity" purpose fixes
    /// the entropy, so the file only loads under the same purpose.
    /// </summary>
    public DpapiPadIdentityStore(string? directory = null, string fileName = "identity.bin")
        => this.file = new DpapiProtectedFile(directory ?? PhonePadPaths.PhonePadDirectory, fileName, "identity");
    internal DpapiPadIdentityStore(DpapiProtectedFile file) => this.file = file;
    public byte[]? Load() => file.Load();
    public void Save(byte[] blob) => file.Save(blob);
}

public sealed class DpapiPadTrustStorage : IPadTrustStorage
{
    private readonly DpapiProtectedFile file;
    /// <summary>
    /// Uses the same layout as the identity store, with "trust" as purpose and therefore different
    /// entropy.
    /// </summary>
    public DpapiPadTrustStorage(string? directory = null, string fileName = "trust.bin")
        => this.file = new DpapiProtectedFile(directory ?? PhonePadPaths.PhonePadDirectory, fileName, "trust");
    internal DpapiPadTrustStorage(DpapiProtectedFile file) => this.file = file;
    public byte[]? Load() => file.Load();
    public void Save(byte[] json) => file.Save(json);
}

public sealed class DpapiPadPhonesStorage : IPadPhonesStorage
{
    private readonly DpapiProtectedFile file;
    public DpapiPadPhonesStorage(string? directory = null, string fileName = "phones.bin")
        => this.file = new DpapiProtectedFile(directory ?? PhonePadPaths.PhonePadDirectory, fileName, "phones");
    internal DpapiPadPhonesStorage(DpapiProtectedFile file) => this.file = file;
    public byte[]? Load() => file.Load();
    public void Save(byte[] json) => file.Save(json);
    /// <summary>
    /// A missing file or directory counts as already deleted.
    /// </summary>
    public void Delete()
    {
        try { File.Delete(file.FilePath); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
}

/// <summary>
/// Adds a pending file next to the confirmed one, so new data can be written in full before it
/// replaces the current file.
/// </summary>
public sealed class DpapiPadConfirmedPhonesStorage : IPadPhonesStorage
{
    private readonly DpapiProtectedFile file;
    private readonly DpapiProtectedFile pendingFile;
    private readonly Func<DateTimeOffset> utcNow;

    public DpapiPadConfirmedPhonesStorage(string? directory = null, string fileName = "confirmed-phones.bin")
        : this(new DpapiProtectedFile(directory ?? PhonePadPaths.PhonePadDirectory, fileName, "confirmed-phones"))
    {
    }

    internal DpapiPadConfirmedPhonesStorage(DpapiProtectedFile file, Func<DateTimeOffset>? utcNow = null)
    {
        this.file = file;
        // The pending name inserts ".pending" before the extension, so "confirmed-phones.bin"
        // becomes "confirmed-phones.pending.bin".
        var pendingName = Path.GetFileNameWithoutExtension(file.FilePath) + ".pending" + Path.GetExtension(file.FilePath);
        pendingFile = file.Sibling(pendingName);
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public byte[]? Load() => file.Load();

    public void Save(byte[] json) => file.Save(json);

    public void Delete()
    {
        try { File.Delete(file.FilePath); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    public void SavePending(byte[] json) => pendingFile.Save(json);

    /// <summary>
    /// Only checks that the file exists; it does not check that the file decrypts.
    /// </summary>
    public bool PendingExists() => File.Exists(pendingFile.FilePath);

    /// <summary>
    /// Replaces the confirmed file with the pending one by rename, which consumes the pending file.
    /// IO or access errors return false instead of throwing.
    /// </summary>
    public bool CommitPending()
    {
        try
        {
            File.Move(pendingFile.FilePath, file.FilePath, true);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return false;
        }
    }

    public void DiscardPending()
    {
        try { File.Delete(pendingFile.FilePath); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }

    /// <summary>
    /// Moves the confirmed file aside under a timestamped name so a fresh file can take its place.
    /// It returns true when there is no file to move.
    /// </summary>
    public bool KeepUnreadable()
    {
        var path = file.FilePath;
        if (!File.Exists(path)) return true;
        var directory = Path.GetDirectoryName(path)!;
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // The stamp is UTC in invariant culture, giving names like
        // confirmed-phones.unreadable-<yyyyMMdd-HHmmss>.bin. Later attempts append -2, -3 and so
        // on up to -1000.
        var stamp = utcNow().ToUniversalTime().ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        for (var attempt = 1; attempt <= 1_000; attempt++)
        {
            var suffix = attempt == 1 ? "" : $"-{attempt}";
            var destination = Path.Combine(directory, $"{stem}.unreadable-{stamp}{suffix}{extension}");
            if (File.Exists(destination)) continue;
            try
            {
                File.Move(path, destination, false);
                return true;
            }
            catch (IOException) when (File.Exists(destination)) { continue; }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or System.Security.SecurityException)
            {
                // Any other failure stops the loop and leaves the file where it was.
                return false;
            }
        }
        // Reached only when all 1000 names are taken.
        return false;
    }
}

/// <summary>
/// Keeps one protected file per account in a relay-keys directory. Without injected protectors, it
/// uses CurrentUser DPAPI.
/// </summary>
public sealed class DpapiRelayKeyStorage : IRelayKeyStorage
{
    private readonly string directory;
    private readonly DpapiProtectedFile.Protector? protect;
    private readonly DpapiProtectedFile.Protector? unprotect;

    public DpapiRelayKeyStorage(string? directory = null)
        => this.directory = directory ?? Path.Combine(PhonePadPaths.PhonePadDirectory, "relay-keys");

    internal DpapiRelayKeyStorage(string directory, DpapiProtectedFile.Protector protect, DpapiProtectedFile.Protector unprotect)
    {
        this.directory = directory;
        this.protect = protect;
        this.unprotect = unprotect;
    }

    private DpapiProtectedFile FileFor(string account)
    {
        // Base64url turns any account string into file-name-safe characters.
        var accountKey = RelayCoding.Base64UrlEncode(Encoding.UTF8.GetBytes(account));
        var fileName = $"relay-key-{accountKey}.bin";
        // The account is part of the purpose, so each account's file has its own entropy and will
        // not unprotect under another account's name.
        return protect is null || unprotect is null
            ? new DpapiProtectedFile(directory, fileName, "relay-keys:" + account)
            : new DpapiProtectedFile(directory, fileName, "relay-keys:" + account, protect, unprotect);
    }

    public byte[]? Load(string account)
    {
        try
        {
            return FileFor(account).Load();
        }
        catch (PadException)
        {
            throw;
        }
    }

    public void Save(string account, byte[] data)
        => FileFor(account).Save(data);

    public void Delete(string account)
    {
        // A missing key file or directory counts as already deleted.
        try { File.Delete(FileFor(account).FilePath); }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
    }
}
