/*
 * Merges hook events, registry rows and per-subagent hook traffic into one mutable record per
 * session, then derives a display state from it. Apply handles top-level hook events, which update
 * turn state, open tools, pending decisions and message text. Events carrying an AgentID go to
 * ApplySubagent and are kept per agent in Subagents. ApplyRegistry folds in registry rows,
 * adjusting timestamps and, when authoritative, using status changes to close turns or decisions
 * whose hooks never arrived. Resolve, Qualifier and IsStale read the accumulated fields against a
 * caller-supplied time and SessionTimings, while CompleteSubagent and ExpireSubagents prune
 * Subagents. No member takes a lock, and the lists and dictionaries are mutated in place.
 */
namespace Veltaro.Sessions;

/// <summary>One session in the board: every signal source merged under its SessionKey.</summary>
public sealed class SessionRecord
{
    public readonly SessionKey Key;
    /// <summary>
    /// The timestamp ApplyRegistry last wrote into both LastEventAt and ActivitySince. While both
    /// still equal it, a newer registry stamp may carry ActivitySince forward with LastEventAt;
    /// once either has moved on by another route, ActivitySince stays put.
    /// </summary>
    private DateTimeOffset? registryAnchor;
    /// <summary>
    /// Fixed at construction; it is the last fallback in OrderRank and the start of the Starting
    /// window in Resolve.
    /// </summary>
    public DateTimeOffset FirstSeenAt { get; }

    // Identity
    public string? IdentityID { get; set; }
    public string? HookTitle { get; set; }
    public string? CustomTitle { get; set; }
    public string? AiTitle { get; set; }
    public string? RegistryName { get; set; }
    public string? DesktopTitle { get; set; }
    public string? Cwd { get; set; }
    public string? Model { get; set; }
    public int? Pid { get; set; }
    public int? HookHostPID { get; set; }
    public string? CmuxWorkspaceID { get; set; }
    public string? CmuxPanelID { get; set; }
    public string? ParentSessionID { get; set; }
    public string? ForkParentSessionID { get; set; }
    public int? HelperArgumentsPID { get; set; }
    public string? HelperName { get; set; }
    public string? Entrypoint { get; set; }
    public string? HostSessionID { get; set; }
    public string? DesktopSessionID { get; set; }
    public bool IsBackground { get; set; }
    public string? BackgroundState { get; set; }
    public DateTimeOffset? StartedAt { get; set; }

    // Source tracking
    public bool ReceivesHooks { get; set; }
    public bool InRegistry { get; set; }
    public bool InReconciler { get; set; }
    public string? RegistryStatus { get; set; }  // busy | idle | waiting
    public string? RegistryWaitingFor { get; set; }
    /// <summary>
    /// Refreshed only on a status change, on the first authoritative row, or when the row carries
    /// its own stamp; an unchanged status without a stamp keeps the older time.
    /// </summary>
    public DateTimeOffset? RegistryStatusAt { get; set; }
    public bool RemoteDisconnected { get; set; }

    // Hook-derived turn state
    public bool SawSessionStart { get; set; }
    public bool EverPrompted { get; set; }
    public bool TurnOpen { get; set; }
    /// <summary>
    /// Order matters: Resolve shows the last entry, and closing by name removes the newest match.
    /// </summary>
    public List<OpenTool> OpenTools { get; set; } = [];
    /// <summary>
    /// Keyed by agent ID. Entries survive UserPromptSubmit and are pruned only by the Stop filter
    /// and ExpireSubagents.
    /// </summary>
    public Dictionary<string, SubagentInfo> Subagents { get; set; } = [];
    public PendingDecision? Permission { get; set; }
    public PendingDecision? Question { get; set; }
    public bool Compacting { get; set; }
    public DateTimeOffset? CompactingSince { get; set; }
    public string? ErrorDetail { get; set; }
    public DateTimeOffset? DoneAt { get; set; }
    public DateTimeOffset? LastStopAt { get; set; }
    public DateTimeOffset? LastHookAt { get; set; }

    // Output
    public string? Message { get; set; }
    public string? MessageID { get; set; }
    public DateTimeOffset? LastMessageAt { get; set; }

    public bool Ended { get; set; }
    /// <summary>
    /// Moves forward on hooks and registry transitions, but the first registry anchor can set it
    /// earlier than construction time; IsStale measures silence from it.
    /// </summary>
    public DateTimeOffset LastEventAt { get; set; }
    public DateTimeOffset ActivitySince { get; set; }

    /// <summary>
    /// Both stamps only ever advance through MarkTurn and MarkAny, which keep the later of the
    /// stored and new value.
    /// </summary>
    public DateTimeOffset? TurnActivityAt { get; set; }
    public DateTimeOffset? AnyActivityAt { get; set; }

    public SessionActivity Activity { get; set; } = SessionActivity.Idle;

    /// <summary>
    /// Seconds: on a Stop with no background tasks, an unfinished subagent with no open tools and
    /// silent this long is dropped unless it is a workflow agent.
    /// </summary>
    public static readonly double SubagentStopGrace = 120;
    /// <summary>
    /// Seconds: a registry idle stamp must trail the last hook, or the compaction start, by more
    /// than this before the turn or compaction is treated as lost.
    /// </summary>
    public static readonly double LostStopGrace = 2;

