/*
 * Wraps a SessionTracker, feeds it hook payloads from local JSON, held HTTP events and remote
 * hosts, and turns its SessionSnapshot records into AgentSession rows with a composite id, a
 * display status and a palette. Palette preferences are kept in fields and turned into two
 * dictionaries by RefreshPalettes. Project reads the key-mode dictionary through PaletteFor each
 * time it runs, so snapshots taken after SetPalettePreferences use the new colours. Both
 * constructors start the tracker. Paging delegates to PadLayoutPlanner, eight keys per page.
 */
using System.Text.Json;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// A session as the pad draws it.
public record AgentSession(
    string Id, string Title, string Status, string Model, string Tool, long Updated,
    string Agent = "claude", string Host = "local", int Slot = 0
) {
    /// The agent's declared palette, carried on the snapshot.
    [System.Text.Json.Serialization.JsonIgnore]
    public AdapterPaletteSpec Palette { get; init; }

    /// <summary>
    /// True for any host string other than exactly "local", including an empty one.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsRemote => Host != "local";
}

public sealed class Sessions
{
    private readonly SessionTracker tracker;
    private bool oneAlarmColour;
    private ColourKeysBy colourKeysBy;
    private IReadOnlyDictionary<string, double> hues = new Dictionary<string, double>();
    private StateColours stateColours = StateColours.Defaults;
    /// <summary>
    /// Built from an empty hue map with one-alarm off, so PaletteFor has a table to consult before
    /// SetPalettePreferences is first called.
    /// </summary>
    private Dictionary<AgentKind, AdapterPaletteSpec> palettes =
        AgentPalettes.Make(new Dictionary<AgentKind, double>(), oneAlarmColour: false);

    // Identity-mode palettes, computed alongside the key-mode palettes.
    private Dictionary<AgentKind, AdapterPaletteSpec> identityPalettes =
        AgentPalettes.Make(new Dictionary<AgentKind, double>(), oneAlarmColour: false);

    public Sessions()
    {
        // Reads the Claude config directory and sweeps adapters once a second.
        tracker = new SessionTracker(
            claudeConfigDirectory: ClaudeTranscript.ConfigDirectory(),
            adapterSweepEvery: TimeSpan.FromSeconds(1));
        tracker.Start(new SessionTrackingConfiguration());
    }

    /// <summary>
    /// Takes a tracker from outside and starts it, just as the default constructor does.
    /// </summary>
    internal Sessions(SessionTracker tracker)
    {
        this.tracker = tracker;
        tracker.Start(new SessionTrackingConfiguration());
    }

    public AgentSession[] Snapshot()
        => tracker.Sessions.Select(Project).ToArray();

    /// <summary>
    /// Filters on the projected view but returns the raw snapshots, so the predicate can test the
    /// composite Id or status text while callers keep tracker data.
    /// </summary>
    public SessionSnapshot[] SnapshotWhere(Func<AgentSession, bool> keep)
        => tracker.Sessions.Where(s => keep(Project(s))).ToArray();

    public void SetPalettePreferences(
        IReadOnlyDictionary<string, double> agentHues,
        bool oneAlarm,
        ColourKeysBy mode = ColourKeysBy.Agent,
        StateColours? colours = null)
    {
        // Copies the map, so later edits to the caller's dictionary do not reach the palettes.
        hues = new Dictionary<string, double>(agentHues);
        oneAlarmColour = oneAlarm;
        colourKeysBy = mode;
        // A null argument resets to the defaults rather than keeping the previous colours.
        stateColours = colours ?? StateColours.Defaults;
        RefreshPalettes();
    }

    /// Recomputes palettes only from the preferences and external adapter
    /// metadata; tracker snapshots never influence identity colours.
    public void RefreshPalettes()
    {
        var hue = hues.ToDictionary(kv => new AgentKind(kv.Key), kv => kv.Value);
        // External adapters known at call time are included. Adapters that appear later have no
        // entry until the next refresh and fall through to PaletteFor's fallbacks.
        var drawable = AgentPalettes.Drawable(tracker.ExternalAdapters);
        identityPalettes = AgentPalettes.Make(hue, oneAlarmColour, drawable);
        palettes = AgentPalettes.KeyPalettes(colourKeysBy, stateColours, hue, oneAlarmColour, drawable);
    }

