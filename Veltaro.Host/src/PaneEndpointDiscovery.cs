using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Veltaro.Host;

/// <summary>
/// The pane endpoint's discovery file: the loopback port and Bearer token a pane viewer reads,
/// written for the current user only. The twin of AdapterApiDiscovery.
/// </summary>
public static class PaneEndpointDiscovery
{
    public const string FileName = "pane-endpoint.json";

    /// <summary>Beside the hook endpoint, in the given or the configured state directory.</summary>
    public static string StandardPath(IReadOnlyDictionary<string, string>? environment, string? stateDirectory) =>
        Path.Combine(stateDirectory ?? HookProtocol.StateDirectoryFor(environment ?? HookProtocol.ProcessEnvironment()), FileName);

    public static string MakeToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();

    /// <summary>Constant-time, so the comparison does not tell how much of a guess was right.</summary>
    public static bool TokenMatches(string presented, string current) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(presented), Encoding.UTF8.GetBytes(current));

    /// <summary>
    /// Writes a user-only temp file and moves it over the discovery file in one step, so readers
    /// see the old or the new contents. A directory or reparse point at the path fails.
    /// </summary>
    public static void Write(string path, int port, string token)
    {
        string directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        PrivatePipe.ProtectDirectory(directory);
        if ((File.Exists(path) || Directory.Exists(path))
            && (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
            throw new IOException(path + " exists and is not a regular file");
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            pid = Environment.ProcessId, port, token, url = "http://127.0.0.1:" + port,
        }));
        string temp = Path.Combine(directory, ".pane-endpoint." + Environment.ProcessId + "."
            + RandomNumberGenerator.GetInt32(int.MaxValue) + ".tmp");
        try
        {
            // The private directory keeps the token from other users on Windows; elsewhere the
            // file itself is created with mode 600.
            var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
            if (!OperatingSystem.IsWindows()) options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(bytes);
                stream.Flush(true);
            }
            File.Move(temp, path, true);
        }
        catch
        {
            try { File.Delete(temp); } catch (Exception) { }
            throw;
        }
    }

    /// <summary>Removes the file only while it still holds this incarnation's token.</summary>
    public static void Remove(string path, string token)
    {
        try
        {
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) return;
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            if (document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("token", out var recorded)
                && recorded.ValueKind == JsonValueKind.String && recorded.GetString() == token)
                File.Delete(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            // A newer host's file, or an unreadable one, is left alone.
        }
    }
}
