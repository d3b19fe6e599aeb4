using Veltaro.Sessions;

namespace Veltaro.Device;

/// <summary>
/// Turns successive snapshots of what is held into edge events: releases first, then presses.
/// A snapshot equal to the last one yields nothing, so a page button repeated in several reports
/// is reported once per change.
/// </summary>
public sealed class PressTracker
{
    private HashSet<int> keys = new();
    private HashSet<PageButton> buttons = new();

    public IEnumerable<KeypadInputEvent> Update(IReadOnlySet<int> held) =>
        Edges(ref keys, held, k => new KeypadInputEvent.KeyDown(k), k => new KeypadInputEvent.KeyUp(k));

    public IEnumerable<KeypadInputEvent> Update(IReadOnlySet<PageButton> held) =>
        Edges(ref buttons, held, b => new KeypadInputEvent.PageDown(b), b => new KeypadInputEvent.PageUp(b));

    private static List<KeypadInputEvent> Edges<T>(ref HashSet<T> last, IReadOnlySet<T> now,
        Func<T, KeypadInputEvent> down, Func<T, KeypadInputEvent> up)
    {
        var before = last;
        var events = before.Where(x => !now.Contains(x)).Order().Select(up)
            .Concat(now.Where(x => !before.Contains(x)).Order().Select(down)).ToList();
        last = new HashSet<T>(now);
        return events;
    }
}
