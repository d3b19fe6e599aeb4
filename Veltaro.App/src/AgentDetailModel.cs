using Veltaro.Host;
using Veltaro.Sessions;

namespace Veltaro.App;

/// <summary>
/// Pure text and decisions for the settings panel's adapter sections, with no WinUI
/// dependency.
/// </summary>
public static class AgentDetailModel
{
    /// <summary>The plugin's variant id for the enterprise or the consumer build.</summary>
    public static string MacVariantId(bool enterprise) => enterprise ? "veltaro-enterprise" : "veltaro";

    public const string AppVersion = "1.4.2";

    /// <summary>The single-line origin beside the adapter name: Built-in for un-removable rows, External otherwise.</summary>
    public static string HeaderOriginLine(bool builtIn, string version) =>
        (builtIn ? "Built-in" : "External") + "  ·  adapter " + version;

    /// <summary>Two rows for Kimi Code callouts, labels sentence case with first letter capital.</summary>
    public static IReadOnlyList<(string Label, string Value)> KimiCodeCallouts(KimiServerStatus status) => new[]
    {
        ("Kimi server", KimiServerStatusText.Text(status)),
        ("Optional hooks", "Hooks are optional: they add a compacting state and slightly earlier updates. "
            + "They never approve or deny anything. Session state and text already work without them."),
    };

    public const string AntigravityCaption =
        "Conversations come from the local Antigravity desktop app, with live text. A tap opens Antigravity. "
        + "Supported questions can be answered from the keypad. If an Antigravity update changes how it talks "
        + "to Veltaro, live text and keypad answers stop until Veltaro catches up. Other requests stay in "
        + "Antigravity.";

    /// <summary>Whether a Kimi server is running for this home, for the panel's status line.</summary>
    public static KimiServerStatus KimiServerStatusFor(string home) =>
        new KimiCodeServerManager(home).DiscoverInstances().Count > 0
            ? KimiServerStatus.RunningCompatible
            : KimiServerStatus.NoServer;

    public const string KimiCodeCaption =
        "Sessions come from Kimi Code's files on this computer, with live text. A tap brings the session's terminal "
        + "or Kimi window to the front. Keypad answers work only for sessions in Kimi's own server (kimi web, kimi rc, or a "
        + "terminal session handed over with /rc); every other Kimi session shows its state, and you answer it on the computer. "
        + "Kimi's server API is experimental: if a Kimi update changes it, keypad answers stop until Veltaro catches up, and "
        + "sessions still show.";

    /// <summary>Codex's native note differs from Claude: a key waits only on a real permission request.</summary>
    public const string CodexNativeWaitingCaption =
        "Waiting comes from Codex itself: a key shows waiting only while Codex really asks you.";

    /// <summary>
    /// Desktop Codex questions are supported; other answers stay on screen.
    /// </summary>
    public const string CodexQuestionsHint =
        "Supported desktop Codex questions can be answered from the keypad. Other answers stay on screen.";

    public const string CodexEngineAddressTitle = "Terminal engine address";

    public const string CodexEngineAddressCaption =
        "Blank covers the default shared daemon. Desktop chats are read from the running Codex app automatically. "
        + "Unreachable or incompatible engines show activity only.";

    public const string CodexEngineAddressPlaceholder = "unix:///C:/path/to/socket or ws://localhost:port";

    public const string CodexEngineRestartNote =
        "Restart Veltaro after changing this address. Veltaro never starts or resumes Codex work.";

    public const string ZCodeCalloutText =
        "Veltaro follows ZCode tasks from their files. Nothing to set up: start a task in ZCode and it gets a key.";

    public static string ZCodeCalloutTitle(string zcodeHome = "~/.zcode") =>
        "Reads " + zcodeHome + ", one hook for keypad approvals";

    /// <summary>Marks the base hue section.</summary>
    public const string ColourSectionTitle = "Colour";

    /// <summary>The section's right-hand note.</summary>
    public const string ColourSectionTrailing = "base hue";

