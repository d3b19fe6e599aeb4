using System.Text.Json;
using System.Text.Json.Nodes;
namespace Veltaro.Host;

public static class SettingsSyncAvailability
{
    /// <summary>
    /// A const like AccountAvailability.IsProvisioned; changing it means a rebuild.
    /// </summary>
    public const bool IsProvisioned = true;
}

/// <summary>Why a sync operation failed.</summary>
public enum SyncError { Removed, InvalidCode, InvalidResponse, Http, Conflict, Storage, TooLarge }

/// <summary>The statuses a row can show.</summary>
public enum SyncStatus { Off, Waiting, Ready, ReadOnly, Removed }
