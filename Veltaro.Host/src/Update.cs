using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
namespace Veltaro.Host;

/// <summary>Which channel's files sit at the manifest endpoint.</summary>
public enum UpdateChannelKind { Standard, Enterprise }

/// <summary>Where update preferences are kept.</summary>
public interface IUpdateSettings
{
    /// <summary>
    /// GetString may return null, so a key that was never set needs its own default.
    /// </summary>
    string? GetString(string key);
    void SetString(string key, string value);
}

/// <summary>Why a check did not return a trusted result.</summary>
public enum UpdateCheckReason { Invalid, AuthorizationExpired, ReplayedStatus, ConflictingStatus, Network }

/// <summary>The last-result line and whether an install control is available.</summary>
public interface IUpdateInstallTarget
{
    UpdateState State { get; }
    /// <summary>
    /// Read CanInstall before calling InstallAsync, which reports its own result as a bool.
    /// </summary>
    bool CanInstall { get; }
    /// <summary>
    /// quit is optional and may be null.
    /// </summary>
    Task<bool> InstallAsync(Action? quit = null);
    /// <summary>
    /// userInitiated defaults to false, so background checks can leave it out.
    /// </summary>
    Task CheckAsync(bool userInitiated = false);
    void OpenDownloadPage();
}

/// <summary>How an install attempt ended.</summary>
public enum UpdateInstallOutcomeKind { Succeeded, RestartRequired, Cancelled, AnotherInstallRunning, Failed, NotStarted }

/// <summary>What an install is doing now.</summary>
public enum UpdateProgressPhase { Downloading, Verifying, Installing, Restarting }

/// <summary>The renderer-relevant state.</summary>
public enum UpdateStateKind { Idle, Checking, Downloading, Ready, UpToDate, NoWindows, Installing, Failed }

/// <summary>How the signature check of a file ended.</summary>
public enum AuthenticodeOutcome { Trusted, WrongPublisher, NotSigned, InvalidSignature }

public interface IAuthenticodeVerifier
{
    /// <summary>
    /// Only Trusted names a passing file; the other three outcomes separate wrong publisher,
    /// unsigned and broken signatures.
    /// </summary>
    AuthenticodeOutcome Verify(string path);
}
