/*
 * Declares the outcomes of checking a signed beta status: why it was rejected, whether it was
 * accepted, and the server's state.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Veltaro.Host;

/// <summary>Why a signed beta status came back rejected.</summary>
public enum BetaStatusError { Malformed, BadSignature, UnsupportedVersion, WrongChannel, InvalidPublicKey, FutureIssuedAt, ReleasedAtAfterIssuedAt, MalformedVersion }

public enum BetaAcceptResult { Accepted, Unchanged, Rollback, Rejected }

public enum BetaServerState { Active, UpdateRequired }