    /// <summary>
    /// Counts every entry without DoneAt, including quiet ones that pruning has not yet removed;
    /// feeds SubagentDetail.
    /// </summary>
    public int RunningSubagentCount => this.Subagents.Values.Count(info => !info.DoneAt.HasValue);

    /// <summary>
    /// Checks run in order. An unknown ID gives null, and a finished agent reads Done even if a
    /// decision still names it. A decision it claimed comes next, then Tool if it has open tools,
    /// otherwise Thinking.
    /// </summary>
    public SessionActivity? SubagentActivityOf(string agentID)
    {
        SubagentInfo? info;
        if (!this.Subagents.TryGetValue(agentID, out info))
        {
            return null;
        }
        if (info.DoneAt != null)
        {
            return SessionActivity.Done;
        }
        if (this.Permission?.AgentID == agentID)
        {
            return SessionActivity.WaitingPermission;
        }
        if (this.Question?.AgentID == agentID)
        {
            return SessionActivity.WaitingQuestion;
        }
        return info.OpenTools.Count == 0 ? SessionActivity.Thinking : SessionActivity.Tool;
    }

    /// <summary>
    /// All three timestamps start at creation, so a fresh record is neither stale nor unranked
    /// before any event.
    /// </summary>
    public SessionRecord(SessionKey key, DateTimeOffset now)
    {
        this.Key = key;
        this.FirstSeenAt = now;
        this.LastEventAt = now;
        this.ActivitySince = now;
    }

    /// <summary>
    /// Example: TurnActivityAt null, StartedAt 10:00, AnyActivityAt 10:05. ReorderOn.All gives
    /// 10:05; any other mode gives 10:00.
    /// </summary>
    public DateTimeOffset OrderRank(ReorderOn mode)
    {
        var turn = this.TurnActivityAt ?? this.StartedAt ?? this.FirstSeenAt;
        if (mode == ReorderOn.All && this.AnyActivityAt is { } any)
        {
            return turn > any ? turn : any;
        }
        return turn;
    }

    public bool IsRegistryBacked => this.InRegistry || this.InReconciler;

    // MARK: - Applying

