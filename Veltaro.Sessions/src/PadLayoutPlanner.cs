using System;
using System.Collections.Generic;
using System.Linq;
using SkiaSharp;

namespace Veltaro.Sessions;
public static class PadLayoutPlanner
{
    public const int ApproveDenyKey = 6;
    public const int ApproveAllowKey = 8;
    private const int ApproveMiddleKey = 7;
    /// <summary>Key of the question focus layout's "Other" tile.</summary>
    public const int QuestionOtherKey = 7;
    /// <summary>Key of the question focus layout's "Send" tile.</summary>
    public const int QuestionSendKey = 8;
    /// <summary>The number of grid pages the sessions' slots span, at least one.</summary>
    public static int PageCount(IReadOnlyList<SessionSnapshot> sessions)
    {
        var perPage = GridSlots.Count;
        var maxSlot = sessions.Count == 0 ? -1 : sessions.Select(s => s.Slot).Max();
        // Pages run from 0 to the highest slot's page. With 8 slots per page, a highest slot of 9
        // gives 9 / 8 + 1 = 2 pages. An empty list gives -1 / 8 + 1 = 1 page.
        return Math.Max(1, maxSlot / perPage + 1);
    }
    /// <summary>
    /// The grid plans for pages 0 to PageCount - 1.
    /// </summary>
    public static List<PadPlan> GridPages(IReadOnlyList<SessionSnapshot> sessions, string modeLabel)
    {
        return Enumerable.Range(0, PageCount(sessions)).Select(page => Plan(sessions, page, new PadMode.Grid(), modeLabel, null, null)).ToList();
    }
    /// <summary>
    /// NextPage clamps page+delta into [0, pageCount-1]; there is no wrap.
    /// </summary>
    public static int NextPage(int page, int delta, int pageCount)
    {
        var last = pageCount - 1;
        // The page is clamped first, so a stale out-of-range page plus delta still lands on a
        // valid page. pageCount must be at least 1, or Math.Clamp throws because min exceeds max.
        return Math.Clamp(Math.Clamp(page, 0, last) + delta, 0, last);
    }
    /// <summary>
    /// PageOf reports which grid page the given session currently lives on:
    /// its Slot divided by GridSlots.count, or null when the session is not in
    /// the list.
    /// </summary>
    public static int? PageOf(string sessionID, IReadOnlyList<SessionSnapshot> sessions)
    {
        return sessions.FirstOrDefault(s => s.Id == sessionID) is { } s ? s.Slot / GridSlots.Count : null;
    }
    /// <summary>
    /// SessionAtKey returns the session bound to a pad key on the given page,
    /// or null when the key is a hub control or carries no slot. Page * GridSlots.count
    /// + key is the slot the session would occupy on that page.
    /// </summary>
    public static SessionSnapshot? SessionAtKey(int key, int page, IReadOnlyList<SessionSnapshot> sessions)
    {
        // Keys at or past GridSlots.Count are hub keys and never map to a session.
        if (key < 0 || key >= GridSlots.Count) return null;
        var slot = page * GridSlots.Count + key;
        return sessions.FirstOrDefault(s => s.Slot == slot);
    }
    /// <summary>
    /// SubagentPageCount mirrors the grid's wrapped pages for one parent: the
    /// highest subagent slot decides how many editor pages exist.
    /// </summary>
    public static int SubagentPageCount(SessionSnapshot session)
    {
        var maxSlot = session.Subagents.Count == 0 ? -1 : session.Subagents.Select(s => s.Slot).Max();
        return Math.Max(1, maxSlot / GridSlots.Count + 1);
    }
    /// <summary>SubagentAtKey is SessionAtKey for an editor mode.</summary>
    public static SubagentSnapshot? SubagentAtKey(int key, int page, SessionSnapshot session)
    {
        if (key < 0 || key >= GridSlots.Count) return null;
        var slot = page * GridSlots.Count + key;
        return session.Subagents.FirstOrDefault(s => s.Slot == slot);
    }
    /// <summary>
    /// HelperSnapshot adapts a subagent for the session focus planner. Pending
    /// questions and approvals stay on the parent, so the projection carries none.
    /// </summary>
    public static SessionSnapshot HelperSnapshot(SubagentSnapshot helper, SessionSnapshot parent)
    {
        return new SessionSnapshot
        {
            Id = helper.Uid,
            Agent = parent.Agent,
            Host = parent.Host,
            Title = helper.Name,
            Model = helper.Detail ?? helper.AgentType,
            Activity = helper.Activity,
            ActivitySince = helper.ActivitySince,
            ToolLabel = helper.ToolLabel,
            ToolKind = helper.ToolKind,
            MessageText = helper.MessageText,
            StatusDetail = helper.StatusDetail,
            Slot = helper.Slot,
            IsBackground = helper.IsBackground,
            LastEventAt = helper.LastActivityAt
        };
    }
    /// <summary>
    /// HelperReturnMode keeps the helper relay bounded and recoverable: Back
    /// returns to the parent's editor page when it still has subagents, or the
    /// parent focus when that editor disappeared. A parent absent from the latest
    /// snapshot falls back to the grid rather than resurrecting a meaningless mode.
    /// </summary>
    public static PadMode HelperReturnMode(string parentUID, int page, IReadOnlyList<SessionSnapshot> sessions)
    {
        var parent = sessions.FirstOrDefault(s => s.Uid == parentUID);
        if (parent == null) return new PadMode.Grid();
        if (parent.Subagents.Count == 0) return new PadMode.FocusMode(parentUID);
        // The page is clamped because the parent may have fewer subagent pages now than when the
        // helper was opened.
        var clamped = Math.Clamp(page, 0, SubagentPageCount(parent) - 1);
        return new PadMode.Subagents(parentUID, clamped);
    }
    /// <summary>The focus layout's nine key parts.</summary>
    public static readonly FocusPart[] FocusParts =
    {
        new FocusPart.Title(), new FocusPart.Agents(), new FocusPart.Status(), new FocusPart.Text(0),
        new FocusPart.Text(1), new FocusPart.Text(2), new FocusPart.Text(3), new FocusPart.Text(4),
        new FocusPart.Text(5)
    };
    /// <summary>
    /// A pending question's option keys: the fourth option sits on key 6.
    /// </summary>
    public static readonly int[] QuestionOptionKeys = { 0, 1, 2, 6 };

