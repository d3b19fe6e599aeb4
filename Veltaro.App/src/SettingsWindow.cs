using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Windows.Graphics;
using Veltaro.Host;
using Veltaro.Host.Licensing;
using Veltaro.Sessions;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Veltaro.App;

/// <summary>
/// The settings screenshot route: which tab a capture shows, the sample
/// data it shows there, and the rectangle file the capture harness reads.
/// </summary>
internal static class SettingsScreenshot
{
    /// <summary>
    /// Null until Prepare runs. While it is null, Active is false and every sample property returns
    /// null.
    /// </summary>
    private static string? tab;
    private static string? rectFile;
    private static PhonePreviewFrame? samplePhone;

    public static bool Active => tab is not null;

    /// <summary>
    /// An empty licence bootstrap for the screenshot route: no valid key and
    /// no trial; nothing loads or saves.
    /// </summary>
    public static LicenseBootstrap EmptyLicence() => new(
        () => true,
        () => throw new InvalidOperationException("the screenshot route builds no licence"),
        () => false,
        false,
        null,
        null,
        null,
        null,
        null);

    /// <summary>
    /// The simulated days left on the trial licence shot, otherwise null.
    /// </summary>
    public static int? TrialDaysLeft { get; private set; }

    public static bool Developer => tab == "developer";

    public static bool LicensedOnline => tab == "license-licensed";

    private static System.Collections.Generic.IReadOnlyList<(int Index, byte[] Bgra)>? sampleKeys;

    /// <summary>
    /// The captured tab's keypad, rendered in process from the demo scene.
    /// Null outside the keypad shots, so the real tray and console apply.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<(int Index, byte[] Bgra)>? SampleKeys =>
        (tab is "keypad" or "keypad-phones" or "keypad-phones-open") ? sampleKeys ??= RenderSampleKeys() : null;

