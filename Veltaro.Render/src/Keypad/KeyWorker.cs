using System.Diagnostics;
using System.Numerics;
using SkiaSharp;
using Veltaro.Render.Characters;
using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

/// <summary>
/// Paints one key (118 points square, ×scale pixels) from a <see cref="KeyJob"/>: the orb field
/// (or a character skin, or the focus panel's share of light), quantised with the frame's dither;
/// then the key's text, glyphs and tiles; then a content hash, so an unchanged key is skipped;
/// then the JPEG under the keypad's packet cap. One worker per key, reused every frame.
/// </summary>
public sealed class KeyWorker : IDisposable
{
    /// <summary>What the last Run produced.</summary>
    public abstract record Result
    {
        public sealed record Image(byte[] Jpeg, int Hash, int Quality) : Result;
        public sealed record Pixels(byte[] Rgbx, int Hash) : Result;
        public sealed record Unchanged : Result;
        public sealed record Failed(string Message) : Result;
    }

    /// <summary>The focus panel's pitch: a key and the gap after it, in points.</summary>
    private const int PanelPitch = KeyGeo.Key + KeyGeo.Gap;
    /// <summary>The governor's levels dim the light in fiftieths toward the ground.</summary>
    private const int GovernorLevels = 50;

    private readonly int scale;
    private readonly KeyCanvas canvas;
    private readonly FieldGrid grid;
    private readonly Vector3[] field;
    private readonly Vector3[] dimmed;
    private readonly HubLightScratch hubScratch;
    private readonly HubAWaveSpring spring = new();
    private readonly HubAWave.Stroke stroke = new();
    private readonly SessionGovernor governor = new();

    public Result? Last { get; set; }
    public bool HubReduceMotion { get; set; }
    /// <summary>True when the last frame had to be painted below full light to fit the cap.</summary>
    public bool FellBack { get; private set; }
    public bool OrbFramesWanted { get; set; }
    /// <summary>The last frame's orb raster before any text (0x00RRGGBB), kept while OrbFramesWanted.</summary>
    public int[]? RetainedOrb { get; private set; }
    public KeyJpegEncoder Encoder { get; }
    /// <summary>Stopwatch ticks spent per stage: field, quantise, text, hash, encode.</summary>
    public long[] StageTicks { get; } = new long[5];
    public byte[] Rgbx => canvas.Rgbx;
    public int Side => canvas.Side;
    public IReadOnlyList<KText.Ticker> LastTickers { get; private set; } = Array.Empty<KText.Ticker>();
    public KeyJob? LastJob { get; private set; }
    /// <summary>Pins the governor's level (the key probe); null lets the governor choose.</summary>
    public int? ForcedGovernorLevel { get; set; }

    public KeyWorker(int scale)
    {
        this.scale = Math.Clamp(scale, 1, 3);
        int side = KeyGeo.Key * this.scale;
        canvas = new KeyCanvas(side, this.scale);
        grid = this.scale == 1 ? FieldGrid.Key : FieldGrid.KeyAt(this.scale);
        field = new Vector3[grid.N * grid.N];
        dimmed = new Vector3[grid.N * grid.N];
        hubScratch = new HubLightScratch(side, side);
        Encoder = new KeyJpegEncoder(side);
    }

    /// <summary>Forget the encoder's last quality, so the next encode climbs the ladder from the top.</summary>
    public void InvalidateEncodingCache()
    {
        Encoder.Invalidate();
        governor.Reset();
    }

    public void Run(KeyJob job, int index, double t, FontSet fonts, double framesPerSecond, Vector3[] panel,
        byte[]? brightnessLUT, int? previousHash, bool typewriterHidden, bool encode, bool pixels, KeypadTheme theme)
    {
        LastJob = job;
        FellBack = false;
        characterTheme = theme;
        try
        {
            long s0 = Stopwatch.GetTimestamp();
            bool character = PaintField(job, index, t, panel, theme);
            long s1 = Stopwatch.GetTimestamp();
            StageTicks[0] += s1 - s0;
            long frame = (long)Math.Floor(t * KeyGeo.Fps);
            // A pinned governor level (the probe) paints at that level from the start.
            Paint(job, index, t, fonts, framesPerSecond, brightnessLUT, typewriterHidden, character, frame,
                ForcedGovernorLevel is > 0 and int pinned ? pinned : 0);
            long s3 = Stopwatch.GetTimestamp();
            int hash = Hash();
            StageTicks[3] += Stopwatch.GetTimestamp() - s3;
            if (previousHash == hash) { Last = new Result.Unchanged(); return; }
            if (pixels) { Last = new Result.Pixels((byte[])Rgbx.Clone(), hash); return; }
            if (!encode) { Last = null; return; }
            long s4 = Stopwatch.GetTimestamp();
            Last = Encode(job, index, t, fonts, framesPerSecond, brightnessLUT, typewriterHidden, character, frame, hash);
            StageTicks[4] += Stopwatch.GetTimestamp() - s4;
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            Last = new Result.Failed(e.Message);
        }
    }

