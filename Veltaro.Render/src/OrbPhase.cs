/*
 * Value-equal record holding a status, a tool kind and a double T0.
 */
namespace Veltaro.Render;

public sealed record OrbPhase(string Status, string ToolKind, double T0);
