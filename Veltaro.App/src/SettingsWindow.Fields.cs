using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Windows.Graphics;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Veltaro.Host;
using Veltaro.PhonePad;
using Veltaro.Render;
using Veltaro.Sessions;
using SkiaSharp;
using System.Runtime.InteropServices;

namespace Veltaro.App;

/// <summary>
/// The redesigned settings window.
/// </summary>
internal sealed partial class SettingsWindow
{
    private readonly SettingsDeps deps;
    /// <summary>The process-local render preview behind the Appearance hero.</summary>
    private readonly SettingsPreview preview;
    private readonly Window window;
    /// <summary>
    /// Both mode thresholds are 0 and the toggle button is hidden, so the pane stays open at 232
    /// pixels at every window width.
    /// </summary>
    private readonly NavigationView nav = new()
    {
        PaneDisplayMode = NavigationViewPaneDisplayMode.Left,
        IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed,
        IsSettingsVisible = false,
        IsTitleBarAutoPaddingEnabled = false,
        IsPaneToggleButtonVisible = false,
        OpenPaneLength = 232,
        ExpandedModeThresholdWidth = 0,
        CompactModeThresholdWidth = 0,
        IsPaneOpen = true,
    };
    /// <summary>
    /// Pages are keyed by string id, so each page id is expected to map to exactly one element.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> pages = new();

    private readonly SolidColorBrush gray = new(Colors.Gray);
    private readonly SolidColorBrush red = new(Colors.Red);
    /// <summary>Amber-coral attention colours, matching the orb legend.</summary>
    private readonly SolidColorBrush terracotta = new(Colour.Argb(255, 224, 112, 63));
    private readonly SolidColorBrush gold = new(Colour.Argb(255, 184, 134, 44));

    /// <summary>Invoked whenever the window changes while visible, and whenever it is activated.</summary>
    private Action windowShownHook = () => { };

    /// <summary>Refreshes the tray's <c>New:</c> entry after the user sees the records.</summary>
    private Action refreshTray = null!;

