using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Veltaro.App;

/// <summary>About-panel strings.</summary>
public static class AboutCopy
{
 public const string Tagline =
  "A live status pad for your AI coding agents on the Logitech MX Creative Keypad.";

 /// <summary>
 /// Each piece ends with a space so the joined sentences don't run together. The pieces are
 /// constants, so they fold into one string.
 /// </summary>
 public const string LegalNote =
  "Veltaro is not affiliated with Logitech, Anthropic or OpenAI. Logitech, MX and " +
  "Options+ are trademarks of Logitech. Claude and Claude Code are trademarks of " +
  "Anthropic. Codex is a trademark of OpenAI. Uses libjpeg-turbo (IJG / BSD-3-Clause " +
  "/ zlib licences) and the Google Sans Flex and Google Sans Code typefaces (SIL " +
  "Open Font License 1.1).";
}

/// <summary>Account settings pane caption strings.</summary>
public static class AccountCopy
{
 public const string ManageComputersAndLicences = "Manage computers and licences";

 /// <summary>The caption over the browser status — names the page the user lands on.</summary>
 public const string BrowserCaption =
  "Your browser opens veltaro.com. Sign in with Google or your email and password, then approve this computer.";
}

/// <summary>The AI-IDE adapter's public links.</summary>
public static class AdapterLinks
{
 public const string BuildYourOwnDocs = "https://veltaro.com/adapters";

 public const string RequestYours = "https://veltaro.com/adapters";

 public const string RequestYoursHelp = "Ask Veltaro to integrate another mainstream AI IDE.";
}

/// <summary>First-run question for background sessions; Settings lets the reader change it afterwards.</summary>
public static class BackgroundSessionsCopy
{
 public const string Title = "Show background sessions?";

 /// <summary>
 /// As in LegalNote, each piece ends with a space so words stay apart after joining.
 /// </summary>
 public const string Body =
  "Claude Code is running sessions in the background, from agent view or claude --bg. " +
  "Veltaro can show them on the keypad and phone pad like your other sessions. You can change " +
  "this later in Settings.";

 public const string Accept = "Show Them";

 public const string Decline = "Not Now";
}

/// <summary>The beta licence dialog's parts.</summary>
public enum BetaLicencePart
{
 Intro,
 KeyRow,
 Error,
 Buy,
 ActivateAgain,
 Progress,
 Summary,
 Seats,
 Actions,
 Note,
 AccountNotice,
 AccountAction,
}

/// <summary>How the automatic Claude Code hook install ended.</summary>
public enum ClaudeAutoInstallOutcome
{
 Installed,
 InstalledRestartRequired,
 Error,
}

/// <summary>The Codex install's progress note.</summary>
public enum CodexTrustNote
{
 Delivering,
 Installed,
 Review,
 ZeroInstall,
}

/// <summary>Onboarding, popover and Agents page copy.</summary>
public static class ConversionCopy
{
 // Onboarding's automatic hook install and its Remove action.
 public const string OnboardingAgentsAutomaticInstallDetail =
  "Veltaro added its hooks to Claude Code for you. New sessions show up on the pad.";

 public const string OnboardingAgentsAutomaticInstallRestartDetail =
  "Veltaro added its hooks to Claude Code for you. Restart open Claude Code sessions so they show up on the pad.";

 public const string OnboardingAgentsAutomaticInstallError =
  "Veltaro couldn't add its hooks to Claude Code. Click Install to add them.";

 public const string OnboardingAgentsRemoveAction = "Remove";

 public const string OnboardingAgentsRemoveDone =
  "Hooks removed from Claude Code. Click Install to add them again.";

 public const string OnboardingAgentsRemoveError =
  "Veltaro couldn't remove its hooks from Claude Code. Try again.";

 // The popover's tip to move the pad off the screen.
 public const string PopoverOffloadTitle = "Move this pad off your screen";

 public const string PopoverOffloadBody =
  "Connect a Logitech MX Creative Keypad, or scan the code to get Veltaro Mobile on your " +
  "iPhone or Android phone, then sign in.";

 public const string PopoverOffloadQrCaption = "Scan with your phone";

 public const string PopoverOffloadQrAccessibility =
  "QR code that opens the Veltaro Mobile download page";

 public const string PopoverOffloadDismissAccessibility = "Hide this tip";

