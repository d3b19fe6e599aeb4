/*
 * Defines five loop modes with fixed integer values, zero meaning off.
 */
namespace Veltaro.Render.Keypad;

public enum LoopMode
{
    Off = 0,
    Drive = 1,
    PlanOnly = 2,
    PreviewOnly = 3,
    PhoneOnly = 4
}
