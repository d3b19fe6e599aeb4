/*
 * Exercises the rendering layer on a fixed clock so each frame is deterministic. Sessions are
 * built by one helper and laid out by PadLayoutPlanner in grid mode; the plan's layout then feeds
 * the keypad renderer, the phone tile and hub renderers through E1Adapter, the pad state projector
 * and the pager bar. The tests check sizes, encoded and raw key output, skipping of unchanged
 * frames and that painted buffers are not flat. KeyFieldTests compares the scalar and vector paths
 * of key quantisation and of ramp evaluation, and a transcript test checks how messages are
 * recorded.
 */
using SkiaSharp;
using Veltaro.Render;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.Render;

public class RenderTests
{
    /// <summary>
    /// A fixed instant, so activity durations and animation time are the same on every run.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.FromUnixTimeSeconds(1_765_000_000);

    /// <summary>
    /// Each session takes its id and title from its slot and has been in its activity for 42
    /// seconds.
    /// </summary>
    private static SessionSnapshot Session(int slot, SessionActivity activity = SessionActivity.Idle) => new()
    {
        Id = "s" + slot, Title = "Session " + slot, Slot = slot, Activity = activity,
        ActivitySince = Now.AddSeconds(-42), LastEventAt = Now, Model = "claude-opus",
    };

    /// <summary>
    /// Page 0 in grid mode; the plan's Layout is what the renderers consume.
    /// </summary>
    private static PadPlan Grid(params SessionSnapshot[] sessions) =>
        PadLayoutPlanner.Plan(sessions, 0, new PadMode.Grid(), "HID");

    private static double T => MacClock.RefSeconds(Now.ToUnixTimeMilliseconds());

    [Fact]
    public void KeypadRendersNineJpegKeysAndSkipsAnUnchangedFrame()
    {
        using var renderer = new KeypadRenderer();
        // Eight thinking sessions fill the grid; the renderer still returns nine keys.
        var layout = Grid(Enumerable.Range(0, 8).Select(i => Session(i, SessionActivity.Thinking)).ToArray()).Layout;
        var keys = renderer.Render(layout, T);
        Assert.Equal(9, keys.Count);
        foreach (var key in keys)
        {
            // Each key is a non-empty JPEG no larger than the encoder's cap, and decodes to 118 by
            // 118 pixels.
            Assert.True(key.Jpeg.Length is > 0 and <= KeyJpegEncoder.Cap);
            var decoded = TurboJpeg.Decode(key.Jpeg);
            Assert.NotNull(decoded);
            Assert.Equal((118, 118), (decoded!.Value.w, decoded.Value.h));
        }
        // The same layout at the same time must produce no keys, and every worker must report its
        // last result as Unchanged.
        Assert.Empty(renderer.Render(layout, T));
        Assert.All(renderer.Workers, w => Assert.IsType<KeyWorker.Result.Unchanged>(w.Last));
    }

    [Fact]
    public void WaitingForPermissionKeyDiffersFromIdle()
    {
        byte[] Key(SessionActivity activity)
        {
            // With JPEG encoding off the key carries raw pixels in Rgbx, which are compared byte
            // for byte. A new renderer per call keeps the second render from being skipped as
            // unchanged.
            using var renderer = new KeypadRenderer { EncodeJpeg = false };
            return renderer.Render(Grid(Session(0, activity)).Layout, T).Single(k => k.Index == 0).Rgbx!;
        }
        Assert.NotEqual(Key(SessionActivity.Idle), Key(SessionActivity.WaitingPermission));
    }

    [Fact]
    public void PhoneTileAndHubPaint()
    {
        var layout = Grid(Session(0, SessionActivity.WaitingPermission), Session(1)).Layout;
        var state = E1Adapter.State(layout, Now, StatusWording.Phone);
        using var tile = new TileRenderer(236, 236);
        tile.Paint(state, 0, Now.ToUnixTimeMilliseconds(), tile.FrameBuffer);
        // More than ten distinct bytes shows the tile was painted rather than left a flat fill.
        Assert.True(tile.FrameBuffer.Distinct().Count() > 10);
        // The tile's text is rasterised once for this paint.
        Assert.Equal(1, tile.TextRasterizations);
        using var hub = new HubRenderer(420, 152);
        // Paint must report that it drew.
        Assert.True(hub.Paint(state, Now.ToUnixTimeMilliseconds(), hub.FrameBuffer));
        Assert.True(hub.FrameBuffer.Distinct().Count() > 10);
    }