    /// <summary>The button that clears the user's hue.</summary>
    public const string ResetToDefault = "Reset to default";

    /// <summary>
    /// The keep-out arc stated in the picker: errors own red, so the ring skips it.
    /// </summary>
    public const string ColourErrorArcHint = "346° to 76° is kept for errors; the ring skips it.";

    /// <summary>
    /// Where on the ring the waiting colour changes side.
    /// </summary>
    public const string ColourSeamHint = "Near the tick at 210° the waiting colour changes side.";

    /// <summary>"119°": the hue in whole degrees.</summary>
    public static string HueDegrees(double hue) => $"{hue:0}°";

    /// <summary>"default" when the hue is the recipe's stock one; otherwise the stock value.</summary>
    public static string HueDefaultLabel(bool isDefault, double defaultHue) =>
        isDefault ? "default" : $"default {defaultHue:0}°";

    /// <summary>A swatch colour as #rrggbb, the form ColourSwatchRows writes; a dash for none.</summary>
    public static string HexColour((byte R, byte G, byte B)? rgb) =>
        rgb is { } c ? $"#{c.R:x2}{c.G:x2}{c.B:x2}" : "–";

    /// <summary>
    /// The five state swatches, one per entry of <see cref="ColourSwatches"/>, with their colour in hex.
    /// </summary>
    public static IReadOnlyList<(string Title, string Hex, string? Note)> ColourSwatchRows(
        Func<string, uint> glow)
    {
        // Maps each swatch title to the state key the glow lookup expects. Any title not listed,
        // including "Error", falls through to "error", so a new entry in ColourSwatches needs a
        // case here or it shows the error colour.
        string StateOf(string name) => name switch
        {
            "Working" => "thinking",
            "Waiting" => "waitingPermission",
            "Question" => "waitingQuestion",
            "Done" => "done",
            _ => "error",
        };
        var rows = new List<(string, string, string?)>();
        foreach (var (name, note) in ColourSwatches)
            rows.Add((name, $"#{glow(StateOf(name)):x6}", note));
        return rows;
    }

    /// <summary>
    /// The Colour card's heading, caption and labels, depending on whether the adapter sets
    /// its own state colours and whether the user has picked a hue.
    /// </summary>
    public static AgentColourCardModel ColourCard(AgentDescriptor descriptor, double? userHue)
    {
        // An empty States collection counts the same as none: only at least one entry makes the
        // adapter's colours custom.
        var custom = descriptor.Palette.States is { Count: > 0 };
        // Once the user moves the ring we use the recipe, not the adapter's exact state colours.
        string? caption = !custom ? null
            : userHue is null
                ? "This adapter sets its own state colours. Drag the hue ring to use one hue for every state. "
                  + "Error always stays red."
                : "Using your hue instead of the adapter's state colours.";
        // The heading reads "Adapter colours" only while the adapter's own colours are in use;
        // once a hue is picked it falls back to "base hue". The reset button restores adapter
        // colours rather than a stock hue when the adapter has its own.
        return new AgentColourCardModel(
            custom && userHue is null ? "Adapter colours" : ColourSectionTrailing,
            caption,
            custom ? "Use adapter colours" : ResetToDefault,
            custom ? "Error (fixed)" : "Error",
            custom ? null : "fixed");
    }

    /// <summary>
    /// What kind of own colours the banner says this adapter includes, the icon named whenever
    /// it has one. Null when it sends neither.
    /// </summary>
    public static string? AccessBannerHint(bool hasCustomIcon, AdapterPaletteSpec palette)
    {
        bool hasCustomColours = palette.States is { Count: > 0 };
        return (hasCustomIcon, hasCustomColours) switch
        {
            (true, true) => "Includes its own icon and state colours",
            (true, false) => "Includes its own icon",
            (false, true) => "Includes its own state colours",
            (false, false) => null,
        };
    }

