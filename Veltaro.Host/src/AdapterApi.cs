using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>Whether the controlled local API is currently reachable.</summary>
public abstract record AdapterApiStatus {
    /// <summary>The API is deliberately off.</summary>
    public sealed record Off : AdapterApiStatus;
    /// <summary>The API is enabled but waiting for its loopback listener.</summary>
    public sealed record WaitingForListener : AdapterApiStatus;
    /// <summary>The API is serving and published a controlled discovery file.</summary>
    public sealed record Serving(string DiscoveryFile) : AdapterApiStatus;
}

/// <summary>An adapter's controlled API discovery file could not be written safely.</summary>
public sealed class AdapterApiDiscoveryException : IOException {
    public AdapterApiDiscoveryException(string message)
        : base("The adapter API discovery file could not be written: " + message) { }
}

/// <summary>Forms and atomically writes the adapter API discovery file. VELTARO_API_FILE
/// or VELTARO_STATE_DIR override its location.</summary>
public static class AdapterApiDiscovery {
    public const string FileName = "adapter-api.json";

    /// <summary>Packaged-app probe: no error or ERROR_INSUFFICIENT_BUFFER means a package
    /// identity is present; APPMODEL_ERROR_NO_PACKAGE means standalone.</summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern int GetCurrentPackageFullName(ref int packageFullNameLength,
        StringBuilder packageFullName);

    public static string StandardPath(IReadOnlyDictionary<string, string> environment = null,
        string stateDirectory = null, bool? packagedStore = null) {
        // The explicit file path wins over every directory rule, including VELTARO_STATE_DIR.
        string explicitFile = environment is null ? Environment.GetEnvironmentVariable("VELTARO_API_FILE")
            : environment.GetValueOrDefault("VELTARO_API_FILE");
        if (!string.IsNullOrEmpty(explicitFile)) return explicitFile;
        // An explicit caller environment must also select its default private state
        // directory; otherwise tests and embedders could accidentally touch the live app.
        var env = environment ?? HookProtocol.ProcessEnvironment();
        stateDirectory ??= env.GetValueOrDefault("VELTARO_STATE_DIR");
        if (stateDirectory != null) return Path.Combine(stateDirectory, FileName);
        // Packaged apps use a fixed folder under the user profile; USERPROFILE from the given
        // environment is preferred so tests can redirect it.
        if (packagedStore ?? IsPackaged()) {
            string home = env.GetValueOrDefault("USERPROFILE");
            return Path.Combine(!string.IsNullOrEmpty(home) ? home
                : Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".veltaro", FileName);
        }
        return Path.Combine(HookProtocol.StateDirectoryFor(env), FileName);
    }

    /// <summary>Whether this process is running inside an MSIX package. Unexpected results
    /// throw rather than guess.</summary>
    private static bool IsPackaged() {
        int length = 0;
        // A zero length with no buffer only probes: a packaged process reports a buffer-too-small
        // result rather than writing a name.
        int result = GetCurrentPackageFullName(ref length, null);
        switch (result) {
        case 0: case 122 /* ERROR_INSUFFICIENT_BUFFER */: return true;
        case 15700 /* APPMODEL_ERROR_NO_PACKAGE */: return false;
        default:
            throw new Win32Exception(result);
        }
    }

    public static string Contents(int port, string token, int pid) =>
        AdapterJson.Write(new Dictionary<string, object?> {
            ["api"] = 1, ["basePath"] = "/a/v1", ["pid"] = pid, ["port"] = port,
            ["token"] = token, ["url"] = "http://127.0.0.1:" + port,
        });

    /// <summary>Creates a new user-only regular file and atomically replaces the discovery
    /// file. A directory or reparse point at the path, or a parent not owned by this user,
    /// fails. The file's DACL is set at creation, before any bytes exist.</summary>
    public static void Write(string path, int port, string token, int? pid = null) {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        // The parent is checked first so a directory owned by another user cannot receive the
        // token file.
        try { PrivatePipe.ProtectDirectory(directory); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidOperationException) {
            throw new AdapterApiDiscoveryException(directory + " is not a directory owned by this user ("
                + exception.Message + ")");
        }
        // Directory.Exists also covers a directory at the path, which the attribute test then
        // rejects before the replacing move.
        if (File.Exists(path) || Directory.Exists(path)) {
            var attributes = File.GetAttributes(path);
            if ((attributes & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                throw new AdapterApiDiscoveryException(path + " exists and is not a regular file");
        }
        byte[] bytes = Encoding.UTF8.GetBytes(Contents(port, token, pid ?? Environment.ProcessId));
        // Per-process random name in the same directory keeps the final move on one volume and
        // avoids clashing with another writer.
        string temp = Path.Combine(directory, ".adapter-api." + Environment.ProcessId + "."
            + System.Security.Cryptography.RandomNumberGenerator.GetInt32(int.MaxValue) + ".tmp");
        try {
            var security = new System.Security.AccessControl.FileSecurity();
            // Drops inherited rules so only the explicit current-user rule grants access to the
            // file holding the token.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new System.Security.AccessControl.FileSystemAccessRule(
                System.Security.Principal.WindowsIdentity.GetCurrent().User!,
                System.Security.AccessControl.FileSystemRights.FullControl,
                System.Security.AccessControl.AccessControlType.Allow));
            // CreateNew fails if the temp name already exists instead of writing into someone
            // else's file.
            using (var stream = new FileInfo(temp).Create(FileMode.CreateNew,
                System.Security.AccessControl.FileSystemRights.FullControl, FileShare.None, 4096,
                FileOptions.WriteThrough, security)) {
                // Flushed to disk before the move so readers never see the final name with partial
                // contents.
                stream.Write(bytes); stream.Flush(true);
            }
            // Replaces any existing file in one step; readers see either the old or the new
            // contents.
            File.Move(temp, path, true);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // Cleanup failure is ignored so the original error is the one reported.
            try { File.Delete(temp); } catch (Exception) { }
            throw new AdapterApiDiscoveryException("write " + path + ": " + exception.Message);
        }
    }

    /// <summary>Removes only this exact incarnation's discovery file.</summary>
    public static void Remove(string path, string token) {
        try {
            // A reparse point is never followed or deleted.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            // Deletes only when the recorded token matches, so a newer host that rewrote the file
            // keeps its discovery entry.
            if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement
                .TryGetProperty("token", out var recorded)
                && recorded.ValueKind == JsonValueKind.String && recorded.GetString() == token)
                File.Delete(path);
        } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException) {
            // Preserve a replacement incarnation or an unreadable file.
        }
    }
}
