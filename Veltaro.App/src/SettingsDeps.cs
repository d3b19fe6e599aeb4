using Microsoft.UI;
using Veltaro.Host;
using Veltaro.Host.Licensing;
using Windows.UI;

namespace Veltaro.App;

// The seam between the pinned settings sections and the built-in host feature
// controllers. Shared — the tray menu and the settings window are driven from
// the same sources, so a change made in one is reflected in the other by
// construction.

/// <summary>
/// Builds a WinUI colour from its byte components — the
/// single palette-literal seam, so the rest of the UI stays free of
/// windows.ui.color ceremony.
/// </summary>
internal static class Colour {
    /// <summary>
    /// Alpha comes first, as in ARGB hex notation, so a colour given as 0xFF3366CC maps to
    /// Argb(0xFF, 0x33, 0x66, 0xCC). An alpha of 0 is fully transparent.
    /// </summary>
    public static Color Argb(byte a, byte r, byte g, byte b) =>
        new() { A = a, R = r, G = g, B = b };
}

/// <summary>Everything a settings section reads or acts on.</summary>
internal sealed class SettingsDeps {
    /// <summary>
    /// Every required member must be set in the object initializer, or construction fails to
    /// compile. A section can therefore rely on each dependency being assigned.
    /// </summary>
    required public HostService Host { get; init; }
    required public AppSettingsStore Prefs { get; init; }
    required public LaunchAtLogin Login { get; init; }
    required public EnterprisePolicy Policy { get; init; }

    // The built-in feature controllers — the same sources the tray menu uses.
    required public AccountController Account { get; init; }
    required public AccountLicenceActivation AccountLicence { get; init; }
    required public SettingsSyncController Sync { get; init; }
    required public WindowsSettingsStore TelemetrySettings { get; init; }
    required public TelemetryController Telemetry { get; init; }
    required public FeedbackQueue FeedbackQueue { get; init; }
    required public UpdateController Updates { get; init; }
    required public BetaGateController Gate { get; init; }
    required public LicenseBootstrap Licence { get; init; }
    /// <summary>
    /// These are delegates, not values, so each read gets the current state rather than whatever
    /// held when the settings window was built.
    /// </summary>
    required public Func<bool> FreeBeta { get; init; }
    required public Func<LicenceVerdict> LicenceVerdict { get; init; }

    // Free-trial wind-down: the last-known trial banner and the per-device
    // dismiss, shared with the tray so the two surfaces never disagree.
    required public Func<TrialBanner?> TrialBanner { get; init; }
    /// <summary>
    /// A dismissal through here is shared with the tray, so both surfaces hide the banner.
    /// </summary>
    required public Action DismissTrialBanner { get; init; }

    // Opens the browser to an offer's purchase page; null unless the brand
    // carries offers (the Licence section then lists nothing).
    public Action<OfferEntry>? RequestOffer { get; init; }
}
