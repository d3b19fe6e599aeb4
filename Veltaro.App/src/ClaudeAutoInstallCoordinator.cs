using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Veltaro.App;

/// <summary>
/// The conditions that make the first Claude Code auto install the one Veltaro performs proactively
/// after launch: onboarding not yet finished, the auto install enabled, Claude Code detected but without
/// Veltaro's integration, not already attempted, and the host ready.
/// </summary>
public readonly record struct ClaudeAutoInstallConditions(
    bool Enterprise,
    bool OnboardingDone,
    bool Attempted,
    bool Enabled,
    bool Detected,
    bool Installed,
    bool HostReady)
{
    /// <summary>
    /// Every flag must line up; Enterprise or a finished onboarding alone blocks the proactive
    /// install, whatever the others say.
    /// </summary>
    public bool ShouldAttempt
        => !Enterprise && !OnboardingDone && !Attempted && Enabled && Detected && !Installed && HostReady;
}

/// <summary>
/// Drives <see cref="ClaudeAutoInstallConditions"/> exactly once per app instance: each call to
/// <see cref="HostReady"/> checks the conditions until the install has been attempted.
/// </summary>
public sealed class ClaudeAutoInstallCoordinator
{
    /// <summary>
    /// Set before the install runs, so a throwing install still counts as handled and later
    /// HostReady calls return at once.
    /// </summary>
    private bool handled;

    public ClaudeAutoInstallCoordinator(
        Action install,
        Action markAttempted,
        Func<bool> restartRequired,
        Action<ClaudeAutoInstallOutcome> completed)
    {
        install_ = install;
        markAttempted_ = markAttempted;
        restartRequired_ = restartRequired;
        completed_ = completed;
    }

    private readonly Action install_;
    private readonly Action markAttempted_;
    private readonly Func<bool> restartRequired_;
    private readonly Action<ClaudeAutoInstallOutcome> completed_;

    /// <summary>The host is ready: run the first-launch auto install if the conditions say so.</summary>
    public void HostReady(ClaudeAutoInstallConditions conditions)
    {
        if (handled || !conditions.ShouldAttempt)
        {
            return;
        }

        // Marked handled and attempted before installing: if install throws or the app dies
        // mid-install, the attempt is never repeated.
        handled = true;
        markAttempted_();
        try
        {
            install_();
            // The restart check runs only after a successful install; its result chooses between
            // the two success outcomes.
            completed_(restartRequired_() ? ClaudeAutoInstallOutcome.InstalledRestartRequired : ClaudeAutoInstallOutcome.Installed);
        }
        catch (Exception)
        {
            // Any exception from install, the restart check or the first completed call ends here
            // as a single Error outcome.
            completed_(ClaudeAutoInstallOutcome.Error);
        }
    }

    /// <summary>
    /// The message shown after the auto install: it names the restart caveat when the install could
    /// not reach running Claude Code sessions.
    /// </summary>
    public static string Detail(ClaudeAutoInstallOutcome outcome)
        => outcome switch
        {
            ClaudeAutoInstallOutcome.Installed
                => "Veltaro added its hooks to Claude Code for you. New sessions show up on the pad.",
            ClaudeAutoInstallOutcome.InstalledRestartRequired
                => "Veltaro added its hooks to Claude Code for you. Restart open Claude Code sessions so they show up on the pad.",
            _ => "Veltaro couldn't add its hooks to Claude Code. Click Install to add them.",
        };
}

/// <summary>
/// The message after removing Veltaro's hooks from Claude Code: a failed or throwing edit reads as
/// couldn't remove.
/// </summary>
public static class OnboardingHookRemoval
{
    public static string Remove(Func<bool> editHooks)
    {
        try
        {
            // False and an exception both give the same retry message, so callers cannot tell the
            // two apart.
            return editHooks()
                ? "Hooks removed from Claude Code. Click Install to add them again."
                : "Veltaro couldn't remove its hooks from Claude Code. Try again.";
        }
        catch (Exception)
        {
            return "Veltaro couldn't remove its hooks from Claude Code. Try again.";
        }
    }
}

/// <summary>The single message-shaped action the currently visible onboarding step has.</summary>
public enum OnboardingAction
{
    Continue, TakeOver, NotNow, OpenPanel, PairPhone,
}

// The welcome's step machine (three steps), independent of the window shell so it is testable: the
// shell calls these transitions from its handlers. Steps are 1-based, and the last step's actions
// close the welcome; closing without an answer finishes without taking over.
public sealed class OnboardingFlow
{
    public const int StepCount = 3;

    public int Step { get; private set; } = 1;

    readonly Action<bool> finishOnboarding;

    public OnboardingFlow(Action<bool> finishOnboarding) => this.finishOnboarding = finishOnboarding;

    public bool Finished { get; private set; }

    /// <summary>
    /// Clamped at StepCount: Next on step 3 stays on 3 instead of moving past the last step.
    /// </summary>
    public void Next() => Step = Math.Min(StepCount, Step + 1);