 // Agents page connection check.
 public const string SettingsAgentsDiagnoseButton = "Check connections";
 /// <summary>
 /// The ellipsis is the single character U+2026, not three dots.
 /// </summary>
 public const string SettingsAgentsDiagnoseRunning = "Checking…";
 public const string SettingsAgentsDiagnoseResultTitle = "Connection check";
 public const string SettingsAgentsDiagnosePass = "OK";
 public const string SettingsAgentsDiagnoseWarning = "Warning";
 public const string SettingsAgentsDiagnoseFail = "Failed";
 public const string SettingsAgentsDiagnoseUnknown = "Unknown";
 public const string SettingsAgentsDiagnoseTransportCheck = "Local connection";
 public const string SettingsAgentsDiagnoseCredentialCheck = "Hook access";
 public const string SettingsAgentsDiagnoseIntegrationCheck = "Agent hooks";
 public const string SettingsAgentsDiagnoseDeliveryCheck = "Hook events";
 public const string SettingsAgentsDiagnoseLastDeliveryError = "Last failed event";
 public const string SettingsAgentsDiagnoseNoEventsYet =
  "No hook events yet. They arrive once an agent session runs.";

 // The phone app's download page.
 public const string PhoneDownloadUrl = "https://veltaro.com/phone";
}

/// <summary>How the end-session step of quitting went.</summary>
public enum EndSessionStep
{
 None,
 Agree,
 Quit,
}

/// <summary>The tone of a feature's status row.</summary>
public enum FeatureStatusTone
{
 On,
 Off,
 Attention,

 /// <summary>Something no longer works.</summary>
 Problem,
}

/// <summary>Notice banners that can stand above a page's content.</summary>
public enum FeaturesNoticeKind
{
 /// <summary>The free trial has ended.</summary>
 Ended,

 /// <summary>The free trial ends soon.</summary>
 EndingSoon,

 /// <summary>A newer build is out.</summary>
 NewerBuild,
}

/// <summary>The result of one hook connection check.</summary>
public enum HookDiagnosticState
{
 /// <summary>
 /// Pass is 0, so default(HookDiagnosticState) and any result never set read as Pass, not Unknown.
 /// </summary>
 Pass,
 Warning,
 Fail,
 Unknown,
}

/// <summary>Shows and closes the background sessions question.</summary>
public interface IBackgroundSessionsPresenter
{
 bool IsOpen { get; }

 void Show(BackgroundSessionsPromptView view, Action accept, Action decline);

 void Close();
}

/// <summary>Supplies preview frames for the hero image.</summary>
public interface IHeroFrameSource
{
 event Action<HeroPreviewFrame> Frame;

 void SetVisible(IReadOnlyList<(int, int)> sizes);
}

/// <summary>The facts the hook connection check reads.</summary>
public interface IHookDiagnosticsSource
{
 HookEndpointFacts Endpoint();

 Task<string> Ping(CancellationToken token);

 IReadOnlyList<HookAgentFacts> Agents();

 Veltaro.Host.HookDeliveryLog.Entry LastDeliveryError();
}

/// <summary>Registers and unregisters global hotkeys.</summary>
public interface IHotkeyRegistrar
{
 bool Register(int id, HotkeyChord chord);

 void Unregister(int id);
}

/// <summary>Who holds the keypad, and the wish to take it over.</summary>
public interface IKeypadOwnership
{
 event Action Changed;

 KeypadLinkState Link { get; }

 bool Wish { get; }

 void SetTakeover(bool on);

 void Toggle();
}

/// <summary>Requests to show or hide the overlay.</summary>
public interface IOverlayRequests
{
 event Action ToggleOverlay;
}

/// <summary>Key presses and paging on the pad.</summary>
public interface IPadInput
{
 bool BeginPress(int key);

 void EndPress(int key);

 void CancelPress(int key);

 void Page(int delta);
}

/// <summary>Supplies the pad's tiles and popover frames.</summary>
public interface IPadTileSource
{
 event Action Changed;

 int Page { get; }

 int PageCount { get; }

 PadTile Tile(int key, int widthPixels, int heightPixels);

 event Action<Veltaro.Host.PopoverFrame> Frame;

 /// <summary>
 /// Optional parameter defaults are fixed into each caller when that caller is built. Changing null
 /// or false here has no effect on callers until they are rebuilt.
 /// </summary>
 void SetVisible(IReadOnlyList<(int, int)> sizes, bool? ribbonComposition = null, bool mirror = false);
}

/// <summary>The update progress window's actions.</summary>
public interface IUpdateProgressActions
{
 void Retry();

 void OpenDownloadPage();

 void Dismiss();
}

/// <summary>Shows and closes the update progress window.</summary>
public interface IUpdateProgressPresenter
{
 bool IsOpen { get; }

 void Show(UpdateProgressView view);

 void Close();
}

/// <summary>The state of the link to the keypad.</summary>
public enum KeypadLinkState
{
 NotConnected,
 Seizing,
 InControl,
 Released,
 Failed,
}

