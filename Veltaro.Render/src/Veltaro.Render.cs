/*
 * Renders an animated, status-driven orb into an N×N buffer of packed 0xRRGGBB pixels.
 * OrbTransitions turns a stream of session statuses into OrbJob values, which hold the phase to
 * show and, during a cross-fade, the phase being left. OrbFrame.Render averages several time
 * sub-samples into a linear-light buffer. Each sub-sample sums separable Gaussian glows, optional
 * rings and noise modulation (NoisePlane), then maps the scalar through per-status colour ramps
 * (LinearRamp). Quantise then converts the buffer to dithered sRGB bytes through ExactSRGBByte. An
 * OrbFrame reuses its buffers and ramp cache on every call, so it renders one frame at a time.
 */
using System.Diagnostics; using System.Numerics; using System.Text;
using Veltaro.Sessions; using Veltaro.PhonePad;
using SkiaSharp;
namespace Veltaro.Render;

/// <summary>
/// One render request. The Settled threshold is written as a literal equal to OrbFrame.Transition
/// (0.6) plus one frame at OrbFrame.Fps (1/30 ≈ 0.0333), so changing either constant does not
/// update it.
/// </summary>
public sealed record OrbJob(OrbPhase Cur, OrbPhase? Prev, double MorphT0, double Seed,
                            AgentPalette Palette)
{
    /// Drops `Prev` once the morph has finished, one frame after the transition length.
    public OrbJob Settled(double t) => Prev is not null && t - MorphT0 >= 0.6333333333333333 ? this with { Prev = null } : this;
}

/// <summary>Transition bookkeeping: decides when a new status replaces the shown one and
/// keeps the previous phase around for the morph.</summary>
public sealed class OrbTransitions
{
    private string? uid;
    private OrbPhase? cur, prev;
    /// <summary>
    /// morphT0 only matters while prev is set; shownAt is when cur became visible and drives the
    /// 1.5 s minimum display time.
    /// </summary>
    private double morphT0, shownAt;
    /// <summary>
    /// Set when a different status arrived but was deferred; it changes the start time used once
    /// that status is finally shown.
    /// </summary>
    private bool heldBack;

    /// <summary>
    /// Call once per frame with the latest status. The returned job is what OrbFrame.Render draws,
    /// and the fields carry over to the next call.
    /// </summary>
    public OrbJob Job(string uid, string status, string? toolKind, long sinceMs, double nowRef,
                      double seed, AgentPalette palette)
    {
        // A tool kind is kept only for the "tool" status and only when non-empty, so a kind sent
        // with another status never counts as a change.
        var next = new OrbPhase(status, status == "tool" && !string.IsNullOrEmpty(toolKind) ? toolKind : null, MacClock.RefSeconds(sinceMs));
        var c = cur;
        // A new session id, or the first call, shows the status at once with no morph.
        if (this.uid != uid || c is null)
        {
            // Taking the earlier of now and the phase start lets a phase that began in the past
            // count that time toward the 1.5 s hold.
            this.uid = uid; prev = null; cur = next; shownAt = Math.Min(nowRef, next.T0); heldBack = false;
        }
        else if (c.Status != next.Status || c.ToolKind != next.ToolKind)
        {
            bool same = c.Status == next.Status;
            // These statuses skip the hold. Streaming skips it only when entering it from another
            // status.
            bool changeable = next.Status is "waitingPermission" or "waitingQuestion" or "error"
                              || (next.Status == "streaming" && c.Status != "streaming");
            // For example, shown at 10.0 s, a change from "thinking" to "tool" at 10.5 s is
            // deferred. At 11.5 s the hold has lasted 1.5 s and it switches.
            if (!(changeable || nowRef - shownAt >= 1.5))
            {
                heldBack = true;
            }
            else
            {
                // After a deferral of a real status change whose start is over 0.10 s old, the new
                // phase restarts now, so its animation does not begin part-way. In the example, T0
                // 10.5 becomes 11.5.
                var t0 = heldBack && !same && nowRef - next.T0 > 0.10 ? nowRef : next.T0;
                prev = c; cur = next with { T0 = t0 };
                // When only the tool kind changed, or the new phase claims to start before the old
                // one, the morph cannot start before now.
                morphT0 = same || next.T0 < c.T0 ? Math.Max(t0, nowRef) : t0;
                shownAt = nowRef; heldBack = false;
            }
        }
        else heldBack = false;
        var job = new OrbJob(cur!, prev, morphT0, seed, palette).Settled(nowRef);
        // Once the job settles, prev is cleared here too, so a later call cannot revive the
        // finished morph.
        if (job.Prev is null) prev = null;
        return job;
    }
}