    // Idempotent: a last-step action and the window's own close may both fire.
    public void Finish(bool takeOver)
    {
        // Guards the callback so finishOnboarding runs at most once, with whichever takeOver value
        // arrived first.
        if (Finished)
        {
            return;
        }

        Finished = true;
        finishOnboarding(takeOver);
    }

    // The welcome closed without an answer: finishes without taking over, unless already finished.
    public void Closed()
    {
        // A close after a last-step action keeps that action's takeOver value rather than
        // overwriting it with false.
        if (!Finished)
        {
            Finish(takeOver: false);
        }
    }

    // Every step's primary action is always enabled.
    public static bool PrimaryEnabled(int step, bool keypadConnected) => true;

    // Step 2 is taller than the other two steps; the width stays the same.
    public const int MinHeight = 320;

    /// <summary>
    /// Only step 2 differs: for example Size(2) is (681, 600), Size(1) and Size(3) are (681, 440).
    /// </summary>
    public static (int Width, int Height) Size(int step)
        => (681, step == 2 ? 600 : 440);

    // The content height, at least the step's own height, bounded by the monitor's work area (but
    // never below MinHeight) so the centered window stays on screen.
    public static double FitHeight(int step, double contentHeight, double workAreaHeight)
    {
        // Content height is rounded up so a fractional 612.3 becomes 613 and is not clipped.
        var desired = Math.Max(Size(step).Height, Math.Ceiling(contentHeight));
        // A zero or negative work area means unknown and leaves the height uncapped; e.g. step 2,
        // content 900, work area 700.6 gives min(900, max(700, 320)) = 700.
        return workAreaHeight > 0 ? Math.Min(desired, Math.Max(Math.Floor(workAreaHeight), MinHeight)) : desired;
    }
}

/// <summary>
/// Problem, when non-empty, replaces Detail in SetupDetail; ShowsRemove also matches it against the
/// auto-install success text.
/// </summary>
public sealed record OnboardingAgentRow(
    string Id,
    string Name,
    bool Found,
    string Detail,
    bool Installed,
    bool Busy,
    bool Enabled,
    string? Problem = null)
{
    /// <summary>Agents covered entirely by a local-file reader, with no hook file to install or remove.</summary>
    public bool OptionalHooks => Id is "codex" or "antigravity" or "kimi-code";

    /// <summary>An enabled agent that still needs its integration installed.</summary>
    public bool RequiresInstall => Enabled && !OptionalHooks && !Installed;

    /// <summary>
    /// Optional-hook agents read Ready whatever Installed says.
    /// </summary>
    public string SetupLabel => OptionalHooks ? "Ready" : Installed ? "Installed" : "Install";

    public string SetupDetail => OptionalHooks
        ? "Nothing to install"
        : Problem is { Length: > 0 }
            ? Problem
            : Installed ? "live text after a session restart" : Detail;

    /// <summary>
    /// Install is offered only when the executable was found and no operation is running on the
    /// row.
    /// </summary>
    public bool CanInstall => RequiresInstall && Found && !Busy;

    /// <summary>Offer removal only for Claude Code after Veltaro's own auto install succeeded (its
    /// success messages).</summary>
    public bool ShowsRemove => Id == "claude" && Installed
        && Problem is "Veltaro added its hooks to Claude Code for you. New sessions show up on the pad."
            or "Veltaro added its hooks to Claude Code for you. Restart open Claude Code sessions so they show up on the pad.";

    /// <summary>
    /// The Claude Code success strings are repeated verbatim from Detail; changing one copy without
    /// the other hides Remove.
    /// </summary>
    public bool CanRemove => ShowsRemove && !Busy;

    /// <summary>Detail line from the agent's registered executable: version then full path, or the
    /// honest absence copy.</summary>
    public static string DetailLine(string id, string displayName, string path, string version)
        => string.IsNullOrEmpty(path)
            ? id == "claude"
                ? "not found  ·  install it, then reopen this window"
                : $"{displayName} app not found  ·  sessions still show once it runs"
            : string.IsNullOrEmpty(version) ? path : $"{version}  ·  {path}";
}

public static class OnboardingRules
{
    public static bool CanToggle(IReadOnlyList<OnboardingAgentRow> rows, string id)
    {
        var row = rows.FirstOrDefault(r => r.Id == id);
        // At least one agent must stay enabled: an enabled row may be turned off only while
        // another is enabled; disabled rows can always be turned on; unknown ids cannot toggle.
        return row is not null && (!row.Enabled || rows.Count(r => r.Enabled) > 1);
    }

    /// <summary>The keypad's device identifier when known, else a no-keypad line pointing to the
    /// screen panel.</summary>
    public static string DeviceLine(int? vendorId, int? productId) => vendorId is { } vendor && productId is { } product
        ? $"{vendor:X4}:{product:X4}  ·  USB  ·  Not driven by Veltaro"
        : "No keypad  ·  you can use the screen panel";

    // Keypad actions apply only while it is connected; the screen panel needs no hardware gate.
    public static bool Step3TakeOver(bool keypadConnected) => keypadConnected;