    public void Apply(HookEvent @event)
    {
        // The event's receive time is the clock throughout. LastEventAt only moves forward, so an
        // out-of-order older event cannot roll it back.
        var now = @event.ReceivedAt;
        var p = @event.Payload;

        // Nothing in this type resets ReceivesHooks. Once it is set, ApplyRegistry stops anchoring
        // timestamps and stops setting DoneAt and EverPrompted itself.
        this.ReceivesHooks = true;
        this.LastHookAt = now;
        if (this.LastEventAt < now)
        {
            this.LastEventAt = now;
        }
        if (HookPayload.NonEmpty(p["cwd"]?.Str) is { } cwd)
        {
            this.Cwd = cwd;
        }
        // Session identity fields are read only from top-level events, so subagent payloads
        // arriving here with an AgentID cannot overwrite them.
        if (@event.AgentID == null)
        {
            // Host PID values of 1 or less are ignored.
            if ((p["veltaro_host_pid"]?.IntValue) is { } hostPID && hostPID > 1)
            {
                this.HookHostPID = hostPID;
            }
            if (p["veltaro_cmux"]?.Obj is { } cmux)
            {
                if (HookPayload.UuidValue(cmux.GetValueOrDefault("workspace")) is { } workspace)
                {
                    this.CmuxWorkspaceID = workspace;
                }
                if (HookPayload.UuidValue(cmux.GetValueOrDefault("panel")) is { } panel)
                {
                    this.CmuxPanelID = panel;
                }
            }
            if (HookPayload.NonEmpty(p["parent_session_id"]?.Str) is { } parent)
            {
                this.ParentSessionID = parent;
            }
            if (ClaudeSubagentMeta.HookName(p) is { } helperName)
            {
                this.HelperName = helperName;
            }
        }

        // These names, and every subagent event, count only as general activity. Turn activity is
        // marked separately by the branches below, and OrderRank picks between the two.
        if (@event.Name.RawValue is "PreToolUse" or "PostToolUse" or "PostToolUseFailure"
                or "PostToolBatch" or "SubagentStart" or "MessageDisplay" or "SubagentStop"
            || @event.AgentID != null)
        {
            this.MarkAny(now);
        }

        // Subagent events stop here. The decision events that ApplySubagent re-applies with
        // AgentID cleared do run the rest of this method, including the title read below.
        if (@event.AgentID is { } agentID)
        {
            this.ApplySubagent(@event, agentID, now);
            return;
        }

        if (p["session_title"]?.Str?.Trim() is { } title && title.Length > 0)
        {
            this.HookTitle = title;
        }

        // Event names not listed leave turn state unchanged.
        switch (@event.Name.RawValue)
        {
            case "SessionStart":
                this.SawSessionStart = true;
                if (HookPayload.NonEmpty(p["model"]?.Str) is { } model)
                {
                    this.Model = model;
                }
                this.Compacting = false;
                // A compaction restart keeps the current turn. Any other source ends it, clears
                // the error and marks turn activity.
                if (p["source"]?.Str != "compact")
                {
                    this.EndTurn();
                    this.ErrorDetail = null;
                    this.MarkTurn(now);
                }
                break;
            case "UserPromptSubmit":
                // A new prompt resets all per-turn state and the streamed message. Subagents and
                // LastStopAt are kept.
                this.MarkTurn(now);
                this.EverPrompted = true;
                this.TurnOpen = true;
                this.OpenTools.Clear();
                this.Permission = null;
                this.Question = null;
                this.ErrorDetail = null;
                this.DoneAt = null;
                this.Compacting = false;
                this.Message = null;
                this.MessageID = null;
                this.LastMessageAt = null;
                break;

            case "PreToolUse":
                this.TurnOpen = true;
                var toolName = p["tool_name"]?.Str ?? "Tool";
                // Without a tool_use_id, the ID is built from the tool name and receive time.
                // Removing before adding turns a repeated PreToolUse into a replacement moved to
                // the end.
                var id = p["tool_use_id"]?.Str ?? $"{toolName}@{Dates.ToReference(now)}";
                this.OpenTools.RemoveAll(t => t.Id == id);
                this.OpenTools.Add(new OpenTool
                {
                    Id = id,
                    Name = toolName,
                    Label = p["tool_label"]?.Str ?? toolName,
                    Question = p["tool_question"]?.Str
                });
                break;

            case "PostToolUse" or "PostToolUseFailure" or "PermissionDenied":
                this.CloseTool(p["tool_use_id"]?.Str, p["tool_name"]?.Str);
                this.Permission = null;
                // The question is cleared on a successful PostToolUse, or for an interactive tool
                // whatever the outcome. A failed or denied ordinary tool leaves it pending.
                if (@event.Name.RawValue == "PostToolUse"
                    || InteractiveTools.Contains(p["tool_name"]?.Str))
                {
                    this.Question = null;
                }
                // An interrupt ends the turn and returns, so TurnOpen is not reopened by the line
                // below.
                if (@event.Name.RawValue == "PostToolUseFailure" && (p["is_interrupt"]?.BoolValue ?? false))
                {
                    this.EndTurn();
                    return;
                }
                this.TurnOpen = true;
                break;

            case "PostToolBatch":
                // A batch end closes every open tool at once, not just one.
                this.OpenTools.Clear();
                this.Permission = null;
                this.TurnOpen = true;
                break;

            case "PermissionRequest":
                // Interactive tools become a Question; everything else becomes a Permission. Turn
                // activity is marked only when no decision of that kind was pending, but a
                // replacement still resets Since to now.
                if (InteractiveTools.Contains(p["tool_name"]?.Str))
                {
                    if (this.Question == null)
                    {
                        this.MarkTurn(now);
                    }
                    this.Question = new PendingDecision
                    {
                        Label = p["tool_question"]?.Str ?? p["tool_label"]?.Str ?? p["tool_name"]?.Str,
                        Since = now
                    };
                }
                else
                {
                    if (this.Permission == null)
                    {
                        this.MarkTurn(now);
                    }
                    this.Permission = new PendingDecision
                    {
                        Label = p["tool_label"]?.Str ?? p["tool_name"]?.Str,
                        Since = now,
                        RequestText = p["request_text"]?.Str,
                        ShortenedBySource = p["request_shortened"]?.BoolValue
                    };
                }
                break;

            case "Notification":
                var message = HookPayload.NonEmpty(p["message"]?.Str);
                switch (p["notification_type"]?.Str)
                {
                    case "permission_prompt" or "worker_permission_prompt":
                        // A permission notice is dropped while a permission is pending or a
                        // question is open, either as Question or as an open tool flagged
                        // IsQuestion. Unlisted notification types change nothing.
                        var questionOpen = this.Question != null
                            || this.OpenTools.Any(t => t.IsQuestion);
                        if (this.Permission != null || questionOpen)
                        {
                            return;
                        }
                        this.Permission = new PendingDecision { Label = message, Since = now };
                        this.MarkTurn(now);
                        break;

                    case "elicitation_dialog" or "agent_needs_input":
                        // An existing Question keeps its label and Since; the notice only fills an
                        // empty slot.
                        if (this.Question == null)
                        {
                            this.Question = new PendingDecision { Label = message, Since = now };
                            this.MarkTurn(now);
                        }
                        break;
                    default:
                        return;
                }
                break;

            case "Elicitation":
                if (this.Question == null)
                {
                    this.MarkTurn(now);
                }
                // Elicitation always replaces the question, labelled with the message or else the
                // MCP server name.
                this.Question = new PendingDecision
                {
                    Label = HookPayload.NonEmpty(p["message"]?.Str)
                        ?? p["mcp_server_name"]?.Str, Since = now
                };
                break;

            case "MessageDisplay":
                this.ApplyMessage(p, now);
                break;

            case "PreCompact":
                this.Compacting = true;
                this.CompactingSince = now;
                break;

            case "PostCompact":
                this.Compacting = false;
                break;

            case "Stop":
                this.MarkTurn(now);
                this.EndTurn();
                this.ErrorDetail = null;
                this.DoneAt = now;
                this.LastStopAt = now;
                // A missing count reads as 0. Example: an unfinished, non-workflow subagent with
                // no open tools last seen 150 s ago is dropped; one seen 60 s ago is kept.
                if ((p["background_task_count"]?.IntValue ?? 0) == 0)
                {
                    // No live background tasks — forget retained subagent backlog.
                    this.Subagents = this.Subagents
                        .Where(pair => pair.Value.DoneAt != null
                            || pair.Value.IsWorkflow
                            || pair.Value.AgentType == "workflow-subagent"
                            || pair.Value.OpenTools.Count > 0
                            || (now - pair.Value.LastSeen).TotalSeconds < SubagentStopGrace)
                        .ToDictionary(pair => pair.Key, pair => pair.Value);
                }
                if (HookPayload.NonEmpty(p["last_assistant_message"]?.Str) is { } final)
                {
                    // The fallback ID is "stop:" plus the prompt_id, or the reference value of the
                    // receive time when no prompt_id is sent.
                    this.SetFinalMessage(final, "stop:" + (p["prompt_id"]?.Str
                        ?? Dates.ToReference(now).ToString(System.Globalization.CultureInfo.InvariantCulture)), now);
                }
                break;

            case "StopFailure":
                this.MarkTurn(now);
                this.EndTurn();
                // DoneAt is cleared, and Resolve reports Error from ErrorDetail ahead of every
                // other state except stale. The detail falls back to the literal "error".
                this.DoneAt = null;
                this.LastStopAt = now;
                this.ErrorDetail = HookPayload.NonEmpty(p["error"]?.Str)
                    ?? HookPayload.NonEmpty(p["error_details"]?.Str) ?? "error";
                break;

            case "SubagentStart":
                break;

            case "SessionEnd":
                // Ended is not consulted by Resolve, IsStale or Qualifier.
                this.Ended = true;
                break;
        }
    }

