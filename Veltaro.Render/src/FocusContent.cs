/*
 * Turns a pad plan and focus description into everything a focus screen needs. Of scans the plan's
 * layout keys for focus content to find the session and any question strips. It then derives the
 * header, the exit hub state, a heading with body or a transcript, and one Face per focus button.
 * It builds the instance and immediately calls BuildSplit, which reads those results back, adjusts
 * option and send faces in place, and fills SplitHeader and SplitRequest. TextIdentity folds the
 * text-bearing values into one string.
 */
using System.Globalization;
using System.Linq;
using Veltaro.PhonePad;
using Veltaro.Sessions;

namespace Veltaro.Render;

public sealed class FocusContent
{
    public SessionSnapshot? Session { get; }
    /// <summary>
    /// Keyed by pad key index; the constructor replaces this initializer's dictionary, and
    /// BuildSplit later rewrites entries in it.
    /// </summary>
    public Dictionary<int, Face> Faces { get; } = new Dictionary<int, Face>();
    public SessionTile Header { get; }
    public HubState Exit { get; }
    public string Heading { get; }
    public string Body { get; }
    public IReadOnlyList<FocusTileRenderer.Line> Transcript { get; }
    /// <summary>
    /// Stays -1 unless a transcript log supplied the content.
    /// </summary>
    public int TranscriptVersion { get; }
    public const string ExitLabel = "Press to exit";
    /// <summary>
    /// Both split properties hold empty defaults until BuildSplit runs, which Of does right after
    /// construction.
    /// </summary>
    public SplitHeaderContent SplitHeader { get; private set; } = new();
    public SplitRequestContent SplitRequest { get; private set; } = new();

    private FocusContent(SessionSnapshot session, SessionTile header, HubState exit,
        string heading, string body, IReadOnlyList<FocusTileRenderer.Line> transcript, int transcriptVersion,
        Dictionary<int, Face> faces)
    {
        Session = session;
        Header = header;
        Exit = exit;
        Heading = heading;
        Body = body;
        Transcript = transcript;
        TranscriptVersion = transcriptVersion;
        Faces = faces;
    }