/// <summary>Why the keypad cannot be used.</summary>
public enum KeypadTrouble
{
 None,
 Absent,
 InUseByAnotherApp,
 OpenFailed,
}

/// <summary>
/// Which window to bring up at launch. None keeps the silent background launch.
/// </summary>
public enum LaunchWindow
{
 /// <summary>
 /// None is 0, so default(LaunchWindow) keeps the silent background launch.
 /// </summary>
 None,
 Onboarding,
 AccountSettings,
}

/// <summary>Why the licence could not be used.</summary>
public enum LicenceCause
{
 Other,
 NotConfirmed,
 RefundedOrRevoked,
 Removed,
 SeatLimit,
 SwapLimit,
 KeyUnknown,
}

/// <summary>The notice popup's body kinds.</summary>
public enum NoticeKind
{
 UpdateInstalling,
 UpdateInstalled,
 OfferMilestone,
}

/// <summary>What an offer card's action button does; None for informational cards.</summary>
public enum OfferCardAction
{
 /// <summary>
 /// RequestOffer is 0 and None is 3, so default(OfferCardAction) is RequestOffer, not the
 /// informational None.
 /// </summary>
 RequestOffer,
 DownloadUpdate,
 BuyLicence,
 None,
 CheckNow,
 ActivateAgain,
 EnterKey,
 ManageComputers,
 WriteToUs,
}

/// <summary>Where the offer surface was opened from.</summary>
public enum OfferEntry
{
 Panel,

 TrayMenu,

 Settings,
}

/// <summary>The online licence pane's parts.</summary>
public enum OnlineLicencePanePart
{
 Heading,
 Status,
 ActivationMessage,
 AccountNotice,
 Claim,
 Device,
 Activate,
 AccountAction,
 CheckNow,
 ActivateAgain,
 SeatsHeading,
 Seats,
 DeactivateThisComputer,
}

/// <summary>How the popover got its focus.</summary>
public enum PopoverFocusState
{
 Pointer,
 Keyboard,
 Programmatic,
 Resting,
}

/// <summary>Which form a popover tile is shown in.</summary>
public enum PopoverFormFactor
{
 Keypad,
 Portrait,
 Landscape,
 List,
}

/// <summary>How a popover tile is drawn.</summary>
public enum PopoverTileStyle
{
 Detail,
 Mirror,
}

/// <summary>The quit steps, in order.</summary>
public enum QuitStep
{
 /// <summary>
 /// Member order is the step order, Policy (0) through Exit (19). Insert a new step at the point
 /// where it runs, which shifts the values of every later step.
 /// </summary>
 Policy,
 DemoPoll,
 EnterpriseUi,
 EnterpriseTick,
 Updates,
 PowerUpdates,
 Telemetry,
 TelemetryNoReport,
 Feedback,
 Gate,
 SyncResume,
 Sync,
 Account,
 Settings,
 Hotkeys,
 Popover,
 Prefs,
 Tray,
 Log,
 Exit,
}

/// <summary>Why the background service is unreachable.</summary>
public enum ServicesConnectionError
{
 NotRunning,
 VersionMismatch,
 Draining,
 Refused,
 RequestFailed,
 NoAnswer,
}

/// <summary>The Settings files' categories.</summary>
public enum SettingsFileCategory
{
 Look,
 Keys,
 Menubar,
}

/// <summary>The rule a Settings file key is checked against.</summary>
public enum SettingsFileRuleKind
{
 Boolean,   // a boolean: true or false
 Number,    // a number within a range
 Integer,   // a whole number within a range
 Choice,    // one of a fixed list of words
 Theme,     // a theme word
 Hues,      // the status hues
 BuiltIns,  // a subset of the built-in action ids
 StateColours,  // a state colour map: button state → a colour word
}

/// <summary>Settings' pages in order.</summary>
internal enum SettingsPage { General, CheckSetup, Keypad, Appearance, Agents, Remote, Account, License, Developer, About }

/// <summary>Whether launch at login is on, and who decided.</summary>
public enum StartupEntryState
{
 Enabled,
 EnabledByPolicy,
 Disabled,
 DisabledByUser,
 DisabledByPolicy,
}

/// <summary>Microsoft Store links.</summary>
public static class StoreLinks
{
 public const string ProductPage = "ms-windows-store://pdp/?productid=STORE_PRODUCT_ID";
}

/// <summary>The tray mark drawn for each state.</summary>
public enum TrayGlyphMode
{
 Normal,
 Waiting,
 Released,
 /// <summary>
 /// A value in its own right, as the enum has no [Flags]. Waiting (1) | Released (2) happens to
 /// give 3, the value of WaitingReleased.
 /// </summary>
 WaitingReleased,
 RatingOwed,
 RatingOwedReleased,
}

