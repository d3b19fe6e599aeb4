/*
 * Holds a hub's topic-navigation settings, converts them to and from a size-capped JSON form, and
 * tracks which topic, page and picker page a viewer is on. TopicPreferences.IsValid is the one
 * gate for settings: TopicPreferencesCodec.Read returns Defaults and Write returns null whenever
 * it fails. TopicNavigationState does not keep a catalog, so callers pass the current TopicCatalog
 * into each call. Start acts only once, and topic, page and picker changes bump Revision, which
 * JumpTo checks to reject targets built before a later change. TopicCatalog compares its
 * collections by content, so two catalogs with equal data count as equal.
 */
using System.Text;
using System.Text.Json;

namespace Veltaro.Sessions;

public sealed record TopicPreferences
{
    public int Version { get; init; } = 1;
    public TopicGrouping GroupBy { get; init; }
    public TopicOrderPolicy Order { get; init; }
    public string StartingTopicID { get; init; } = "all";
    public TopicDefinition? StartingDefinition { get; init; }

    public TopicPreferences(TopicGrouping groupBy = TopicGrouping.None, TopicOrderPolicy order = TopicOrderPolicy.Fixed,
        string startingTopicID = "all")
    { GroupBy = groupBy; Order = order; StartingTopicID = startingTopicID; }

    /// <summary>
    /// Valid only at version 1, with a starting ID of at most 256 UTF-8 bytes and any starting
    /// definition matching that ID and grouping within its byte limits. The ID must be "all" or
    /// carry the prefix for the current grouping, so GroupBy Host with "agent:x" fails, and under
    /// None only "all" passes.
    /// </summary>
    public bool IsValid => Version == 1 && Encoding.UTF8.GetByteCount(StartingTopicID) <= 256 &&
        (StartingDefinition is null || StartingDefinition.Id == StartingTopicID && StartingDefinition.Grouping == GroupBy &&
         Encoding.UTF8.GetByteCount(StartingDefinition.Selector) <= 4096 &&
         Encoding.UTF8.GetByteCount(StartingDefinition.Name) <= 512) &&
        (StartingTopicID == "all" || (GroupBy != TopicGrouping.None && StartingTopicID.StartsWith(GroupingSuffix)));

    /// <summary>
    /// Prefix a starting ID needs for the current grouping; IsValid reads it only when GroupBy is
    /// not None.
    /// </summary>
    private string GroupingSuffix => GroupBy switch { TopicGrouping.Agent => "agent:", TopicGrouping.Project => "project:", TopicGrouping.Host => "host:", _ => "none:" };
}

public static class TopicPreferencesCodec
{
    /// <summary>
    /// Checked before parsing in Read and after serializing in Write, so any text Write returns
    /// passes Read's size check.
    /// </summary>
    public const int MaximumBytes = 8192;
    public static readonly TopicPreferences Defaults = new();

    public static TopicPreferences Read(string? json)
    {
        // Null, empty or oversized input, and below it unparsable or non-object JSON, all yield
        // Defaults rather than an error.
        if ((json ?? "").Length is 0 || Encoding.UTF8.GetByteCount(json!) > MaximumBytes) return Defaults;
        System.Text.Json.Nodes.JsonNode? node; System.Text.Json.Nodes.JsonObject? o;
        try { node = System.Text.Json.Nodes.JsonNode.Parse(json!); } catch (Exception ex) when (ex is JsonException or FormatException) { return Defaults; }
        if ((o = node as System.Text.Json.Nodes.JsonObject) is null) return Defaults;
        // A missing or non-integer version becomes 0 and fails IsValid. A missing startingTopicID
        // becomes "", which is neither "all" nor prefixed, so it fails too.
        int version = Int(o["version"]) ?? 0;
        var grouping = Grouping(o["groupBy"]);
        // Only these two strings are accepted; any other value leaves null, and the check below
        // then returns Defaults.
        var order = Text(o["order"]) switch { "fixed" => TopicOrderPolicy.Fixed, "waitingFirst" => TopicOrderPolicy.WaitingFirst, _ => (TopicOrderPolicy?)null };
        string startingTopicID = Text(o["startingTopicID"]) ?? "";
        TopicDefinition? starting = null;
        // Absent fields take defaults, so even partial data builds a definition and IsValid judges
        // it. A color missing any of r, g or b becomes new(0u).
        if (o["startingDefinition"] is System.Text.Json.Nodes.JsonObject s)
        {
            starting = new()
            {
                Id = Text(s["id"]) ?? "", Grouping = Grouping(s["grouping"]) ?? TopicGrouping.None,
                Selector = Text(s["selector"]) ?? "", Name = Text(s["name"]) ?? "",
                Color = s["color"] is System.Text.Json.Nodes.JsonObject c && Int(c["r"]) is { } r && Int(c["g"]) is { } g && Int(c["b"]) is { } b ? new((byte)r, (byte)g, (byte)b) : new(0u),
                Rank = Int(s["rank"]) ?? 0
            };
        }
        if (grouping is null || order is null) return Defaults;
        // Version comes from the document, not the constructor default, so any stored version
        // other than 1 makes Read return Defaults.
        var value = new TopicPreferences(grouping.Value, order.Value, startingTopicID) { Version = version, StartingDefinition = starting };
        return value.IsValid ? value : Defaults;
    }

