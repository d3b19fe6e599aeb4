using Veltaro.Host;

namespace Veltaro.App;

/// <summary>One popover tile: the encoded image and the words under it.</summary>
/// <param name="Image">The tile image, or null when the host has no plan yet.</param>
/// <param name="Title">The session title, "Empty", or null for the hub.</param>
/// <param name="State">The state word, or null.</param>
/// <param name="Known">False when the key has no content in the current layout.</param>
public sealed record PadTile(byte[]? Image, string? Title, string? State, bool Known);

/// <summary>The popover's tiles and frames, read from the host service.</summary>
public sealed class HostTileSource : IPadTileSource
{
    private readonly HostService host;

    public HostTileSource(HostService host) => this.host = host;

    /// <summary>The host's Changed covers plan, page and session changes alike.</summary>
    public event Action Changed
    {
        add => host.Changed += value;
        remove => host.Changed -= value;
    }

    public event Action<PopoverFrame> Frame
    {
        add => host.PopoverFrameReady += value;
        remove => host.PopoverFrameReady -= value;
    }

    public int Page => host.Keypad.CurrentPage;

    public int PageCount => host.Keypad.PageCount;

    public PadTile Tile(int key, int widthPixels, int heightPixels)
    {
        var (image, title, state, known) = host.PopoverTile(key, widthPixels, heightPixels);
        return new PadTile(image, title, state, known);
    }

    /// <summary>An empty list means the popover is hidden; the host then stops its frames.</summary>
    public void SetVisible(IReadOnlyList<(int, int)> sizes, bool? ribbonComposition = null, bool mirror = false) =>
        host.SetPopoverVisible(sizes.Count > 0 ? sizes : null, ribbonComposition, mirror);
}
