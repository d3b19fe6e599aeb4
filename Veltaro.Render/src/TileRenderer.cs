using System.Runtime.InteropServices;
using SkiaSharp;
using Veltaro.Render.Characters;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>
/// Paints a phone session tile into 0x00RRGGBB pixels: the ground (a character skin, or the
/// agent's orb frame composed into the tile backdrop and upscaled) and the text layer
/// (<see cref="TileTextLayout"/> ops, the provider mark and the remote glyph). It is the
/// layout's <see cref="TileTextLayout.IMeasure"/>.
/// </summary>
public sealed class TileRenderer : TileTextLayout.IMeasure, IDisposable
{
    /// <summary>The ground of a tile with no session.</summary>
    public const int Empty = 0x0B0908;

    private readonly int width, height;
    private readonly FlexFonts fonts;
    private readonly OrbFrame orb;
    private readonly TileBackdrop backdrop;
    private readonly OrbTransitions transitions = new();
    private readonly Dictionary<string, KeyGlyphIcon?> icons = new();
    private TileTextModel? model;
    private TileLook modelLook;

    public bool ProviderAppIcons { get; set; } = true;
    public IReadOnlyDictionary<string, byte[]>? ProviderIconPngs { get; set; }
    public KeypadTheme? KeypadTheme { get; set; }
    public IReadOnlyDictionary<AgentKind, KeypadTheme>? AgentKeypadThemes { get; set; }
    /// <summary>The text typography: the phone's, or the keypad plate's.</summary>
    public TileLook Look { get; set; } = TileLook.Phone;
    public int[] FrameBuffer { get; }
    /// <summary>How many text layers this renderer has rasterised.</summary>
    public int TextRasterizations { get; private set; }

    public TileRenderer(int w, int h) : this(w, h, null, OrbFrame.Key, OrbFrame.Subsamples) { }

    public TileRenderer(int w, int h, FlexFonts? fonts, int orbSide, int subsamples)
    {
        width = w; height = h;
        this.fonts = fonts ?? FlexFonts.Default;
        orb = new OrbFrame(orbSide, subsamples);
        backdrop = new TileBackdrop(w, h);
        FrameBuffer = new int[w * h];
    }

    /// <summary>Paints grid key <paramref name="key"/> of the state. A key without a live session
    /// paints the empty ground; <paramref name="orbs"/> is an already rendered 118×118 orb frame
    /// to use instead of rendering one.</summary>
    public void Paint(RenderState state, int key, long hostNow, int[] o, int[]? orbs = null, long? sceneClockMs = null,
        DemoLoopClock? demoClock = null)
    {
        var g = state.Grid?.Keys;
        var k = g is not null && key >= 0 && key < g.Count ? g[key] : null;
        if (k?.Kind != "session" || !state.Sessions.TryGetValue(k.Uid, out var tile))
        {
            Array.Fill(o, Empty, 0, width * height);
            return;
        }
        var palette = AgentPalettes.Of(state.Theme, tile.Agent);
        long clock = sceneClockMs ?? hostNow;
        if (!PaintCharacterGround(o, tile, state.Theme, width, height, clock, demoClock))
        {
            if (orbs is { Length: var n } && n == orb.N * orb.N) orb.Load(orbs);
            else
            {
                var job = transitions.Job(tile.Uid, tile.Status, tile.ToolKind, tile.SinceMs, MacClock.RefSeconds(hostNow),
                    OrbSeeds.OfUid(tile.Uid), palette);
                orb.Render(job, MacClock.RefSeconds(hostNow), true, demoClock);
            }
            PaintGround(orb, palette, hostNow, o, null, null);
        }
        if (state.Theme?.TextHidden != true) PaintTextLayer(o, tile, state.Theme, hostNow);
    }