    private TextBlock device = new() { FontSize = 16 };
    private TextBlock keypadMessage = new() { TextWrapping = TextWrapping.Wrap };
    private TextBlock agentsMessage = new() { TextWrapping = TextWrapping.Wrap };
    private ComboBox kindBox = new() { SelectedIndex = 0 };
    // The selected agent card — Agents is a master-detail browser.
    private string selectedAgent = "claude";
    private Panel agentList = new StackPanel();
    private Panel agentDetail = new StackPanel { Spacing = 12 };
    /// <summary>
    /// Set while a hook diagnosis runs, so overlapping requests can be told apart from a finished
    /// run.
    /// </summary>
    private bool diagnosingHooks;
    private HookDiagnosticsResult? hookDiagnostics;
    /// <summary>The seam between settings saves and auto-upgrade.</summary>
    private readonly HookUpgradeCoordinator hookUpgradeCoordinator;
    /// <summary>The enabled member set at open — the baseline a save's newly-enabled are
    /// measured against, so the auto-upgrade toggle's cost notice appears on an idle save
    /// too (every path that could turn it on must name the cost).</summary>
    private readonly HashSet<string> lastKnownEnabledAgents = new(StringComparer.Ordinal);
    /// <summary>Whether the installing host is up. The Hooks tab can read disk but cannot tell the companion to install, so its buttons wait for this.</summary>
    private bool hookHostReady;
    private TextBlock checkSetupSummaryTitle = new()
    {
        FontFamily = SettingsChrome.Flex,
        FontSize = 14,
        FontWeight = FontWeights.SemiBold,
        Foreground = SettingsChrome.Text,
    };
    private TextBlock checkSetupSummarySub = SettingsChrome.Caption("Checked just now on this computer.");
    private Ellipse checkSetupSummaryDot = new() { Width = 9, Height = 9, VerticalAlignment = VerticalAlignment.Center };
    private TextBlock checkSetupCountLabel = new()
    {
        FontFamily = SettingsChrome.Code,
        FontSize = 12,
        Foreground = SettingsChrome.Text2,
        HorizontalAlignment = HorizontalAlignment.Right,
        VerticalAlignment = VerticalAlignment.Bottom,
        Margin = new Thickness(0, 0, 2, 2),
    };
    private StackPanel checkSetupRows = new() { Spacing = 6 };
    private Button checkSetupAgainButton = SettingsChrome.Button("Check again", SettingsChrome.ButtonSize.Large, false, false);
    /// <summary>
    /// Set during a setup check, so "Check again" does not start a second check over the first.
    /// </summary>
    private bool checkSetupChecking;
    private TextBlock updateStatus = null!;
    private TextBlock updateReleaseMessage = null!;
    private Button checkNow = null!;
    private Button installUpdate = null!;
    private Button openDownload = null!;
    private Button updateNow = null!;
    private Button keepVersion = null!;
    private Button updateReleaseMore = null!;
    /// <summary>
    /// A value type, so before an offer is set it holds its default value rather than null.
    /// </summary>
    private WhatsNewRelease updateReleaseOffer;
    private SettingsChrome.Segmented waitingSegments = null!;
    private PrefsPickerModel waiting = null!;
    private ToggleSwitch hideSwitch = null!;
    /// <summary>
    /// Re-entrancy guard: set while the code itself updates the hide switch, so its change handler
    /// can ignore changes that did not come from the user.
    /// </summary>
    private bool refreshingHide;
    private ToggleSwitch telemetrySwitch = null!;
    private TextBlock telemetryCaption = null!;
    private UsageSummarySettings usageSummary = null!;
    private StackPanel advancedSection = null!;
    private TextBlock advancedLine = null!;
    private StackPanel demoCard = null!;
    private StackPanel demoScenesCard = null!;
    private Grid demoSceneRow = null!;
    private Grid demoLoopRow = null!;
    private ToggleSwitch demoSwitch = null!;
    private ToggleSwitch demoLoopSwitch = null!;
    private ComboBox demoSceneBox = null!;
    /// <summary>The scene id the picker currently shows, so a citations-card reload that
    /// diffs identically cannot reselect and replay "Keep this".</summary>
    private string? demoSceneIDShown;
    /// <summary>
    /// Set while the demo controls are refreshed from state, so their handlers do not write that
    /// state back.
    /// </summary>
    private bool demoRefreshing;
    private TextBox messageBox = null!;
    private TextBox emailBox = null!;
    private CheckBox diagnosticsToggle = null!;
    private TextBlock previewText = null!;
    private TextBlock feedbackStatus = null!;
    private Button sendFeedback = null!;
    private Button emailFeedback = null!;
    private Button newMessage = null!;
    private DropDownButton pendingMenu = null!;
    /// <summary>
    /// A new id is drawn for each window instance, so every feedback draft in this window gets its
    /// own identity.
    /// </summary>
    private Guid draftId = Guid.NewGuid();
    private FeedbackPayload? submittedFeedback;
    private FeedbackMenuModel? pendingMenuModel;
    /// <summary>The nine hero keys; images remain until the worker delivers frames.</summary>
    private Image[] heroImages = new Image[9];
    /// <summary>
    /// Each entry stays null until the first frame arrives for that key, and the image keeps its
    /// placeholder until then. Both arrays are indexed 0 to 8, one slot per key.
    /// </summary>
    private WriteableBitmap?[] heroBitmaps = new WriteableBitmap?[9];
    private StackPanel heroPreviewRow = null!;
    private TextBlock heroPreviewCaption = null!;
    private Button heroTakeover = null!;
    private Button heroIdentify = null!;
    private TextBlock heroSummary = null!;
    private TextBlock heroSeized = null!;
    private bool heroTakeoverIsRelease;
    private StackPanel heroReadouts = null!;
    private ComboBox groupByPicker = null!;
    private ComboBox startPicker = null!;
    private ComboBox orderPicker = null!;
    /// <summary>
    /// Set while the topic pickers are refreshed from state, so their selection handlers do not
    /// fire a save.
    /// </summary>
    private bool refreshingTopics;
    private StackPanel topicRows = null!;
    private StackPanel topicExtras = null!;
    private ComboBox recencyPicker = null!;
    private PrefsPickerModel recency = null!;
    private ComboBox idlePicker = null!;
    private PrefsPickerModel idle = null!;
    private ComboBox pressPicker = null!;
    private PrefsPickerModel press = null!;
    private SettingsChrome.Segmented lockedSegments = null!;
    private PrefsPickerModel locked = null!;
    private Slider brightnessSlider = null!;
    private BrightnessSliderModel brightness = null!;
    private TextBlock brightnessPercent = null!;
    private ToggleSwitch oneAlarm = null!;
    private ComboBox glyphPicker = null!;
    private ComboBox layoutPicker = null!;
    private PrefsPickerModel glyphs = null!;
    private PrefsPickerModel layoutPref = null!;
    private ColourKeySettings colourKeysModel = null!;
    private SettingsChrome.Segmented colourModeSegments = null!;
    private SettingsChrome.Segmented keyStyleSegments = null!;
    /// <summary>
    /// Set while the key-style segments are updated from state, so the selection handler does not
    /// treat it as a user change.
    /// </summary>
    private bool switchingKeyStyle;
    private StackPanel stateColourRows = null!;
    private Grid oneAlarmRow = null!;
    private TextBlock oneAlarmCaption = null!;
    private TextBlock noneGlyphHint = null!;
    private Button resetStateColours = null!;
    // Every state's orb — Appearance orbs and the Agents legend — one shared
    // visual, so a future change reaches both surfaces.
    private readonly Dictionary<SessionActivity, Border> legendOrbs = new();
    /// <summary>
    /// The palette the legend was last drawn with, so the legend is rebuilt only when the palette
    /// differs.
    /// </summary>
    private AdapterPaletteSpec? legendShown;
    private SettingsOrbs orbStills = null!;
    private readonly Dictionary<string, ColorPicker> statePickers = new();
    private readonly Dictionary<string, Button> stateSwatches = new();
    private readonly Dictionary<string, TextBlock> stateHex = new();
    /// <summary>
    /// These three flags each mark a refresh made by the code itself, so the matching picker
    /// handlers skip writing the value back.
    /// </summary>
    private bool switchingColourMode;
    private bool switchingStateColours;
    private bool switchingAlarm;
    private const string AdapterApiPageId = "adapter-api";