    /// <summary>
    /// Tooltip on each preview swatch. Null when the adapter sends no state colours and
    /// everything follows its base hue, so there is nothing to single out.
    /// </summary>
    public static string? SwatchTooltip(
        AdapterPaletteSpec adapterPalette,
        SessionActivity activity,
        AdapterPaletteSpec? previewPalette = null)
    {
        // Without adapter state colours every swatch follows the base hue, so no tooltip is shown,
        // even when a preview palette is passed.
        if (adapterPalette.States is not { Count: > 0 }) return null;
        // The preview palette, when given, decides which states are singled out; the adapter
        // palette only decides whether tooltips appear at all.
        return (previewPalette ?? adapterPalette).EffectiveStateColor(activity) != null
            ? "Set by this adapter"
            : "From this adapter's base hue";
    }

    /// <summary>
    /// A row takes its drawn icon only when provider icons are on and the adapter sent one.
    /// Built-ins and adapters that send none fall back to the provider mark.
    /// </summary>
    public static bool ShowRowIcon(byte[]? png56, bool providerAppIcons) =>
        providerAppIcons && ShowBannerOrHeaderIcon(png56);

    /// <summary>
    /// Built-ins and an adapter without an icon show their provider mark. Non-built-ins that
    /// sent an icon show theirs.
    /// </summary>
    public static bool ShowBannerOrHeaderIcon(byte[]? png56) => png56 is { Length: > 0 };

    public static string IntegrationTitle(string displayName, bool claude, bool optionalHooks, bool installed, bool needsRestart, bool toolFound)
    {
        var noun = claude ? "Plugin" : "Hooks";
        // Optional hooks that are not installed are not an error state, so this wins over the "not
        // found" check below.
        if (optionalHooks && !installed) return "Optional hooks";
        // Installed takes precedence over tool detection: a removed tool still reads as installed
        // while the hooks remain.
        if (installed) return needsRestart ? $"{noun} installed, restart sessions" : $"{noun} installed";
        if (!toolFound) return $"{displayName} not found";
        return $"{noun} not installed";
    }

    public static string IntegrationLine(string id, string displayName, bool installed, bool needsRestart, bool toolFound, int hooks, string version)
    {
        var claude = id == "claude";
        if (installed && needsRestart) return "open sessions load it after a restart";
        // Non-breaking spaces keep the count and version on one line. Word joiners around each dot
        // stop a break inside the version, so "1.4.2" stays whole.
        if (installed) return $"{hooks}\u00A0hooks\u00A0· {(claude ? "plugin" : "hook\u00A0set")}\u00A0{version.Replace(".", "\u2060.\u2060")}";
        if (!toolFound && claude) return "install Claude Code, then come back";
        if (!toolFound) return $"install the {displayName} app, then come back";
        // The newline splits the caption into two fixed lines in the panel.
        if (id == "antigravity") return $"Add model metadata\nand lifecycle signals";
        if (!claude) return "Add a compacting state\nand slightly earlier updates";
        return $"adds {hooks} hooks for live text\nRemove\u00A0undoes\u00A0it";
    }

    public static string IntegrationTitle(string displayName, bool claude, bool optionalHooks, bool installed, bool needsRestart, bool toolFound, bool outdated)
    {
        // Only an outdated integration changes the title; otherwise this defers to the overload
        // without the flag.
        if (!outdated) return IntegrationTitle(displayName, claude, optionalHooks, installed, needsRestart, toolFound);
        if (!claude) return "Hooks out of date";
        return "Plugin out of date";
    }

    public static string IntegrationLine(string id, string displayName, bool installed, bool needsRestart, bool toolFound, int hooks, string version, bool outdated, string? outdatedReason)
    {
        if (!outdated) return IntegrationLine(id, displayName, installed, needsRestart, toolFound, hooks, version);
        // A specific reason from the caller beats the adapter's generic outdated message; an empty
        // string counts as no reason.
        if (!string.IsNullOrEmpty(outdatedReason)) return outdatedReason;
        return IntegrationOutdated.Message(id);
    }