    /// <summary>
    /// Returns null when no layout key carries focus content; labelNow, when given, replaces now
    /// for every timer label, and now is used for nothing else.
    /// </summary>
    public static FocusContent? Of(PadPlan plan, PadFocus focus, DateTimeOffset now,
        FocusTranscripts.Log? log = null, HubSummary? hub = null, StatusWording wording = StatusWording.Phone,
        DateTimeOffset? labelNow = null)
    {
        var timerNow = labelNow ?? now;
        SessionSnapshot? session = null;
        var strips = new List<QuestionStrip>();
        foreach (var content in plan.Layout.Keys)
        {
            if (content is not KeyContent.Focus focus2) continue;
            // The first focus key's snapshot wins; snapshots on later keys are ignored.
            session ??= focus2.Snapshot;
            // Strips are de-duplicated on the header and text pair, so several keys showing the
            // same question add only one body line.
            if (focus2.Part is FocusPart.QuestionText q
                && !strips.Any(s => s.Header == q.Strip.Header && s.Text == q.Strip.Text))
                strips.Add(q.Strip);
        }
        if (session is null) return null;

        var header = E1Adapter.Session(session, timerNow, wording);
        // For example, a count of 3 gives "+3 agents", joined to the tool with " · "; with zero
        // agents, "Bash" stays "Bash" because empty parts are dropped.
        var extra = session.SubagentCount == 0 ? "" : session.SubagentCount == 1 ? "+1 agent" : $"+{session.SubagentCount} agents";
        var toolLine = string.Join(" · ", new[] { header.Tool, extra }.Where(x => x.Length > 0));
        var subtitle = new List<string> { session.Model ?? "" };
        // The subtitle is the model followed by "on host" for non-local hosts; an empty model is
        // filtered out when Lines is assigned.
        if (session.Host != "local") subtitle.Add($"on {session.Host}");
        header = header with { Tool = toolLine, Lines = subtitle.Where(x => x.Length > 0).ToList() };

        // Without a hub, an empty summary for the plan's page is adapted, so the exit state is
        // never null.
        var exit = hub is not null ? E1Adapter.Hub(hub)
            : E1Adapter.Hub(new HubSummary(Array.Empty<SessionSnapshot>(), plan.Page, "HID"));
        exit = exit with { ExitLine = ExitLabel };

        string heading = "", body = "";
        var transcript = new List<FocusTileRenderer.Line>();
        var transcriptVersion = -1;
        // Content priority is question strips, then a pending approval, then a non-empty
        // transcript log, then the session's message text.
        if (strips.Count > 0)
        {
            heading = strips[0].Header;
            // One strip gives its bare text; several give "Header: Text" lines with empty headers
            // dropped, and the heading is cleared. For example, ("Q1","Pick") and ("","Why") give
            // "Q1: Pick\nWhy".
            body = string.Join("\n", strips.Select(s => strips.Count == 1 ? s.Text
                : string.Join(": ", new[] { s.Header, s.Text }.Where(x => x.Length > 0))));
            if (strips.Count > 1) heading = "";
        }
        else if (session.PendingApproval is { } approval)
        {
            heading = approval.ToolName.Length == 0 ? "Permission request" : approval.ToolName;
            body = E1Adapter.ApprovalText(approval);
        }
        else if (log is not null && log.Entries is { Count: > 0 } entriesList)
        {
            var answerIndex = 0;
            // answerIndex is the last non-tool entry, and entries before it get true as the second
            // Line argument; if every entry is a tool, it stays 0 and none are flagged.
            for (var i = log.Entries.Count - 1; i >= 0; i--) if (!log.Entries[i].Tool) { answerIndex = i; break; }
            for (var i = 0; i < log.Entries.Count; i++)
                transcript.Add(new(log.Entries[i].Text, i < answerIndex, log.Entries[i].Tool));
            transcriptVersion = log.Version;
        }
        else
        {
            body = session.MessageText ?? "";
            // A blank message falls back to the first non-empty value among status detail, tool
            // label and state word.
            if (body.Trim().Length == 0)
                body = (new[] { session.StatusDetail ?? "", session.ToolLabel ?? "", E1Adapter.StateWord(session.Activity, StatusWording.Phone) })
                    .FirstOrDefault(x => x.Length > 0) ?? "";
        }

        var faces = new Dictionary<int, Face>();
        foreach (var button in focus.Buttons)
        {
            var face = new Face(button.Role);
            // button.Key indexes Layout.Keys directly, so every focus button key must be a valid
            // layout index.
            var content = plan.Layout.Keys[button.Key];
            switch (button.Role)
            {
                // The role cases only match with the expected part type; a Deny button over other
                // content falls to default and gets its capitalized role name.
                case PadFocusRole.Deny when content is KeyContent.Focus { Part: FocusPart.ApproveDeny ad }:
                {
                    var feedback = ad.State.Feedback;
                    // Once feedback exists the button is disabled; false selects the deny side in
                    // each ApproveDecision call.
                    face = face with { Label = ApproveDecision.Word(false, feedback), Tone = "error",
                        Enabled = !feedback.HasValue, Chosen = ApproveDecision.IsChosen(false, feedback),
                        Dimmed = ApproveDecision.IsDimmed(false, feedback) };
                    break;
                }
                case PadFocusRole.Allow when content is KeyContent.Focus { Part: FocusPart.ApproveAllow aa }:
                {
                    var feedback = aa.State.Feedback;
                    // "hold" shows only before a decision; the hold progress drives the button
                    // fill.
                    face = face with { Label = ApproveDecision.Word(true, feedback), Detail = feedback is null ? "hold" : "",
                        Progress = aa.State.HoldProgress, Tone = "waitingPermission", Enabled = !feedback.HasValue,
                        Chosen = ApproveDecision.IsChosen(true, feedback), Dimmed = ApproveDecision.IsDimmed(true, feedback) };
                    break;
                }
                case PadFocusRole.Option when content is KeyContent.Focus { Part: FocusPart.QuestionOption opt }:
                    // An option is enabled only when it is neither read-only nor dimmed.
                    face = face with { Number = opt.Tile.Number, Label = opt.Tile.Label, Picked = opt.Tile.Picked,
                        Enabled = !opt.Tile.ReadOnly && !opt.Tile.Dimmed, Tone = "waitingQuestion",
                        Detail = opt.Tile.Detail, Multi = opt.Tile.Multi, ReadOnly = opt.Tile.ReadOnly,
                        Dimmed = opt.Tile.Dimmed };
                    break;
                case PadFocusRole.Send when content is KeyContent.Focus { Part: FocusPart.QuestionSend qs }:
                {
                    var send = qs.State;
                    // Unlisted modes fall back to the capitalized enum name, for example Answered
                    // becomes "Answered".
                    var label = send.Mode switch
                    {
                        QuestionSendMode.AnswerOnMac => "Answer on computer",
                        QuestionSendMode.Next => "Next",
                        QuestionSendMode.Send => "Send",
                        QuestionSendMode.Sent => "Sent",
                        QuestionSendMode.NotSent => "Not sent",
                        _ => Cap(send.Mode.ToString()),
                    };
                    // Send prefixes "hold · " only while enabled; Answered reads "on computer" and
                    // Hidden reads "Answer on computer".
                    var detail = send.Mode switch
                    {
                        QuestionSendMode.Next => send.BottomLine,
                        QuestionSendMode.Send => send.Enabled ? $"hold · {send.BottomLine}" : send.BottomLine,
                        QuestionSendMode.AnswerOnMac => "tap",
                        _ => send.Mode == QuestionSendMode.Answered ? "on computer"
                            : send.Mode == QuestionSendMode.Hidden ? "Answer on computer" : "",
                    };
                    face = face with { Label = label, Detail = detail, Progress = send.HoldProgress,
                        Enabled = send.Enabled, Tone = "waitingQuestion", Send = send,
                        Chosen = send.Mode == QuestionSendMode.Sent };
                    break;
                }
                case PadFocusRole.Exit:
                    face = face with { Label = ExitLabel };
                    break;
                default:
                    face = face with { Label = Cap(button.Role.ToString()) };
                    break;
            }
            // KeyLabel is 1-based with invariant digits, so key 0 shows "1".
            faces[button.Key] = face with { KeyLabel = (button.Key + 1).ToString(CultureInfo.InvariantCulture) };
        }

        var rendered = new FocusContent(session, header, exit, heading, body, transcript, transcriptVersion, faces);
        rendered.BuildSplit(hub, timerNow);
        return rendered;
    }