    /// <summary>
    /// Example: stored 10:05, at 10:03, stays 10:05. If nothing is stored, it takes at.
    /// </summary>
    public void MarkAny(DateTimeOffset at) =>
        this.AnyActivityAt = (this.AnyActivityAt ?? at) > at ? this.AnyActivityAt : at;

    private void MarkTurn(DateTimeOffset at) =>
        this.TurnActivityAt = (this.TurnActivityAt ?? at) > at ? this.TurnActivityAt : at;

    // MARK: - Subagents

    private void ApplySubagent(HookEvent @event, string agentID, DateTimeOffset now)
    {
        var p = @event.Payload;
        switch (@event.Name.RawValue)
        {
            case "SubagentStop":
                // A stop for an unknown agent still creates an entry, already done. The
                // null-coalescing assignment keeps the first stop time when stops repeat.
                var info = this.Subagents.GetValueOrDefault(agentID) ?? new SubagentInfo(now);
                info.LastSeen = now;
                info.OpenTools.Clear();
                info.DoneAt ??= now;
                if (HookPayload.NonEmpty(p["agent_type"]?.Str) is { } type)
                {
                    info.AgentType = type;
                }
                if (HookPayload.NonEmpty(p["last_assistant_message"]?.Str) is { } final)
                {
                    info.LatestText = final;
                }
                this.Subagents[agentID] = info;
                // Clears both the permission and the question this agent had claimed.
                this.ClearDecisions(agentID, question: true);
                break;

            case "PermissionRequest" or "Notification" or "Elicitation":
                // A subagent can't drive the top-level decision states: apply the event
                // un-attributed, then claim whatever decision it produced.
                var before = (Permission: this.Permission, Question: this.Question);
                this.Apply(@event with { AgentID = null });
                if (!Equals(this.Permission, before.Permission) && this.Permission != null)
                {
                    this.Permission.AgentID = agentID;
                }
                if (!Equals(this.Question, before.Question) && this.Question != null)
                {
                    this.Question.AgentID = agentID;
                }
                break;

            default:
                var subagent = this.Subagents.GetValueOrDefault(agentID) ?? new SubagentInfo(now);
                // A done entry ignores everything except SubagentStart, which swaps in a fresh
                // entry for the same ID.
                if (subagent.DoneAt != null && @event.Name.RawValue != "SubagentStart")
                {
                    return;  // late event after SubagentStop: the stop wins
                }
                if (@event.Name.RawValue == "SubagentStart" && subagent.DoneAt != null)
                {
                    subagent = new SubagentInfo(now);  // id reused by a fresh instance
                }
                subagent.LastSeen = now;
                if (@event.Name.RawValue == "SubagentStart")
                {
                    subagent.LifecycleNotBefore = now;
                }
                if (HookPayload.NonEmpty(p["agent_type"]?.Str) is { } agentType)
                {
                    subagent.AgentType = agentType;
                }
                // IsWorkflow is not cleared here, and it exempts the entry from the Stop pruning.
                if (subagent.AgentType == "workflow-subagent")
                {
                    subagent.IsWorkflow = true;
                }
                switch (@event.Name.RawValue)
                {
                    case "PreToolUse":
                        var toolName = p["tool_name"]?.Str ?? "Tool";
                        var toolID = p["tool_use_id"]?.Str ?? $"{toolName}@{Dates.ToReference(now)}";
                        subagent.OpenTools.RemoveAll(t => t.Id == toolID);
                        subagent.OpenTools.Add(new OpenTool
                        {
                            Id = toolID,
                            Name = toolName,
                            Label = p["tool_label"]?.Str ?? toolName,
                            Question = p["tool_question"]?.Str
                        });
                        break;
                    case "PostToolUse" or "PostToolUseFailure" or "PermissionDenied":
                        // Same matching rule as CloseTool, applied to this subagent's list.
                        // Decision clearing mirrors the top-level PostToolUse rules, limited to
                        // decisions this agent claimed.
                        if (p["tool_use_id"]?.Str is { } id
                            && subagent.OpenTools.Any(t => t.Id == id))
                        {
                            subagent.OpenTools.RemoveAll(t => t.Id == id);
                        }
                        else if (p["tool_name"]?.Str is { } name)
                        {
                            var index = subagent.OpenTools.FindLastIndex(t => t.Name == name);
                            if (index >= 0)
                            {
                                subagent.OpenTools.RemoveAt(index);
                            }
                        }
                        this.ClearDecisions(agentID,
                            question: @event.Name.RawValue == "PostToolUse"
                                || InteractiveTools.Contains(p["tool_name"]?.Str));
                        break;
                    case "PostToolBatch" or "Stop" or "StopFailure":
                        subagent.OpenTools.Clear();
                        break;
                    case "MessageDisplay":
                        if (p["delta"]?.Str is { } delta)
                        {
                            // An index above 0 continues the text; 0 or absent restarts it.
                            // Example: index 0 "Hel" gives "Hel", then index 1 "lo" gives "Hello",
                            // then index 0 "Hi" gives "Hi". The result passes through TruncateTail
                            // with a 2048 bound.
                            var existing = (p["index"]?.IntValue ?? 0) > 0
                                ? subagent.LatestText ?? "" : "";
                            subagent.LatestText = HookPayload.TruncateTail(existing + delta, 2048);
                            subagent.LastMessageAt = now;
                        }
                        break;
                    default:
                        break;
                }
                // The write-back is needed because an entry built by GetValueOrDefault's fallback
                // is not yet in the dictionary.
                this.Subagents[agentID] = subagent;
                break;
        }
    }

