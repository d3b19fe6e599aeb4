/*
 * Holds the colour tuning for session states: hue constants in degrees with helpers that wrap,
 * measure and move hues, then per-activity tables of lightness and chroma shapes. PaletteRecipe
 * stores a ramp of shapes per activity, an accent shape per activity, and chip tables that pair
 * each chip state with the activity whose hue family colours it and the shape it takes. All tables
 * are static dictionaries keyed by SessionActivity and filled once during type initialization, and
 * several chip entries read Ramps stops directly. A state missing from a table has no entry, so an
 * indexer lookup throws for it.
 */
namespace Veltaro.Sessions;

/// <summary>
/// S builds shapes with the third value left null; only some chip-table entries supply one, and it
/// may be negative.
/// </summary>
public sealed record PaletteShape(double L, double C, double? R = null);

public static class PaletteConstants
{
    public const double ClaudeHue = 79.8500;
    public const double ErrorHue = 30.9000;
    public const double ErrorBand = 45.0000;
    public const double SlopeAdapter = 8.0000;
    public const double SlopeAttention = 32.0000;
    public const double PivotL = 0.7500;
    public const double MinContrast = 4.5;
    public const uint Bg = 0x0B0908;
    public const uint PopoverSurface = 0x17130F;
    public const uint PopoverLight = 0xFFFDF9;

    /// <summary>
    /// C# % keeps the dividend's sign, so -30 % 360 is -30, lifted to 330; 725 gives 5. The result
    /// always lies in [0, 360).
    /// </summary>
    public static double Wrap360(double h)
    {
        var r = h % 360.0;
        return r < 0 ? r + 360 : r;
    }

    /// <summary>
    /// The signed shortest turn from a to b, in [-180, 180). For a = 350 and b = 10: Wrap360(-160)
    /// is 200, and 200 - 180 gives +20 rather than -340. Exactly opposite hues give -180.
    /// </summary>
    public static double Arc(double a, double b) =>
        Wrap360(b - a + 180) - 180;

    /// <summary>
    /// Hues at least ErrorBand away from ErrorHue are returned as given, without wrapping. Hues
    /// inside the band move to whichever edge is on their side: 20 gives Arc = +10.9, so the result
    /// is 30.9 - 45 wrapped to 345.9; 40 gives Arc = -9.1, so the result is 75.9.
    /// </summary>
    public static double PushedOutOfErrorBand(double h)
    {
        if (Math.Abs(Arc(h, ErrorHue)) >= ErrorBand) return h;
        // A hue exactly on ErrorHue has Arc 0, which is not positive, so it goes to the upper
        // edge, 75.9.
        return Wrap360(ErrorHue + (Arc(h, ErrorHue) > 0 ? -ErrorBand : ErrorBand));
    }

    /// <summary>
    /// Wraps first, then snaps any hue strictly inside (18.9, 55.0) to the nearer end; 36.95 is the
    /// midpoint. For example, 30 gives 18.9 and 40 gives 55.0. The endpoints themselves pass
    /// through unchanged.
    /// </summary>
    public static double ResolvedAttentionHue(double h)
    {
        var x = Wrap360(h);
        if (!(x > 18.9 && x < 55.0)) return x;
        return x < 36.95
            ? 18.9
            : 55.0;
    }

    /// <summary>
    /// There is no Error key, so indexing this with Error, or with any unlisted state, throws
    /// KeyNotFoundException.
    /// </summary>
    public static readonly IReadOnlyDictionary<SessionActivity, double> Redward = new Dictionary<SessionActivity, double>
    {
        [SessionActivity.Idle] = 1.4,
        [SessionActivity.Starting] = -2.0,
        [SessionActivity.Thinking] = 2.5,
        [SessionActivity.Tool] = 0.7,
        [SessionActivity.Streaming] = -3.1,
        [SessionActivity.WaitingPermission] = 33.0,
        [SessionActivity.WaitingQuestion] = 29.5,
        [SessionActivity.Done] = 1.4,
        [SessionActivity.Compacting] = -5.7,
        [SessionActivity.Offline] = 9.8,
    };
    public static readonly double AttentionHiOffset = 36.2928;
}

public static class PaletteRecipe
{
    public const uint Text = 0xF2E8DC;
    public const uint TextDim = 0xA39482;
    public const uint TextFaint = 0x6B5F52;
    public const uint Hair = 0x231D18;
    public const uint PipEmpty = 0x2A2420;

    /// <summary>
    /// Shorthand for a shape with no third value, used throughout the tables below.
    /// </summary>
    private static PaletteShape S(double l, double c) => new(l, c);

