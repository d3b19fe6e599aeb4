/*
 * Tracks the live status of one thread by merging three inputs into shared mutable state:
 * index-row fields copied by ApplyRow, transcript records fed through Apply, and hook events fed
 * through ApplyHook. Apply and ApplyHook both drive the same turn fields (TurnOpen, Turns,
 * OpenTools, HookPermission, ClosedHookTurn, FinishedToolIDs). They drop late or reordered input
 * by rejecting repeated ordinals, turn ids older than the newest remembered one, tombstoned turns
 * and tool starts whose finish already arrived. Resolve reads that state, together with an engine
 * status, in a fixed priority order to produce one ResolvedState. Clone copies the four lists
 * (Children recursively), and Equals compares all stored state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Veltaro.Sessions;

/// <summary>One CLI/exec/Desktop thread, assembled from its index row, an incremental
/// file tail and hooks.</summary>
public sealed class CodexThreadState : IEquatable<CodexThreadState>
{
    /// <summary>
    /// Set only by the constructor; Title falls back to its last six characters when no name, title
    /// or working directory yields text.
    /// </summary>
    public string Id { get; }
    /// <summary>
    /// Last fallback for OrderRank, the start of the Starting window in Resolve, and the reference
    /// point for deciding whether a TaskStarted record is a replayed tail.
    /// </summary>
    public DateTimeOffset FirstSeenAt { get; set; }
    public CodexThreadMeta? Meta { get; set; }
    /// <summary>
    /// The Db* fields are written only by ApplyRow and act as fallbacks behind transcript-derived
    /// values in Cwd, Model, Originator, IsExec and LastActivityAt.
    /// </summary>
    public string? DbName { get; set; }

    public string? DbTitle { get; set; }

    public string? DbCwd { get; set; }
    public string? DbModel { get; set; }
    public string? DbOriginator { get; set; }
    public CodexThreadKind DbKind { get; set; }
    public DateTimeOffset? DbRecencyAt { get; set; }
    /// <summary>
    /// EngineStatus returns this value when the thread is a CLI thread or when NativeEngineObserved
    /// is true, even for exec or app threads.
    /// </summary>
    public bool NativeEngineRunning { get; set; }
    public bool NativeEngineObserved { get; set; }
    /// <summary>
    /// Second title candidate for non-exec threads and third for exec threads.
    /// </summary>
    public string? IndexName { get; set; }
    /// <summary>
    /// Set from TurnContext records, and only when a record carries a value, so a context without a
    /// cwd keeps the previous one; it takes precedence over DbCwd and Meta in Cwd.
    /// </summary>
    public string? ContextCwd { get; set; }
    public string? ContextModel { get; set; }

    /// <summary>
    /// Set by StartTurn; cleared by TaskComplete, TurnAborted, the Stop and Interrupt hooks, and
    /// ResetTurnState.
    /// </summary>
    public bool TurnOpen { get; set; }
    public string? TurnID { get; set; }
    /// <summary>
    /// Set by any TaskStarted, TaskComplete or TurnAborted record, including ones ignored for older
    /// turns; while false and Meta is known, Resolve can report Starting.
    /// </summary>
    public bool EverStarted { get; set; }

    /// <summary>
    /// Ordered oldest to newest and capped at MaxOpenTools by dropping from the front; Resolve
    /// shows the last entry and treats the last BlocksOnUser entry as the waiting question.
    /// </summary>
    public List<CodexOpenTool> OpenTools { get; set; } = new();

    /// <summary>
    /// After a TaskComplete exactly one of ErrorDetail and DoneAt is set: an error clears DoneAt, a
    /// clean finish clears ErrorDetail.
    /// </summary>
    public string? ErrorDetail { get; set; }
    public DateTimeOffset? DoneAt { get; set; }
    public bool Interrupted { get; set; }

    /// <summary>
    /// Only moves forward, because each record's clamped time is merged with Max.
    /// </summary>
    public DateTimeOffset? LastRecordAt { get; set; }
    /// <summary>
    /// Apply rejects any record whose ordinal is not above this; records without an ordinal never
    /// update or consult it.
    /// </summary>
    public int? LastOrdinal { get; set; }
    /// <summary>
    /// Moved only by turn-level evidence (turn start, end, abort, blocking tool, first SessionMeta,
    /// hook turn changes); OrderRank ranks on it.
    /// </summary>
    public DateTimeOffset? TurnActivityAt { get; set; }
    /// <summary>
    /// Moved by tool, command and agent-message records; OrderRank only considers it in
    /// ReorderOn.All mode.
    /// </summary>
    public DateTimeOffset? AnyActivityAt { get; set; }

    public string? Message { get; set; }
    public string? MessageID { get; set; }
    /// <summary>
    /// Drives the Streaming window in Resolve; SetFinalMessage keeps an existing value, so a final
    /// message does not restart that window.
    /// </summary>
    public DateTimeOffset? LastMessageAt { get; set; }

    /// <summary>
    /// SubagentDetail turns this into the status text attached to Tool and Thinking states.
    /// </summary>
    public int SubagentCount { get; set; }
    public List<CodexThreadState> Children { get; set; } = new();

    /// <summary>
    /// Recent turn ids, newest last, unique, capped at MaxRememberedIDs; the last entry is the
    /// current turn for IsOlderTurn, and an id missing here counts as a new turn in ApplyHook.
    /// </summary>
    public List<string> Turns { get; set; } = new();

    private PendingDecision? hookPermission;

    public PendingDecision? HookPermission
    {
        get => hookPermission;
        // Clearing the request also clears its owning tool id, so a later tool start or finish
        // cannot match an owner left over from an earlier request.
        set
        {
            hookPermission = value;
            if (value is null)
            {
                HookPermissionToolID = null;
            }
        }
    }

    /// <summary>
    /// The call id that owns HookPermission; a matching ToolFinished, CommandCompleted or
    /// PostToolUse clears the request.
    /// </summary>
    public string? HookPermissionToolID { get; set; }
    public bool HookCompacting { get; set; }
    /// <summary>
    /// Tool ids whose PostToolUse arrived before any matching open tool, capped at
    /// MaxRememberedIDs; a later PreToolUse for one of them consumes the entry and is dropped.
    /// </summary>
    public List<string> FinishedToolIDs { get; set; } = new();
    /// <summary>
    /// Turn id closed by a Stop or Interrupt hook; a TaskStarted record or a tool hook with this id
    /// is ignored until StartTurn or ResetTurnState clears it.
    /// </summary>
    public string? ClosedHookTurn { get; set; }

    public DateTimeOffset? LastHookAt { get; set; }
    /// <summary>
    /// Updated from the veltaro_cmux object of any hook, even one that ApplyHook then rejects.
    /// </summary>
    public string? CmuxWorkspaceID { get; set; }
    public string? CmuxPanelID { get; set; }
    public DateTimeOffset? LastPromptHookAt { get; set; }
    public bool MissedPromptHook { get; set; }
    /// <summary>
    /// Set to the TaskStarted time when the UserPromptSubmit hook looks missing; cleared when that
    /// hook arrives or by ResetTurnState.
    /// </summary>
    public DateTimeOffset? HookCheckAt { get; set; }
    /// <summary>
    /// Keeps the time of the first SessionMeta record only, because later ones use ??=.
    /// </summary>
    public DateTimeOffset? MetaRecordAt { get; set; }

    public const int MaxOpenTools = 16;
    public const int MaxRememberedIDs = 16;
    /// <summary>
    /// In seconds: how far a record may lag its observation time and still count as live, and how
    /// old a thread's first SessionMeta may be at first sight before its tail counts as replayed.
    /// </summary>
    public const double LiveRecordWindow = 10;
    /// <summary>
    /// In seconds: a prompt hook up to this long before a TaskStarted still counts as belonging to
    /// it.
    /// </summary>
    public const double PromptHookWindow = 3;
    public const int MaxTitleCharacters = 80;

    public CodexThreadState(string id, DateTimeOffset now)
    {
        Id = id;
        FirstSeenAt = now;
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a >= b ? a : b;
    private static DateTimeOffset Min(DateTimeOffset a, DateTimeOffset b) => a <= b ? a : b;

    /// <summary>
    /// Returns false only for a record whose ordinal is at or below LastOrdinal (last 5, incoming 5
    /// gives false); every other record is applied and returns true, even when its event changes
    /// nothing.
    /// </summary>
    public bool Apply(CodexRolloutRecord record, DateTimeOffset observedAt)
    {
        if (record.Ordinal is int ordinal)
        {
            if (LastOrdinal is int last && ordinal <= last)
            {
                return false;
            }
            LastOrdinal = ordinal;
        }

        // A missing timestamp uses observedAt, and a future timestamp is clamped to it: stamped
        // 12:00:05 but observed 12:00:03 gives 12:00:03, so a clock-skewed record cannot push
        // activity times ahead.
        var at = Min(record.Timestamp ?? observedAt, observedAt);
        LastRecordAt = Max(LastRecordAt ?? at, at);

        // This first pass only feeds AnyActivityAt; the second switch does the per-event state
        // changes.
        switch (record.Event)
        {
            case CodexRolloutEvent.ToolStarted _:
            case CodexRolloutEvent.ToolFinished _:
            case CodexRolloutEvent.CommandCompleted _:
            case CodexRolloutEvent.AgentMessage _:
                MarkAny(at);
                break;
        }

        switch (record.Event)
        {
            // Only the first SessionMeta counts as turn activity, but each later one replaces
            // Meta.
            case CodexRolloutEvent.SessionMeta meta:
                if (Meta is null)
                {
                    MarkTurn(at);
                }
                MetaRecordAt ??= at;
                Meta = meta.Meta;
                break;
            case CodexRolloutEvent.TurnContext ctx:
                if (ctx.Cwd is not null)
                {
                    ContextCwd = ctx.Cwd;
                }
                if (ctx.Model is not null)
                {
                    ContextModel = ctx.Model;
                }
                break;
            case CodexRolloutEvent.TaskStarted started:
                {
                    if (started.TurnID is string runId && runId == ClosedHookTurn)
                    {
                        // The hooks already closed this turn; this late file copy must not reopen it.
                        EverStarted = true;
                        break;
                    }
                    // A TaskStarted repeating the id of the still-open newest turn keeps that
                    // turn's tools and message; a start without an id always begins a fresh turn.
                    var repeatOfCurrent = started.TurnID is string repeatRunId
                        && Turns.Count > 0 && repeatRunId == Turns[^1] && TurnOpen;
                    if (!repeatOfCurrent)
                    {
                        StartTurn(started.TurnID);
                        MissedPromptHook = false;
                    }
                    MarkTurn(at);
                    EverStarted = true;
                    // A live start whose UserPromptSubmit hook has not landed within a few seconds
                    // asks for one transcript check. A tail replayed from a thread that was already
                    // old when first seen, and records outside the live window, are skipped.
                    var replayedTail = at < FirstSeenAt
                        && MetaRecordAt is { } metaAt && (FirstSeenAt - metaAt).TotalSeconds > LiveRecordWindow;
                    // Example: start at 12:00:00 observed at 12:00:04 is within 10 seconds; a
                    // prompt hook at 11:59:58 is at or after 11:59:57, so no check; a hook at
                    // 11:59:50, or none, sets HookCheckAt.
                    var promptHookMissed = !replayedTail
                        && (observedAt - at).TotalSeconds <= LiveRecordWindow
                        && !(LastPromptHookAt is { } prompted && prompted >= at.AddSeconds(-PromptHookWindow));
                    if (promptHookMissed)
                    {
                        HookCheckAt = at;
                    }
                    break;
                }
            case CodexRolloutEvent.TaskComplete complete:
                // A completion for an earlier remembered turn only marks EverStarted and leaves
                // the current turn's state alone.
                if (IsOlderTurn(complete.TurnID))
                {
                    EverStarted = true;
                    break;
                }
                MarkTurn(at);
                NoteTurn(complete.TurnID);
                TurnOpen = false;
                EverStarted = true;
                // Ending the turn drops all open tools and any pending permission, so Resolve
                // cannot report a wait for a finished turn.
                OpenTools = new();
                Interrupted = false;
                HookPermission = null;
                HookCompacting = false;
                if (complete.Error is string error)
                {
                    ErrorDetail = error;
                    DoneAt = null;
                }
                else
                {
                    ErrorDetail = null;
                    DoneAt = at;
                }
                if (complete.LastMessage is string lastMessage)
                {
                    // The id is "final:" plus the turn id, else TurnID, else the reference form of
                    // the record time; SetFinalMessage keeps the current id when the text is
                    // unchanged.
                    SetFinalMessage(lastMessage, $"final:{complete.TurnID ?? TurnID ?? Dates.ToReference(at).ToString(CultureInfo.InvariantCulture)}", at);
                }
                break;
            // Handled like TaskComplete, except that DoneAt is cleared, Interrupted is set and no
            // final message is taken.
            case CodexRolloutEvent.TurnAborted aborted:
                if (IsOlderTurn(aborted.TurnID))
                {
                    EverStarted = true;
                    break;
                }
                MarkTurn(at);
                NoteTurn(aborted.TurnID);
                TurnOpen = false;
                EverStarted = true;
                OpenTools = new();
                DoneAt = null;
                Interrupted = true;
                HookPermission = null;
                HookCompacting = false;
                break;
            case CodexRolloutEvent.ToolStarted started:
                // Only a tool that waits on the user counts as turn activity; other tool starts
                // feed AnyActivityAt through the first switch.
                if (started.BlocksOnUser)
                {
                    MarkTurn(at);
                }
                // Removing any entry with the same call id first moves a repeated start to the end
                // instead of duplicating it.
                OpenTools.RemoveAll(x => x.CallID == started.CallID);
                OpenTools.Add(new CodexOpenTool
                {
                    CallID = started.CallID,
                    Label = started.Label,
                    Question = started.Question,
                    Questions = started.QuestionList,
                    RequestText = record.RequestText,
                    BlocksOnUser = started.BlocksOnUser,
                    Refinable = started.Label == "Running",
                    Kind = started.Kind
                });
                // With 17 open tools the oldest one, at index 0, is dropped, leaving 16.
                if (OpenTools.Count > MaxOpenTools)
                {
                    OpenTools.RemoveRange(0, OpenTools.Count - MaxOpenTools);
                }
                // Binds an ownerless hook permission to the first tool that starts at or before
                // the request time, so that tool's finish clears it.
                if (HookPermission is { } pending && HookPermissionToolID == null && at <= pending.Since)
                {
                    HookPermissionToolID = started.CallID;
                }
                break;
            case CodexRolloutEvent.ToolFinished finished:
                OpenTools.RemoveAll(x => x.CallID == finished.CallID);
                if (HookPermission != null && finished.CallID == HookPermissionToolID)
                {
                    HookPermission = null;
                }
                break;
            case CodexRolloutEvent.CommandCompleted completed:
                {
                    // Targets the newest relabelable row; the row stays open and only its label
                    // changes. The permission is cleared only when it belongs to that row and the
                    // command completed after the request.
                    var index = OpenTools.FindLastIndex(x => x.Refinable);
                    if (index >= 0)
                    {
                        if (HookPermission is { } pendingAtCompletion && at > pendingAtCompletion.Since
                            && OpenTools[index].CallID == HookPermissionToolID)
                        {
                            HookPermission = null;
                        }
                        OpenTools[index] = OpenTools[index] with { Label = completed.Label };
                    }
                    break;
                }
            // Each agent message replaces the previous one; Resolve reports Streaming while
            // LastMessageAt is within the streaming window.
            case CodexRolloutEvent.AgentMessage message:
                Message = message.Text;
                MessageID = message.Id;
                LastMessageAt = at;
                break;
        }
        return true;
    }

    /// <summary>
    /// Keeps the later of the stored and given times, so an out-of-order record never moves turn
    /// activity backward.
    /// </summary>
    private void MarkTurn(DateTimeOffset at)
    {
        TurnActivityAt = Max(TurnActivityAt ?? at, at);
    }

    private void MarkAny(DateTimeOffset at)
    {
        AnyActivityAt = Max(AnyActivityAt ?? at, at);
    }

    /// <summary>
    /// Resets every per-turn field and records the id in Turns; EverStarted, activity times and the
    /// hook timestamps are left for the callers to set.
    /// </summary>
    private void StartTurn(string? turn)
    {
        TurnOpen = true;
        TurnID = turn;
        NoteTurn(turn);
        OpenTools = new();
        ErrorDetail = null;
        DoneAt = null;
        Interrupted = false;
        Message = null;
        MessageID = null;
        LastMessageAt = null;
        HookPermission = null;
        HookCompacting = false;
        ClosedHookTurn = null;   // a new turn begins a fresh hook epoch
        FinishedToolIDs = new();
    }

    // A remembered turn id that is not the latest one.
    private bool IsOlderTurn(string? turn)
    {
        return turn != null && Turns.Count > 0 && turn != Turns[^1] && Turns.Contains(turn);
    }

    /// <summary>
    /// Moves the id to the end, keeping ids unique: [a, b, c] noting b gives [a, c, b]; past 16
    /// entries the oldest are dropped.
    /// </summary>
    private void NoteTurn(string? turn)
    {
        if (turn is null)
        {
            return;
        }
        Turns.RemoveAll(x => x == turn);
        Turns.Add(turn);
        if (Turns.Count > MaxRememberedIDs)
        {
            Turns.RemoveRange(0, Turns.Count - MaxRememberedIDs);
        }
    }

    /// <summary>
    /// Returns false when the event is ignored, but the veltaro_cmux ids and LastHookAt are updated
    /// before any check, so even a rejected hook records them.
    /// </summary>
    public bool ApplyHook(HookEvent @event, DateTimeOffset t)
    {
        var p = @event.Payload;
        var cmux = p["veltaro_cmux"]?.Obj;
        if (cmux != null)
        {
            if (HookPayload.UuidValue(cmux.GetValueOrDefault("workspace")) is string workspace)
            {
                CmuxWorkspaceID = workspace;
            }
            if (HookPayload.UuidValue(cmux.GetValueOrDefault("panel")) is string panel)
            {
                CmuxPanelID = panel;
            }
        }
        var turn = HookPayload.NonEmpty(p["turn_id"]?.Str);
        LastHookAt = t;

        if (IsOlderTurn(turn))
        {
            return false;
        }

        // True only for an id not yet in Turns; a hook without an id never counts as starting a
        // turn.
        var startsNewTurn = turn != null && !Turns.Contains(turn);
        switch (@event.Name.RawValue)
        {
            case "UserPromptSubmit":
                LastPromptHookAt = t;
                HookCheckAt = null;   // the hook arrived after all; the deadline is moot
                MissedPromptHook = false;
                // An unseen id starts a turn, as does a hook without an id when no turn is open; a
                // repeat for the current turn only records the prompt time.
                if (startsNewTurn || (turn == null && !TurnOpen))
                {
                    StartTurn(turn);
                    MarkTurn(t);
                }
                break;
            case "PreToolUse":
            case "PostToolUse":
            case "PermissionRequest":
                if (turn != null && turn == ClosedHookTurn)
                {
                    return false;   // Stop for this id already closed the turn
                }
                // An unseen id while another turn is open is dropped; an unseen id with no open
                // turn starts one; a known id with no open turn is dropped.
                if (startsNewTurn)
                {
                    if (TurnOpen)
                    {
                        return false;
                    }
                    StartTurn(turn);
                }
                else if (!TurnOpen)
                {
                    return false;
                }
                var toolID = HookPayload.NonEmpty(p["tool_use_id"]?.Str);
                switch (@event.Name.RawValue)
                {
                    case "PreToolUse":
                        if (toolID == null)
                        {
                            break;
                        }
                        // The PostToolUse arrived first and was remembered; this late start
                        // consumes that entry and adds no row, so the tool is not shown as running
                        // forever.
                        if (FinishedToolIDs.IndexOf(toolID) is int reorderedStop and >= 0)
                        {
                            FinishedToolIDs.RemoveAt(reorderedStop);
                            return false;            // its PostToolUse already arrived
                        }
                        // Label falls back from tool_label to tool_name to "Tool"; hook rows are
                        // never relabelable and never count as waiting on the user.
                        var tool = HookPayload.NonEmpty(p["tool_label"]?.Str) ?? p["tool_name"]?.Str ?? "Tool";
                        var kind = ToolLabel.Kind(p["tool_name"]?.Str ?? "", null);
                        OpenTools.RemoveAll(x => x.CallID == toolID);
                        OpenTools.Add(new CodexOpenTool
                        {
                            CallID = toolID,
                            Label = tool,
                            BlocksOnUser = false,
                            Refinable = false,
                            Kind = kind,
                        });
                        if (OpenTools.Count > MaxOpenTools)
                        {
                            OpenTools.RemoveRange(0, OpenTools.Count - MaxOpenTools);
                        }
                        break;
                    case "PostToolUse":
                        // With no owner recorded, no tool id, or the owning id, the pending
                        // permission counts as answered.
                        if (HookPermissionToolID is null || toolID is null || toolID == HookPermissionToolID)
                        {
                            HookPermission = null;
                        }
                        if (toolID is null) break;
                        // Match by exact id, not position: a blocking tool's End can arrive in a
                        // later batch — even after the model moved on — and removing only the
                        // last row would pop the wrong one and strand the real request forever.
                        if (OpenTools.Any(x => x.CallID == toolID))
                        {
                            OpenTools.RemoveAll(x => x.CallID == toolID);
                        }
                        else
                        {
                            FinishedToolIDs.Add(toolID);   // retained for a reordered older Start
                            if (FinishedToolIDs.Count > MaxRememberedIDs)
                            {
                                FinishedToolIDs.RemoveRange(0, FinishedToolIDs.Count - MaxRememberedIDs);
                            }
                        }
                        break;
                    default:
                        // Without an explicit tool id, the newest unfinished tool owns the marker.
                        var toolLabel = HookPayload.NonEmpty(p["tool_label"]?.Str) ?? p["tool_name"]?.Str;
                        // Only a request arriving while none is pending counts as turn activity; a
                        // repeated request replaces the label and time without moving
                        // TurnActivityAt.
                        if (HookPermission == null)
                        {
                            MarkTurn(t);   // a request appearing is fresh evidence of a live turn
                        }
                        // Owner is the explicit tool id, else the newest open tool, else none; an
                        // ownerless request can later be claimed by a ToolStarted record stamped
                        // at or before it.
                        var ownerID = toolID
                            ?? (OpenTools.Count > 0 ? OpenTools[OpenTools.Count - 1].CallID : null);
                        HookPermission = new PendingDecision { Label = toolLabel, Since = t };
                        HookPermissionToolID = ownerID;
                        break;
                }
                break;
            case "PreCompact":
                HookCompacting = true;
                break;
            case "PostCompact":
                HookCompacting = false;
                break;
            case "Stop":
                {
                    // A Stop for an id never seen in Turns is dropped, so it cannot end whatever
                    // turn is current.
                    if (startsNewTurn)
                    {
                        return false;   // Stop for a turn id that was never established
                    }
                    // Tombstone the exact id that was closed, falling back to the latest
                    // remembered turn when the hook carries no id.
                    ClosedHookTurn = turn ?? (Turns.Count > 0 ? Turns[^1] : null);
                    MarkTurn(t);
                    TurnOpen = false;
                    OpenTools = new();
                    HookPermission = null;
                    HookCompacting = false;
                    Interrupted = false;
                    ErrorDetail = null;
                    // Unlike TaskComplete, the finish time is the hook time and any earlier error
                    // detail is cleared.
                    DoneAt = t;
                    if (HookPayload.NonEmpty(p["last_assistant_message"]?.Str) is string last)
                    {
                        SetFinalMessage(last, $"final:{turn ?? TurnID ?? Dates.ToReference(t).ToString(CultureInfo.InvariantCulture)}", t);
                    }
                    break;
                }
            case "Interrupt":
                if (startsNewTurn)
                {
                    return false;   // stale abort for an un-established turn id
                }
                // Tombstoned like Stop, so the turn's later transcript start or tool hooks cannot
                // reopen it; DoneAt is cleared so Resolve reports Idle with "interrupted".
                ClosedHookTurn = turn ?? (Turns.Count > 0 ? Turns[^1] : null);
                MarkTurn(t);
                TurnOpen = false;
                OpenTools = new();
                HookPermission = null;
                HookCompacting = false;
                DoneAt = null;
                Interrupted = true;
                break;
        }
        return true;
    }

    /// <summary>A hook's <c>last_assistant_message</c> and the transcript's
    /// <c>task_complete.last_agent_message</c> carry the same text under two ids; a repeat of
    /// the current message keeps the id it already has.</summary>
    private void SetFinalMessage(string text, string id, DateTimeOffset t)
    {
        // Compares trimmed text, so whitespace-only differences keep the existing id and time.
        if (Message != null && Message.Trim() == text.Trim())
        {
            return;
        }
        Message = text;
        MessageID = id;
        // Keeps an earlier message time, so a final message following agent messages does not
        // restart the Streaming window.
        LastMessageAt ??= t;
    }

    /// <summary>
    /// Clears turn, tool, message and hook-turn state, including LastOrdinal, so records re-read
    /// from the beginning are accepted again; index fields, Meta, activity times and LastRecordAt
    /// stay.
    /// </summary>
    public void ResetTurnState()
    {
        Turns = new();
        HookPermission = null;
        HookCompacting = false;
        ClosedHookTurn = null;
        FinishedToolIDs = new();
        HookCheckAt = null;
        TurnOpen = false;
        TurnID = null;
        EverStarted = false;
        OpenTools = new();
        ErrorDetail = null;
        DoneAt = null;
        Interrupted = false;
        LastOrdinal = null;
        Message = null;
        MessageID = null;
        LastMessageAt = null;
    }

    /// <summary>
    /// Clearing DoneAt ends the Done state early, so Resolve falls through to Starting or Idle.
    /// </summary>
    public void Acknowledge()
    {
        DoneAt = null;
    }

    /// <summary>Copies an index row's fields without touching tail state.</summary>
    public void ApplyRow(CodexThreadRow row)
    {
        DbName = row.Name;
        DbTitle = row.Title;
        DbCwd = row.Cwd;
        DbModel = row.Model;
        DbOriginator = row.Originator;
        DbKind = row.Kind;
        DbRecencyAt = row.RecencyAt;
    }

    /// <summary>
    /// First non-blank candidate wins, taking its first line cleaned to MaxTitleCharacters;
    /// otherwise the cwd's last component; otherwise "Codex " plus the last six characters of Id,
    /// or all of it when shorter ("abc" gives "Codex abc").
    /// </summary>
    public string Title
    {
        get
        {
            // Exec threads prefer the index title over the index name.
            var candidates = IsExec
                ? new[] { DbName, DbTitle, IndexName }
                : new[] { DbName, IndexName, DbTitle };
            foreach (var candidate in candidates.OfType<string>())
            {
                var line = ToolLabel.FirstLine(candidate);
                if (line.Trim().Length > 0)
                {
                    return ToolLabel.Clean(line, MaxTitleCharacters);
                }
            }
            if (Cwd is string cwd && LastPathComponent(cwd) is string component && component.Length > 0)
            {
                return component;
            }
            return "Codex " + Id[Math.Max(0, Id.Length - 6)..];
        }
    }

    /// <summary>
    /// Examples: "/home/x/proj/" gives "proj", "C:\\work" gives "work"; "/" trims to empty and
    /// "C:\\" trims to the bare drive "C:", and both give null.
    /// </summary>
    private static string? LastPathComponent(string path)
    {
        var trimmed = path.TrimEnd('/', '\\');
        if (trimmed.Length == 0)
        {
            return null;
        }
        var sep = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        var name = sep < 0 ? trimmed : trimmed[(sep + 1)..];
        return name.Length == 0 || (name.Length == 2 && name[1] == ':' && sep < 0) ? null : name;
    }

    // Active frames win, index rows fill gaps, session metadata comes last.
    public string? Cwd => ContextCwd ?? DbCwd ?? Meta?.Cwd;

    /// <summary>
    /// Model from the latest turn context wins over the index row; Meta carries no model here.
    /// </summary>
    public string? Model => ContextModel ?? DbModel;
    public string? Originator => Meta?.Originator ?? DbOriginator;
    /// <summary>
    /// Kind from session metadata wins over the index row's kind.
    /// </summary>
    public bool IsExec => (Meta?.Kind ?? DbKind) == CodexThreadKind.User("exec");
    public bool IsCLI
        => CodexThreadFilter.IsCLIUserThread(Meta?.Kind ?? DbKind, Originator);
    public bool IsCodexApp
        => CodexThreadFilter.IsCodexAppUserThread(Meta?.Kind ?? DbKind, Originator);

    /// <summary>Thread-local engine status. A native CLI thread uses its own observed engine;
    /// exec and app threads count as running; anything else follows the desktop status.</summary>
    public CodexEngineStatus EngineStatus(CodexEngineStatus desktop)
    {
        if (IsCLI || NativeEngineObserved)
        {
            return new CodexEngineStatus(NativeEngineRunning);
        }
        if (IsExec || IsCodexApp)
        {
            return new CodexEngineStatus(true);
        }
        return desktop;
    }

    /// <summary>
    /// "Codex Desktop" maps to "codex-desktop"; any other originator is lower-cased with spaces
    /// turned into hyphens, so "My Tool" gives "my-tool".
    /// </summary>
    public string? Entrypoint
        => Originator switch
        {
            null => null,
            "Codex Desktop" => "codex-desktop",
            var s => s.ToLowerInvariant().Replace(" ", "-")
        };

    /// <summary>
    /// Later of the newest transcript record and the index recency; DistantPast when neither is
    /// known.
    /// </summary>
    public DateTimeOffset LastActivityAt
        => Max(LastRecordAt ?? Dates.DistantPast, DbRecencyAt ?? Dates.DistantPast);

    /// <summary>Ordering rank: turn activity, falling back to index recency and first sight;
    /// in <c>All</c> mode any newer activity counts too.</summary>
    public DateTimeOffset OrderRank(ReorderOn mode)
    {
        var turnRank = TurnActivityAt ?? DbRecencyAt ?? FirstSeenAt;
        var otherRank = mode == ReorderOn.All ? AnyActivityAt : null;
        return otherRank is DateTimeOffset other ? Max(turnRank, other) : turnRank;
    }

    /// <summary>
    /// Any of an open turn, an open tool or a pending permission counts as busy.
    /// </summary>
    public bool LooksBusy => TurnOpen || OpenTools.Count > 0 || HookPermission != null;

    /// <summary>
    /// Newest open tool that waits on the user; this row is also where the request text and
    /// question list are read.
    /// </summary>
    private CodexOpenTool? WaitingTool => OpenTools.LastOrDefault(x => x.BlocksOnUser);
    public string? WaitingRequestText => WaitingTool?.RequestText;
    public IReadOnlyList<QuestionSpec> WaitingQuestions => WaitingTool?.Questions ?? Array.Empty<QuestionSpec>();

    /// <summary>
    /// Checks run in a fixed order and the first match wins: offline, error, stale busy,
    /// permission, question, compacting, tool, streaming, thinking, done, starting, idle.
    /// </summary>
    public ResolvedState Resolve(DateTimeOffset now, CodexEngineStatus engine, SessionTimings timings,
                                 bool allowHeuristicWaits = true)
    {
        engine = EngineStatus(engine);
        if (!engine.Running)
        {
            return new ResolvedState { Activity = SessionActivity.Offline, StatusDetail = "Codex not running" };
        }

        if (ErrorDetail is string error)
        {
            return new ResolvedState { Activity = SessionActivity.Error, StatusDetail = error };
        }

        // Busy state whose last record predates the current engine start is left over from an
        // earlier engine run, so it shows as Idle and "interrupted" instead.
        if (LooksBusy && engine.StartedAt is DateTimeOffset started && LastRecordAt is DateTimeOffset lastRecord && lastRecord < started)
        {
            return new ResolvedState { Activity = SessionActivity.Idle, StatusDetail = "interrupted" };
        }

        // Permission waits are skipped when allowHeuristicWaits is false; a blocking question from
        // the transcript can still be reported.
        if (allowHeuristicWaits && HookPermission is { } permission)
        {
            return new ResolvedState { Activity = SessionActivity.WaitingPermission, StatusDetail = permission.Label ?? "permission" };
        }

        // The blocking marker lives on the open call, which vanishes at turn end with it.
        if (WaitingTool is { } waiting)
        {
            return new ResolvedState { Activity = SessionActivity.WaitingQuestion, StatusDetail = waiting.Question ?? "question" };
        }

        if (HookCompacting)
        {
            return new ResolvedState { Activity = SessionActivity.Compacting };
        }

        if (OpenTools.Count > 0)
        {
            var current = OpenTools[^1];
            return new ResolvedState { Activity = SessionActivity.Tool, ToolLabel = current.Label, StatusDetail = SubagentDetail, ToolKind = current.Kind };
        }

        // Streaming needs both a message and a message time within the streaming window.
        if (LastMessageAt is DateTimeOffset lastMessage && (now - lastMessage).TotalSeconds < timings.StreamingWindow && Message != null)
        {
            return new ResolvedState { Activity = SessionActivity.Streaming };
        }

        if (TurnOpen)
        {
            return new ResolvedState { Activity = SessionActivity.Thinking, StatusDetail = SubagentDetail };
        }

        // Done shows only until DoneDecay seconds pass or Acknowledge clears DoneAt.
        if (DoneAt is DateTimeOffset done && (now - done).TotalSeconds < timings.DoneDecay)
        {
            return new ResolvedState { Activity = SessionActivity.Done };
        }

        // Starting applies to a thread with session metadata whose turn never began, within
        // StartingWindow seconds of first sight.
        if (Meta != null && !EverStarted && (now - FirstSeenAt).TotalSeconds < timings.StartingWindow)
        {
            return new ResolvedState { Activity = SessionActivity.Starting };
        }

        return new ResolvedState { Activity = SessionActivity.Idle, StatusDetail = Interrupted ? "interrupted" : null };
    }

    /// <summary>
    /// 0 gives no detail, 1 gives "1 agent", 3 gives "3 agents".
    /// </summary>
    private string? SubagentDetail => SubagentCount switch
    {
        0 => null,
        1 => "1 agent",
        var count => count + " agents"
    };

    /// <summary>
    /// MemberwiseClone shares Meta, HookPermission and the list elements; only the lists themselves
    /// are new, so changing a list in the copy leaves the original's list unchanged.
    /// </summary>
    public CodexThreadState Clone()
    {
        var copy = (CodexThreadState)MemberwiseClone();
        copy.OpenTools = new(OpenTools);
        copy.Children = Children.Select(x => x.Clone()).ToList();
        copy.Turns = new(Turns);
        copy.FinishedToolIDs = new(FinishedToolIDs);
        return copy;
    }

    /// <summary>
    /// Lists are compared element by element in order, and Children are compared through this same
    /// method, recursively.
    /// </summary>
    public bool Equals(CodexThreadState? o)
    {
        return o != null
            && Id == o.Id
            && FirstSeenAt == o.FirstSeenAt
            && Meta == o.Meta
            && DbName == o.DbName
            && DbTitle == o.DbTitle
            && DbCwd == o.DbCwd
            && DbModel == o.DbModel
            && DbOriginator == o.DbOriginator
            && DbKind == o.DbKind
            && DbRecencyAt == o.DbRecencyAt
            && NativeEngineRunning == o.NativeEngineRunning
            && NativeEngineObserved == o.NativeEngineObserved
            && IndexName == o.IndexName
            && ContextCwd == o.ContextCwd
            && ContextModel == o.ContextModel
            && TurnOpen == o.TurnOpen
            && TurnID == o.TurnID
            && EverStarted == o.EverStarted
            && OpenTools.SequenceEqual(o.OpenTools)
            && ErrorDetail == o.ErrorDetail
            && DoneAt == o.DoneAt
            && Interrupted == o.Interrupted
            && LastRecordAt == o.LastRecordAt
            && LastOrdinal == o.LastOrdinal
            && TurnActivityAt == o.TurnActivityAt
            && AnyActivityAt == o.AnyActivityAt
            && Message == o.Message
            && MessageID == o.MessageID
            && LastMessageAt == o.LastMessageAt
            && SubagentCount == o.SubagentCount
            && Children.SequenceEqual(o.Children)
            && Turns.SequenceEqual(o.Turns)
            && HookPermission == o.HookPermission
            && HookPermissionToolID == o.HookPermissionToolID
            && HookCompacting == o.HookCompacting
            && ClosedHookTurn == o.ClosedHookTurn
            && FinishedToolIDs.SequenceEqual(o.FinishedToolIDs)
            && LastHookAt == o.LastHookAt
            && CmuxWorkspaceID == o.CmuxWorkspaceID
            && CmuxPanelID == o.CmuxPanelID
            && LastPromptHookAt == o.LastPromptHookAt
            && MissedPromptHook == o.MissedPromptHook
            && HookCheckAt == o.HookCheckAt
            && MetaRecordAt == o.MetaRecordAt;
    }

    public override bool Equals(object? obj) => Equals(obj as CodexThreadState);

    /// <summary>
    /// Hashes only four of the compared fields, which stays consistent with Equals, since equal
    /// states agree on all of them.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, LastRecordAt, TurnOpen, Message);

    public override string ToString()
        => $"CodexThreadState({Id}, turnOpen={TurnOpen}, tools={OpenTools.Count}, msg={MessageID})";
}