    /// <summary>
    /// Only decisions whose AgentID matches are cleared; decisions raised at top level have no
    /// AgentID and are left alone.
    /// </summary>
    private void ClearDecisions(string agentID, bool question)
    {
        if (this.Permission?.AgentID == agentID)
        {
            this.Permission = null;
        }
        if (question && this.Question?.AgentID == agentID)
        {
            this.Question = null;
        }
    }

    // MARK: - Message

    private void ApplyMessage(JsonValue p, DateTimeOffset now)
    {
        // A payload with no delta leaves the message and its time unchanged.
        if (p["delta"]?.Str is not { } delta)
        {
            return;
        }
        // Without a message_id, each delta gets a time-based ID, so deltas at different receive
        // times never match and each replaces the text.
        var id = HookPayload.NonEmpty(p["message_id"]?.Str)
            ?? "md:" + Dates.ToReference(now).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var index = p["index"]?.IntValue ?? 0;
        // Appending needs the same ID, an index above 0 and existing text. Anything else starts a
        // new message under the incoming ID.
        if (id == this.MessageID && index > 0 && this.Message != null)
        {
            this.Message = HookPayload.TruncateTail(this.Message + delta, 2048);
        }
        else
        {
            this.Message = HookPayload.TruncateTail(delta, 2048);
            this.MessageID = id;
        }
        this.LastMessageAt = now;
    }

    private void SetFinalMessage(string text, string fallbackID, DateTimeOffset now)
    {
        // If the stored text equals the final text after trimming, the streamed message, its ID
        // and time are kept as they are.
        var candidate = HookPayload.TruncateTail(text, 2048);
        if (this.Message != null && Normalize(this.Message) == Normalize(candidate))
        {
            return;
        }
        this.Message = candidate;
        this.MessageID = fallbackID;
        // A first-ever Stop has no stream to wait out; otherwise keep the original arrival time.
        this.LastMessageAt ??= now;
    }

    // MARK: - Tools

    private void CloseTool(string? id, string? name)
    {
        // An exact tool_use_id match wins. Otherwise the newest open tool with the same name is
        // closed. Example: open [Bash#1, Read#2, Bash#3] with an unknown ID and name Bash removes
        // Bash#3.
        if (id != null && this.OpenTools.Any(t => t.Id == id))
        {
            this.OpenTools.RemoveAll(t => t.Id == id);
        }
        else if (name != null)
        {
            var index = this.OpenTools.FindLastIndex(t => t.Name == name);
            if (index >= 0)
            {
                this.OpenTools.RemoveAt(index);
            }
        }
    }

    private void EndTurn()
    {
        // DoneAt, ErrorDetail and Subagents are left for each caller to set.
        this.TurnOpen = false;
        this.OpenTools.Clear();
        this.Permission = null;
        this.Question = null;
        this.Compacting = false;
    }

    // MARK: - Registry reconcile