    /// <summary>The Adapters list pill: activity while sessions run, otherwise a plain status.</summary>
    public static string ListPill(bool enabled, int waiting, int live, bool readsOnly, bool optionalHooks, bool installed, bool outdated)
    {
        // Order sets priority: off beats everything, then waiting sessions, then live ones.
        // Outdated shows only when nothing runs.
        if (!enabled) return "Off";
        if (waiting > 0) return "Waiting for you";
        if (live > 0) return "Live · " + (live == 1 ? "1 session" : $"{live} sessions");
        // Read-only adapters install nothing, so they can never need an update.
        if (outdated && !readsOnly) return "Needs update";
        if (readsOnly || optionalHooks) return "Zero-install";
        return installed ? "Installed" : "Not installed";
    }

    /// <summary>
    /// The Adapters list's orb: thinking while sessions run, waiting when out of date,
    /// idle when usable, offline otherwise.
    /// </summary>
    public static SessionActivity ListOrbActivity(bool enabled, int live, bool readsOnly, bool optionalHooks, bool installed, bool outdated, bool toolFound)
    {
        if (!enabled) return SessionActivity.Offline;
        if (live > 0) return SessionActivity.Thinking;
        // An outdated integration borrows the waiting-for-approval orb to draw the eye; it runs in
        // the same order as ListPill.
        if (outdated && !readsOnly) return SessionActivity.WaitingPermission;
        // The orb stays idle when the tool is found even if nothing is installed; it goes offline
        // only when nothing is usable.
        return readsOnly || optionalHooks || installed || toolFound ? SessionActivity.Idle : SessionActivity.Offline;
    }

    public static CodexTrustNote TrustNote(bool installed, bool needsReview, bool hooksDelivering)
    {
        // A needed review outranks delivery: hooks that report delivering but need review still
        // show the Review note.
        if (!installed) return CodexTrustNote.ZeroInstall;
        if (!needsReview) return hooksDelivering ? CodexTrustNote.Delivering : CodexTrustNote.Installed;
        return CodexTrustNote.Review;
    }

    public static (string Title, string Body, IReadOnlyList<string> Steps, string? Action) TrustCallout(CodexTrustNote note, int hookCount)
    {
        switch (note)
        {
            case CodexTrustNote.Delivering:
                return ("Optional hooks trusted and delivering",
                        "The optional hooks add a compacting state and slightly earlier updates. If you edit or reinstall them, Codex asks you to review them again.",
                        [], null);
            case CodexTrustNote.Installed:
                return ("Optional hooks installed",
                        "The optional hooks add a compacting state and slightly earlier updates. They report here with the next Codex turn; review them in Codex if they have not been trusted.",
                        [], null);
            case CodexTrustNote.Review:
                return ($"Trust the Veltaro hooks in Codex",
                        "Hooks are optional: they add a compacting state and slightly earlier updates. Codex runs new or changed hooks only after you review them. Session state and text already work without them.",
                        ["Open Codex › Settings › Hooks.", $"Review the {hookCount} Veltaro hooks and trust them.", "Send a prompt to check that the optional hooks are delivering."],
                        "Open Codex");
            default:
                return ("Ready with nothing to install",
                        "Veltaro reads Codex thread files and Codex’s own signals. Optional hooks add a compacting state and slightly earlier updates; text comes from the thread files.",
                        [], null);
        }
    }

    /// <summary>The privacy sentence for an adapter; empty for an unknown adapter without a name.</summary>
    public static string PrivacyLine(string id, string? externalName = null) => id switch
    {
        "claude" =>
            "The plugin sends session events over a private pipe on this computer. Prompts, tool input and tool output "
            + "are dropped on arrival and never stored.",
        "codex" =>
            "Optional hooks send session events over a private pipe on this computer only when installed. Veltaro reads "
            + "thread files and native status from an already running local Codex server. An explicit server address can "
            + "use loopback WebSocket. It never starts or resumes work, changes Codex config.toml, or trusts hooks for you.",
        "zcode" =>
            "Veltaro reads ZCode's task files without changing them. Task text and titles stay on this computer. One hook in "
            + "~/.zcode/cli/config.json sends permission requests over a private pipe on this computer.",
        "kimi-code" =>
            "To answer through Kimi's server, Veltaro reads the server's access token from your Kimi Code folder and uses it "
            + "only for that connection on this computer. Veltaro never logs, copies or sends the token, and never puts it in "
            + "a link. It never starts or stops a Kimi server and never changes the token.",
        _ => externalName != null
            ? externalName + " sends its sessions over a private pipe on this computer. Regenerate the Adapter API token "
              + "to cut off every adapter at once."
            : "",
    };