    private TextBlock remoteIntro = null!;
    private TextBlock remoteMessage = null!;
    private TextBlock remoteHostsCount = null!;
    private Panel remoteList = null!;
    private Image phoneArt = null!;
    private Canvas phoneDevice = null!;
    /// <summary>
    /// Volatile because the preview frame is written off the UI thread and read on it; readers see
    /// whole frames.
    /// </summary>
    private volatile PhonePreviewFrame? phoneFrame;
    private bool phonesShowAll;
    private Button padSignInButton = null!;
    private Button padRetryButton = null!;
    private TextBlock padExpiredLine = null!;
    private StackPanel padApprovalPanel = null!;
    private TextBlock padApprovalTitle = null!;
    private TextBlock padApprovalBody = null!;
    private TextBlock padApprovalMeta = null!;
    private Button padApprovalAllow = null!;
    private Button padApprovalDeny = null!;
    private PhoneApprovalIdentity? padApprovalIdentity;
    /// <summary>
    /// Null when no approval is waiting to be armed.
    /// </summary>
    private DispatcherQueueTimer? padApprovalArmTimer;
    private PhoneMigrationNoticeCoordinator padMigrationNotice = null!;

    // Publish Away — one account-status surface, off-account / signed-out /
    // unverified / entitled states. The owner-scoped guarantee comes from the
    // entitled panel mounting only for a verified account.
    private StackPanel awayActiveBanner = null!;
    private StackPanel awaySignedOutPanel = null!;
    private StackPanel awaySubscribePanel = null!;
    private StackPanel awayUnverifiedPanel = null!;
    private StackPanel awayEntitledPanel = null!;
    private Button awaySubscribeButton = null!;
    private Button awaySignInButton = null!;
    private Button awayCheckStatusButton = null!;
    private ToggleSwitch awayAllowedSwitch = null!;
    private ComboBox awayCeilingPicker = null!;
    private CheckBox awayClaudeCheck = null!;
    private CheckBox awayZCodeCheck = null!;
    private CheckBox awayCodexCheck = null!;
    private TextBlock awayStatusLine = null!;
    private TextBlock awayErrorLine = null!;
    private TextBlock awayAuditLine = null!;
    private TextBlock awayUnverifiedText = null!;
    private StackPanel awayRoutesList = null!;
    private StackPanel awayGrantsList = null!;
    private StackPanel awayPairedList = null!;
    /// <summary>
    /// Set during an Away refresh, so control handlers ignore the programmatic updates it makes.
    /// </summary>
    private bool refreshingAway;
    /// <summary>
    /// Set when a refresh is wanted the next time the window regains focus.
    /// </summary>
    private bool awayRefreshOnFocus;
    private StackPanel padCard = null!;
    private Border padChip = null!;
    private TextBlock padChipText = null!;
    private Ellipse padChipDot = null!;
    private TextBlock padCaption = null!;
    private TextBlock padStatus = null!;
    private TextBlock padError = null!;
    private TextBlock padNotice = null!;
    private TextBlock padUnreadableNotice = null!;
    private TextBlock padLimitNotice = null!;
    private TextBlock padPhonesHeader = null!;
    private TextBlock padEmpty = null!;
    private TextBlock qrCaption = null!;
    private TextBlock qrPayload = null!;
    private TextBlock pendingQuestion = null!;
    private TextBlock pendingIdentity = null!;
    private TextBlock pendingKey = null!;
    private TextBlock codeText = null!;
    private TextBlock codeHint = null!;
    private TextBlock codeCountdown = null!;
    private TextBlock codeExpired = null!;
    private TextBlock codeQuestion = null!;
    private TextBlock codeSas = null!;
    private TextBlock codePhoneId = null!;
    private TextBlock codeKey = null!;
    private ToggleSwitch padSwitch = null!;
    private Panel padList = null!;
    private Button beginQr = null!;
    private Button beginCode = null!;
    private Button cancelPairing = null!;
    private Button cancelCode = null!;
    private Button approvePhone = null!;
    private Button rejectPhone = null!;
    private Button approveCode = null!;
    private Button rejectCode = null!;
    private Image qrImage = null!;
    private Action clearQr = null!;
    private Action clearCode = null!;
    private TextBlock accountStatusTop = null!;
    private HyperlinkButton accountManage = null!;
    private TextBlock accountStatus = null!;
    private TextBlock accountName = null!;
    private TextBlock accountEmail = null!;
    private TextBlock ownerLine = null!;
    private TextBlock optionalCaption = null!;
    private TextBlock browserCaption = null!;
    private TextBlock syncTitle = null!;
    private TextBlock syncCaption = null!;
    private TextBlock syncStatus = null!;
    private TextBlock choiceCaption = null!;
    private Button signOut = null!;
    private Button signIn = null!;
    private Button cancelPair = null!;
    private Button restoreSync = null!;
    private Button removeSync = null!;
    private Button useSynced = null!;
    private Button useLocal = null!;
    private ToggleSwitch syncSwitch = null!;
    /// <summary>
    /// Set while the sync switch is being changed, so a second toggle cannot start before the first
    /// finishes.
    /// </summary>
    private bool syncSwitching;
    private StackPanel choiceCard = null!;
    private TextBlock syncSignIn = null!;
    private TextBlock restoreCaption = null!;
    private readonly Dictionary<string, ToggleSwitch> categorySwitches = new();