/// <summary>Colour ramp — colour is mixed in linear light.</summary>
public sealed class LinearRamp
{
    private readonly int count;
    private readonly float[] pos;
    private readonly float[] col; // linear RGB, 3 per stop

    /// <summary>
    /// Stop 0 is always the background. The status colours follow at the positions given by the
    /// palette.
    /// </summary>
    public LinearRamp(AgentPalette palette, string status)
    {
        var stops = palette.Ramp(status);
        // Five-colour ramps take their positions from the "thinking" stops whatever the status is.
        // The position array must hold at least stops.Length + 1 values.
        var p = stops.Length == 5 ? palette.Stops("thinking") : palette.Stops(status);
        // With one colour, the ramp runs from the palette's own background at 0 to that colour at
        // 1.
        if (status == "empty" || stops.Length == 1)
        {
            count = 2; pos = [0f, 1f]; col = new float[6];
            Lin(palette.Bg, col, 0); Lin(stops[0], col, 3);
        }
        else
        {
            count = stops.Length + 1;
            pos = new float[count];
            for (var i = 0; i < count; i++) pos[i] = (float)p[i];
            col = new float[count * 3];
            // The multi-stop branch starts from the fixed OrbFrame background, not palette.Bg.
            Lin(OrbFrame.BgHex, col, 0);
            for (var i = 0; i < stops.Length; i++) Lin(stops[i], col, (i + 1) * 3);
        }
    }

    /// <summary>
    /// Adds w times the ramp colour at f to o[at..at+2] instead of overwriting it. This lets
    /// callers sum weighted sub-samples and two ramps into one buffer that they cleared first.
    /// </summary>
    public void AddEval(float f, float[] o, int at, float w) // f,o[at] — scalar
    {
        // Any value at or below zero gives the first colour, the background.
        if (f <= 0f) { o[at] += w * col[0]; o[at + 1] += w * col[1]; o[at + 2] += w * col[2]; return; }
        for (var i = 1; i < count; i++)
            if (f < pos[i])
            {
                var u = (f - pos[i - 1]) / (pos[i] - pos[i - 1]);
                // Easing is 35% smoothstep and 65% linear. At u = 0.25: smoothstep 0.15625, s =
                // 0.0547 + 0.1625 ≈ 0.217. At u = 0.5 both give 0.5.
                var s = u * u * (3f - 2f * u) * 0.35f + u * 0.65f;
                var a = (i - 1) * 3; var b = i * 3;
                o[at] += w * (col[a] + (col[b] - col[a]) * s);
                o[at + 1] += w * (col[a + 1] + (col[b + 1] - col[a + 1]) * s);
                o[at + 2] += w * (col[a + 2] + (col[b + 2] - col[a + 2]) * s);
                return;
            }
        // Values at or past the last position take the last colour.
        var l = (count - 1) * 3; o[at] += w * col[l]; o[at + 1] += w * col[l + 1]; o[at + 2] += w * col[l + 2];
    }