    /// <summary>Registration warnings turned into plain notes, each shown once.</summary>
    public static IReadOnlyList<string> RegistrationNotes(IEnumerable<string> warnings)
    {
        // Matches warnings shaped "unknown field 'x' ignored" and pulls out x. An empty name
        // yields no note.
        const string unknownPrefix = "unknown field '";
        const string unknownSuffix = "' ignored";
        var notes = new List<string>();
        foreach (var warning in warnings)
        {
            string? note = null;
            if (warning.StartsWith(unknownPrefix, StringComparison.Ordinal) && warning.EndsWith(unknownSuffix, StringComparison.Ordinal))
            {
                // Removes both the prefix and the suffix lengths. The StartsWith and EndsWith
                // checks guarantee the length cannot go negative.
                var field = warning.Substring(unknownPrefix.Length, warning.Length - unknownSuffix.Length - unknownPrefix.Length);
                note = field.Length == 0 ? null : "Ignored unknown field: " + field;
            }
            else if (StartsWithAny(warning, "baseHue ", "attentionHue "))
                note = "Colour adjusted to keep states distinct";
            else if (StartsWithAny(warning, "gamut:", "wcag:", "salience guard:"))
                note = "Colour adjusted for contrast";
            else if (StartsWithAny(warning, "proximity:", "salience:", "attention:"))
                note = "Choose a different attention colour for clarity";
            // Linear dedupe keeps the first-seen order of the notes; the lists are small.
            if (note != null && !notes.Contains(note))
                notes.Add(note);
        }
        return notes;
    }

    /// <summary>A user-added adapter's notes: its registration warnings plus the palette's attention findings.</summary>
    public static IReadOnlyList<string> ExternalRegistrationNotes(IEnumerable<string> warnings, AgentDescriptor descriptor, double? userHue)
    {
        // Only attention-related palette findings are added, so they merge and dedupe with the
        // matching registration warnings.
        var paletteNotes = OrbPalette.Make(descriptor.PaletteSpec(userHue)).Notes
            .Where(n => StartsWithAny(n, "proximity:", "salience:", "attention:"));
        return RegistrationNotes(warnings.Concat(paletteNotes));
    }

    /// <summary>The one-word state of the discovery file.</summary>
    public static string DiscoveryStatusWord(bool enabled, bool serving, bool waitingForSocket)
    {
        // Serving wins even when disabled, so a file already written still reads "written".
        if (serving) return "written";
        if (waitingForSocket) return "waiting for socket";
        return enabled ? "starting" : "off";
    }

    /// <summary>
    /// Ordinal comparison keeps prefix matching independent of culture.
    /// </summary>
    private static bool StartsWithAny(string text, params string[] prefixes)
    {
        foreach (var prefix in prefixes)
            if (text.StartsWith(prefix, StringComparison.Ordinal)) return true;
        return false;
    }

    // State colours of the Adapters page's preview swatches.
    public static readonly (string Title, string? Note)[] ColourSwatches =
    [
        ("Working", null),
        ("Waiting", null),
        ("Question", null),
        ("Done", null),
        ("Error", "fixed"),
    ];

    // The adapter header's three fixed orb labels.
    public static readonly string[] HeaderOrbLabels = ["Working", "Waiting", "Done"];
}

/// <summary>What the colour card shows: its heading and the explanation above the preview.</summary>
public sealed record AgentColourCardModel(
    string SectionTrailing,
    string? Caption,
    string ResetTitle,
    string ErrorSwatchTitle,
    string? ErrorSwatchNote);
