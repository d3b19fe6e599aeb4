using System;
using Veltaro.Sessions;

// The keypad animation state that survives from one snapshot to the next.
// Advanced() folds each newly resolved phase row into it, so the renderer
// only ever reads a frozen key and keeps no timeline state of its own.
namespace Veltaro.Render.Keypad;

/// <summary>
/// Converts between absolute times and plain seconds counted from a fixed UTC epoch, the time base
/// all KeyMemory timers use.
/// </summary>
public static class RefTime
{
    public static readonly DateTimeOffset Epoch = new(2001, 1, 1, 0, 0, 0, TimeSpan.Zero);
    public static double Of(DateTimeOffset d) => (d - Epoch).TotalSeconds;
    /// <summary>
    /// Rounds to the nearest 100 ns tick, so Date(Of(d)) returns d to tick precision for ordinary
    /// dates; for example 1.5 seconds becomes 15,000,000 ticks.
    /// </summary>
    public static DateTimeOffset Date(double refSeconds) => Epoch.AddTicks((long)Math.Round(refSeconds * 1e7));
}

public sealed record KeyMemory
{
    public string Uid { get; set; }
    public string Name { get; set; } = "";
    public float Seed { get; set; }
    public PhaseText Cur { get; set; }
    public PhaseText? Prev { get; set; }
    public string MessageKey { get; set; }
    public double StreamT0 { get; set; }
    public double ObservedAt { get; set; } = double.NegativeInfinity;
    public PhaseText? FocusHeldText { get; set; }
    /// <summary>When the visible row 3 stopped being available in the
    /// focused thread.</summary>
    public double? FocusStoppedAt { get; set; }
    /// <summary>Whether the currently selected signal row can still provide
    /// row 3.</summary>
    public bool FocusRow3Available { get; set; } = true;
    /// <summary>The visible row 3 availability carried out of the focused
    /// thread when the stop lands.</summary>
    public bool? FocusRow3AtStop { get; set; }
    public PaletteSet Pal { get; set; } = PaletteSet.Reference;
    public AgentKind? Agent { get; set; }
    public KeyGlyphMark Glyph { get; set; }
    public bool IsRemote { get; set; }
    public bool IsPinned { get; set; }
    /// <summary>The streaming row that holds on screen after a stream ended,
    /// until <see cref="HoldUntil"/>.</summary>
    public PhaseText? HeldText { get; set; }
    public double HoldUntil { get; set; }
    /// <summary>
    /// Starts far in the past so the first change is never held back by the dwell rule.
    /// </summary>
    public double ShownAt { get; set; } = -1e12;
    /// <summary>
    /// Set while a change waits out MinDwell; a later advance uses it to restart the landing row's
    /// animation.
    /// </summary>
    public bool HeldBack { get; set; }

    public KeyMemory(string uid, string name, float seed, PhaseText cur, PhaseText? prev,
        string messageKey, double streamT0, PaletteSet pal)
    {
        Uid = uid;
        Name = name;
        Seed = seed;
        Cur = cur;
        Prev = prev;
        MessageKey = messageKey;
        StreamT0 = streamT0;
        Pal = pal;
    }

    /// <summary>Minimum time a shown row stays before a non-urgent change
    /// may replace it.</summary>
    public const double MinDwell = 1.5;
    /// <summary>How long a stream's words keep showing once its state has
    /// moved on.</summary>
    public const double HoldAfterTyping = 10;
    /// <summary>The hand-over time for each row change.</summary>
    public const double HandOver = 0.6;

    /// <summary>
    /// Urgent states bypass the dwell wait and drop any held stream text.
    /// </summary>
    public static bool IsUrgent(OrbState s) => s == OrbState.Permission || s == OrbState.Question || s == OrbState.Error;

    /// <summary>Pure advance: fold the phase row the provider resolved this
    /// snapshot into the memory and return the successor. Identical rows
    /// keep Prev and t0 untouched.
    ///
    /// `respectDwell` false applies the change immediately.</summary>
    public KeyMemory Advanced(PhaseText cur, double t, double cps, bool respectDwell = true)
    {
        // Works on a copy so this instance is never modified; callers keep the returned successor.
        var m = this with { };
        // An expired stream hold is cleared first so every return path below carries the clear.
        if (HeldText is { } held && t >= HoldUntil) m = m with { HeldText = null };

        var stateChanged = cur.State != Cur.State;
        var kindChanged = !stateChanged && cur.Kind != Cur.Kind;
        var visibleChanged = !stateChanged && (cur.Line2 != Cur.Line2 || cur.Line3 != Cur.Line3) || kindChanged;
        // Nothing visible changed: keep the running timers.
        if (!(stateChanged || visibleChanged))
        {
            // Carries the old timers onto the new row so an unchanged row does not restart its
            // animation; this writes into the passed-in row.
            cur.T0 = Cur.T0;
            cur.KindT0 = Cur.KindT0;
            m = m with { Cur = cur, HeldBack = false };
            return m;
        }
        var urgent = IsUrgent(cur.State);
        // Streaming to Done lands at once rather than waiting out the dwell.
        var settling = cur.State == OrbState.Done && Cur.State == OrbState.Streaming;
        var immediate = urgent || settling
            || (cur.State == OrbState.Streaming && Cur.State != OrbState.Streaming);

        // A non-urgent change waits until the current row has dwelt long enough.
        if (respectDwell && !immediate && t - ShownAt < MinDwell)
        {
            // The new row is discarded here; the caller must keep sending it for it to land after
            // the dwell.
            m = m with { HeldBack = true };
            return m; // animation keeps running on the old row
        }

        if (stateChanged)
        {
            // A stream giving way to a non-urgent state keeps its words on
            // screen until they are fully revealed, plus the typing hold.
            if (Cur.State == OrbState.Streaming && cur.State != OrbState.Streaming
                && !urgent && !settling)
            {
                // The hold starts once the whole stream has been revealed at cps, with cps floored
                // at 1; for example 80 characters at 40 cps from StreamT0 100 gives 102, held
                // until 112 if t is earlier.
                double settleAt = Cur.StreamT0 + Cur.Stream.Length / Math.Max(1, cps);
                m = m with { HeldText = Cur, HoldUntil = Math.Max(t, settleAt) + HoldAfterTyping };
            }
            else if (immediate) m = m with { HeldText = null };
        }

        // Still reads the receiver's Cur and HeldBack, not the copy's, so Prev is the row that was
        // on screen.
        m = m with
        {
            Prev = Cur, Cur = cur with
            {
                // A held-back row restarts its animation when it finally lands.
                T0 = m.HeldBack && !kindChanged && t - cur.T0 > 0.1 ? t : cur.T0,
                KindT0 = stateChanged ? (cur.T0 < Cur.T0 ? t : 0)
                         : kindChanged ? t
                         : Cur.KindT0
            },
            HeldBack = false, ShownAt = t
        };
        return m;
    }
}
