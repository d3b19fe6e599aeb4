using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>Generated OkLCH ramps + tuned accents for one agent theme.</summary>
public sealed class AgentPalette(
    IReadOnlyDictionary<string, uint[]> ramps,
    IReadOnlyDictionary<string, uint> accents,
    uint bg,
    uint text,
    uint textDim)
{
    public IReadOnlyDictionary<string, uint[]> Ramps { get; } = ramps;
    public IReadOnlyDictionary<string, uint> Accents { get; } = accents;
    public uint Bg { get; } = bg;
    public uint Text { get; } = text;
    public uint TextDim { get; } = textDim;

    /// <summary>
    /// Six stops for five colours: stop 0 maps to the surface, so stop k blends toward ramp[k-1];
    /// OfflineStops is one shorter to match the four-slot offline ramp.
    /// </summary>
    private static readonly double[] DefaultStops = [0, 0.1, 0.36, 0.70, 1.05, 1.45];
    private static readonly double[] OfflineStops = [0, 0.2, 0.5, 0.9, 1.3];

    public double[] Stops(string status) =>
        status == "offline" ? OfflineStops : DefaultStops;

    /// <summary>
    /// Unknown statuses fall back to idle, so the palette must always contain an idle ramp and an
    /// idle accent.
    /// </summary>
    public uint[] Ramp(string status) =>
        Ramps.TryGetValue(status, out var r) ? r : Ramps["idle"];

    public uint Accent(string status) =>
        Accents.TryGetValue(status, out var a) ? a : Accents["idle"];

    /// <summary>Smoothstep-blended ramp read at fill position f along the
    /// status's stops: f ≤ 0 (or a single-color ramp) paints the surface, f at
    /// or past the last stop is the brightest color, and between two stops the
    /// neighbouring colors are blended.</summary>
    public uint RampColor(string status, double f)
    {
        var ramp = Ramp(status);
        var stops = Stops(status);
        if (f <= 0 || ramp.Length == 1) return Bg;
        // Past this point f lies in (0, last stop), so the loop stops at the first stop ≥ f, with
        // i between 1 and the last index.
        if (f >= stops[^1]) return ramp[^1];
        var i = 1;
        while (stops[i] < f) i++;
        var t = (f - stops[i - 1]) / (stops[i] - stops[i - 1]);
        // Only 35% smoothstep keeps the blend close to linear while softening the joins; t = 0.5
        // stays 0.5, t = 0.25 gives about 0.23.
        var eased = 0.35 * OrbMotion.Smoothstep01(t) + 0.65 * t;
        // The first segment blends from the surface, not ramp[0]; each later one blends from the
        // colour below.
        return LerpHex(i == 1 ? Bg : ramp[i - 2], ramp[i - 1], eased);
    }

    // Channel-wise lerp in linear light, converted back to sRGB.
    private static uint LerpHex(uint a, uint b, double t)
    {
        double Ch(uint x, int shift) => OkLabMath.SrgbToLinear((int)((x >>> shift) & 0xFF));
        // Each channel is interpolated separately in linear light and rounded back to a byte.
        uint Mix(int shift) => (uint)Math.Round(OkLabMath.LinearToSrgb(Ch(a, shift) + (Ch(b, shift) - Ch(a, shift)) * t) * 255);
        return (Mix(16) << 16) | (Mix(8) << 8) | Mix(0);
    }
}

public static class AgentPalettes
{
    /// <summary>The reference palette — claude-code's defaults.</summary>
    public static readonly AgentPalette Reference;

    private static readonly System.Collections.Concurrent.ConcurrentDictionary<AgentSpec, AgentPalette> made = new();

