using System.Collections.Generic;
using Veltaro.PhonePad;

namespace Veltaro.Render;

/// <summary>The pad's state as handed to the surfaces: the model, the surfaces to feed, the theme,
/// the current page and the page count, the map and the focus.</summary>
public sealed record PadStateOutput(
    Dictionary<string, object?> Model,
    string[] Surfaces,
    string Theme,
    int Page,
    int PageCount,
    string? Map,
    PadFocus? Focus);