    /// <summary>Paints a tile from an orb job and a label transition frame: the outgoing text
    /// fades out as the incoming fades in.</summary>
    public void PaintJob(RenderState state, SessionTile tile, OrbJob job, long hostNow, int[] o, TileTextTransitions.Frame frame,
        DemoLoopClock? demoClock, long? labelNow)
    {
        var palette = AgentPalettes.Of(state.Theme, tile.Agent);
        if (!PaintCharacterGround(o, tile, state.Theme, width, height, labelNow ?? hostNow, demoClock))
        {
            orb.Render(job, MacClock.RefSeconds(hostNow), true, demoClock);
            PaintGround(orb, palette, hostNow, o, null, null);
        }
        if (state.Theme?.TextHidden == true) return;
        if (frame.From is { } from && frame.OutAlpha > 0) PaintTextLayer(o, from, state.Theme, frame.FromNowMs, null, frame.OutAlpha);
        PaintTextLayer(o, frame.Tile, state.Theme, labelNow ?? frame.NowMs, null, frame.Steady ? 1 : frame.InAlpha);
    }

    /// <summary>The orb ground: the frame (or none, for the bare ground) composed over the
    /// palette's ground, blurred, and scaled up into o.</summary>
    public void PaintGround(OrbFrame? frame, AgentPalette palette, long nowMs, int[] o, Upscale? upscale, bool? bare)
    {
        backdrop.Compose(frame, palette.Bg, bare ?? frame is null);
        backdrop.Blur();
        if (upscale == Upscale.Bilinear) backdrop.UpscaleBilinear(o); else backdrop.Upscale(o);
    }

    private KeypadTheme StyleOf(SessionTile tile) =>
        AgentKeypadThemes is not null && AgentKeypadThemes.TryGetValue(new AgentKind(tile.Agent), out var own) ? own
            : KeypadTheme ?? Sessions.KeypadTheme.Frosted;

    /// <summary>Paints the tile's character skin as its whole ground; false (o untouched) when the
    /// tile's theme has no character or its scene is unavailable.</summary>
    public bool PaintCharacterGround(int[] o, SessionTile tile, RenderTheme? theme, int w, int h, long nowMs, DemoLoopClock? clock = null)
    {
        var style = StyleOf(tile);
        if (!style.IsCharacter() || !CharacterRenderer.Shared.HasCharacter(style.CharacterId())) return false;
        var palette = AgentPalettes.Of(theme, tile.Agent);
        if (CharacterRamp.For(palette, tile.Status) is not { } ramp) return false;
        var scratch = new int[w * h];
        Array.Fill(scratch, (int)palette.Bg);
        if (!CharacterRenderer.Shared.DrawTile(style.CharacterId(), tile.Status, ramp, nowMs / 1000.0, scratch, w, h, null, tile.Uid, clock))
            return false;
        Array.Copy(scratch, o, w * h);
        return true;
    }

    /// <summary>Paints the character over pixels already in o (the focus header's wash).</summary>
    public bool PaintCharacterOver(int[] o, SessionTile tile, RenderTheme? theme, int w, int h, long nowMs, DemoLoopClock? clock = null)
    {
        var style = StyleOf(tile);
        if (!style.IsCharacter() || !CharacterRenderer.Shared.HasCharacter(style.CharacterId())) return false;
        if (CharacterRamp.For(AgentPalettes.Of(theme, tile.Agent), tile.Status) is not { } ramp) return false;
        return CharacterRenderer.Shared.DrawTile(style.CharacterId(), tile.Status, ramp, nowMs / 1000.0, o, w, h, null, tile.Uid, clock);
    }

    /// <summary>Draws the text layer over o: each op with a soft dark halo under it so it reads on
    /// any ground, then the provider icon (or the monogram op) and the remote glyph.</summary>
    public void PaintTextLayer(int[] o, SessionTile tile, RenderTheme? theme, long hostNow, long? footnoteMs = null)
        => PaintTextLayer(o, tile, theme, footnoteMs ?? hostNow, null, 1);

