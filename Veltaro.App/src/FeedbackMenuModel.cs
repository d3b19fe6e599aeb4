namespace Veltaro.App;

/// <summary>The drop-down of feedback still waiting to send: one item per queued message.</summary>
public sealed class FeedbackMenuModel
{
    public FeedbackMenuModel(IEnumerable<(string Id, string Kind, string Message)> pending)
    {
        Items = pending.Select(p => new FeedbackMenuItem(p.Id, Title(p.Kind, p.Message))).ToList();
    }

    public IReadOnlyList<FeedbackMenuItem> Items { get; }

    public bool Visible => Items.Count > 0;

    public string MenuTitle => Items.Count == 1 ? "1 message waiting to send" : $"{Items.Count} messages waiting to send";

    /// <summary>The line under the form after a choice.</summary>
    public string Status { get; private set; } = "";

    /// <summary>The chosen item, or null for an id the menu does not hold.</summary>
    public FeedbackMenuItem? SelectPending(string id)
    {
        var item = Items.FirstOrDefault(i => i.Id == id);
        if (item is not null) Status = "Waiting to send. Veltaro retries every minute.";
        return item;
    }

    // The kind, then the message's first line cut to 40 characters.
    private static string Title(string kind, string message)
    {
        var line = message.Split('\n')[0].Trim();
        return $"{kind}: {(line.Length > 40 ? line[..40] + "…" : line)}";
    }
}
