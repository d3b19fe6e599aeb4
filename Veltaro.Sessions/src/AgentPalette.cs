using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Veltaro.Sessions;

/// <summary>
/// One agent's theme record: the base hue from which every
/// state shade derives, the optional attention hue, the compose knobs and per-state explicit colours.
/// </summary>
public sealed record AdapterPaletteSpec()
{
    /// <summary>The states a palette may carry an explicit colour for.</summary>
    public static readonly System.Collections.Generic.IReadOnlySet<SessionActivity> EditableStateActivities = new System.Collections.Generic.HashSet<SessionActivity>
    {
        SessionActivity.Idle, SessionActivity.Tool, SessionActivity.Thinking, SessionActivity.WaitingPermission,
        SessionActivity.WaitingQuestion, SessionActivity.Done, SessionActivity.Offline, SessionActivity.Starting,
        SessionActivity.Streaming, SessionActivity.Error
    };

    /// <summary>The built-in default palette.</summary>
    public static readonly AdapterPaletteSpec Claude = new() { BaseHue = 79.85 };
    public static readonly AdapterPaletteSpec Codex = new() { BaseHue = 270 };
    public static readonly AdapterPaletteSpec ZCode = new() { BaseHue = 165, AttentionHue = 355 };
    public static readonly AdapterPaletteSpec Antigravity = new() { BaseHue = 225, AnchorAttention = true };
    public static readonly AdapterPaletteSpec KimiCode = new() { BaseHue = 324, AnchorAttention = true };

    /// <summary>The hue reserved for the error colour: base hues near it are pushed out.</summary>
    public const double ErrorHue = 30.9;
    /// <summary>Arc-degrees either side of <see cref="ErrorHue"/> that the base hue will not settle inside: it is pushed to the nearest edge instead.</summary>
    public const double ErrorBand = 45;
    /// <summary>Lower edge of the span an attention hue is pushed out of.</summary>
    public const double AttentionExclusionLow = 18.9;
    /// <summary>Upper edge of the span an attention hue is pushed out of.</summary>
    public const double AttentionExclusionHigh = 55;

    public double BaseHue { get; init; }
    public double? AttentionHue { get; init; }
    public double Chroma { get; init; } = 1;
    public double Lightness { get; init; }
    /// <summary>When set the attention hue is fixed: waiting states take no explicit colour and no attention hue note is given.</summary>
    public bool AnchorAttention { get; init; }
    /// <summary>Per-state explicit colours. Missing entries fall back per <see cref="EffectiveStateColor"/>.</summary>
    public IReadOnlyDictionary<SessionActivity, uint>? States { get; init; }

    /// <summary>
    /// The state's explicit colour override, or null when no explicit record fills it. Starting and Error fall back to an existing Thinking record, WaitingQuestion to an existing WaitingPermission record.
    /// </summary>
    public uint? EffectiveStateColor(SessionActivity activity)
    {
        // States outside the editable set never take a colour, even when States holds one.
        if (!EditableStateActivities.Contains(activity)) return null;
        // Anchored palettes keep the waiting states on the fixed attention hue, ignoring explicit
        // entries.
        if (AnchorAttention && activity.IsWaiting()) return null;
        if (States is not null && States.TryGetValue(activity, out uint own)) return own;
        if (activity is SessionActivity.Starting or SessionActivity.Error ||
            activity == SessionActivity.WaitingQuestion)
        {
            // Only the twin's own entry is read, so fallbacks never chain further.
            SessionActivity twin = activity == SessionActivity.WaitingQuestion ? SessionActivity.WaitingPermission : SessionActivity.Thinking;
            if (States is not null && States.TryGetValue(twin, out uint other)) return other;
        }
        return null;
    }

    /// <summary>Value equality that compares <see cref="States"/> by content, so two copies of one saved theme compare equal.</summary>
    public bool Equals(AdapterPaletteSpec? other) =>
        other is not null && BaseHue.Equals(other.BaseHue) && AttentionHue.Equals(other.AttentionHue) &&
        Chroma.Equals(other.Chroma) && Lightness.Equals(other.Lightness) && AnchorAttention == other.AnchorAttention &&
        ((States is null && other.States is null) ||
         (States is not null && other.States is not null && States.Count == other.States.Count &&
          States.All(kv => other.States.TryGetValue(kv.Key, out uint c) && c == kv.Value)));