    private void PaintTextLayer(int[] o, SessionTile tile, RenderTheme? theme, long labelMs, object? _, double alpha)
    {
        if (alpha <= 0) return;
        var palette = AgentPalettes.Of(theme, tile.Agent);
        bool keyGlyphs = theme?.KeyGlyphs ?? true;
        var m = Model();
        var laid = TileTextLayout.Lay(tile, palette, keyGlyphs, width, height, labelMs, this,
            agent => Icon(agent) is not null, Look);
        var handle = GCHandle.Alloc(o, GCHandleType.Pinned);
        try
        {
            // The 0x00RRGGBB ints are BGRA bytes in memory; opaque, so the zero alpha byte is ignored.
            using var bitmap = new SKBitmap();
            bitmap.InstallPixels(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque), handle.AddrOfPinnedObject(), width * 4);
            using var canvas = new SKCanvas(bitmap);
            using var halo = new SKPaint { IsAntialias = true, Color = new SKColor(0, 0, 0, (byte)Math.Round(255 * m.HaloAlpha * alpha)),
                MaskFilter = SKMaskFilter.CreateBlur(SKBlurStyle.Normal, (float)m.HaloBlur) };
            using var ink = new SKPaint { IsAntialias = true };
            foreach (var op in laid.Ops)
            {
                var face = fonts.Get(TileTextLayout.Weight(m, op.Role), TileTextLayout.Size(m, op.Role));
                using var path = face.Outline(op.Text, op.X, TileTextLayout.DeviceBaseline(op.Baseline));
                canvas.DrawPath(path, halo);
                ink.Color = Colour(op.Color, op.Alpha * alpha);
                canvas.DrawPath(path, ink);
            }
            if (laid.MarkIcon is { } agent && laid.MarkBox is { } box && Icon(agent) is { } icon)
                using (var paint = new SKPaint { Color = SKColors.White.WithAlpha((byte)Math.Round(255 * m.MarkAlpha * alpha)) })
                    canvas.DrawImage(icon.Image, SKRect.Create((float)box[0], (float)box[1], (float)box[2], (float)box[3]), paint);
            if (laid.Remote is { } r) DrawRemote(canvas, r, RemoteGlyph.Ink(palette.Text, theme?.Brightness ?? 1), alpha);
            canvas.Flush();
        }
        finally { handle.Free(); }
        // Skia wrote opaque alpha bytes; the tile format keeps the top byte clear.
        for (int i = 0, n = width * height; i < n; i++) o[i] &= 0x00FFFFFF;
        TextRasterizations++;
    }

    /// <summary>The globe: outer circle, meridian and two latitudes, on a 20-unit viewport.</summary>
    private static void DrawRemote(SKCanvas canvas, RemoteGlyph.Box box, uint ink, double alpha)
    {
        float u = (float)(box.Side / RemoteGlyph.Viewport), x = (float)box.X, y = (float)box.Y;
        using var paint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = (float)RemoteGlyph.Stroke * u,
            Color = Colour(ink, RemoteGlyph.Alpha * alpha) };
        foreach (var e in new[] { RemoteGlyph.Outer, RemoteGlyph.Meridian })
            canvas.DrawOval(SKRect.Create(x + (float)e.X * u, y + (float)e.Y * u, (float)e.Width * u, (float)e.Height * u), paint);
        foreach (var l in RemoteGlyph.Latitudes)
            canvas.DrawLine(x + (float)l.X1 * u, y + (float)l.Y * u, x + (float)l.X2 * u, y + (float)l.Y * u, paint);
    }

    private KeyGlyphIcon? Icon(string agent)
    {
        if (!ProviderAppIcons || ProviderIconPngs is null || !ProviderIconPngs.TryGetValue(agent, out var png)) return null;
        if (!icons.TryGetValue(agent, out var icon)) icons[agent] = icon = KeyGlyphIcon.Decode(png);
        return icon;
    }

    private static SKColor Colour(uint rgb, double alpha) =>
        new((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, (byte)Math.Round(255 * Math.Clamp(alpha, 0, 1)));

    private TileTextModel Model()
    {
        if (model is null || modelLook != Look) { model = TileGeometry.TextModelFor(width, height, Look); modelLook = Look; }
        return model;
    }

    public double Ascent(TileTextLayout.Role role) => TileTextLayout.Size(Model(), role) * TileTextLayout.FlexAscent;
    public double Descent(TileTextLayout.Role role) => TileTextLayout.Size(Model(), role) * TileTextLayout.FlexDescent;
    public double Width(string text, TileTextLayout.Role role) =>
        fonts.Get(TileTextLayout.Weight(Model(), role), TileTextLayout.Size(Model(), role)).Width(text);

    public void Dispose()
    {
        foreach (var icon in icons.Values) icon?.Image.Dispose();
        icons.Clear();
    }
}
