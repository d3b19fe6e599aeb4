/*
 * Maps session UIDs to flat slot numbers, eight per page, alongside pinned UIDs and a revision;
 * equality compares contents, not collection references.
 */
namespace Veltaro.Sessions;

public sealed record TopicPlacement
{
    public IReadOnlyDictionary<string, int> Slots { get; init; } = new Dictionary<string, int>();

    public IReadOnlySet<string> PinnedUIDs { get; init; } = new HashSet<string>();

    public ulong Revision { get; init; }

    // 8 keys per page. An empty placement still has one page.
    public int PageCount => Math.Max(1, (Slots.Count == 0 ? -1 : Slots.Values.Max()) / 8 + 1);

    /// <summary>
    /// Slot is page * 8 + key, so key 3 on page 2 is slot 19; null when no entry holds it.
    /// </summary>
    public string? UidAt(int key, int page) =>
        Slots.FirstOrDefault(kv => kv.Value == page * 8 + key).Key;

    public bool Equals(TopicPlacement? other) =>
        other is not null && Revision == other.Revision && Slots.Count == other.Slots.Count
        && Slots.All(kv => other.Slots.TryGetValue(kv.Key, out var v) && v == kv.Value)
        && PinnedUIDs.SetEquals(other.PinnedUIDs);

    public override int GetHashCode() => HashCode.Combine(Revision, Slots.Count);
}