    public void ApplyRegistry(RegistryRow row, bool authoritative, DateTimeOffset now)
    {
        // Registry values overwrite identity fields, except Cwd, which is only filled when hooks
        // have not set it.
        if (row.Name is { } name)
        {
            this.RegistryName = name;
        }
        if (row.Cwd is { } cwd && this.Cwd == null)
        {
            this.Cwd = cwd;
        }
        if (row.Pid is { } pid)
        {
            this.Pid = pid;
        }
        if (row.Entrypoint is { } entrypoint)
        {
            this.Entrypoint = entrypoint;
        }
        if (row.HostSessionID is { } host)
        {
            this.HostSessionID = host;
        }
        if (row.StartedAt is { } createdAt)
        {
            this.StartedAt = createdAt;
        }

        // True for a background row whose state differs from the stored one, including the first
        // background row seen.
        var justBackgrounded = row.IsBackground && this.BackgroundState != row.State;
        this.IsBackground = row.IsBackground;
        this.BackgroundState = row.State;
        // Non-authoritative rows update identity and background state only; status, timestamps and
        // turn reconciliation are skipped.
        if (!authoritative)
        {
            return;
        }

        var previousStatus = this.RegistryStatus;
        var incomingStatus = row.Status;
        var at = row.StatusUpdatedAt ?? now;
        var changed = previousStatus != incomingStatus;
        var firstObservation = this.RegistryStatusAt == null;
        // A row stamp is clamped to now, so a future stamp cannot push timestamps ahead. Example:
        // a stamp at now + 5 s becomes now.
        var statusStamp = row.StatusUpdatedAt is { } rowAt ? (rowAt < now ? rowAt : now) : (DateTimeOffset?)null;
        // The first authoritative row on a hookless record anchors LastEventAt and ActivitySince
        // to the clamped stamp, else the start time, else now, which can move LastEventAt earlier
        // than creation.
        if (firstObservation && !this.ReceivesHooks)
        {
            var startedAt = statusStamp ?? row.StartedAt ?? now;
            var anchor = startedAt < now ? startedAt : now;
            this.LastEventAt = anchor;
            this.ActivitySince = anchor;
            this.registryAnchor = anchor;
        }
        else if (!firstObservation && (changed || justBackgrounded))
        {
            // After the first row, a status change or new background state bumps LastEventAt to
            // the local now, not to the row stamp.
            if (now > this.LastEventAt)
            {
                this.LastEventAt = now;
            }
        }
        else if (statusStamp is { } updated && updated > this.LastEventAt)
        {
            // Example: anchored at 10:00 and a stamp at 10:02 moves both fields and the anchor to
            // 10:02. If a hook had already set LastEventAt to 10:01, only LastEventAt moves.
            if (this.LastEventAt == this.registryAnchor && this.ActivitySince == this.registryAnchor)
            {
                this.ActivitySince = updated;
                this.registryAnchor = updated;
            }
            this.LastEventAt = updated;
        }

        this.RegistryStatus = incomingStatus;
        this.RegistryWaitingFor = row.WaitingFor;
        if (changed || this.RegistryStatusAt == null || row.StatusUpdatedAt != null)
        {
            this.RegistryStatusAt = at;
        }
        // On the first status, turn activity is marked only when the row carries its own stamp; on
        // later changes, at may fall back to now.
        if (changed && (previousStatus == null ? row.StatusUpdatedAt : at) is { } turnAt)
        {
            MarkTurn(turnAt);
        }

        if (previousStatus is { } oldStatus && changed)
        {
            // Same-status frames only refresh detail/time.
            if (oldStatus == "waiting" && incomingStatus != "waiting")
            {
                if (this.Permission is { } p && p.Since <= at)
                {
                    this.Permission = null;
                }
                if (this.Question is { } q && q.Since <= at)
                {
                    this.Question = null;
                }
            }
            if (incomingStatus == "busy")
            {
                // Without hooks, the registry alone drives the prompted and done flags.
                if (!this.ReceivesHooks)
                {
                    this.EverPrompted = true;
                    this.DoneAt = null;
                }
            }
            else if (oldStatus is "busy" or "waiting" && incomingStatus == "idle")
            {
                // With hooks, busy or waiting to idle only closes a turn that is still open;
                // without hooks it stamps DoneAt with the local now.
                if (this.ReceivesHooks)
                {
                    if (this.TurnOpen || this.OpenTools.Count > 0)
                    {
                        this.EndTurn();
                    }
                }
                else
                {
                    this.DoneAt = now;
                }
            }
        }
        // Both checks run on every authoritative row, not only on transitions.
        this.ReconcileLostStop(now);
        this.ReconcileLostPostCompact();
    }

    private void ReconcileLostStop(DateTimeOffset now)
    {
        // Example: last hook 10:00:00 and idle stamped 10:00:03 gives 3 s, more than 2, so the
        // turn ends; idle stamped 10:00:01 leaves it open.
        if (this.ReceivesHooks
            && this.RegistryStatus == "idle"
            && (this.TurnOpen || this.OpenTools.Count > 0)
            && this.RegistryStatusAt is { } statusAt
            && this.LastHookAt is { } lastHookAt
            && (statusAt - lastHookAt).TotalSeconds > LostStopGrace)
        {
            this.EndTurn();
        }
    }