    /// <summary>
    /// The value is parsed with the invariant culture, so "1.5" reads as one and a half on every
    /// machine. An unset or unparsable variable gives null.
    /// </summary>
    public static double? Scroll =>
        Active && double.TryParse(Environment.GetEnvironmentVariable("VELTARO_SHOT_SCROLL"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var scroll)
            ? scroll : null;

    /// <summary>
    /// A missing, unparsable, zero or negative value falls back to 1280 pixels.
    /// </summary>
    private static int ShotWidth =>
        int.TryParse(Environment.GetEnvironmentVariable("VELTARO_SHOT_WIDTH"), out var width) && width > 0 ? width : 1280;

    public static bool SamplePhones => tab is "keypad-phones" or "keypad-phones-open";

    public static bool SamplePhonesOpen => tab == "keypad-phones-open";

    /// <summary>
    /// The agent named by an "agents-…" tab (other than the live sample), or
    /// null.
    /// </summary>
    private static string? ShotAgent =>
        tab is { } current && current.StartsWith("agents-", StringComparison.Ordinal) && current != "agents-live"
            ? current["agents-".Length..]
            : null;

    /// <summary>
    /// The agents page's live sample: four sessions across three adapters.
    /// </summary>
    public static AgentSession[]? SampleAgents => tab == "agents-live"
        ? new[]
        {
            new AgentSession("s1", "api-server", "Thinking", "", "", 0, "claude", "local", 0),
            new AgentSession("s2", "docs-site", "Writing", "", "", 0, "claude", "local", 0),
            new AgentSession("s3", "billing-worker", "Permission", "", "", 0, "codex", "local", 0),
            new AgentSession("s4", "event-router", "Thinking", "", "", 0, "zcode", "local", 0),
        }
        : null;

    private static System.Collections.Generic.IReadOnlyList<(int Index, byte[] Bgra)> RenderSampleKeys()
    {
        // One reference time drives both the scene state and the renderer's clock, so the rendered
        // keys match the state they were planned from.
        var reference = DateTimeOffset.UtcNow;
        // This uses the same scene, flag and step as RenderSamplePhone, so the sample keypad and
        // phone show the same sessions.
        var state = new DemoScenePlayer(Scene.HeroMotion, true).StateAt(6, reference);
        var plan = PadLayoutPlanner.Plan(state.Sessions, 0, state.Mode, "HID");

        // The renderer is disposed when this method returns, so every image it yields is copied
        // into its own array before that.
        using var renderer = new Render.Keypad.KeypadRenderer();
        var keys = new List<(int Index, byte[] Bgra)>();
        foreach (var image in renderer.Render(plan.Layout, Render.Keypad.RefTime.Of(reference)))
        {
            // A key whose JPEG fails to decode is skipped, so the list may hold fewer keys than
            // the layout has, and its indices may have gaps.
            if (Veltaro.Render.TurboJpeg.Decode(image.Jpeg) is not (var width, var height, var bgr))
            {
                continue;
            }

            // Each decoded pixel occupies four bytes here. The first and third bytes are swapped
            // and the fourth is forced opaque, so (10, 20, 30, x) becomes (30, 20, 10, 255).
            var bgra = new byte[width * height * 4];
            for (var source = 0; source < bgra.Length; source += 4)
            {
                bgra[source] = bgr[source + 2];
                bgra[source + 1] = bgr[source + 1];
                bgra[source + 2] = bgr[source];
                bgra[source + 3] = 255;
            }

            keys.Add((image.Index, bgra));
        }

        return keys;
    }

    public static PhonePreviewFrame? SamplePhone =>
        (tab is "keypad" or "keypad-phones" or "keypad-phones-open") ? samplePhone ??= RenderSamplePhone() : null;

    private static PhonePreviewFrame RenderSamplePhone()
    {
        var reference = DateTimeOffset.UtcNow;
        var state = new DemoScenePlayer(Scene.HeroMotion, true).StateAt(6, reference);
        using var renderer = new PhonePadPreviewRenderer();
        var look = new PadLook(
            new Dictionary<string, AdapterPaletteSpec>(),
            1,
            false,
            true,
            new Veltaro.Render.Keypad.KeypadAppearance(),
            true,
            null);
        return renderer.RenderFrame(
            PhonePadPreviewRenderer.GridPlan(state.Sessions), look, reference);
    }

    /// <summary>
    /// The keypad card's phones sample: on, running, nothing connected, and
    /// a list of sample phones last seen across several weeks.
    /// </summary>
    public static PhonePadUiState WithSamplePhones(PhonePadUiState state) => state with
    {
        Preference = true,
        GateMet = true,
        Running = true,
        Connected = 0,
        Error = null,
        PhonesExpired = false,
        Notice = null,
        AccountEmail = "ada.lovelace.veltaro@example.com",
        Phones = new PhonePadPhoneRow[]
        {
            // Mixed platforms, none connected, dated from today back over
            // several weeks so every form of the last-seen date shows.
            SamplePhoneRow("0d6c2b1e-1a12", "SM-S928B", "android", 0),
            SamplePhoneRow("7f3a9c20-3b1a", "TrebleDroid vanilla", "android", 1),
            SamplePhoneRow("44e0aa31-ba7b", "iPhone18,1", "ios", 12),
            SamplePhoneRow("9c1d7e42-b95c", "iPhone18,1", "ios", 14),
            SamplePhoneRow("1b2c3d4e-a269", "iPhone18,1", "ios", 20),
            SamplePhoneRow("5e6f7a8b-5f10", "TrebleDroid vanilla", "android", 22),
            SamplePhoneRow("2a3b4c5d-3e77", "TrebleDroid vanilla", "android", 30),
            SamplePhoneRow("6d7e8f90-a0c4", "TrebleDroid vanilla", "android", 35),
            SamplePhoneRow("8091a2b3-81d2", "TrebleDroid vanilla", "android", 41),
        },
    };

    /// <summary>
    /// The last-seen date is counted back from the current UTC time and written in round-trip "o"
    /// form, so a row with daysAgo 12 shows a date twelve days ago.
    /// </summary>
    internal static PhonePadPhoneRow SamplePhoneRow(
        string id, string label, string platform, int daysAgo) => new(
        Id: id,
        Label: label,
        Platform: platform,
        Connected: false,
        LastSeen: DateTimeOffset.UtcNow
            .AddDays(-daysAgo)
            .ToString("o", System.Globalization.CultureInfo.InvariantCulture),
        State: PhonePadPhoneState.Waiting);

    /// <summary>
    /// The step number is the tab's last character as a digit, so "welcome-2" gives 2. Only the
    /// three listed tabs reach this.
    /// </summary>
    public static int? WelcomeStep => tab is "welcome-1" or "welcome-2" or "welcome-3"
        ? tab[^1] - '0'
        : null;

    /// <summary>
    /// A simulated usable screen area for the window's size clamp, from
    /// <c>VELTARO_SHOT_WORKAREA</c> (WIDTHxHEIGHT), only while a shot is
    /// active.
    /// </summary>
    public static (double Width, double Height)? WorkArea
    {
        get
        {
            if (!Active
                || Environment.GetEnvironmentVariable("VELTARO_SHOT_WORKAREA") is not { } raw)
            {
                return null;
            }

            // The value must be exactly two numbers joined by 'x', such as "1280x720". Anything
            // else, including a third part, gives null.
            var parts = raw.Split('x');
            return parts.Length == 2
                && double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out var width)
                && double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var height)
                    ? (width, height)
                    : null;
        }
    }

    /// <summary>
    /// Captures a welcome window: keeps it on top and, once it has settled,
    /// writes its laid-out tree and its rectangle, then exits.
    /// </summary>
    public static void ShowWelcome(Microsoft.UI.Xaml.Window window, Func<string> layout)
    {
        var app = window.AppWindow;
        // The presenter may not be an OverlappedPresenter. In that case the window is not pinned
        // on top, but the capture still runs.
        var presenter = app.Presenter as OverlappedPresenter;
        if (presenter is not null)
        {
            presenter.IsAlwaysOnTop = true;
        }

        var ui = window.DispatcherQueue;
        _ = Task.Run(async () =>
        {
            // The window gets four seconds to settle before its layout and rectangle are written.
            await Task.Delay(System.TimeSpan.FromSeconds(4));
            // The laid-out tree goes beside the rectangle file.
            ui.TryEnqueue(() =>
            {
                // A layout failure still writes a file, carrying the error message, so the harness
                // finds both files either way.
                try
                {
                    System.IO.File.WriteAllText(rectFile + ".layout", layout());
                }
                catch (Exception error)
                {
                    System.IO.File.WriteAllText(rectFile + ".layout", "layout failed: " + error.Message);
                }

                var position = app.Position;
                var size = app.Size;
                // The rectangle is written as four space-separated integers: X Y width height.
                System.IO.File.WriteAllText(rectFile, $"{position.X} {position.Y} {size.Width} {size.Height}");
            });

            // Leave the harness time to capture before the exit.
            await Task.Delay(System.TimeSpan.FromSeconds(12));
            // The process ends with code 0 whether or not the enqueue ran.
            Environment.Exit(0);
        });
    }

    /// <summary>
    /// Whether the captured tab is one of the licence tab's online states.
    /// </summary>
    public static bool OnlineSection => tab is "license-licensed" or "license-trial";

    /// <summary>
    /// Reads the tab, theme and rectangle-file routes from the command line
    /// (<c>--settings-shot TAB THEME FILE</c>), sets the theme and points the
    /// process at a sandboxed state directory so the shot never reads or
    /// writes the user's real settings.
    /// </summary>
    public static void Prepare(string[] args)
    {
        // The command line must hold at least four entries. Index 0 is the switch itself, and
        // fewer entries throw.
        tab = args[1];
        rectFile = args[3];
        if (tab == "license-trial")
        {
            TrialDaysLeft = 12;
        }

        // Any theme other than "light" gives dark.
        Environment.SetEnvironmentVariable("VELTARO_SETTINGS_THEME", args[2] == "light" ? "light" : "dark");

        // The same temp folder is reused across runs. Creating it again when it already exists
        // does nothing.
        var state = Path.Combine(Path.GetTempPath(), "veltaro-settings-shot");
        Directory.CreateDirectory(state);
        Environment.SetEnvironmentVariable("VELTARO_STATE_DIR", state);
    }

    public static void Show(SettingsWindow settings)
    {
        // The tab is mapped to the page it lives on, so "license-trial" opens "license",
        // "keypad-phones-open" opens "keypad", and "agents-live" opens "agents". Any other tab is
        // used as the page name unchanged.
        var page = tab! switch
        {
            "license-trial" or "license-licensed" => "license",
            "keypad-phones" or "keypad-phones-open" => "keypad",
            var other when other.StartsWith("agents-", StringComparison.Ordinal) => "agents",
            var other => other,
        };

        settings.Open(page, ShotAgent, false);

        // Forced to the primary monitor's top-left and above everything, so
        // the parent's full-screen capture of the work area shows exactly the
        // window's pixels. The window is clamped to the primary work area so
        // the rectangle and pixels agree.
        var app = settings.Window.AppWindow;
        // With no display found for the window, the primary display is used.
        var workArea = DisplayArea.GetFromWindowId(app.Id, DisplayAreaFallback.Primary).WorkArea;
        // The width is the requested shot width capped at the work area's width. The height always
        // fills the work area.
        app.MoveAndResize(new RectInt32(
            workArea.X,
            workArea.Y,
            Math.Min(ShotWidth, workArea.Width),
            workArea.Height));
        var presenter = app.Presenter as OverlappedPresenter;
        if (presenter is not null)
        {
            presenter.IsAlwaysOnTop = true;
        }

        var ui = settings.Window.DispatcherQueue;
        settings.Window.Activate();

        // Capture once the content has loaded.
        if (settings.Window.Content is FrameworkElement content && !content.IsLoaded)
        {
            content.Loaded += (_, _) => Capture(settings, page, ui, app, rectFile!);
        }
        else
        {
            Capture(settings, page, ui, app, rectFile!);
        }
    }

    private static void Capture(
        SettingsWindow settings,
        string page,
        DispatcherQueue ui,
        AppWindow app,
        string rectFile)
    {
        _ = Task.Run(async () =>
        {
            // After a second the page is opened again and the window reactivated, so the chosen
            // tab and agent show once the window is up.
            await Task.Delay(TimeSpan.FromSeconds(1));
            ui.TryEnqueue(() =>
            {
                settings.Open(page, ShotAgent, false);
                settings.Window.Activate();
            });
            // Three more seconds let the reopened page render before any scroll or measurement.
            await Task.Delay(TimeSpan.FromSeconds(3));

            // With VELTARO_SHOT_SCROLL set, scroll the page by the requested
            // offset and let it settle before the rectangle is written.
            if (Scroll is { } scroll)
            {
                ui.TryEnqueue(() => settings.ShotScroll(page, scroll));
                await Task.Delay(TimeSpan.FromSeconds(1));
            }

            // The rectangle is read after the scroll wait, so it reflects the window as it will be
            // captured.
            ui.TryEnqueue(() =>
            {
                var position = app.Position;
                var size = app.Size;
                System.IO.File.WriteAllText(rectFile, $"{position.X} {position.Y} {size.Width} {size.Height}");
            });

            // Leave the harness time to capture, then exit.
            await Task.Delay(TimeSpan.FromSeconds(12));
            // Twelve seconds after the rectangle is written, the process exits with code 0.
            Environment.Exit(0);
        });
    }
}

