/*
 * Text, hairline and empty-pip colour constants, stored as packed integers.
 */
namespace Veltaro.Render.Keypad;

public static class Ink
{
    public const uint Text = 0xF2E8DC;
    public const uint TextDim = 0xA39482;
    public const uint TextFaint = 0x6B5F52;
    public const uint Hair = 0x231D18;
    public const uint PipEmpty = 0x2A2420;
}
