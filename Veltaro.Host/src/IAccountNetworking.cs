using System.Text.Json.Nodes;

namespace Veltaro.Host;

/// <summary>
/// The seam under the account client.
/// </summary>
public interface IAccountNetworking
{
    /// <summary>
    /// Sends a request to the main service.
    /// Returns the raw body and the HTTP status.
    /// </summary>
    Task<(byte[] Body, int Status)> Request(string path, string method, string? token, JsonObject? body = null);

    /// <summary>
    /// Sends a request to the secondary endpoint. Not supported unless implemented.
    /// </summary>
    Task<(byte[] Body, int Status)> AwayRequest(string path, string method, string? token, JsonObject? body)
        => throw AccountException.InvalidResponse();
}