    private void ReconcileLostPostCompact()
    {
        if (this.Compacting
            && this.RegistryStatus == "idle"
            && this.RegistryStatusAt is { } statusAt
            && this.CompactingSince is { } beganAt
            && (statusAt - beganAt).TotalSeconds > LostStopGrace)
        {
            this.Compacting = false;
        }
    }

    /// <summary>
    /// A compaction older than StaleBusyAfter stops showing without being cleared; one with no
    /// CompactingSince always shows.
    /// </summary>
    private bool CompactingShows(DateTimeOffset now, SessionTimings timings) =>
        this.Compacting
            && (this.CompactingSince is not { } started
                || (now - started).TotalSeconds <= timings.StaleBusyAfter);

    /// <summary>
    /// Only the Done display is dismissed; TurnOpen, the message and decisions are unchanged.
    /// </summary>
    public void Acknowledge() => this.DoneAt = null;

    // MARK: - Resolution

    public SessionQualifier? Qualifier(DateTimeOffset now, bool hooksExpected)
    {
        // Disconnect wins first. Remote hosts give null for AgentKind.ClaudeCode and FinalTextOnly
        // for other kinds. Local sessions are flagged only when hooks are expected and the
        // registry has reported busy for at least 3 s.
        if (this.RemoteDisconnected)
        {
            return SessionQualifier.HostDisconnected;
        }
        if (this.Key.Host != "local")
        {
            return this.Key.Agent == AgentKind.ClaudeCode ? null : SessionQualifier.FinalTextOnly;
        }
        if (!hooksExpected || this.RegistryStatus != "busy" || this.RegistryStatusAt is not { } at
            || (now - at).TotalSeconds < 3)
        {
            return null;
        }
        // Example: busy stamped 10:00:10, now 10:00:14. A last hook at 10:00:05 is before
        // 10:00:07, so the session is flagged; one at 10:00:08 is not. No hook time at all is
        // flagged only if no hook was ever received.
        var hookLate = this.LastHookAt is not { } last ? !this.ReceivesHooks : last < at.AddSeconds(-3);
        return hookLate ? SessionQualifier.HooksNotReceived : null;
    }

    public ResolvedState Resolve(DateTimeOffset now, SessionTimings timings)
    {
        // The first matching check decides. Disconnected sessions skip the stale test so errors
        // and decisions still show before the host disconnected state further down.
        if (!this.RemoteDisconnected && this.IsStale(now, timings))
        {
            return new ResolvedState { Activity = SessionActivity.Offline, StatusDetail = "no signal" };
        }
        if (this.ErrorDetail is { } errorDetail)
        {
            return new ResolvedState { Activity = SessionActivity.Error, StatusDetail = errorDetail };
        }
        if (this.Permission is { } permission)
        {
            return new ResolvedState
            {
                Activity = SessionActivity.WaitingPermission,
                StatusDetail = permission.Label
            };
        }
        if (this.Question is { } question)
        {
            return new ResolvedState
            {
                Activity = SessionActivity.WaitingQuestion,
                StatusDetail = question.Label
            };
        }
        if (this.OpenTools.LastOrDefault(t => t.IsQuestion) is { } questionTool)
        {
            return new ResolvedState
            {
                Activity = SessionActivity.WaitingQuestion,
                StatusDetail = questionTool.Question ?? questionTool.Label
            };
        }
        if (!this.IsBackground && this.RegistryStatus == "waiting")
        {
            var reason = this.RegistryWaitingFor;
            // Matching is a case-insensitive substring test. Example: "user input" maps to
            // WaitingQuestion, "tool approval" to WaitingPermission. Background sessions skip this
            // branch.
            var isQuestion = reason != null
                && new[] { "input", "question", "elicitation" }.Any(needle => reason.Contains(needle, StringComparison.OrdinalIgnoreCase));
            return new ResolvedState
            {
                Activity = isQuestion ? SessionActivity.WaitingQuestion : SessionActivity.WaitingPermission,
                StatusDetail = reason
            };
        }
        if (this.RemoteDisconnected)
        {
            return new ResolvedState { Activity = SessionActivity.Offline, StatusDetail = "host disconnected" };
        }
        if (this.CompactingShows(now, timings))
        {
            return new ResolvedState { Activity = SessionActivity.Compacting };
        }
        if (this.OpenTools.Count > 0 && this.OpenTools[^1] is { } tool)
        {
            return new ResolvedState
            {
                Activity = SessionActivity.Tool,
                ToolLabel = tool.Label,
                StatusDetail = this.SubagentDetail,
                ToolKind = tool.Kind
            };
        }
        // When the session itself has no open tool, the most recently seen subagent with open
        // tools supplies its newest tool.
        if (this.Subagents.Values.Where(s => s.OpenTools.Count > 0).MaxBy(s => s.LastSeen) is { } runningSub
            && runningSub.OpenTools[^1] is { } subTool)
        {
            return new ResolvedState
            {
                Activity = SessionActivity.Tool,
                ToolLabel = subTool.Label,
                StatusDetail = this.SubagentDetail,
                ToolKind = subTool.Kind
            };
        }
        // Streaming lasts while the last message time is within StreamingWindow, so a final
        // message stamped at its original arrival may not show as streaming.
        if (this.LastMessageAt is { } messageAt
            && (now - messageAt).TotalSeconds < timings.StreamingWindow
            && this.Message != null)
        {
            return new ResolvedState { Activity = SessionActivity.Streaming };
        }
        if (this.TurnOpen || this.RegistryBusy || this.IsBackground && this.BackgroundState == "running")
        {
            return new ResolvedState
            {
                Activity = SessionActivity.Thinking,
                StatusDetail = this.SubagentDetail
            };
        }
        if (this.DoneAt is { } doneAt && (now - doneAt).TotalSeconds < timings.DoneDecay)
        {
            return new ResolvedState { Activity = SessionActivity.Done };
        }
        if (this.SawSessionStart && !this.EverPrompted && (now - this.FirstSeenAt).TotalSeconds < timings.StartingWindow)
        {
            return new ResolvedState { Activity = SessionActivity.Starting };
        }
        return new ResolvedState
        {
            Activity = SessionActivity.Idle,
            StatusDetail = this.IsBackground ? this.BackgroundState : null
        };
    }

