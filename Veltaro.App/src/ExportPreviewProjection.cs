using System.Collections.Generic;

namespace Veltaro.App;

/// <summary>
/// The export-control preview: purpose / recipient / field classes / retention
/// / participation state, plus the preview hash.
/// </summary>
public sealed record ExportPreviewProjection(
    string? Purpose = null,
    string? Recipient = null,
    string? Retention = null,
    bool? Participating = null,
    IReadOnlyList<(string Class, string Description)>? Fields = null,
    string? PreviewHash = null);
