/*
 * Groups the live sessions into topics by agent, host or project, or leaves them ungrouped, and
 * publishes the result as a TopicCatalog. Update drives everything: it rebuilds topic definitions
 * and session-to-topic membership only when the inputs change, and it places each topic's members
 * through a GridSessionOrder kept per topic id. It then compares the new slots and pins with the
 * previous Catalog to bump revisions. The topic list, membership and orders persist between calls,
 * so topics keep their position across updates. RemoveEmptyTopics, SetPinned and SessionEnded read
 * that state and edit it, using the Catalog that the last Update produced.
 */
namespace Veltaro.Sessions;

public sealed class TopicIndex
{
    /// <summary>
    /// Grouping used for the current definitions and membership; a change of preference discards
    /// both on the next Update.
    /// </summary>
    private TopicGrouping mode;
    /// <summary>
    /// False until the first Update, which forces that call to rebuild even if no session identity
    /// differs.
    /// </summary>
    private bool initialized;
    /// <summary>
    /// Incremented once per Update that rebuilds membership, so callers can see how often that path
    /// ran.
    /// </summary>
    public int MembershipRebuilds { get; private set; }
    /// <summary>
    /// Union of user pins across every per-topic order, built fresh on each read.
    /// </summary>
    public HashSet<SessionKey> LivePins => orders.Values.SelectMany(o => o.UserPins).ToHashSet();

