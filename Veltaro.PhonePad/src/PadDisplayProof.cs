namespace Veltaro.PhonePad;

/// <summary>
/// Host-generated display proof: the epoch the host coordination cache carried, with the
/// display map bound at <c>ReceivedAt</c>.
/// </summary>
public sealed record PadDisplayProof(uint Epoch, string Map, double ReceivedAt);
