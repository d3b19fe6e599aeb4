using System.Text.Json.Nodes;

namespace Veltaro.Host.Licensing;

using Veltaro.PhonePad;


/// <summary>
/// The shape of one anonymous trial registration.
/// </summary>
public sealed record TrialPayload(int Version, string MachineID, string Generation, long Start, long IssuedAt);