    /// <summary>The ladder at full light first; when no rung fits, the governor picks the level
    /// (the least dimming that fits at the quality floor) and the key is repainted at it. A level
    /// the governor holds for this session and state is kept until it releases it.</summary>
    private Result Encode(KeyJob job, int index, double t, FontSet fonts, double cps, byte[]? lut, bool hidden,
        bool character, long frame, int hash)
    {
        int floor = KeyQuality.Floor(job.DrawsTypewriter && !hidden);
        // Repaints at a level and reports whether the packet fits at the quality floor.
        bool Fits(int level)
        {
            Paint(job, index, t, fonts, cps, lut, hidden, character, frame, level);
            return Encoder.Compress(Rgbx, floor) is int size && size <= KeyJpegEncoder.Cap;
        }
        string? uid = job is KeyJob.Session s ? s.Job.Uid : job.FocusSession?.Uid;
        var state = job is KeyJob.Session ss ? ss.Job.Cur.State : job.FocusSession?.Cur.State ?? OrbState.Empty;
        bool held = ForcedGovernorLevel is null && governor.Holds(uid, state);
        int level = ForcedGovernorLevel ?? (held ? governor.Step(uid, state, t, false, Fits) : 0);
        if (level == 0)
        {
            // The governor may have painted other levels while deciding; full light is repainted.
            if (held) Paint(job, index, t, fonts, cps, lut, hidden, character, frame, 0);
            var full = Encoder.Encode(Rgbx, floor, true, out string error);
            if (full is { } ok) return new Result.Image(ok.bytes, hash, ok.q);
            // A missing encoder or a short buffer cannot be helped by dimming.
            if (error.StartsWith("tj3Init") || error.StartsWith("rgbx") || ForcedGovernorLevel is not null) return new Result.Failed(error);
            level = governor.Step(uid, state, t, false, Fits);
        }
        if (level <= 0) return new Result.Failed("key does not fit the packet cap at any governor level");
        FellBack = true;
        if (!Fits(level)) return new Result.Failed("key does not fit the packet cap at governor level " + level);
        // The hash stays the full-light content's, so an unchanged key is still skipped next frame.
        return new Result.Image(Encoder.LastBytes(), hash, floor);
    }

    private int Hash()
    {
        var h = new HashCode();
        h.AddBytes(Rgbx);
        return h.ToHashCode();
    }

