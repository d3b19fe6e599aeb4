/*
 * Declares three immutable records that hold the text, counts and flags for a split surface's
 * header, its request and each of its targets. Every property is init-only, so a change means
 * building a new record, for instance with a with-expression, and two records compare equal when
 * all their values match.
 */
namespace Veltaro.Render;

public sealed record SplitHeaderContent
{
    public string Title { get; init; } = "";
    public string Provider { get; init; } = "";
    public string State { get; init; } = "";
    // The empty string is the absent state.
    public string Timer { get; init; } = "";
    /// <summary>
    /// Agent has no initializer, so it is null unless set, while the other strings here start as
    /// empty.
    /// </summary>
    public string Agent { get; init; }
    public string Activity { get; init; } = "empty";
    public string Uid { get; init; } = "";

    public int Waiting { get; init; }
}

public sealed record SplitRequestContent
{
    public enum BodyKind
    {
        Command,
        Question,
        Prose,
    }

    /// <summary>
    /// A request built without a Kind is Prose.
    /// </summary>
    public BodyKind Kind { get; init; } = BodyKind.Prose;

    public string Tag { get; init; } = "";
    public string Tail { get; init; } = "";

    public string Body { get; init; } = "";

    public string Meta { get; init; } = "";

    public string Hint { get; init; } = "";

    public string Agent { get; init; }

    public string Activity { get; init; } = "empty";
}

public sealed record SplitTargetContent
{
    public enum TargetKind
    {
        Option,
        Deny,
        Allow,
        Send,
    }

    public TargetKind Kind { get; init; } = TargetKind.Option;
    public int Number { get; init; }
    public string Label { get; init; } = "";
    public string Detail { get; init; } = "";
    public string KeyLabel { get; init; } = "";

    public bool Picked { get; init; }

    public bool Multi { get; init; }

    public bool ReadOnly { get; init; }
    public bool Dimmed { get; init; }
    public bool Chosen { get; init; }
    /// <summary>
    /// Enabled starts true, while every other flag here starts false.
    /// </summary>
    public bool Enabled { get; init; } = true;
    public double Progress { get; init; }
    public string CountLine { get; init; } = "";
    public bool Grid { get; init; }
}
