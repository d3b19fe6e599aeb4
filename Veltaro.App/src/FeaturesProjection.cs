using System;
using System.Collections.Generic;
using System.Linq;
using Veltaro.Host;

namespace Veltaro.App;

/// <summary>
/// One feature's status. Nullable members mean not reported.
/// </summary>
public sealed record FeatureStatusProjection(
    string? FeatureKey = null,
    bool? Toggle = null,
    bool? Effective = null,
    string? GrantSource = null,
    double? ValidUntil = null,
    string? Reason = null,
    string? Health = null,
    AcceptedWorkProjection? AcceptedWork = null)
{
    /// <summary>Alias of <see cref="FeatureKey"/>.</summary>
    public string? Feature { get { return FeatureKey; } }
}

/// <summary>The one-shot install notice. Kind "none" means no notice.</summary>
public sealed record FeaturesNoticeProjection(string? Kind = null, double? UntilSec = null, string? Version = null);

/// <summary>The owner-visible feature surface: per-feature status rows,
/// the install notice and the owner's developer-mode flag.</summary>
public sealed record FeaturesProjection(
    IReadOnlyList<FeatureStatusProjection>? Features = null,
    FeaturesNoticeProjection? Notice = null,
    bool? OwnerDeveloperMode = null)
{
    /// <summary>The status row for a feature key, or null if none.</summary>
    public FeatureStatusProjection? StatusFor(string feature)
        => (Features ?? Array.Empty<FeatureStatusProjection>())
            .FirstOrDefault(f => f.FeatureKey == feature);
}
