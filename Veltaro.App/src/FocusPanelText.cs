/*
 * Chooses the text a focus panel shows for a session snapshot by falling through, in order, a
 * pending approval, a pending question, the request text, the status detail and the tool label,
 * ending at a fixed fallback message. The plan overload first resolves the plan's session and
 * returns null when there is none. StatusWords turns raw status strings into display words and
 * flags the waiting ones.
 */
using System;
using System.Linq;
using Veltaro.Render;
using Veltaro.Sessions;

namespace Veltaro.App;

/// The focus panel text: the pending prompt body rather than the session name
/// or status.
public static class FocusPanelText
{
    public static string? Of(SessionSnapshot s)
    {
        if (s.PendingApproval is { } approval) return E1Adapter.ApprovalDetailText(approval);
        if (s.PendingQuestion is { } question)
        {
            if (!string.IsNullOrEmpty(question.RequestText)) return question.RequestText;
            // Each question becomes its text followed by one line per option, "Label —
            // Description", with empty parts dropped, so an option with an empty description shows
            // just its label. Questions are separated by a blank line.
            return string.Join("\n\n", question.Questions.Select(q => string.Join(
                "\n", new[] { q.Text }.Concat(q.Options.Select(o => string.Join(
                    " — ", new[] { o.Label, o.Description }.Where(x => x.Length > 0)))))));
        }
        if (!string.IsNullOrEmpty(s.RequestText)) return s.RequestText;
        if (!string.IsNullOrEmpty(s.StatusDetail)) return s.StatusDetail;
        if (!string.IsNullOrEmpty(s.ToolLabel)) return s.ToolLabel;
        return "Request text unavailable. Open the native prompt.";
    }

    public static string? Of(PadPlan plan) =>
        PadFocusFactory.SessionOf(plan) is { } session ? Of(session) : null;
}

/// Session status words and their display text.
public static class StatusWords
{
    public static readonly string[] All = StatusCopy.SessionStatusWords;

    /// <summary>
    /// Unlisted words that start lowercase get their first letter upper-cased, e.g. "idle" →
    /// "Idle". Words that already start uppercase come back unchanged.
    /// </summary>
    public static string Display(string? status) => status switch
    {
        "Permission" or "permission" => "Waiting for approval",
        "Question" or "question" => "Question",
        "Streaming" or "writing" or "Writing" or "streaming" => "Writing",
        null or "" => "",
        _ => char.IsLower(status[0]) ? char.ToUpperInvariant(status[0]) + status[1..] : status,
    };

    /// <summary>
    /// Only the permission and question words, in either case, count as waiting.
    /// </summary>
    public static bool IsWaiting(string? status) =>
        status == "Permission" || status == "permission" || status == "Question" || status == "question";
}