    /// <summary>The sync-code UI, deferred per the current contract boundary.
    /// Every path reads this one flag —
    /// <c>BuildPane</c>, <c>ApplySnapshot</c>, <c>Refresh</c>, the observe-
    /// cancel path, and the page builder — so the feature is reserved in
    /// code + tests rather than deleted. With it false, an earlier session's
    /// offer card stays replaced by an honest "not in this build" line instead
    /// of a wire-level choice or a disabled card, and the "Paste sync code"
    /// button stays hidden while signed-in.</summary>
    internal const bool SyncCodeUiEnabled = false;
    private StackPanel developerReadouts = null!;
    private TextBlock cardTitle = null!;
    private TextBlock cardTag = null!;
    private TextBlock cardBody = null!;
    private TextBlock cardCaption = null!;
    private TextBlock betaNotice = null!;
    private TextBlock cardDays = null!;
    private TextBlock cardDaysLabel = null!;
    private TextBlock cardDayLine = null!;
    private FrameworkElement cardCounter = null!;
    private ProgressBar cardProgress = null!;
    private Button cardPrimary = null!;
    private Button cardDanger = null!;
    private Button cardSecondary = null!;
    private Button cardCheckNow = null!;
    private TextBlock cardLastChecked = null!;
    private StackPanel onlineKeyEntry = null!;
    private StackPanel onlineKeyOpen = null!;
    private StackPanel onlineKeyFold = null!;
    private StackPanel onlineKeyFoldContent = null!;
    private StackPanel onlineSeatsCard = null!;
    private Panel onlineKeyHost = null!;
    private StackPanel cardButtons = null!;
    private StackPanel activateSection = null!;
    private StackPanel onlinePane = null!;
    private StackPanel onlineSeats = null!;
    private TextBlock onlineStatus = null!;
    private TextBlock onlineMessage = null!;
    private TextBlock onlineAccountNotice = null!;
    private TextBlock onlineSeatsHeading = null!;
    private TextBox onlineClaim = null!;
    private TextBox onlineDevice = null!;
    private Button onlineActivate = null!;
    private Button onlineAccountActivate = null!;
    private Button onlineCheckNow = null!;
    private Button onlineActivateAgain = null!;
    private Button onlineDeactivateThis = null!;
    private OnlineLicenseModel onlineLicence = new();
    /// <summary>
    /// A struct-or-default layout: until a reload assigns it, it holds its default value.
    /// </summary>
    private OnlineLicenceTabLayout licenceLayout;
    /// <summary>The card this window last painted — a loading card until the first reload.</summary>
    private LicenseCard? currentCard = new() { Kind = LicenseCardKind.Loading };
    private StackPanel betaLicenceSection = null!;
    private StackPanel betaLicenceCard = null!;
    private TextBox betaKey = null!;
    private Button betaPaste = null!;
    private Button betaActivate = null!;
    private readonly List<Button> betaButtons = new();
    /// <summary>
    /// Set while a beta licence action runs, so the beta buttons can be held off until it ends.
    /// </summary>
    private bool betaWorking;
    /// <summary>
    /// The last beta card, seats and device name painted, so an identical reload can be detected
    /// and skipped.
    /// </summary>
    private (BetaLicenceCard Card, OnlineSeat[] Seats, string DeviceName)? betaShown;