    /// <summary>
    /// Text accepts only JSON strings, so a number in a string field reads as null. Int accepts
    /// only values that read as int.
    /// </summary>
    private static string? Text(System.Text.Json.Nodes.JsonNode? node) => node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out string? s) ? s : null;
    private static int? Int(System.Text.Json.Nodes.JsonNode? node) => node is System.Text.Json.Nodes.JsonValue v && v.TryGetValue(out int i) ? i : null;

    public static string? Write(TopicPreferences value)
    {
        // Invalid preferences are not serialized; null means no text was produced, as it also does
        // below for output over MaximumBytes.
        if (!value.IsValid) return null;
        var o = new System.Text.Json.Nodes.JsonObject
        {
            ["version"] = value.Version, ["groupBy"] = Name(value.GroupBy),
            ["order"] = value.Order == TopicOrderPolicy.WaitingFirst ? "waitingFirst" : "fixed",
            ["startingTopicID"] = value.StartingTopicID
        };
        if (value.StartingDefinition is { } d) o["startingDefinition"] = new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = d.Id, ["grouping"] = Name(d.Grouping), ["selector"] = d.Selector, ["name"] = d.Name,
            ["color"] = new System.Text.Json.Nodes.JsonObject { ["r"] = d.Color.R, ["g"] = d.Color.G, ["b"] = d.Color.B },
            ["rank"] = d.Rank
        };
        string text = o.ToJsonString();
        return Encoding.UTF8.GetByteCount(text) <= MaximumBytes ? text : null;
    }

    /// <summary>
    /// Grouping and Name map the same four strings in both directions, and Name writes any unlisted
    /// enum value as "none".
    /// </summary>
    private static TopicGrouping? Grouping(System.Text.Json.Nodes.JsonNode? node) => Text(node) switch
    { "none" => TopicGrouping.None, "agent" => TopicGrouping.Agent, "project" => TopicGrouping.Project, "host" => TopicGrouping.Host, _ => null };

    private static string Name(TopicGrouping grouping) => grouping switch
    { TopicGrouping.Agent => "agent", TopicGrouping.Project => "project", TopicGrouping.Host => "host", _ => "none" };
}

public sealed class TopicNavigationState
{
    public TopicPreferences Preferences { get; private set; }
    /// <summary>
    /// Page per topic ID, kept across topic switches so returning to a topic restores its page; an
    /// absent entry means page 0.
    /// </summary>
    private readonly Dictionary<string, int> pages = [];
    public IReadOnlyDictionary<string, int> Pages => pages;
    public ulong Revision { get; private set; }
    public string ActiveTopicID { get; private set; } = "all";
    private bool started;
    /// <summary>
    /// Counts picker opens, closes and page moves separately from Revision.
    /// </summary>
    public ulong PickerEpoch { get; private set; }
    public bool PickerOpen { get; private set; }
    public int PickerPage { get; private set; }
    /// <summary>
    /// Picker list captured by OpenPicker, with All at index 0, so catalog updates do not reorder
    /// keys while it is open. activeDefinition stands in for the active topic when the catalog does
    /// not list it.
    /// </summary>
    private List<TopicDefinition> frozen = [];
    private TopicDefinition activeDefinition = TopicDefinition.All;

    public TopicNavigationState(TopicPreferences? preferences = null)
    {
        Preferences = preferences ?? new(TopicGrouping.None, TopicOrderPolicy.Fixed, "all");
    }

    /// <summary>
    /// IDs that OpenPicker lists even when their Total is 0.
    /// </summary>
    public IReadOnlySet<string> RetainedIDs => new HashSet<string> { ActiveTopicID, Preferences.StartingTopicID };
    public int Page => pages.GetValueOrDefault(ActiveTopicID);
    /// <summary>
    /// Index 0 is All on every page, so only the rest are paged, seven at a time. 15 entries leave
    /// 14, and (14 + 6) / 7 gives 2 pages; 0 or 1 entries still give 1.
    /// </summary>
    public int PickerPageCount => Math.Max(1, (Math.Max(0, frozen.Count - 1) + 6) / 7);