    /// <summary>
    /// Vector form of AddEval: the same easing, but it writes plain colours for each lane into
    /// separate r, g, b vectors instead of accumulating.
    /// </summary>
    public void Eval(Vector<float> f, out Vector<float> r, out Vector<float> g, out Vector<float> b) // f[] — one vector at a time, SoA out
    {
        // The mask marks lanes already given a colour. Lanes at or below zero take stop 0
        // immediately.
        var end = Vector.LessThanOrEqual(f, Vector<float>.Zero);
        r = Vector.ConditionalSelect(end, new Vector<float>(col[0]), Vector<float>.Zero);
        g = Vector.ConditionalSelect(end, new Vector<float>(col[1]), Vector<float>.Zero);
        b = Vector.ConditionalSelect(end, new Vector<float>(col[2]), Vector<float>.Zero);
        var three = new Vector<float>(3f); var two = new Vector<float>(2f);
        var zt = new Vector<float>(0.35f); var om = new Vector<float>(0.65f);
        for (var i = 1; i < count; i++)
        {
            // Exits as soon as every lane is set, which skips the remaining segments.
            if (end == new Vector<int>(-1)) return;                                      // every lane already interpolated
            // Only lanes still unset that lie below this stop take this segment, matching the
            // first-hit order of the scalar loop.
            var hit = Vector.AndNot<int>(Vector.LessThan(f, new Vector<float>(pos[i])), end);
            if (hit == Vector<int>.Zero) continue;
            var u = (f - new Vector<float>(pos[i - 1])) / new Vector<float>(pos[i] - pos[i - 1]);
            var s = u * u * (three - two * u) * zt + u * om;
            var a = (i - 1) * 3; var b2 = i * 3;
            r = Vector.ConditionalSelect(hit, new Vector<float>(col[a]) + new Vector<float>(col[b2] - col[a]) * s, r);
            g = Vector.ConditionalSelect(hit, new Vector<float>(col[a + 1]) + new Vector<float>(col[b2 + 1] - col[a + 1]) * s, g);
            b = Vector.ConditionalSelect(hit, new Vector<float>(col[a + 2]) + new Vector<float>(col[b2 + 2] - col[a + 2]) * s, b);
            end |= hit;
        }
        // Lanes never matched lie at or past the last position and get the last colour.
        var l = (count - 1) * 3;
        r = Vector.ConditionalSelect(end, r, new Vector<float>(col[l])); g = Vector.ConditionalSelect(end, g, new Vector<float>(col[l + 1])); b = Vector.ConditionalSelect(end, b, new Vector<float>(col[l + 2]));
    }

    public static float SrgbToLinear(float c) => c <= 0.04045f ? c / 12.92f : (float)Math.Pow((c + 0.055f) / 1.055f, 2.4);
    /// <summary>
    /// Negative input is clamped to 0 before applying the standard sRGB encoding curve.
    /// </summary>
    public static float LinearToSrgb(float c) { var l = MathF.Max(0f, c); return l <= 0.0031308f ? l * 12.92f : (float)(1.055 * Math.Pow(l, 1.0 / 2.4) - 0.055); }
    public static void Lin(uint hex, float[] o, int at)
    {
        // Unpacks 0xRRGGBB into three linear-light floats at o[at], o[at+1], o[at+2].
        o[at] = SrgbToLinear((hex >> 16 & 255) / 255f); o[at + 1] = SrgbToLinear((hex >> 8 & 255) / 255f); o[at + 2] = SrgbToLinear((hex & 255) / 255f);
    }
}

/// Two lattice-noise octaves, precomputed once per axis and reused for every pixel of the frame.
internal sealed class NoisePlane
{
    private readonly int n;
    /// <summary>
    /// iy and wy hold both octaves back to back: entry o·n + row is the lattice row offset and its
    /// fade weight.
    /// </summary>
    private readonly int[] iy, ny = new int[2];
    private readonly float[] wy, px, py, fxs;
    private readonly int[] ixs;
    /// <summary>
    /// For each octave, one value per column and lattice row, already blended along z and x. Eval
    /// only has to blend along y.
    /// </summary>
    private readonly float[][] planes = [[], []];
    /// <summary>
    /// Scratch grid of corner values, grown when needed and reused across calls.
    /// </summary>
    private float[] corner = [];

    public NoisePlane(int n) { this.n = n; iy = new int[2 * n]; wy = new float[2 * n]; px = new float[n]; py = new float[n]; ixs = new int[n]; fxs = new float[n]; }

    /// <summary>
    /// Quintic fade 6t⁵ − 15t⁴ + 10t³, whose slope and curvature are zero at 0 and 1.
    /// </summary>
    private static float Quint(float t) => t * t * t * (t * (t * 6f - 15f) + 10f);

