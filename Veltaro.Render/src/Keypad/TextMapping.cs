using System;
using System.Collections.Generic;
using System.Linq;
using Veltaro.Sessions;

namespace Veltaro.Render.Keypad;

/// <summary>The keypad's small-screen vocabulary, in one place.</summary>
/// <remarks>
/// Times come in as <b>Unix seconds</b> and are converted with <see cref="RefTime"/>. The phase decision
/// takes an optional <c>now</c> (Unix seconds) used to judge whether a pending approval or question is
/// still fresh; the freshness predicates live on <see cref="PendingApprovalInfo"/> /
/// <see cref="PendingQuestionInfo"/>.
/// </remarks>
public static class TextMapping
{
    /// <summary>Collapse any whitespace run to one space and trim.</summary>
    public static string Flatten(string s) =>
        string.Join(" ", s.Split(new[] { ' ', '\n', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// A model id shortened for the peek card: drop a leading <c>claude-</c>, anything from the first
    /// <c>[</c> on, and all-digit parts of 8 or more digits (build dates); shorter digit parts stay as the
    /// version — <c>claude-sonnet-4-7-20251114[1m]</c> → <c>sonnet 4.7</c>. <c>null</c> when nothing
    /// meaningful remains.
    /// </summary>
    public static string? ModelShort(string model)
    {
        string? s = model?.Trim(' ');
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        // Cutting at the bracket first means a suffix such as [1m] never reaches the digit split.
        int bracket = s.IndexOf('[');
        if (bracket >= 0)
        {
            s = s[..bracket];
        }

        if (s.StartsWith("claude-"))
        {
            s = s[7..];
        }

        var nameParts = new List<string>();
        var versionParts = new List<string>();
        foreach (string part in s.Split('-', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.All(char.IsDigit))
            {
                // All-digit parts of 8 or more digits are dropped, so claude-sonnet-4-7-20251114
                // keeps 4 and 7 and yields sonnet 4.7.
                if (part.Length < 8)
                {
                    versionParts.Add(part); // drop build dates (8-digit)
                }
            }
            else
            {
                nameParts.Add(part);
            }
        }

        // Name parts join with spaces and version parts with dots; with no name parts the leading
        // space is removed by the trim below.
        string joined = string.Join(" ", nameParts) + (versionParts.Count == 0 ? "" : " " + string.Join(".", versionParts));
        string display = joined.Trim(' ');
        return display.Length == 0 ? null : display;
    }

    /// <summary>
    /// Split a last-seen tool label at its FIRST double-space into kind + subject: <c>"Write  Main.swift"</c>
    /// → <c>("Write", "Main.swift")</c> — the subject may itself contain double-spaces, so the rest is not
    /// split again. No separator ⇒ kind only, empty subject.
    /// </summary>
    public static (string Kind, string Cmd) SplitToolLabel(string label)
    {
        int i = label.IndexOf("  ", StringComparison.Ordinal);
        if (i < 0)
        {
            return (label, "");
        }
        // Only the first double-space splits, so a subject containing double-spaces stays whole.
        // For "Write  Main.swift", i is 5 and the subject starts at index 7.
        return (label[..i], label[(i + 2)..].Trim(' '));
    }

    /// <summary>The last non-empty line of <paramref name="s"/> (<c>\n</c> and <c>\r</c> both split; blanks dropped, each line trimmed), or <c>null</c>.</summary>
    public static string? LastLine(string? s) =>
        s?.Split('\n', '\r').Select(l => l.Trim(' ')).LastOrDefault(l => l.Length > 0);

    /// <summary>The line-3 words for the session qualifiers.</summary>
    public static string KeyText(SessionQualifier q) => q switch
    {
        SessionQualifier.HostDisconnected => "Host lost",
        SessionQualifier.HooksNotReceived => "No hooks",
        SessionQualifier.FinalTextOnly => "Final only",
        _ => "On computer",
    };

    /// <summary>The keypad's words for an orb state's status word (line 2) and detail line (line 3).
    /// <paramref name="showReadOnlyQualifier"/> false drops the read-only waiting qualifier.</summary>
    public static PhaseText Phase(SessionSnapshot s, double streamT0, double? now = null,
        bool approveHint = true, bool showReadOnlyQualifier = true,
        bool keypadAnswersEnabled = false)
    {
        OrbState o = OrbStates.From(s.Activity);
        var p = new PhaseText(o, RefTime.Of(s.ActivitySince), "", "");
        string detail = s.StatusDetail?.Trim() ?? ""; // the agent's own words, preferred over the generic label

        switch (o)
        {
            case OrbState.Starting:
                p.Line3 = ModelShort(s.Model) ?? "";
                break;
            case OrbState.Thinking:
            case OrbState.Compacting:
                p.Line3 = detail;
                break;
            case OrbState.Tool:
                if (!string.IsNullOrEmpty(s.ToolLabel))
                {
                    (string kind, string subject) = SplitToolLabel(s.ToolLabel);
                    if (approveHint)
                    {
                        p.Line2 = "Tool";
                        // Empty kind or subject is skipped so no stray space appears.
                        p.Line3 = string.Join(" ", new[] { kind, subject }.Where(x => x.Length > 0));
                    }
                    else
                    {
                        // Peek recap: the "Tool · Name" title with the subject below.
                        p.Line2 = "Tool · " + kind;
                        p.Line3 = subject;
                    }
                }

                // The tool kind is set even when the label is empty.
                p.Kind = s.ToolKind;
                break;
            case OrbState.Streaming:
                // Streamed text is flattened to one line; null text streams as empty.
                p.Stream = Flatten(s.MessageText ?? "");
                p.StreamT0 = streamT0;
                break;
            case OrbState.Permission:
                // A Codex prompt without a pending request can only be answered where it runs.
                if (showReadOnlyQualifier && s.Agent == AgentKind.Codex
                    && s.PendingApproval is null && detail == "Answer in Codex")
                {
                    p.Line2 = "Waiting";
                    p.Line3 = s.Host == "local" ? "Answer on computer" : "Answer on host";
                }
                else
                {
                    if (s.PendingApproval is { ToolName.Length: > 0 } pending)
                    {
                        p.Line2 = "Waiting";
                        p.Line3 = string.Join(" ", new[] { pending.ToolName, pending.CommandSummary }.Where(x => x.Length > 0));
                    }
                    else if (detail.Length > 0)
                    {
                        p.Line2 = "Waiting";
                        (string tool, string cmd) = SplitToolLabel(detail);
                        // The detail may carry the double-space tool label form, which is rejoined
                        // with one space for the small screen.
                        p.Line3 = cmd.Length == 0 ? detail : tool + " " + cmd; // single-space form
                    }

                    // The hold hint wins over the tool text only when a current time is given and
                    // the approval is still fresh; stale approvals keep the descriptive line.
                    if (approveHint && now.HasValue && s.PendingApproval is { } f && f.IsFresh(RefTime.Date(now.Value)))
                    {
                        p.Line3 = "hold in focus to allow";
                    }
                }

                break;
            case OrbState.Question:
                if (showReadOnlyQualifier && s.Agent == AgentKind.Codex
                    && s.PendingQuestion is null && detail == "Answer in Codex")
                {
                    p.Line2 = "Waiting";
                    p.Line3 = s.Host == "local" ? "Answer on computer" : "Answer on host";
                }
                else
                {
                    p.Line2 = "Question"; // line 3 is then the agent's sentence
                    p.Line3 = detail;
                    if (approveHint && now.HasValue && s.PendingQuestion is { } question
                        && question.Answerable && question.IsFresh(RefTime.Date(now.Value)))
                    {
                        // Only the first question's option count is exposed, so the keypad sizes
                        // its choices from Questions[0].
                        p.QuestionOptions = question.Questions[0].Options.Count;
                    }
                }

                break;
            case OrbState.Done:
                p.Line2 = OrbStates.StatusWord(o);
                // The last non-empty line of the final message is preferred; the detail is used
                // when the message is null or all blank.
                p.Line3 = LastLine(s.MessageText) ?? detail;
                break;
            case OrbState.Error:
                p.Line2 = OrbStates.StatusWord(o);
                p.Line3 = detail;
                break;
            case OrbState.Empty:
            case OrbState.Offline:
            case OrbState.Idle:
                break;
        }

        // Last-seen time is set only for idle or host-lost sessions, where no live activity time
        // is meaningful.
        if (s.Activity == SessionActivity.Idle || s.StatusQualifier == SessionQualifier.HostDisconnected)
        {
            p.LastSeenAt = RefTime.Of(s.LastEventAt);
        }

        // A qualifier overrides line 3 only outside waiting and loading states, except HostLost,
        // which overrides everywhere. The waiting prompt text is kept otherwise.
        if (s.StatusQualifier is SessionQualifier qualifier && (!s.Activity.IsWaiting() && s.Activity != SessionActivity.Starting || qualifier == SessionQualifier.HostDisconnected))
        {
            p.Line3 = KeyText(qualifier);
        }
        if (showReadOnlyQualifier && s.Activity.IsWaiting())
        {
            // Without a caller-supplied now, freshness is judged against the last event time, so a
            // pending request counts as fresh relative to when it was last seen.
            DateTimeOffset cap = now.HasValue ? RefTime.Date(now.Value) : s.LastEventAt;
            // Permission is actionable only with an approval route, a fresh pending approval that
            // allows or denies, and for Codex an app-server target or a local desktop target
            // matching this session and request. Questions need a local host, an agent whose
            // request id prefix marks a keypad-answerable route, and a fresh answerable question.
            bool menuActionable = s.Activity == SessionActivity.WaitingPermission
                ? s.HasApprovalRoute && s.PendingApproval is { } a && a.IsFresh(cap)
                    && (a.CanAllow || a.CanDeny)
                    && (s.Agent != AgentKind.Codex || a.AppServerTarget is not null
                        || a.DesktopTarget?.HostID == "local"
                            && a.DesktopTarget?.ThreadID == s.Id
                            && a.DesktopTarget?.Identity == a.RequestID)
                : s.Host == "local"
                    && (s.Agent == AgentKind.ClaudeCode || s.Agent.IsExternal
                        || s.Agent == AgentKind.Codex && s.PendingQuestion?.RequestID?.StartsWith("codex-desktop:") == true
                        || s.Agent == AgentKind.Antigravity && s.PendingQuestion?.RequestID?.StartsWith("antigravity:") == true
                        || s.Agent == AgentKind.KimiCode && s.PendingQuestion?.RequestID?.StartsWith("kimi:") == true)
                    && s.PendingQuestion is { Answerable: true } pq && pq.IsFresh(cap);
            // The read-only qualifier replaces line 3 when answers are enabled, or only fills an
            // empty line 3 otherwise. HostLost keeps its own text.
            if (!menuActionable && (keypadAnswersEnabled || p.Line3.Length == 0)
                && s.StatusQualifier != SessionQualifier.HostDisconnected)
            {
                // Read-only waiting: the prompt can't be answered from the keypad.
                p.Line3 = KeyText(SessionQualifier.AnswerOnScreen);
            }
        }

        return p;
    }
}
