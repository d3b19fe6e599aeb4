/*
 * Holds one key's render state (current and previous phase text, palette, held message and
 * outgoing texts) and turns it into field samples. Samples evaluates four sub-frame times through
 * StateParams and blends the previous phase into the current one by the morph progress K.
 * CharacterActivityState, OrbIsStatic, IsStatic and DrawsTypewriter read the same properties to
 * decide the key's activity and whether it is static.
 */
using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

public sealed record SessionJob
{
    public string Name { get; set; } = "";
    public float Seed { get; set; }
    public PhaseText Cur { get; set; }
    public PhaseText? Prev { get; set; }
    public PaletteSet Pal { get; set; } = PaletteSet.Reference;
    public KeyGlyphMark Glyph { get; set; }
    public bool IsRemote { get; set; }
    public bool IsPinned { get; set; }
    public PhaseText? TextHold { get; set; }
    public double HoldUntil { get; set; }
    public bool Resident { get; set; } = true;
    public List<KeyLight> Travellers { get; set; } = new();
    public float TextAlpha { get; set; } = 1f;
    public List<OutgoingText> Outgoing { get; set; } = new();
    public string Uid { get; set; }
    public AgentKind? Agent { get; set; }

    /// <summary>
    /// Morph progress comes from KeyTextMotion.Progress measured from Cur.MorphT0; with no Prev
    /// there is nothing to blend, so it is 1.
    /// </summary>
    public float K(double t) => Prev is { } p ? KeyTextMotion.Progress(t - Cur.MorphT0) : 1f;

    // One sample's parameters. Tool uses the frosted tool look; every other
    // state is evaluated on the anchored clock.
    private static FP StateParams(OrbState s, double ts, float seed, float age,
        ToolKind? kind, bool legacyStopped = false)
    {
        FP At(float tt) => legacyStopped ? Look.LegacyParams(s, tt, seed, age, kind) : Look.Params(s, tt, seed, age, kind);
        if (s == OrbState.Tool)
        {
            var tool = new FP();
            Look.ToolFrosted(kind, ts, seed, ref tool);
            return Look.OrbLook(tool);
        }
        double a = KeyGeo.Anchored(ts);
        var cycle = At((float)a);
        // Mix from the previous cycle for the first 0.6s after the anchor.
        if (a < 0.6f && ts >= 16384.0)
        {
            var prev = At((float)(a + 16384.0));
            return Look.Mix(prev, cycle, Look.Smoothstep(0f, 0.6f, (float)a), false);
        }
        return cycle;
    }

    public FieldSample[] Samples(double t)
    {
        var o = new FieldSample[4];
        for (int s = 0; s < 4; s++)
        {
            // Each sample sits at the centre of one quarter of a 1/30 s frame: s = 0 gives t +
            // 1/240 s and s = 3 gives t + 7/240 s.
            double ts = t + (s + 0.5) / 4.0 / 30.0;
            float k = K(ts);
            var cur = StateParams(Cur.State, ts, Seed, (float)(ts - Cur.T0), Cur.Kind);
            float lt = (float)KeyGeo.Anchored(ts);
            // With no Prev or a finished morph, the sample carries the current look alone with K =
            // 1.
            if (Prev is not { } p || k >= 1f)
                o[s] = new FieldSample { P = cur, Cur = Cur.State, Prev = null, K = 1f, T = lt, Pal = Pal };
            else
            {
                // Prev uses the legacy stopped look only when the key moves from a stopped orb
                // state to one that is not stopped.
                var prv = StateParams(p.State, ts, Seed, (float)(ts - p.T0), p.Kind, legacyStopped: !OrbStates.IsStoppedOrb(Cur.State) && OrbStates.IsStoppedOrb(p.State));
                o[s] = new FieldSample { P = Look.Mix(prv, cur, k, stableGrainClock: Cur.State == OrbState.Tool || p.State == OrbState.Tool), Cur = Cur.State, Prev = p.State, K = k, T = lt, Pal = Pal };
            }
        }
        return o;
    }

    // Character and message activity stay separate: the orb can return to its
    // visible state while the answer/docked line is still shown.
    public OrbState CharacterActivityState(double t)
    {
        bool streaming =
            Cur.State == OrbState.Streaming ||
            (TextHold is { State: OrbState.Streaming } && t < HoldUntil && t < HoldUntil - 0.3);
        return streaming ? OrbState.Streaming : Cur.State;
    }

    public bool OrbIsStatic => OrbStates.IsStatic(Cur.State) && (Prev is null || Prev.Value.State == Cur.State) && Travellers.Count == 0;
    /// <summary>
    /// IsStatic is stricter than OrbIsStatic: any Prev, a Done state, outgoing text or typewriter
    /// activity makes it false.
    /// </summary>
    public bool IsStatic => OrbIsStatic && Prev is null && Cur.State != OrbState.Done && Outgoing.Count == 0 && !DrawsTypewriter;
    // Whether this key has typewriter activity worth drawing: held message,
    // live phase, or an outgoing typewriter still settling.
    public bool DrawsTypewriter => Cur.State == OrbState.Streaming || Prev is { State: OrbState.Streaming } ||
        TextHold is { State: OrbState.Streaming } ||
        Outgoing.Any(o => o.Cur.State == OrbState.Streaming);
}