    /// Returns the palette to project onto a session. When no per-agent palette has been configured,
    /// falls back to the state palette in state mode, otherwise to the adapter's built-in default.
    public AdapterPaletteSpec PaletteFor(AgentKind agent)
    {
        // For example, with the mode set to State and no entry for the agent, the result is
        // StateMode(stateColours).
        if (palettes.TryGetValue(agent, out var p)) { return p; }
        return colourKeysBy == ColourKeysBy.State
            ? AdapterPaletteSpec.StateMode(stateColours)
            : AdapterPaletteSpec.BuiltInDefault(agent);
    }

    /// Identity-mode palette for the agent, falling back to the adapter's built-in default.
    public AdapterPaletteSpec IdentityPaletteFor(AgentKind agent)
    {
        return identityPalettes.TryGetValue(agent, out var p)
            ? p
            : AdapterPaletteSpec.BuiltInDefault(agent);
    }

    /// One page of up to eight padKeys sessions.
    public AgentSession[] Page(int page)
        => PadPage(page).Select(Project).ToArray();

    public SessionSnapshot[] PadPage(int page)
    {
        var sessions = tracker.Sessions;
        var count = PadLayoutPlanner.PageCount(sessions);
        // Out-of-range pages are clamped: with 3 pages, page 5 becomes 2 and page -1 becomes 0.
        var clamped = Math.Clamp(page, 0, count - 1);
        // Asks the planner for each of the eight keys and drops empty ones, so the result holds 0
        // to 8 sessions in key order.
        return Enumerable.Range(0, 8)
            .Select(key => PadLayoutPlanner.SessionAtKey(key, clamped, sessions))
            .Where(s => s != null)
            .Select(s => s!)
            .ToArray();
    }

    public int PageCount => PadLayoutPlanner.PageCount(tracker.Sessions);

    public AgentSession? Apply(string json)
    {
        // JsonDocument.Parse throws on malformed text, and nothing here catches the exception.
        using var doc = JsonDocument.Parse(json);
        // This path always validates event names and defaults to the claude agent; rejected
        // payloads return null, which callers skip.
        return Apply(doc.RootElement, "local", "claude", true);
    }

    /// HTTP events: the agent names itself via `veltaro_agent`. The event is applied as a
    /// `PermissionRequest`, and the returned session is the resulting tile.
    public AgentSession? ApplyHeld(string agent, string payload)
    {
        using var doc = JsonDocument.Parse(payload);
        // Roots that are not JSON objects return null without touching the tracker.
        return doc.RootElement.ValueKind != JsonValueKind.Object
            ? null
            : Apply(doc.RootElement, "local", agent, false, "PermissionRequest");
    }

    public SessionTracker Tracker => tracker;

    /// A remote event, routed by the host it names.
    public AgentSession? ApplyRemote(RemoteHookEvent incoming)
    {
        using var doc = JsonDocument.Parse(incoming.Payload.GetRawText());
        // Host, agent and event name come from the envelope, and that name overrides any
        // hook_event_name in the payload.
        return Apply(doc.RootElement, incoming.Host, incoming.Agent, false, incoming.Name);
    }