    private void BuildSplit(HubSummary? hub, DateTimeOffset now)
    {
        var options = new List<Face>();
        var utility = new List<PadFocusRole>();
        var picked = 0;
        // Faces are walked in key order so options keep their on-pad order for counting.
        foreach (var (_, face) in Faces.OrderBy(kv => kv.Key))
        {
            if (face.Role == PadFocusRole.Option)
            {
                options.Add(face);
                if (face.Picked) picked++;
            }
            else utility.Add(face.Role);
        }
        // More than three options switches every option face to grid; three or fewer keep the
        // plain layout.
        var grid = options.Count > 3;
        // Keys are copied first because the loop writes back into the same dictionary.
        foreach (var key in Faces.Keys.ToList())
        {
            var face = Faces[key];
            if (face.Role == PadFocusRole.Option && grid) Faces[key] = face with { Grid = true };
            if (face.Role == PadFocusRole.Send) Faces[key] = face with { CountLine = face.Send?.BottomLine ?? "" };
        }

        // Of never constructs with a null session, so the null-forgiving access holds.
        var state = SplitStateWord(Session!);
        SplitHeader = new SplitHeaderContent
        {
            Title = Header.Title, Provider = Header.Provider, State = state,
            Timer = Header.TimerLabel(now.ToUnixTimeMilliseconds()),
            Agent = Session.Agent.RawValue, Activity = E1Adapter.Raw(Session.Activity),
            Uid = Session.Uid, Waiting = hub?.WaitingCount ?? 0,
        };

        // Only the first question spec is used, and a question takes precedence over a pending
        // approval.
        if (Session.PendingQuestion?.Questions.FirstOrDefault() is { } spec)
        {
            var choices = options.Count;
            var multi = spec.MultiSelect;
            // Hints exist only for one or two choices; meta says "answer on computer" when the
            // first option is read-only, else for multi-select reads like "1 of 4 picked · tap to
            // toggle".
            var hint = choices <= 2 ? (choices == 1 ? "tap 1 below, then hold 9 to send" : "tap 1 or 2 below, then hold 9 to send") : "";
            var meta = options.Count > 0 && options[0].ReadOnly ? "answer on computer"
                : multi ? $"{picked} of {choices} picked · tap to toggle" : "";
            SplitRequest = new SplitRequestContent
            {
                Kind = SplitRequestContent.BodyKind.Question, Tag = $"Question · {(multi ? "multi-select" : "single choice")}",
                Tail = $"{choices} {(choices == 1 ? "option" : "options")}", Body = Body, Meta = meta,
                Agent = Session.Agent.RawValue, Activity = E1Adapter.Raw(Session.Activity), Hint = hint,
            };
            return;
        }
        if (Session.PendingApproval is { } approval)
        {
            // The tail names the working directory with the home prefix shortened, and adds a line
            // count only above two lines.
            var lines = LineCount(Body);
            var cmd = approval.ToolName.Length == 0 ? "Permission" : approval.ToolName;
            var tail = string.Join(" · ", new[]
            {
                Session.Cwd is { Length: > 0 } cwd ? $"in {Tilde(cwd)}" : "",
                lines > 2 ? $"{lines} lines" : "",
            }.Where(x => x.Length > 0));
            SplitRequest = new SplitRequestContent
            {
                Kind = SplitRequestContent.BodyKind.Command, Tag = $"{cmd} · needs approval", Tail = tail,
                Body = Body, Meta = "", Agent = Session.Agent.RawValue, Activity = E1Adapter.Raw(Session.Activity), Hint = "",
            };
            return;
        }
        // In the transcript case Body is empty, so the prose body becomes the transcript texts
        // joined by newlines.
        var proseBody = Body.Length > 0 ? Body : string.Join("\n", Transcript.Select(l => l.Text));
        SplitRequest = new SplitRequestContent
        {
            Kind = SplitRequestContent.BodyKind.Prose, Tag = state, Tail = $"{LineCount(proseBody)} lines",
            Body = proseBody, Meta = "", Agent = Session.Agent.RawValue, Activity = E1Adapter.Raw(Session.Activity), Hint = "",
        };
    }

