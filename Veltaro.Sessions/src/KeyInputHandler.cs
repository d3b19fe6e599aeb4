/*
 * Turns keypad events into controller actions. It tracks at most one held key and the two page
 * buttons. On KeyDown it records a snapshot of the controller's view state and may start a hold
 * timer through the injected schedule. On KeyUp it compares that snapshot with the live state and
 * either dispatches a tap or suppresses it. Timer callbacks capture keyGeneration or
 * pageGeneration and do nothing if the counter has moved, which Reset, KeyDown and KeyUp each
 * cause; dispatches are wrapped in InputOrigin when it is set. Tap, LongPress, PageTap and the
 * popover methods build synthetic events that take the same Process path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.Sessions
{
/// <summary>
/// Owns keypad key/page press state and dispatches gestures to the input
/// target. Reset() and the gesture pump (keyGeneration, pagesDown,
/// gesturePages, chordTimer, holdTimer, pageGeneration accounting) must stay
/// consistent with each other.
/// </summary>
public sealed class KeyInputHandler
{
  /// <summary>
  /// Hold threshold in seconds. Timer callbacks and release-time checks compare wall-clock elapsed
  /// TotalSeconds against it, because a timer can fire slightly early.
  /// </summary>
  public const double HoldDelay = 0.6;
  /// <summary>
  /// Both page buttons must stay down this many seconds before ChordElapsed calls ReleaseKeypad.
  /// </summary>
  public const double ChordDelay = 1.5;
  /// <summary>
  /// Index 4, which KeyRect places in the middle slot of the 3x3 grid. Pressing it taps the session
  /// captured in downTarget.
  /// </summary>
  public const int HeaderKey = 4;

  private readonly IKeyInputTarget controller;
  private readonly Func<DateTimeOffset> now;
  private readonly Func<TimeSpan, Action, IDisposable> schedule;
  /// <summary>
  /// pagesDown holds the buttons currently pressed. gesturePages collects every button pressed
  /// since both were last released, which tells a one-button tap from a chord.
  /// </summary>
  private readonly HashSet<PageButton> pagesDown = new();
  private readonly HashSet<PageButton> gesturePages = new();
  /// <summary>
  /// Timer closures capture these counters and compare them when they fire. Any increment makes a
  /// queued callback a no-op.
  /// </summary>
  private ulong keyGeneration;
  private ulong pageGeneration;
  /// <summary>
  /// Wall-clock starts of the Allow and Send holds, rechecked against HoldDelay before committing.
  /// </summary>
  private DateTimeOffset? allowStartedAt;
  private DateTimeOffset? sendStartedAt;
  /// <summary>
  /// The single key currently held, or null. A second KeyDown is ignored while this is set.
  /// </summary>
  private int? downKey;
  private int? popoverKey;
  private SessionSnapshot downTarget;
  private string downSubagentUID;
  /// <summary>
  /// InputNavigationRevision at KeyDown. A different value at release or at hold time means the
  /// view navigated during the press.
  /// </summary>
  private ulong downRevision;
  private bool beganPicker;
  private string downTopicID;
  private HubNavigationTarget downHubTarget;
  private PadMode downMode;
  private bool beganSubagents;
  private bool beganSubagentFocus;
  private DateTimeOffset? gridHubStartedAt;
  private bool holdFired;
  /// <summary>
  /// One timer shared by every key-hold kind. Disposing it cancels a callback that has not started
  /// yet.
  /// </summary>
  private IDisposable holdTimer;
  private bool beganDenyPress;
  private bool allowHolding;
  private bool sendHolding;
  private QuestionViewState questionPress;
  private bool beganQuestionPress;
  private DateTimeOffset? questionPressArm;
  /// <summary>
  /// True for option keys, and for the hub key when send is ready. It selects QuestionArmedAt
  /// rather than QuestionNavigationArmedAt as the arm time.
  /// </summary>
  private bool questionPressNeedsProof;
  private IDisposable chordTimer;
  private bool chordFired;
  private ulong pageRevision;
  private PadMode pageMode;
  private bool pageBeganSubagents;
  private bool pageBeganHelperFocus;

  // Returns false while keypad input must be ignored.
  public Func<bool> InputValidity { get; set; }
  /// <summary>
  /// When set, every dispatch and timer callback runs through this wrapper; otherwise the body runs
  /// directly.
  /// </summary>
  public Action<Action> InputOrigin { get; set; }
  // Called before each physical input event is processed.
  public Action BeforePhysicalInput { get; set; }

  /// <summary>
  /// now defaults to UTC wall-clock time. The default schedule runs the callback as a thread-pool
  /// continuation after Task.Delay and returns a handle that cancels the delay.
  /// </summary>
  public KeyInputHandler(IKeyInputTarget controller,
    Func<DateTimeOffset> now = null, Func<TimeSpan, Action, IDisposable> schedule = null)
  {
    this.controller = controller;
    this.now = now ?? (() => DateTimeOffset.UtcNow);
    this.schedule = schedule ?? ((delay, callback) =>
    {
      var cts = new CancellationTokenSource();
      Task.Delay(delay, cts.Token).ContinueWith(t =>
      {
        // A cancelled delay skips the callback. A callback that has already started is not
        // stopped, so each elapsed handler rechecks its generation.
        if (!t.IsCanceled) callback();
      }, TaskScheduler.Default);
      return new TimerSubscription(cts);
    });
  }

  /// <summary>
  /// popoverKey is only set while downKey equals it, so it adds a case here only once downKey has
  /// been cleared.
  /// </summary>
  public bool HasKeyDown => downKey != null || pagesDown.Count > 0 || popoverKey != null;

  /// <summary>
  /// Cancels all pending holds, chords and press state.
  /// </summary>
  public void Reset()
  {
    // Bumping both counters invalidates any timer callback already queued. Fields such as
    // downRevision, beganPicker, downTopicID and the page* snapshot are not cleared; the next
    // KeyDown or first PageDown overwrites them.
    keyGeneration++;
    pageGeneration++;
    allowStartedAt = null;
    sendStartedAt = null;
    holdTimer?.Dispose();
    holdTimer = null;
    // Cancel is sent only for a hold that was begun, which keeps each Begin matched by one Cancel
    // or Commit.
    if (allowHolding)
    {
      allowHolding = false;
      controller.CancelAllowHold();
    }
    if (sendHolding)
    {
      sendHolding = false;
      controller.CancelSendHold();
    }
    controller.CancelDenyPress();
    beganDenyPress = false;
    questionPress = null;
    questionPressArm = null;
    beganQuestionPress = false;
    chordTimer?.Dispose();
    chordTimer = null;
    downKey = null;
    popoverKey = null;
    downTarget = null;
    downSubagentUID = null;
    downMode = null;
    beganSubagents = false;
    beganSubagentFocus = false;
    gridHubStartedAt = null;
    holdFired = false;
    pagesDown.Clear();
    gesturePages.Clear();
    chordFired = false;
  }

  public void Tap(int key)
  {
    // Ignored for out-of-range keys and while any key or page button is down. Both events go
    // through Handle, so each one triggers BeforePhysicalInput.
    if (key < 0 || key >= KeypadGeometry.KeyCount || downKey != null || pagesDown.Count > 0) return;

    Handle(new KeypadInputEvent.KeyDown(key));
    Handle(new KeypadInputEvent.KeyUp(key));
  }

  public void LongPress(int key)
  {
    if (key < 0 || key >= KeypadGeometry.KeyCount || downKey != null || pagesDown.Count > 0)
      return;

    Handle(new KeypadInputEvent.KeyDown(key));
    // Process may have dropped the KeyDown, for example when input is invalid. In that case no
    // hold is simulated.
    if (downKey != key) return;

    // Simulates an immediate hold by backdating start times by HoldDelay. With now at 10.0,
    // allowStartedAt becomes 9.4 and AllowElapsed measures 0.6, which meets the threshold.
    var generation = keyGeneration;
    if (allowHolding)
    {
      allowStartedAt = now().AddSeconds(-HoldDelay);
      WithOrigin(() => AllowElapsed(key, generation));
    }
    else if (sendHolding)
    {
      sendStartedAt = now().AddSeconds(-HoldDelay);
      WithOrigin(() => SendElapsed(key, generation));
    }
    else if (beganPicker)
    {
      // The picker hold runs inline; in the normal path it runs from the KeyDown timer.
      if (InputStillValid() && controller.InputNavigationRevision == downRevision)
      {
        holdFired = true;
        if (key == KeypadGeometry.HubKeyIndex) controller.TapTopic(null);
      }
    }
    else if (controller.IsSubagentsView)
    {
      WithOrigin(() => SubagentsHoldElapsed(key, generation));
    }
    else if (gridHubStartedAt != null)
    {
      // gridHubStartedAt is non-null only when KeyDown took the grid hub branch.
      gridHubStartedAt = now().AddSeconds(-HoldDelay);
      WithOrigin(() => GridHubHoldElapsed(key, generation));
    }
    else if (!controller.IsFocused && !controller.IsSubagentFocused
      && key < KeypadGeometry.HubKeyIndex)
    {
      WithOrigin(() => HoldElapsed(key, generation));
    }

    // A hold that fired set holdFired or cleared allowHolding/sendHolding, so this KeyUp does not
    // also dispatch a tap. It also disposes the timer started by KeyDown.
    Handle(new KeypadInputEvent.KeyUp(key));
  }

  /// <summary>
  /// Starts a single popover-mode key press. Returns false when the press
  /// was not accepted.
  /// </summary>
  public bool BeginPopoverPress(int key)
  {
    // Calls Process directly, not Handle. This skips the popover Reset and the InputOrigin
    // wrapper.
    BeforePhysicalInput?.Invoke();
    if (key < 0 || key >= KeypadGeometry.KeyCount || downKey != null || pagesDown.Count > 0)
      return false;
    Process(new KeypadInputEvent.KeyDown(key));
    // False when Process ignored or dropped the KeyDown.
    if (downKey != key) return false;
    popoverKey = key;
    return true;
  }

  public void EndPopoverPress(int key)
  {
    // popoverKey is cleared first so that the KeyUp is processed as a normal release.
    if (popoverKey != key) return;
    popoverKey = null;
    Process(new KeypadInputEvent.KeyUp(key));
  }

  public void CancelPopoverPress(int key)
  {
    if (popoverKey != key) return;
    // Cancelling goes through Reset instead of KeyUp, so no tap or hold is dispatched.
    Reset();
  }

  public void CancelPopoverPress()
  {
    if (popoverKey is { } key) CancelPopoverPress(key);
  }

  public void PageTap(int delta)
  {
    // A delta of ±1 uses the full PageDown/PageUp path with its revision checks. Larger magnitudes
    // pass the same validity checks and go straight to NavigatePage; for example, -3 becomes
    // NavigatePage(-3).
    if (delta == 0 || downKey != null || pagesDown.Count > 0) return;

    if (Math.Abs(delta) == 1)
    {
      Handle(new KeypadInputEvent.PageDown(delta < 0 ? PageButton.Left : PageButton.Right));
      Handle(new KeypadInputEvent.PageUp(delta < 0 ? PageButton.Left : PageButton.Right));
      return;
    }

    controller.NoteKeypadInput();
    if (!controller.KeyActionsEnabled || InputValidity?.Invoke() == false) return;
    NavigatePage(delta);
  }

  private void NavigatePage(int delta)
  {
    // Branch order sets priority. Subagent focus closes whatever the delta is; then question
    // paging, then focus stepping, then grid paging.
    if (controller.IsSubagentFocused)
    {
      controller.CloseSubagentFocus();
    }
    else if (controller.IsFocused && controller.QuestionViewActive && controller.QuestionPages)
    {
      controller.QuestionStep(delta);
    }
    else if (controller.IsFocused)
    {
      controller.FocusStep(delta);
    }
    else
    {
      controller.Page(delta);
    }
  }

  /// <summary>
  /// Handles gesture input from the hardware.
  /// </summary>
  public void Handle(KeypadInputEvent ev)
  {
    BeforePhysicalInput?.Invoke();
    // Any physical event while a popover press is active first discards that press.
    if (popoverKey != null) Reset();
    WithOrigin(() => Process(ev));
  }

  private void Process(KeypadInputEvent ev)
  {
    // Noted even when the event is then dropped.
    controller.NoteKeypadInput();
    if (!controller.KeyActionsEnabled || InputValidity?.Invoke() == false)
    {
      // WHY: keypad input is invalid; drop any latched key or page press.
      if (downKey != null || pagesDown.Count > 0) Reset();
      return;
    }

    switch (ev)
    {
      case KeypadInputEvent.KeyDown(var k):
        if (downKey != null) return;
        // The new generation makes every callback from an earlier press stale.
        keyGeneration++;
        var generation = keyGeneration;
        downKey = k;
        holdFired = false;
        holdTimer?.Dispose();
        holdTimer = null;
        downTarget = null;
        // This snapshot is compared at KeyUp, and in some hold handlers, to detect view changes
        // that happened mid-press.
        downMode = controller.InputMode;
        downRevision = controller.InputNavigationRevision;
        beganPicker = controller.TopicPickerOpen;
        downTopicID = beganPicker ? controller.TopicPressTarget(k) : null;
        downHubTarget = !beganPicker && !controller.IsFocused && !controller.IsSubagentsView
          && !controller.IsSubagentFocused && k == KeypadGeometry.HubKeyIndex
          ? controller.DisplayedHubTarget()
          : null;
        beganSubagents = controller.IsSubagentsView;
        beganSubagentFocus = controller.IsSubagentFocused;
        downSubagentUID = beganSubagents ? controller.SubagentPressTarget(k) : null;
        gridHubStartedAt = null;
        questionPress = null;
        questionPressArm = null;
        beganQuestionPress = false;
        // Branches are tried in order: picker, subagent focus, question view, focused, subagents
        // view, grid hub, grid session key. The first match decides which hold timer, if any,
        // starts.
        if (beganPicker)
        {
          holdTimer = schedule(TimeSpan.FromSeconds(HoldDelay), () => WithOrigin(() =>
          {
            if (keyGeneration == generation && downKey == k
              && InputStillValid() && controller.InputNavigationRevision == downRevision)
            {
              holdFired = true;
              if (k == KeypadGeometry.HubKeyIndex) controller.TapTopic(null);
            }
          }));
        }
        else if (controller.IsSubagentFocused)
        {
          // Subagent focus starts no timer; the release closes the focus.
          break;
        }
        else if (controller.IsFocused && controller.QuestionViewActive)
        {
          beganQuestionPress = true;
          if (k == HeaderKey) downTarget = controller.FocusHeaderTarget();
          questionPressNeedsProof = PadLayoutPlanner.QuestionOptionKeys.Contains(k)
            || k == KeypadGeometry.HubKeyIndex && controller.QuestionSendReady;
          questionPressArm = questionPressNeedsProof
            ? controller.QuestionArmedAt
            : controller.QuestionNavigationArmedAt;
          // A null arm time becomes MaxValue, so questionPress stays null. The same happens for an
          // arm time still in the future, and then the release does nothing.
          if (now() >= (questionPressArm ?? DateTimeOffset.MaxValue))
            questionPress = controller.QuestionPressState;
          // Only an armed hub press with send ready starts a Send hold. Other question keys wait
          // for release.
          if (questionPress == null || k != KeypadGeometry.HubKeyIndex
            || !controller.QuestionSendReady)
            return;
          sendHolding = true;
          sendStartedAt = now();
          controller.BeginSendHold();
          holdTimer = schedule(TimeSpan.FromSeconds(HoldDelay),
            () => WithOrigin(() => SendElapsed(k, generation)));
        }
        else if (controller.IsFocused)
        {
          if (k == HeaderKey) downTarget = controller.FocusHeaderTarget();
          // Key 6 begins a deny press only while a deny is pending; the release commits it.
          if (controller.DenyPending && k == 6)
          {
            beganDenyPress = true;
            controller.BeginDenyPress();
          }
          if (!controller.AllowPending || k != KeypadGeometry.HubKeyIndex) return;
          allowHolding = true;
          allowStartedAt = now();
          controller.BeginAllowHold();
          holdTimer = schedule(TimeSpan.FromSeconds(HoldDelay),
            () => WithOrigin(() => AllowElapsed(k, generation)));
        }
        else if (controller.IsSubagentsView)
        {
          holdTimer = schedule(TimeSpan.FromSeconds(HoldDelay),
            () => WithOrigin(() => SubagentsHoldElapsed(k, generation)));
        }
        else if (k == KeypadGeometry.HubKeyIndex)
        {
          // WHY: grid hub holds toggle the overlay; a short press focuses
          // the waiting target on release.
          gridHubStartedAt = now();
          holdTimer = schedule(TimeSpan.FromSeconds(HoldDelay),
            () => WithOrigin(() => GridHubHoldElapsed(k, generation)));
        }
        else if (k < KeypadGeometry.HubKeyIndex)
        {
          // WHY: grid holds on session keys open focused interaction.
          downTarget = controller.PressTarget(k);
          holdTimer = schedule(TimeSpan.FromSeconds(HoldDelay),
            () => WithOrigin(() => HoldElapsed(k, generation)));
        }
        break;

      // A release of any key other than downKey is ignored.
      case KeypadInputEvent.KeyUp(var k):
        if (downKey != k) return;
        // Must run before the generation bump and timer disposal, so a hold whose time has passed
        // but whose timer has not run still commits.
        CompleteHoldOnRelease(k);
        keyGeneration++;
        allowStartedAt = null;
        sendStartedAt = null;
        holdTimer?.Dispose();
        holdTimer = null;
        try
        {
          // An Allow or Send hold released before HoldDelay is cancelled, and no tap follows.
          if (allowHolding)
          {
            allowHolding = false;
            controller.CancelAllowHold();
            return;
          }
          if (sendHolding)
          {
            sendHolding = false;
            controller.CancelSendHold();
            return;
          }

          if (holdFired || downRevision != controller.InputNavigationRevision
            || !Equals(downMode, controller.InputMode)
            || beganSubagents != controller.IsSubagentsView
            || beganSubagentFocus != controller.IsSubagentFocused)
          {
            // The hold already fired or the view changed during the press:
            // suppress navigation.
            return;
          }
          if (beganPicker)
          {
            // If the picker closed during the press, nothing happens. A non-hub key commits only
            // when the same topic is still under that key.
            if (!controller.TopicPickerOpen) return;
            if (k == KeypadGeometry.HubKeyIndex)
            {
              controller.TapTopic(null);
            }
            else if (downTopicID != null && controller.TopicPressTarget(k) == downTopicID)
            {
              controller.TapTopic(downTopicID);
            }
            return;
          }
          // Releasing any key that began in subagent focus closes the focus.
          if (beganSubagentFocus)
          {
            controller.CloseSubagentFocus();
            return;
          }
          // A press shorter than HoldDelay focuses the hub target captured at KeyDown; a longer
          // one toggles the overlay. Starting at 5.0 and releasing at 5.4 gives 0.4, so it
          // focuses.
          if (gridHubStartedAt is { } startedAt)
          {
            if (!InputStillValid() || controller.IsFocused || controller.IsSubagentsView) return;
            if ((now() - startedAt).TotalSeconds < HoldDelay)
              controller.FocusWaitingTarget(downHubTarget);
            else
              controller.ToggleOverlay();
          }
          else if (beganQuestionPress
            && (!controller.IsFocused || !controller.QuestionViewActive
              || questionPress == null || !Equals(questionPress,
                controller.QuestionPressState)
              || !QuestionPressStillArmed))
          {
            // A question press whose state, arming or view changed since KeyDown dispatches
            // nothing.
            return;
          }
          else if (controller.IsFocused && controller.QuestionViewActive)
          {
            if (questionPress == null || !Equals(questionPress,
              controller.QuestionPressState) || !QuestionPressStillArmed) return;
            // The press is consumed before dispatching.
            var press = questionPress;
            questionPress = null;
            // An unanswerable question responds only to the hub key (other) and the header key.
            if (!press.Info.Answerable)
            {
              if (k == KeypadGeometry.HubKeyIndex) controller.QuestionOther();
              else if (k == HeaderKey) controller.TapSession(downTarget, k);
              break;
            }
            // A key's position in QuestionOptionKeys is the option number passed to PickOption.
            var option = Array.IndexOf(PadLayoutPlanner.QuestionOptionKeys, k);
            if (option >= 0) controller.PickOption(option);
            else if (k == KeypadGeometry.HubKeyIndex) controller.QuestionNext();
            else if (k == 7) controller.QuestionOther();
            else if (k == HeaderKey) controller.TapSession(downTarget, k);
            else controller.ExitFocus();
            break;
          }
          else if (controller.IsFocused)
          {
            // Commits only if the deny press began on this key and is still pending.
            if (beganDenyPress && controller.DenyPending && k == 6)
            {
              controller.CommitDenyPress();
              break;
            }
            if (k == HeaderKey)
            {
              controller.TapSession(downTarget, k);
            }
            else if (k == FocusNavigator.AgentsKey)
            {
              controller.OpenSubagentsView();
            }
            else
            {
              controller.ExitFocus();
            }
            break;
          }
          else if (controller.IsSubagentsView)
          {
            // The hub key, or the agents key on a slot with no subagent, closes the view. A grid
            // key with a captured UID taps that subagent.
            if (k == KeypadGeometry.HubKeyIndex
              || (k == FocusNavigator.AgentsKey && downSubagentUID == null))
            {
              controller.CloseSubagentsView();
            }
            else if (k < KeypadGeometry.HubKeyIndex && downSubagentUID != null)
            {
              controller.TapSubagent(downSubagentUID, k);
            }
          }
          else if (k < KeypadGeometry.HubKeyIndex)
          {
            controller.TapSession(downTarget, k);
          }
        }
        finally
        {
          // Runs on every exit, including the early returns for hold cancellation and suppression,
          // and clears the per-press state.
          controller.CancelDenyPress();
          beganDenyPress = false;
          downKey = null;
          downTarget = null;
          gridHubStartedAt = null;
          holdFired = false;
          questionPress = null;
          questionPressArm = null;
          beganQuestionPress = false;
        }
        break;

      case KeypadInputEvent.PageDown(var p):
        // A repeated PageDown for a button already held is ignored.
        if (pagesDown.Contains(p)) return;
        pageGeneration++;
        // A page press during a key press that began in subagent view or focus cancels that key's
        // hold timer.
        if (beganSubagents || beganSubagentFocus)
        {
          holdTimer?.Dispose();
          holdTimer = null;
          holdFired = true; // releasing won't navigate while held off
        }
        // Pressing a page button during an Allow or Send hold cancels the hold and suppresses the
        // key's release action.
        if (allowHolding)
        {
          holdTimer?.Dispose();
          holdTimer = null;
          allowHolding = false;
          holdFired = true;
          controller.CancelAllowHold();
        }
        if (sendHolding)
        {
          sendStartedAt = null;
          holdTimer?.Dispose();
          holdTimer = null;
          sendHolding = false;
          holdFired = true;
          questionPress = null;
          controller.CancelSendHold();
        }
        // The first button of a gesture snapshots the view; PageUp compares against it.
        if (pagesDown.Count == 0)
        {
          pageMode = controller.InputMode;
          pageRevision = controller.InputNavigationRevision;
          pageBeganSubagents = controller.IsSubagentsView;
          pageBeganHelperFocus = controller.IsSubagentFocused;
        }
        pagesDown.Add(p);
        gesturePages.Add(p);
        // A second button starts the chord timer. generationChord goes stale on any later page
        // event.
        if (pagesDown.Count == 2)
        {
          // WHY: the chord runs on time, not on release.
          var generationChord = pageGeneration;
          chordTimer?.Dispose();
          chordTimer = schedule(TimeSpan.FromSeconds(ChordDelay), () => WithOrigin(() =>
            ChordElapsed(generationChord)));
        }
        break;

      case KeypadInputEvent.PageUp(var p):
        if (!pagesDown.Contains(p)) return;
        pageGeneration++;
        pagesDown.Remove(p);
        // Releasing either button cancels a pending chord.
        chordTimer?.Dispose();
        chordTimer = null;
        if (pagesDown.Count == 0)
        {
          // The mode or view check applies only to gestures that began in subagent view or focus.
          var invalidated = (pageBeganSubagents || pageBeganHelperFocus)
            && (!Equals(pageMode, controller.InputMode)
              || pageBeganSubagents != controller.IsSubagentsView
              || pageBeganHelperFocus != controller.IsSubagentFocused);
          // Navigates only for a one-button gesture with no chord and an unchanged revision. The
          // sequence Left down, Right down, Right up, Left up leaves gesturePages at 2, so it does
          // not navigate.
          if (gesturePages.Count == 1 && !chordFired && !invalidated
            && pageRevision == controller.InputNavigationRevision)
            NavigatePage(p == PageButton.Left ? -1 : 1);
          gesturePages.Clear();
          chordFired = false;
        }
        break;
    }
  }

  /// <summary>
  /// True only if the arm time has not changed since KeyDown and has been reached.
  /// </summary>
  private bool QuestionPressStillArmed =>
    (questionPressNeedsProof ? controller.QuestionArmedAt : controller.QuestionNavigationArmedAt) is { } arm
    && arm == questionPressArm
    && now() >= arm;

  // Resets stale press state when input is no longer valid.
  private bool InputStillValid()
  {
    // On failure this resets all press state as a side effect. The revision check applies only
    // while a key is down.
    if (!controller.KeyActionsEnabled || InputValidity?.Invoke() == false
      || downKey != null && downRevision != controller.InputNavigationRevision)
    { Reset(); return false; }
    return true;
  }

  private void WithOrigin(Action body)
  {
    if (InputOrigin != null) InputOrigin(body);
    else body();
  }

  private void HoldElapsed(int k, ulong generation)
  {
    // Each elapsed handler rechecks generation and key, because the timer may fire after a release
    // or a new press.
    if (keyGeneration != generation || downKey != k || holdFired) return;
    if (!InputStillValid()) return;
    holdFired = true;
    controller.HoldSession(downTarget, k);
  }

  private void GridHubHoldElapsed(int k, ulong generation)
  {
    // Rechecks elapsed wall time, since the timer may fire early.
    if (keyGeneration != generation || downKey != k || holdFired
      || !InputStillValid() || gridHubStartedAt is not { } started
      || (now() - started).TotalSeconds < HoldDelay
      || controller.IsFocused || controller.IsSubagentsView) return;
    holdFired = true;
    controller.ToggleOverlay();
  }

  // The release can beat the hold timer by a few ms. If the wall-clock hold
  // period has elapsed, dispatch the hold path before clearing it on KeyUp.
  private void CompleteHoldOnRelease(int k)
  {
    // Passing the current keyGeneration lets the handler's generation check pass on this
    // synchronous path.
    if (allowHolding && !holdFired && allowStartedAt is { } allowStart
      && (now() - allowStart).TotalSeconds >= HoldDelay)
    {
      WithOrigin(() => AllowElapsed(k, keyGeneration));
    }
    if (sendHolding && !holdFired && sendStartedAt is { } sendStart
      && (now() - sendStart).TotalSeconds >= HoldDelay)
    {
      WithOrigin(() => SendElapsed(k, keyGeneration));
    }
  }

  private void AllowElapsed(int k, ulong generation)
  {
    // Clearing allowHolding and setting holdFired makes the following KeyUp suppress a tap.
    if (keyGeneration != generation || downKey != k || !allowHolding) return;
    if (!InputStillValid()) return;
    // Revalidate elapsed time: the timer can fire a few ms early.
    if (allowStartedAt is not { } started || (now() - started).TotalSeconds < HoldDelay) return;
    allowStartedAt = null;
    allowHolding = false;
    holdFired = true;
    controller.CommitAllow();
  }

  private void SendElapsed(int k, ulong generation)
  {
    if (keyGeneration != generation || downKey != k || !sendHolding) return;
    if (!InputStillValid()) return;
    // Holding state is cleared before the question recheck, so a failed recheck ends in exactly
    // one CancelSendHold.
    if (sendStartedAt is not { } started || (now() - started).TotalSeconds < HoldDelay) return;
    sendStartedAt = null;
    sendHolding = false;
    holdFired = true;
    // The question may have changed while Send was held; cancel instead of sending.
    if (!controller.IsFocused || !controller.QuestionViewActive || questionPress == null
      || !Equals(questionPress, controller.QuestionPressState) || !QuestionPressStillArmed
      || !controller.KeyActionsEnabled || !controller.QuestionSendReady)
    {
      controller.CancelSendHold();
      return;
    }
    controller.CommitSend();
  }

  private void SubagentsHoldElapsed(int k, ulong generation)
  {
    // Only the hub key acts. On other keys, holdFired just suppresses the tap that the release
    // would otherwise dispatch.
    if (keyGeneration != generation || downKey != k || holdFired) return;
    if (!InputStillValid() || !controller.IsSubagentsView || !Equals(controller.InputMode, downMode)) return;
    holdFired = true;
    if (k == KeypadGeometry.HubKeyIndex) controller.ExitFocus();
  }

  private void ChordElapsed(ulong generation)
  {
    // Fires only while exactly two buttons remain down. chordFired also blocks page navigation at
    // release.
    if (pageGeneration != generation || pagesDown.Count != 2 || chordFired) return;
    if (!InputStillValid()) return;
    chordFired = true;
    controller.ReleaseKeypad();
  }

  private sealed class TimerSubscription : IDisposable
  {
    private readonly CancellationTokenSource cts;
    public TimerSubscription(CancellationTokenSource cts) { this.cts = cts; }
    public void Dispose()
    {
      // Cancel on a disposed source throws and is swallowed, so a second Dispose has no effect.
      try { cts.Cancel(); cts.Dispose(); } catch { }
    }
  }
}
}