    public void Start(TopicCatalog catalog)
    {
        // The start ID is resolved from the catalog first, then from the stored
        // StartingDefinition, then as a synthesized agent or local-host definition. If none
        // applies, the active topic stays "all".
        if (started) return; started = true; string startID = Preferences.StartingTopicID;
        if (catalog.Topic(startID) is { } snapshot) { Select(snapshot.Definition, catalog); return; }
        if (Preferences.StartingDefinition is { } d && d.Id == startID && d.Grouping == Preferences.GroupBy) { Select(d, catalog); return; }
        // Length > 6 needs at least one character after "agent:", and nothing is selected unless
        // the agent is built in or a valid external ID.
        if (Preferences.GroupBy == TopicGrouping.Agent && startID.StartsWith("agent:") && startID.Length > 6)
        {
            var agent = new AgentKind(startID["agent:".Length..]);
            if (AgentKind.BuiltIns.Contains(agent) || AgentKind.IsValidExternalID(agent.RawValue))
                Select(new TopicDefinition { Id = startID, Grouping = TopicGrouping.Agent, Selector = agent.RawValue,
                    Name = agent.IsExternal ? agent.RawValue : agent.DisplayName,
                    Color = new(0x9C8F80) }, catalog);
        }
        else if (Preferences.GroupBy == TopicGrouping.Host && startID == "host:local")
            Select(new TopicDefinition { Id = startID, Grouping = TopicGrouping.Host, Selector = "local", Name = TopicCopy.Text("topics.local"), Color = new(0x9C8F80) }, catalog);
    }

    public void Configure(TopicPreferences value, TopicCatalog catalog)
    {
        // Only a grouping change closes the picker and returns to All. An order change takes
        // effect at the next OpenPicker, since the open list is frozen.
        bool dimensionChanged = Preferences.GroupBy != value.GroupBy;
        Preferences = value;
        if (dimensionChanged) { ClosePicker(); Select(TopicDefinition.All, catalog); Revision++; }
    }

    public void Reconcile(TopicCatalog catalog)
    {
        // Refreshes the fallback definition, then clamps the stored page to the topic's page
        // range. A topic missing from the catalog counts as one page, and page 3 of a topic with 2
        // pages becomes 1.
        if (catalog.Topic(ActiveTopicID) is { } snapshot) activeDefinition = snapshot.Definition;
        int pageCount = catalog.Topic(ActiveTopicID)?.Placement.PageCount ?? 1;
        int page = Math.Clamp(Page, 0, pageCount - 1);
        if (page != Page) { pages[ActiveTopicID] = page; Revision++; }
    }
    public void Select(TopicDefinition definition, TopicCatalog catalog)
    {
        // Closing the picker here means a selection made from it also dismisses it; Reconcile then
        // clamps the new topic's remembered page.
        ActiveTopicID = definition.Id; activeDefinition = definition; ClosePicker(); Reconcile(catalog); Revision++;
    }
    public void SetPage(int value, TopicCatalog catalog)
    {
        int pageCount = catalog.Topic(ActiveTopicID)?.Placement.PageCount ?? 1;
        int page = Math.Clamp(value, 0, pageCount - 1);
        // Only a real change is stored and counted, so pressing past the first or last page leaves
        // Revision unchanged.
        if (page != Page) { pages[ActiveTopicID] = page; Revision++; }
    }
    public void Step(int delta, TopicCatalog catalog)
    {
        // While the picker is open, paging moves through picker pages; otherwise it moves through
        // the active topic's pages.
        if (PickerOpen) { int page = Math.Clamp(PickerPage + delta, 0, PickerPageCount - 1); if (page != PickerPage) { PickerPage = page; PickerEpoch++; Revision++; } }
        else SetPage(Page + delta, catalog);
    }
    public void OpenPicker(TopicCatalog catalog)
    {
        if (Preferences.GroupBy == TopicGrouping.None) return;
        // Keeps topics of the current grouping, other than All, that have a nonzero Total or are
        // retained. The active and starting topics are appended from their definitions, with
        // default counts, when the catalog lacks them.
        var visible = catalog.Topics.Where(t => t.Definition.Id != "all" && t.Definition.Grouping == Preferences.GroupBy &&
            (t.Total > 0 || RetainedIDs.Contains(t.Definition.Id))).ToList();
        if (visible.All(t => t.Definition.Id != ActiveTopicID) && ActiveTopicID != "all") visible.Add(new() { Definition = activeDefinition });
        if (Preferences.StartingDefinition is { } start && visible.All(t => t.Definition.Id != start.Id) && start.Id != "all") visible.Add(new() { Definition = start });
        // WaitingFirst sorts by Waiting, highest first, and breaks ties by ascending Rank; Fixed
        // keeps catalog order.
        if (Preferences.Order == TopicOrderPolicy.WaitingFirst)
            visible.Sort((a, b) => a.Waiting == b.Waiting ? a.Definition.Rank.CompareTo(b.Definition.Rank) : b.Waiting.CompareTo(a.Waiting));
        frozen = [TopicDefinition.All, .. visible.Select(t => t.Definition)]; PickerPage = 0; PickerOpen = true; PickerEpoch++; Revision++;
    }
    public void ClosePicker() { if (PickerOpen) { PickerOpen = false; PickerEpoch++; Revision++; } }
    public TopicDefinition? PickerDefinitionAt(int key)
    {
        // Only keys 0 to 7 are valid: key 0 gives All, and keys 1 to 7 give index PickerPage * 7 +
        // key, so page 1 key 3 reads index 10. Keys past the list's end give null.
        if (!PickerOpen || key is < 0 or >= 8) return null;
        int index = key == 0 ? 0 : PickerPage * 7 + key;
        return index >= 0 && index < frozen.Count ? frozen[index] : null;
    }

