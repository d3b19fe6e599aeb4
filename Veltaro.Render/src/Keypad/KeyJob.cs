/*
 * Describes what one keypad key should draw, as a closed set of nested record cases: session, hub,
 * summary, focus, notice and topic. The shared properties pick the case by pattern matching and
 * return null or false for cases they don't cover, so callers can query any job without casting
 * first. StaticSignature hashes the inputs that decide how a static key looks.
 */
using System.Collections.Generic;
using System.Numerics;

namespace Veltaro.Render.Keypad;

public abstract record KeyJob
{
    public SessionJob FocusSession => this is KeyJob.Focus f ? f.Job.Session : null;

    public Veltaro.Sessions.AgentKind? Agent => this is KeyJob.Session s ? s.Job.Agent : null;

    /// <summary>
    /// False for every non-session case, for a session whose Job is null, and for a session whose
    /// state is still default(OrbState).
    /// </summary>
    public bool DrawsCharacter => this is KeyJob.Session s && s.Job != null && s.Job.Cur.State != default(OrbState);

    public bool DrawsTypewriter => this switch
    {
        KeyJob.Session s => s.Job.DrawsTypewriter,
        KeyJob.Focus f => f.Job.Tile is FocusTileText.Transcript or FocusTileText.QuestionStripTile,
        _ => false,
    };

    // Identifies a byte-identical static key. A hub is not here.
    public int? StaticSignature
    {
        get
        {
            HashCode h = new();
            switch (this)
            {
                case KeyJob.Session { Job: { IsStatic: true } j }:
                    h.Add(j.Cur.State);
                    h.Add(j.Name);
                    h.Add(j.Pal.Spec);
                    h.Add(j.Glyph);
                    h.Add(j.IsRemote);
                    h.Add(j.IsPinned);
                    // Only offline keys fold in the second and third lines, LastSeenAt and T0. T0
                    // is cast to long, so a change in its fraction alone leaves the signature
                    // unchanged.
                    if (j.Cur.State == OrbState.Offline)
                    {
                        h.Add(j.Cur.Line2); h.Add(j.Cur.Line3);
                        h.Add((long)j.Cur.T0); h.Add(j.Cur.LastSeenAt);
                    }
                    return h.ToHashCode();
                // Matches only when Key.Topic is non-null; a topic key with a null Topic falls
                // through to the default case and gets no signature.
                case KeyJob.Topic { Key: { Topic: { } t, Selected: var sel } }:
                    h.Add(t.Definition.Id);
                    h.Add(t.Definition.Name);
                    h.Add(t.Definition.Color);
                    h.Add(t.Waiting); h.Add(t.Working);
                    h.Add(t.RemoteOnly); h.Add(sel);
                    return h.ToHashCode();
                case KeyJob.Notice n:
                    h.Add(n.Title); h.Add(n.Detail); h.Add(n.Ink);
                    return h.ToHashCode();
                // Hubs, summaries, focus jobs and non-static sessions return null, meaning they
                // have no signature.
                default:
                    return null;
            }
        }
    }

    public sealed record Session(SessionJob Job) : KeyJob;

    public sealed record Hub(
        List<Pip> Pips, OrbState Urgent, HubText Text, PaletteSet Lead)
        : KeyJob
    {
        /// <summary>
        /// Starts empty and is assigned after construction rather than through the positional
        /// parameters.
        /// </summary>
        public List<KeyLight> Travellers { get; set; } = new();
    }

    public sealed record Summary(SummaryJob Job) : KeyJob;

    public sealed record Focus(FocusJob Job) : KeyJob;

    public sealed record Notice(string Title, string Detail, uint Ink) : KeyJob;

    public sealed record Topic(Veltaro.Sessions.TopicKey Key) : KeyJob;
}
