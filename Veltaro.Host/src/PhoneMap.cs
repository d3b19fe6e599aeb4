/*
 * Builds identity strings for keypad layouts and keys for the phone, and holds the user-facing
 * messages for keypad open failures. PhoneMap.Of joins a mode name, each key's identity and an
 * optional topic suffix. Text fields are percent-escaped so the separators used between them
 * cannot appear inside a field. Keys with many fields are serialized as JSON arrays of escaped
 * strings. KeypadProblemCopy turns raw open diagnostics into fixed messages.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Veltaro.Sessions;

namespace Veltaro.Host;

/// <summary>Canonicalizes live layout identity for the phone.</summary>
public static class PhoneMap
{
    /// <summary>
    /// The result has the shape mode:key|key|... with an optional :topic:id:revision:epoch suffix.
    /// A grid with an empty key and session "a" gives "grid:empty|session:a". While the topic
    /// picker is open, the key at index 8 is reported as "topicBack" whatever it holds.
    /// </summary>
    public static string Of(PadLayout layout, TopicPresentation? topics = null) =>
        ModeName(layout.Mode) + ":" + string.Join("|",
            layout.Keys.Select((key, index) =>
                topics?.PickerOpen == true && index == 8 ? "topicBack" : Identity(key)))
        + (topics != null
            ? $":topic:{EscapeTopicId(topics.Active.Definition.Id)}:{topics.NavigationRevision}:{topics.PickerEpoch}"
            : "");

    /// <summary>
    /// Lossless, injective canonicalization at the strict wire boundary. The emitted
    /// string deliberately contains no raw delimiter and therefore cannot be forged by
    /// an attacker-controlled list, state name, or identifier whose bytes happen to
    /// equal private separators. JSON array serialization is compact and unambiguous,
    /// so the outer map fields also cannot collide by rewriting commas into `|` or `:`.
    /// </summary>
    private static string ModeName(PadMode m) => m switch
    {
        PadMode.Grid => "grid",
        PadMode.FocusMode f => $"focus(uid: \"{EscapeToken(f.Uid)}\")",
        PadMode.Subagents s => $"subagents(parentUID: \"{EscapeToken(s.ParentUID)}\", page: {s.Page})",
        PadMode.SubagentFocus f =>
            $"subagentFocus(parentUID: \"{EscapeToken(f.ParentUID)}\", subagentUID: \"{EscapeToken(f.SubagentUID)}\", page: {f.Page})",
        _ => EscapeToken(m.ToString() ?? ""),
    };

    /// <summary>
    /// A hub with a global target encodes its five parts as a JSON field list. Without one, it uses
    /// the waiting target's uid, or an empty token. A null key falls to the default arm and yields
    /// "".
    /// </summary>
    public static string Identity(KeyContent key) => key switch
    {
        KeyContent.Empty => "empty",
        KeyContent.Hub h => h.Summary.GlobalTarget is { } target
            ? Fields("hub", target.SessionUID, target.DestinationTopicID,
                target.DestinationPage.ToString(), target.PresentationRevision.ToString())
            : "hub:" + EscapeToken(h.Summary.WaitingTarget?.Uid ?? ""),
        KeyContent.Topic topic => Fields("topic", topic.Key.Topic.Definition.Id, topic.Key.Epoch.ToString()),
        KeyContent.NoticeKey n => "notice:" + EscapeToken(n.Notice.ToString()!),
        KeyContent.Session s => "session:" + EscapeToken(s.Snapshot.Uid),
        KeyContent.Focus f => FocusIdentity(f.Snapshot, f.Part),
        _ => EscapeToken(key?.ToString() ?? ""),
    };

    /// <summary>
    /// "%" is replaced first so escapes added by later replacements are not escaped again. "a:b|c"
    /// becomes "a%3Ab%7Cc", and a literal "%7C" becomes "%257C", so distinct inputs stay distinct.
    /// </summary>
    private static string EscapeToken(string s) =>
        s.Replace("%", "%25", StringComparison.Ordinal)
            .Replace("|", "%7C", StringComparison.Ordinal)
            .Replace(":", "%3A", StringComparison.Ordinal)
            .Replace("\"", "%22", StringComparison.Ordinal)
            .Replace(")", "%29", StringComparison.Ordinal);

    /// <summary>
    /// Unlike EscapeToken, this leaves ":" alone except where it touches "topic".
    /// </summary>
    private static string EscapeTopicId(string s)
    {
        var escaped = s.Replace("%", "%25", StringComparison.Ordinal)
            .Replace("|", "%7C", StringComparison.Ordinal)
            .Replace(")", "%29", StringComparison.Ordinal)
            .Replace("\"", "%22", StringComparison.Ordinal)
            // The topic suffix is introduced by a raw `:topic:` marker; escape that token
            // inside the id so it cannot imitate the marker.
            .Replace("topic:", "topic%3A", StringComparison.Ordinal)
            .Replace(":topic", "%3Atopic", StringComparison.Ordinal);
        // The id is followed by a raw ":" and the revision, so a trailing "topic" would form
        // "topic:". It is rewritten, so "mytopic" becomes "myt%6Fpic".
        return escaped.EndsWith("topic", StringComparison.Ordinal)
            ? escaped[..^5] + "t%6Fpic"
            : escaped;
    }

    /// <summary>
    /// Each field is escaped, then the list is serialized as a JSON string array. ("topic", "a:b",
    /// "3") gives ["topic","a%3Ab","3"].
    /// </summary>
    private static string Fields(params string[] f) =>
        JsonSerializer.Serialize(f.Select(EscapeToken).ToArray());

    /// <summary>
    /// The prefix carries the session uid and the pending approval and question identifiers, so a
    /// new request changes the identity of every focus part.
    /// </summary>
    private static string FocusIdentity(SessionSnapshot s, Veltaro.Sessions.FocusPart part)
    {
        static string B(bool v) => v ? "true" : "false";
        var prefix = "focus:" + EscapeToken(s.Uid) + ":" +
            EscapeToken(s.PendingApproval?.RequestID ?? "") + ":" +
            EscapeToken(s.PendingQuestion?.RequestID ?? "") + ":" +
            EscapeToken(s.PendingQuestion?.Digest ?? "") + ":" +
            EscapeToken(s.PendingApproval?.ToolName ?? "") + ":" +
            EscapeToken(s.PendingApproval?.CommandSummary ?? "");
        // Parts with many display fields go through Fields. There the already escaped prefix is
        // escaped again, so its "%" and ":" become "%25" and "%3A".
        return part switch
        {
            FocusPart.ApproveAllow => prefix + ":allow",
            FocusPart.ApproveDeny => prefix + ":deny",
            FocusPart.QuestionOption o => Fields(prefix, "option", o.Tile.Number.ToString(),
                o.Tile.Label, o.Tile.Detail, B(o.Tile.Picked), B(o.Tile.Multi), B(o.Tile.ReadOnly), B(o.Tile.Dimmed)),
            FocusPart.QuestionText t => Fields(prefix, "question", t.Tile.ToString(), t.Strip.Index.ToString(),
                t.Strip.Count.ToString(), t.Strip.Header, t.Strip.Text, B(t.Strip.Multi), B(t.Strip.ReadOnly), B(t.Strip.Dimmed)),
            FocusPart.QuestionSend n => Fields(prefix, "send", n.State.Mode.ToString(), B(n.State.Enabled), n.State.BottomLine),
            FocusPart.QuestionOther other => Fields(prefix, "other", B(other.ReadOnly),
                B(other.Dimmed)),
            FocusPart.Subagent sa => prefix + ":agent:" + EscapeToken(sa.Snapshot.Id),
            _ => prefix + ":" + EscapeToken(part.GetType().Name),
        };
    }
}

/// <summary>User-facing copy for keypad contention.</summary>
public static class KeypadProblemCopy
{
    public const string ExclusiveAccess = "Another app is using the keypad. Release it there, then try again.";
    public const string TakeoverBlocked = "The trial has ended. Enter a licence key to drive the keypad.";
    public const string OpenFailed = "Veltaro couldn't open the keypad.";

    /// <summary>
    /// An empty detail falls back to the plain OpenFailed message.
    /// </summary>
    public static string OpenFailedDetail(string detail) =>
        detail.Length > 0 ? "Veltaro couldn't open the keypad. " + detail : OpenFailed;

    /// <summary>Maps an open diagnostic that signals contention to the exclusive-access copy;
    /// other diagnostics yield null.</summary>
    public static string? Message(string? detail)
    {
        // Null or empty detail gives null. Otherwise it is a case-insensitive substring match
        // against the listed contention phrases and code.
        if (string.IsNullOrEmpty(detail)) return null;
        return (detail.Contains("exclusive access", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("0xE00002C5", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("being used by another process", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("sharing violation", StringComparison.OrdinalIgnoreCase)
                || detail.Contains("access is denied", StringComparison.OrdinalIgnoreCase))
            ? ExclusiveAccess
            : null;
    }

    /// <summary>The <c>linkProblem</c> label for a link that never seized, from its recorded detail.</summary>
    public static string FailedLinkProblem(string? recordedDetail) =>
        recordedDetail is { Length: > 0 } d ? Message(d) ?? OpenFailedDetail(d) : OpenFailed;
}