/// <summary>What a tray-menu row's own click does; None for rows that are not commands.</summary>
public enum TrayMenuAction
{
 /// <summary>
 /// None is 0, so a row whose action is never set does nothing when clicked.
 /// </summary>
 None,
 SignIn,
 OwnerToggle,
 DismissProblem,
 InstallHint,
 Feedback,
 Settings,
 Quit,
 QuitAndRemoveHooks,
 InstallUpdate,
 ShowUpdateWhatsNew,
 CheckNow,
 UpdateNotice,
 DownloadUpdate,
 AgentNotice,
 SaveSnapshot,
 Buy,
 DismissTrialBanner,
 EnterpriseUpdate,
 KeepVersion,
}

/// <summary>A tray menu row's kind.</summary>
public enum TrayMenuKind
{
 // ── actions ──
 SignIn,
 KeypadStatus,
 ConnectCable,
 OwnerAction,
 DeveloperMode,
 ProblemText,
 DismissProblem,
 AgentNotice,
 InstallHint,

 // ── update section ──
 UpdateStatus,
 UpdateWhatsNew,
 InstallUpdate,
 UpdateProgress,
 CheckNow,

 // ── status lines ──
 UpdateNotice,
 LicenseText,
 Buy,
 DownloadUpdate,
 Feedback,

 // ── ends ──
 SaveSnapshot,
 Settings,
 Quit,
 QuitAndRemoveHooks,

 /// <summary>Not a row — the gap the menu draws between groups.</summary>
 Separator,

 TrialBanner,
 DismissTrialBanner,

 EnterpriseUpdateNotice,
 EnterpriseUpdate,
 EnterpriseKeep,
}

/// <summary>Which trial banner copy shows.</summary>
public enum TrialBanner
{
 ThreeDays,
 OneDay,
}

/// <summary>The Shell_NotifyIcon message.</summary>
public enum TrayNotifyAction : uint
{
 /// <summary>
 /// These values are the Win32 NIM_ codes and are passed as a uint, so they must not be renumbered;
 /// 0x3 has no member here.
 /// </summary>
 Add = 0x0,
 Modify = 0x1,
 Delete = 0x2,
 SetVersion = 0x4,
}

/// <summary>The outcome of an update check.</summary>
public enum UpdateCheckFeedbackKind
{
 /// <summary>
 /// Ready is 0 and None is 3, so default(UpdateCheckFeedbackKind) is Ready. "No feedback" has to be
 /// set as None explicitly.
 /// </summary>
 Ready,
 UpToDate,
 Failed,
 None,
}

/// <summary>Where Install update was chosen.</summary>
public enum UpdateInstallEntry
{
 SettingsButton,
 TrayMenu,
 ReadyDialog,
 LicenseCard,
}

/// <summary>How an update relaunch turned out.</summary>
public enum UpdateRelaunchKind
{
 None,   // a normal start
 Updated,
 RestartRequired,
 NotUpdated,
}

#region TrayShell type

/// <summary>The NOTIFYICONDATA structure passed to Shell_NotifyIcon.</summary>
[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
public struct NotifyIconData {
    /// <summary>
    /// Sequential layout places fields in declaration order, so this order and each field's type
    /// must match the native NOTIFYICONDATAW exactly; moving or retyping one shifts every field
    /// after it. Set Size to Marshal.SizeOf&lt;NotifyIconData&gt;() before each call, since the
    /// shell reads it to tell which layout it was given.
    /// </summary>
    public uint Size;
    public nint Window;
    public uint Id;
    public uint Flags;
    public uint Message;
    public nint Icon;
    /// <summary>
    /// ByValTStr fields are inline character arrays of fixed length. SizeConst counts the
    /// terminating null, so at most 127 tip characters fit.
    /// </summary>
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 128)]
    public string Tip;
    public uint State;
    public uint StateMask;
    /// <summary>
    /// Holds at most 255 characters plus the terminating null.
    /// </summary>
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Info;
    /// <summary>
    /// In the native struct this field shares storage with uVersion. For
    /// TrayNotifyAction.SetVersion it carries the version number rather than a timeout.
    /// </summary>
    public uint Timeout; // union with Version
    [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValTStr, SizeConst = 64)]
    public string InfoTitle;
    public uint InfoFlags;
    public System.Guid Guid;
    public nint BalloonIcon;
}

/// <summary>The tray's Win32 calls.</summary>
public interface TrayShell {
    uint RegisterMessage(string name);

    bool AllowMessage(nint window, uint message);

    bool NotifyIcon(TrayNotifyAction action, ref NotifyIconData data);
}

#endregion