    /// <summary>Generates one agent's complete palette. Adapter ramps share that
    /// theme's dominant arc from its family pivot; attention and error keep
    /// their fixed hue families. Accents are lightened until they reach 4.5:1
    /// against both surfaces. Slot 0 of every ramp is the shared surface.</summary>
    public static AgentPalette Generate(AgentSpec spec)
    {
        // Chroma is kept in [0.5, 1.3] and lightness shift in [-0.05, 0.05], as in MakeUncached,
        // so Generate is also safe to call directly.
        var chromaScale = Math.Min(1.3, Math.Max(0.5, spec.Chroma));
        var dL = Math.Min(0.05, Math.Max(-0.05, spec.Lightness));
        var h0 = PaletteConstants.PushedOutOfErrorBand(PaletteConstants.Wrap360(spec.BaseHue));
        // Adapter hues drift away from the error hue: dir is the side of the error hue that h0
        // lies on.
        var dir = PaletteConstants.Arc(h0, PaletteConstants.ErrorHue) > 0 ? 1.0 : -1.0;
        double ha, da;
        // Anchoring pins the attention family to the Claude hue and always drifts it in the
        // negative direction.
        if (spec.AnchorAttention) { ha = PaletteConstants.ClaudeHue; da = -1; }
        else if (spec.AttentionHue is { } ah)
        {
            var resolved = PaletteConstants.ResolvedAttentionHue(ah);
            var d = PaletteConstants.Arc(resolved, PaletteConstants.ErrorHue) > 0 ? 1.0 : -1.0;
            ha = PaletteConstants.Wrap360(resolved - d * PaletteConstants.AttentionHiOffset);
            da = d;
        }
        else { ha = h0; da = dir; }

        // Without an explicit R, hue offset is Redward minus a slope times lightness above PivotL;
        // brighter slots turn less redward. Attention uses the steeper slope.
        double hue(string s, PaletteShape t) => AgentPalettes.FamilyOf(s) switch
        {
            AgentPalettes.Family.Error => PaletteConstants.ErrorHue,
            AgentPalettes.Family.Attention => PaletteConstants.Wrap360(ha + da * (t.R ?? (PaletteConstants.Redward[Act(s)] - PaletteConstants.SlopeAttention * (t.L - PaletteConstants.PivotL)))),
            _ => PaletteConstants.Wrap360(h0 + dir * (t.R ?? (PaletteConstants.Redward[Act(s)] - PaletteConstants.SlopeAdapter * (t.L - PaletteConstants.PivotL)))),
        };

        double classChroma(string s, PaletteShape t) => OkLabMath.ClampChroma(t.L, t.C * chromaScale, hue(s, t));

        // Waiting chroma stays at least 1.12× the busiest working state's.
        var workScale = chromaScale;
        // Measured at slot 2 after gamut clamping, because clamping can cut the waiting chroma
        // below what the scale suggests.
        var minWaitingChroma = new[] { "waitingPermission", "waitingQuestion" }
            .Min(s => classChroma(s, PaletteRecipe.Ramp(Act(s))[2]));
        var maxBusyChroma = new[] { "thinking", "tool", "streaming" }
            .Max(s => PaletteRecipe.Ramp(Act(s))[2].C);
        // When waiting falls short, working states are desaturated instead, so the waiting:busy
        // ratio becomes exactly 1.12.
        if (minWaitingChroma < 1.12 * maxBusyChroma * chromaScale)
            workScale = minWaitingChroma / (1.12 * maxBusyChroma);

        double ws(string s) =>
            AgentPalettes.FamilyOf(s) == AgentPalettes.Family.Attention ? chromaScale : workScale;

        uint color(string s, PaletteShape t, bool lit)
        {
            var fam = AgentPalettes.FamilyOf(s);
            // Only lit adapter slots take the lightness shift; slot 0, attention and error keep
            // their recipe lightness.
            var l = fam == AgentPalettes.Family.Adapter && lit
                ? Math.Min(0.99, Math.Max(0.02, t.L + dL)) : t.L;
            // Error chroma never takes the theme's chroma scale.
            var c = fam == AgentPalettes.Family.Error ? t.C : t.C * ws(s);
            var h = hue(s, t);
            var cc = OkLabMath.ClampChroma(l, c, h);
            return OkLabMath.Hex(l, cc, h);
        }

        // "empty" is a single-colour ramp, so RampColor always paints it as the surface.
        Dictionary<string, uint[]> ramps = new() { ["empty"] = [PaletteConstants.Bg] };
        foreach (var (activity, stops) in PaletteRecipe.Ramps)
        {
            var s = ExternalAdapterSource.ActivityName(activity);
            var ramp = new uint[stops.Length];
            for (var i = 0; i < stops.Length; i++)
            {
                var t = stops[i];
                // Slot 0 stays unshifted so every ramp's darkest colour keeps the recipe
                // lightness.
                var lit = i > 0 ;
                ramp[i] = color(s, t, lit);
            }
            ramps[s] = ramp;
        }

        Dictionary<string, uint> accents = new();
        var surfaces = new[] { PaletteConstants.Bg, PaletteConstants.PopoverSurface };
        foreach (var (activity, t) in PaletteRecipe.Accent)
        {
            var s = ExternalAdapterSource.ActivityName(activity);
            uint Choose(double l, bool darker) {
                var x = l;
                var accent = color(s, t with { L = x }, true);
                // Lightness rises in 0.005 steps until both surfaces reach MinContrast, at most 80
                // steps (0.4 in L); if it never gets there the last try is kept.
                for (var k = 0; k < 80 && surfaces.Any(p => OkLabMath.Contrast(accent, p) < PaletteConstants.MinContrast); k++)
                {
                    x += darker ? -0.005 : 0.005;
                    accent = color(s, t with { L = x }, true);
                }
                return accent;
            }
            var hex = Choose(t.L, false);
            accents[s] = hex;
        }

        // These states have no generated accent and use fixed text inks.
        accents["idle"] = PaletteRecipe.TextDim;
        accents["offline"] = PaletteRecipe.TextFaint;
        accents["empty"] = PaletteRecipe.TextFaint;
        return new(ramps, accents, PaletteConstants.Bg, PaletteRecipe.Text, PaletteRecipe.TextDim);
    }

