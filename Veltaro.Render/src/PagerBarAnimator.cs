/*
 * Drives the pager bar's animations as from/to/start-clock triples, each sampled on demand by
 * Progress at a caller-supplied time rather than stepped per frame. Update compares a new model
 * with the existing page thumbnails and the previous/next pair, and retargets each changed channel
 * from its current sampled value so motion redirects without a jump. SetPointer does the same for
 * the three status cells' press channels. Scene samples every channel at one instant into an
 * immutable PagerBarScene, and Animating reports whether any channel is still mid-flight. Update
 * must run before Scene, and Still builds a settled scene from a throwaway instance.
 */
namespace Veltaro.Render;

/// <summary>
/// Owns the animation targets and their start clocks, computes only the scene
/// visible for <c>performTimeStep(ms)</c>, and advances motion clocks alone.
/// No redraw request belongs here.
/// </summary>
public sealed class PagerBarAnimator
{
    /// <summary>
    /// One entry per page in or leaving the window, with three independent channels: slot size,
    /// opacity and currentness, each kept as a from value, a to value and a start clock.
    /// </summary>
    private sealed class Thumb
    {
        public int Page;
        public bool Removing;
        public double From, To, Start;
        public double FadeFrom, FadeTo, FadeStart;
        public double CurrentFrom, CurrentTo, CurrentStart;
    }

    /// <summary>
    /// Kept sorted by page after each Update, and holds at most one entry per page, because Update
    /// adds only pages that have no entry yet.
    /// </summary>
    private readonly List<Thumb> thumbs = new();
    /// <summary>
    /// A start of negative infinity marks a settled channel: Progress then sees an infinite elapsed
    /// fraction, clamps it to 1 and returns the end of the curve.
    /// </summary>
    private double previousFrom = 1, previousTo = 1, previousStart = double.NegativeInfinity;
    private double nextFrom = 1, nextTo = 1, nextStart = double.NegativeInfinity;
    private double fadeFrom = 1, fadeTo = 1, fadeStart = double.NegativeInfinity;
    private double slideFrom = 1, slideTo = 1, slideStart = double.NegativeInfinity;
    private bool keypadConnected, keypadReleased, phoneEnabled, phoneConnected;
    private PagerCheckSetupTone checkSetupStatus;
    private bool keypadHover, phoneHover, checkSetupHover;
    /// <summary>
    /// Press channels run from 0 (released) to 1 (pressed).
    /// </summary>
    private double keypadPressFrom, keypadPressTo, keypadPressStart = double.NegativeInfinity;
    private double phonePressFrom, phonePressTo, phonePressStart = double.NegativeInfinity;
    private double checkSetupPressFrom, checkSetupPressTo, checkSetupPressStart = double.NegativeInfinity;
    /// <summary>
    /// Scene throws while this is null, so Update has to run first.
    /// </summary>
    private PagerBarModel? model;
    private int capacity;

    /// <summary>The model the current targets were built from; null before the first update.</summary>
    public PagerBarModel? Model => model;

    public void SetConnectivity(bool keypadConnected, bool phoneEnabled, bool phoneConnected,
                                bool keypadReleased = false,
                                PagerCheckSetupTone checkSetupStatus = PagerCheckSetupTone.Ok)
    {
        this.keypadConnected = keypadConnected;
        this.keypadReleased = keypadReleased;
        this.phoneEnabled = phoneEnabled;
        this.phoneConnected = phoneConnected;
        this.checkSetupStatus = checkSetupStatus;
    }