    /// <summary>
    /// Declared before the chip tables because static initializers run in textual order and those
    /// tables index into it. If it were moved below them, it would still be null when they are
    /// built, and type initialization would fail. Lightness rises stop by stop in every ramp.
    /// Offline has four stops and the others have five, so code indexing [4] must not assume
    /// Offline has one.
    /// </summary>
    public static readonly IReadOnlyDictionary<SessionActivity, PaletteShape[]> Ramps = new Dictionary<SessionActivity, PaletteShape[]>
    {
        [SessionActivity.Idle] = [S(0.1829, 0.0167), S(0.3025, 0.0427), S(0.5323, 0.0802), S(0.7385, 0.0911), S(0.8812, 0.0641)],
        [SessionActivity.Starting] = [S(0.2098, 0.0228), S(0.4066, 0.0607), S(0.6921, 0.0822), S(0.8915, 0.0681), S(0.9754, 0.0256)],
        [SessionActivity.Thinking] = [S(0.2068, 0.0314), S(0.4229, 0.0803), S(0.7507, 0.1295), S(0.8410, 0.1196), S(0.9608, 0.0456)],
        [SessionActivity.Tool] = [S(0.2068, 0.0314), S(0.4353, 0.0821), S(0.7672, 0.1303), S(0.8595, 0.1174), S(0.9681, 0.0409)],
        [SessionActivity.Streaming] = [S(0.2261, 0.0290), S(0.4922, 0.0846), S(0.7898, 0.1191), S(0.8883, 0.0964), S(0.9798, 0.0248)],
        [SessionActivity.WaitingPermission] = [S(0.1910, 0.0437), S(0.3666, 0.1024), S(0.6471, 0.1521), S(0.7337, 0.1396), S(0.9034, 0.0609)],
        [SessionActivity.WaitingQuestion] = [S(0.1997, 0.0396), S(0.3897, 0.0960), S(0.6677, 0.1534), S(0.7638, 0.1300), S(0.9148, 0.0612)],
        [SessionActivity.Done] = [S(0.2054, 0.0150), S(0.4251, 0.0364), S(0.7763, 0.0560), S(0.9201, 0.0297), S(0.9862, 0.0142)],
        [SessionActivity.Error] = [S(0.1661, 0.0435), S(0.2833, 0.0928), S(0.4669, 0.1535), S(0.5533, 0.1855), S(0.7094, 0.1509)],
        [SessionActivity.Compacting] = [S(0.1943, 0.0117), S(0.3771, 0.0293), S(0.6790, 0.0591), S(0.8434, 0.0591), S(0.9440, 0.0278)],
        [SessionActivity.Offline] = [S(0.1805, 0.0064), S(0.2768, 0.0104), S(0.3993, 0.0183), S(0.4980, 0.0193)],
    };

    /// <summary>
    /// Has no Idle or Offline entry, so callers need TryGetValue for those states. Tool and
    /// Streaming share Thinking's ramp stop 3 values, and WaitingPermission, WaitingQuestion and
    /// Done repeat their own ramp stop 3.
    /// </summary>
    public static readonly IReadOnlyDictionary<SessionActivity, PaletteShape> Accent = new Dictionary<SessionActivity, PaletteShape>
    {
        [SessionActivity.Starting] = S(0.8624, 0.0765),
        [SessionActivity.Thinking] = S(0.7979, 0.1222),
        [SessionActivity.Tool] = S(0.8410, 0.1196),
        [SessionActivity.Streaming] = S(0.8410, 0.1196),
        [SessionActivity.WaitingPermission] = S(0.7337, 0.1396),
        [SessionActivity.WaitingQuestion] = S(0.7638, 0.1300),
        [SessionActivity.Done] = S(0.9201, 0.0297),
        [SessionActivity.Error] = S(0.6683, 0.1574),
        [SessionActivity.Compacting] = S(0.8022, 0.0437),
    };

    /// <summary>
    /// Throws for a state not in Ramps; callers pass only states listed there.
    /// </summary>
    public static PaletteShape[] Ramp(SessionActivity s) => Ramps[s];

