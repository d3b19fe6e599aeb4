/*
 * Pairs a session job with a focus tile's text and an index.
 */
namespace Veltaro.Render.Keypad;

public sealed record FocusJob(SessionJob Session, FocusTileText Tile, int Index);