/// <summary>
/// The settings window's sidebar tabs, keyed by the stable tags already
/// used for startup routing, together with the page each tab shows.
/// </summary>
internal static class SettingsTabs
{
    public static SettingsPage PageFor(string tag) => tag switch
    {
        "general" => SettingsPage.General,
        "check-setup" => SettingsPage.CheckSetup,
        "keypad" => SettingsPage.Keypad,
        "appearance" => SettingsPage.Appearance,
        "agents" => SettingsPage.Agents,
        "remote" => SettingsPage.Remote,
        "account" => SettingsPage.Account,
        "license" => SettingsPage.License,
        "developer" => SettingsPage.Developer,
        "about" => SettingsPage.About,
        _ => throw new ArgumentOutOfRangeException(nameof(tag), tag, "no Settings page for this tab"),
    };

    /// <summary>
    /// This holds every tag PageFor knows. The sidebar shows a filtered subset of these.
    /// </summary>
    public static readonly string[] Tags =
        ["general", "check-setup", "keypad", "appearance", "agents", "remote", "account", "license", "developer", "about"];
}

/// <summary>
/// One sidebar row: a stable tag, a Segoe icon glyph and its label.
/// </summary>
internal sealed record SettingsSidebarItem(string Tag, string Glyph, string Title);

