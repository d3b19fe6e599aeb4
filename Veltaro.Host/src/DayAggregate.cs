/*
 * Accumulates one UTC day of usage telemetry in memory and turns it into two JSON shapes: a capped
 * upload payload and a full state record that FromJson reads back. Callers start from Fresh or
 * FromJson, feed samples to AddMinute (which also runs Observe to record hashed session ids), bump
 * named counters through CountUi, CountError, CountApproval and RecordDecision, then call Payload
 * to report or ToJson to persist. Minute counters that AddMinute bumps saturate at 1440 and the
 * other bumped counts at 100000. Model rows are keyed "agent|model", and ModelKey bounds how many
 * of them are created.
 */
namespace Veltaro.Host;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

public sealed class DayAggregate
{
    /// <summary>
    /// Ceiling for session, concurrency and counter totals; Bump, Full and Payload clamp to it
    /// rather than letting values grow or overflow.
    /// </summary>
    public const int MaxCount = 100000;
    /// <summary>
    /// Ceiling for minute counters: 24 hours times 60 minutes, so a day can never report more
    /// minutes than it has.
    /// </summary>
    public const int MaxMinutes = 1440;
    public required string Day { get; init; }
    public required TelemetryEnvironment Environment { get; set; }
    /// <summary>
    /// Only "state" is kept as-is by Payload, ToJson and FromJson; any other value is written and
    /// read back as "agent".
    /// </summary>
    public string ColourKeysBy { get; set; } = "agent";
    public string? KeypadModel { get; set; }
    public int MinConnected { get; set; }
    public int MinDriven { get; set; }
    public int Starts { get; set; }
    public int MinRunning { get; set; }
    public int MinBusy { get; set; }
    public int Unclean { get; set; }
    public int ExternalAllowed { get; set; }
    public int ExternalBusyMin { get; set; }
    /// <summary>
    /// Keyed by canonical wire id; session sets hold hashed ids from Hash, never raw session ids.
    /// </summary>
    public Dictionary<string, AgentDay> Agents { get; set; } = new();
    public HashSet<string> ExternalSessions { get; set; } = new();
    /// <summary>
    /// Keys are "agent|model"; ModelKey only creates a new key while fewer than 16 entries exist,
    /// and otherwise folds models into that agent's "other" entry.
    /// </summary>
    public Dictionary<string, ModelDay> Models { get; set; } = new();
    public Dictionary<string, int> Ui { get; set; } = new();
    public Dictionary<string, int> Approvals { get; set; } = new();
    public Dictionary<string, int> Errors { get; set; } = new();
    /// <summary>
    /// Payload emits exactly these keys (zero when unset), so counters recorded under other names
    /// are persisted by ToJson but never reported.
    /// </summary>
    public static readonly string[] UiKeys = { "popover", "settings", "onboarding", "focus", "subagents", "hotkeyToggle", "hotkeyMenu" };
    public static readonly string[] ApprovalKeys = { "shown", "allow", "deny", "questions" };
    public static readonly string[] ErrorKeys = { "keypadOpen", "keypadWrite", "hookServer", "integrationInstall", "betaFetch", "adapterRejected", "render", "other" };

    /// <summary>
    /// Seeds an empty row for every built-in so payloads carry all built-in agents even when none
    /// of them ran that day.
    /// </summary>
    public static DayAggregate Fresh(string day, TelemetryEnvironment environment) => new() { Day = day, Environment = environment, Agents = BuiltInDays() };
    static Dictionary<string, AgentDay> BuiltInDays() => TelemetryAgents.BuiltIns.ToDictionary(id => id, _ => new AgentDay());
    /// <summary>
    /// Get-or-create: a missing key gets a new ModelDay that is stored before being returned.
    /// </summary>
    ModelDay Model(string key) => Models.TryGetValue(key, out var existing) ? existing : Models[key] = new ModelDay();