    /// <summary>Fills the key's linear light into field: the orb of a session, the summary or
    /// notice ground, the hub's pips and glow, or the focus panel's share. Returns true when a
    /// character skin will paint the key instead.</summary>
    private bool PaintField(KeyJob job, int index, double t, Vector3[] panel, KeypadTheme theme)
    {
        switch (job)
        {
            case KeyJob.Session { Job: var s }:
            {
                var lights = new List<KeyLight> { new(s.Samples(t), s.Seed) };
                lights.AddRange(s.Travellers);
                KeyField.KeyLightInto(lights, grid, field);
                return theme.IsCharacter() && job.DrawsCharacter && CharacterRenderer.Shared.HasCharacter(theme.CharacterId());
            }
            case KeyJob.Hub hub:
            {
                // Three sub-frame times blur the pips' motion over one frame.
                float ft = (float)t, dt = (float)(1.0 / KeyGeo.Fps / 3);
                float[] times = HubReduceMotion ? [0f] : [ft - dt, ft, ft + dt];
                var light = new Vector3[Side * Side];
                KeyField.HubLight(hub.Pips, hub.Urgent, hub.Lead, times, light, hubScratch);
                if (hub.Travellers.Count > 0)
                {
                    var travel = new Vector3[field.Length];
                    KeyField.KeyLightInto(hub.Travellers, grid, travel);
                    for (int i = 0; i < field.Length && i < light.Length; i++) light[i] += travel[i] - KColor.BG;
                }
                Array.Copy(light, field, Math.Min(light.Length, field.Length));
                return false;
            }
            case KeyJob.Summary { Job: var s }:
                KeyField.KeyLightInto(s.Travellers, grid, field);
                return false;
            case KeyJob.Focus:
            {
                // The panel covers the 3×3 keys and the gaps between them; this key's square is
                // cut out of it.
                int n = (int)Math.Round(Math.Sqrt(panel.Length));
                int x0 = index % 3 * PanelPitch * scale, y0 = index / 3 * PanelPitch * scale;
                for (int y = 0; y < Side; y++)
                    Array.Copy(panel, (y0 + y) * n + x0, field, y * Side, Side);
                return false;
            }
            default:
                Array.Fill(field, KColor.BG);
                return false;
        }
    }

    /// <summary>Quantises the field (dimmed by a governor level) onto the canvas and draws the
    /// key's text over it.</summary>
    private void Paint(KeyJob job, int index, double t, FontSet fonts, double cps, byte[]? lut, bool hidden,
        bool character, long frame, int level)
    {
        long q0 = Stopwatch.GetTimestamp();
        var src = field;
        if (level > 0)
        {
            float k = 1f - Math.Min(level, GovernorLevels) / (float)GovernorLevels;
            for (int i = 0; i < field.Length; i++) dimmed[i] = KColor.BG + (field[i] - KColor.BG) * k;
            src = dimmed;
        }
        KeyField.Quantise(src, Side, 0, 0, Side, frame, Rgbx);
        if (character && job is KeyJob.Session { Job: var cj } &&
            cj.Pal.CharacterRamp(cj.CharacterActivityState(t)) is { } ramp)
            CharacterRenderer.Shared.DrawKey(characterTheme.CharacterId(), cj.CharacterActivityState(t).Activity(), ramp, t,
                Rgbx, Side, uid: cj.Uid, clock: KText.DemoClock);
        if (OrbFramesWanted) RetainOrb();
        if (lut is not null) for (int i = 0; i < Rgbx.Length; i += 4) { Rgbx[i] = lut[Rgbx[i]]; Rgbx[i + 1] = lut[Rgbx[i + 1]]; Rgbx[i + 2] = lut[Rgbx[i + 2]]; }
        long q1 = Stopwatch.GetTimestamp();
        StageTicks[1] += q1 - q0;
        KText.Drawn = null;
        canvas.NextFrame();
        DrawText(job, t, fonts, cps, hidden);
        canvas.Flush();
        LastTickers = (IReadOnlyList<KText.Ticker>?)KText.Drawn?.ToArray() ?? Array.Empty<KText.Ticker>();
        KText.Drawn = null;
        StageTicks[2] += Stopwatch.GetTimestamp() - q1;
    }

    /// <summary>The skin of the key being run.</summary>
    private KeypadTheme characterTheme;

    private void RetainOrb()
    {
        var orb = RetainedOrb is { Length: var len } o && len == Side * Side ? o : new int[Side * Side];
        for (int i = 0, p = 0; i < orb.Length; i++, p += 4) orb[i] = Rgbx[p] << 16 | Rgbx[p + 1] << 8 | Rgbx[p + 2];
        RetainedOrb = orb;
    }