/// <summary>
/// The sidebar model: the tabs with their glyphs. Remote Hosts shows only
/// where it is allowed, enterprise builds have no Account tab, and the
/// Developer tab shows only for owner developers outside enterprise.
/// </summary>
internal static class SettingsSidebar
{
    public static IReadOnlyList<SettingsSidebarItem> Items(bool enterprise, bool remoteAllowed, bool ownerDeveloper)
    {
        // The fixed tabs come first, then the optional ones in a set order, and About is always
        // last.
        var items = new List<SettingsSidebarItem>
        {
            new("general", "\uE713", "General"),
            new("check-setup", "\uE930", "Check setup"),
            new("keypad", "\uE8A9", "Keypad"),
            new("appearance", "\uE790", "Appearance"),
            new("agents", "\uE716", "Agents"),
        };
        if (remoteAllowed)
        {
            items.Add(new("remote", "\uE773", "Remote Hosts"));
        }

        if (!enterprise)
        {
            items.Add(new("account", "\uE77B", "Account"));
        }

        items.Add(new("license", "\uE73E", "Licence"));

        // Enterprise builds never get the Developer tab, even for owner developers.
        if (!enterprise && ownerDeveloper)
        {
            items.Add(new("developer", "\uEC7A", "Developer"));
        }

        items.Add(new("about", "\uE946", "About"));
        return items;
    }