    public void SetPointer(PagerStatusSegment segment, bool hovering, bool pressed, double now, bool reduceMotion)
    {
        // Hover is stored before any early return, so a hover change still lands when the press
        // target is unchanged.
        double target = pressed ? 1 : 0;
        switch (segment)
        {
            case PagerStatusSegment.Keypad:
                keypadHover = hovering;
                if (reduceMotion) { keypadPressFrom = keypadPressTo = target; keypadPressStart = double.NegativeInfinity; return; }
                // Repeating the same target leaves the running animation alone instead of
                // restarting its clock.
                if (target == keypadPressTo) return;        // redirect in place
                // Sampling the current value first makes a release during a press reverse from
                // wherever the press had reached.
                keypadPressFrom = KeypadPressAt(now); keypadPressTo = target; keypadPressStart = now;
                break;
            case PagerStatusSegment.Phone:
                phoneHover = hovering;
                if (reduceMotion) { phonePressFrom = phonePressTo = target; phonePressStart = double.NegativeInfinity; return; }
                if (target == phonePressTo) return;
                phonePressFrom = PhonePressAt(now); phonePressTo = target; phonePressStart = now;
                break;
            case PagerStatusSegment.CheckSetup:
                checkSetupHover = hovering;
                if (reduceMotion) { checkSetupPressFrom = checkSetupPressTo = target; checkSetupPressStart = double.NegativeInfinity; return; }
                if (target == checkSetupPressTo) return;
                checkSetupPressFrom = CheckSetupPressAt(now); checkSetupPressTo = target; checkSetupPressStart = now;
                break;
        }
    }

    private double KeypadPressAt(double now) =>
        Progress(keypadPressFrom, keypadPressTo, keypadPressStart, now, 0.12, PagerBarMotion.EaseOut);
    private double PhonePressAt(double now) =>
        Progress(phonePressFrom, phonePressTo, phonePressStart, now, 0.12, PagerBarMotion.EaseOut);
    private double CheckSetupPressAt(double now) =>
        Progress(checkSetupPressFrom, checkSetupPressTo, checkSetupPressStart, now, 0.12, PagerBarMotion.EaseOut);

    /// <summary>
    /// Worked example: from 0, to 1, start 2.00, now 2.06, duration 0.12 gives a fraction of 0.5,
    /// so the result is curve.Value(0.5). Before the start the fraction clamps to 0, and at or
    /// after start plus duration it clamps to 1.
    /// </summary>
    private static double Progress(double from, double to, double start, double now, double duration, PagerCurve curve) =>
        from + (to - from) * curve.Value(Math.Clamp((now - start) / duration, 0, 1));

    private double SlotProgress(Thumb t, double now) =>
        Progress(t.From, t.To, t.Start, now, 0.42, PagerBarMotion.Curve);
    private double Fade(Thumb t, double now) =>
        Progress(t.FadeFrom, t.FadeTo, t.FadeStart, now, 0.42, PagerBarMotion.Curve);
    private double Currentness(Thumb t, double now) =>
        Progress(t.CurrentFrom, t.CurrentTo, t.CurrentStart, now, 0.30, PagerBarMotion.Ease);