    public HubNavigationTarget? Target(IReadOnlyList<SessionSnapshot> sessions, TopicCatalog catalog)
    {
        var waiting = HubSummary.FirstWaiting(sessions); if (waiting is null) return null;
        // Uses the active topic when it is "all" or contains the session; otherwise uses the
        // session's Membership entry, defaulting to "all". A missing topic falls back to All, and
        // a session with no slot yields no target.
        string owner = ActiveTopicID != "all" && catalog.Topic(ActiveTopicID)?.MemberUIDs.Contains(waiting.Uid) != true
            ? catalog.Membership.GetValueOrDefault(waiting.Uid, "all") : ActiveTopicID;
        var topic = catalog.Topic(owner) ?? catalog.Topic("all"); if (topic is null || !topic.Placement.Slots.TryGetValue(waiting.Uid, out int slot)) return null;
        // There are eight slots per page, so slot 19 is on page 2. A "local" host is reported as
        // null, and the current Revision is stamped for JumpTo.
        return new(waiting.Uid, waiting.Title, waiting.Agent, waiting.Host == "local" ? null : waiting.Host, topic.Definition.Id, topic.Definition.Name, slot / 8, topic.Placement.PageCount, Revision);
    }
    public bool JumpTo(HubNavigationTarget target, IReadOnlyList<SessionSnapshot> sessions, TopicCatalog catalog)
    {
        // Fails if Revision moved since the target was built, or if no session with that UID is
        // still waiting.
        if (target.PresentationRevision != Revision || sessions.All(s => s.Uid != target.SessionUID || !s.Activity.IsWaiting())) return false;
        string owner = catalog.Topic(target.DestinationTopicID)?.MemberUIDs.Contains(target.SessionUID) == true ? target.DestinationTopicID : "all";
        var topic = catalog.Topic(owner); if (topic is null || !topic.Placement.Slots.TryGetValue(target.SessionUID, out int slot)) return false;
        // Select clamps to the topic's page range, then SetPage moves to the session's page; both
        // can bump Revision, which makes older targets stale.
        Select(topic.Definition, catalog); SetPage(slot / 8, catalog); return true;
    }

    public TopicPresentation Presentation(TopicCatalog catalog, IReadOnlyList<SessionSnapshot> sessions)
    {
        // When the catalog no longer lists the active topic, it is shown from its saved definition
        // with default counts.
        var active = catalog.Topic(ActiveTopicID) ?? new TopicSnapshot { Definition = activeDefinition };
        var picker = new List<TopicSnapshot>();
        // Takes up to eight rows from the current picker page, using live catalog counts for each
        // topic the catalog lists.
        if (PickerOpen) for (int key = 0; key < 8; key++) if (PickerDefinitionAt(key) is { } d) picker.Add(catalog.Topic(d.Id) ?? new() { Definition = d });
        return new(Preferences.GroupBy, active, Revision, PickerOpen, PickerEpoch, PickerPage, PickerPageCount, catalog.Revision, picker, Target(sessions, catalog));
    }
}

public sealed record TopicCatalog
{
    public TopicGrouping Grouping { get; init; }
    public IReadOnlyList<TopicSnapshot> Topics { get; init; } = [];
    public IReadOnlyDictionary<string, string> Membership { get; init; } = new Dictionary<string, string>();
    public ulong Revision { get; init; }
    public TopicSnapshot? Topic(string id) => Topics.FirstOrDefault(t => t.Definition.Id == id);
    /// <summary>
    /// Synthesized record equality would compare these collections by reference. This compares
    /// Membership as key-value pairs in any order and Topics element by element, in order.
    /// </summary>
    public bool Equals(TopicCatalog? other) => other is not null && Grouping == other.Grouping && Revision == other.Revision &&
        Membership.Count == other.Membership.Count && Membership.All(kv => other.Membership.TryGetValue(kv.Key, out string? value) && value == kv.Value) && Topics.SequenceEqual(other.Topics);
    /// <summary>
    /// Hashes only values that equal catalogs share, so it agrees with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Grouping, Revision, Topics.Count);
}