    private void DrawText(KeyJob job, double t, FontSet fonts, double cps, bool hidden)
    {
        switch (job)
        {
            case KeyJob.Session { Job: var s }:
                foreach (var o in s.Outgoing)
                    DrawSessionText(o.Name, o.Cur, o.Pal, o.Glyph, o.IsRemote, o.IsPinned, o.Alpha, t, fonts, cps, hidden);
                float k = s.K(t);
                if (s.Prev is { } prev && k < 1 && prev.State != s.Cur.State)
                    DrawSessionText(s.Name, s.TextHold ?? prev, s.Pal, s.Glyph, s.IsRemote, s.IsPinned,
                        s.TextAlpha * KeyTextMotion.OutgoingAlpha(k), t, fonts, cps, hidden);
                DrawSessionText(s.Name, s.Cur, s.Pal, s.Glyph, s.IsRemote, s.IsPinned,
                    s.TextAlpha * (s.Prev is { } p2 && k < 1 && p2.State != s.Cur.State ? KeyTextMotion.IncomingAlpha(k) : 1f), t, fonts, cps, hidden);
                break;
            case KeyJob.Hub hub:
                DrawHub(hub, t, fonts);
                break;
            case KeyJob.Summary { Job: var s }:
                KText.DrawMarquee(canvas, s.Text.Title, fonts.Name, s.Text.TitleInk, Border.Position, 20, 100, 1, t);
                KText.DrawText(canvas, s.Text.Count, fonts.HubBig, s.Lead.Accent(s.Urgent), Border.Position, 72, Align.Left, 100, 1, true, true);
                KText.DrawText(canvas, s.Text.Page, fonts.MonoMed, Look.Muted, Border.Position, 104, Align.Left, 100, 1, true, true);
                if (s.Text.IsRemote) RemoteGlyph.Draw(canvas, RemoteGlyph.BoxDefault, Look.Muted, KeyGlyph.Alpha);
                break;
            case KeyJob.Notice n:
                KText.DrawText(canvas, n.Title, fonts.Name, n.Ink, Border.Position, 20, Align.Left, 100, 1, true, true);
                var lines = KText.WrapWidth(n.Detail, fonts.Mono, 100);
                for (int i = 0; i < lines.Count && i < 5; i++)
                    KText.DrawText(canvas, lines[i], fonts.Mono, Look.Muted, Border.Position, 40 + i * 15, Align.Left, 100, 1, true, true);
                break;
            case KeyJob.Topic { Key: var key }:
                KText.DrawMarquee(canvas, key.Title, fonts.Name, (uint)(key.Topic.Definition.Color.R << 16 | key.Topic.Definition.Color.G << 8 | key.Topic.Definition.Color.B), Border.Position, 20, 100, 1, t);
                for (int i = 0; i < key.Rows.Count; i++)
                    KText.DrawText(canvas, key.Rows[i], fonts.MonoMed, Look.Muted, Border.Position, 40 + i * 17, Align.Left, 100, 1, true, true);
                break;
            case KeyJob.Focus { Job: var f }:
                DrawFocus(f, t, fonts);
                break;
        }
    }

    /// <summary>A session key's words: the name, the state and its clock, the detail lines (or the
    /// typewriter while the session writes), and the agent glyph.</summary>
    private void DrawSessionText(string name, PhaseText cur, PaletteSet pal, KeyGlyphMark? glyph, bool remote, bool pinned,
        float alpha, double t, FontSet fonts, double cps, bool hidden)
    {
        if (alpha <= 0.001 || cur.State == OrbState.Empty) return;
        string shown = pinned ? "• " + name : name;
        KText.DrawMarquee(canvas, shown, fonts.Name, Look.Quartz, Border.Position, 20, 100, alpha, t);
        if (cur.State == OrbState.Streaming && cur.Stream.Length > 0)
        {
            if (!hidden)
            {
                int columns = Math.Max(1, (int)((KeyGeo.Key - 2 * Border.Position) / fonts.StreamAdvance));
                var tw = new TypewriterLayout(cur, t, cps, columns, fonts.StreamAdvance, glyph);
                canvas.Save();
                canvas.ClipRect(tw.Clip.Left, tw.Clip.Top, tw.Clip.Width, tw.Clip.Height);
                foreach (var row in tw.Rows)
                    KText.DrawText(canvas, row.Text, fonts.Stream, Look.Quartz, row.X, row.Base, Align.Left, 1000, alpha * row.Alpha, true, true);
                if (tw.Caret is { } c) canvas.FillRect(c.Left, c.Top, c.Width, c.Height, pal.Caret, alpha);
                canvas.Restore();
            }
        }
        else
        {
            // Line 2 is the phase's own word (the state's word when it has none) with its clock;
            // line 3 its detail, or the question's option hint while the question can be answered here.
            string word = cur.Line2.Length > 0 ? cur.Line2 : cur.State.StatusWord();
            string clock = cur.ClockText(t);
            double clockWidth = clock.Length == 0 ? 0 : fonts.Mono.Width(clock) + 6;
            KText.DrawText(canvas, word, fonts.Head, pal.Accent(cur.State), Border.Position, 38, Align.Left, 100 - clockWidth, alpha, true, true);
            KText.DrawText(canvas, clock, fonts.Mono, Look.Muted, KeyGeo.Key - Border.Position, 38, Align.Right, 100, alpha, true, true);
            if (cur.QuestionOptions > 0)
                QuestionHint.Draw(canvas, cur.QuestionOptions, pal.Accent(cur.State), alpha, fonts);
            else
            {
                double y = 56;
                foreach (var wrapped in KText.WrapWidth(cur.Line3 ?? "", fonts.Mono, 100).Take(3))
                {
                    KText.DrawText(canvas, wrapped, fonts.Mono, cur.State.DetailInk(), Border.Position, y, Align.Left, 100, alpha, true, true);
                    y += 15;
                }
            }
        }
        if (glyph is { Icon: { } icon }) KeyGlyph.DrawIcon(canvas, icon, KeyGlyph.Alpha * alpha);
        else if (glyph is { Monogram: { } mono })
            KText.DrawText(canvas, mono, fonts.Glyph, Look.Muted, KeyGlyph.X, KeyGlyph.Base, Align.Left, 30, KeyGlyph.Alpha * alpha, true, true);
        if (remote) RemoteGlyph.Draw(canvas, RemoteGlyph.Box(glyph), Look.Muted, KeyGlyph.Alpha * alpha);
    }

