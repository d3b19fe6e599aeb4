/*
 * Validates user feedback, serializes it to JSON and builds a mailto fallback. The FeedbackPayload
 * constructor trims and checks the message, email and machine hash, replaces a malformed version
 * with "dev", then measures the serialized body against the size limit. FromJson rebuilds a
 * payload through that same constructor, so JSON read back is checked again by the same rules.
 * FeedbackDiagnostics adds an optional nested "diagnostics" object, and FeedbackErrorText turns
 * each FeedbackError into text for the user.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Veltaro.PhonePad;

namespace Veltaro.Host;

public sealed partial record FeedbackDiagnostics
{
    public required string AppVersion { get; init; }
    public required string AppBuild { get; init; }
    public required string OsVersion { get; init; }
    public required bool KeypadConnected { get; init; }
    public required string[] EnabledAgents { get; init; }
    public required (bool AutoTakeOverOnLaunch, bool KeyActionsEnabled,
        bool ShowBackgroundSessions, bool HandoverOnSleep) Settings { get; init; }
    /// <summary>
    /// OsVersion is written under "macos_version", and FromJson reads that same key, so a rename
    /// must change both places.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["app_version"] = AppVersion,
        ["app_build"] = AppBuild,
        ["macos_version"] = OsVersion,
        ["keypad_connected"] = KeypadConnected,
        ["enabled_agents"] = new JsonArray(EnabledAgents.Select(value => (JsonNode)value).ToArray()),
        ["settings"] = new JsonObject
        {
            ["auto_take_over_on_launch"] = Settings.AutoTakeOverOnLaunch,
            ["key_actions_enabled"] = Settings.KeyActionsEnabled,
            ["show_background_sessions"] = Settings.ShowBackgroundSessions,
            ["handover_on_sleep"] = Settings.HandoverOnSleep
        }
    };
}

public static class FeedbackErrorText
{
    /// <summary>
    /// Every code not listed, PayloadTooLarge included, falls to the size message; the 4,000 and 16
    /// KB figures match the constructor's checks.
    /// </summary>
    public static string Describe(FeedbackError error) => error switch
    {
        FeedbackError.InvalidMessage => "Write a message between 1 and 4,000 characters.",
        FeedbackError.InvalidEmail => "Enter a valid email address, or leave it empty.",
        FeedbackError.InvalidMachineHash => "The feedback identifier is unavailable. Please use email.",
        FeedbackError.QueueFull => "There are 20 queued messages. Please use email or wait for them to send.",
        _ => "Feedback exceeds 16 KB. Shorten the message or leave out diagnostics.",
    };
}

public sealed partial class FeedbackPayload
{
    /// <summary>
    /// The limit is compared with the UTF-8 byte count of the indented Body text, so indentation
    /// and JSON escaping count toward it.
    /// </summary>
    public const int MaxBodyBytes = 16_384;
    public string Id { get; }
    public string Source { get; } = "app";
    public FeedbackKind Kind { get; }
    public string Message { get; }
    public string? Email { get; }
    public string AppVersion { get; }
    public string MachineHash { get; }
    public FeedbackDiagnostics? Diagnostics { get; }

    public FeedbackPayload(
        FeedbackKind kind,
        string message,
        string email,
        string appVersion,
        string machineHash,
        FeedbackDiagnostics? diagnostics = null,
        string? id = null)
    {
        var text = message.Trim();
        // Length is counted in text elements, so an emoji built from several code points counts as
        // one. A message of 4,000 such emoji passes here but can still fail the later byte check.
        // Because && binds tighter than ||, the test rejects control characters other than
        // newline, tab and carriage return, or DEL.
        if (text.Length == 0 || new StringInfo(text).LengthInTextElements > 4000 ||
            text.Any(c => char.IsControl(c) && c != '\n' && c != '\t' && c != '\r' || c == '\u007F'))
            throw new FeedbackException(FeedbackError.InvalidMessage);
        var normalizedEmail = email.Trim();
        // An empty email is allowed and stored as null; otherwise it must be at most 254 UTF-8
        // bytes and match EmailPattern.
        if (normalizedEmail.Length > 0 &&
            (Encoding.UTF8.GetByteCount(normalizedEmail) > 254 || !EmailPattern().IsMatch(normalizedEmail)))
            throw new FeedbackException(FeedbackError.InvalidEmail);
        // The hash must be exactly 22 characters from the URL-safe base64 alphabet and is not
        // trimmed first.
        if (!Regex.IsMatch(machineHash, "^[A-Za-z0-9_-]{22}$"))
            throw new FeedbackException(FeedbackError.InvalidMachineHash);
        // FromJson passes the stored id so a payload keeps its identity; new payloads get a fresh
        // lowercase GUID.
        Id = id ?? Guid.NewGuid().ToString().ToLowerInvariant();
        Kind = kind;
        Message = text;
        Email = normalizedEmail.Length == 0 ? null : normalizedEmail;
        AppVersion = SafeVersion(appVersion);
        MachineHash = machineHash;
        Diagnostics = diagnostics;
        // The size check comes last because Body reads every property assigned above.
        if (Encoding.UTF8.GetByteCount(Body()) > MaxBodyBytes)
            throw new FeedbackException(FeedbackError.PayloadTooLarge);
    }

    public static string SafeVersion(string value)
    {
        // "1.4.2-beta.1" is kept, while "1.4", "v1.4.2" or anything longer than 64 characters
        // becomes "dev" instead of throwing.
        if (value.Length > 64 || !Regex.IsMatch(value, "^\\d+\\.\\d+\\.\\d+(-[a-z0-9.]+)?$"))
            return "dev";
        return value;
    }

    public JsonObject ToJson()
    {
        var node = new JsonObject
        {
            ["id"] = Id, ["source"] = Source, ["kind"] = FeedbackKindExtensions.Wire(Kind),
            ["message"] = Message, ["app_version"] = AppVersion, ["machine_hash"] = MachineHash
        };
        // Absent email or diagnostics leave their keys out entirely rather than writing null.
        if (Email is not null) node["email"] = Email;
        if (Diagnostics is not null) node["diagnostics"] = Diagnostics.ToJson();
        return node;
    }

    public string Body() => CanonicalJson.Serialize(ToJson(), true, "  ");

    public Uri? MailtoUri()
    {
        var builder = new StringBuilder();
        builder.Append("mailto:feedback@support.example?subject=");
        builder.Append(Uri.EscapeDataString("Veltaro feedback: " + FeedbackKindExtensions.Wire(Kind)));
        builder.Append("&body=");
        builder.Append(Uri.EscapeDataString(Body()));
        // The whole JSON body is percent-encoded into the link, and null is returned if
        // Uri.TryCreate rejects the result.
        return Uri.TryCreate(builder.ToString(), UriKind.Absolute, out var uri) ? uri : null;
    }

    public static FeedbackPayload FromJson(JsonObject node)
    {
        // A missing or unknown kind maps to Other rather than failing.
        var kind = (string?)node["kind"] switch
        {
            "bug" => FeedbackKind.Bug,
            "idea" => FeedbackKind.Idea,
            "complaint" => FeedbackKind.Complaint,
            _ => FeedbackKind.Other
        };
        var payload = new FeedbackPayload(
            kind, (string)node["message"]!, (string?)node["email"] ?? "",
            (string)node["app_version"]!, (string)node["machine_hash"]!,
            node["diagnostics"] is JsonObject diagnostics
                ? new FeedbackDiagnostics
                {
                    AppVersion = (string)diagnostics["app_version"]!,
                    AppBuild = (string)diagnostics["app_build"]!,
                    OsVersion = (string)diagnostics["macos_version"]!,
                    KeypadConnected = (bool)diagnostics["keypad_connected"]!,
                    EnabledAgents = [.. ((JsonArray?)diagnostics["enabled_agents"] ?? []).Select(value => (string)value!)],
                    Settings = ((bool)diagnostics["settings"]!["auto_take_over_on_launch"]!,
                        (bool)diagnostics["settings"]!["key_actions_enabled"]!,
                        (bool)diagnostics["settings"]!["show_background_sessions"]!,
                        (bool)diagnostics["settings"]!["handover_on_sleep"]!)
                }
                : null,
            (string)node["id"]!);
        return payload;
    }

    /// <summary>
    /// The local part allows the listed symbol characters, and the domain needs at least two labels
    /// separated by dots.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9.!#$%&'*+/=?^_`{|}~-]+@[A-Za-z0-9-]+(\\.[A-Za-z0-9-]+)+$")]
    private static partial Regex EmailPattern();
}

public sealed partial class FeedbackException : Exception
{
    /// <summary>
    /// Describe in FeedbackErrorText turns this code into the text shown to the user.
    /// </summary>
    public FeedbackError Error { get; }
}
