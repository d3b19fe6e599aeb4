using System.Runtime.InteropServices;
using SkiaSharp;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>One hub cell&apos;s preview: the same nine-bucket mapping as
/// <see cref="KeypadPainter.StatusBucket"/>
/// plus the session&apos;s own palette and a stable per-session seed.</summary>
public sealed class HubPip
{
    public string Status { get; }

    public double Seed { get; }

    public AgentPalette Palette { get; }

    /// <summary>A bare preview: the nine buckets repeat
    /// <see cref="KeypadPainter.StatusBucket"/>&apos;s mapping
    /// so hub pips reuse the same orb vocabulary without
    /// reaching into render-only state.</summary>
    public HubPip(string status, double seed, AgentPalette palette)
    {
        Status = status;
        Seed = seed;
        Palette = palette;
    }
}

/// <summary>The hub face&apos;s pips: one per slot, from the live
/// session in that slot or the compact status summary. Stateless.</summary>
public static class HubPips
{
    /// <summary>One pip per slot for the first eight grid keys that
    /// name a live session; slots without one stay empty. With no
    /// readable session the compact status summary renders instead.</summary>
    public static HubPip[] Of(RenderState state)
    {
        var hub = state.Hub;
        if (hub is null) return None;
        // Slots beyond the grid's key count are treated as empty.
        var keys = state.Grid?.Keys ?? [];
        var pips = new HubPip[8];
        var readable = false;
        // Fixed at eight slots; keys past the eighth are ignored.
        for (var i = 0; i < 8; i++)
        {
            var k = i < keys.Count ? keys[i] : null;
            // Only keys of kind "session" whose uid has a live tile count; anything else falls
            // back to that slot's empty pip.
            var tile = k?.Kind == "session" && state.Sessions.TryGetValue(k.Uid, out var st) ? st : null;
            if (tile is not null)
            {
                readable = true;
                pips[i] = new HubPip(tile.Status, OrbSeeds.OfUid(k!.Uid),
                    AgentPalettes.Of(state.Theme, tile.Agent));
            }
            else pips[i] = None[i];
        }
        // A readable row (any live tile) is the source of truth; with
        // no readable tiles the compact summary still renders the
        // summary-wide status pips.
        return readable ? pips : Summary(state.Theme, hub);
    }

    /// <summary>The compact compatibility view: one orb per status
    /// bucket, no page numbers, no fabricated swarm members.</summary>
    public static HubPip[] Summary(RenderTheme theme, HubState hub) =>
        Enumerable.Range(0, 8).Select(i =>
        {
            // Summary slots with a null or empty status render as empty pips.
            var status = i < hub.PageStatuses.Count ? hub.PageStatuses[i] : null;
            return string.IsNullOrEmpty(status)
                ? None[i]
                : new HubPip(status, 0.3 + i * 1.2,
                    AgentPalettes.Of(theme, i < hub.PageAgents.Count ? hub.PageAgents[i] : ""));
        }).ToArray();

    /// <summary>
    /// Shared static instances; callers must not mutate the array they get back.
    /// </summary>
    public static readonly HubPip[] None = Enumerable.Range(0, 8)
        .Select(_ => new HubPip("empty", 0, AgentPalettes.Reference))
        .ToArray();
}

/// <summary>
/// Paints the phone hub tile (key 8) into 0x00RRGGBB pixels: the hub backdrop (lead glow and
/// pips), the drifting dust band, the activity wave, and the <see cref="HubLayout"/> headline;
/// and the focus "exit" strip (the drift field under the headline and its exit line). It is
/// the headline's <see cref="HubLayout.IMeasure"/>.
/// </summary>
public sealed class HubRenderer : HubLayout.IMeasure, IDisposable
{
    private readonly int width, height;
    private readonly double density;
    private readonly FlexFonts fonts;
    private readonly HubBackdrop backdrop;
    private readonly HubDust dust;
    private readonly HubDust.Frame motes;
    private readonly HubWave wave = new();
    private int lastHash;
    private bool painted;

    public int[] FrameBuffer { get; }

    public HubRenderer(int w, int h)
    {
        width = w; height = h;
        // The card is designed 150 points high at 2× (HubWave.PhoneFrame, HubDust).
        density = Math.Max(0.5, h / 75.0);
        fonts = FlexFonts.Default;
        backdrop = new HubBackdrop(w, h);
        dust = new HubDust(w, h, density);
        motes = dust.CreateFrame();
        FrameBuffer = new int[w * h];
    }

    public double Width(string text, double size, int weight) => text.Length == 0 ? 0 : fonts.Get(weight, size).Width(text);