    /// <summary>
    /// The footer label beneath the sidebar: the running build's version,
    /// or "dev" when there is none.
    /// </summary>
    public static string VersionLine(string version) =>
        string.IsNullOrWhiteSpace(version) ? "dev" : version;

    /// <summary>
    /// The lookup builds the sidebar with every optional tab enabled, so any known tag except About
    /// is found. An unknown tag throws from First.
    /// </summary>
    public static string? Title(string tag) =>
        tag == "about" ? null : Items(false, true, true).First(i => i.Tag == tag).Title;

    public static string? Subtitle(string tag) => tag switch
    {
        "general" => "Startup, the tray and the Veltaro menu, and shortcuts.",
        "check-setup" => "What Veltaro sees on this computer, in plain words.",
        "keypad" => "Your keypad and your phones, and what their keys do.",
        "appearance" => "How sessions look on the keys.",
        "remote" => "Sessions from other machines, over SSH.",
        "account" => "Your Veltaro account on this computer.",
        "agents" => "Which agents put sessions on the keys, and how each one connects.",
        "license" => "Your licence, and where to enter a key.",
        "developer" => "Features and diagnostics for development.",
        _ => null,
    };
}

/// <summary>
/// The keypad card's pure copy model: the seized text and the summary that
/// counts sessions and those waiting on a decision.
/// </summary>
internal static class KeypadCardCopy
{
    public const string Seized = "Veltaro has the keypad. Each key is one session in its agent's colour; the hub key counts what is waiting.";

    /// <summary>
    /// The seized card's one-line summary: "3 sessions · 1 waiting"
    /// ("1 session · 0 waiting" for a single idle session).
    /// </summary>
    public static string Summary(int sessions, int waiting) =>
        (sessions == 1 ? "1 session" : sessions + " sessions") + " · " + waiting + " waiting";

    /// <summary>
    /// How many statuses await a decision (Permission or Question).
    /// </summary>
    public static int Waiting(IEnumerable<string> statuses) =>
        statuses.Count(s => s is "Permission" or "Question");
}

/// <summary>
/// The Developer sidebar card's pure copy and readout models, shown to
/// owner developers only.
/// </summary>
internal static class DeveloperTabModel
{
    public const string DeveloperModeValue = "On";

    public const string DeveloperModeCaption =
        "On while an account with developer access is signed in on this computer.";

    public const string DemoSessionsCaption =
        "Replaces the keypad, the Veltaro menu and the phone with a "
        + "marketing scene's sample sessions so the same shots can be re-captured whenever the UI changes. "
        + "Real sessions keep running and return when it is off; nothing pressed here reaches an agent. "
        + "The tray looks the same as with real sessions. Off after every restart.";

    /// <summary>
    /// Whether the Developer sidebar card (and its tab) appears at all:
    /// owner developers only, no licence consulted.
    /// </summary>
    public static bool ShowsDeveloperSections(bool ownerDeveloperMode) => ownerDeveloperMode;

    /// <summary>
    /// The keypad's performance readouts, with a placeholder where a timing
    /// has no value yet.
    /// </summary>
    public static IReadOnlyList<Readout> KeypadReadouts(HeroReadouts r)
    {
        // Seconds are shown as milliseconds with one decimal, so 0.0123 gives "12.3 ms". A missing
        // value shows a dash.
        string Ms(double? seconds) => seconds is { } s
            ? (s * 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " ms"
            : "–";
        return
        [
            new("Render", Ms(r.RenderP50Seconds), "per frame"),
            new("USB ack", Ms(r.AckLatencySeconds), "per key"),
            new("Frames superseded", r.Superseded.ToString(System.Globalization.CultureInfo.InvariantCulture), "of " + r.Committed.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            new("Frame rate", r.KeypadFps.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " fps", "on the keypad"),
        ];
    }

    public readonly record struct Readout(string Label, string Value, string Unit);
}