    /// <summary>
    /// Maps pixel centre c to x = c·ax + bx and y = c·ay + by, and builds both octave planes for
    /// one z slice. It must run before Eval in each frame.
    /// </summary>
    public void Prepare(float[] coord, float ax, float bx, float ay, float by, float z, int nz1 = 0, int nz2 = 0, double phaseSeconds = 0.0)
    {
        for (var i = 0; i < n; i++) { px[i] = coord[i] * ax + bx; py[i] = coord[i] * ay + by; }
        var zz = z;
        for (var o = 0; o < 2; o++)
        {
            var nz = o == 0 ? nz1 : nz2;
            // With a period nz > 0, z advances nz lattice cells per 60 s of phase while the
            // lattice index wraps mod nz. The noise at phase p and at p + 60 is therefore
            // identical.
            var zOff = nz > 0 ? zz + (float)(nz * phaseSeconds / 60.0) : zz;
            // The lattice bounds cover every sample, plus one cell on the high side for
            // interpolation.
            int x0 = int.MaxValue, x1 = int.MinValue, y0 = int.MaxValue, y1 = int.MinValue;
            for (var i = 0; i < n; i++)
            {
                var fx = MathF.Floor(px[i]); var fy = MathF.Floor(py[i]);
                fxs[i] = fx; ixs[i] = (int)fx;
                x0 = Math.Min(x0, (int)fx); x1 = Math.Max(x1, (int)fx + 1);
                y0 = Math.Min(y0, (int)fy); y1 = Math.Max(y1, (int)fy + 1);
            }
            for (var i = 0; i < n; i++)
            {
                var fy = MathF.Floor(py[i]);
                iy[o * n + i] = (int)fy - y0; wy[o * n + i] = Quint(py[i] - fy);
            }
            var fz = MathF.Floor(zOff); var kz = (int)fz; var wz = Quint(zOff - fz);
            // The grid spans (x1 − x0 + 1) × h corners. Since x1 and y1 include the +1 neighbour,
            // the reads at k + h and k + 1 stay inside it.
            var h = y1 - y0 + 1; var need = (x1 - x0 + 1) * h;
            if (corner.Length < need) corner = new float[need];
            var zA = nz > 0 ? OrbNoise.FloorMod(kz, nz) : kz; var zB = nz > 0 ? OrbNoise.FloorMod(kz + 1, nz) : kz + 1;
            for (var x = x0; x <= x1; x++)
                for (var y = y0; y <= y1; y++)
                {
                    var c0 = OrbNoise.Hash3(x, y, zA); var c1 = OrbNoise.Hash3(x, y, zB);
                    // Each corner is blended along z here, so later passes work in 2-D.
                    corner[(x - x0) * h + (y - y0)] = c0 + (c1 - c0) * wz;
                }
            if (planes[o].Length < n * h) planes[o] = new float[n * h];
            var plane = planes[o];
            for (var i = 0; i < n; i++)
            {
                var ox = ixs[i] - x0; var ix = Quint(px[i] - fxs[i]);
                for (var j = 0; j < h; j++)
                {
                    var k = ox * h + j;
                    // Blends between the corners at lattice columns ox and ox + 1 for this pixel
                    // column.
                    plane[i * h + j] = corner[k] + (corner[k + h] - corner[k]) * ix;
                }
            }
            ny[o] = h;
            // The second octave uses finer coordinates (×2.03), offset so its lattice does not
            // line up with the first.
            for (var i = 0; i < n; i++) { px[i] = px[i] * 2.03f + 1.7f; py[i] = py[i] * 2.03f + 9.2f; }
            // The second octave's z moves 1.6 times as fast.
            zz *= 1.6f;
        }
    }

    /// <summary>
    /// x is the pixel column and y the pixel row. It uses only the tables Prepare built.
    /// </summary>
    public float Eval(int x, int y)
    {
        var v = 0f;
        for (var o = 0; o < 2; o++)
        {
            var h = ny[o];
            var plane = planes[o];
            // Reads the lattice row below the pixel and the one above it, then blends them by the
            // row's fade weight.
            var k = x * h + iy[o * n + y];
            var w0 = plane[k]; var w1 = plane[k + 1]; var wtY = wy[o * n + y];
            v += (o == 0 ? 0.5f : 0.25f) * (w0 + (w1 - w0) * wtY);
        }
        // The weights 0.5 and 0.25 sum to 0.75, so dividing by it keeps the result in the range of
        // one octave.
        return v / 0.75f;
    }
}

