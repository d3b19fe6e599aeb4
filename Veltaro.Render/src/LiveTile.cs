using System;
using Veltaro.PhonePad;
using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Render;

/// Owns the orb and label timelines of one renderer instance.
public sealed class LiveTile : IDisposable
{
	private readonly TileRenderer renderer;
	private readonly OrbTransitions orb = new();
	private readonly TileTextTransitions text = new();
	public LiveTile(TileRenderer renderer) => this.renderer = renderer;

	/// Compose a live frame for <paramref name="key"/>. A missing or unmapped
	/// session lands in the renderer's own idle state.
	public void Render(RenderState state, int key, long hostNow, int[] o, long? labelNow = null)
	{
		// A missing grid or a key past the end of the grid gives no tile, which paints the idle
		// state.
		var tile = state.Grid is { } g && key < g.Keys.Count ? g.Keys[key] : null;
		SessionTile s = null;
		if (tile?.Kind == "session" && state.Sessions.TryGetValue(tile.Uid, out var f))
			s = f;
		// A tile that is not a session, or whose uid is absent from Sessions, gets the renderer's
		// own idle frame.
		if (s is null) { renderer.Paint(state, key, hostNow, o); return; }

		var agent = AgentPalettes.Of(state.Theme, s.Agent);
		var job = orb.Job(s.Uid, s.Status, s.ToolKind, s.SinceMs,
			MacClock.RefSeconds(hostNow), OrbSeeds.OfUid(s.Uid), agent);
		var frame = text.Advance(s, hostNow);
		renderer.PaintJob(state, s, job, hostNow, o, frame, null, labelNow);
	}

	/// <summary>
	/// Disposing this tile disposes the renderer passed in, so that renderer must not be used
	/// elsewhere afterwards.
	/// </summary>
	public void Dispose() => renderer.Dispose();
}