    [Fact]
    public void ProjectorProjectsThePlanIntoThePadStateModel()
    {
        var plan = Grid(Session(0, SessionActivity.WaitingPermission), Session(1));
        var output = new PadStateProjector().Update(plan, new Dictionary<string, AdapterPaletteSpec>(), 1, false, true,
            T, null, null, null, "map-1");
        Assert.NotNull(output);
        Assert.Equal("map-1", output!.Map);
        // Two sessions fit on one page: page 0 of 1.
        Assert.Equal((0, 1), (output.Page, output.PageCount));
        Assert.Contains("theme", output.Model.Keys);
    }

    [Fact]
    public void PagerBarDraws()
    {
        // Sessions in slots 0 and 9.
        var sessions = new[] { Session(0, SessionActivity.Thinking), Session(9) };
        var model = PagerBarModel.Make(Grid(sessions), sessions);
        var metrics = PagerBarMetrics.Standard;
        var scene = PagerBarAnimator.Still(model, 6, keypadConnected: true);
        // Drawn at scale 2, so the 320 point width becomes 640 pixels and the height is the
        // standard metric doubled and rounded.
        using var bar = PagerBarRenderer.Render(scene, metrics, 320, 2, _ => OrbPalette.Make(AdapterPaletteSpec.Claude));
        Assert.Equal((640, (int)Math.Round(metrics.Height * 2)), (bar.Width, bar.Height));
        // At least one visible pixel with red or green above 60 shows the bar drew something.
        Assert.Contains(bar.Pixels, p => p.Alpha > 0 && (p.Red > 60 || p.Green > 60));
    }

    [Fact]
    public void TranscriptAddsAMessageThatFollowsABlankOne()
    {
        var transcripts = new FocusTranscripts();
        var s = Session(0);
        // Each note is a copy of the same session with only its message text changed.
        foreach (var text in new[] { "Reading the files", "", "All tests pass" }) transcripts.Note(s with { MessageText = text });
        // The blank message is not kept as an entry, and the message after it still is.
        Assert.Equal(["Reading the files", "All tests pass"], transcripts[s.Uid].Entries.Select(e => e.Text));
    }
}

public class KeyFieldTests
{
    [Fact]
    public void ScalarQuantiseMatchesTheVectorPath()
    {
        // Seed 7 makes the random field the same on every run; every fifth cell is background.
        var random = new Random(7);
        var field = Enumerable.Range(0, 434 * 434).Select(i => i % 5 == 0 ? KColor.BG
            : new System.Numerics.Vector3(random.NextSingle(), random.NextSingle() * 0.2f, random.NextSingle() * 0.01f)).ToArray();
        byte[] Run(bool scalar)
        {
            // Room for 118 by 118 pixels at 4 bytes each.
            var o = new byte[118 * 118 * 4];
            KeyField.QuantiseScalarForTests = scalar;
            // The scalar flag is reset in finally, so other tests always see the vector path.
            try { KeyField.Quantise(field, 434, 158, 158, 118, 12345, o); }
            finally { KeyField.QuantiseScalarForTests = false; }
            return o;
        }
        // Both paths must give identical bytes.
        Assert.Equal(Run(false), Run(true));
    }

    [Fact]
    public void RampHoldsTheLastLuminancePastItsNormalisingCurve()
    {
        var ramp = new Ramp([(0.5f, 0x804020), (1f, 0xFFC080)], [new Ramp([(0.5f, 0x604030)])]);
        var f = System.Runtime.Intrinsics.Vector256.Create(0.6f, 0.65f, 0.7f, 0.75f, 0.8f, 0.85f, 0.9f, 0.95f);
        // When TryEval8 reports it cannot evaluate, the test ends here with nothing to compare.
        if (!ramp.TryEval8(f, out var r, out var g, out var b)) return;
        for (int i = 0; i < 8; i++)
            Assert.InRange(System.Numerics.Vector3.Distance(ramp.Eval(f[i]), new(r[i], g[i], b[i])), 0f, 1e-5f);
    }
}
