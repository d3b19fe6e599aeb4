using System;
using System.Collections.Concurrent;
using System.Linq;
using Veltaro.Render.Characters;

namespace Veltaro.Render.Keypad;

/// <summary>
/// One agent's 12 activity ramps, derived from its palette. Built once per
/// agent, cached, and every frame just indexes in.
/// </summary>
public sealed class PaletteSet
{
    public AgentSpec Spec { get; }
    /// <summary>
    /// Every per-state array has 12 slots indexed by (int)OrbState, so the enum must keep 12 values
    /// numbered from zero or indexing throws.
    /// </summary>
    private readonly Ramp[] ramps = new Ramp[12];
    /// <summary>
    /// Only stopped orbs get an entry here; the rest stay null, which SessionRamp uses to fall back
    /// to the activity ramp.
    /// </summary>
    private readonly Ramp[] stopped = new Ramp[12];   // the still ramp per activity, for stopped orbs
    private readonly uint[] accents = new uint[12];
    private readonly CharacterRamp?[] characterRamps = new CharacterRamp?[12];
    /// <summary>The <c>--caret</c> colour: the agent's streaming accent.</summary>
    public uint Caret { get; }

    public PaletteSet(AgentSpec spec)
    {
        Spec = spec;
        var p = AgentPalettes.Make(spec);
        var reference = AgentPalettes.Reference;   // fallback palette, indexed by activity name

        // Temperature stop positions: the pulsing activities and the cool offline ramp.
        var pulseStops = new[] { 0.10f, 0.36f, 0.70f, 1.05f, 1.45f };
        // Offline's ramp has only four stops; Zip stops at the shorter side, so extra palette
        // colours past the stop count are dropped.
        var fullStops = new[] { 0.20f, 0.50f, 0.90f, 1.30f };
        foreach (var ev in Enum.GetValues<OrbState>())
        {
            var act = OrbStates.Activity(ev);
            ramps[(int)ev] = ev switch
            {
                // intentionally invisible
                OrbState.Empty => new Ramp(new[] { (1f, p.Bg) }),
                // nobody is home — cool and dim
                OrbState.Offline => new Ramp(fullStops.Zip(Hex(ev), static (s, h) => (s, h)).ToArray()),
                _ => new Ramp(pulseStops.Zip(Hex(ev), static (s, h) => (s, h)).ToArray()),
            };
            // A palette missing this activity's accent takes the reference palette's accent, which
            // must then have the key or the lookup throws.
            accents[(int)ev] = p.Accents.TryGetValue(act, out var a) ? a : reference.Accents[act];
            // The Character ramp; a palette with fewer than four colours gets none.
            var base8 = Hex(ev);
            // Five colours are passed to CharacterRamp; with exactly four, the fourth is repeated
            // as the fifth.
            if (base8.Length >= 4)
            {
                characterRamps[(int)ev] = new CharacterRamp(
                    base8[0], base8[1], base8[2], base8[3], base8.Length >= 5 ? base8[4] : base8[3],
                    accents[(int)ev]);
            }
        }
        // Local function used both in the loop above and the stopped pass below; it falls back to
        // the reference ramps per activity.
        uint[] Hex(OrbState s) => p.Ramps.TryGetValue(OrbStates.Activity(s), out var h) ? h : reference.Ramps[OrbStates.Activity(s)];

        // Stopped mode: every stopped orb gets a still ramp that also carries
        // the thinking, tool and streaming ramps.
        var onSet = new[]
        {
            ramps[(int)OrbState.Thinking], ramps[(int)OrbState.Tool], ramps[(int)OrbState.Streaming],
        };
        foreach (var ev in Enum.GetValues<OrbState>())
        {
            // The on-set ramps are read from the first pass, so this loop must run after every
            // activity ramp is built.
            if (!OrbStates.IsStoppedOrb(ev)) { continue; }
            var stops = ev == OrbState.Offline ? fullStops : pulseStops;
            stopped[(int)ev] = new Ramp(stops.Zip(Hex(ev), static (s, h) => (s, h)).ToArray(), onSet);
        }

        // Caret reuses the streaming accent, so it follows the same fallback to the reference
        // palette.
        Caret = accents[(int)OrbState.Streaming];
    }

    /// <summary>An agent's activity ramp.</summary>
    public Ramp RampOf(OrbState s) => ramps[(int)s];

    /// <summary>Its ramp while stopped, else its activity ramp.</summary>
    public Ramp SessionRamp(OrbState s) => stopped[(int)s] ?? ramps[(int)s];

    public uint Accent(OrbState s) => accents[(int)s];

    /// <summary>The Character-style ramp for an activity, or null.</summary>
    public CharacterRamp? CharacterRamp(OrbState s) => characterRamps[(int)s];

    /// <summary>The permission-card text colour: its agent's permission accent.</summary>
    public uint PermText => Accent(OrbState.Permission);
    /// <summary>The error-card text colour: its agent's error accent.</summary>
    public uint ErrText => Accent(OrbState.Error);

    /// <summary>
    /// Keyed by the spec itself, so two specs that compare equal share one set; the constructor may
    /// run more than once under contention, with one result kept.
    /// </summary>
    private static readonly ConcurrentDictionary<AgentSpec, PaletteSet> cache = new();
    /// <summary>The cached set for a resolved palette spec — memoised by the
    /// spec, not the name.</summary>
    public static PaletteSet Of(AgentSpec spec) => cache.GetOrAdd(spec, static s => new PaletteSet(s));
    /// <summary>The reference set: claude-code's shipped palette.</summary>
    public static PaletteSet Reference => Of(AgentPalettes.DefaultSpec("claude-code"));
}