    public void Observe(IEnumerable<AgentSession> sessions)
    {
        // `external` is disjoint from the built-ins by construction: a name
        // that canonicalises onto a built-in is that row, never bucketed off
        // its configured name.
        foreach (var s in sessions)
        {
            // Sessions are tracked only by this truncated hash, so repeated observations of the
            // same id count once in the HashSet.
            var sid = Hash(s.Id);
            // Agents that do not canonicalise onto a built-in only contribute their hashed id to
            // the external set; their models are not recorded.
            if (TelemetryAgents.BuiltIns.Contains(TelemetryAgents.WireId(s.Agent)))
            {
                var canonical = TelemetryAgents.WireId(s.Agent);
                // TryAdd guards against an Agents dictionary replaced through the setter or loaded
                // without this built-in.
                Agents.TryAdd(canonical, new AgentDay());
                Agents[canonical].Sessions.Add(sid);
                var m = ModelName.Normalize(s.Model);
                // The model is dropped when it does not normalise or when ModelKey returns null
                // because the model table is full and this agent owns no entry to demote.
                if (m != null) { var key = ModelKey(canonical, m); if (key != null) Model(key).Sessions.Add(sid); }
            }
            else ExternalSessions.Add(sid);
        }
    }

    public void AddMinute(TelemetrySample sample)
    {
        // Each call counts as one minute, saturating at MaxMinutes so an over-long day stays at
        // 1440.
        void Bump(Action<int> set, int current) => set(Math.Min(current + 1, MaxMinutes));
        Observe(sample.Sessions);
        // Running minutes rise on every sample; busy minutes only when at least one session of any
        // agent is busy.
        Bump(value => MinRunning = value, MinRunning);
        if (sample.Sessions.Any(s => TelemetryAgents.IsBusy(s.Status))) Bump(value => MinBusy = value, MinBusy);
        if (sample.KeypadConnected)
        {
            Bump(value => MinConnected = value, MinConnected);
            KeypadModel = "046d:c354"; // fixed VID:PID constant — never device identity
        }
        if (sample.KeypadDriven) Bump(value => MinDriven = value, MinDriven);
        foreach (var builtIn in TelemetryAgents.BuiltIns)
        {
            var rows = sample.Sessions.Where(s => TelemetryAgents.WireId(s.Agent) == builtIn).ToArray();
            Agents.TryAdd(builtIn, new AgentDay());
            var day = Agents[builtIn];
            // Enabled and (below) ExternalAllowed reflect only the latest sample, unlike the
            // counters, which accumulate.
            day.Enabled = sample.EnabledAgents.Select(TelemetryAgents.WireId).Contains(builtIn);
            // Keeps the day's peak of non-Offline sessions; for example samples with 2, 5 then 3
            // such rows leave 5.
            day.MaxConcurrent = Math.Min(Math.Max(day.MaxConcurrent, rows.Count(s => s.Status != "Offline")), MaxCount);
            if (rows.Any(s => TelemetryAgents.IsBusy(s.Status))) day.BusyMin = Math.Min(day.BusyMin + 1, MaxMinutes);
            // Distinct keeps two busy sessions on the same model from adding two minutes; each
            // model gains at most one minute per sample.
            foreach (var modelKey in rows.Where(s => TelemetryAgents.IsBusy(s.Status)).Select(s => ModelName.Normalize(s.Model)).OfType<string>().Distinct())
                { var key = ModelKey(builtIn, modelKey); if (key != null) Model(key).BusyMin = Math.Min(Model(key).BusyMin + 1, MaxMinutes); }
        }
        // Clamped into 0..MaxCount so a negative or huge sample value cannot reach the payload.
        ExternalAllowed = Math.Clamp(sample.AllowedExternal, 0, MaxCount);
        if (sample.Sessions.Any(s => !TelemetryAgents.BuiltIns.Contains(TelemetryAgents.WireId(s.Agent)) && TelemetryAgents.IsBusy(s.Status))) ExternalBusyMin = Math.Min(ExternalBusyMin + 1, MaxMinutes);
    }
    public void CountUi(string counter) => Bump(Ui, counter);
    public void CountError(string counter) => Bump(Errors, counter);
    public void RecordDecision(bool allow) => Bump(Approvals, allow ? "allow" : "deny");
    public void CountApproval(string key) => Bump(Approvals, key);
    static void Bump(Dictionary<string, int> dict, string key) => dict[key] = Math.Min(dict.GetValueOrDefault(key) + 1, MaxCount);
    /// <summary>
    /// Returns the key under which a model should be counted, or null to drop it. Example with 16
    /// entries and none for "a|y": "a|y" is redirected to "a|other"; if that does not exist, agent
    /// a's entry with the fewest sessions (ties broken by key order) is renamed to "a|other",
    /// keeping its data, so the count stays 16.
    /// </summary>
    string? ModelKey(string agent, string model)
    {
        static string Key(string a, string m) => a + "|" + m;
        if (Models.ContainsKey(Key(agent, model)) || Models.Count < 16) return Key(agent, model);
        var other = Key(agent, "other");
        if (Models.ContainsKey(other)) return other;
        var demoted = Models.Where(pair => pair.Key.StartsWith(agent + "|", StringComparison.Ordinal))
            .OrderBy(pair => pair.Value.Sessions.Count).ThenBy(pair => pair.Key).FirstOrDefault();
        if (demoted.Key == null) return null;
        Models.Remove(demoted.Key); Models[other] = demoted.Value; return other;
    }
    /// <summary>
    /// SHA-256 of the UTF-8 bytes, keeping the first 16 hex characters (64 bits) in lowercase.
    /// </summary>
    public static string Hash(string value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)))[..16].ToLowerInvariant();
    /// <summary>
    /// Converting to UTC first makes the day boundary independent of the machine's time zone.
    /// </summary>
    public static string UtcDay(DateTimeOffset now) => now.ToUniversalTime().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    public JsonObject Payload(string mid, string idSrc, bool partial, bool dev, bool blocked)
    {
        var app = new JsonObject { ["ver"] = Environment.AppVersion };
        if (Environment.HasReleaseBuildNumber) app["build"] = Environment.Build;
        var agents = new JsonObject();
        foreach (var id in TelemetryAgents.BuiltIns)
        {
            // Built-ins missing from Agents are reported as all-zero rows instead of being
            // omitted.
            var d = Agents.GetValueOrDefault(id) ?? new AgentDay();
            agents[id] = new JsonObject { ["enabled"] = d.Enabled, ["sessions"] = Math.Min(d.Sessions.Count, MaxCount), ["maxConcurrent"] = d.MaxConcurrent, ["busyMin"] = d.BusyMin, ["subagents"] = Math.Min(d.Subagents.Count, MaxCount) };
        }
        agents["external"] = new JsonObject { ["allowed"] = ExternalAllowed, ["sessions"] = Math.Min(ExternalSessions.Count, MaxCount), ["busyMin"] = ExternalBusyMin };
        var models = new JsonArray();
        foreach (var (key, value) in Models.OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            // Splits on the first '|' only, so any further '|' stays inside the model name.
            var split = key.Split('|', 2);
            models.Add(new JsonObject { ["agent"] = split[0], ["model"] = split[1], ["sessions"] = Math.Min(value.Sessions.Count, MaxCount), ["busyMin"] = value.BusyMin });
        }
        var node = new JsonObject
        {
            ["v"] = 1, ["mid"] = mid, ["idSrc"] = idSrc, ["day"] = Day, ["partial"] = partial,
            ["app"] = app,
            ["os"] = new JsonObject { ["name"] = "windows", ["ver"] = Environment.OsVersion, ["arch"] = Environment.Arch, ["lang"] = Environment.Lang },
            ["keypad"] = new JsonObject { ["model"] = KeypadModel, ["minConnected"] = MinConnected, ["minDriven"] = MinDriven },
            ["use"] = new JsonObject { ["starts"] = Math.Min(Starts, MaxCount), ["minRunning"] = MinRunning, ["minBusy"] = MinBusy, ["unclean"] = Math.Min(Unclean, MaxCount) },
            ["agents"] = agents,
            ["models"] = models,
            ["ui"] = Full(Ui, UiKeys), ["approvals"] = Full(Approvals, ApprovalKeys), ["errors"] = Full(Errors, ErrorKeys),
            ["settings"] = new JsonObject { ["colourKeysBy"] = ColourKeysBy == "state" ? "state" : "agent" }
        };
        // The dev flag is added only when the environment accepts the caller's value; blocked is
        // added whenever requested. Both are absent otherwise rather than zero.
        if (Environment.CarriesDevMarker(dev)) node["dev"] = 1;
        if (blocked) node["blocked"] = 1;
        return node;
    }

    /// <summary>
    /// Builds an object with every listed key in list order, defaulting absent keys to 0 and
    /// capping at MaxCount.
    /// </summary>
    static JsonObject Full(Dictionary<string, int> dict, string[] keys) =>
        new(keys.Select(key => KeyValuePair.Create(key, (JsonNode?)Math.Min(dict.GetValueOrDefault(key), MaxCount))));

    /// <summary>
    /// Persistence form: unlike Payload it keeps raw uncapped totals, every stored counter key and
    /// the hashed external session ids, sorted so output is stable.
    /// </summary>
    public JsonObject ToJson() => new()
    {
        ["day"] = Day, ["colourKeysBy"] = ColourKeysBy == "state" ? "state" : "agent",
        ["environment"] = new JsonObject { ["appVersion"] = Environment.AppVersion, ["build"] = Environment.Build, ["osVersion"] = Environment.OsVersion, ["arch"] = Environment.Arch, ["lang"] = Environment.Lang, ["developerBuild"] = Environment.DeveloperBuild },
        ["keypadModel"] = KeypadModel, ["minConnected"] = MinConnected, ["minDriven"] = MinDriven, ["starts"] = Starts,
        ["minRunning"] = MinRunning, ["minBusy"] = MinBusy, ["unclean"] = Unclean,
        ["agents"] = new JsonObject(Agents.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value.ToJson()))),
        ["external"] = new JsonObject { ["allowed"] = ExternalAllowed, ["busyMin"] = ExternalBusyMin, ["sessions"] = new JsonArray(ExternalSessions.Order().Select(value => (JsonNode?)value).ToArray()) },
        ["models"] = new JsonObject(Models.OrderBy(pair => pair.Key, StringComparer.Ordinal).Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value.ToJson()))),
        ["ui"] = new JsonObject(Ui.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value))),
        ["approvals"] = new JsonObject(Approvals.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value))),
        ["errors"] = new JsonObject(Errors.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value)))
    };

    /// <summary>
    /// Rebuilds state written by ToJson. Missing scalars default to 0 or empty; the agents, models,
    /// ui, approvals and errors objects must be present because a missing one throws during
    /// iteration, while external sessions may be absent.
    /// </summary>
    public static DayAggregate FromJson(JsonObject node)
    {
        var environment = new TelemetryEnvironment { AppVersion = (string?)node["environment"]?["appVersion"] ?? "", Build = (string?)node["environment"]?["build"], OsVersion = (string?)node["environment"]?["osVersion"] ?? "", Arch = (string?)node["environment"]?["arch"] ?? "", Lang = (string?)node["environment"]?["lang"] ?? "", DeveloperBuild = (bool?)node["environment"]?["developerBuild"] ?? false };
        // Agents starts from the built-in rows so built-ins missing from the stored record still
        // exist; stored rows then overwrite them.
        var day = new DayAggregate {
            Day = (string?)node["day"] ?? "", ColourKeysBy = (string?)node["colourKeysBy"] == "state" ? "state" : "agent",
            Environment = environment,
            Agents = BuiltInDays(),
            KeypadModel = (string?)node["keypadModel"],
            MinConnected = (int?)node["minConnected"] ?? 0, MinDriven = (int?)node["minDriven"] ?? 0, Starts = (int?)node["starts"] ?? 0,
            MinRunning = (int?)node["minRunning"] ?? 0, MinBusy = (int?)node["minBusy"] ?? 0, Unclean = (int?)node["unclean"] ?? 0,
            ExternalAllowed = (int?)node["external"]?["allowed"] ?? 0, ExternalBusyMin = (int?)node["external"]?["busyMin"] ?? 0,
        };
        foreach (var (key, value) in (JsonObject)node["agents"]!) day.Agents[key] = AgentDay.FromJson((JsonObject)value!);
        // Session ids are stored already hashed, so they are added back without hashing again.
        foreach (JsonNode? item in (JsonArray?)node["external"]?["sessions"] ?? new JsonArray()) day.ExternalSessions.Add((string)item!);
        foreach (var (key, value) in (JsonObject)node["models"]!) day.Models[key] = ModelDay.FromJson((JsonObject)value!);
        foreach (var (key, value) in (JsonObject)node["ui"]!) day.Ui[key] = (int)value!;
        foreach (var (key, value) in (JsonObject)node["approvals"]!) day.Approvals[key] = (int)value!;
        foreach (var (key, value) in (JsonObject)node["errors"]!) day.Errors[key] = (int)value!;
        return day;
    }
}
