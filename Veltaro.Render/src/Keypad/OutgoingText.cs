/*
 * Immutable snapshot of a key's name, phase text, alpha, palette, glyph and remote and pinned
 * flags, as held in a session job's Outgoing list.
 */
namespace Veltaro.Render.Keypad;

public sealed record OutgoingText(
    string Name, PhaseText Cur,
    float Alpha, PaletteSet Pal, KeyGlyphMark Glyph, bool IsRemote, bool IsPinned);
