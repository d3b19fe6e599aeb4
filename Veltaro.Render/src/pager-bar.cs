/*
 * Declares pager bar enums with explicit values, and a drawing interface for circles and
 * point-array paths in packed colour with alpha.
 */
namespace Veltaro.Render;

public enum PagerPhoneState
{
    Disabled = 0,
    Disconnected = 1,
    Connected = 2
}

public enum PagerCheckSetupTone
{
    Ok = 0,
    Warning = 1,
    Problem = 2
}

public enum PagerStatusSegment
{
    Keypad = 0,
    Phone = 1,
    CheckSetup = 2
}

public enum PagerBarLayers
{
    All = 0,
    Chrome = 1,
    Orbs = 2
}

public enum StatusWording
{
    Keypad = 0,
    Phone = 1,
    /// <summary>The hub card's short words ("Waiting").</summary>
    Hub = 2
}

public enum TileLook
{
    Phone = 0,
    Keypad = 1
}

public enum Upscale
{
    Lanczos3 = 0,
    Bilinear = 1
}

public interface IHubControlCanvas
{
    void Circle(uint rgb, float alpha, float radius, float stroke = 0f);
    /// <summary>
    /// Stroke is required here, unlike Circle where it defaults to 0.
    /// </summary>
    void Path(uint rgb, float alpha, float[] points, bool closed, float stroke);
}
