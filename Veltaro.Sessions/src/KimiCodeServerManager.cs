/*
 * Locates local Kimi server state under a home directory: ReadToken returns the trimmed token
 * file, and DiscoverInstances reads instance JSON files and keeps those that describe a live
 * loopback server run by the current user. Both go through ReadBounded, which vets a path with
 * SafeFile, reads it through an open handle under a size cap, then re-checks the path, returning
 * null on any mismatch or file failure. Ownership, privacy and same-user checks use Windows ACLs
 * and process tokens, and pass unconditionally on other platforms. The injected clock is read only
 * for the heartbeat freshness test.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using System.Net.Sockets;
using System.Text;
using System.Net.WebSockets;
using System.IO.Pipes;
using SkiaSharp;

namespace Veltaro.Sessions;

/// <summary>Reads the optional local server token from files owned by and private to the current user.</summary>
public sealed class KimiCodeServerManager
{
    private readonly Func<DateTimeOffset> now;

    /// <summary>
    /// Home is made absolute and loses any trailing separator, so the derived paths below are built
    /// from one normalized root; a null clock falls back to UTC now.
    /// </summary>
    public KimiCodeServerManager(string home, Func<DateTimeOffset>? now = null)
    {
        Home = Path.TrimEndingDirectorySeparator(Path.GetFullPath(home));
        this.now = now ?? (() => DateTimeOffset.UtcNow);
    }

    public string Home { get; }

    public string InstancesDirectory => Path.Combine(Home, "server", "instances");

    public string TokenPath => Path.Combine(Home, "server.token");

    public string? ReadToken()
    {
        // The token file must also pass the privacy check, and anything over 4096 bytes is treated
        // as absent rather than truncated.
        var bytes = ReadBounded(TokenPath, 4096, privateFile: true);
        if (bytes is null)
        {
            return null;
        }

        var token = Encoding.UTF8.GetString(bytes).Trim();

        // Surrounding whitespace such as a trailing newline is dropped, and a file holding only
        // whitespace yields null just like a missing one.
        return token.Length == 0 ? null : token;
    }

    /// <summary>
    /// Returns the whole file or null, never a partial read. The path is checked before opening,
    /// the open handle is checked again, and the path is stat'ed once more after reading, so a file
    /// swapped, grown or re-permissioned in between is rejected.
    /// </summary>
    private byte[]? ReadBounded(string path, long cap, bool privateFile = false)
    {
        try
        {
            if (!SafeFile(path, privateFile))
            {
                return null;
            }

            byte[] content;
            // ReadWrite and Delete sharing lets a server keep writing or replacing the file while
            // it is read here.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 4096, FileOptions.SequentialScan))
            {
                // Ownership and privacy are checked on the handle as well, so they describe the
                // file actually opened and not only whatever the path named earlier.
                if (stream.Length <= 0 || stream.Length > cap || !Owned(stream) || (privateFile && !Private(stream)))
                {
                    return null;
                }

                // One byte past the cap is allocated so growth after the Length check shows up.
                // With cap 4096 the buffer holds 4097 bytes, and reading all 4097 makes offset
                // exceed the cap, which returns null.
                var data = new byte[cap + 1];
                var offset = 0;
                while (offset < data.Length)
                {
                    var count = stream.Read(data, offset, data.Length - offset);
                    if (count == 0)
                    {
                        break;
                    }

                    offset += count;
                }

                if (offset > cap)
                {
                    return null;
                }

                content = data[..offset];
            }

            // If the length after reading differs from the bytes read, or the path now names a
            // directory, a reparse point or a file failing the owner or privacy test, the content
            // is discarded.
            var after = new FileInfo(path);
            return !after.Exists || after.Length != content.Length || (after.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 || !Owned(after) || (privateFile && !Private(after))
                ? null
                : content;
        }
        catch (Exception error) when (FileFailure(error))
        {
            return null;
        }
    }

    /// <summary>
    /// The live local servers: one instance file each under <see cref="InstancesDirectory"/>,
    /// kept only when it names a loopback port, a process of the current user that is still the
    /// one that started at started_at (a reused pid is not), and a heartbeat at most 30 seconds
    /// old. Times are Unix seconds.
    /// </summary>
    public IReadOnlyList<KimiServerInstance> DiscoverInstances()
    {
        // Candidates collect here. At the end, entries sharing an Owner keep only the one with the
        // latest heartbeat, and the result is ordered by StartedAt, then Pid.
        var found = new List<KimiServerInstance>();
        // Home, its server folder and the instances folder must each be a real directory, not a
        // reparse point, and owned by the current user. Otherwise no instances are reported.
        if (!SafeDirectory(Home) || !SafeDirectory(Path.Combine(Home, "server")) || !SafeDirectory(InstancesDirectory))
        {
            return found;
        }

        string[] files;
        try
        {
            // Only files directly inside the instances folder are listed; subfolders are not
            // searched.
            files = Directory.GetFiles(InstancesDirectory);
        }
        catch (Exception error) when (FileFailure(error))
        {
            return found;
        }

        // Milliseconds divided by 1000.0 keep fractional seconds, so the comparison with
        // heartbeat_at is not cut to whole seconds.
        var nowSeconds = now().ToUnixTimeMilliseconds() / 1000.0;
        // A bounded number of files is read so a flooded directory cannot stall discovery.
        foreach (var file in files.Order(StringComparer.Ordinal).Take(64))
        {
            // Instance files are capped at 64 KiB and, unlike the token, need not pass the privacy
            // check.
            if (ReadBounded(file, 64 * 1024, privateFile: false) is not { } bytes)
            {
                continue;
            }

            try
            {
                using var document = JsonDocument.Parse(bytes);
                var root = document.RootElement;
                // The JSON field checks run first, so the process lookups run only for well-formed
                // files. pid and port must be whole numbers in range. The heartbeat gap is
                // absolute, so a heartbeat more than 30 seconds in the future also fails. The
                // process start time may differ from started_at by at most 5 seconds: with
                // started_at 1000.0, a process that started at 1004.2 passes and one at 1006
                // fails.
                if (root.ValueKind != JsonValueKind.Object ||
                    !Number(root, "pid", out var pid) || pid <= 0 || pid > int.MaxValue || pid != Math.Floor(pid) ||
                    !Number(root, "port", out var port) || port is < 1 or > 65535 || port != Math.Floor(port) ||
                    !Number(root, "started_at", out var startedAt) ||
                    !Number(root, "heartbeat_at", out var heartbeatAt) ||
                    Text(root, "host") is not ("127.0.0.1" or "::1" or "localhost") ||
                    Math.Abs(nowSeconds - heartbeatAt) > 30 ||
                    !SameUser((int)pid) ||
                    ProcessStartTime((int)pid) is not { } started ||
                    Math.Abs(started.ToUnixTimeMilliseconds() / 1000.0 - startedAt) > 5)
                {
                    continue;
                }

                // host is known to be non-null here. server_id and host_version may be null when
                // missing or not strings.
                found.Add(new KimiServerInstance(Text(root, "server_id"), (int)pid, Text(root, "host")!, (int)port,
                    startedAt, heartbeatAt, Text(root, "host_version")));
            }
            catch (JsonException)
            {
            }
        }

        // Several files for one server (a restart that left its old file) collapse to one owner.
        return found.GroupBy(i => i.Owner, StringComparer.Ordinal).Select(g => g.MaxBy(i => i.HeartbeatAt)!)
            .OrderBy(i => i.StartedAt).ThenBy(i => i.Pid).ToList();
    }

    /// <summary>
    /// The attribute mask must equal exactly Directory, which rules out both plain files and
    /// directory reparse points such as symlinks or junctions.
    /// </summary>
    private static bool SafeDirectory(string path)
    {
        try
        {
            var info = new DirectoryInfo(path);

            return info.Exists &&
                (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) == FileAttributes.Directory &&
                Owned(info);
        }
        catch (Exception error) when (FileFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Besides checking the file itself, every ancestor up to the root is checked only for the
    /// reparse-point flag, so a linked folder anywhere in the path rejects the file. Ancestor
    /// ownership is not checked here.
    /// </summary>
    private static bool SafeFile(string path, bool privateFile)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists ||
                (info.Attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0 ||
                !Owned(info) ||
                (privateFile && !Private(info)))
            {
                return false;
            }

            for (var ancestor = info.Directory; ancestor is not null; ancestor = ancestor.Parent)
            {
                if ((ancestor.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    return false;
                }
            }

            return true;
        }
        catch (Exception error) when (FileFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Accepts the owner when it is either the current user's SID or the owner SID recorded in the
    /// current token.
    /// </summary>
    private static bool Owned(FileSystemInfo info)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var ownerReference = (info as DirectoryInfo)?.GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier)) ??
                ((FileInfo)info).GetAccessControl(AccessControlSections.Owner).GetOwner(typeof(SecurityIdentifier));

            return ownerReference is not null &&
                (ownerReference == identity.User || ownerReference == identity.Owner);
        }
        catch (Exception error) when (FileFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Same owner test as the FileSystemInfo overload, but read from the open handle so it applies
    /// to the file actually being read.
    /// </summary>
    private static bool Owned(FileStream stream)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var ownerReference = stream.GetAccessControl().GetOwner(typeof(SecurityIdentifier));

            return ownerReference is not null &&
                (ownerReference == identity.User || ownerReference == identity.Owner);
        }
        catch (Exception error) when (FileFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Loads the ACL from the directory or file and applies the shared rule check below.
    /// </summary>
    private static bool Private(FileSystemInfo info)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            CommonObjectSecurity security = info is DirectoryInfo directory
                ? directory.GetAccessControl()
                : ((FileInfo)info).GetAccessControl();

            return Private(security);
        }
        catch (Exception error) when (FileFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// Applies the shared rule check to the ACL of the open handle.
    /// </summary>
    private static bool Private(FileStream stream)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        try
        {
            return Private(stream.GetAccessControl());
        }
        catch (Exception error) when (FileFailure(error))
        {
            return false;
        }
    }

    /// <summary>
    /// A file counts as private unless an Allow rule, explicit or inherited, grants any of the
    /// listed rights to one of these broad groups. Read access for these groups is allowed, and
    /// Deny rules are ignored. For example, Builtin Users with Modify includes CreateFiles and
    /// fails, while ReadAndExecute passes.
    /// </summary>
    private static bool Private(CommonObjectSecurity security)
    {
        var unsafeSids = new HashSet<SecurityIdentifier>
        {
            new(WellKnownSidType.WorldSid, null),
            new(WellKnownSidType.BuiltinUsersSid, null),
            new(WellKnownSidType.AuthenticatedUserSid, null),
            new(WellKnownSidType.InteractiveSid, null),
            new(WellKnownSidType.AnonymousSid, null)
        };
        var writes = FileSystemRights.CreateFiles | FileSystemRights.AppendData |
                     FileSystemRights.Delete | FileSystemRights.ChangePermissions |
                     FileSystemRights.TakeOwnership;

        foreach (var rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>())
        {
            if (rule.AccessControlType == AccessControlType.Allow &&
                unsafeSids.Contains((SecurityIdentifier)rule.IdentityReference) &&
                (rule.FileSystemRights & writes) != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the start time in UTC, or null when the process cannot be found, has exited, cannot
    /// be queried, or the platform does not support the call.
    /// </summary>
    public static DateTimeOffset? ProcessStartTime(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return new DateTimeOffset(process.StartTime.ToUniversalTime(), TimeSpan.Zero);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint access, bool inherit, int pid);

    [System.Runtime.InteropServices.DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, uint access, out nint token);

    [System.Runtime.InteropServices.DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint handle);

    /// <summary>
    /// Opens the process and its token with narrow access masks, then compares the token's user SID
    /// with the current user's. Any failure to open either handle counts as a different user.
    /// </summary>
    private static bool SameUser(int pid)
    {
        if (!OperatingSystem.IsWindows())
        {
            return true;
        }

        var process = nint.Zero;
        var token = nint.Zero;
        try
        {
            process = OpenProcess(0x1000, false, pid);
            if (process == nint.Zero || !OpenProcessToken(process, 0x0008, out token))
            {
                return false;
            }

            using var processIdentity = new WindowsIdentity(token);
            return processIdentity.User is not null && processIdentity.User == WindowsIdentity.GetCurrent().User;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
        finally
        {
            // The token handle is closed before the process handle, and each is closed only if it
            // was opened.
            if (token != nint.Zero)
            {
                CloseHandle(token);
            }

            if (process != nint.Zero)
            {
                CloseHandle(process);
            }
        }
    }

    /// <summary>
    /// Only JSON strings count; a number or other value under the name yields null, the same as a
    /// missing property.
    /// </summary>
    private static string? Text(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Accepts only JSON numbers that are finite doubles, so a quoted "123" fails and value is left
    /// at 0.
    /// </summary>
    private static bool Number(JsonElement element, string name, out double value)
    {
        value = 0;

        return element.TryGetProperty(name, out var property) &&
            property.ValueKind == JsonValueKind.Number &&
            property.TryGetDouble(out value) &&
            double.IsFinite(value);
    }

    /// <summary>
    /// Because SystemException is in the list, this filter matches nearly every runtime exception,
    /// and those callers return their failure value instead of throwing.
    /// </summary>
    private static bool FileFailure(Exception error) => error is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or System.Security.SecurityException or InvalidOperationException or SystemException;
}