public sealed class OrbFrame
{
    public const int Key = 118, Subsamples = 4;
    public const double Fps = 30.0, Transition = 0.6;
    public const uint BgHex = 0x0B0908;
    private const float Tau = 6.2831855f;
    private static float[] MakeBg() { var b = new float[3]; LinearRamp.Lin(BgHex, b, 0); return b; }
    public int[] Rgb { get; }                                                // packed RGB, row-major
    // per-axis gaussian terms
    private readonly float[] hx, hy, ax, ay, fx, fy, l1x, l1y, l2x, l2y, dx2, dy2;
    /// <summary>
    /// Each noise plane is rebuilt inside Accumulate only when its term is active.
    /// </summary>
    private readonly NoisePlane ripple, grain;
    /// <summary>
    /// Linear RGB triples for each pixel, cleared at the start of every Render and summed over
    /// sub-samples.
    /// </summary>
    private readonly float[] light;
    private readonly float[] coord;                                          // N values, (x+0.5)/N
    /// <summary>
    /// Accumulate reads this by the row index i, so it scales whole rows.
    /// </summary>
    private readonly float[] tz;                                             // per-column text-zone multiplier
    private readonly int subsamples;
    public int N { get; }
    /// <summary>
    /// The palette instance the cached ramps were built from. It is compared by reference.
    /// </summary>
    private AgentPalette? rampPalette;
    /// Ramps reused until the palette changes.
    private readonly Dictionary<string, LinearRamp> ramps = new();
    /// Background colour in linear light.
    public static readonly float[] Bg = MakeBg();
    private readonly bool sessionLook;

    public OrbFrame(int n = Key, int subsamples = Subsamples, bool sessionLook = true)
    {
        N = n;
        this.subsamples = subsamples;
        this.sessionLook = sessionLook;
        Rgb = new int[n * n]; light = new float[n * n * 3];
        coord = new float[n];
        // Pixel centres: with N = 118, the first is 0.5/118 ≈ 0.0042 and the last ≈ 0.9958.
        for (var i = 0; i < n; i++) coord[i] = (i + 0.5f) / n;
        tz = new float[n];
        for (var i = 0; i < n; i++) tz[i] = (float)OrbMotion.TextZone(coord[i]);
        hx = new float[n]; hy = new float[n]; ax = new float[n]; ay = new float[n];
        fx = new float[n]; fy = new float[n]; l1x = new float[n]; l1y = new float[n]; l2x = new float[n]; l2y = new float[n];
        dx2 = new float[n]; dy2 = new float[n];
        ripple = new(n); grain = new(n);
    }

    private LinearRamp Ramp(AgentPalette p, string status)
    {
        // A different palette object empties the cache, even if its colours are equal.
        if (!ReferenceEquals(rampPalette, p)) { ramps.Clear(); rampPalette = p; }
        if (ramps.TryGetValue(status, out var ramp)) return ramp;
        return ramps[status] = new(p, status);
    }

