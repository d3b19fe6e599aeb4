using Veltaro.Render.Keypad;

namespace Veltaro.Render;

/// <summary>The lifecycle of the pager bar across frames: turns a fresh frame into an animator retarget (only when the page changed), feeds the column width, and carries the slow edge breath.
/// It writes no measured geometry; the surface stamps that into the animator as it draws.</summary>
public sealed class PagerBarDriver(PagerBarMetrics metrics)
{
    private readonly PagerBarAnimator animator = new();
    private bool connectivityKnown;

    /// <summary>Keypad, phone, and their toggle affordances start disconnected/off.
    /// <c>connectivityKnown</c> is the first-paint latch for that default context: before the driver has sampled CCM or the user's phone toggle, driving 0→actual would animate a correct startup value as a false disconnect. The first sample is therefore a display commit rather than a transition.</summary>
    public bool KeypadConnected { get; private set; }
    public bool KeypadReleased { get; private set; }
    public bool PhoneEnabled { get; private set; }
    public bool PhoneConnected { get; private set; }

    /// <summary>Common label feedback and popup-glyph site for the aggregate CCM check/setup statuses. It uses the same dot/label/glyph triple as phone and keypad but never mutates their two-state connected context.</summary>
    public PagerCheckSetupTone CheckSetupStatus { get; private set; }

    public PagerBarMetrics Metrics { get; } = metrics;
    public PagerBarFrame? Frame { get; private set; }
    public double Breath { get; private set; } = 1;

    /// <returns>True if the scene changed (the caller invalidates paint). <paramref name="activeRetarget"/> says the page changed, so the caller fades both edges over the standard transition timing.</returns>
    public (bool sceneChanged, bool activeRetarget) OnFrame(PagerBarFrame next, DateTimeOffset? at, double now, bool reduceMotion, bool force = false)
    {
        // A forced call, the first frame, or a model that differs from the last one's counts as a
        // page change and retargets the animator.
        var activeRetarget = force || Frame is null || !next.Model.Equals(Frame.Model);
        // Palettes compare by reference per agent, so an equal but rebuilt palette object still
        // repaints.
        var paletteChanged = Frame is null || !SamePalettes(next, Frame);
        // Reduced motion pins the breath at 1; a call without a timestamp keeps the current value,
        // so a width-only rebuild never moves the breath.
        var breath = reduceMotion ? 1.0 : at is { } t ? PagerBarMotion.Breath(RefTime.Of(t)) : Breath;
        // A new breath value only turns the scene over when some orb in the next frame actually
        // breathes.
        var breathChanged = breath != Breath && Breathes(next);
        Breath = breath;
        // Nothing changed, so the stored frame is kept and the caller skips the repaint.
        if (!activeRetarget && !paletteChanged && !breathChanged) return (false, false);

        Frame = next;
        // No geometry yet: nothing is painted and the animator rebuilds at width on first measure.
        if (Width <= 0) return (false, false);
        // Only a page change rebuilds the animator; palette or breath changes just repaint the
        // existing motion.
        if (activeRetarget) animator.Update(next.Model, metrics.MapCapacity(Width), now, reduceMotion);
        return (true, activeRetarget);
    }

    public double Width { get; private set; }

    // A width change alone moves no page, but the spans must track it; the animator keeps the
    // pager position. No frame yet: there is nothing to rebuild, and the next one will be sized.
    public (bool geometryChanged, bool activeRetarget) SetWidth(double width, double now, bool reduceMotion)
    {
        // An exact repeat of the width is a no-op, which also keeps a zero width from forcing a
        // rebuild before any frame is sized.
        if (width == Width) return (false, false);
        Width = width;
        // The frame is unchanged, so its own equality check would find nothing to do; force the rebuild at the new width.
        return Frame is { } f ? OnFrame(f, null, now, reduceMotion, force: true) : (false, false);
    }

    public bool SetConnectivity(bool keypadConnected, bool phoneEnabled, bool phoneConnected, bool keypadReleased = false,
        PagerCheckSetupTone checkSetupStatus = PagerCheckSetupTone.Ok)
    {
        // The first startup sample may legitimately be the same independent false/disabled/false values, but must not first publish a placeholder.
        if (KeypadConnected == keypadConnected && KeypadReleased == keypadReleased && PhoneEnabled == phoneEnabled &&
            PhoneConnected == phoneConnected && CheckSetupStatus == checkSetupStatus && connectivityKnown) return false;
        // Latched before the values are stored, so after the first sample an identical sample
        // returns false.
        connectivityKnown = true;
        KeypadConnected = keypadConnected;
        KeypadReleased = keypadReleased;
        PhoneEnabled = phoneEnabled;
        PhoneConnected = phoneConnected;
        CheckSetupStatus = checkSetupStatus;
        // The animator always receives the first sample, even when it matches the defaults.
        animator.SetConnectivity(keypadConnected, phoneEnabled, phoneConnected, keypadReleased, checkSetupStatus);
        // State is recorded even without a frame or width, but a repaint is only requested once a
        // scene can be drawn.
        return Frame is not null && Width > 0;
    }

    /// <summary>Pointer + unarmed-press feedback for a status segment (keypad or phone); frames the affordance glyph ease to settle beneath a stationary pointer.</summary>
    public bool SetStatusPointer(PagerStatusSegment segment, bool hovering, bool pressed, double now, bool reduceMotion)
    {
        animator.SetPointer(segment, hovering, pressed, now, reduceMotion);
        return Frame is not null && Width > 0;
    }

    public bool ResetStatusPointer(double now)
    {
        // The final true is the reduced-motion flag, so every segment snaps straight back to idle
        // without easing.
        animator.SetPointer(PagerStatusSegment.Keypad, false, false, now, true);
        animator.SetPointer(PagerStatusSegment.Phone, false, false, now, true);
        animator.SetPointer(PagerStatusSegment.CheckSetup, false, false, now, true);
        return Frame is not null && Width > 0;
    }

    // Never animates before the first measurement: the scene is not ready until the spans exist.
    public bool Animating(double now) => animator.Model is not null && animator.Animating(now);
    /// <summary>
    /// Null until there is a frame, a positive width and an animator model, so the surface never
    /// draws half-built spans.
    /// </summary>
    public PagerBarScene? Scene(double now) => Frame is null || Width <= 0 || animator.Model is null ? null : animator.Scene(now);

    // Only the two joining pips carry the constant beacon; every other orb is already at exactly
    // Base, so the global moves them by nothing and the scene must not turn over for it.
    private static bool Breathes(PagerBarFrame f) => f.Model.Pages.Any(p => p.Cells.Any(c =>
        c is { } cell && PagerOrbLook.Make(cell, f.Palette(cell.Agent)) is { } look && look.Breathes));

    /// <summary>
    /// Equal counts plus every key of one present in the other with the same instance means the two
    /// maps match.
    /// </summary>
    private static bool SamePalettes(PagerBarFrame a, PagerBarFrame b) =>
        a.Palettes.Count == b.Palettes.Count &&
        a.Palettes.All(kv => b.Palettes.TryGetValue(kv.Key, out var o) && ReferenceEquals(o, kv.Value));
}
