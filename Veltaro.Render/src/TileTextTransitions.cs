/*
 * Called once per frame with the latest tile and clock, Advance keeps the header text currently
 * shown and holds brief headline changes. When a change is accepted, it remembers the previous
 * tile so the caller can draw an outgoing and an incoming copy with the returned alphas. State
 * resets when the uid changes, when nothing has been shown yet, when more than 500ms pass between
 * calls, or when the clock runs backward.
 */
using System;

namespace Veltaro.Render;

/// Cross-fades a tile's header text when its status, state or tool changes. Transient
/// changes are held for up to 1.5s; a fade runs over 600ms.
public sealed class TileTextTransitions
{
    public sealed record Frame(
        SessionTile Tile, long NowMs,
        SessionTile? From, long FromNowMs, double OutAlpha, double InAlpha,
        bool Steady);

    private string? uid;
    private SessionTile? text;
    private long textNowMs;
    /// <summary>
    /// Fade start in seconds; negative infinity means no fade has begun.
    /// </summary>
    private double t0 = double.NegativeInfinity;
    /// <summary>
    /// Seconds of the last accepted change or reset; the 1.5s hold is measured from here.
    /// </summary>
    private double at;
    private bool held;
    private SessionTile? from;
    private long fromNowMs, lastMs = long.MinValue;

    public Frame Advance(SessionTile tile, long nowMs)
    {
        double now = nowMs / 1000.0, since = tile.SinceMs / 1000.0;
        var t = text;
        if (uid != tile.Uid || t is null || nowMs - lastMs > 500 || nowMs < lastMs)
        {
            uid = tile.Uid; text = tile; textNowMs = nowMs;
            // Starting at the earlier of now and the phase start lets a tile already deep in its
            // phase change without a hold.
            at = Math.Min(now, since); held = false; from = null; t0 = double.NegativeInfinity;
        }
        else
        {
            if (from is not null && now - t0 >= 0.6) { from = null; }
            var c = Headline(tile); var o = Headline(t);
            if (c == o)
            {
                text = tile; textNowMs = nowMs; held = false;
            }
            else if (!CutsIn(tile, t) && now - at < 1.5)
            {
                // The old text stays shown until the headline reverts, 1.5s pass since `at`, or
                // the new status cuts in.
                held = true;
            }
            else
            {
                bool coarse = tile.Status != t.Status || tile.State != t.State;
                double fadeStart = now;
                // A coarse change anchors the fade at the phase start.
                if (coarse && tile.SinceMs >= t.SinceMs) { if (!held || now - since <= 0.1) { fadeStart = Math.Min(now, since); } }
                from = t; fromNowMs = textNowMs; t0 = fadeStart; at = now; held = false;
                text = tile; textNowMs = nowMs;
            }
        }
        lastMs = nowMs;
        var s = text;
        var f = from;
        if (f is not null)
        {
            double progress = OrbMotion.Smoothstep(0, 0.6, now - t0);
            if (progress < 1)
            {
                // The outgoing text fades over the first half of progress and the incoming over
                // the second, so the two never overlap.
                double outAlpha = progress < 0.5 ? 1 - OrbMotion.Smoothstep(0, 0.5, progress) : 0;
                return new Frame(s, textNowMs, outAlpha > 0.001 ? f : null, fromNowMs,
                    outAlpha, OrbMotion.Smoothstep(0.5, 1, progress), f.Title == s.Title &&
                        f.Agent == s.Agent && f.Host == s.Host);
            }
        }
        return new Frame(s, textNowMs, null, 0, 0, 1, false);
    }

    private static (string Status, string State, string Tool) Headline(SessionTile t)
        => (t.Status, t.State, t.Tool);

    /// <summary>
    /// Statuses that skip the hold and show at once.
    /// </summary>
    private static bool CutsIn(SessionTile cur, SessionTile old) => cur.Status switch
    {
        "waitingPermission" or "waitingQuestion" or "error" => true,
        "streaming" => old.Status != "streaming",
        _ => false,
    };
}