    /// <summary>Renders one frame at time `t`, averaging the sub-samples and then quantising
    /// to packed RGB. An optional demo clock supplies the phase and the dither frame.</summary>
    public void Render(OrbJob job0, double t, bool dither = true, DemoLoopClock? clock = null)
    {
        // Settling again at the frame time drops a morph that ended after the job was built.
        var job = job0.Settled(t);
        Array.Clear(light);

        // An empty status with no morph skips all shading and writes the packed background
        // directly.
        if (job.Cur.Status == "empty" && job.Prev is null)
        {
            Array.Fill(Rgb, (int)BgHex); return;
        }

        var seed = (float)job.Seed;
        var rc = Ramp(job.Palette, job.Cur.Status);
        LinearRamp? rp = job.Prev is null ? null : Ramp(job.Palette, job.Prev.Status);
        var w = 1f / subsamples;
        for (var s = 0; s < subsamples; s++)
        {
            // Sub-samples sit at the centres of equal slices of one frame. With 4 and 30 fps they
            // fall 1/240, 1/80, 1/48 and 7/240 s after t.
            var ts = (s + 0.5) / subsamples / Fps;
            var phaseT = clock is { } sampleClock ? sampleClock.PhaseWithOffset(ts) : t + ts;
            // The morph weight rises from 0 to 1 over Transition seconds after MorphT0.
            var morph = job.Prev is null ? 1.0 : OrbMotion.Smoothstep(0.0, Transition, t + ts - job.MorphT0);
            var p = PhaseParams(job.Cur, phaseT, job.Seed, t + ts, clock);
            var age = (float)(clock is { } demoClock ? phaseT : MacClock.Anchored(phaseT));
            // Parameters are blended only while a previous phase exists and the morph is
            // unfinished. Otherwise the current phase's values are used as they are.
            var q = job.Prev is not null && morph < 1 ? OrbMotion.Mix(PhaseParams(job.Prev, phaseT, job.Seed, t + ts, clock), p, morph, job.Cur.Status == "tool" || job.Prev.Status == "tool") : p;
            // Once morph reaches 1, the previous ramp is no longer passed, even if the job still
            // carries Prev.
            Accumulate(q, age, clock is null ? null : phaseT, seed, rc, morph < 1 ? rp : null, (float)morph, w);
        }
        // Static-looking states with no morph dither with frame 0, so the pattern stays fixed
        // instead of changing each frame.
        var empty = (job.Cur.Status == "empty" || job.Cur.Status == "offline"
                     || sessionLook && job.Cur.Status == "done") && job.Prev is null;
        Quantise(dither ? (empty ? 0L : clock is { } screenClock ? screenClock.FrameInLoop : (long)Math.Floor(t * Fps)) : -1);
    }

    /// <summary>Copies an already rendered frame of this resolution into `Rgb`.</summary>
    public void Load(int[] rgb)
    {
        // Only the length is checked, so any N×N array of packed pixels is accepted.
        if (rgb.Length != Rgb.Length) throw new ArgumentOutOfRangeException(nameof(rgb), "an orb frame must be N×N pixels of this frame's resolution");
        Array.Copy(rgb, Rgb, Rgb.Length);
    }

    /// <summary>The per-state parameter values for one phase, in the session or state look.</summary>
    private OrbParams PhaseParams(OrbPhase ph, double ts, double seed, double ageTime, DemoLoopClock? clock = null)
    {
        // Age is measured from the phase's own start, not from the morph or the job.
        var age = ageTime - ph.T0;
        return sessionLook ? OrbMotion.SessionParams(ph.Status, ts, seed, age, ph.ToolKind, clock)
                           : OrbMotion.StateParams(ph.Status, ts, seed, age, ph.ToolKind, clock);
    }

