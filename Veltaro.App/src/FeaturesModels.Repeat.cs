using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>The status tones a feature card can show.</summary>
public enum FeatureStatusTone
{
    /// Live, on, nothing to say (e.g. nil with no focused edit).
    Quiet,
    /// A resolvable open state (queued edits, unsaved layers) — warm, never an error.
    Gentle,
    /// On and actually doing work now.
    Working,
    /// On but its host path is unavailable — said once, coloured, never an error wall.
    Paused,
    /// The user asked for it off; accepted work still resolves.
    Off,
}

/// <summary>
/// Paused is a notice kind of its own, matching the Paused tone, so it is never shown as a warning.
/// </summary>
public enum FeaturesNoticeKind { Info, Warning, Paused }

/// <summary>One "what this feature is holding" line for Features Center.
/// <c>Actionable</c> marks a line that is itself an affordance.</summary>
public sealed record FeatureDiagnosticLine(string Icon, string Text, bool Actionable);