    /// <summary>Generated palette for one authored spec, memoized — a theme's
    /// specs are few and a render asks for Of(agent) per call, so without
    /// the cache every keypad paint would regenerate the palette.</summary>
    public static AgentPalette Make(AgentSpec spec)
    {
        // The spec is the key, so equal specs share one palette; a race may generate twice, which
        // only repeats work.
        if (made.TryGetValue(spec, out var hit)) return hit;
        var p = MakeUncached(spec);
        // A theme file is untrusted input — cap the memo so a stream of fresh specs
        // can't grow it without bound; beyond the cap, generate without caching.
        if (made.Count < 64) made[spec] = p;
        return p;
    }

    private static AgentPalette MakeUncached(AgentSpec spec)
    {
        // Clamping before lookup makes specs that differ only beyond the clamp ranges resolve to
        // the same palette and reach the identity path.
        var clamped = spec with
        {
            Chroma = Math.Min(1.3, Math.Max(0.5, spec.Chroma)),
            Lightness = Math.Min(0.05, Math.Max(-0.05, spec.Lightness)),
        };
        // An authored state map is handed to the adapter palette generator.
        if (clamped.States is { Count: > 0 } authored)
            return WithStates(clamped);
        // Identity fast path — claude-code at full register, no lightness shift,
        // no anchoring, no attention re-pivot — is the reference. Otherwise the
        // generated palette takes the reference's hand-tuned error ramp and
        // accent, and the reference's Bg/Text/TextDim.
        if (clamped is { BaseHue: PaletteConstants.ClaudeHue, Chroma: 1.0,
                         Lightness: 0.0, AnchorAttention: false, AttentionHue: null })
            return Reference;
        var p = Generate(clamped);
        var ramps = new Dictionary<string, uint[]>(p.Ramps) { ["error"] = Reference.Ramps["error"] };
        var accents = new Dictionary<string, uint>(p.Accents) { ["error"] = Reference.Accents["error"] };
        return new(ramps, accents, Reference.Bg, Reference.Text, Reference.TextDim);
    }

    private static AgentPalette WithStates(AgentSpec spec)
    {
        // Every state name must map to an activity; an unknown name throws here.
        Dictionary<Veltaro.Sessions.SessionActivity, uint> overrides = spec.States!.ToDictionary(
            kv => Veltaro.Sessions.ExternalAdapterSource.ActivityFromName(kv.Key)!.Value, kv => kv.Value);
        var adapterSpec = new Veltaro.Sessions.AdapterPaletteSpec
        {
            BaseHue = spec.BaseHue,
            Chroma = spec.Chroma,
            Lightness = spec.Lightness,
            AnchorAttention = spec.AnchorAttention,
            AttentionHue = spec.AttentionHue,
            States = overrides,
        };
        var p = Veltaro.Sessions.OrbPalette.Make(adapterSpec);
        var ramps = p.Ramps.ToDictionary(
            kv => Veltaro.Sessions.ExternalAdapterSource.ActivityName(kv.Key)!, kv => kv.Value);
        var accents = p.Accent.ToDictionary(
            kv => Veltaro.Sessions.ExternalAdapterSource.ActivityName(kv.Key)!, kv => kv.Value);
        return new AgentPalette(ramps, accents, p.Bg, p.Text, p.TextDim);
    }

