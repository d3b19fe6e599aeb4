namespace Veltaro.Render.Keypad;

/// <summary>
/// One key's pre-rendered JPEG. <see cref="ContentHash"/> lets the host skip
/// decode + downsample when the visual content is unchanged.
///
/// <see cref="Rgbx"/> carries the same content at the export size as a raw
/// row-major RGBX buffer, so the host can skip its JPEG decode and its resize.
/// Left null (the default) the host stays on the JPEG path.
/// </summary>
public sealed record KeyImage(int Index, byte[] Jpeg, int ContentHash, byte[]? Rgbx = null);