    /// <summary>The hub key: the headline count and its word, the first waiting name, the agent
    /// cells, and the wave drawn from the spring-smoothed counts.</summary>
    private void DrawHub(KeyJob.Hub hub, double t, FontSet fonts)
    {
        var h = hub.Text;
        var wave = spring.Sample(HubAWaveValues.Of(h, hub.Lead), t, HubReduceMotion);
        if (wave.Moving) stroke.Draw(canvas, wave, t, Side / scale, Side / scale, HubReduceMotion);
        int count = h.Waiting > 0 ? h.Waiting : h.Errors > 0 ? h.Errors : h.Working;
        string word = h.Waiting > 0 ? "waiting" : h.Errors > 0 ? (h.Errors == 1 ? "error" : "errors") : "working";
        uint ink = h.Waiting > 0 ? hub.Lead.PermText : h.Errors > 0 ? hub.Lead.ErrText : Look.Quartz;
        string digits = HubText.Capped(count);
        KText.DrawText(canvas, digits, fonts.HubBig, ink, Border.Position, 46, Align.Left, 100, 1, true, true);
        KText.DrawText(canvas, word, fonts.HubSmall, ink, Border.Position + fonts.HubBig.Width(digits) + 4, 46, Align.Left, 60, 1, true, true);
        KText.DrawMarquee(canvas, h.Waiting > 0 ? h.FirstWaitingName ?? "" : "none waiting", fonts.HubTight, Look.Muted, Border.Position, 66, 100, 1, t);
        double x = Border.Position;
        foreach (var (text, cellInk, dot) in h.AgentCells)
        {
            if (x > KeyGeo.Key - 20) break;
            if (dot) { canvas.FillEllipse(x, 96, 5, 5, cellInk, 1); x += 8; }
            KText.DrawText(canvas, text, fonts.HubCount, cellInk, x, 102, Align.Left, 40, 1, true, true);
            x += fonts.HubCount.Width(text) + 8;
        }
    }

