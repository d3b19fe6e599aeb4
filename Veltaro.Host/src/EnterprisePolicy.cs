/*
 * Exposes enterprise policy settings as typed, validated values and reports when they change.
 * Properties read raw values through Read and fall back to defaults when nothing is set. Refresh
 * packs every exposed value, including all display keys and the license key, into one JSON string
 * and raises Changed only when that string differs from the previous one. The constructor runs
 * Refresh once, then a timer repeats it every second until Dispose.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Security.Principal;
using Microsoft.Win32;

namespace Veltaro.Host;

public sealed class EnterprisePolicy : IDisposable
{
    public const string RegistryPath = @"SOFTWARE\Policies\Veltaro\Enterprise";
    public static readonly string[] DisplayKeys = {
        "autoTakeOverOnLaunch", "onboardingDone", "keyActionsEnabled",
        "showBackgroundSessions", "disabledAgents", "recencyMinutes",
        "lockedMode", "idleDimMinutes", "targetFPS", "brightness",
        "agentHues", "oneAlarmColour", "keyGlyphs", "providerAppIcons",
        "adapterAPIEnabled", "allowedExternalAgents", "allowedExternalFingerprints",
        "trayWaitingDot", "trayWaitingCount", "toggleHotKey", "menuHotKey",
        "pressAction", "popoverTileStyle", "popoverLayout", "remoteHosts",
        "remoteCodexHomes"
    };

    private readonly Timer timer;
    private string previous = "";
    public event Action? Changed;

    public EnterprisePolicy()
    {
        // No handler can be attached yet, so this first call only records the baseline.
        Refresh();
        timer = new Timer(_ => Refresh(), null, 1000, 1000);
    }

    private static object? Read(string name, bool perUser = false)
        => null;

    /// <summary>
    /// Only an int of 0 or 1 counts as a setting. A missing value yields absent, but any other type
    /// or number yields false even when absent is true; for example, raw 2 gives false.
    /// </summary>
    public static bool Boolean(string name, bool absent = false, bool perUser = false)
        => Read(name, perUser) is not { } raw ? absent : raw is int value && value is 0 or 1 ? value == 1 : false;

    private static string[] Strings(string name) => Read(name) is string[] value ? value : Array.Empty<string>();
    public bool RemoteHostsAllowed => Boolean("RemoteHostsAllowed", true);
    public static object? PolicyValue(string name) => Read(name);
    public static bool RemoteHostsPermitted() => Boolean("RemoteHostsAllowed", true);
    public static bool UpdateChecksPermitted() => Boolean("updateChecks", true);
    /// <summary>
    /// Who owns launch at login by policy, as the settings notice names it; null while the user
    /// does.
    /// </summary>
    public static string? LaunchAtLoginOwner() => Read("LaunchAtLoginOwner") as string;
    /// <summary>The sentence that follows the owner in the settings notice.</summary>
    public static string LaunchAtLoginOwnerCaption => "Ask your administrator to change it.";
    public bool PhonePairingEnabled => Boolean("PhonePairingEnabled", false, true);
    /// <summary>
    /// Requires the flag to be on, a non-empty user list in which every entry is a valid SID, and
    /// the current user's SID in that list, ignoring case. A null user SID never matches.
    /// </summary>
    public bool DeveloperModeAllowed => Boolean("DeveloperModeAllowed") && Strings("DeveloperModeAllowedUsers").Length > 0 && Strings("DeveloperModeAllowedUsers").All(ValidSid) && Strings("DeveloperModeAllowedUsers").Contains(WindowsIdentity.GetCurrent().User?.Value, StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Non-canonical spellings fail too, because the parsed SID's text must equal the input
    /// exactly.
    /// </summary>
    private static bool ValidSid(string value) { try { return new System.Security.Principal.SecurityIdentifier(value).Value == value; } catch (ArgumentException) { return false; } }
    public bool DeveloperModeAllowApprovals => DeveloperModeAllowed && Boolean("DeveloperModeAllowApprovals");
    public bool DeveloperModeAllowSnapshots => DeveloperModeAllowed && Boolean("DeveloperModeAllowSnapshots");
    /// <summary>
    /// All or nothing: one unrecognised name, as in { "spawn", "foo" }, empties the whole list
    /// instead of filtering it.
    /// </summary>
    public string[] EnterpriseAllowedFeatures { get { var v = Strings("EnterpriseAllowedFeatures"); return v.All(x => x == "spawn" || x == "sharedMemory" || x == "crosstalk") ? v : Array.Empty<string>(); } }
    /// <summary>
    /// Names outside DisplayKeys, compared case-sensitively, yield null without any read.
    /// </summary>
    public static object? DisplayValue(string name) => DisplayKeys.Contains(name, StringComparer.Ordinal) ? Read(name, true) : null;

    public void Refresh()
    {
        var current = System.Text.Json.JsonSerializer.Serialize(new { RemoteHostsAllowed, PhonePairingEnabled, DeveloperModeAllowed, DeveloperModeAllowApprovals, DeveloperModeAllowSnapshots, EnterpriseAllowedFeatures, licenseKey = PolicyValue("licenseKey") as string, display = DisplayKeys.ToDictionary(x => x, DisplayValue) });
        if (current == previous)
            return;

        previous = current;
        Changed?.Invoke();
    }

    public void Dispose() => timer.Dispose();
}