    /// <summary>
    /// The model changed. Mid-flight thumbnails keep their in-place progress
    /// and redirect from it.
    /// </summary>
    public void Update(PagerBarModel next, int capacity, double now, bool reduceMotion)
    {
        // Both the first Update and Reduce Motion place new thumbnails at full size instead of
        // growing them from zero.
        bool initial = model is null;
        bool settle = initial || reduceMotion;
        var (start, end) = next.Window(capacity);
        // Dims a window edge only when more pages lie beyond it. With 10 pages and a window of 3
        // to 8, pages 3 and 7 get 0.45 and the rest get 1. A window of 0 to 10 dims nothing.
        double edgeOpacity(int i) => (i == start && start > 0) || (i == end - 1 && end < next.Pages.Count) ? 0.45 : 1;

        // Slot targets: retired pages collapse out, newly-needed pages appear.
        thumbs.RemoveAll(t => t.Removing && SlotProgress(t, now) <= 0);
        foreach (var t in thumbs)
        {
            // The page-count check also retires thumbnails whose page no longer exists in the new
            // model.
            bool wanted = t.Page >= start && t.Page < end && t.Page < next.Pages.Count;
            // This progress is sampled before the channel is retargeted, so a thumbnail that is
            // half collapsed and becomes wanted again grows back from 0.5 rather than from 0.
            double progress = SlotProgress(t, now);
            if (!wanted && !t.Removing)
            {
                t.Removing = true;
                t.From = progress;
                t.To = 0;
                t.Start = now;
            }
            else if (wanted && t.Removing)
            {
                t.Removing = false;
                t.From = progress;
                t.To = 1;
                t.Start = now;
            }
            // Retiring thumbnails keep their last fade target, so their opacity only drops through
            // the growth factor that Scene applies.
            if (wanted)
            {
                double opacity = edgeOpacity(t.Page);
                if (opacity != t.FadeTo)
                {
                    t.FadeFrom = Fade(t, now);
                    t.FadeTo = opacity;
                    t.FadeStart = now;
                }
            }
            double currentness = wanted && t.Page == next.Current ? 1 : 0;
            if (currentness != t.CurrentTo)
            {
                t.CurrentFrom = Currentness(t, now);
                t.CurrentTo = currentness;
                t.CurrentStart = now;
            }
        }
        for (int i = start; i < end; i++)
        {
            // This check also finds pages revived in the loop above, so it never creates a
            // duplicate entry.
            if (thumbs.Any(t => t.Page == i)) continue;
            // A fresh slot target. On the very first update, and under
            // Reduce Motion, thumbnails are already in place (From = To = 1)
            // rather than growing from zero.
            double e = edgeOpacity(i);
            double current = i == next.Current ? 1 : 0;
            thumbs.Add(new Thumb
            {
                Page = i, From = settle ? 1 : 0, To = 1, Start = now,
                FadeFrom = e, FadeTo = e, FadeStart = now,
                CurrentFrom = current, CurrentTo = current, CurrentStart = now,
            });
        }
        // Restores page order after the additions, which Scene relies on to emit thumbnails left
        // to right.
        thumbs.Sort((a, b) => a.Page.CompareTo(b.Page));

        double previous = next.ShowsPrevious ? 1 : 0;
        double nextPair = next.ShowsNext ? 1 : 0;
        // On the first update the pair starts at its target, so the two checks below find nothing
        // to animate.
        if (initial)
        {
            previousFrom = previousTo = previous;
            nextFrom = nextTo = nextPair;
        }
        if (previous != previousTo)
        {
            previousFrom = Progress(previousFrom, previousTo, previousStart, now, 0.30, PagerBarMotion.Ease);
            previousTo = previous; previousStart = now;
        }
        if (nextPair != nextTo)
        {
            nextFrom = Progress(nextFrom, nextTo, nextStart, now, 0.30, PagerBarMotion.Ease);
            nextTo = nextPair; nextStart = now;
        }
        // Fade and slide share one target but use different durations and curves (0.28 with Ease,
        // 0.42 with Curve), so they are kept as two channels.
        double pair = next.ShowsPrevious || next.ShowsNext ? 1 : 0;
        if (initial) fadeFrom = fadeTo = slideFrom = slideTo = pair;
        if (pair != fadeTo)
        {
            fadeFrom = PairFadeAt(now);
            fadeTo = pair; fadeStart = now;
        }
        if (pair != slideTo)
        {
            slideFrom = PairSlideAt(now);
            slideTo = pair; slideStart = now;
        }

        // Reduce Motion changes state without interpolation.
        if (reduceMotion) Settle();

        model = next;
        this.capacity = capacity;
    }

    private void Settle()
    {
        // Retiring thumbnails are dropped at once rather than collapsing.
        thumbs.RemoveAll(t => t.Removing);
        foreach (var t in thumbs)
        {
            t.From = t.To = 1;
            t.FadeFrom = t.FadeTo;
            t.CurrentFrom = t.CurrentTo;
            t.Start = t.FadeStart = t.CurrentStart = double.NegativeInfinity;
        }
        previousFrom = previousTo; nextFrom = nextTo;
        previousStart = nextStart = double.NegativeInfinity;
        fadeFrom = fadeTo; slideFrom = slideTo;
        fadeStart = slideStart = double.NegativeInfinity;
        // Press channels are snapped too, so an in-flight press finishes immediately when Reduce
        // Motion takes effect.
        keypadPressFrom = keypadPressTo; phonePressFrom = phonePressTo;
        checkSetupPressFrom = checkSetupPressTo;
        keypadPressStart = phonePressStart = checkSetupPressStart = double.NegativeInfinity;
    }