    // Chip recipes: per chip state, the activity whose hue family colours it and the shape it
    // takes (a shared stop where the shipped table reuses one). The question state's chips are
    // set from its own ramp afterwards, and the grey states keep fixed neutrals.
    public static readonly IReadOnlyDictionary<SessionActivity, (SessionActivity, PaletteShape)> ChipGlow = new Dictionary<SessionActivity, (SessionActivity, PaletteShape)>
    {
        // Tool and Streaming chips take the Thinking family and Thinking's stop 2.
        // WaitingPermission takes the WaitingQuestion family and stop 2.
        [SessionActivity.Thinking] = (SessionActivity.Thinking, Ramps[SessionActivity.Thinking][2]),
        [SessionActivity.Tool] = (SessionActivity.Thinking, Ramps[SessionActivity.Thinking][2]),
        [SessionActivity.Streaming] = (SessionActivity.Thinking, Ramps[SessionActivity.Thinking][2]),
        [SessionActivity.Starting] = (SessionActivity.Starting, new(0.7301, 0.0925, 3.44)),
        [SessionActivity.Compacting] = (SessionActivity.Compacting, new(0.7543, 0.0845, -3.74)),
        [SessionActivity.WaitingPermission] = (SessionActivity.WaitingQuestion, Ramps[SessionActivity.WaitingQuestion][2]),
        [SessionActivity.Done] = (SessionActivity.Done, Ramps[SessionActivity.Done][3]),
        [SessionActivity.Error] = (SessionActivity.Error, Ramps[SessionActivity.Error][3]),
        [SessionActivity.Idle] = (SessionActivity.Idle, new(0.5456, 0.0768, 3.75)),
        [SessionActivity.Offline] = (SessionActivity.Offline, new(0.3879, 0.0138, 16.82)),
    };
    /// <summary>
    /// Here Starting and Compacting also join the Thinking family at stop 3, unlike in ChipGlow,
    /// where they keep their own families.
    /// </summary>
    public static readonly IReadOnlyDictionary<SessionActivity, (SessionActivity, PaletteShape)> ChipGlowHi = new Dictionary<SessionActivity, (SessionActivity, PaletteShape)>
    {
        [SessionActivity.Thinking] = (SessionActivity.Thinking, Ramps[SessionActivity.Thinking][3]),
        [SessionActivity.Tool] = (SessionActivity.Thinking, Ramps[SessionActivity.Thinking][3]),
        [SessionActivity.Streaming] = (SessionActivity.Thinking, Ramps[SessionActivity.Thinking][3]),
        [SessionActivity.Starting] = (SessionActivity.Thinking, Ramps[SessionActivity.Thinking][3]),
        [SessionActivity.Compacting] = (SessionActivity.Thinking, Ramps[SessionActivity.Thinking][3]),
        [SessionActivity.WaitingPermission] = (SessionActivity.WaitingPermission, new(0.7834, 0.1065, 30.27)),
        [SessionActivity.Done] = (SessionActivity.Done, new(0.9759, 0.0232, -2.27)),
        [SessionActivity.Error] = (SessionActivity.Error, S(0.6622, 0.1511)),
        [SessionActivity.Idle] = (SessionActivity.Idle, new(0.6572, 0.0869, 3.88)),
        [SessionActivity.Offline] = (SessionActivity.Offline, new(0.4962, 0.0222, 12.57)),
    };
    /// <summary>
    /// Each tag entry keeps its own activity as the hue family. Idle, Offline and WaitingQuestion
    /// have no dark tag entry.
    /// </summary>
    public static readonly IReadOnlyDictionary<SessionActivity, (SessionActivity, PaletteShape)> ChipTagDark = new Dictionary<SessionActivity, (SessionActivity, PaletteShape)>
    {
        [SessionActivity.WaitingPermission] = (SessionActivity.WaitingPermission, new(0.7181, 0.1419, 35.63)),
        [SessionActivity.Thinking] = (SessionActivity.Thinking, new(0.7872, 0.1248, -1.58)),
        [SessionActivity.Tool] = (SessionActivity.Tool, new(0.7872, 0.1248, -1.58)),
        [SessionActivity.Streaming] = (SessionActivity.Streaming, new(0.7872, 0.1248, -1.58)),
        [SessionActivity.Starting] = (SessionActivity.Starting, new(0.7872, 0.1248, -1.58)),
        [SessionActivity.Done] = (SessionActivity.Done, Ramps[SessionActivity.Done][3]),
        [SessionActivity.Error] = (SessionActivity.Error, S(0.6114, 0.1769)),
        [SessionActivity.Compacting] = (SessionActivity.Compacting, new(0.7543, 0.0845, -3.74)),
    };
    /// <summary>
    /// Besides the states missing from ChipTagDark, Done has no light tag either. Every light tag's
    /// lightness sits between 0.51 and 0.56, below the dark tags' 0.61 to 0.92.
    /// </summary>
    public static readonly IReadOnlyDictionary<SessionActivity, (SessionActivity, PaletteShape)> ChipTagLight = new Dictionary<SessionActivity, (SessionActivity, PaletteShape)>
    {
        [SessionActivity.WaitingPermission] = (SessionActivity.WaitingPermission, new(0.5519, 0.1433, 36.32)),
        [SessionActivity.Thinking] = (SessionActivity.Thinking, new(0.5414, 0.1078, 6.07)),
        [SessionActivity.Tool] = (SessionActivity.Tool, new(0.5414, 0.1078, 6.07)),
        [SessionActivity.Streaming] = (SessionActivity.Streaming, new(0.5414, 0.1078, 6.07)),
        [SessionActivity.Starting] = (SessionActivity.Starting, new(0.5414, 0.1078, 6.07)),
        [SessionActivity.Error] = (SessionActivity.Error, S(0.5155, 0.1652)),
        [SessionActivity.Compacting] = (SessionActivity.Compacting, new(0.5456, 0.0768, 3.75)),
    };
}
