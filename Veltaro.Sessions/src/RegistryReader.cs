namespace Veltaro.Sessions;

using System.Text.Json;

/// <summary>
/// One row of the session registry, decoded from a registry JSON file. Immutable; only
/// <see cref="Name"/> is mutable. Do NOT turn this record into a mutable class.
/// </summary>
/// <remarks><see cref="IsBackground"/> is computed from <see cref="Kind"/>.</remarks>
public sealed record RegistryRow
{
    /// <summary>Host session id.</summary>
    public required string SessionID { get; init; }

    /// <summary>OS process id of the hosting terminal/agent process.</summary>
    public int? Pid { get; init; }

    /// <summary>User-chosen or generated session name.</summary>
    public string? Name { get; set; }

    /// <summary>Extension-reported human-readable status string.</summary>
    public string? Status { get; init; }

    /// <summary>Sub-label naming what a waiting session is waiting for.</summary>
    public string? WaitingFor { get; init; }

    /// <summary>Defaults to "interactive" while reading older/partial rows that lack the field.</summary>
    public string Kind { get; init; } = "interactive";

    /// <summary>Explicit codex engine-state word ("running"/"idle"); absent in most rows.</summary>
    public string? State { get; init; }

    /// <summary>Codex entrypoint ("cli"/"exec"/"vscode") or an opaque value carried through unchanged.</summary>
    public string? Entrypoint { get; init; }

    /// <summary>Last-known working directory.</summary>
    public string? Cwd { get; init; }

    public DateTimeOffset? StatusUpdatedAt { get; init; }

    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>Owning host session id when this row's session is one of its sub-agents, else null.</summary>
    public string? HostSessionID { get; init; }

    public bool IsBackground => Kind == "background";
}

/// <summary>
/// Decodes one registry JSON file. Tolerant by design: malformed JSON, a missing sessionId or a
/// non-object document yield null.
/// </summary>
public static class RegistryParser
{
    /// <param name="fallbackPID">The host's recent pid for this session (rows may carry no pid of their own).</param>
    public static RegistryRow? Row(byte[] data, int? fallbackPID = null)
    {
        // A parse failure is reported as a null row rather than thrown, so one corrupt registry
        // file cannot abort a scan of the others.
        JsonValue json;
        try { json = JsonValue.Parse(data); }
        catch (JsonException) { return null; }
        return Row(json, fallbackPID);
    }

    /// <inheritdoc cref="Row(byte[], int?)"/>
    /// <param name="json">Root of the registry envelope.</param>
    public static RegistryRow? Row(JsonValue json, int? fallbackPID = null)
    {
        // Arrays, strings and numbers at the root are rejected here; only an object envelope can
        // carry a sessionId.
        if (json.Obj == null) return null;
        if (HookPayload.NonEmpty(json["sessionId"]?.Str) is not { } sessionId) return null;
        // A missing, zero or negative pid in the row falls back to the caller's pid, which is
        // filtered again below so a non-positive fallback also ends as null.
        var pid = json["pid"]?.IntValue is { } p && p > 0 ? p : fallbackPID;
        return new RegistryRow
        {
            SessionID = sessionId,
            Pid = pid is > 0 ? pid : null,
            Name = SessionName(json["name"]?.Str),
            Status = HookPayload.NonEmpty(json["status"]?.Str),
            WaitingFor = HookPayload.NonEmpty(json["waitingFor"]?.Str),
            Kind = HookPayload.NonEmpty(json["kind"]?.Str) ?? "interactive",
            State = HookPayload.NonEmpty(json["state"]?.Str),
            Entrypoint = HookPayload.NonEmpty(json["entrypoint"]?.Str),
            Cwd = HookPayload.NonEmpty(json["cwd"]?.Str),
            StatusUpdatedAt = DateFromMilliseconds(json["statusUpdatedAt"]),
            StartedAt = DateFromMilliseconds(json["startedAt"]),
            HostSessionID = HookPayload.NonEmpty(json["hostSessionId"]?.Str)
        };
    }

    /// <summary>Normalize "NonEmpty(name)": a generated "claude-&lt;digits&gt;" default name becomes null.</summary>
    private static string? SessionName(string? value)
    {
        // A name like "claude-123" is dropped, but "claude-" alone or "claude-12a" is kept as
        // given.
        if (HookPayload.NonEmpty(value) is not { } n) return null;
        if (n.StartsWith("claude-", StringComparison.Ordinal))
        {
            var tail = n["claude-".Length..];
            if (tail.Length > 0 && tail.All(c => c is >= '0' and <= '9')) return null;
        }
        return n;
    }

    private static DateTimeOffset? DateFromMilliseconds(JsonValue? value)
    {
        // NaN and infinities are rejected before the cast, because converting them to long gives
        // no meaningful instant.
        if (value?.DoubleValue is not { } ms || !double.IsFinite(ms)) return null;
        // Fractional milliseconds are truncated, so 1700000000000.9 becomes 1700000000000.
        try { return DateTimeOffset.FromUnixTimeMilliseconds((long)ms); }
        catch (ArgumentOutOfRangeException) { return null; }
    }
}
