/*
 * Checks raw OpenAPI and AsyncAPI documents for the HTTP routes and the WebSocket channel that
 * keypad answers need. Oversized input, malformed or too deeply nested JSON, or any missing route
 * gives an incompatible result. IsReachable keeps its default of true in every case.
 */
using System.Text.Json;

namespace Veltaro.Sessions;

/// <summary>Verifies the two public Kimi APIs Veltaro consumes from bounded copies of their documents.</summary>
public sealed record KimiFeatureDetectionResult(bool IsCompatible, bool IsReachable = true);

public static class KimiFeatureDetection
{
    /// <summary>
    /// Both arrays must be non-null. Only JsonException is turned into an incompatible result.
    /// </summary>
    public static KimiFeatureDetectionResult Verify(byte[] openAPIData, byte[] asyncAPIData)
    {
        try
        {
            // The 5,242,880-byte (5 MiB) limit is checked before either document is parsed.
            if (openAPIData.Length > 5_242_880 || asyncAPIData.Length > 5_242_880)
            {
                return new KimiFeatureDetectionResult(false);
            }

            // A document nested more than 64 levels deep makes Parse throw JsonException, which is
            // caught below.
            using var openAPI = JsonDocument.Parse(openAPIData, new JsonDocumentOptions { MaxDepth = 64 });
            using var asyncAPI = JsonDocument.Parse(asyncAPIData, new JsonDocumentOptions { MaxDepth = 64 });
            var root = openAPI.RootElement;
            if (!root.TryGetProperty("paths", out var paths) || paths.ValueKind != JsonValueKind.Object)
            {
                return new KimiFeatureDetectionResult(false);
            }

            // paths21 and methods are matched by index: the sessions list and the snapshot need
            // "get", and the interaction route needs "post". Only the presence of the method key
            // is checked, not its contents.
            var paths21 = new[]
            {
                "/api/v1/sessions",
                "/api/v1/sessions/{session_id}/snapshot",
                "/api/v1/sessions/{session_id}/interactions/{interaction_id}"
            };
            var methods = new[] { "get", "get", "post" };
            for (var index = 0; index < paths21.Length; index++)
            {
                if (!paths.TryGetProperty(paths21[index], out var path) ||
                    path.ValueKind != JsonValueKind.Object ||
                    !path.TryGetProperty(methods[index], out _))
                {
                    return new KimiFeatureDetectionResult(false);
                }
            }

            var hasWebSocket = false;
            // The WebSocket route is found either as a channel key or as the address of any
            // channel object.
            if (asyncAPI.RootElement.TryGetProperty("channels", out var channels) && channels.ValueKind == JsonValueKind.Object)
            {
                hasWebSocket = channels.TryGetProperty("/api/v1/ws", out _) ||
                    channels.EnumerateObject().Any(static property =>
                        property.Value.ValueKind == JsonValueKind.Object &&
                        property.Value.TryGetProperty("address", out var address) &&
                        address.GetString() == "/api/v1/ws");
            }

            // The servers section is searched only when channels gave no match, looking for a
            // server whose pathname is the WebSocket route.
            if (!hasWebSocket &&
                asyncAPI.RootElement.TryGetProperty("servers", out var servers) &&
                servers.ValueKind == JsonValueKind.Object)
            {
                hasWebSocket = servers.EnumerateObject().Any(static property =>
                    property.Value.ValueKind == JsonValueKind.Object &&
                    property.Value.TryGetProperty("pathname", out var pathname) &&
                    pathname.GetString() == "/api/v1/ws");
            }

            return new KimiFeatureDetectionResult(hasWebSocket);
        }
        catch (JsonException)
        {
            return new KimiFeatureDetectionResult(false);
        }
    }
}
