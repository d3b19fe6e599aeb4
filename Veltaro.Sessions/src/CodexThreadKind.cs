namespace Veltaro.Sessions;

/// <summary>
/// Whether a Codex thread is a real user-driven session or a machine-spawned
/// child (a subagent _review/_compact/_fork, or one delegated to an
/// agent-team sibling).
///
/// Codex Desktop records this in two places: rollout line 0 and the SQLite
/// "source" column. Both hold the current JSON object for subagents and in
/// every sampled real user session, but older databases and captures may
/// store either layer as a bare string — e.g.
/// {"subagent":{"thread_spawn":{"parent_thread_id":"…"}}} for a thread_spawn
/// child, "vscode" for an everyday session, "exec"/"cli" for other surfaces.
/// From folds any non-blank string to User(source) so no consumer can leave a
/// raw layer unparsed; a string embedding a JSON object is classified as that
/// object.
/// </summary>
public sealed record CodexThreadKind
{
    /// <summary>
    /// Stored as a byte; the order of the values is not used for ranking anywhere shown.
    /// </summary>
    public enum Case : byte { User, Subagent, Other }

    public Case Kind { get; }
    public string? Source { get; }   // User: the trimmed source layer text
    public string? ParentID { get; }   // Subagent (thread_spawn)

    CodexThreadKind(Case kind, string? source, string? parentID)
        => (Kind, Source, ParentID) = (kind, source, parentID);

    public static CodexThreadKind User(string source) => new(Case.User, source, null);
    public static CodexThreadKind Subagent(string? parentID) => new(Case.Subagent, null, parentID);

    /// <summary>Metadata present, no recognized subagent shape — a never-prompted
    /// thread, a newer non-subagent source, or an unreadable row. Deliberately
    /// not user: a metadata read that fails after the session header was written
    /// decodes to this, and a pending subagent could then surface as an
    /// interactive waiting row or continue a real session's queue.</summary>
    public static readonly CodexThreadKind Other = new(Case.Other, null, null);

    /// <summary>
    /// Only the User case passes; both Subagent and Other are treated as non-interactive.
    /// </summary>
    public bool IsUser => Kind == Case.User;

    /// <summary>Reads either source-layer shape: the bare-string wire (every
    /// non-blank string means user — the known subagent wire forms arrive as nested
    /// objects and are classified in the JSON branch, not here) and the
    /// nested object (subagent.thread_spawn is the only non-user shape in
    /// any Codex build that has been observed).</summary>
    public static CodexThreadKind From(JsonValue? source)
    {
        if (source?.Str is { } text)
        {
            // Only spaces and tabs are trimmed; newlines and other whitespace stay in the stored
            // source text.
            var trimmed = text.Trim([' ', '\t']);
            // Defensive layering: a bare string EMBEDDING subagent JSON (rows
            // re-encoded by older tooling) — as a row-level fold this outranks
            // the user rule. Legitimate JSON strings never reach here: Jsonl
            // and the sqlite value accessor decode them at the access point.
            if (trimmed.StartsWith('{') && TryParse(trimmed) is { } j) return From(j);
            // A blank or whitespace-only string counts as metadata with no known shape, never as a
            // user session with an empty source.
            return trimmed.Length == 0 ? Other : User(trimmed);
        }
        if (source?.Tag is JsonValue.TagKind.Object)
        {
            // An object without a subagent key is Other, not User, so an object-shaped source
            // never yields a user session.
            var sub = source["subagent"];
            if (sub is null) return Other;
            var spawn = sub["thread_spawn"];
            // A thread_spawn with a missing or empty parent still counts as Subagent, with a null
            // ParentID.
            return spawn is null ? Other
                : Subagent(HookPayload.NonEmpty(spawn["parent_thread_id"]?.Str));
        }
        return Other;
    }

    /// <summary>Folds the row's two kind layers over the same contradiction
    /// rule CodexDesktopIdentity applies to the visibility pair: a nested
    /// subagent in source wins over an explicit user in thread_source (a
    /// lagging synthesized value); any real thread_source overrides an ambient
    /// source layer — only an ABSENT thread_source leaves source
    /// authoritative. Consumers (the SQLite metadata row, the
    /// codex-turn-coordinator helper) fold through this before building
    /// CodexThreadMeta, so no caller has to re-derive the rule.</summary>
    public static CodexThreadKind From(JsonValue? source, JsonValue? threadSource)
    {
        var kind = From(source);
        // Only a user reading can be downgraded; a subagent or Other result from source is
        // returned whatever threadSource says. A thread_source that is present but not the string
        // "user", including a non-string value, turns user into Other.
        if (kind.IsUser && threadSource is { Tag: not JsonValue.TagKind.Null } && threadSource.Str != "user") return Other;
        return kind;
    }

    static JsonValue? TryParse(string text)
    {
        // Only JSON syntax errors are caught; other exceptions from parsing still propagate to the
        // caller.
        try { return JsonValue.Parse(text); } catch (System.Text.Json.JsonException) { return null; }
    }
}

/// <summary>
/// The decision-relevant subset of Codex's per-thread metadata — identity,
/// cwd, the surface originator, and the session class — present in EVERY
/// source that knows it: DB row cwd/source, the rollout's first JSON line,
/// the remote discovery payload. A thread with no meta in hand is
/// classification-unknown, never user: producers must only populate these
/// fields from sources that actually read them.
/// </summary>
public sealed record CodexThreadMeta(
    string? Id,
    string? Cwd,
    string? Originator,
    CodexThreadKind Kind,
    string? CliVersion);
