namespace Veltaro.PhonePad.Windows;

/// <summary>
/// A point-in-time PhonePad state snapshot — the data behind the tray menu, the window, and the
/// diagnostic bundle. Pure data so the tray's observable states are test-assertable.
/// </summary>
public sealed record PhonePadStatus(
    bool Running,
    int Connected,
    IReadOnlySet<string> ConnectedPhoneIDs,
    string? Fingerprint,                         // null until the listener has come up
    string? Error,                               // null while healthy
    IReadOnlySet<PadTileLayout> Layouts,         // tile layouts connected phones have advertised
    IReadOnlyDictionary<PadTileLayout, IReadOnlySet<int>>? ImageKeys, // the connected clients' image keys per layout
    // False only when no consumer wants imaged state from this host.
    bool StateWanted,
    // Per-phone payload codec, keyed by phone ID.
    IReadOnlyDictionary<string, PadRenderMode> RenderModes,
    // Phones whose relay readiness has been established.
    IReadOnlySet<string> RelayCapablePhoneIDs = null!
)
{
    /// <summary>A stopped, healthy-looking snapshot (each adapter's initial state).</summary>
    public static PhonePadStatus Stopped(string? error = null) => new(
        false, 0, new HashSet<string>(), null, error, new HashSet<PadTileLayout>(),
        null, false, new Dictionary<string, PadRenderMode>(), new HashSet<string>());

    /// <summary>
    /// The layouts imaged state is needed for: the connected clients' <see cref="ImageKeys"/>,
    /// else every advertised layout while state is wanted (nothing can be cached yet), else none.
    /// </summary>
    public IReadOnlyDictionary<PadTileLayout, IReadOnlySet<int>> ImageLayouts =>
        ImageKeys ?? (StateWanted
            ? Layouts.ToDictionary(layout => layout, _ => (IReadOnlySet<int>)new HashSet<int>(Enumerable.Range(0, 9)))
            : new Dictionary<PadTileLayout, IReadOnlySet<int>>());
}
