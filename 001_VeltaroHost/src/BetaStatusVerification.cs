using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Veltaro.Host;

/// <summary>Why a signed beta status came back rejected.</summary>
public enum BetaStatusError { Malformed, BadSignature, UnsupportedVersion, WrongChannel, InvalidPublicKey, FutureIssuedAt, ReleasedAtAfterIssuedAt, MalformedVersion }

/// <summary>The status slots kept for the beta channel, storage-agnostic.</summary>
public interface IBetaStatusStore
{
    /// <summary>
    /// Read's return type is non-nullable, and Write returns nothing, so a failed write can only
    /// surface as an exception.
    /// </summary>
    string Read(string slot);
    void Write(string slot, string value);
}

public enum BetaAcceptResult { Accepted, Unchanged, Rollback, Rejected }

public enum BetaServerState { Active, UpdateRequired }