    /// <summary>
    /// Fills one axis of a separable 2-D Gaussian. Callers put the amplitude on the column axis and
    /// 1 on the row axis. At one sigma from c0 the value is amp·e^−0.5 ≈ 0.607·amp.
    /// </summary>
    private void Gauss(float[] o, float amp, float c0, float sig)
    {
        for (var i = 0; i < N; i++) { var z = (coord[i] - c0) / sig; o[i] = amp * KMath.Exp(-0.5f * z * z); }
    }
    /// <summary>Adds one sub-sample to the linear-light buffer. Every term that depends on only
    /// the row or only the column is precomputed into a per-axis array. `phaseSeconds` is null
    /// when no demo clock is used; otherwise both noise planes are driven by it.</summary>
    private void Accumulate(OrbParams p, float t, double? phaseSeconds, float seed, LinearRamp rc, LinearRamp? rp, float k, float w)
    {
        // In the loops below, i is the row (y) and j the column (x). Every per-pixel term is a
        // product of a column array and a row array.
        var n = N;
        var cx = (float)p.Cx; var cy = (float)p.Cy;
        Gauss(hx, (float)p.Ci, cx, (float)p.Cs); Gauss(hy, 1f, cy, (float)p.Cs);
        // The halo's vertical sigma is 0.75 of its horizontal one, which makes it wider than tall.
        Gauss(ax, (float)p.Hi, cx, (float)p.Hs); Gauss(ay, 1f, cy, (float)(p.Hs * 0.75));
        var hasFloor = p.Floor > 0.0; var hasL1 = p.L1i > 0.0; var hasL2 = p.L2i > 0.0;
        // The floor glow is centred at y = 1.22, beyond the last row (≤ 1), so only its upper tail
        // shows along the bottom.
        if (hasFloor) { Gauss(fx, (float)p.Floor, 0.5f, 0.85f); Gauss(fy, 1f, 1.22f, 0.30f); }
        if (hasL1) { Gauss(l1x, (float)p.L1i, (float)p.L1x, (float)p.L1s); Gauss(l1y, 1f, (float)p.L1y, (float)p.L1s); }
        if (hasL2) { Gauss(l2x, (float)p.L2i, (float)p.L2x, (float)p.L2s); Gauss(l2y, 1f, (float)p.L2y, (float)p.L2s); }
        // Rings are radial and not separable. Squared offsets are stored per axis, and only the
        // square root runs per pixel.
        var hasRing = p.Ri > 0.001; var hasRing2 = p.R2i > 0.001;
        if (hasRing || hasRing2)
        {
            for (var i = 0; i < n; i++)
            {
                var dx = coord[i] - cx; dx2[i] = dx * dx;
                var dy = coord[i] - cy; dy2[i] = dy * dy;
            }
        }
        var rr = (float)p.Rr; var rw = (float)p.Rw;
        var ri = (float)p.Ri;
        var r2r = (float)p.R2r; var r2w = (float)p.R2w;
        var r2i = (float)p.R2i;
        var hasRipple = p.Ripple > 0.001;
        var hasGrain = p.Grain > 0.001;
        // With a demo clock, the ripple noise loops in z with periods 6 and 10. Without one, z
        // drifts at 0.1 per second of age.
        if (hasRipple) { if (phaseSeconds is { } phase) ripple.Prepare(coord, 1.2f, (float)seed, 0.7f, 0f, (float)seed, 6, 10, phase); else ripple.Prepare(coord, 1.2f, (float)seed, 0.7f, 0f, t * 0.1f + (float)seed, 0, 0, 0.0); }
        if (hasGrain)
        {
            // The second grain octave uses 1.6 times the rate, in line with the 1.6 z step in
            // NoisePlane.Prepare.
            var a1 = OrbNoise.LatticeSize(p.GrainRate); var a2 = OrbNoise.LatticeSize(p.GrainRate * 1.6);
            if (phaseSeconds is { } phase) grain.Prepare(coord, 2f, seed * 3, 2f, 0f, seed * 3, a1, a2, phase);
            else grain.Prepare(coord, 2f, seed * 3, 2f, 0f, t * (float)p.GrainRate + seed, 0, 0, 0.0);
        }
        var ripS = (float)p.Ripple; var grnS = (float)p.Grain;
        for (var i = 0; i < n; i++)
        {
            var vy = hy[i]; var vay = ay[i]; var tzv = tz[i];
            var cg = Tau * (coord[i] * 2.4f + t * 1.3f);                                     // ripple's per-row angle term, hoisted out of the column loop
            var rowOff = i * n * 3;
            for (var j = 0; j < n; j++)
            {
                // Core glow plus halo: each is the column Gaussian times the row Gaussian.
                var v = hx[j] * vy + ax[j] * vay;
                if (hasFloor) v += fx[j] * fy[i];
                if (hasL1) v += l1x[j] * l1y[i];
                if (hasL2) v += l2x[j] * l2y[i];
                if (hasRing || hasRing2)
                {
                    // Distance from the orb centre, used by both rings.
                    var dist = KMath.Sqrt(dx2[j] + dy2[i]);
                    if (hasRing) { var z = (dist - rr) / rw; v += ri * KMath.Exp(-0.5f * z * z); }
                    if (hasRing2) { var z = (dist - r2r) / r2w; v += r2i * KMath.Exp(-0.5f * z * z); }
                }
                // The ripple scales brightness by 1 ± ripS. Its phase mixes the row term, noise,
                // and a parabola in the column distance from the centre.
                if (hasRipple) { var xc = coord[j]; v *= 1f + ripS * KMath.Sin(cg + 1.4f * ripple.Eval(j, i) + 3f * (xc - 0.5f) * (xc - 0.5f)); }
                if (hasGrain) v *= 1f + grnS * grain.Eval(j, i);
                // Applied after every term, including the multiplicative ones.
                v *= tzv;
                // During a morph, both ramps are read at the same value and weighted 1 − k and k,
                // so colours cross-fade while the shape comes from the mixed parameters.
                if (rp is null) rc.AddEval(v, light, rowOff, w);
                else { rp.AddEval(v, light, rowOff, w * (1f - k)); rc.AddEval(v, light, rowOff, w * k); }
                rowOff += 3;
            }
        }
    }