    /// <summary>Paints the hub; returns whether the pixels differ from the last paint.
    /// ribbonComposition false leaves the wave out; the panel look leaves the dust out.</summary>
    public bool Paint(RenderState state, long ms, int[] o, bool? ribbonComposition = null, bool panel = false, DemoLoopClock? clock = null)
    {
        var hub = state.Hub;
        var pips = HubPips.Of(state);
        backdrop.Render(state.Theme, hub, pips, (long)Math.Floor(ms * 30 / 1000.0), ms, o, true, clock);
        if (hub is not null)
        {
            var lead = hub.LeadAgent.Length > 0 ? AgentPalettes.Of(state.Theme, hub.LeadAgent) : AgentPalettes.Reference;
            Draw(o, canvas =>
            {
                if (!panel)
                {
                    dust.Render(ms, false, motes);
                    using var mote = new SKPaint { IsAntialias = true };
                    for (int i = 0; i < motes.X.Length; i++)
                    {
                        int c = motes.Colors[i];
                        mote.Color = new SKColor((byte)(c >> 16), (byte)(c >> 8), (byte)c, (byte)(c >>> 24));
                        canvas.DrawCircle(motes.X[i], motes.Y[i], motes.Radius[i], mote);
                    }
                }
                if (ribbonComposition != false)
                {
                    double t = ms / 1000.0 - HubWave.UnixTo2001;
                    uint accent = hub.Waiting > 0 ? lead.Accent("waitingPermission") : hub.Errors > 0 ? lead.Accent("error") : lead.Accent("thinking");
                    var sample = wave.Update(t, HubWave.Target.FromCounts(hub.Working, hub.Waiting, hub.Errors, accent));
                    var frame = wave.PhoneFrame(width, height, density, t, sample);
                    if (frame.Points.Count > 1 && frame.Alpha > 0)
                    {
                        using var path = new SKPath();
                        path.MoveTo((float)frame.Points[0].X, (float)frame.Points[0].Y);
                        for (int i = 1; i < frame.Points.Count; i++) path.LineTo((float)frame.Points[i].X, (float)frame.Points[i].Y);
                        using var line = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)frame.StrokeWidth,
                            StrokeCap = SKStrokeCap.Round, Color = Colour(frame.Color, frame.Alpha) };
                        canvas.DrawPath(path, line);
                    }
                }
                DrawOps(canvas, HubLayout.Lay(state, hub, width, height, this));
            });
        }
        for (int i = 0, n = width * height; i < n; i++) o[i] &= 0x00FFFFFF;
        var h = new HashCode();
        h.AddBytes(MemoryMarshal.AsBytes(o.AsSpan(0, width * height)));
        int hash = h.ToHashCode();
        bool changed = !painted || hash != lastHash;
        painted = true; lastHash = hash;
        return changed;
    }

    /// <summary>The focus exit strip: the lead palette's drift field for the focused activity,
    /// with the hub headline and its exit line over it.</summary>
    public void PaintExitStrip(RenderState state, HubState exit, string activity, long ms, int[] o)
    {
        var palette = exit.LeadAgent.Length > 0 ? AgentPalettes.Of(state.Theme, exit.LeadAgent) : AgentPalettes.Reference;
        bool still = !HubDrift.AnyWorking(exit, activity);
        HubDrift.Field(palette, activity, HubDrift.Phase(ms / 1000.0, still), width, height, o);
        Draw(o, canvas => DrawOps(canvas, HubLayout.Lay(state, exit, width, height, this, exit.ExitLine)));
        for (int i = 0, n = width * height; i < n; i++) o[i] &= 0x00FFFFFF;
    }

    private void DrawOps(SKCanvas canvas, IReadOnlyList<HubLayout.Op> ops)
    {
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var op in ops)
            switch (op)
            {
                case HubLayout.Op.Text t when t.Value.Length > 0:
                    paint.Color = Colour(t.Color, 1);
                    using (var path = fonts.Get(t.Weight, t.Size).Outline(t.Value, KMath.RoundHalfUp(t.X), Math.Round(t.Baseline)))
                        canvas.DrawPath(path, paint);
                    break;
                case HubLayout.Op.Oval v:
                    paint.Color = Colour(v.Color, 1);
                    canvas.DrawOval(SKRect.Create((float)v.X, (float)v.Y, (float)v.W, (float)v.H), paint);
                    break;
                case HubLayout.Op.Rect r:
                    paint.Color = Colour(r.Color, r.Alpha);
                    canvas.DrawRect(SKRect.Create((float)r.X, (float)r.Y, (float)r.W, (float)r.H), paint);
                    break;
            }
    }

    /// <summary>Runs a drawing over o, read as opaque BGRA.</summary>
    private void Draw(int[] o, Action<SKCanvas> paint)
    {
        var handle = GCHandle.Alloc(o, GCHandleType.Pinned);
        try
        {
            using var bitmap = new SKBitmap();
            bitmap.InstallPixels(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque), handle.AddrOfPinnedObject(), width * 4);
            using var canvas = new SKCanvas(bitmap);
            paint(canvas);
            canvas.Flush();
        }
        finally { handle.Free(); }
    }

    private static SKColor Colour(uint rgb, double alpha) =>
        new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, (byte)Math.Round(255 * Math.Clamp(alpha, 0, 1)));

    public void Dispose() { }
}
