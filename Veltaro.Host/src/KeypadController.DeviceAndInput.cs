/*
 * Keeps the keypad controller's demo playback, takeover gating, device link tracking, display and
 * sleep presence, and input routing in step, all under the shared `gate` lock. Demo scene states
 * replace the live session list while a scene plays, and stopping restores the saved list and grid
 * mode. Gate changes, takeover requests and device messages mostly record intent in flags such as
 * wantsTakeover, releasePending and nextConnectCheck, and set loopPoke instead of driving the
 * device directly. Hardware, phone and on-screen pane contacts end in the same key input handlers,
 * with phone and pane presses dropped when their shown presentation or request no longer matches
 * the live one. Events such as Changed and TakeoverRefused are raised after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Veltaro.Device;
using Veltaro.PhonePad;
using Veltaro.Render;
using Veltaro.Sessions;
using SkiaSharp;

namespace Veltaro.Host;

public sealed partial class KeypadController : IKeyInputTarget, IKeyInputActions, IDisposable
{
    // MARK: demo mode

    private void StopDemo()
    {
        // Tears down every piece of demo state before restoring live data, so nothing scene-driven
        // leaks into grid mode; pad inputs are reset before the mode switch so no held press
        // carries over.
        demoPlayer?.Stop();
        demoPlayer = null;
        demoSceneID = null;
        demoState = null;
        demoClock = null;
        loop.DemoClock = null;
        demoTheme = null;
        demoAnswerAgents = null;
        demoNavigation = null;
        sceneApproval = null;
        sceneQuestionView = null;
        ResetPadInputs();
        allowHoldStart = null;
        approvalFeedback = null;
        sendHoldStart = null;
        SetScriptedPadMode(new PadMode.Grid());
        // realDemoSessions is consumed and cleared here, so a repeated stop falls back to the
        // host's tracker sessions instead of a stale saved list.
        var restored = realDemoSessions ?? host.TrackerSessions;
        realDemoSessions = null;
        sessions = restored;
        // Both press maps are refreshed from the restored sessions with one shared timestamp so
        // they agree with each other.
        var now = seams.Now();
        pressMap.Update(restored, now, null);
        subagentPressMap.Update(restored, now);
        SyncQuestionView(false);
        // Emptying demoWaiting lets the next scene's first publish count as a change and notify
        // the host.
        demoWaiting.Clear();
        loopPoke = true;
        log("demo mode: off");
    }

    private void DemoPublished(DemoScenePlayer.State state)
    {
        // A publish that arrives after StopDemo cleared demoSceneID is ignored, so it cannot
        // overwrite the restored live sessions.
        if (demoSceneID is null) return;
        demoState = state;
        sessions = state.Sessions;
        if (demoFocusCommand is { } focus)
        {
            // Re-resolve only when the scene publishes, so manual navigation
            // survives between publish ticks.
            demoNavigation = ResolveDemoFocus(focus, state.Sessions);
        }
        // A resolved focus command takes precedence over the mode the scene itself asks for.
        SetScriptedPadMode(demoNavigation ?? state.Mode);
        sceneQuestionView = state.Question;
        sceneApproval = state.Approval;
        // Theme and answer agents are replaced only when they differ; the agent sets compare by
        // content through SameAgents.
        if (state.Theme != demoTheme || !SameAgents(state.AnswerAgents, demoAnswerAgents))
        {
            demoTheme = state.Theme;
            demoAnswerAgents = state.AnswerAgents;
        }
        var now = seams.Now();
        pressMap.Update(state.Sessions, now, null);
        subagentPressMap.Update(state.Sessions, now);

        // Collects the uids of waiting sessions; the host hears only about changes to this set,
        // e.g. going from {A} to {A, B}, and the notice runs on the thread pool rather than inside
        // this call.
        var waiting = state.Sessions.Where(s => s.Activity.IsWaiting()).Select(s => s.Uid).ToHashSet();
        if (!waiting.SetEquals(demoWaiting))
        {
            demoWaiting = waiting;
            Task.Run(() => host.NoteDemoChanged());
        }
        loopPoke = true;
    }

    /// <summary>
    /// Two nulls count as equal, but null against an empty set does not; two non-null sets compare
    /// by members.
    /// </summary>
    private static bool SameAgents(IReadOnlySet<AgentKind>? a, IReadOnlySet<AgentKind>? b) =>
        a is null || b is null ? ReferenceEquals(a, b) : a.SetEquals(b);

    private void SetScriptedPadMode(PadMode next)
    {
        // An equal mode is a no-op; otherwise navigationRevision increments so anything tracking
        // navigation sees a new revision.
        if (mode.Equals(next)) return;
        mode = next;
        navigationRevision++;
        loopPoke = true;
        RaiseChanged();
    }

    /// <summary>
    /// Apply one externally published scene command. A changed value starts,
    /// switches, or stops demo playback; stopping works even when
    /// <paramref name="demoAllowed"/> is false, while a starting scene with
    /// the gate shut is ignored.
    /// </summary>
    public void ApplyDemoAutomationCommand(Func<string?> scene, Func<string?> focus, Func<bool> demoAllowed)
    {
        var stateChanged = false;
        lock (gate)
        {
            // Both providers are read once under the lock, and nothing happens unless at least one
            // value differs from the last recorded one.
            var value = scene();
            var focusValue = focus();
            var sceneChanged = value != lastDemoCommand;
            var focusChanged = focusValue != lastDemoFocusCommand;
            if (!sceneChanged && !focusChanged) return;
            lastDemoCommand = value;
            lastDemoFocusCommand = focusValue;
            // A focus change is only applied while a scene plays; clearing it drops demoNavigation
            // so the scene's own mode applies from the next publish.
            if (focusChanged && demoSceneID is not null)
            {
                if (focusValue is null && demoFocusCommand is not null)
                {
                    demoNavigation = null;
                }
                demoFocusCommand = focusValue;
            }
            if (!sceneChanged) return;
            // Null, empty, "off" and "none" (case-insensitive, compared without trimming) all mean
            // stop.
            var stopping = value is null || value.Length == 0 ||
                           value.Equals("off", StringComparison.OrdinalIgnoreCase) ||
                           value.Equals("none", StringComparison.OrdinalIgnoreCase);
            if (stopping)
            {
                // The focus command is cleared even when no scene was playing, and only an actual
                // stop reports a state change.
                demoFocusCommand = null;
                if (demoSceneID is not null)
                {
                    StopDemo();
                    stateChanged = true;
                }
                return;
            }
            // lastDemoCommand is already recorded at this point, so when the gate is shut the same
            // scene value sent again counts as unchanged and stays ignored until the value
            // changes.
            if (!demoAllowed())
            {
                log($"demo automation ignored without owner Developer mode: {value}");
                return;
            }
            stateChanged = SetDemoModeCore(true, value, null, true);
        }
        // The host is notified outside the lock.
        if (stateChanged) host.NoteDemoChanged();
    }

    /// <summary>
    /// Record the current automation scene and focus without acting on them,
    /// so the same values adopted later do not start playback again.
    /// </summary>
    public void PrimeDemoAutomation(Func<string?> scene, Func<string?> focus)
    {
        // Only the last-seen values are updated, so a later ApplyDemoAutomationCommand with these
        // same values returns early.
        lock (gate)
        {
            lastDemoCommand = scene();
            lastDemoFocusCommand = focus();
        }
    }

    /// <summary>
    /// Resolve a focus request against concrete sessions. Empty, "none" and
    /// "grid" stay Grid; otherwise the value selects a session index or an
    /// exact/substring title.
    /// </summary>
    public static PadMode ResolveDemoFocus(string value, IReadOnlyList<SessionSnapshot> sessions)
    {
        // Index lookup: "2" with three sessions focuses sessions[2], while "5" or "-1" fall back
        // to Grid. For text, an exact title match wins over the first case-insensitive substring
        // match, in list order.
        var trimmed = value.Trim();
        if (trimmed.Length == 0 ||
            trimmed.Equals("none", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("grid", StringComparison.OrdinalIgnoreCase))
        {
            return new PadMode.Grid();
        }
        if (int.TryParse(trimmed, out var index))
        {
            if (index < 0 || index >= sessions.Count) return new PadMode.Grid();
            return new PadMode.FocusMode(sessions[index].Uid);
        }
        var match =
            sessions.FirstOrDefault(s => s.Title == trimmed) ??
            sessions.FirstOrDefault(s => s.Title.Contains(trimmed, StringComparison.OrdinalIgnoreCase));
        return match is null ? new PadMode.Grid() : new PadMode.FocusMode(match.Uid);
    }

    // MARK: takeover

    public void SetDriveGate(bool accountAllowsUse, bool licenseAllowsUse, bool licenseReady = true)
    {
        // Nothing happens when all three inputs are unchanged, and Changed is then not raised
        // either.
        var expire = false;
        lock (gate)
        {
            if (this.accountAllowsUse == accountAllowsUse &&
                this.licenseAllowsUse == licenseAllowsUse &&
                this.licenseReady == licenseReady) return;
            // wasAllowed uses the old values; licenseTransition is true when the licence verdict
            // was still pending before this call.
            var wasAllowed = this.accountAllowsUse && this.licenseAllowsUse && this.licenseReady;
            var licenseTransition = !this.licenseReady;
            this.accountAllowsUse = accountAllowsUse;
            this.licenseAllowsUse = licenseAllowsUse;
            this.licenseReady = licenseReady;
            // Branches are checked in order: account, then licence, then readiness, then regaining
            // use. Only the first failing gate acts.
            if (!accountAllowsUse)
            {
                // Losing account permission hands the keypad back but keeps wantsTakeover, so the
                // wish still stands when the account allows use again.
                if (link is KeypadLink.InControl or KeypadLink.Seizing || wantsTakeover)
                {
                    log("drive gate: the account no longer allows use; handing the keypad to Options+");
                    if (link == KeypadLink.InControl) releasePending = true;
                    ResetPadInputs();
                }
            }
            else if (!licenseAllowsUse)
            {
                if (link is KeypadLink.InControl or KeypadLink.Seizing || wantsTakeover)
                {
                    log("drive gate: use no longer allowed; handing the keypad to Options+");
                    // Example: the verdict arrives (ready false to true) with use disallowed while
                    // a manual wish stands, so expire is set, no restore is remembered, and
                    // TakeoverRefused fires after the lock. With an automatic wish,
                    // restoreAfterLicenceLoss is set instead.
                    expire = licenseTransition && wantsTakeover && wishManual;
                    restoreAfterLicenceLoss = !expire && (restoreAfterLicenceLoss || wantsTakeover);
                    wantsTakeover = false;
                    if (link == KeypadLink.InControl) releasePending = true;
                    ResetPadInputs();
                }
            }
            else if (!licenseReady)
            {
                // A pending verdict only releases the current link; wantsTakeover and restore
                // flags are untouched.
                if (link is KeypadLink.InControl or KeypadLink.Seizing)
                {
                    log("drive gate: licence verdict pending; handing the keypad to Options+ until it is known");
                    if (link == KeypadLink.InControl) releasePending = true;
                    ResetPadInputs();
                }
            }
            else if (!wasAllowed)
            {
                // When use returns, a remembered wish is revived, and the backoff state is cleared
                // so the next connect check is due at once.
                if (restoreAfterLicenceLoss)
                {
                    wantsTakeover = true;
                    restoreAfterLicenceLoss = false;
                }
                if (wantsTakeover)
                {
                    log("drive gate: use allowed again; taking the keypad back");
                    nextConnectCheck = DateTimeOffset.MinValue;
                    lastAutoTakeoverFailure = null;
                    transportFailedUntil = null;
                    transportRetries = 0;
                }
            }
        }
        // Events fire outside the lock; Changed is raised for every gate change, refused or not.
        if (expire) TakeoverRefused?.Invoke();
        Changed?.Invoke();
    }

    /// <param name="on">Whether the user wants the driver.</param>
    /// <param name="automatic">
    /// Set when the request was not made by the user directly.
    /// </param>
    public void SetTakeover(bool on, bool automatic = false)
    {
        var refused = false;
        var newlyRefused = false;
        lock (gate)
        {
            log($"TAKEOVER_REQUEST {(on ? "on" : "off")} (state {link})");
            // Every request, on or off, clears automatic-failure and transport backoff state and
            // forgets any wish remembered across a licence loss.
            lastAutoTakeoverFailure = null;
            restoreAfterLicenceLoss = false;
            transportFailedUntil = null;
            transportRetries = 0;
            if (on)
            {
                // Only licenseAllowsUse blocks a request here. A refused automatic request stays
                // silent, and a refusal raises no Changed event.
                if (!licenseAllowsUse)
                {
                    log("TAKEOVER_BLOCKED license=false");
                    wantsTakeover = false;
                    refused = true;
                    newlyRefused = !automatic;
                }
                else
                {
                    wantsTakeover = true;
                    // Remembered so a licence loss can tell a user's own wish
                    // from an automatic one.
                    wishManual = !automatic;
                    // A new wish clears any sleep or explicit release in progress and resets
                    // hadConnection; it makes the next connect check due immediately.
                    releasedForSleep = false;
                    explicitReleasePending = false;
                    hadConnection = false;
                    nextConnectCheck = DateTimeOffset.MinValue;
                }
            }
            else
            {
                // The user is handing the keypad back to Options+.
                ResetPadInputs();
                wantsTakeover = false;
                // An explicit release is only queued when there is something to release: a
                // connected device or a link that is held or being seized.
                if ((device?.Connected ?? false) || link is KeypadLink.InControl or KeypadLink.Seizing)
                {
                    explicitReleasePending = true;
                }
            }
        }
        if (refused)
        {
            if (newlyRefused) TakeoverRefused?.Invoke();
        }
        else
        {
            Changed?.Invoke();
        }
    }

    public void ToggleTakeover()
    {
        bool on;
        // The "is" pattern binds tighter than "||", so this reads as wants takeover or linked;
        // toggling on a wish that has not connected yet turns it off.
        lock (gate) on = !(wantsTakeover || link is KeypadLink.InControl or KeypadLink.Seizing);
        // The state is read in its own lock, and SetTakeover then takes the lock again.
        SetTakeover(on, automatic: false);
    }

    // MARK: device plumbing

    private void DeviceStateChanged(KeypadLink state)
    {
        // Changed is raised even when SetLink found the link unchanged.
        lock (gate) SetLink(state);
        Changed?.Invoke();
    }

    private void SetLink(KeypadLink state)
    {
        // Each real change resets pad inputs and clears hardwareContacts, so no contact from the
        // previous link keeps blocking phone input or HardwareHeld.
        if (state == link) return;
        log($"KEYPAD_LINK {state}");
        link = state;
        ResetPadInputs();
        hardwareContacts.Clear();
        if (state == KeypadLink.InControl)
        {
            // Clearing appliedBrightness makes the next ApplyBrightness push the level to the new
            // connection.
            appliedBrightness = null;
            writer.Resume();
            Array.Clear(committedIdentity);
            // A fresh connection goes back to Options+ when taking over is no
            // longer a valid wish.
            if (!wantsTakeover || !accountAllowsUse || !licenseReady)
            {
                // Traced through, wantsTakeover ends as it started in every case; the only effect
                // is releasePending, so the fresh link is handed back while a wish blocked by
                // account or readiness survives.
                var kept = wantsTakeover;
                wantsTakeover = false;
                if (!accountAllowsUse || !licenseReady) wantsTakeover = kept;
                releasePending = true;
            }
        }
    }

    // Maps the device session's status words onto the keypad link state.
    public void DeviceMessage(string message)
    {
        // Status words other than the four handled here are ignored.
        if (message is "CONNECTED" or "RECONNECTED")
        {
            lock (gate)
            {
                hadConnection = true;
                transportRetries = 0;
                transportFailedUntil = null;
            }
            DeviceStateChanged(KeypadLink.InControl);
        }
        else if (message == "DISCONNECTED")
        {
            // The link drops first; a standing wish then makes the reconnect check due at once.
            DeviceStateChanged(KeypadLink.NotConnected);
            lock (gate)
            {
                if (wantsTakeover) nextConnectCheck = DateTimeOffset.MinValue;
            }
        }
        else if (message == "RELEASED")
        {
            DeviceStateChanged(KeypadLink.Released);
        }
        else if (message == "KEYPAD_BUSY")
        {
            DeviceStateChanged(KeypadLink.Failed);
        }
    }

    /// <summary>
    /// The device list changed, so connection and presence checks run again
    /// right away.
    /// </summary>
    public void DeviceListChanged()
    {
        lock (gate)
        {
            transportRetries = 0;
            transportFailedUntil = null;
            nextConnectCheck = DateTimeOffset.MinValue;
            nextPresenceCheck = DateTimeOffset.MinValue;
        }
    }

    public void DisplayChanged(DisplayAway reason, bool away, string why)
    {
        lock (gate)
        {
            // displayAway holds reasons, so adding a reason already present or removing one that
            // is absent returns early. The display counts as away while any reason remains, e.g.
            // waking the screens keeps it away if another reason is still set.
            if (away ? !displayAway.Add(reason) : !displayAway.Remove(reason)) return;
            presence.DisplayAway = displayAway.Count > 0;
            DisplayAwayChanged?.Invoke(presence.DisplayAway);
            log("DISPLAY " + why);
            // Phone input survives going away only when the active phone is authorized to act
            // while away; the phone pad is locked on every away transition.
            if (away && !ActivePhoneAwayAuthorized) phoneKeyInput.Reset();
            if (away) host.PhonePad.Locked();
            ApplyDisplayPolicy(why);
        }
    }

    private void ApplyDisplayPolicy(string why)
    {
        // The key policy derives from the set of away reasons and the locked-mode setting. Tuning
        // is rebuilt only when the result changes, and the loop is poked only when keys become
        // Live.
        var next = DisplayPolicy.Keys(displayAway, settings.LockedMode);
        if (next == keysWhileAway) return;
        log($"DISPLAY {why}, keys {next} (locked mode {settings.LockedMode})");
        keysWhileAway = next;
        tuning = MakeTuning();
        if (next is KeysWhileAway.Live) loopPoke = true;
    }

    /// <summary>Which keys stay live while the display is away.</summary>
    public KeysWhileAway KeysWhileAway { get { lock (gate) return keysWhileAway; } }

    /// <summary>Presence as reported by the presence sensor.</summary>
    public bool IsPresent => presence.IsPresent;

    /// <summary>Whether any reason currently keeps the display away.</summary>
    public bool IsDisplayAway { get { lock (gate) return displayAway.Count > 0; } }
    /// <summary>Raised after the display-away fact changes.</summary>
    public event Action<bool>? DisplayAwayChanged;

    /// <summary>The presence sensor.</summary>
    public PresenceMonitor Presence => presence;

    /// <summary>
    /// A display power notification: screens going to sleep or waking mark
    /// the display away or back.
    /// </summary>
    public void DisplayPowerSettingChanged(Guid setting, uint data)
    {
        // Notifications that DisplayPower does not map to asleep or awake give null and are
        // ignored.
        if (DisplayPower.Asleep(setting, data) is not { } asleep) return;
        DisplayChanged(DisplayAway.ScreensAsleep, asleep, asleep ? "screens sleep" : "screens wake");
    }

    public void SystemSleep()
    {
        lock (gate)
        {
            // Phone and pad input are reset on every sleep, whether or not the keypad is handed
            // back.
            phoneKeyInput.Reset();
            host.PhonePad.Locked();
            ResetPadInputs();
            if (!settings.HandoverOnSleep || link != KeypadLink.InControl)
            {
                return;
            }
            log("system sleep: handing the keypad to Options+");
            // releasedForSleep lets SystemWake tell a sleep handover from any other release; the
            // actual release is left to whatever reads releaseForSleepPending.
            releasedForSleep = true;
            releaseForSleepPending = true;
            loopPoke = true;
        }
    }

    public void SystemWake()
    {
        lock (gate)
        {
            // Wake only reclaims what sleep released; it leaves wantsTakeover as it is and just
            // makes the connect check due.
            if (!releasedForSleep) return;
            releasedForSleep = false;
            log("system wake: taking the keypad back");
            nextConnectCheck = DateTimeOffset.MinValue;
        }
    }

    /// <summary>
    /// Push the configured brightness to the device once per changed value.
    /// </summary>
    private void ApplyBrightness()
    {
        // The level is clamped to 0.3–1.0, e.g. 0.1 becomes 0.3 and 1.4 becomes 1.0. It is
        // recorded before the device check, so it is also marked applied when no session exists;
        // SetLink clears it on each new in-control link.
        var level = Math.Clamp(settings.Brightness, 0.3, 1.0);
        if (appliedBrightness == level) return;
        appliedBrightness = level;
        if (device is not { } session) return;
        // The write runs on the thread pool; failures other than cancellation are logged and not
        // rethrown.
        Task.Run(async () =>
        {
            try
            {
                await session.SetBrightness(level, CancellationToken.None);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log($"HID_ERROR {ex.GetType().Name}: {ex.Message}");
            }
        });
    }

    public void HandleHardwareInput(KeypadInputEvent ev)
    {
        lock (gate)
        {
            // Any hardware event cancels phone input first, so a physical press takes over from
            // the phone.
            phoneKeyInput.Reset();
            host.PhonePad.CancelInput();
            switch (ev)
            {
                // Keys and page buttons are stored with different prefixes, "k" and "p", so key 1
                // and a page button never share an entry.
                case KeypadInputEvent.KeyDown d: hardwareContacts.Add("k" + d.Key); break;
                case KeypadInputEvent.KeyUp u: hardwareContacts.Remove("k" + u.Key); break;
                case KeypadInputEvent.PageDown d: hardwareContacts.Add("p" + d.Button); break;
                case KeypadInputEvent.PageUp u: hardwareContacts.Remove("p" + u.Button); break;
            }
            keyInput.Handle(ev);
        }
    }

    /// <summary>True while physical hardware contacts are held.</summary>
    public bool HardwareHeld { get { lock (gate) return hardwareContacts.Count > 0; } }

    /// <summary>
    /// Input from the companion phone, fed through the phone's own key input.
    /// A negative <paramref name="control"/> drops the phone's held input and
    /// its ticket.
    /// </summary>
    public void HandlePhoneInput(
        int control,
        bool down,
        PadInputTicket? ticket,
        bool allowWhileDisplayAway = false)
    {
        lock (gate)
        {
            // A negative control is a cancel: it drops held phone input and forgets the ticket
            // along with its away permission.
            if (control < 0)
            {
                phoneKeyInput.Reset();
                activePhoneTicket = null;
                activePhoneAllowWhileDisplayAway = false;
                return;
            }
            // A contact without a ticket keeps using the last one stored, together with its away
            // flag.
            if (ticket is not null)
            {
                activePhoneTicket = ticket;
                activePhoneAllowWhileDisplayAway = allowWhileDisplayAway;
            }
            if (!PhoneInputAllowed)
            {
                // The logged drop reason follows a fixed precedence: hardware held, display away,
                // key actions off, then host unavailable.
                if (down) log($"PHONE_CONTACT index={control} down=1 dropped={(hardwareContacts.Count > 0 ? "hardware" : displayAway.Count > 0 ? "away" : !settings.KeyActionsEnabled ? "actions" : "host")}");
                phoneKeyInput.Reset();
                host.PhonePad.CancelInput();
                return;
            }

            if (!PhonePresentationMatches)
            {
                if (down) log($"PHONE_CONTACT index={control} down=1 dropped=presentation");
                phoneKeyInput.Reset();
                host.PhonePad.CancelInput();
                return;
            }

            // Controls 0–8 map to keys, 9 to the left page button and 10 to the right, e.g.
            // control 10 with down true becomes PageDown(Right); anything above 10 is dropped
            // without a log.
            if (control > 10) return; // beyond the companion's payload

            KeypadInputEvent hidEvent = control >= 9
                ? down
                    ? new KeypadInputEvent.PageDown(control == 9 ? PageButton.Left : PageButton.Right)
                    : new KeypadInputEvent.PageUp(control == 9 ? PageButton.Left : PageButton.Right)
                : down ? new KeypadInputEvent.KeyDown(control) : new KeypadInputEvent.KeyUp(control);
            log($"PHONE_CONTACT index={control} down={(down ? 1 : 0)} -> {hidEvent}");
            phoneKeyInput.Handle(hidEvent);
        }
    }

    /// <summary>
    /// The phone pad's own authorization counts first; the ticket's away flag is only used when no
    /// active input connection id is known.
    /// </summary>
    private bool ActivePhoneAwayAuthorized =>
        host.PhonePad.IsActivePhoneAwayAuthorized
            || (host.PhonePad.ActiveInputConnectionId is null
                && activePhoneAllowWhileDisplayAway);

    /// <summary>
    /// Phone input counts only while the display is here (or the phone may act
    /// while it is away), no hardware contact is held, the phone host is
    /// available, and key actions are on.
    /// </summary>
    private bool PhoneInputAllowed =>
        (displayAway.Count == 0 || ActivePhoneAwayAuthorized)
            && hardwareContacts.Count == 0
            && phoneHostAvailable
            && settings.KeyActionsEnabled;

    public void SetPhoneHostAvailable(bool available)
    {
        lock (gate)
        {
            // Becoming unavailable drops held phone input and the stored ticket; becoming
            // available restores nothing.
            if (phoneHostAvailable == available) return;
            phoneHostAvailable = available;
            if (!available)
            {
                phoneKeyInput.Reset();
                activePhoneTicket = null;
                activePhoneAllowWhileDisplayAway = false;
            }
        }
    }

    /// <summary>
    /// The map for the layout the keypad shows right now, from the same
    /// planner the render path uses.
    /// </summary>
    internal string CurrentPhoneContentMap()
    {
        // The same planner as the render path is run each call; while a topic presentation is
        // shown, its navigation page is used instead of the normal page.
        var presentation = topicPresentation;
        var rendered = PadLayoutPlanner.Plan(
            sessions,
            presentation is not null ? topicNavigation.Page : page,
            mode,
            "HID",
            null,
            QuestionPressState,
            AnswerAgents(),
            presentation,
            AppServerAuthority);
        return PhoneMap.Of(rendered.Layout, presentation);
    }

    /// <summary>
    /// Phone contacts are only understood against the presentation they were
    /// made for: the ticket and its presentation must be valid and its map
    /// must match the current one.
    /// </summary>
    private bool PhonePresentationMatches
    {
        get
        {
            // Both the ticket and its presentation must be present and valid before the maps are
            // compared.
            if (activePhoneTicket is not { IsValid: true } ticket ||
                ticket.Presentation is not { IsValid: true } presentation)
                return false;
            return presentation.Map == CurrentPhoneContentMap();
        }
    }

    /// <summary>
    /// When a question may be answered from the phone: not before its
    /// presentation reached the phone plus the arming delay.
    /// </summary>
    private DateTimeOffset? PhoneQuestionArmedAt
    {
        get
        {
            // Demo playback keeps its local arming rule.
            if (demoSceneID is not null) return QuestionArmedAt;
            if (!PhonePresentationMatches ||
                activePhoneTicket?.Presentation is not { } presentation ||
                QuestionNavigationArmedAt is not { } stableAt)
                return null;
            var presentedAt = presentation.ReceivedAt.Add(QuestionPicker.ArmDelay);
            return stableAt > presentedAt ? stableAt : presentedAt;
        }
    }

    /// <summary>
    /// Demo playback uses the local readiness check; otherwise readiness is judged against the
    /// phone arming time and the ticket's away flag.
    /// </summary>
    private bool PhoneQuestionSendReady =>
        demoSceneID is not null
            ? QuestionSendReady
            : QuestionSendReadyAt(PhoneQuestionArmedAt, activePhoneAllowWhileDisplayAway);

    // Topic-picker popover presses forward here, under the same lock the
    // hardware keys use.
    public bool BeginPopoverPress(int key) { lock (gate) return keyInput.BeginPopoverPress(key); }
    public void EndPopoverPress(int key) { lock (gate) keyInput.EndPopoverPress(key); }
    public void CancelPopoverPress(int key) { lock (gate) keyInput.CancelPopoverPress(key); }
    public void TapPopover(int key) { lock (gate) keyInput.Tap(key); }
    public void LongPressPopover(int key) { lock (gate) keyInput.LongPress(key); }
    public void PopoverPage(int delta) { lock (gate) keyInput.PageTap(delta); }
    /// <summary>
    /// Closing goes through an ordinary tap of key 8 rather than a dedicated call.
    /// </summary>
    public void CloseTopicPicker() { lock (gate) keyInput.Tap(8); }

    private PaneKeyResult PaneAllowLocked(Func<bool>? developerModeProvider, PanePresentedApproval? presentedApproval)
    {
        // Developer mode is only enforced when a provider is passed; a null provider counts as
        // allowed.
        if (!(developerModeProvider?.Invoke() ?? true)) return PaneKeyResult.DeveloperModeRequired;
        if (demoSceneID is not null)
        {
            CommitDemoAllow();
            return PaneKeyResult.Dispatched;
        }
        var focused = FocusedSession;
        var pending = focused?.PendingApproval;
        // Staleness: if either a live or a shown approval exists, both must exist and match. With
        // neither, the call falls through and returns NotDispatched.
        if ((pending is not null || presentedApproval is not null) &&
            (presentedApproval is null || focused is null || pending is null || !presentedApproval.Matches(focused, pending)))
        {
            log("pane decision: allow dropped (shown approval does not match live request)");
            return PaneKeyResult.StaleApproval;
        }
        // Even a matching approval is only decided when key actions are on, an allow is pending,
        // and the focused session has an approval route.
        if (!settings.KeyActionsEnabled || !AllowPending || focused is null || !focused.HasApprovalRoute ||
            focused.PendingApproval is not { } approval)
            return PaneKeyResult.NotDispatched;
        Decide(approval, focused.Uid, true);
        return PaneKeyResult.Dispatched;
    }

    private PaneKeyResult PaneDenyLocked(PanePresentedApproval? presentedApproval)
    {
        // Unlike allow, deny does not check developer mode.
        if (demoSceneID is not null)
        {
            CommitDemoDeny();
            return PaneKeyResult.Dispatched;
        }
        var focused = FocusedSession;
        var pending = focused?.PendingApproval;
        if ((pending is not null || presentedApproval is not null) &&
            (presentedApproval is null || focused is null || pending is null || !presentedApproval.Matches(focused, pending)))
        {
            log("pane decision: deny dropped (shown approval does not match live request)");
            return PaneKeyResult.StaleApproval;
        }
        if (!settings.KeyActionsEnabled || !DenyPending || focused is null || !focused.HasApprovalRoute ||
            focused.PendingApproval is not { } approval)
            return PaneKeyResult.NotDispatched;
        Decide(approval, focused.Uid, false);
        return PaneKeyResult.Dispatched;
    }

    private PaneKeyResult PaneSendLocked(string? presentedQuestionRequestId)
    {
        if (demoSceneID is not null)
        {
            CommitDemoSend();
            return PaneKeyResult.Dispatched;
        }
        var focused = FocusedSession;
        var liveRequestId = focused?.PendingQuestion?.RequestID;
        QuestionPicker? picker = null;
        var hasPicker = focused is not null && questionPickers.TryGetValue(focused.Uid, out picker);
        // When either side has a question id, the shown id, the live id and the picker's request
        // id must all be present and equal (ordinal), or the send is dropped as stale.
        if ((!string.IsNullOrEmpty(liveRequestId) || !string.IsNullOrEmpty(presentedQuestionRequestId)) &&
            (string.IsNullOrEmpty(presentedQuestionRequestId) || focused is null || string.IsNullOrEmpty(liveRequestId) ||
             !string.Equals(presentedQuestionRequestId, liveRequestId, StringComparison.Ordinal) ||
             !hasPicker || picker is null ||
             !string.Equals(picker.Info.RequestID, presentedQuestionRequestId, StringComparison.Ordinal)))
        {
            log("pane decision: send dropped (shown question does not match live request)");
            return PaneKeyResult.StaleApproval;
        }
        var now = seams.Now();
        // A matching question still needs fresh picker info, a send-ready picker and a digest
        // before its answers are submitted.
        if (!settings.KeyActionsEnabled || !QuestionSendReady || focused?.PendingQuestion is not { } question ||
            !hasPicker || picker is null || !picker.Info.IsFresh(now) || !picker.SendReady ||
            picker.Info.RequestID is not { } requestId || picker.Info.Digest is null ||
            !string.Equals(question.RequestID, requestId, StringComparison.Ordinal) ||
            !string.Equals(presentedQuestionRequestId, requestId, StringComparison.Ordinal))
            return PaneKeyResult.NotDispatched;
        SubmitQuestionAnswers(focused, picker, requestId);
        return PaneKeyResult.Dispatched;
    }

    /// <summary>
    /// A key from the on-screen pane. In focus mode a long press of key 8
    /// allows (or sends a question's answers) and a tap of key 6 denies, each
    /// only when the shown request still matches the live one; every other
    /// key goes through the normal key input.
    /// </summary>
    public PaneKeyResult PaneKeyInput(
        int key,
        bool longPress,
        Func<bool>? developerModeProvider = null,
        PanePresentedApproval? presentedApproval = null,
        PanePresentedApproval? presentedDenyApproval = null,
        string? presentedQuestionRequestId = null)
    {
        lock (gate)
        {
            // The special paths apply only in focus mode. In the question view a tap of 6 falls
            // through to normal key input, and outside focus mode every key does.
            if (IsFocused)
            {
                if (!QuestionViewActive && longPress && key == 8)
                    return PaneAllowLocked(developerModeProvider, presentedApproval);
                if (!QuestionViewActive && !longPress && key == 6)
                    return PaneDenyLocked(presentedDenyApproval);
                if (QuestionViewActive && longPress && key == 8)
                    return PaneSendLocked(presentedQuestionRequestId);
            }
            if (longPress) keyInput.LongPress(key);
            else keyInput.Tap(key);
            return PaneKeyResult.Dispatched;
        }
    }
}