    public static OnboardingAction PrimaryAction(int step, bool keypadConnected)
        => step == OnboardingFlow.StepCount
            ? (Step3TakeOver(keypadConnected) ? OnboardingAction.TakeOver : OnboardingAction.OpenPanel)
            : OnboardingAction.Continue;

    /// <summary>
    /// On step 3 without a keypad the primary opens the panel and the secondary offers phone
    /// pairing; every other case offers Not Now.
    /// </summary>
    public static OnboardingAction SecondaryAction(int step, bool keypadConnected)
        => step != OnboardingFlow.StepCount || Step3TakeOver(keypadConnected)
            ? OnboardingAction.NotNow
            : OnboardingAction.PairPhone;

    /// <summary>
    /// Step 2 never has checks, and steps 1 and 3 show them only with a keypad connected.
    /// </summary>
    public static IReadOnlyList<string> StepChecks(int step, bool keypadConnected) => step switch
    {
        1 => keypadConnected ? OnboardingCopy.Step1Checks : [],
        3 => keypadConnected ? OnboardingCopy.Step3Checks : [],
        _ => [],
    };

    // Closing the window without an answer finishes only on the last step while a keypad is connected.
    public static bool EscapeFinishes(int step, bool keypadConnected) => step == OnboardingFlow.StepCount && Step3TakeOver(keypadConnected);

    /// <summary>The label over each step: its number out of three.</summary>
    public static string Kicker(int step) => $"STEP {step} OF {OnboardingFlow.StepCount}";
}

/// <summary>Copy as pure data so it is unit-testable.</summary>
// Every welcome UI string should be taken from this file; the shell must not invent product copy for
// a single state.
public static class OnboardingCopy
{
    public const string WindowTitle = "Welcome to Veltaro";
    public const string Continue = "Continue";
    public const string TakeOver = "Take Over Keypad";
    public const string NotNow = "Not Now";
    public const string OpenPanel = "Open Panel";
    public const string PairPhone = "Pair a Phone";

    public const string Step3PanelTitle = "Open the panel";
    public const string Step3PanelBody =
        "Click the Veltaro icon in the system tray to see every session and which one needs you. If you do not see the icon, click the arrow at the end of the taskbar. To use your phone as a pad, pair it in Settings.";

    public static string Step1Title(bool keypadFound) => keypadFound ? "Keypad found" : "Use Veltaro on your screen";

    public static string Step1Body(bool keypadFound) => keypadFound
        ? "Your MX Creative Keypad is connected. Veltaro gives each agent session its own key: a light that shows what the session is doing, with its name and live text underneath."
        : "Veltaro shows your sessions in a panel in the system tray. You do not need a keypad. To add one, plug in the MX Creative Keypad with its USB-C cable at any time.";

    public static readonly string[] Step1Checks =
        ["Eight keys for sessions, one hub key for the summary", "Page buttons scroll when you run more than eight"];

    public const string Step2Title = "Connect your agents";
    public const string Step2Body =
        "Veltaro shows your agents' sessions side by side, each in its own colour. Choose the agents you use. Some get a small integration for live text and permission prompts; others are read directly. Your projects and prompts stay untouched.";
    public const string Step2Footer = "Settings › Agents › Remove undoes each install.";

    /// <summary>
    /// Keep these ids in step with OptionalHooks on OnboardingAgentRow; both lists name the
    /// zero-install agents.
    /// </summary>
    public static string HookKind(string id) => id switch
    {
        "codex" or "antigravity" or "kimi-code" => "Zero-install",
        "claude" => "veltaro@veltaro plugin",
        _ => "hooks.json",
    };
    public static string HookLine(string id, int hooks, string endpointLine) => id switch
    {
        "antigravity" => "Local conversation index + optional activity hooks",
        "kimi-code" => "Local session files + live text",
        "codex" => "Thread files + Codex’s own signals",
        _ => $"{hooks} hooks  →  {endpointLine}",
    };
    public const string Installing = "Installing…";

    public const string Step3Title = "Take over the keypad";
    public const string Step3Body =
        "While Veltaro is in control, the keypad shows your sessions; if you use Logi Options+, your Options+ profile for it pauses.";
    public static readonly string[] Step3Checks =
        [$"Choose Release keypad in the tray, and Veltaro lets go of the keypad at once; with Logi Options+ installed, Options+ takes it back", $"Quit Veltaro, and the same happens", $"Switch any time with {HotkeyModel.Format(HotkeyModel.Toggle)}"];
    public static readonly string[] Step3Owners = ["Veltaro", "Released"];
}

/// <summary>
/// The welcome window's external dependencies: keypad state, agents, settings and the shell's
/// actions as injected delegates.
/// </summary>
sealed class OnboardingDeps
{
    public required Func<bool> KeypadConnected { get; init; }
    public required Func<IReadOnlyList<OnboardingAgentRow>> Agents { get; init; }
    public required Action<string, bool> SetEnabled { get; init; }
    public required Func<string, string> Install { get; init; }
    public required Func<string, string> Remove { get; init; }
    public required Action<bool> Finish { get; init; }
    public required Action OpenPanel { get; init; }
    public required Action OpenPhonePairing { get; init; }
    public required Action<Action> SubscribeChanges { get; init; }
}
