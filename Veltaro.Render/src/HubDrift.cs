namespace Veltaro.Render;

/// <summary>
/// The standing surround's idleness cue: whether any peer is busy at all, and the slow
/// ambient drift of the ground field painted behind it.
///
/// The field is a pure function of a palette, a status, a size and a discrete phase of the clock.
/// </summary>
public static class HubDrift
{
    /// <summary>
    /// The slow drift's period in seconds.
    /// </summary>
    public const double Period = 32.0;

    /// <summary>
    /// The drift's quantum: <see cref="Steps"/> phases over <see cref="Period"/>, one second each.
    /// Between steps the field is its held phase.
    /// </summary>
    public const int Steps = 32;

    /// <summary>
    /// The drift's discrete phase: <c>floor(t / (<see cref="Period"/> / <see cref="Steps"/>)) mod
    /// <see cref="Steps"/></c> over the monotonic clock. A still field or a non-finite clock
    /// is phase 0.
    /// </summary>
    public static int Phase(double clockSeconds, bool still)
    {
        if (still || !double.IsFinite(clockSeconds))
            return 0;
        var step = (int)Math.Floor(clockSeconds / (Period / Steps));
        var m = step % Steps;
        // C# remainder keeps the dividend's sign, so a negative clock is wrapped back into 0..31.
        // For example, -0.5 s gives step -1, which becomes phase 31, and 70.4 s gives step 70,
        // which is phase 6.
        return m >= 0 ? m : m + Steps;
    }

    /// <summary>Whether any peer in <paramref name="hub"/> - or the focused agent alone, with
    /// no hub - is in a WORKING state.</summary>
    public static bool AnyWorking(HubState? hub, string focusedStatus)
    {
        // With no hub, only the focused agent's own status decides.
        if (hub is null) return Working.Contains(focusedStatus);
        // A WORKING status that is absent from the counts, or has a count of zero, does not count.
        return Working.Any(w => hub.Counts.TryGetValue(w, out var n) && n > 0);
    }

    /// <summary>The activity state a hub's peers are keyed by: waiting beats working, any
    /// working peer is thinking, and none at all (or no hub) is idle.</summary>
    public static string ActivityOf(HubState? hub) =>
        hub is null ? "idle" : hub.Waiting > 0 ? "waitingPermission" : hub.Working > 0 ? "thinking" : "idle";

    /// <summary>Paint the key's wash at a DISCRETE <paramref name="phase"/>: the field
    /// <see cref="FieldImage"/> composes, through the key wash.</summary>
    public static void Field(AgentPalette palette, string status, int phase, int width, int height, int[] o)
    {
        // The caller-facing image is disposed here once the wash has read it.
        using var small = FieldImage(palette, status, phase);
        FocusGround.KeyWash(small, palette, width, height, o);
    }

    /// <summary>The discrete phase's small field, 32 x 8: the palette's ground with two soft
    /// blobs, the idle accent and the status accent, drifting with the phase.</summary>
    public static SkiaSharp.SKImage FieldImage(AgentPalette palette, string status, int phase)
    {
        var bg = palette.Bg;
        var idle = palette.Accent("idle");
        // An idle status draws both blobs in the idle accent.
        var ink = status == "idle" ? idle : palette.Accent(status);
        // Phase maps onto one full turn over the 32 phases, so phase 8 is a quarter turn (t =
        // π/2).
        var t = 2 * Math.PI * phase / Period;
        var small = new int[32 * 8];
        // The ground is forced fully opaque whatever alpha the palette's colour carries.
        System.Array.Fill(small, unchecked((int)(0xFF000000u | (bg & 0xFFFFFF))));
        double radius = 8 * 1.8;
        // Each blob circles its home column on an ellipse; the second blob lags the first by 2.1.
        void Glow(uint at, double x0, double alpha, double lag)
        {
            var cx = (x0 + 0.12 * Math.Sin(t + lag)) * Period;
            var cy = (0.5 + 0.25 * Math.Cos(t + lag)) * 8;
            for (var x = 0; x < 8; x++)
            for (var y = 0; y < 32; y++)
            {
                // x walks the 8 rows and y the 32 columns, so the row-major index is x * 32 + y.
                var dr = y + 0.5 - cx;
                var dc = x + 0.5 - cy;
                var d = Math.Sqrt(dr * dr + dc * dc);
                // Influence falls off linearly from alpha at the centre to zero at radius 14.4. A
                // pixel 7.2 away from the first blob takes 0.08 of the idle accent.
                var k = d >= radius ? 0.0 : alpha * (1 - d / radius);
                if (k <= 0) continue;
                var i = x * 32 + y;
                var b = small[i];
                var nr = (b >> 16) & 0xFF;
                var ng = (b >> 8) & 0xFF;
                var nb = b & 0xFF;
                small[i] = unchecked((int)(0xFF000000u
                    | ((uint)KMath.Clamp255((long)Math.Round(nr + (((at >> 16) & 0xFF) - nr) * k)) << 16)
                    | ((uint)KMath.Clamp255((long)Math.Round(ng + (((at >> 8) & 0xFF) - ng) * k)) << 8)
                    | (uint)KMath.Clamp255((long)Math.Round(nb + ((at & 0xFF) - nb) * k))));
            }
        }
        // Order matters: the status blob blends over the idle blob where they overlap.
        Glow(idle, 0.3, 0.16, 0.0);
        Glow(ink, 0.7, 0.12, 2.1);
        var img = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(32, 8, SkiaSharp.SKColorType.Bgra8888, SkiaSharp.SKAlphaType.Opaque));
        for (var r = 0; r < 8; r++)
        for (var c = 0; c < 32; c++)
        {
            var px = small[r * 32 + c];
            img.SetPixel(c, r, new SkiaSharp.SKColor((byte)((px >> 16) & 0xFF), (byte)((px >> 8) & 0xFF), (byte)(px & 0xFF)));
        }
        // The bitmap is disposed once the image has been made from it. The returned image belongs
        // to the caller.
        var i2 = SkiaSharp.SKImage.FromBitmap(img);
        img.Dispose();
        return i2;
    }

    /// <summary>The statuses that count as working.</summary>
    public static readonly HashSet<string> Working = new() { "thinking", "tool", "streaming" };
}
