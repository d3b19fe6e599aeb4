/*
 * Whether a Kimi server is absent, running compatible, or running incompatible.
 */
namespace Veltaro.Sessions;

public enum KimiServerStatus
{
    NoServer,
    RunningCompatible,
    RunningIncompatible,
}
