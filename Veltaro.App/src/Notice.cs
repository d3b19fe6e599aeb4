namespace Veltaro.App;

/// <summary>One Windows notification: its kind, a stable identifier, and its title and body text.</summary>
public sealed record Notice(NoticeKind Kind, string Identifier, string Title, string Body);