    private double PairFadeAt(double now) =>
        Progress(fadeFrom, fadeTo, fadeStart, now, 0.28, PagerBarMotion.Ease);
    private double PairSlideAt(double now) =>
        Progress(slideFrom, slideTo, slideStart, now, 0.42, PagerBarMotion.Curve);

    /// <summary>True while any property is still moving towards its target within its duration.</summary>
    public bool Animating(double now)
    {
        // A channel counts as moving only while its ends differ and its elapsed time is under its
        // duration. Settled channels have a start of negative infinity, so their elapsed time is
        // infinite and they never count.
        bool thumb(double f, double t, double s, double now2, double d) =>
            f != t && now2 - s < d;
        return thumbs.Any(t => thumb(t.From, t.To, t.Start, now, 0.42) ||
                               thumb(t.FadeFrom, t.FadeTo, t.FadeStart, now, 0.42) ||
                               thumb(t.CurrentFrom, t.CurrentTo, t.CurrentStart, now, 0.30)) ||
               thumb(previousFrom, previousTo, previousStart, now, 0.30) ||
               thumb(nextFrom, nextTo, nextStart, now, 0.30) ||
               thumb(fadeFrom, fadeTo, fadeStart, now, 0.28) ||
               thumb(slideFrom, slideTo, slideStart, now, 0.42) ||
               thumb(keypadPressFrom, keypadPressTo, keypadPressStart, now, 0.12) ||
               thumb(phonePressFrom, phonePressTo, phonePressStart, now, 0.12) ||
               thumb(checkSetupPressFrom, checkSetupPressTo, checkSetupPressStart, now, 0.12);
    }

    /// <summary>
    /// Immutable state for one <c>performTimeStep(ms)</c>: model identity and
    /// conditional fields evaluated exactly at <paramref name="now"/>.
    /// </summary>
    public PagerBarScene Scene(double now)
    {
        // Thumbnails and the pair are only built by Update.
        if (model is null) throw new InvalidOperationException("Update first");
        var scene = thumbs.Select(t =>
        {
            // Growth opacity is tied to this slot value, so a thumbnail fades in and out in step
            // with its size.
            double slot = SlotProgress(t, now);
            // A removing thumbnail's opacity rides behind its shrink.
            double growth = t.Removing ? PagerBarMotion.GrowthOpacity(slot, false)
                : t.To == 1 && t.From < 1 ? PagerBarMotion.GrowthOpacity(slot, true) : 1;
            // The final opacity is the edge fade multiplied by the growth factor. A grown edge
            // thumbnail at 0.45 with a growth factor of 0.5 draws at 0.225.
            return new PagerBarScene.Thumbnail(t.Page, slot, Fade(t, now) * growth, Currentness(t, now));
        }).Where(t => t.Slot > 0 || !thumbs.First(x => x.Page == t.Page).Removing).ToList();
        return new PagerBarScene(
            model, scene,
            Progress(previousFrom, previousTo, previousStart, now, 0.30, PagerBarMotion.Ease),
            Progress(nextFrom, nextTo, nextStart, now, 0.30, PagerBarMotion.Ease),
            PairFadeAt(now), PairSlideAt(now),
            keypadConnected, KeypadPressAt(now), keypadHover,
            phoneEnabled, phoneConnected, PhonePressAt(now), phoneHover, keypadReleased,
            checkSetupStatus, CheckSetupPressAt(now), checkSetupHover);
    }

    /// <summary>Settled scene for attach and simulation capture.</summary>
    public static PagerBarScene Still(PagerBarModel model, int capacity,
                                      bool keypadConnected = false, bool phoneEnabled = false,
                                      bool phoneConnected = false, bool keypadReleased = false,
                                      PagerCheckSetupTone checkSetupStatus = PagerCheckSetupTone.Ok)
    {
        // A fresh instance has no model, so this Update is the initial one, and reduceMotion true
        // settles every channel at time 0.
        var animator = new PagerBarAnimator();
        animator.Update(model, capacity, 0, true);
        // Connectivity is plain state with no animation, so setting it after Update still reaches
        // the scene. Press values stay at 0 and hover stays false.
        animator.SetConnectivity(keypadConnected, phoneEnabled, phoneConnected, keypadReleased, checkSetupStatus);
        return animator.Scene(0);
    }
}