    /// <summary>The problem the available/expired alert has been dismissed on — the
    /// card stays, only the alert goes. Nulled when the reload yields a different
    /// problem, so a newly-expired key still alerts.</summary>
    private string? dismissedProblem;
    /// <summary>
    /// Default buy link for the tray, used until a licence reload supplies another.
    /// </summary>
    private string trayBuyUrl = "https://veltaro.example/pricing?s=app-licence";
    private bool trayTrialOffer;
    private Action quit = null!;
    private Action handoverQuit = null!;
    private UpdateProgressWindow? progressWindow;
    private UpdateInstallFlow? installFlow;
    /// <summary>
    /// Set while an alert is on screen, so a second alert is not stacked on top of it.
    /// </summary>
    private bool alertUp;

    // The welcome's hook: re-show the setup wizard from Settings.
    private Action showWelcome = null!;

    // The one-time Claude statusLine conversion's detail.
    private string? claudeConversionDetail;

    private SettingsWindow(SettingsDeps deps)
    {
        this.deps = deps;
        // Built eagerly but remains dormant until the Appearance hero asks the nine-key
        // window to start rendering; no frame timer runs while Settings is merely open.
        preview = deps.Host.CreateSettingsPreview();
        // The coordinator is given the enabled and status queries by reference rather than as
        // values, so it reads the current state whenever it decides on an upgrade. The upgrade
        // itself always goes through the host for the given agent id.
        hookUpgradeCoordinator = new HookUpgradeCoordinator(
            AgentEnabled,
            HookStatus,
            (agentId) => InstallIntegration(agentId));
        // Seed the baseline from the enabled state at open, so the first save measures newly
        // enabled agents against what was on when the window opened. Only ids in AgentOrder are
        // considered, so an enabled agent outside that order never enters the baseline.
        foreach (var id in AgentOrder)
        {
            if (AgentEnabled(id)) lastKnownEnabledAgents.Add(id);
        }
        window = new Window { Title = "Veltaro Settings" };
        window.AppWindow.SetIcon(System.IO.Path.Combine(AppContext.BaseDirectory, "Assets", "Veltaro.ico"));
        window.AppWindow.Resize(new SizeInt32(1040, 860));
        // AppWindow.Changed fires for size, position and other changes as well as visibility, so
        // the hook is queued only while the window is visible. Queuing it on the dispatcher rather
        // than calling it inline lets the change event finish before the hook touches the UI.
        window.AppWindow.Changed += (_, _) => { if (window.AppWindow.IsVisible) window.DispatcherQueue.TryEnqueue(() => windowShownHook()); };
        window.AppWindow.Changed += OnAppWindowChanged;
        // Activation also runs the shown hook, so refocusing an already visible window triggers
        // the same refresh as showing it. The hook must therefore tolerate repeated calls.
        window.Activated += (_, _) => windowShownHook();
        window.Activated += OnWindowActivated;
    }

    public static SettingsWindow Build(SettingsDeps deps)
    {
        // Construction only wires up the window and its hooks; Assemble builds the pages. Build is
        // the only way in, because the constructor is private.
        return new SettingsWindow(deps).Assemble();
    }

    public Window Window => window;

    /// <summary>Registers the action run whenever the window is shown or activated.</summary>
    public void SetShownHook(Action hook) => windowShownHook = hook;
    /// <summary>Registers the tray refresh that may remove a window's seen-newest marker.</summary>
    public void SetTrayRefresh(Action refresh) => refreshTray = refresh;

    /// <summary>Shows an ordinary Keypad-tab message from an app command failure.</summary>
    public void ShowRuntimeError(string text)
    {
        // Callers may report failures from any thread, so the text is set on the window's
        // dispatcher. TryEnqueue drops the message if the queue is shutting down.
        window.DispatcherQueue.TryEnqueue(() => keypadMessage.Text = text);
    }

    /// <summary>The shell's repaint hook: every reload path may have moved a
    /// record the card quotes, and this window is the only one that quotes them.</summary>
    public void RefreshFeedbackCard() => RefreshFeedback();
}
