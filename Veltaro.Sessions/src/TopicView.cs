/*
 * Builds the strings shown for topic keys from an English lookup table. It produces titles with
 * selected and remote markers, waiting and working count rows capped at "99+", and a spoken label
 * filled in by placeholder substitution. TopicPinContext pairs a topic ID with a slot and a
 * navigation revision.
 */
namespace Veltaro.Sessions;

public sealed record TopicKey(TopicSnapshot Topic, bool Selected, ulong Epoch)
{
    /// <summary>
    /// The check mark comes before the globe, so a selected remote-only topic named "Build" reads
    /// "✓ 🌐 Build".
    /// </summary>
    public string Title => (Selected ? "✓ " : "") + (Topic.RemoteOnly ? "🌐 " : "") + Topic.Definition.Name;
    /// <summary>
    /// There are always two rows, waiting first and then working, and each count goes through the
    /// 99+ cap.
    /// </summary>
    public IReadOnlyList<string> Rows => [TopicCopy.Count("topics.waiting", Topic.Waiting), TopicCopy.Count("topics.working", Topic.Working)];
    /// <summary>
    /// The spoken label uses the words "selected" and "remote" in place of the glyphs, giving for
    /// example "Build, selected, 3 waiting, 0 working".
    /// </summary>
    public string Accessibility =>
        TopicCopy.Format("topics.accessibility", new Dictionary<string, string>
        {
            ["topic"] = Topic.Definition.Name + (Selected ? ", " + TopicCopy.Text("topics.selected") : "") + (Topic.RemoteOnly ? ", " + TopicCopy.Text("topics.remote") : ""),
            ["w"] = Topic.Waiting.ToString(),
            ["b"] = Topic.Working.ToString()
        });
}

public static class TopicCopy
{
    public static readonly IReadOnlyDictionary<string, string> English = new Dictionary<string, string>
    {
        ["topics.title"] = "Topics",
        ["topics.groupBy"] = "Group by",
        ["topics.group.none"] = "None",
        ["topics.group.agent"] = "Agent",
        ["topics.group.project"] = "Project",
        ["topics.group.host"] = "Host",
        ["topics.all"] = "All",
        ["topics.local"] = "This computer",
        ["topics.noProject"] = "No project",
        ["topics.groupCaption"] = "Hold the hub to switch topics. All shows every session, pages stay inside the topic, and the hub still shows sessions waiting in other topics.",
        ["topics.start"] = "Start in",
        ["topics.order"] = "Topic order",
        ["topics.order.fixed"] = "Fixed",
        ["topics.order.waitingFirst"] = "Waiting first",
        ["topics.orderCaption"] = "Waiting first puts topics with waiting sessions first each time you open the picker. Keys don't move while it's open.",
        ["topics.back"] = "Back",
        ["topics.waiting"] = "{n} waiting",
        ["topics.working"] = "{n} working",
        ["topics.overflow"] = "99+",
        ["topics.selected"] = "selected",
        ["topics.remote"] = "remote",
        ["topics.accessibility"] = "{topic}, {w} waiting, {b} working",
        ["topics.previous"] = "Previous topics",
        ["topics.next"] = "Next topics",
        ["topics.backAccessibility"] = "Back to sessions",
        ["topics.holdHint"] = "Hold to choose a topic",
        ["topics.destination"] = "in {topic}",
        ["topics.empty"] = "No sessions in {topic}",
        ["topics.emptyShort"] = "{topic}: empty"
    };
    /// <summary>
    /// An unknown key returns the key itself, so a missing entry shows up as raw text instead of
    /// throwing.
    /// </summary>
    public static string Text(string key) => English.GetValueOrDefault(key, key);
    public static string Format(string key, IReadOnlyDictionary<string, string> values)
    {
        var text = Text(key);
        // Any placeholder with no matching value stays in the result as literal "{name}" text.
        foreach (var value in values) text = text.Replace("{" + value.Key + "}", value.Value);
        return text;
    }
    /// <summary>
    /// A count of 99 gives "99 waiting", and 100 or more gives "99+ waiting".
    /// </summary>
    public static string Count(string key, int value) => Format(key, new Dictionary<string, string>
    {
        ["n"] = value > 99 ? Text("topics.overflow") : value.ToString()
    });
}

public sealed record TopicPinContext(string TopicID, int Slot, ulong NavigationRevision);