    /// <remarks>Same pairing contract as <see cref="Equals(AdapterPaletteSpec?)"/>, iterating entries in activity order so dictionary order cannot leak into the hash.</remarks>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(BaseHue);
        hash.Add(AttentionHue);
        hash.Add(Chroma);
        hash.Add(Lightness);
        hash.Add(AnchorAttention);
        // Entries are hashed in activity order so equal dictionaries built in different orders
        // hash alike, matching Equals.
        if (States is not null) foreach (var kv in States.OrderBy(kv => kv.Key)) { hash.Add(kv.Key); hash.Add(kv.Value); }
        return hash.ToHashCode();
    }

    /// <summary>A palette whose states take the given colours.</summary>
    public static AdapterPaletteSpec StateMode(StateColours colours)
        => new()
        {
            BaseHue = 79.85,
            States = new Dictionary<SessionActivity, uint>
            {
                [SessionActivity.Tool] = colours.Working,
                [SessionActivity.Thinking] = colours.Working,
                [SessionActivity.Streaming] = colours.Working,
                [SessionActivity.WaitingPermission] = colours.Waiting,
                [SessionActivity.Done] = colours.Done,
                [SessionActivity.Idle] = colours.Idle,
                [SessionActivity.Offline] = colours.Idle
            }
        };

    /// <summary>
    /// Unknown agent kinds fall back to the Claude palette.
    /// </summary>
    public static AdapterPaletteSpec BuiltInDefault(AgentKind agent) => agent.RawValue switch
    {
        "codex" => Codex,
        "zcode" => ZCode,
        "antigravity" => Antigravity,
        "kimi-code" => KimiCode,
        _ => Claude
    };

    /// <summary>The base hue as the engine resolves it: wrapped to 0..360 and pushed out of the error band when it lands inside.</summary>
    public double ResolvedBaseHue => PushedOutOfErrorBand(Wrap360(BaseHue));

    /// <summary>The pushed base for any hue: inside <see cref="ErrorBand"/> it goes to whichever edge is nearer, wrapped to 0..360; outside it is returned as given.</summary>
    public static double PushedOutOfErrorBand(double h)
    {
        // Signed arc from the hue to ErrorHue; positive means the hue sits below the error hue.
        double d = Arc(h, ErrorHue);
        // Exactly 45 degrees away counts as outside and is kept.
        if (Math.Abs(d) >= ErrorBand) return h;
        // E.g. 20 is 10.9 below 30.9, so it goes to 30.9 - 45 = 345.9; 50 goes to 75.9.
        return Wrap360(ErrorHue + (d > 0 ? -ErrorBand : ErrorBand));
    }

    public static double ResolvedAttentionHue(double h)
    {
        double resolved = Wrap360(h);
        // The edges themselves are allowed; only hues strictly between 18.9 and 55 are moved.
        if (!(resolved > AttentionExclusionLow && resolved < AttentionExclusionHigh)) return resolved;
        // The midpoint is 36.95: 30 goes to 18.9, 40 goes to 55.
        return resolved < (AttentionExclusionLow + AttentionExclusionHigh) / 2 ? AttentionExclusionLow : AttentionExclusionHigh;
    }

    /// <summary>Folds any degree count into [0,360), negatives included.</summary>
    public static double Wrap360(double h)
    {
        // C# % keeps the sign of the dividend, so -30 % 360 is -30 and needs the +360 to become
        // 330.
        double m = h % 360d;
        return m < 0 ? m + 360 : m;
    }

    /// <summary>The signed shorter arc from <paramref name="a"/> to <paramref name="b"/>: a straight subtraction loses the short route on either side of the 359/0 seam. +180 returns -180.</summary>
    public static double Arc(double a, double b) => Wrap360(b - a + 180) - 180;

    /// <summary>Readable notes for each hue that resolving moved, saying where it was pushed and why.</summary>
    public IReadOnlyList<string> HueNotes()
    {
        var notes = new List<string>();
        var invariant = CultureInfo.InvariantCulture;
        double pushed = PushedOutOfErrorBand(Wrap360(BaseHue));
        // Compared after wrapping so hues like 400 that only wrap produce no note.
        if (pushed != Wrap360(BaseHue))
            notes.Add(string.Format(invariant, "baseHue {0:F1} is inside the error band ({1:F1} +/- {2:F0}): pushed to {3:F1}", Wrap360(BaseHue), ErrorHue, ErrorBand, pushed));
        if (!AnchorAttention && AttentionHue is { } claim)
        {
            double resolved = ResolvedAttentionHue(claim);
            // A tolerance on the arc rather than plain inequality, so values equal after wrapping
            // give no note.
            if (Math.Abs(Arc(resolved, Wrap360(claim))) > 1e-9)
                notes.Add(string.Format(invariant, "attentionHue {0:F1} is inside the error/Claude-terracotta span ({1:F1}-{2:F1}): pushed to {3:F1}",
                    Wrap360(claim), AttentionExclusionLow, AttentionExclusionHigh, resolved));
        }
        return notes;
    }
}

/// <summary>
/// One agent's glyph: <see cref="Symbol"/> is the glyph shown on keys, <see cref="Monogram"/> is the fallback letter.
/// </summary>
public sealed record AgentGlyph(string? Symbol, string Monogram);
