namespace Veltaro.Render.Keypad;

/// <summary>The summary header's text: the title with its ink colour, the count and the page label; IsRemote marks
/// the remote variant.</summary>
public sealed record SummaryText(string Title, uint TitleInk, string Count, string Page, bool IsRemote = false);