    /// <summary>
    /// Busy counts only if no Stop was seen, or the status time is after the last Stop. Example:
    /// Stop 10:00:05 and busy stamped 10:00:03 is not busy; a missing status time counts as the
    /// distant past.
    /// </summary>
    private bool RegistryBusy => this.RegistryStatus == "busy"
        && (this.LastStopAt is not { } stop || (this.RegistryStatusAt ?? Dates.DistantPast) > stop);

    /// <summary>
    /// Example: 0 gives null, 1 gives "1 agent", 3 gives "3 agents".
    /// </summary>
    private string? SubagentDetail => this.RunningSubagentCount switch
    {
        0 => null,
        1 => "1 agent",
        var count => $"{count} agents"
    };

    /// A session the tool can no longer stand behind. Registry-backed sessions never
    /// go stale.
    public bool IsStale(DateTimeOffset now, SessionTimings timings)
    {
        if (this.IsRegistryBacked)
        {
            return false;
        }
        // Any session silent past StaleIdleAfter is stale; one with open work is stale sooner,
        // past StaleBusyAfter. Silence is measured from LastEventAt, which registry transitions
        // can also bump.
        var silence = (now - this.LastEventAt).TotalSeconds;
        if (silence > timings.StaleIdleAfter)
        {
            return true;
        }
        return (this.TurnOpen || this.OpenTools.Count > 0 || this.Permission != null || this.Question != null
                || this.Compacting || this.Subagents.Values.Any(s => s.OpenTools.Count > 0))
            && silence > timings.StaleBusyAfter;
    }

    // MARK: - Expiry

    public void CompleteSubagent(string id, DateTimeOffset now)
    {
        // Unknown or already finished agents are ignored, so the first completion time stands.
        if (!this.Subagents.TryGetValue(id, out var info) || info.DoneAt != null)
        {
            return;
        }
        info.DoneAt = now;
        info.LastSeen = now;
        info.OpenTools.Clear();
        // Cleared so that ExpireSubagents judges the entry by the done decay alone.
        info.HasRunningEvidence = false;
        this.Subagents[id] = info;
        this.ClearDecisions(id, question: true);
    }

    /// Done numbers linger one decay window; then drop. Stalled runs past the forget window go too.
    public void ExpireSubagents(DateTimeOffset now, SessionTimings timings) =>
        this.Subagents = this.Subagents
            .Where(pair => pair.Value.DoneAt is { } doneAt
                ? (now - doneAt).TotalSeconds < SubagentSnapshot.DoneDecay.TotalSeconds
                : pair.Value.HasRunningEvidence
                    || (now - pair.Value.LastSeen).TotalSeconds < timings.SubagentForgetAfter)
            .ToDictionary(pair => pair.Key, pair => pair.Value);

    // MARK: - Display

    public string Title
    {
        get
        {
            static string? NonBlank(string? title) =>
                string.IsNullOrWhiteSpace(title) ? null : title.Trim();
            // Names are tried in this order, each trimmed, with blank ones skipped. Then comes the
            // Basename of Cwd unless it is empty or "/", then "Session " plus up to six leading
            // characters of the key ID, e.g. ID "abc" gives "Session abc".
            if ((NonBlank(this.RegistryName) ?? NonBlank(this.DesktopTitle)
                ?? NonBlank(this.CustomTitle) ?? NonBlank(this.HookTitle) ?? NonBlank(this.AiTitle))
                is { } named)
            {
                return named;
            }
            if (this.Cwd is { } cwd)
            {
                var folder = ToolLabel.Basename(cwd);
                if (folder.Length > 0 && folder != "/")
                {
                    return folder;
                }
            }
            return "Session " + this.Key.Id[..Math.Min(6, this.Key.Id.Length)];
        }
    }

    /// <summary>
    /// Only trims, so SetFinalMessage treats texts as equal when they differ only in leading or
    /// trailing whitespace.
    /// </summary>
    internal static string Normalize(string s) => s.Trim();
}