    /// <summary>
    /// Accepts only absolute paths and collapses repeated or trailing slashes, e.g. "//a//b/" gives
    /// "/a/b" and "/" gives "/"; relative paths or null give null.
    /// </summary>
    public static string? NormalizedPath(string? path)
    {
        if (path is null || !path.StartsWith('/')) return null;
        var components = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        return "/" + string.Join("/", components);
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, used to turn a variable project key into a
    /// fixed-form topic id.
    /// </summary>
    public static string Digest(string value) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(value))).ToLowerInvariant();

    /// <summary>
    /// Picks a palette entry from the first SHA-256 byte of the id modulo the palette size, so the
    /// same id always gets the same color.
    /// </summary>
    public static VeltaroColor Color(string id)
    {
        uint[] palette = [0xe4aa6bu, 0x75bcc7u, 0xa89ce4u, 0xc0ba73u, 0xdf8ca5u, 0x79bf9eu];
        var bytes = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(id));
        return new VeltaroColor(palette[bytes[0] % palette.Length]);
    }

    /// <summary>
    /// Builds the topic a session falls into for the given grouping; unknown modes fall back to the
    /// single All topic. Agent names come first from the supplied descriptors, then built-ins, then
    /// the agent value itself.
    /// </summary>
    private static TopicDefinition Definition(
        SessionSnapshot s,
        TopicGrouping mode,
        IReadOnlyDictionary<AgentKind, AgentDescriptor> descriptors,
        IReadOnlyDictionary<AgentKind, VeltaroColor> agentColors) => mode switch
    {
        TopicGrouping.None => TopicDefinition.All,
        TopicGrouping.Agent => new TopicDefinition
        {
            Id = "agent:" + s.Agent.RawValue,
            Grouping = mode,
            Selector = s.Agent.RawValue,
            Name = descriptors.GetValueOrDefault(s.Agent)?.DisplayName
                ?? AgentDescriptor.BuiltIns.FirstOrDefault(d => d.Id == s.Agent)?.DisplayName
                ?? (s.Agent.IsExternal ? s.Agent.RawValue : s.Agent.DisplayName),
            Color = agentColors.GetValueOrDefault(s.Agent, new VeltaroColor(0xd9a441u))
        },
        TopicGrouping.Host => new TopicDefinition
        {
            Id = "host:" + s.Host,
            Grouping = mode,
            Selector = s.Host,
            Name = s.Host == "local" ? TopicCopy.Text("topics.local") : s.Host,
            Color = Color("host:" + s.Host)
        },
        TopicGrouping.Project => ProjectDefinition(s),
        _ => TopicDefinition.All
    };

    /// <summary>
    /// External agents that report a project are grouped by host plus project name; every other
    /// session is grouped by host plus normalized working directory.
    /// </summary>
    private static TopicDefinition ProjectDefinition(SessionSnapshot s)
    {
        if (s.Agent.IsExternal && s.Project is { } rawProject)
        {
            // The host's UTF-8 byte length is prefixed so host and project cannot run together
            // ambiguously: host "ab" with project "c" gives "2:abc", while host "a" with "bc"
            // gives "1:abc".
            var selector = "name:" + System.Text.Encoding.UTF8.GetByteCount(s.Host) + ":" + s.Host + rawProject;
            var projectId = "project:" + Digest(selector);
            return new TopicDefinition { Id = projectId, Grouping = TopicGrouping.Project, Selector = selector, Name = rawProject, Color = Color(projectId) };
        }
        var path = NormalizedPath(s.Cwd);
        // Sessions without an absolute working directory share one "project:none" topic regardless
        // of host.
        if (path is null)
            return new TopicDefinition { Id = "project:none", Grouping = TopicGrouping.Project, Selector = "", Name = TopicCopy.Text("topics.noProject"), Color = Color("project:none") };
        var key = System.Text.Encoding.UTF8.GetByteCount(s.Host) + ":" + s.Host + path;
        var id = "project:" + Digest(key);
        var name = ToolLabel.Basename(path);
        // An empty basename falls back to the full normalized path as the display name.
        return new TopicDefinition { Id = id, Grouping = TopicGrouping.Project, Selector = key, Name = name.Length == 0 ? path : name, Color = Color(id) };
    }

    /// <summary>
    /// Recomputes the catalog from a session list. Membership and definitions are rebuilt only when
    /// something changed, but placement, counts and revisions are recomputed on every call.
    /// </summary>
    public void Update(
        IReadOnlyList<SessionSnapshot> sessions,
        TopicPreferences preferences,
        IReadOnlySet<string> retaining,
        DateTimeOffset now,
        DateTimeOffset lastInputAt,
        ReorderOn reorderOn,
        IReadOnlyDictionary<SessionKey, DateTimeOffset>? finishedAt = null,
        IReadOnlyDictionary<SessionKey, DateTimeOffset>? responseAt = null,
        IReadOnlyDictionary<SessionKey, DateTimeOffset>? latestActivityAt = null,
        IReadOnlySet<SessionKey>? continuityPins = null,
        IReadOnlyDictionary<AgentKind, AgentDescriptor>? descriptors = null)
    {
        descriptors ??= new Dictionary<AgentKind, AgentDescriptor>();
        var currentSessions = new Dictionary<string, SessionSnapshot>();
        // Empty sessions are ignored, and for duplicate uids the first session in the list wins.
        foreach (var session in sessions.Where(s => s.Activity != SessionActivity.Empty))
            currentSessions.TryAdd(session.Uid, session);

        var next = currentSessions.Values.Select(s => new Identity(s.Uid, s.Agent, s.Host, s.Cwd, s.Agent.IsExternal ? s.Project : null)).ToHashSet();
        // A uid that no longer appears under any identity has ended, so each order holding it is
        // told; a uid whose agent, host, cwd or project merely changed is not ended here.
        foreach (var old in identities.Except(next).Where(old => !next.Any(i => i.Uid == old.Uid)).ToList())
            foreach (var order in orders.Keys)
            {
                var key = orders[order].Order.FirstOrDefault(k => k is not null && k.Uid == old.Uid);
                if (key is not null) orders[order].SessionEnded(key);
            }

        // The descriptor check compares entries in enumeration order against the copy saved at the
        // last rebuild.
        var changed = !next.SetEquals(identities) || mode != preferences.GroupBy || !initialized || !agentDescriptors.SequenceEqual(descriptors);
        if (changed)
        {
            MembershipRebuilds++;
            initialized = true;
            // Switching grouping drops the old ordered topic list, so the new mode's topics are
            // ordered from scratch rather than mixed with stale ids.
            if (mode != preferences.GroupBy) { definitions = []; membership = []; }
            identities = next;
            mode = preferences.GroupBy;
            agentDescriptors = new(descriptors);

            var generated = new Dictionary<string, TopicDefinition>();
            membership = [];
            if (mode != TopicGrouping.None)
            {
                var agentColors = new Dictionary<AgentKind, VeltaroColor>();
                // Agent topics take their accent from the descriptor palette, then the built-in
                // one, then the Claude palette.
                if (mode == TopicGrouping.Agent)
                    foreach (var agent in currentSessions.Values.Select(s => s.Agent).Distinct())
                        agentColors[agent] = new VeltaroColor(OrbPalette.ThinkingAccent(
                            descriptors.GetValueOrDefault(agent)?.Palette
                                ?? AgentDescriptor.BuiltIns.FirstOrDefault(d => d.Id == agent)?.Palette
                                ?? AdapterPaletteSpec.Claude));
                foreach (var s in currentSessions.Values)
                {
                    var definition = Definition(s, mode, descriptors, agentColors);
                    generated[definition.Id] = definition;
                    membership[s.Uid] = definition.Id;
                }
                // When several project topics share a display name, each is renamed from its first
                // member: "project · host" for external projects, otherwise the full path with " ·
                // host" for non-local hosts. Topics without a path keep their name.
                if (mode == TopicGrouping.Project)
                {
                    var counts = generated.Values.GroupBy(d => d.Name).ToDictionary(g => g.Key, g => g.Count());
                    foreach (var (id, definition) in generated.ToList())
                    {
                        if (counts.GetValueOrDefault(definition.Name) <= 1) continue;
                        var session = currentSessions.Values.FirstOrDefault(u => membership.GetValueOrDefault(u.Uid) == id);
                        if (session is null) continue;
                        var updated = definition;
                        updated = session.Agent.IsExternal && session.Project is not null
                            ? updated with { Name = $"{session.Project} · {(session.Host == "local" ? TopicCopy.Text("topics.local") : session.Host)}" }
                            : NormalizedPath(session.Cwd) is { } longName
                                ? updated with { Name = longName + (session.Host == "local" ? "" : " · " + session.Host) }
                                : updated;
                        generated[id] = updated;
                    }
                }
            }
            // A retained starting topic of the current grouping is kept even with no members,
            // unless a session already generated it.
            if (preferences.StartingDefinition is { } starting && starting.Grouping == mode && retaining.Contains(starting.Id) && !generated.ContainsKey(starting.Id))
                generated[starting.Id] = starting;
            // Existing topics keep their position and take the refreshed definition; topics no
            // longer generated stay until RemoveEmptyTopics drops them.
            definitions = definitions.Select(d => generated.GetValueOrDefault(d.Id, d)).ToList();
            var existing = definitions.Select(d => d.Id).ToHashSet();
            var appended = generated.Values.Where(d => !existing.Contains(d.Id)).ToList();
            // New topics are ordered by built-in agent position in agent mode and "local" first in
            // host mode, then by name, then by selector for a stable tie-break.
            appended.Sort((a, b) =>
            {
                if (mode == TopicGrouping.Agent)
                {
                    var left = IndexOfBuiltIn(a.Selector);
                    var right = IndexOfBuiltIn(b.Selector);
                    if (left != right) return left.CompareTo(right);
                }
                if (mode == TopicGrouping.Host && (a.Selector == "local") != (b.Selector == "local"))
                    return a.Selector == "local" ? -1 : 1;
                var nameOrder = string.CompareOrdinal(a.Name, b.Name);
                return nameOrder == 0 ? string.CompareOrdinal(a.Selector, b.Selector) : nameOrder;
            });
            foreach (var definition in appended) definitions.Add(definition);
        }

        // The All topic always comes first, holding every session with its own slot and pin flag
        // rather than an order's placement.
        var snapshots = new List<TopicSnapshot>
        {
            new()
            {
                Definition = TopicDefinition.All,
                MemberUIDs = currentSessions.Keys.ToHashSet(),
                Placement = new TopicPlacement
                {
                    Slots = currentSessions.ToDictionary(kv => kv.Key, kv => kv.Value.Slot),
                    PinnedUIDs = currentSessions.Values.Where(s => s.IsPinned).Select(s => s.Uid).ToHashSet()
                }
            }
        };
        // Ranks start at 1 in list order.
        foreach (var (rank, definition) in definitions.Select((d, i) => (i, d)))
        {
            var updatedDefinition = definition with { Rank = rank + 1 };
            var members = currentSessions.Values.Where(s => membership.GetValueOrDefault(s.Uid) == updatedDefinition.Id).ToList();
            // An order is created on first use and stored so later calls keep that topic's
            // placement and pins.
            var source = orders.GetValueOrDefault(updatedDefinition.Id) ?? new GridSessionOrder();
            var slots = source.Place(members, now, lastInputAt, reorderOn, finishedAt, responseAt, latestActivityAt, continuityPins);
            orders[updatedDefinition.Id] = source;
            var placement = new TopicPlacement
            {
                Slots = slots.ToDictionary(kv => kv.Key.Uid, kv => kv.Value),
                PinnedUIDs = source.UserPins.Select(k => k.Uid).ToHashSet()
            };
            snapshots.Add(new TopicSnapshot { Definition = updatedDefinition, MemberUIDs = members.Select(s => s.Uid).ToHashSet(), Placement = placement });
        }

        for (var i = 0; i < snapshots.Count; i++)
        {
            var members = currentSessions.Values.Where(s => snapshots[i].MemberUIDs.Contains(s.Uid)).ToList();
            var previous = Catalog.Topic(snapshots[i].Definition.Id)?.Placement;
            // A placement's revision goes up by one when the topic is new or its slots or pins
            // differ from the previous catalog's topic with the same id.
            var placementChanged = previous is null || !previous.Slots.SequenceEqual(snapshots[i].Placement.Slots) || previous.PinnedUIDs.SetEquals(snapshots[i].Placement.PinnedUIDs) != true;
            snapshots[i] = snapshots[i] with
            {
                Waiting = members.Count(s => s.Activity.IsWaiting()),
                Working = members.Count(s => s.Activity.IsBusy()),
                Remote = members.Count(s => s.Host != "local"),
                Placement = snapshots[i].Placement with { Revision = (previous?.Revision ?? 0) + (placementChanged ? 1UL : 0UL) }
            };
        }
        var catalogRevision = Catalog.Revision;
        var newCatalog = new TopicCatalog { Grouping = mode, Topics = snapshots, Membership = membership, Revision = catalogRevision };
        // The catalog revision is bumped only when the rebuilt catalog differs from the current
        // one under its Equals.
        if (!newCatalog.Equals(Catalog)) newCatalog = newCatalog with { Revision = catalogRevision + 1 };
        Catalog = newCatalog;
    }

    /// <summary>
    /// Position in the built-in agent list, with int.MaxValue for others so external agents sort
    /// after every built-in.
    /// </summary>
    private static int IndexOfBuiltIn(string selector)
    {
        for (var i = 0; i < AgentKind.BuiltIns.Length; i++)
            if (AgentKind.BuiltIns[i].RawValue == selector) return i;
        return int.MaxValue;
    }

    public void RemoveEmptyTopics(IReadOnlySet<string> retaining)
    {
        // Only non-retained topics whose last catalog total is zero go; a topic missing from the
        // catalog is kept. The catalog itself is unchanged until the next Update.
        var removed = definitions.Where(d => !retaining.Contains(d.Id) && Catalog.Topic(d.Id)?.Total == 0).Select(d => d.Id).ToHashSet();
        definitions.RemoveAll(d => removed.Contains(d.Id));
        foreach (var id in removed) orders.Remove(id);
    }

    public bool SetPinned(string uid, string topicID, int slot, bool pinned)
    {
        var topic = Catalog.Topic(topicID);
        // The request must name the slot the session occupies in the current catalog, otherwise
        // nothing changes and false is returned.
        if (topic is null || topic.Placement.Slots.GetValueOrDefault(uid) != slot) return false;
        var order = orders.GetValueOrDefault(topicID);
        var key = order?.Order.FirstOrDefault(k => k is not null && k.Uid == uid);
        return order is not null && key is not null && order.SetPinned(key, pinned, slot);
    }

    /// <summary>
    /// Forwards the end of a session to every topic order, since a session may be held by more than
    /// one.
    /// </summary>
    public void SessionEnded(SessionKey key)
    {
        foreach (var id in orders.Keys) orders[id].SessionEnded(key);
    }

    /// <summary>
    /// Grouping-relevant fields of a session; a change in any of them triggers a membership
    /// rebuild.
    /// </summary>
    private sealed record Identity(string Uid, AgentKind Agent, string Host, string Cwd, string? Project);
    private HashSet<Identity> identities = [];
    /// <summary>
    /// Topic definitions in display order; their index sets the rank.
    /// </summary>
    private List<TopicDefinition> definitions = [];
    /// <summary>
    /// Session uid to topic id, kept between rebuilds.
    /// </summary>
    private Dictionary<string, string> membership = [];
    private Dictionary<AgentKind, AgentDescriptor> agentDescriptors = [];
    /// <summary>
    /// Per-topic placement state keyed by topic id.
    /// </summary>
    private Dictionary<string, GridSessionOrder> orders = [];
    public TopicCatalog Catalog { get; private set; } = new();
}