    /// <summary>A named provider with no authored theme: codex in purple, zcode
    /// in teal with its attention hue re-pivoted to red-violet, antigravity and
    /// kimi-code with their attention anchored to claude-code's hue; any other
    /// agent gets claude-code's defaults.</summary>
    public static AgentSpec DefaultSpec(string agent) => agent switch
    {
        "codex" => new(270, 1.0, 0, false, null, null),
        "zcode" => new(165, 1.0, 0, false, 355.0, null),
        "antigravity" => new(225, 1.0, 0, true, null, null),
        "kimi-code" => new(324, 1.0, 0, true, null, null),
        _ => new(PaletteConstants.ClaudeHue, 1.0, 0, false, null, null),
    };

    public static AgentPalette Of(RenderTheme theme, string agent)
    {
        AgentSpec? spec = null;
        // A theme entry overrides the provider default; a null theme or a missing agent uses
        // DefaultSpec.
        if (theme is not null && theme.Agents.TryGetValue(agent, out var t))
            spec = t;
        return Make(spec ?? DefaultSpec(agent));
    }

    static AgentPalettes()
    {
        Reference = new AgentPalette(
            new Dictionary<string, uint[]>
            {
                ["empty"] = [0x0B0908],
                ["offline"] = [0x14110F, 0x2C2723, 0x4E463D, 0x6A6157],
                ["idle"] = [0x17110A, 0x3D2A16, 0x8A6435, 0xC9A466, 0xEAD6A8],
                ["starting"] = [0x1E170C, 0x5A4620, 0xB89660, 0xEFD9A8, 0xFFF6E4],
                ["thinking"] = [0x221408, 0x6B4416, 0xD9A441, 0xF0C46A, 0xFFF1D0],
                ["tool"] = [0x221408, 0x6E4816, 0xDFA946, 0xF4CB72, 0xFFF4D6],
                ["streaming"] = [0x241A0C, 0x7C5A22, 0xE0B35A, 0xF5D78F, 0xFFF8E6],
                ["waitingPermission"] = [0x240C05, 0x6A2612, 0xD9693E, 0xF08A5A, 0xFFD6B8],
                ["waitingQuestion"] = [0x241005, 0x6E3016, 0xE0703F, 0xF29A5E, 0xFFDCB8],
                ["done"] = [0x1C1610, 0x5A4C38, 0xC9B38E, 0xEFE3CF, 0xFFFAF0],
                ["error"] = [0x1E0605, 0x4E100D, 0x9E2A22, 0xC8352B, 0xF07A60],
                ["compacting"] = [0x18140F, 0x4A4030, 0xA8966E, 0xDCCAA0, 0xF4ECD8],
            },
            new Dictionary<string, uint>
            {
                ["idle"] = 0xA39482, ["starting"] = 0xE8CF98, ["thinking"] = 0xE6B45A,
                ["tool"] = 0xF0C46A, ["streaming"] = 0xF0C46A, ["waitingPermission"] = 0xF08A5A,
                ["waitingQuestion"] = 0xF29A5E, ["done"] = 0xEFE3CF, ["error"] = 0xE5695A,
                ["compacting"] = 0xCBBD9F, ["offline"] = 0x6B5F52, ["empty"] = 0x6B5F52,
            },
            0x0B0908, 0xF2E8DC, 0xA39482);
    }

    /// <summary>The activity a wire state name stands for; the recipes are keyed by activity.</summary>
    private static SessionActivity Act(string s) => ExternalAdapterSource.ActivityFromName(s)!.Value;

    private static Family FamilyOf(string s) => s switch
    {
        "error" => Family.Error,
        "waitingPermission" or "waitingQuestion" => Family.Attention,
        _ => Family.Adapter,
    };

    private enum Family { Adapter, Attention, Error }
}