    /// Applies one hook payload to the tracker and returns the projected session, if any.
    private AgentSession? Apply(
        JsonElement root,
        string host,
        string defaultAgent,
        bool validateEvents = false,
        string? nameOverride = null)
    {
        // Returns "" for missing or non-string properties, so a numeric session_id counts as
        // absent.
        string S(string k) => root.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() ?? "" : "";

        var eventName = nameOverride ?? S("hook_event_name");
        var agent = S("veltaro_agent");
        // A veltaro_agent field in the payload takes precedence over the caller's default.
        if (agent.Length == 0) { agent = defaultAgent; }
        var rawId = S("session_id");
        // Empty ids and ids longer than 1024 characters are rejected before any decoding.
        if (rawId.Length == 0 || rawId.Length > 1024) { return null; }
        // Gate only wrapper-accepted payloads.
        if (eventName == "VeltaroRollout" && agent != "codex") { return null; }
        // Claude events are checked against ClaudeHooks.Events and other agents against
        // AgentHooks.Events. VeltaroRollout skips the list check because of the codex gate above.
        if (validateEvents && eventName != "VeltaroRollout"
            && !(agent == "claude"
                ? ClaudeHooks.Events
                : AgentHooks.Events(agent)).Contains(eventName))
        {
            return null;
        }
        // The root is re-serialized to UTF-8 bytes, which is the form both decoders take.
        var rawPayload = JsonSerializer.SerializeToUtf8Bytes(root);

        if (agent == "kimi-code")
        {
            // Kimi-code events are accepted only from the local host with a non-empty event name,
            // and use their own decoder.
            if (host != "local" || eventName.Length == 0 ||
                !KimiCodeHookPayload.Decode(
                    rawPayload,
                    eventName,
                    DateTimeOffset.UtcNow,
                    out HookEvent? kimiEvent,
                    out _) ||
                kimiEvent is null)
            {
                return null;
            }
            tracker.Ingest(kimiEvent);
            // Returns null if the tracker holds no session with this host, kind and raw id after
            // ingesting.
            SessionSnapshot? kimiSession = tracker.Sessions.FirstOrDefault(
                s => s.Host == host && s.Agent == AgentKind.KimiCode && s.Id == rawId);
            return kimiSession is null ? null : Project(kimiSession);
        }

        if (!HookPayload.Decode(
            rawPayload,
            eventName.Length == 0 ? null : eventName,
            host,
            DateTimeOffset.UtcNow,
            Agent(agent),
            out HookEvent? sessionEvent,
            out _) || sessionEvent is null)
        {
            return null;
        }
        var normalized = sessionEvent;
        if (eventName == "VeltaroRollout")
        {
            // Keeps the VeltaroRollout name on the decoded event.
            normalized = normalized with { Name = new HookEventName("VeltaroRollout") };
        }
        // Events that carry an AgentID are still ingested, but they produce no tile.
        if (normalized.AgentID != null)
        {
            tracker.Ingest(normalized);
            return null;
        }
        tracker.Ingest(normalized);
        SessionSnapshot? session = tracker.Sessions.FirstOrDefault(
            s => s.Host == host && s.Agent == Agent(agent) && s.Id == rawId);
        return session is null ? null : Project(session);
    }

    /// <summary>
    /// Any other string, including "claude", maps to ClaudeCode.
    /// </summary>
    private static AgentKind Agent(string id) => id switch {
        "codex" => AgentKind.Codex,
        "zcode" => AgentKind.ZCode,
        "antigravity" => AgentKind.Antigravity,
        "kimi-code" => AgentKind.KimiCode,
        _ => AgentKind.ClaudeCode
    };

    /// Wire identifier for each agent kind. External kinds surface their `RawValue` directly.
    private static string AgentId(AgentKind agent) => agent.RawValue switch {
        "codex" => "codex",
        "zcode" => "zcode",
        "antigravity" => "antigravity",
        "kimi-code" => "kimi-code",
        _ when agent.IsExternal => agent.RawValue,
        _ => "claude"
    };

    /// <summary>
    /// WaitingPermission shows as "Permission" and WaitingQuestion as "Question". Unlisted
    /// activities show "Idle".
    /// </summary>
    private static string StatusOf(SessionActivity activity) => activity switch {
        SessionActivity.Starting => "Starting",
        SessionActivity.Thinking => "Thinking",
        SessionActivity.Tool => "Tool",
        SessionActivity.Streaming => "Streaming",
        SessionActivity.WaitingPermission => "Permission",
        SessionActivity.WaitingQuestion => "Question",
        SessionActivity.Done => "Done",
        SessionActivity.Error => "Error",
        SessionActivity.Compacting => "Compacting",
        SessionActivity.Offline => "Offline",
        _ => "Idle"
    };

    /// <summary>
    /// Local ids look like "claude:abc" and remote ones like "box:codex:abc". Tool falls back from
    /// ToolLabel to StatusDetail to "".
    /// </summary>
    private AgentSession Project(SessionSnapshot s) => new(
        (s.Host == "local" ? "" : s.Host + ":") + AgentId(s.Agent) + ":" + s.Id,
        s.Title,
        StatusOf(s.Activity),
        s.Model ?? "",
        s.ToolLabel ?? s.StatusDetail ?? "",
        s.LastEventAt.ToUnixTimeMilliseconds(),
        Sessions.AgentId(s.Agent),
        s.Host,
        s.Slot) { Palette = PaletteFor(s.Agent) };

    public void SetHostConnected(string host, bool connected)
    {
        tracker.SetRemoteHost(host, connected);
    }

    public void NoteKeypadInput()
    {
        tracker.NotePadInput();
    }

    /// <summary>
    /// Forwards to the tracker, since this class keeps no timer of its own.
    /// </summary>
    public void Tick()
    {
        tracker.Tick();
    }
}