    private static string SplitStateWord(SessionSnapshot s) => s.Activity switch
    {
        SessionActivity.WaitingPermission => "Approval",
        SessionActivity.WaitingQuestion => "Question",
        _ => E1Adapter.StateWord(s.Activity, StatusWording.Phone),
    };

    /// <summary>
    /// Empty lines are not counted: "a\n\nb" gives 2 and an empty string gives 0.
    /// </summary>
    private static int LineCount(string text) => text.Split('\n', StringSplitOptions.RemoveEmptyEntries).Length;

    /// <summary>
    /// Ordinal prefix replacement: home "/home/u" turns "/home/u/proj" into "~/proj"; an empty home
    /// leaves the path unchanged.
    /// </summary>
    private static string Tilde(string path)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return home is { Length: > 0 } && path.StartsWith(home, StringComparison.Ordinal)
            ? "~" + path[home.Length..] : path;
    }

    /// <summary>
    /// Upper-cases the first character and lower-cases the rest, so "WaitingQuestion" becomes
    /// "Waitingquestion".
    /// </summary>
    private static string Cap(string s) => s.Length == 0 ? s
        : char.ToUpper(s[0], CultureInfo.InvariantCulture) + s[1..].ToLower(CultureInfo.InvariantCulture);

    /// <summary>
    /// Fields are separated by U+0001; Faces are not part of it, so button-only changes leave the
    /// identity unchanged.
    /// </summary>
    public string TextIdentity =>
        $"focus-text\u0001{Session!.Uid}\u0001{TranscriptVersion}\u0001{Heading}\u0001{Body}\u0001{E1Adapter.Raw(Session.Activity)}";

    /// <summary>
    /// Defaults are enabled, tone "idle" and empty strings; Of and BuildSplit override fields
    /// through with-expressions.
    /// </summary>
    public sealed record Face(PadFocusRole Role)
    {
        public int Number { get; init; }
        public string Label { get; init; } = "";
        public string Detail { get; init; } = "";
        public double Progress { get; init; }
        public bool Picked { get; init; }
        public bool Enabled { get; init; } = true;
        public string Tone { get; init; } = "idle";
        public bool Multi { get; init; }
        public bool ReadOnly { get; init; }
        public bool Dimmed { get; init; }
        public bool Chosen { get; init; }
        public QuestionSendState? Send { get; init; }
        public string KeyLabel { get; init; } = "";
        public bool Grid { get; init; }
        public string CountLine { get; init; } = "";
    }
}