    /// <summary>
    /// A pending question's prompt strip keys, left to right.
    /// </summary>
    public static readonly int[] QuestionStripKeys = { 3, 4, 5 };
    /// <summary>
    /// Plan fits the N=9 geometry: 8 session slots per page (keys 0..7),
    /// the hub at key 8 (summary / topic picker / subagents summary).
    /// </summary>
    public static PadPlan Plan(IReadOnlyList<SessionSnapshot> sessions, int page, PadMode mode, string modeLabel,
        ApprovalKeyState? approval = null, QuestionViewState? question = null,
        IReadOnlySet<AgentKind>? answerAgents = null, TopicPresentation? topics = null,
        Func<PendingApprovalInfo, bool>? appServerAuthority = null)
    {
        // Without an authority callback, no app-server approval gets approval keys.
        appServerAuthority ??= _ => false;
        // Sorting by slot, then host and id, makes the grid deterministic when slots collide.
        var ordered = sessions.OrderBy(a => (a.Slot, a.Host, a.Id)).ToList();
        // With topics, the page count comes from the active topic's placement and not from raw
        // session slots, since topic slots are numbered separately.
        var pageCount = topics?.Active.Placement.PageCount ?? PageCount(ordered);
        // Every plan, including focus and subagent plans, reports the clamped grid page so
        // returning to the grid lands on a page that exists.
        page = Math.Clamp(page, 0, pageCount - 1);
        // The subagent editor is a third nav level: a focused SESSION whose
        // owned subagents feed one editor layout, and one subagent's focus.
        if (mode is PadMode.SubagentFocus { ParentUID: { } parentUID, SubagentUID: { } helperUID, Page: var helperPage })
        {
            // A helper counts as gone once it is marked Done or has a DoneAt time. Either one
            // sends the operator back instead of showing a frozen helper.
            if (ordered.FirstOrDefault(s => s.Uid == parentUID) is { } parent &&
                parent.Subagents.FirstOrDefault(s => s.Uid == helperUID) is { } helper &&
                helper.Activity != SessionActivity.Done && helper.DoneAt == null)
            {
                var snapshot = PadLayoutPlanner.HelperSnapshot(helper, parent);
                var keys = FocusParts.Select(part => (KeyContent)new KeyContent.Focus(snapshot, part)).ToList();
                return WithTopics(new PadPlan
                {
                    Layout = new PadLayout(keys, mode),
                    Page = page,
                    PageCount = pageCount
                }, topics);
            }
            // A subagent can complete while focused; any relay that no longer names
            // a visible, non-completed helper returns to its parent. Keep this on
            // the same pure planner path as every other focus/subagent transition.
            return WithTopics(PadLayoutPlanner.Plan(ordered, page, PadLayoutPlanner.HelperReturnMode(parentUID, helperPage, ordered), modeLabel,
                null, null, answerAgents, topics, appServerAuthority), topics);
        }
        if (mode is PadMode.FocusMode { Uid: { } uid } && ordered.FirstOrDefault(s => s.Uid == uid) is { } focused)
        {
            if (QuestionKeys(focused, question) is { } layout)
            {
                return WithTopics(new PadPlan
                {
                    Layout = new PadLayout(layout, mode),
                    Page = page,
                    PageCount = pageCount
                }, topics);
            }

            var keys = FocusParts.Select(part => (KeyContent)new KeyContent.Focus(focused, part)).ToList();
            var pending = focused.PendingApproval;
            var appServer = pending != null && pending.AppServerTarget != null &&
                appServerAuthority(pending);
            // The approval keys appear only when three things hold: a route exists for this
            // approval, the agent is one this operator may answer (every agent when answerAgents
            // is null), and there is a pending approval or feedback to show. An app-server
            // approval needs appServerAuthority's consent. Feedback alone also counts, but only
            // for a local session without an app-server target.
            if ((focused.HasApprovalRoute &&
                            (pending?.AppServerTarget == null || appServer) ||
                            approval?.Feedback != null &&
                            focused.Host == "local" &&
                            pending?.AppServerTarget == null) &&
                (answerAgents?.Contains(focused.Agent) ?? true) &&
                (focused.PendingApproval != null || approval?.Feedback != null))
            {
                var state = approval ?? ApprovalKeyState.Idle;
                // Feedback forces both keys on so the operator's result stays visible after the
                // pending approval clears, even if the request only allowed one side.
                if (focused.PendingApproval?.CanDeny == true || approval?.Feedback != null)
                    keys[PadLayoutPlanner.ApproveDenyKey] = new KeyContent.Focus(focused, new FocusPart.ApproveDeny(state));
                if (focused.PendingApproval?.CanAllow == true || approval?.Feedback != null)
                    keys[PadLayoutPlanner.ApproveAllowKey] = new KeyContent.Focus(focused, new FocusPart.ApproveAllow(state));
                // Key 7 sits between Deny (6) and Allow (8) and is set to the orb whenever the
                // approval keys are shown, so the focus Text(4) part it held is dropped.
                keys[7] = new KeyContent.Focus(focused, new FocusPart.Orb());
            }

            return WithTopics(new PadPlan
            {
                Layout = new PadLayout(keys, mode),
                Page = page,
                PageCount = pageCount
            }, topics);
        }
        // A parent with no subagents left falls through to the grid.
        if (mode is PadMode.Subagents { ParentUID: { } parentUid, Page: var requestedPage } &&
            ordered.FirstOrDefault(s => s.Uid == parentUid) is { } parentSession &&
            parentSession.Subagents.Count > 0)
        {
            return WithTopics(new PadPlan
            {
                Layout = PadLayoutPlanner.SubagentsLayout(parentSession, requestedPage),
                Page = page,
                PageCount = pageCount
            }, topics);
        }
        var perPage = GridSlots.Count;
        var content = Enumerable.Range(0, 9).Select(_ => (KeyContent)new KeyContent.Empty()).ToList();
        var occupied = new HashSet<int>();
        foreach (var s in ordered)
        {
            // A session missing from the active topic's placement gets slot -1 and is skipped, so
            // topic grids show only their members.
            var globalSlot = topics == null ? s.Slot : topics.Active.Placement.Slots.TryGetValue(s.Uid, out var topicSlot) ? topicSlot : -1;
            if (globalSlot < 0 || globalSlot / perPage != page) continue;
            var key = globalSlot % perPage;
            // Sessions are visited in (Slot, Host, Id) order. When two map to the same key, the
            // first one keeps it and later ones are dropped rather than overwriting it.
            if (occupied.Add(key)) content[key] = new KeyContent.Session(topics == null ? s : s with { IsPinned = topics.Active.Placement.PinnedUIDs.Contains(s.Uid), TopicPinContext = new(topics.Active.Definition.Id, globalSlot, topics.NavigationRevision) });
        }
        var hub = TopicHub(ordered, page, modeLabel, topics);
        // The picker replaces the whole page, and the hub was already computed from the grid, so
        // the Back notice can still report the waiting count.
        if (topics is { PickerOpen: true })
        {
            content = Enumerable.Range(0, 9).Select(_ => (KeyContent)new KeyContent.Empty()).ToList();
            var keySlot = 0;
            // Only the first eight topics fit on keys 0 to 7. Key 8 is always the Back notice.
            foreach (var topic in topics.Entries.Take(8))
            {
                content[keySlot++] = new KeyContent.Topic(new(topic, topic.Definition.Id == topics.Active.Definition.Id, topics.PickerEpoch));
            }
            content[8] = new KeyContent.NoticeKey(new Notice(TopicCopy.Text("topics.back"), TopicCopy.Count("topics.waiting", hub.WaitingCount), NoticeTone.Neutral));
        }
        else content[8] = new KeyContent.Hub(hub);
        return WithTopics(new PadPlan
        {
            Layout = new PadLayout(content, new PadMode.Grid()),
            Page = page,
            PageCount = pageCount
        }, topics);
    }
    private static PadPlan WithTopics(PadPlan plan, TopicPresentation? topics) => plan with { Topics = topics };
    /// <summary>The hub summary, adjusted to the active topic's placement when topics are shown.</summary>
    public static HubSummary TopicHub(IReadOnlyList<SessionSnapshot> sessions, int page, string modeLabel, TopicPresentation? topics)
    {
        var normal = new HubSummary(sessions, page, modeLabel);
        if (topics is null) return normal;
        var hub = normal with { GlobalTarget = topics.GlobalTarget, ActiveTopicID = topics.Active.Definition.Id,
            ActiveTopicName = topics.Active.Definition.Name, ActiveTopicEmpty = topics.Active.Total == 0,
            Page = Math.Clamp(page, 0, topics.Active.Placement.PageCount - 1), PageCount = topics.Active.Placement.PageCount };
        // This uses a literal 8 per page and filters on the hub's clamped Page rather than the
        // requested page, so the hub lists the page actually shown.
        var present = sessions.Where(s => topics.Active.Placement.Slots.TryGetValue(s.Uid, out var slot) && slot / 8 == hub.Page)
            .OrderBy(s => topics.Active.Placement.Slots.GetValueOrDefault(s.Uid)).ToList();
        return hub with { PageActivities = present.Select(s => s.Activity).ToList(), PageAgents = present.Select(s => s.Agent).ToList(),
            FirstWaitingName = present.FirstOrDefault(s => s.Activity.IsWaiting())?.Title,
            NavigationUIDs = topics.Active.Placement.Slots.OrderBy(kv => kv.Value).Select(kv => kv.Key).ToList() };
    }
    /// <summary>
    /// SubagentsLayout is the dedicated editor grid: page-wrapped helper
    /// slots 0..7, and the summary tile always on key 8.
    /// </summary>
    private static PadLayout SubagentsLayout(SessionSnapshot parent, int page)
    {
        const int perPage = GridSlots.Count;
        var pages = SubagentPageCount(parent);
        // The editor page is clamped again here, and the returned mode carries the clamped page,
        // so callers keep a valid page.
        var editorPage = Math.Clamp(page, 0, pages - 1);
        var keys = Enumerable.Range(0, 9).Select(_ => (KeyContent)new KeyContent.Empty()).ToList();
        var shown = 0;
        foreach (var subagent in parent.Subagents.OrderBy(s => (s.Slot, s.Id)))
        {
            if (subagent.Slot < 0 || subagent.Slot / perPage != editorPage) continue;
            // Subagents are visited in (Slot, Id) order, so when two share a key the first one
            // keeps it. shown counts only the tiles actually placed.
            if (keys[subagent.Slot % perPage] is KeyContent.Empty)
            {
                keys[subagent.Slot % perPage] = new KeyContent.Focus(parent, new FocusPart.Subagent(subagent));
                shown++;
            }
        }
        var summary = new SubagentsSummary(shown, parent.Subagents.Count, editorPage, pages);
        keys[8] = new KeyContent.Focus(parent, new FocusPart.SubagentsSummaryTile(summary));
        return new PadLayout(keys, new PadMode.Subagents(parent.Uid, editorPage));
    }
    /// <summary>
    /// QuestionKeys is a focused session's question layout: option tiles on
    /// keys 0 1 2 6, the question prompt strip on keys 3 4 5, and the Other
    /// and Send tiles on keys 7 and 8. Null when the session has no pending
    /// question - the focus layout then falls back to the session layout.
    /// A question that cannot be answered here shows its questions and a
    /// hint to reply in the agent instead.
    /// </summary>
    public static List<KeyContent>? QuestionKeys(SessionSnapshot focused, QuestionViewState? state)
    {
        QuestionViewState st;
        // Feedback or an in-flight send keeps the operator's own view state even when the session
        // no longer reports the question. This lets the result stay on screen after the agent
        // clears the question.
        if (state is { Uid: var qu } && qu == focused.Uid &&
            (state.Feedback != null || state.Sending))
        {
            st = state;
        }
        else if (focused.PendingQuestion is { Questions.Count: > 0 } q)
        {
            // Stored state is reused only if it belongs to this exact question. Otherwise a fresh
            // state starts at question 0 with no picks.
            st = state is { Uid: var su } && su == focused.Uid && state.BelongsTo(q) ? state
                : new QuestionViewState(focused.Uid, q, 0, null, 0, null, q.RequestedAt);
        }
        else
        {
            return null;
        }
        var info = st.Info;
        // An index outside the question list yields null, and the caller then shows the ordinary
        // focus layout.
        if (st.Index < 0 || st.Index >= info.Questions.Count) return null;
        // An unanswerable question gets an info-only layout. Each question header, or its text
        // when the header is empty, is placed on keys from 0 onward, then a count and a reply hint
        // go on keys 4 and 5. Questions past the fourth run into those keys and are overwritten.
        if (!info.Answerable && st.Feedback == null)
        {
            var keys = Enumerable.Range(0, 9).Select(_ => (KeyContent)new KeyContent.Focus(focused, new FocusPart.Orb())).ToList();
            for (var i = 0; i < info.Questions.Count; i++)
            {
                var q = info.Questions[i];
                keys[i] = new KeyContent.Focus(focused, new FocusPart.QuestionText(0, new QuestionStrip("Question " + (i + 1),
                    q.Header.Length == 0 ? q.Text : q.Header, false, 0, 1, true, false, Dates.ToReference(st.ShownAt), true)));
            }
            var action = AgentKind.BuiltIns.Contains(focused.Agent) ? "Reply in " + focused.Agent.DisplayName + "." : "Reply in the agent.";
            var questions = info.Questions.Count;
            (string Text, string Detail)[] strips = { (questions == 1 ? "1 question" : questions + " questions", ""), ("Answer in app", action) };
            for (var i = 0; i < strips.Length; i++)
            {
                keys[4 + i] = new KeyContent.Focus(focused, new FocusPart.QuestionText(0, new QuestionStrip(
                    strips[i].Text, strips[i].Detail, false, 0, 1, true, false, Dates.ToReference(st.ShownAt), true)));
            }
            keys[7] = new KeyContent.Focus(focused, new FocusPart.QuestionOther(true, true));
            keys[8] = new KeyContent.Focus(focused, new FocusPart.QuestionSend(new QuestionSendState(QuestionSendMode.AnswerOnMac, 0, true, "")));
            return keys;
        }
        var q2 = info.Questions[st.Index];
        // The keys stay read-only unless the question is answerable here: ZCode
        // never, KimiCode only for local "kimi:" requests, Codex only for local
        // "codex-desktop:" requests.
        var spectator = !info.Answerable || focused.Agent == AgentKind.ZCode
            || focused.Agent == AgentKind.KimiCode
                && (focused.Host != "local" || info.RequestID?.StartsWith("kimi:") != true)
            || focused.Agent == AgentKind.Codex
                && (focused.Host != "local"
                    || info.RequestID?.StartsWith("codex-desktop:") != true);
        var readOnly = spectator;
        var feedback = st.Feedback;
        // Picks for questions not yet visited count as an empty selection.
        var picks = st.Index < st.Picks.Count ? st.Picks[st.Index] : new List<int>();
        var result = Enumerable.Range(0, 9).Select(_ => (KeyContent)new KeyContent.Focus(focused, new FocusPart.Orb())).ToList();
        // At most four options get keys (0, 1, 2, 6). Any fifth or later option is not shown.
        for (var i = 0; i < PadLayoutPlanner.QuestionOptionKeys.Length && i < q2.Options.Count; i++)
        {
            var picked = picks.Contains(i);
            result[PadLayoutPlanner.QuestionOptionKeys[i]] = new KeyContent.Focus(focused, new FocusPart.QuestionOption(new QuestionOptionTile(
                i + 1, q2.Options[i].Label, q2.Options[i].Description, picked, q2.MultiSelect, readOnly, feedback != null && !picked)));
        }
        var strip = new QuestionStrip(q2.Header, q2.Text, q2.MultiSelect, st.Index,
            info.Questions.Count, readOnly, feedback != null, Dates.ToReference(st.ShownAt), false);
        for (var slot = 0; slot < PadLayoutPlanner.QuestionStripKeys.Length; slot++)
        {
            result[PadLayoutPlanner.QuestionStripKeys[slot]] = new KeyContent.Focus(focused, new FocusPart.QuestionText(slot, strip));
        }
        result[PadLayoutPlanner.QuestionOtherKey] = new KeyContent.Focus(focused, new FocusPart.QuestionOther(readOnly, readOnly || feedback != null));
        result[PadLayoutPlanner.QuestionSendKey] = new KeyContent.Focus(focused, new FocusPart.QuestionSend(PadLayoutPlanner.SendState(st, readOnly)));
        return result;
    }
    /// <summary>
    /// SendState is what the Send tile shows: the operator's own feedback while
    /// it lasts (priority), else the sending, next-question and done states.
    /// </summary>
    public static QuestionSendState SendState(QuestionViewState st, bool readOnly)
    {
        // Feedback wins over every other state, then read-only, then sending.
        if (st.Feedback is { } send) return new QuestionSendState(send, 0, true, "");
        if (readOnly) return new QuestionSendState(QuestionSendMode.AnswerOnMac, 0, true, "");
        if (st.Sending) return new QuestionSendState(QuestionSendMode.Send, 0, false, "Sending");
        var n = st.Info.Questions.Count;
        var picks = st.Index < st.Picks.Count ? st.Picks[st.Index] : new List<int>();
        // Before the last question, Send moves to the next one. It is disabled until this question
        // has a pick. Its label counts from one, so index 0 of 3 reads "question 2".
        if (st.Index < n - 1)
            return picks.Count == 0 ? new QuestionSendState(QuestionSendMode.Next, 0, false, "pick first") : new QuestionSendState(QuestionSendMode.Next, 0, true, "question " + (st.Index + 2));
        int? empty = null;
        // On the last question, the first question with no pick blocks Done. For example, if
        // question 2 of 3 is empty the tile reads "answer 2 first". Questions beyond Picks.Count
        // are not checked.
        for (var j = 0; j < st.Picks.Count; j++) if (st.Picks[j].Count == 0) { empty = j; break; }
        if (empty == null) return new QuestionSendState(QuestionSendMode.Send, st.SendHold, true, n == 1 ? "1 answer" : n + " answers");
        return new QuestionSendState(QuestionSendMode.Send, 0, false, empty == st.Index ? "pick first" : "answer " + (empty + 1) + " first");
    }
}
