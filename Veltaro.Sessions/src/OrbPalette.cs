/*
 * Supplies every per-activity colour the orb and panel draw with: gradient ramps, accents, chip
 * glows and tags, a caret and neutral surfaces. Reference is a fixed literal table. Make clamps a
 * spec and returns Reference when the clamped spec equals the reference spec; otherwise it calls
 * Generate, then puts back the reference error family and neutral surfaces and appends
 * hue-proximity notes. Generate builds each colour in OKLCH from PaletteRecipe shapes. It picks a
 * hue per family, shifts lightness, scales chroma, clamps to the gamut and walks lightness until
 * text contrast reaches 4.5:1. Problems do not throw; they are collected as formatted strings in
 * Notes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Veltaro.Sessions;

/// <summary>The orb/panel colour table as data: drawing code asks here for a colour instead of
/// carrying literal hexes. The shipped table (hue 79.85) is the reference; every other adapter
/// spec derives the same shape in OKLCH, with a per-family hue, a lightness curve from the
/// recipe and chroma scaled to fit the gamut.</summary>
public sealed class OrbPalette
{
	/// <summary>
	/// Every required member must still be set in an object initializer, so callers never get a
	/// palette with missing tables.
	/// </summary>
	public OrbPalette()
	{
	}

	/// <summary>DeltaE below which a derived waiting hue is reported as too close to a reference hue.</summary>
	public const double ProximityDeltaE = 10.0;

	/// <summary>
	/// Every Error-family colour takes this hue (see RawHue). It is also the point that drift
	/// directions are measured away from.
	/// </summary>
	private const double ErrorBandCenter = 30.9;

	/// <summary>
	/// Used here only to format the error-band note; the push itself happens in
	/// AdapterPaletteSpec.PushedOutOfErrorBand.
	/// </summary>
	private const double ErrorBandMargin = 45.0;

	/// <summary>
	/// Lazy, because its factory reads Reference and calls Generate. Reference is initialised after
	/// this field in text order, so the list must not be built until Make first reads Value, after
	/// static initialisation has finished.
	/// </summary>
	private static readonly Lazy<IReadOnlyList<(string label, uint hex, AdapterPaletteSpec)>> ProximityReferences =
		new(() =>
		{
			// The shipped error hi stop (index 2) is tagged with the reference spec. Make returns
			// Reference before it reaches the proximity check for that spec, so this entry is
			// compared for every derived spec.
			var shipped = Reference.Ramps[SessionActivity.Error][2];
			var refs = new List<(string, uint, AdapterPaletteSpec)> { ("error", shipped, AdapterPaletteSpec.Claude) };
			// Non-reference specs go through Generate rather than Make, so their stops are raw
			// derivations. Only the three activities listed below are read from them.
			foreach (var (name, spec, palette) in new (string, AdapterPaletteSpec, OrbPalette)[]
			{
				("Claude", AdapterPaletteSpec.Claude, Reference),
				("Codex", AdapterPaletteSpec.Codex, Generate(AdapterPaletteSpec.Codex)),
				("ZCode", AdapterPaletteSpec.ZCode, Generate(AdapterPaletteSpec.ZCode)),
				("Antigravity", AdapterPaletteSpec.Antigravity, Generate(AdapterPaletteSpec.Antigravity)),
				("Kimi Code", AdapterPaletteSpec.KimiCode, Generate(AdapterPaletteSpec.KimiCode)),
			})
			{
				// Three hi stops per spec across five specs, plus the error entry, gives 16
				// references.
				foreach (var a in new[] { SessionActivity.WaitingPermission, SessionActivity.WaitingQuestion, SessionActivity.Thinking })
				{
					// The label is the spec name plus the activity name, as it appears in the
					// proximity note.
					refs.Add(($"{name} {ExternalAdapterSource.ActivityName(a)}", palette.Ramps[a][2], spec));
				}
			}

			return refs;
		});

	/// <summary>The shipped table as a palette value.</summary>
	public static readonly OrbPalette Reference = CreateReference();

	/// <summary>Hue the palette was requested from.</summary>
	public double RequestedHue { get; private init; }

	/// <summary>The hue the palette actually derived from, after being pushed out of the error band.</summary>
	public double BaseHue { get; private init; }
	/// <summary>
	/// The sign (+1 or -1) of hue drift away from the error band; the shipped table stores -1.
	/// </summary>
	public double Direction { get; private init; }

	/// <summary>Activity -> gradient stops, index 0 darkest.</summary>
	public required IReadOnlyDictionary<SessionActivity, uint[]> Ramps { get; init; }

	/// <summary>Activity -> the accent used for the tray swatch and the state colours.</summary>
	public required IReadOnlyDictionary<SessionActivity, uint> Accent { get; init; }
	/// <summary>
	/// Generated palettes take this from the Streaming accent.
	/// </summary>
	public required uint Caret { get; init; }
	/// <summary>
	/// Chip maps are keyed by the state the chip shows, although Generate may colour them from
	/// another activity's recipe shape.
	/// </summary>
	public required IReadOnlyDictionary<SessionActivity, uint> ChipGlow { get; init; }
	public required IReadOnlyDictionary<SessionActivity, uint> ChipGlowHi { get; init; }
	public required IReadOnlyDictionary<SessionActivity, uint> ChipTagDark { get; init; }
	public required IReadOnlyDictionary<SessionActivity, uint> ChipTagLight { get; init; }
	/// <summary>
	/// Neutral surfaces: Make copies these from Reference, and Generate writes the same literals,
	/// so every palette shares them.
	/// </summary>
	public uint Bg { get; private init; }
	public uint Text { get; private init; }
	public uint TextDim { get; private init; }
	public uint TextFaint { get; private init; }
	public uint Hair { get; private init; }
	public uint PipEmpty { get; private init; }

	/// <summary>The generator's non-fatal warnings (error-band pushes, salience guard,
	/// gamut and contrast corrections, hue proximity), each already formatted - empty for
	/// the shipped table.</summary>
	public IReadOnlyList<string> Notes { get; private init; } = [];

	/// <summary>
	/// A literal table with no derivation. Notes keeps its empty default, and RequestedHue equals
	/// BaseHue because nothing was pushed. The single Empty stop equals Bg.
	/// </summary>
	private static OrbPalette CreateReference()
	{
		var reference = new OrbPalette
		{
			RequestedHue = 79.85,
			BaseHue = 79.85,
			Direction = -1,
			Ramps = new Dictionary<SessionActivity, uint[]>
			{
				[SessionActivity.Empty] = [723208u],
				[SessionActivity.Offline] = [1315087u, 2893603u, 5129789u, 6971735u],
				[SessionActivity.Idle] = [1511690u, 4008470u, 9069621u, 13214822u, 15390376u],
				[SessionActivity.Starting] = [1971980u, 5916192u, 12097120u, 15718824u, 16774884u],
				[SessionActivity.Thinking] = [2233352u, 7029782u, 14263361u, 15778922u, 16773584u],
				[SessionActivity.Tool] = [2233352u, 7227414u, 14657862u, 16042866u, 16774358u],
				[SessionActivity.Streaming] = [2365964u, 8149538u, 14725978u, 16111503u, 16775398u],
				[SessionActivity.WaitingPermission] = [2362373u, 6956562u, 14248254u, 15764058u, 16766648u],
				[SessionActivity.WaitingQuestion] = [2363397u, 7221270u, 14708799u, 15899230u, 16768184u],
				[SessionActivity.Done] = [1840656u, 5917752u, 13218702u, 15721423u, 16775920u],
				[SessionActivity.Error] = [1967621u, 5115917u, 10365474u, 13120811u, 15759968u],
				[SessionActivity.Compacting] = [1577999u, 4866096u, 11048558u, 14469792u, 16051416u],
			},
			Accent = new Dictionary<SessionActivity, uint>
			{
				[SessionActivity.Idle] = 10720386u,
				[SessionActivity.Starting] = 15257496u,
				[SessionActivity.Thinking] = 15119450u,
				[SessionActivity.Tool] = 15778922u,
				[SessionActivity.Streaming] = 15778922u,
				[SessionActivity.WaitingPermission] = 15764058u,
				[SessionActivity.WaitingQuestion] = 15899230u,
				[SessionActivity.Done] = 15721423u,
				[SessionActivity.Error] = 15034714u,
				[SessionActivity.Compacting] = 13352351u,
				[SessionActivity.Offline] = 7036754u,
				[SessionActivity.Empty] = 7036754u,
			},
			Caret = 15778922u,
			ChipGlow = new Dictionary<SessionActivity, uint>
			{
				[SessionActivity.Thinking] = 14263361u,
				[SessionActivity.Tool] = 14263361u,
				[SessionActivity.Streaming] = 14263361u,
				[SessionActivity.Starting] = 13213795u,
				[SessionActivity.Compacting] = 13216624u,
				[SessionActivity.WaitingPermission] = 14708799u,
				[SessionActivity.Done] = 15721423u,
				[SessionActivity.Error] = 13120811u,
				[SessionActivity.Idle] = 9071162u,
				[SessionActivity.Offline] = 4866877u,
				[SessionActivity.Empty] = 2761760u,
				[SessionActivity.WaitingQuestion] = 14708799u,
			},
			ChipGlowHi = new Dictionary<SessionActivity, uint>
			{
				[SessionActivity.Thinking] = 15778922u,
				[SessionActivity.Tool] = 15778922u,
				[SessionActivity.Streaming] = 15778922u,
				[SessionActivity.Starting] = 15778922u,
				[SessionActivity.Compacting] = 15778922u,
				[SessionActivity.WaitingPermission] = 15770746u,
				[SessionActivity.Done] = 16774886u,
				[SessionActivity.Error] = 14707288u,
				[SessionActivity.Idle] = 11569746u,
				[SessionActivity.Offline] = 7037013u,
				[SessionActivity.Empty] = 3813931u,
				[SessionActivity.WaitingQuestion] = 15899230u,
			},
			ChipTagDark = new Dictionary<SessionActivity, uint>
			{
				[SessionActivity.WaitingPermission] = 15500373u,
				[SessionActivity.Thinking] = 14856531u,
				[SessionActivity.Tool] = 14856531u,
				[SessionActivity.Streaming] = 14856531u,
				[SessionActivity.Starting] = 14856531u,
				[SessionActivity.Done] = 15721423u,
				[SessionActivity.Error] = 14241595u,
				[SessionActivity.Compacting] = 13216624u,
				[SessionActivity.Idle] = 7037013u,
				[SessionActivity.Offline] = 7037013u,
				[SessionActivity.Empty] = 7037013u,
				[SessionActivity.WaitingQuestion] = 15899230u,
			},
			ChipTagLight = new Dictionary<SessionActivity, uint>
			{
				[SessionActivity.WaitingPermission] = 11816991u,
				[SessionActivity.Thinking] = 9724948u,
				[SessionActivity.Tool] = 9724948u,
				[SessionActivity.Streaming] = 9724948u,
				[SessionActivity.Starting] = 9724948u,
				[SessionActivity.Done] = 2038035u,
				[SessionActivity.Error] = 11744298u,
				[SessionActivity.Compacting] = 9071162u,
				[SessionActivity.Idle] = 10129025u,
				[SessionActivity.Offline] = 10129025u,
				[SessionActivity.Empty] = 10129025u,
				[SessionActivity.WaitingQuestion] = 11690014u,
			},
			Bg = 723208u,
			Text = 15919324u,
			TextDim = 10720386u,
			TextFaint = 7036754u,
			Hair = 2301208u,
			PipEmpty = 2761760u,
		};
		return reference;
	}

	/// <summary>An explicit state colour resolved against the recipe's reference stop.</summary>
	private sealed record StateOverride(
		uint Colour,
		double InputChroma,
		double Hue,
		double Chroma,
		double Lightness,
		double ReferenceL,
		double Slope,
		double Direction);

	/// <summary>
	/// The family decides which hue a colour drifts from, how its chroma is scaled and how steep an
	/// explicit state colour's hue slope is.
	/// </summary>
	private enum Family
	{
		Adapter = 0,
		Attention = 1,
		Error = 2,
	}

	/// <summary>
	/// Error is checked first, so it is never treated as Attention. Waiting states are Attention,
	/// and every other activity is Adapter.
	/// </summary>
	private static Family FamilyOf(SessionActivity s)
	{
		if (s == SessionActivity.Error)
		{
			return Family.Error;
		}

		return SessionActivityExtensions.IsWaiting(s) ? Family.Attention : Family.Adapter;
	}

	/// <summary>Build from a family spec. A spec equal to <see cref="AdapterPaletteSpec.Claude"/>
	/// (after clamping chroma and lightness) returns the shipped table; every other spec
	/// derives, keeping the shipped error family and neutral surfaces, and notes waiting hues
	/// that sit too close to a reference hue.</summary>
	public static OrbPalette Make(AdapterPaletteSpec spec)
	{
		// Chroma is clamped to [0.5, 1.3], so 1.6 becomes 1.3 and 0.2 becomes 0.5.
		var chroma = Math.Min(1.3, Math.Max(0.5, spec.Chroma));
		// Lightness offset is clamped to [-0.05, 0.05].
		var lightness = Math.Min(0.05, Math.Max(-0.05, spec.Lightness));
		var normalized = spec with { Chroma = chroma, Lightness = lightness };
		// Record equality compares every member after clamping. A spec that differs from the
		// reference only by out-of-range values that clamp to the reference's values gets the
		// shared Reference instance.
		if (normalized == AdapterPaletteSpec.Claude)
		{
			return Reference;
		}

		// Generate clamps chroma and lightness again; for a normalized spec that step changes
		// nothing.
		var other = Generate(normalized);
		// The error family stays global across adapters.
		var ramps = new Dictionary<SessionActivity, uint[]>(other.Ramps) { [SessionActivity.Error] = Reference.Ramps[SessionActivity.Error] };
		var accent = new Dictionary<SessionActivity, uint>(other.Accent) { [SessionActivity.Error] = Reference.Accent[SessionActivity.Error] };
		var chipGlow = new Dictionary<SessionActivity, uint>(other.ChipGlow) { [SessionActivity.Error] = Reference.ChipGlow[SessionActivity.Error] };
		var chipGlowHi = new Dictionary<SessionActivity, uint>(other.ChipGlowHi) { [SessionActivity.Error] = Reference.ChipGlowHi[SessionActivity.Error] };
		var chipTagDark = new Dictionary<SessionActivity, uint>(other.ChipTagDark) { [SessionActivity.Error] = Reference.ChipTagDark[SessionActivity.Error] };
		var chipTagLight = new Dictionary<SessionActivity, uint>(other.ChipTagLight) { [SessionActivity.Error] = Reference.ChipTagLight[SessionActivity.Error] };
		// Generate's warnings come first; proximity notes are appended after them.
		var notes = new List<string>(other.Notes);
		// With an anchored attention hue, the waiting family sits on the shipped hue by design, so
		// proximity is not checked.
		if (!spec.AnchorAttention)
		{
			var inv = System.Globalization.CultureInfo.InvariantCulture;
			var pairs = new List<(double dE, string note)>();
			foreach (var semantic in (SessionActivity[])[SessionActivity.WaitingPermission, SessionActivity.WaitingQuestion])
			{
				// Index 2 is the hi stop, the same index the references use.
				var hi = ramps[semantic][2];
				foreach (var (refLabel, refHex, refSpec) in ProximityReferences.Value)
				{
					// Entries built from the spec being made are skipped, so a built-in spec is
					// never flagged against its own hues.
					if (refSpec == normalized)
					{
						continue;
					}

					// Only pairs closer than ProximityDeltaE (10) are kept; a pair at exactly 10
					// is dropped.
					var dE = OkLabMath.DeltaE(hi, refHex);
					if (dE >= ProximityDeltaE)
					{
						continue;
					}

					// The note also reports deltaE under simulated deuteranopia and protanopia for
					// the same pair.
					pairs.Add((dE, string.Format(
						inv,
						"proximity: {0} hi #{1} is {2:F1} deltaE from {3} #{4} (deutan {5:F1}, protan {6:F1}; Machado 2009): pick another attentionHue",
						ExternalAdapterSource.ActivityName(semantic),
						hi.ToString("x6", inv),
						dE,
						refLabel,
						refHex.ToString("x6", inv),
						OkLabMath.DeltaE(hi, refHex, OkLabMath.Cvd.Deutan),
						OkLabMath.DeltaE(hi, refHex, OkLabMath.Cvd.Protan))));
				}
			}

			// Only the three closest pairs across both waiting states are kept. OrderBy is stable,
			// so equal distances keep permission-before-question order; five close pairs give
			// three notes.
			notes.AddRange(from p in pairs.OrderBy(p => p.dE).Take(3) select p.note);
		}

		// Hues, direction and caret come from the derivation, and neutrals come from Reference.
		return new OrbPalette
		{
			RequestedHue = other.RequestedHue,
			BaseHue = other.BaseHue,
			Direction = other.Direction,
			Ramps = ramps,
			Accent = accent,
			Caret = other.Caret,
			ChipGlow = chipGlow,
			ChipGlowHi = chipGlowHi,
			ChipTagDark = chipTagDark,
			ChipTagLight = chipTagLight,
			Bg = Reference.Bg,
			Text = Reference.Text,
			TextDim = Reference.TextDim,
			TextFaint = Reference.TextFaint,
			Hair = Reference.Hair,
			PipEmpty = Reference.PipEmpty,
			Notes = notes,
		};
	}

	/// <summary>
	/// The local functions below capture spec, h0, dir, ha, da, chromaScale, workScale and notes.
	/// ha, da and workScale must be set before the first call to AttentionHiChroma or Emit, because
	/// those functions read them at call time.
	/// </summary>
	private static OrbPalette Generate(AdapterPaletteSpec spec)
	{
		var inv = System.Globalization.CultureInfo.InvariantCulture;
		var notes = new List<string>();
		var chromaScale = Math.Min(1.3, Math.Max(0.5, spec.Chroma));
		var dL = Math.Min(0.05, Math.Max(-0.05, spec.Lightness));
		var baseHue = AdapterPaletteSpec.Wrap360(spec.BaseHue);
		var h0 = AdapterPaletteSpec.PushedOutOfErrorBand(baseHue);
		// RequestedHue keeps the wrapped requested hue, while BaseHue records the pushed h0.
		if (h0 != baseHue)
		{
			notes.Add(string.Format(
				inv,
				"baseHue {0:F1} is inside the error band ({1:F1} +/- {2:F0}): pushed to {3:F1}",
				baseHue,
				ErrorBandCenter,
				ErrorBandMargin,
				h0));
		}

		// Drift direction: away from the error band, as seen from h0.
		var dir = AdapterPaletteSpec.Arc(h0, ErrorBandCenter) > 0 ? 1 : -1;
		// ha and da are the hue and drift direction for the attention family, kept separate from
		// h0 and dir.
		double ha, da;
		// Anchored attention uses the shipped BaseHue and Direction (79.85, -1).
		if (spec.AnchorAttention)
		{
			// Attention stays anchored on the shipped hue.
			ha = 79.85;
			da = -1;
		}
		else
		{
			// AttentionHue is nullable; the property pattern `{ }` matches any non-null value.
			switch (spec.AttentionHue)
			{
				case { } requestedAttention:
				{
					// An authored attention hue; one inside the error/terracotta span is pushed out.
					var requested = AdapterPaletteSpec.Wrap360(requestedAttention);
					var authored = AdapterPaletteSpec.ResolvedAttentionHue(requestedAttention);
					// Compared by arc distance rather than ==, so hues that differ only by
					// wrap-around are not reported as pushed.
					if (Math.Abs(AdapterPaletteSpec.Arc(authored, requested)) > 1e-9)
					{
						notes.Add(string.Format(
							inv,
							"attentionHue {0:F1} is inside the error/Claude-terracotta span ({1:F1}-{2:F1}): pushed to {3:F1}",
							requested,
							18.9,
							55.0,
							authored));
					}

					// Direction is taken from the authored hue, not from h0, so attention drifts
					// away from the band on its own side.
					var attentionDir = AdapterPaletteSpec.Arc(authored, ErrorBandCenter) > 0 ? 1 : -1;
					// The attention base is placed AttentionHiOffset on the error-band side of the
					// authored hue, and RawHue then drifts stops away from the band by da.
					ha = AdapterPaletteSpec.Wrap360(authored - attentionDir * PaletteConstants.AttentionHiOffset);
					da = attentionDir;
					break;
				}

				// With no authored hue, the attention family shares the base hue and direction.
				default:
					ha = h0;
					da = dir;
					break;
			}
		}

		// Only the salience guard below lowers workScale; it never rises above chromaScale.
		var workScale = chromaScale;

		// Salience guard: the waiting hi must out-chroma the workload hi by 12%; when the gamut
		// caps the waiting chroma, the workload family's chroma is scaled down instead.
		var waitHiChroma = new[] { SessionActivity.WaitingPermission, SessionActivity.WaitingQuestion }
			.Min(s => AttentionHiChroma(s));
		// The strongest recipe chroma among the workload hi stops, before any scaling.
		var ceiling = new[] { SessionActivity.Thinking, SessionActivity.Tool, SessionActivity.Streaming }
			.Max(s => PaletteRecipe.Ramps[s][2].C);
		// Example: ceiling 0.15, chromaScale 1.0, waitHiChroma 0.14. Since 0.14 < 0.168, workScale
		// becomes 0.14 / 0.168 ≈ 0.83, so a workload hi reaches at most 0.125 and waiting keeps a
		// 1.12 ratio.
		if (waitHiChroma < 1.12 * ceiling * chromaScale)
		{
			workScale = waitHiChroma / (1.12 * ceiling);
			notes.Add(string.Format(
				inv,
				"salience guard: attention hi capped at C {0:F3} by the gamut; adapter-family chroma x{1:F2}",
				waitHiChroma,
				workScale / chromaScale));
		}

		// Ramps.
		var ramps = new Dictionary<SessionActivity, uint[]>
		{
			[SessionActivity.Empty] = [723208u],
		};
		// Only activities with a recipe shape get a ramp. Empty keeps its one-stop preset unless
		// the recipe also defines it.
		foreach (var s in Enum.GetValues<SessionActivity>())
		{
			if (!PaletteRecipe.Ramps.TryGetValue(s, out var shape))
			{
				continue;
			}

			// Stop 0 is emitted unlit, so it ignores the lightness offset; the other stops are
			// lit.
			ramps[s] = shape.Select((_, i) => Emit(s, shape[i], i > 0, $"ramp.{ExternalAdapterSource.ActivityName(s)}.{i}", ramp: true)).ToArray();
		}

		// Dark surfaces the accents must read on.
		uint[] surfaces = [723208u, 1512207u];

		// Accent: the tray swatch and the state colour.
		var accent = new Dictionary<SessionActivity, uint>
		{
			[SessionActivity.Idle] = 10720386u,
			[SessionActivity.Offline] = 7036754u,
			[SessionActivity.Empty] = 7036754u,
		};
		// Accents are lifted in lightness until they reach 4.5:1 on both dark surfaces. Recipe
		// entries replace the Idle, Offline and Empty presets.
		foreach (var s in Enum.GetValues<SessionActivity>())
		{
			if (PaletteRecipe.Accent.TryGetValue(s, out var shape))
			{
				accent[s] = EmitAnchored(s, shape, surfaces, darker: false, "accent." + ExternalAdapterSource.ActivityName(s));
			}
		}

		// An explicit, chromatic idle/offline colour also sets that state's accent.
		foreach (var idleLike in (SessionActivity[])[SessionActivity.Idle, SessionActivity.Offline])
		{
			// Skipped when there is no explicit colour, when the colour is near grey (chroma below
			// 0.02), or when the state has no recipe ramp (ResolveStateOverride then returns
			// null).
			if (spec.EffectiveStateColor(idleLike) is not { } rawStateColor)
			{
				continue;
			}

			var (_, rawChroma, _) = OkLabMath.Lch(rawStateColor);
			if (rawChroma < 0.02)
			{
				continue;
			}

			if (ResolveStateOverride(idleLike) is not { } applied)
			{
				continue;
			}

			// Emit multiplies the shape's chroma by applied.Chroma once more. With applied.Chroma
			// 2.0, the shape asks 0.13 and Emit wants 0.13 × 2.0 = 0.26 before the gamut clamp.
			accent[idleLike] = EmitAnchored(
				idleLike,
				new PaletteShape(0.78, 0.1 * Math.Min(applied.Chroma, 1.3), null),
				surfaces,
				false,
				"accent." + ExternalAdapterSource.ActivityName(idleLike));
		}

		// Chips: each takes its recipe's source activity and shape, coloured through the chip's own state.
		var chipGlow = new Dictionary<SessionActivity, uint>
		{
			[SessionActivity.Empty] = 2761760u,
		};
		// source.Item1 supplies the activity whose family and hue drift are used. overrideState
		// routes any explicit colour through the chip's own state s.
		foreach (var s in Enum.GetValues<SessionActivity>())
		{
			if (PaletteRecipe.ChipGlow.TryGetValue(s, out var source))
			{
				chipGlow[s] = Emit(source.Item1, source.Item2, lit: true, "chipGlow." + ExternalAdapterSource.ActivityName(s), overrideState: s);
			}
		}

		var chipGlowHi = new Dictionary<SessionActivity, uint>
		{
			[SessionActivity.Empty] = 3813931u,
		};
		foreach (var s in Enum.GetValues<SessionActivity>())
		{
			if (PaletteRecipe.ChipGlowHi.TryGetValue(s, out var source))
			{
				chipGlowHi[s] = Emit(source.Item1, source.Item2, lit: true, "chipGlowHi." + ExternalAdapterSource.ActivityName(s), overrideState: s);
			}
		}

		var chipTagDark = new Dictionary<SessionActivity, uint>
		{
			[SessionActivity.Idle] = 7037013u,
			[SessionActivity.Offline] = 7037013u,
			[SessionActivity.Empty] = 7037013u,
		};
		// Tags on the dark chip surface are lifted until they reach 4.5:1 against that one
		// surface.
		foreach (var s in Enum.GetValues<SessionActivity>())
		{
			if (PaletteRecipe.ChipTagDark.TryGetValue(s, out var source))
			{
				chipTagDark[s] = EmitAnchored(source.Item1, source.Item2, [1512207u], darker: false, "chipTagDark." + ExternalAdapterSource.ActivityName(s), s);
			}
		}

		var chipTagLight = new Dictionary<SessionActivity, uint>
		{
			[SessionActivity.Idle] = 10129025u,
			[SessionActivity.Offline] = 10129025u,
			[SessionActivity.Empty] = 10129025u,
			[SessionActivity.Done] = 2038035u,
		};
		// Tags on the light surface are darkened (darker: true) instead.
		foreach (var s in Enum.GetValues<SessionActivity>())
		{
			if (PaletteRecipe.ChipTagLight.TryGetValue(s, out var source))
			{
				chipTagLight[s] = EmitAnchored(source.Item1, source.Item2, [16776697u], darker: true, "chipTagLight." + ExternalAdapterSource.ActivityName(s), s);
			}
		}

		// Any explicit Done colour, even a grey one, rebuilds the light tag from Done's accent
		// shape; Emit applies the override because the state is Done.
		if (spec.EffectiveStateColor(SessionActivity.Done) is not null)
		{
			chipTagLight[SessionActivity.Done] = EmitAnchored(
				SessionActivity.Done,
				PaletteRecipe.Accent[SessionActivity.Done],
				[16776697u],
				darker: true,
				"chipTagLight.done");
		}

		// An explicit idle/offline colour also sets that state's chip tags.
		foreach (var idleLike in (SessionActivity[])[SessionActivity.Idle, SessionActivity.Offline])
		{
			// Uses the same gating as the idle/offline accent loop above.
			if (spec.EffectiveStateColor(idleLike) is not { } rawStateColor)
			{
				continue;
			}

			var (_, rawChroma, _) = OkLabMath.Lch(rawStateColor);
			if (rawChroma < 0.02)
			{
				continue;
			}

			if (ResolveStateOverride(idleLike) is not { } applied)
			{
				continue;
			}

			// L 0.75 suits the dark tag; the light tag starts at 0.54 and darkens from there.
			var state = new PaletteShape(0.75, 0.1 * Math.Min(applied.Chroma, 1.3), null);
			chipTagDark[idleLike] = EmitAnchored(idleLike, state, [1512207u], darker: false, "chipTagDark." + ExternalAdapterSource.ActivityName(idleLike));
			chipTagLight[idleLike] = EmitAnchored(idleLike, state with { L = 0.54 }, [16776697u], darker: true, "chipTagLight." + ExternalAdapterSource.ActivityName(idleLike));
		}

		// Salience warnings (non-fatal): permission hi against thinking hi.
		var (_, thinkingChroma, thinkingHue) = OkLabMath.Lch(ramps[SessionActivity.Thinking][2]);
		var (_, waitChroma, waitHue) = OkLabMath.Lch(ramps[SessionActivity.WaitingPermission][2]);
		var hueGap = Math.Abs(AdapterPaletteSpec.Arc(thinkingHue, waitHue));
		if (waitChroma < 1.1 * thinkingChroma || hueGap < 30)
		{
			notes.Add(string.Format(
				inv, "salience: permission hi C {0:F3} vs thinking hi C {1:F3} (ratio {2:F2}), hue gap {3:F0} deg",
				waitChroma, thinkingChroma, waitChroma / thinkingChroma, hueGap));
		}

		// A derived waiting hue in the calm arc reads as OK/info; an explicit attentionHue fixes it.
		if (!spec.AnchorAttention && spec.AttentionHue is null && waitHue is >= 80 and <= 280)
		{
			notes.Add(string.Format(inv, "attention: derived waiting hue {0:F1} is in the calm arc (80-280, reads OK/info or next to Claude gold): set attentionHue", waitHue));
		}

		// The question state's chips follow its own ramp; its light tag darkens until it
		// reads on the light surface.
		var questionAccent = accent[SessionActivity.WaitingQuestion];
		// These overwrite whatever the chip loops produced for the question state.
		chipGlow[SessionActivity.WaitingQuestion] = ramps[SessionActivity.WaitingQuestion][2];
		chipGlowHi[SessionActivity.WaitingQuestion] = ramps[SessionActivity.WaitingQuestion][3];
		chipTagDark[SessionActivity.WaitingQuestion] = questionAccent;
		var (uL, uC, uH) = OkLabMath.Lch(questionAccent);
		var questionTagLight = questionAccent;
		// Lowers L by 0.005 per step and re-clamps chroma each time, until the colour reaches
		// 4.5:1 on the light surface or L reaches 0.02. The first check tests the unmodified
		// accent.
		while (OkLabMath.Contrast(questionTagLight, 16776697u) < 4.5 && uL > 0.02)
		{
			uL -= 0.005;
			questionTagLight = OkLabMath.Hex(uL, OkLabMath.ClampChroma(uL, uC, uH), uH);
		}

		chipTagLight[SessionActivity.WaitingQuestion] = questionTagLight;

		// Caret reads the Streaming accent, which must exist in PaletteRecipe.Accent or the
		// indexer throws.
		return new OrbPalette
		{
			RequestedHue = baseHue,
			BaseHue = h0,
			Direction = dir,
			Ramps = ramps,
			Accent = accent,
			Caret = accent[SessionActivity.Streaming],
			ChipGlow = chipGlow,
			ChipGlowHi = chipGlowHi,
			ChipTagDark = chipTagDark,
			ChipTagLight = chipTagLight,
			Bg = 723208u,
			Text = 15919324u,
			TextDim = 10720386u,
			TextFaint = 7036754u,
			Hair = 2301208u,
			PipEmpty = 2761760u,
			Notes = notes,
		};

		// Gamut-clamped chroma of a waiting activity's hi stop.
		double AttentionHiChroma(SessionActivity s)
		{
			// Attention hi stops use chromaScale, not workScale, because the guard limits the
			// workload family only.
			var hi = PaletteRecipe.Ramps[s][2];
			return OkLabMath.ClampChroma(hi.L, hi.C * chromaScale, RawHue(s, hi));
		}

		// An explicit state colour owns hue, chroma and lightness offset of its state.
		StateOverride ResolveStateOverride(SessionActivity semantic)
		{
			// Returns null when there is no explicit colour or the state has no recipe ramp. It is
			// recomputed on every Emit call.
			if (spec.EffectiveStateColor(semantic) is not { } rawStateColor ||
				!PaletteRecipe.Ramps.TryGetValue(semantic, out var shape))
			{
				return null;
			}

			var (inputL, inputChroma, inputHue) = OkLabMath.Lch(rawStateColor);
			var reference = shape[2];
			// Below 0.002 chroma the colour counts as grey: hue 0 and a chroma multiplier of 0, so
			// every stop derived from it is grey.
			var achromatic = inputChroma < 0.002;
			var family = FamilyOf(semantic);
			// Example: input L 0.70 and C 0.12 against reference L 0.75 and C 0.08 give Chroma 1.5
			// (clamped to [0, 2.5]) and Lightness -0.05 (clamped to ±0.08). The slopes 32 and 8
			// match those in RawHue.
			return new StateOverride(
				Colour: rawStateColor,
				InputChroma: inputChroma,
				Hue: achromatic ? 0 : inputHue,
				Chroma: achromatic ? 0 : Math.Min(2.5, Math.Max(0, inputChroma / reference.C)),
				Lightness: Math.Min(0.08, Math.Max(-0.08, inputL - reference.L)),
				ReferenceL: reference.L,
				Slope: family == Family.Attention ? 32 : 8,
				Direction: family == Family.Attention ? da : dir);
		}

		// Error stays on the error hue; attention drifts from the attention hue, every other
		// activity from the base hue, by the recipe's offset or a lightness-driven drift.
		double RawHue(SessionActivity s, PaletteShape t)
		{
			// `??` binds looser than `-`, so an explicit R replaces the whole drift term, and
			// Redward[s] is needed only when R is null. Example (Adapter): h0 200, dir -1, Redward
			// 10, L 0.85 gives 10 - 0.8 = 9.2, so the hue is 190.8.
			return FamilyOf(s) switch
			{
				Family.Attention => AdapterPaletteSpec.Wrap360(ha + da * (t.R ?? PaletteConstants.Redward[s] - 32 * (t.L - 0.75))),
				Family.Error => ErrorBandCenter,
				_ => AdapterPaletteSpec.Wrap360(h0 + dir * (t.R ?? PaletteConstants.Redward[s] - 8 * (t.L - 0.75))),
			};
		}

		uint Emit(SessionActivity s, PaletteShape t, bool lit, string tag, bool ramp = false, SessionActivity? overrideState = null)
		{
			var family = FamilyOf(s);
			var calmState = overrideState ?? s;
			var stateOverride = ResolveStateOverride(calmState);
			double l, chromaWanted, hue;
			if (stateOverride is not null)
			{
				// A calm ramp is a gradient stop for idle or offline.
				var calmRamp = ramp && (calmState is SessionActivity.Idle or SessionActivity.Offline);
				// An exact double comparison: a stop whose L equals the reference stop's L (stop 2
				// of the same shape) returns the explicit colour unchanged.
				if (calmRamp && t.L == stateOverride.ReferenceL)
				{
					return stateOverride.Colour;
				}

				// The explicit lightness offset moves only lit ramp stops, clamped to [0.02,
				// 0.985]; chips and accents keep t.L.
				l = ramp && lit
					? Math.Min(0.985, Math.Max(0.02, t.L + stateOverride.Lightness))
					: t.L;
				// Calm ramps never exceed the input colour's own chroma.
				chromaWanted = calmRamp
					? Math.Min(t.C * stateOverride.Chroma, stateOverride.InputChroma)
					: t.C * stateOverride.Chroma;
				// Example: Hue 300, Direction 1, Slope 8, L 0.85, ReferenceL 0.75 gives 300 - 0.8
				// = 299.2.
				hue = AdapterPaletteSpec.Wrap360(stateOverride.Hue - stateOverride.Direction * stateOverride.Slope * (t.L - stateOverride.ReferenceL));
			}
			else
			{
				// Only lit Adapter colours take the spec's lightness offset, clamped to [0.02,
				// 0.99].
				l = family == Family.Adapter && lit ? Math.Min(0.99, Math.Max(0.02, t.L + dL)) : t.L;
				// Error keeps recipe chroma, Adapter uses the guard-limited workScale, and
				// Attention uses chromaScale.
				chromaWanted = family == Family.Error ? t.C : t.C * (family == Family.Adapter ? workScale : chromaScale);
				hue = RawHue(s, t);
			}

			var chroma = OkLabMath.ClampChroma(l, chromaWanted, hue);
			// Only clamps that remove more than 0.004 chroma are noted.
			if (chromaWanted - chroma > 0.004)
			{
				notes.Add(string.Format(inv, "gamut: {0} chroma {1:F3} -> {2:F3} at L {3:F3} H {4:F1}", tag, chromaWanted, chroma, l, hue));
			}

			return OkLabMath.Hex(l, chroma, hue);
		}

		// Emits a colour and walks its lightness until it reaches 4.5:1 against every surface
		// (at most 80 steps).
		uint EmitAnchored(SessionActivity s, PaletteShape t, uint[] surfaces, bool darker, string tag, SessionActivity? overrideState = null)
		{
			// Each step moves L by 0.005, so 80 steps shift it by at most 0.4. If contrast still
			// fails after that, the last colour is returned anyway. Every retry calls Emit again,
			// which can add another gamut note. Colours are always emitted lit.
			var l = t.L;
			var hex = Emit(s, t with { L = l }, lit: true, tag, overrideState: overrideState);
			var tries = 0;
			while (surfaces.Any(surface => OkLabMath.Contrast(hex, surface) < 4.5) && tries < 80)
			{
				l += darker ? -0.005 : 0.005;
				tries++;
				hex = Emit(s, t with { L = l }, lit: true, tag, overrideState: overrideState);
			}

			// Records the original and final L whenever at least one step was taken.
			if (tries > 0)
			{
				notes.Add(string.Format(inv, "wcag: {0} L {1:F3} -> {2:F3}", tag, t.L, l));
			}

			return hex;
		}
	}

	/// <summary>The thinking accent a spec implies.</summary>
	public static uint ThinkingAccent(AdapterPaletteSpec spec) =>
		Make(spec).Accent.GetValueOrDefault(SessionActivity.Thinking, 14263361u);
}