    /// <summary>A focus key's tile: the title, status, transcript, agent count, approve pair or
    /// question tiles over its share of the panel light.</summary>
    private void DrawFocus(FocusJob f, double t, FontSet fonts)
    {
        var pal = f.Session.Pal;
        switch (f.Tile)
        {
            case FocusTileText.Title title:
                KText.DrawMarquee(canvas, title.Name, fonts.FocusName, Look.Quartz, Border.Position, 24, 100, 1, t);
                KText.DrawText(canvas, title.Model, fonts.Mono, Look.Muted, Border.Position, 44, Align.Left, 100, 1, true, true);
                if (title.IsRemote) RemoteGlyph.Draw(canvas, RemoteGlyph.BoxDefault, Look.Muted, KeyGlyph.Alpha);
                break;
            case FocusTileText.Status status:
                KText.DrawText(canvas, status.Phase.State.StatusWord(), fonts.FocusHead, pal.Accent(status.Phase.State), Border.Position, 24, Align.Left, 100, 1, true, true);
                KText.DrawText(canvas, status.Phase.ClockText(t), fonts.FocusTimer, Look.Muted, Border.Position, 54, Align.Left, 100, 1, true, true);
                break;
            case FocusTileText.Transcript { Tile: var tile }:
                canvas.Save();
                if (tile.BottomRow) canvas.ClipRect(0, 0, KeyGeo.Key, FocusRowsLayout.Row3Clip);
                foreach (var line in tile.Lines)
                {
                    // Older lines dim while the panel holds its blur; the newest keeps full ink.
                    double a = line.Alpha * (tile.DimOlder && !line.Newest ? 0.5 : 1);
                    KText.DrawText(canvas, line.Text, fonts.FocusStream, Look.Quartz, Border.Position, line.Base, Align.Left, 1000, a, true, true);
                }
                if (tile.CaretX is { } cx)
                    canvas.FillRect(cx, tile.CaretY - 11, FocusRowsLayout.CaretWidth, FocusRowsLayout.CaretHeight, pal.Caret, tile.CaretAlpha);
                canvas.Restore();
                break;
            case FocusTileText.Agents agents:
                KText.DrawText(canvas, agents.Count.ToString(), fonts.FocusBig, Look.Quartz, Border.Position, 40, Align.Left, 100, 1, true, true);
                KText.DrawText(canvas, agents.Count == 1 ? "agent" : "agents", fonts.MonoMed, Look.Muted, Border.Position, 60, Align.Left, 100, 1, true, true);
                break;
            case FocusTileText.ApproveDeny deny:
            {
                double a = ApproveDecision.IsDimmed(false, deny.Feedback) ? Look.Dim : 1;
                KText.DrawText(canvas, ApproveDecision.Word(false, deny.Feedback), fonts.Name, Look.Quartz, Border.Position, 20, Align.Left, 100, a, true, true);
                KText.DrawText(canvas, "tap", fonts.MonoMed, Look.Muted, KeyGeo.Key - Border.Position, 20, Align.Right, 40, a, true, true);
                break;
            }
            case FocusTileText.ApproveAllow allow:
            {
                double a = ApproveDecision.IsDimmed(true, allow.Feedback) ? Look.Dim : 1;
                KText.DrawText(canvas, ApproveDecision.Word(true, allow.Feedback), fonts.Name, Look.Quartz, Border.Position, 20, Align.Left, 100, a, true, true);
                KText.DrawText(canvas, "hold", fonts.MonoMed, Look.Muted, KeyGeo.Key - Border.Position, 20, Align.Right, 40, a, true, true);
                using (var ring = new SKPath())
                {
                    var r = (float)AllowRing.Radius;
                    ring.AddCircle((float)AllowRing.Center.X, (float)AllowRing.Center.Y, r);
                    canvas.Draw(ring, ApproveTint.Ink, ApproveTint.RingAlpha * a, (float)AllowRing.Width);
                }
                KText.StrokeArc(canvas, AllowRing.Center, allow.Progress, ApproveTint.Ink, (float)AllowRing.Width);
                KText.DrawText(canvas, allow.Tool, fonts.Mono, Look.Muted, Border.Position, 110, Align.Left, 100, a, true, true);
                break;
            }
            case FocusTileText.QuestionOption option:
                QuestionTiles.DrawOption(canvas, option.Tile, t, fonts, pal);
                break;
            case FocusTileText.QuestionStripTile strip:
                QuestionTiles.DrawStrip(canvas, strip.Tile, strip.Strip, t, fonts, pal);
                break;
            case FocusTileText.QuestionOther other:
                QuestionTiles.DrawOther(canvas, other.ReadOnly, other.Dimmed, fonts);
                break;
            case FocusTileText.QuestionSend send:
                QuestionTiles.DrawSend(canvas, send.State, fonts);
                break;
        }
    }

    public void Dispose()
    {
        Encoder.Dispose();
        canvas.Dispose();
    }
}
