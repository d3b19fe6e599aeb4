namespace Veltaro.App;

/// A contiguous run of frames of the simulation during which every role keeps one worker slot.
public sealed record SimSlotSegment(int FromFrame, int ToFrame, IReadOnlyDictionary<string, int> Slots)
{
    /// True for every frame the segment covers, inclusive on both ends.
    public bool Covers(int frame) => frame >= FromFrame && frame <= ToFrame;
}
