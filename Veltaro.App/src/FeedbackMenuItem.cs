namespace Veltaro.App;

/// <summary>One closed choice in the feedback menu: a stable id and its short title.</summary>
public sealed record FeedbackMenuItem(string Id, string Title);
