using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace Veltaro.Host;

/// <summary>How one telemetry send ended.</summary>
public enum TelemetryOutcome { Accepted, Rejected, Retry, Stop }
