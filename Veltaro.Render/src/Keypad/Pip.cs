/*
 * Immutable value record grouping a pip's state, seed and palette.
 */
namespace Veltaro.Render.Keypad;

/// <summary>
/// Generated equality and hashing use all three fields.
/// </summary>
public readonly record struct Pip(OrbState State, float Seed, PaletteSet Pal);