    /// <summary>Converts the linear-light buffer to packed sRGB bytes. Pixels equal to the
    /// background stay the background colour; `frame` seeds the dither, and a negative frame
    /// turns dithering off.</summary>
    private void Quantise(long frame)
    {
        // Writes every pixel of Rgb from the light buffer. It must run after all sub-samples have
        // accumulated.
        var n = N;
        // Each frame uses its own two hash slices, 2·frame and 2·frame + 1.
        var fa = (int)(frame * 2L); var fb = (int)(frame * 2L + 1);
        var bgr = Bg[0]; var bgg = Bg[1]; var bgb = Bg[2];
        for (var i = 0; i < n; i++)
        {
            for (var j = 0; j < n; j++)
            {
                var pi = i * n + j; var li = pi * 3;
                var fr = light[li]; var fg = light[li + 1]; var fb_ = light[li + 2];
                // Pixels that exactly equal the background skip conversion, so untouched areas
                // stay at the exact background byte value.
                if (fr == bgr && fg == bgg && fb_ == bgb) { Rgb[pi] = (int)BgHex; continue; }
                var diff = MathF.Max(fr - bgr, MathF.Max(fg - bgg, fb_ - bgb));
                // The dither is the difference of two per-pixel hashes, faded near the background.
                // For example, a channel 0.001 above it in linear light gets 0.4 of full strength.
                var n0 = frame < 0 ? 0f : (OrbNoise.Hash3(j, i, fa) * 0.5f + 0.5f - (OrbNoise.Hash3(j, i, fb) * 0.5f + 0.5f)) * MathF.Min(1f, diff * 400f);
                Rgb[pi] = ExactSRGBByte.Convert(fr, n0) << 16 | ExactSRGBByte.Convert(fg, n0) << 8 | ExactSRGBByte.Convert(fb_, n0);
            }
        }
    }
}

/// <summary>The exact byte boundaries for the dithered linear-to-sRGB byte conversion.</summary>
public static class ExactSRGBByte
{
    /// <summary>
    /// The linear range [0, 1) is split into 32768 equal bins.
    /// </summary>
    internal const int Bins = 32768;
    internal static float[] Lo { get; } = new float[Bins];
    internal static float[] Hi { get; } = new float[Bins];

    /// <summary>
    /// Runs once, before first use. It stores the sRGB×255 value at each bin's start and end,
    /// padded by 0.0001 against float error.
    /// </summary>
    static ExactSRGBByte()
    {
        for (var i = 0; i < Bins; i++)
        {
            Lo[i] = LinearRamp.LinearToSrgb(i / 32768f) * 255f - 0.0001f;
            Hi[i] = LinearRamp.LinearToSrgb((i + 1) / 32768f) * 255f + 0.0001f;
        }
    }

    /// <summary>
    /// Returns the byte for linear value c with dither offset d, rounding by floor(x + 0.5) after
    /// clamping to 0–255.
    /// </summary>
    public static int Convert(float c, float d)
    {
        // table lookup when the whole bin rounds to one byte, the direct formula otherwise
        if (c > 0.0031308f && c < 1f)
        {
            var key = (int)(c * 32768f);
            // The byte that the bin's low end rounds to. Values of 255 are returned at once, since
            // clamping keeps b at or below 255.
            var b = (int)Math.Clamp(Lo[key] + d + 0.5f, 0f, 255f);
            // If even the bin's high end stays below the next byte, every c in the bin gives b.
            // For c = 0.5: ≈ 187.53 + 0.5 → 188, and the high end ≈ 188.04 is below 189.
            if (b == 255 || Hi[key] + d + 0.5f < b + 1) return b;
        }
        // Fallback for bins that straddle a byte boundary, and for values outside the table's
        // range.
        return (int)Math.Clamp(LinearRamp.LinearToSrgb(c) * 255f + d + 0.5f, 0f, 255f);
    }
}
