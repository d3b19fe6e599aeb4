/*
 * Renders a session's activity orb into one reused frame and returns a copy of its pixels. It
 * returns null instead when the keypad style names a character.
 */
using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Render;

internal sealed class SplitHeaderOrb : IDisposable
{
    private readonly OrbFrame frame = new(118, 4, false);

    public int[]? Paint(SessionSnapshot session, AgentPalette palette,
        KeypadTheme style, double s, int heightPx, long hostMs)
    {
        if (KeypadThemes.CharacterId(style) is not null) return null;
        var activity = E1Adapter.Raw(session.Activity);
        var kind = activity == "tool" && session.ToolKind is { } x
            ? E1Adapter.Raw(x) : null;
        var job = new OrbJob(
            new OrbPhase(activity, kind, MacClock.RefSeconds(session.ActivitySince.ToUnixTimeMilliseconds())),
            null, 0, OrbSeeds.OfUid(session.Uid), palette);
        frame.Render(job, MacClock.RefSeconds(hostMs), true);
        // The copy is needed because the next Paint renders into the same frame buffer.
        return (int[])frame.Rgb.Clone();
    }

    public void Dispose() { }
}
