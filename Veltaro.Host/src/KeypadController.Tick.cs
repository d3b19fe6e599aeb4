/*
 * Runs one pass of the keypad controller's periodic work. It first copies the shared flags under
 * gate. It then releases, seizes or probes the device, keeping a profile lock in step through
 * optionsCoexistence. Finally it configures and ticks the render loop. The device half sets link
 * state and retry timing. The render half picks a LoopMode and frame rate from whether the keypad
 * is driven, the phone wants frames, or a popover or pane is showing. When a layout results, it
 * raises FramePlanned, and PopoverPlanned with a pager model when needed.
 */
using System.Diagnostics;
using Veltaro.Device;
using Veltaro.Render;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;
using Veltaro.PhonePad;
using SkiaSharp;

namespace Veltaro.Host;

public sealed partial class KeypadController : IKeyInputTarget, IKeyInputActions, IDisposable
{
    /// <summary>
    /// Flags that other callers set are copied once under gate, so every branch of this pass acts
    /// on the same snapshot even if they change meanwhile.
    /// </summary>
    private async Task TickAsync(DateTimeOffset now, CancellationToken token)
    {
        bool wantsTakeoverNow;
        KeysWhileAway awayMode;
        bool accountAllows;
        bool licenseAllows;
        bool explicitRelease;
        lock (gate)
        {
            wantsTakeoverNow = wantsTakeover;
            awayMode = keysWhileAway;
            accountAllows = accountAllowsUse;
            // The licence only counts once licenseReady is also set, so seizing stays blocked
            // until licence state is known.
            licenseAllows = licenseAllowsUse && licenseReady;
            explicitRelease = explicitReleasePending;
        }

        // The stale-lock check runs at most once, and only while idle: no takeover wanted, no
        // profile lock held and no connected device. staleLockChecked is set before the attempt,
        // so a throwing check is logged and never retried.
        if (!wantsTakeoverNow && !staleLockChecked && !logiProfileLocked && device?.Connected != true)
        {
            staleLockChecked = true;
            try
            {
                optionsCoexistence.ReleaseIfStaleLock(log);
            }
            catch (Exception ex)
            {
                log("LOGI_COEXIST stale-lock skipped: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        var dev = device;
        if (dev is not null)
        {
            var released = false;
            // Pending release requests are cleared even when the device is not connected, so they
            // cannot fire on a later connection.
            if (releaseForSleepPending || releasePending)
            {
                releaseForSleepPending = releasePending = false;
                if (dev.Connected)
                {
                    // The writer gets up to 250 ms to quiesce before the handle is released, so
                    // pending writes are drained or the wait ends first.
                    await writer.QuiesceAsync(TimeSpan.FromMilliseconds(250));
                    await dev.Release();
                    released = true;
                }
            }

            // Dropping the takeover wish releases a connected device even with no pending request.
            if (!wantsTakeoverNow && dev.Connected)
            {
                await writer.QuiesceAsync(TimeSpan.FromMilliseconds(250));
                await dev.Release();
                released = true;
            }

            // After any release the profile lock is handed back and staleLockChecked is set, so
            // the idle stale-lock check is not run afterwards.
            if (released)
            {
                if (explicitRelease)
                {
                    lock (gate)
                    {
                        explicitReleasePending = false;
                    }
                }

                var handedBack = false;
                try
                {
                    handedBack = optionsCoexistence.TryReleaseKeypad(log);
                }
                catch (Exception ex)
                {
                    log("LOGI_COEXIST profile-unlock skipped: " + ex.GetType().Name + ": " + ex.Message);
                }
                logiProfileLocked = false;
                staleLockChecked = true;

                // On an explicit release where TryReleaseKeypad returned false, the controlbus
                // wake is tried as a second way to hand the keypad back.
                if (explicitRelease && !handedBack)
                {
                    try
                    {
                        controlBusWake.WakeOptionsPlus(log);
                    }
                    catch (Exception ex)
                    {
                        log("LOGI_HANDBACK controlbus skipped/failed: " + ex.GetType().Name + ": " + ex.Message);
                    }
                }
            }
            else if (explicitRelease && !dev.Connected)
            {
                lock (gate)
                {
                    explicitReleasePending = false;
                }
            }
            else if (wantsTakeoverNow && accountAllows && licenseAllows && !releasedForSleep && now >= nextConnectCheck)
            {
                nextConnectCheck = now + TimeSpan.FromSeconds(1);
                // The blank key image is built once and reused on every later tick.
                blankJpeg ??= BlankKey();
                if (!dev.Connected && !dev.Present)
                    dev.Probe();

                lock (gate)
                {
                    if (dev.Present && !dev.Connected)
                        SetLink(KeypadLink.Seizing);
                }

                // The profile lock is taken before dev.Tick opens the device. The throttle is
                // cleared on success, so repeated identical exceptions are only recorded through
                // it rather than logged each time.
                if (!dev.Connected && dev.Present && !logiProfileLocked)
                {
                    try
                    {
                        logiProfileLocked = optionsCoexistence.TryAcquireKeypad(log);
                        logiCoexistErrorThrottle.Clear();
                    }
                    catch (Exception ex)
                    {
                        logiCoexistErrorThrottle.Record(RepeatedLogThrottle.ExceptionSignature(ex), $"LOGI_COEXIST profile-lock skipped: {ex}");
                    }
                }

                await dev.Tick(blankJpeg, token);

                // If the tick did not connect, the profile lock is given up so it is not held
                // while the device is not connected.
                if (!dev.Connected && logiProfileLocked)
                {
                    try
                    {
                        optionsCoexistence.TryReleaseKeypad(log);
                        logiCoexistErrorThrottle.Clear();
                    }
                    catch (Exception ex)
                    {
                        logiCoexistErrorThrottle.Record(RepeatedLogThrottle.ExceptionSignature(ex), $"LOGI_COEXIST profile-unlock skipped: {ex}");
                    }
                    logiProfileLocked = false;
                }

                lock (gate)
                {
                    // If a connection existed before, the delay is TransportRetryDelays indexed by
                    // transportRetries, capped at the last entry. With three entries, retries 0, 1
                    // and 2 use entries 0 to 2, and every later retry uses entry 2. Without an
                    // earlier connection, the fixed AutoTakeoverRetryDelay applies and the failure
                    // time is recorded.
                    if (!dev.Connected && dev.AttemptedOpen)
                    {
                        if (hadConnection)
                        {
                            nextConnectCheck = now + TransportRetryDelays[Math.Min(transportRetries, TransportRetryDelays.Length - 1)];
                            transportRetries++;
                            transportFailedUntil = nextConnectCheck;
                        }
                        else
                        {
                            lastAutoTakeoverFailure = now;
                            nextConnectCheck = now + AutoTakeoverRetryDelay;
                        }
                    }
                    UpdateAutoTakeoverState(now);
                }
            }
            else
            {
                // While not seizing, presence is probed at most once per second.
                if (now >= nextPresenceCheck)
                {
                    nextPresenceCheck = now + TimeSpan.FromSeconds(1);
                    dev.Probe();
                }

                KeypadLink before;
                lock (gate)
                {
                    before = link;
                    UpdateAutoTakeoverState(now);
                }
                // Changed is raised only when UpdateAutoTakeoverState moved the link away from the
                // value read under the lock.
                if (Link != before)
                    Changed?.Invoke();
            }
        }

        // Once rendering has stopped, the loop is switched off and none of the render steps below
        // run.
        if (renderStopped)
        {
            loop.SetMode(LoopMode.Off);
            return;
        }

        if (device?.Connected ?? false)
        {
            lock (gate)
            {
                if (link == KeypadLink.InControl)
                    ApplyBrightness();
            }
        }

        // A SubmitOverride counts as a ready device even without a connection. Driving also needs
        // the link to be InControl.
        var deviceReady = SubmitOverride != null || (device?.Connected ?? false);
        var driving = deviceReady && wantsTakeoverNow && link == KeypadLink.InControl && accountAllows;
        var phoneWants = host.PhonePad.FrameDemand.Count > 0 || host.PhonePad.Host.Status.StateWanted;

        bool popoverVisible;
        PaneDemand demand;
        lock (gate)
        {
            popoverVisible = desktopPopoverVisible;
            demand = paneDemand;
        }
        var paneLive = demand.IsLive;
        var paneOnChange = demand.Kind == PaneDemandKind.OnStateChange;
        var showing = popoverVisible || paneLive;
        var previewing = Volatile.Read(ref previewClients) > 0;

        loop.PopoverVisible = showing;
        var effectiveTuning = tuning;
        // Frame rate is only adjusted when neither driving nor phone demand sets it. A popover
        // forces 30 fps. A live pane uses its MaxFps clamped to 1..30, raised to a floor: 10 when
        // previewing with an idle loop, 15 when previewing otherwise, else 1. Example: MaxFps 5
        // while previewing a busy loop gives max(15, 5) = 15.
        if (!driving && !phoneWants)
        {
            if (popoverVisible)
            {
                effectiveTuning = tuning with { Fps = 30 };
            }
            else if (paneLive)
            {
                var paneFps = Math.Clamp(demand.MaxFps, 1, 30);
                var floorFps = previewing ? loop.Idle ? 10 : 15 : 1;
                effectiveTuning = tuning with { Fps = Math.Max(floorFps, paneFps) };
            }
        }
        loop.Tuning = effectiveTuning;

        var answerAgents = AnswerAgents();
        // The renderer's appearance is rewritten only when the answer-agent set differs. It
        // receives its own HashSet copy.
        if (!appliedAnswerAgents.SetEquals(answerAgents))
        {
            var appearance = renderer.Appearance;
            appearance.KeypadAnswerAgents = answerAgents.ToHashSet();
            renderer.Appearance = appearance;
            appliedAnswerAgents = answerAgents;
        }

        if (loopPoke)
        {
            loopPoke = false;
            loop.Poke(now);
        }

        if (displayReverted)
        {
            displayReverted = false;
            renderer.InvalidateAll();
        }

        // In Suspended away mode the suspend frame is drawn once. Unless the phone is kept alive,
        // the pass ends before the loop ticks. Otherwise it continues with driving cleared, so
        // only phone or preview modes can run.
        if (driving && awayMode == KeysWhileAway.Suspended)
        {
            if (!suspendedFrameDrawn)
            {
                loop.Suspend(now);
                suspendedFrameDrawn = true;
            }
            if (!host.PhonePad.KeepPhoneAliveWhileAway)
                return;
            driving = false;
        }
        else if (suspendedFrameDrawn)
        {
            suspendedFrameDrawn = false;
            loop.Resume();
            loop.Poke(now);
        }

        loop.PreviewWanted = previewing || showing;
        // Mode priority is Drive, then PhoneOnly (phone demand or a visible popover or pane), then
        // PreviewOnly, then PlanOnly.
        loop.SetMode(driving ? LoopMode.Drive
            : phoneWants || showing ? LoopMode.PhoneOnly
            : previewing ? LoopMode.PreviewOnly
            : LoopMode.PlanOnly);
        loop.Tick(now);

        var layout = loop.LastLayout;
        // Nothing is published until the loop has produced a layout.
        if (layout is null)
            return;

        TopicPresentation? topics;
        lock (gate)
        {
            topics = topicPresentation;
        }
        FramePlanned?.Invoke(layout, topics, now);

        // While driving, on-change pane updates only follow a tick the loop accepted. A visible
        // popover or pane always publishes.
        var accepted = !driving || loop.LastTickAccepted;
        if (showing || (paneOnChange && accepted))
        {
            PadPlan? plan;
            IReadOnlyList<SessionSnapshot>? planSessions;
            lock (gate)
            {
                plan = lastPlan;
                planSessions = lastPlanSessions;
            }
            var pager = plan != null && planSessions != null ? PagerBarModel.Make(plan, planSessions) : null;
            PopoverPlanned?.Invoke(layout, now, pager);

            if (showing)
            {
                // Timestamps go into a 128-slot ring. The zero-based slot is the incremented
                // counter minus one, modulo 128, so the 130th preview (slot 129) overwrites index
                // 1.
                var slot = Interlocked.Increment(ref previewCount) - 1;
                previewed[(int)(slot % 128)] = Stopwatch.GetTimestamp();
            }
        }
    }

    public enum PaneKeyResult
    {
        Dispatched,
        NotDispatched,
        DeveloperModeRequired,
        StaleApproval,
    }
}
