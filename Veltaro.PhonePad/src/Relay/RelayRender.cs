/*
 * Models a push notification render (title, body, numbered options, actions and a completeness
 * flag) and converts it to the JObj that is canonicalized and hashed. Build enforces a byte budget
 * by falling back to a fixed pointer render, and the constructor rejects actions on an incomplete
 * render. Lists are copied on construction, and equality compares content field by field.
 */
namespace Veltaro.PhonePad.Relay;

using Veltaro.PhonePad;

/// <summary>Closed, signed render schema.</summary>
public sealed class RelayRender : IEquatable<RelayRender>
{
    public sealed record Option(int Index, string Label)
    {
        public JObj ToJObj() => J.O(("i", J.N(Index)), ("label", J.S(Label)));
    }

    public string Title { get; }
    public string Body { get; }
    public IReadOnlyList<Option> Options { get; }
    public IReadOnlyList<string> Actions { get; }
    public bool Complete { get; }

    public RelayRender(string title, string body,
        IReadOnlyList<Option> options = null, IReadOnlyList<string> actions = null, bool complete = true)
    {
        options ??= Array.Empty<Option>();
        actions ??= Array.Empty<string>();
        if (!complete && actions.Count > 0)
            throw new RelayCoreException(RelayCoreErrorKind.ActionsNotAllowedOnIncompleteRender);
        Title = title; Body = body;
        // ToArray copies the caller's lists, so later edits to them do not change this render.
        Options = options.ToArray();
        Actions = actions.ToArray();
        Complete = complete;
    }

    /// <summary>Returns the full render if its canonical JSON fits maxBytes, else the
    /// incomplete pointer render. Throws renderTooLarge if the pointer itself exceeds maxBytes.</summary>
    public static RelayRender Build(string title, string fullBody,
        IReadOnlyList<Option> options = null, IReadOnlyList<string> actions = null,
        int maxBytes = RelayConstants.MaxPushRenderBytes)
    {
        var full = new RelayRender(title, fullBody, options, actions);
        // Example with the default 1536 limit: a render whose canonical JSON has length 2000 is
        // replaced by the pointer render, which drops its options and actions and has complete set
        // to false.
        if (RelayCoding.CanonicalJson(full.ToJObj()).Length <= maxBytes) return full;
        var truncated = new RelayRender(title, RelayConstants.TruncatedPointerBody,
            Array.Empty<Option>(), Array.Empty<string>(), false);
        var truncatedBytes = RelayCoding.CanonicalJson(truncated.ToJObj());
        // Only reached when the title makes the pointer too large, since its body is fixed and its
        // lists are empty. The thrown count is the pointer's length.
        if (truncatedBytes.Length > maxBytes)
            throw RelayCoreException.WithCount(RelayCoreErrorKind.RenderTooLarge, truncatedBytes.Length);
        return truncated;
    }

    public JObj ToJObj()
    {
        var opts = new JArr();
        foreach (var o in Options) opts.Add(o.ToJObj());
        var actions = new JArr();
        foreach (var a in Actions) actions.Add(J.S(a));
        return J.O(("title", J.S(Title)), ("body", J.S(Body)),
            ("options", opts), ("actions", actions), ("complete", J.B(Complete)));
    }

    /// <summary>Domain-separated render state hash.</summary>
    public (string Hash, string Canon) StateHash()
    {
        var canon = ToJObj();
        // The policy is checked on the same JObj that is then hashed.
        RelayCoding.ValidateRenderPolicy(canon);
        return RelayCoding.RenderStateHash(canon);
    }

    public bool Equals(RelayRender other) =>
        other is not null
        && Title == other.Title && Body == other.Body && Complete == other.Complete
        && Options.SequenceEqual(other.Options)
        && Actions.SequenceEqual(other.Actions);

    public override bool Equals(object obj) => Equals(obj as RelayRender);

    /// <summary>
    /// Uses list counts rather than contents. This is still consistent with Equals, because equal
    /// renders have equal counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Title, Body, Complete, Options.Count, Actions.Count);
}
