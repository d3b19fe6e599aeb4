using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Veltaro.PhonePad;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>render.js PadState: the one E1↔render projection — <see cref="E1Adapter"/> snapshots to the JSON-shaped
/// model the artwork consumes, for the app's frozen snapshot and the JS-free renderers alike. Every object this builds
/// enters a frozen payload — the route's model and the E1 server's per-render RenderRequest — so every collection is
/// materialized into a list before it escapes</summary>
public static class PadStateProjection
{
    /// <summary>render.js PadState.seed (FNV-1a) — bump together with js/render.js PadState.seed and art.rs seed_bytes</summary>
    public static uint Seed(string uid)
    {
        uint h = 2166136261;
        // FNV-1a over the UTF-8 bytes, starting from the 32-bit offset basis and multiplying by
        // the FNV prime. unchecked keeps the multiply wrapping modulo 2^32 even in a checked
        // build. The same uid always yields the same seed, and an empty uid returns the basis
        // unchanged. The byte order must match the other implementations named above, or tiles
        // would draw different art for one session.
        foreach (byte b in Encoding.UTF8.GetBytes(uid)) h = unchecked((h ^ b) * 16777619);
        return h;
    }

    /// <summary>render.js JS.num: a projected integer, boxed as a long so sinceMs/expiresAtMs stay exact past 2^53</summary>
    static object Num(long v) => v;

    /// <summary>
    /// Only the low 24 bits are used and anything above them is dropped. For example, 0x12AB34
    /// becomes "#12ab34", always lowercase with two digits per channel.
    /// </summary>
    static object Hex(uint c) =>
        "#" + ((c >> 16) & 0xff).ToString("x2") + ((c >> 8) & 0xff).ToString("x2") + (c & 0xff).ToString("x2");

    /// <summary>
    /// Times before the Unix epoch clamp to 0, so no projected millisecond field is ever negative.
    /// </summary>
    static long Ms(DateTimeOffset date) => Math.Max(0, date.ToUnixTimeMilliseconds()); // JS p.ms (render.js epoLog.ms)

    public static string KeyStyleTheme(KeypadTheme theme) => KeypadThemes.Raw(theme);

    /// <summary>render.js PadState.theme: the model's id/palette, one palette row per adapter (with its activity colors
    /// and its own keypad bank where one is chosen), the brightness slider, the text-hidden and key-glyph display
    /// preferences, the chosen keypad bank, and the provider app icons — base64, only for external adapters, only when
    /// providerAppIcons is set, and only within the icon size bound</summary>
    public static Dictionary<string, object?> Theme(
        IReadOnlyDictionary<string, AdapterPaletteSpec>? specs, double brightness, bool textHidden, bool keyGlyphs,
        IReadOnlyCollection<string> agents, bool providerAppIcons = true,
        IReadOnlyDictionary<string, byte[]>? icons = null, string keypadTheme = "frosted",
        IReadOnlyDictionary<AgentKind, KeypadTheme>? agentKeypadThemes = null)
    {
        // Ordinal order keeps the projected model stable for the same set of adapters.
        var agentsOut = new Dictionary<string, object?>();
        var iconsOut = new Dictionary<string, object?>();
        // Every adapter gets a row, even one without configured specs; it falls back to the
        // built-in default for its kind.
        foreach (var agent in agents.OrderBy(a => a, StringComparer.Ordinal))
        {
            var kind = new AgentKind(agent);
            AdapterPaletteSpec spec = specs != null && specs.TryGetValue(agent, out var configured)
                ? configured
                : AdapterPaletteSpec.BuiltInDefault(kind);
            var row = new Dictionary<string, object?>
            {
                ["baseHue"] = spec.BaseHue, ["chroma"] = spec.Chroma, ["lightness"] = spec.Lightness,
                ["anchorAttention"] = spec.AnchorAttention, ["attentionHue"] = spec.AttentionHue
            };
            // States are written only when present, keyed by activity name in ordinal order, so
            // the same spec serializes identically every time.
            if (spec.States is { Count: > 0 })
            {
                row["states"] = spec.States
                    .OrderBy(kv => ExternalAdapterSource.ActivityName(kv.Key), StringComparer.Ordinal)
                    .ToDictionary(kv => ExternalAdapterSource.ActivityName(kv.Key), kv => Hex(kv.Value));
            }
            if (agentKeypadThemes != null && agentKeypadThemes.TryGetValue(kind, out var agentKeypadTheme))
                row["keypadTheme"] = KeypadThemes.Raw(agentKeypadTheme);
            agentsOut[agent] = row;
            // An icon needs all of these: the preference on, an external adapter, a supplied
            // entry, and at most 16384 raw bytes. Any icon that fails one of them is simply absent
            // from icons, with no marker.
            if (providerAppIcons && kind.IsExternal && icons != null && icons.TryGetValue(agent, out var bytes)
                && bytes.Length <= 16384)
            {
                iconsOut[agent] = Convert.ToBase64String(bytes);
            }
        }
        return new Dictionary<string, object?>
        {
            ["id"] = "frosted", ["palette"] = new Dictionary<string, object?>(), ["agents"] = agentsOut,
            ["brightness"] = brightness, ["textHidden"] = textHidden, ["keyGlyphs"] = keyGlyphs,
            ["providerAppIcons"] = providerAppIcons, ["keypadTheme"] = keypadTheme, ["icons"] = iconsOut,
        };
    }

    /// <summary>render.js PadState.session: the keys plus the mockup-only text half (model, host) the native reference draws</summary>
    public static Dictionary<string, object?> Session(SessionSnapshot s, DateTimeOffset now,
        StatusWording wording = StatusWording.Phone)
    {
        var tile = E1Adapter.Session(s, now, wording);
        return new Dictionary<string, object?>
        {
            ["uid"] = tile.Uid, ["title"] = tile.Title, ["agent"] = tile.Agent, ["provider"] = tile.Provider,
            ["status"] = tile.Status, ["state"] = tile.State, ["sinceMs"] = Num(tile.SinceMs), ["timerActive"] = tile.TimerActive,
            ["tool"] = tile.Tool, ["toolKind"] = tile.ToolKind.Length == 0 ? null : tile.ToolKind,
            ["lines"] = tile.Lines.ToList(),
            ["subagents"] = tile.Subagents,
            ["host"] = tile.Host, ["model"] = tile.Model, ["seed"] = Num(tile.Seed),
        };
    }

    /// <summary>render.js PadState.hub</summary>
    public static Dictionary<string, object?> Hub(HubSummary hub, DateTimeOffset now)
    {
        var hubState = E1Adapter.Hub(hub);
        var counts = new Dictionary<string, object?>();
        // Zero and negative counts are left out, so counts holds only the activities actually
        // present.
        foreach (var kv in hubState.Counts.Where(kv => kv.Value > 0)) counts[kv.Key] = Num(kv.Value);
        var publishedHub = new Dictionary<string, object?>
        {
            ["title"] = hubState.Title, ["state"] = hubState.State, ["status"] = hubState.Status,
            ["page"] = Num(hubState.Page), ["pageCount"] = Num(hubState.PageCount),
            ["pageLabel"] = hubState.PageLabel, ["counts"] = counts,
            ["pageStatuses"] = hubState.PageStatuses.ToList(), ["pageAgents"] = hubState.PageAgents.ToList(),
        };
        publishedHub["leadAgent"] = hubState.LeadAgent.Length == 0 ? null : hubState.LeadAgent;
        publishedHub["lines"] = hubState.Lines.ToList();
        publishedHub["exitLine"] = hubState.ExitLine;
        publishedHub["firstWaitingName"] = hub.FirstWaitingName;
        publishedHub["presentationVersion"] = Num(1L);
        publishedHub["motionVersion"] = Num(1L);
        publishedHub["globalTarget"] = hub.GlobalTarget is { } g ? new Dictionary<string, object?>
        {
            ["sessionUID"] = g.SessionUID,
            ["displayName"] = g.DisplayName,
            ["agent"] = g.Agent.RawValue,
            ["remoteHost"] = g.RemoteHost,
            ["destinationTopicID"] = g.DestinationTopicID,
            ["destinationTopicName"] = g.DestinationTopicName,
            ["destinationPage"] = Num(g.DestinationPage),
            ["destinationPageCount"] = Num(g.DestinationPageCount),
            ["presentationRevision"] = Num((long)g.PresentationRevision),
        } : null;
        publishedHub["waitingTarget"] = hub.WaitingTarget is { } waiting ? new Dictionary<string, object?>
        {
            ["uid"] = waiting.Uid, ["name"] = waiting.Name, ["agent"] = waiting.Agent.RawValue,
            ["host"] = waiting.Host, ["remote"] = waiting.IsRemote,
            ["page"] = Num(waiting.Page), ["pageCount"] = Num(waiting.PageCount),
            ["destination"] = waiting.Destination,
        } : null;
        return publishedHub;
    }

    static string GroupingName(TopicGrouping grouping) => grouping switch
    {
        TopicGrouping.Agent => "agent", TopicGrouping.Project => "project",
        TopicGrouping.Host => "host", _ => "none",
    };

    static string NoticeToneName(NoticeTone tone) => tone switch
    {
        NoticeTone.Attention => "attention", NoticeTone.Error => "error", _ => "neutral",
    };

    /// <summary>render.js PadState.navigation: the grid object the artwork keys its dots and the phone its swipe
    /// direction off; pages is the grid's indicator, sessions the one-tile focus flick, questions the multi-question
    /// strip flick, helpers the helper summary's own page flick, and the Grid's topics the adjacent-page gesture</summary>
    public static Dictionary<string, object?> Navigation(PadPlan plan, HubSummary? hub)
    {
        string kind = "pages";
        long index = plan.Page, count = plan.PageCount;
        if (plan.Mode is PadMode.FocusMode fm)
        {
            kind = "sessions";
            var names = hub?.NavigationUIDs ?? [];
            // IndexOf returns -1 when the focused uid is not among the navigation uids; the clamp
            // turns that into index 0. count is at least 1 even with no hub.
            index = Math.Max(0, names.ToList().IndexOf(fm.Uid));
            count = Math.Max(1, names.Count);
            foreach (var key in plan.Layout.Keys)
            {
                if (key is not KeyContent.Focus focus || focus.Part is not FocusPart.QuestionText text) continue;
                var qs = text.Strip;
                // A strip qualifies only with more than one question. A single-question strip
                // leaves the session flick in place.
                if (qs == null || qs.Count <= 1) continue;
                // The first qualifying question strip wins and replaces the session navigation
                // entirely.
                kind = "questions"; index = text.Strip.Index; count = text.Strip.Count; break;
            }
        }
        else if (plan.Mode is PadMode.Subagents helpers)
        {
            kind = "helpers"; index = helpers.Page; count = 1;
            foreach (var key in plan.Layout.Keys)
            {
                if (key is not KeyContent.Focus focus || focus.Part is not FocusPart.SubagentsSummaryTile tile) continue;
                // Without a summary tile among the keys, the helper flick reports a single page.
                count = tile.Summary.PageCount; break;
            }
        }
        else if (plan.Mode is PadMode.SubagentFocus)
        {
            // The helper's own view: a single parent page whose gestures always stay enabled.
            var subagentNavigation = new Dictionary<string, object?>
            {
                ["kind"] = "parent", ["index"] = Num(0L), ["count"] = Num(1L),
                ["visible"] = true, ["previousEnabled"] = true, ["nextEnabled"] = true,
            };
            if (plan.Topics is { } inheritedTopics) AddTopicNav(subagentNavigation, inheritedTopics, plan);
            return subagentNavigation;
        }
        // Topic adjacency is independent of the grid capsule geometry and is carried on every page, including a
        // one-page Grid.
        var navigation = new Dictionary<string, object?>
        {
            ["kind"] = kind, ["index"] = Num(index), ["count"] = Num(count),
            ["visible"] = count > 1, ["previousEnabled"] = index > 0, ["nextEnabled"] = index + 1 < count,
        };
        if (plan.Topics is { } topicsForNavigation) AddTopicNav(navigation, topicsForNavigation, plan);
        return navigation;
    }

    static void AddTopicNav(Dictionary<string, object?> nav, TopicPresentation t, PadPlan plan)
    {
        nav["groupBy"] = GroupingName(t.Grouping);
        nav["activeTopicID"] = t.Active.Definition.Id; nav["activeTopicName"] = t.Active.Definition.Name;
        // gridPage and gridPageCount come from the plan even on focus and helper views, so the
        // topic gesture knows which grid page to return to.
        nav["gridPage"] = Num(plan.Page); nav["gridPageCount"] = Num(plan.PageCount);
        nav["revision"] = Num((long)t.NavigationRevision);
    }

    /// <summary>render.js PadState.topics</summary>
    public static Dictionary<string, object?> Topics(TopicPresentation t)
    {
        var entries = t.Entries.Select(entry => (object?)new Dictionary<string, object?>
        {
            ["id"] = entry.Definition.Id, ["name"] = entry.Definition.Name, ["color"] = Hex(entry.Definition.Color.Hex),
            ["waiting"] = Num(entry.Waiting), ["working"] = Num(entry.Working), ["total"] = Num(entry.Total),
            ["remote"] = Num(entry.Remote), ["remoteOnly"] = entry.RemoteOnly,
            ["selected"] = entry.Definition.Id == t.Active.Definition.Id,
        }).ToList();
        return new Dictionary<string, object?>
        {
            ["open"] = t.PickerOpen, ["page"] = Num(t.PickerPage), ["pageCount"] = Num(t.PickerPageCount),
            ["catalogRevision"] = Num((long)t.CatalogRevision), ["epoch"] = Num((long)t.PickerEpoch), ["entries"] = entries,
        };
    }

    /// <summary>render.js PadState.modeName</summary>
    public static string ModeName(PadMode mode) => mode switch
    {
        PadMode.Grid => "grid", PadMode.FocusMode => "focus",
        PadMode.Subagents => "subagents", _ => "subagentFocus",
    };

    /// <summary>render.js PadState (the grapheme cap): keeps at most the given number of whole text elements, so a
    /// cap-crossing grapheme is never split</summary>
    static string Capped(string text, int scalars)
    {
        var builder = new StringBuilder();
        int kept = 0;
        // The cap is checked before each append and kept rises only after one. A cap of 0
        // therefore returns an empty string. A base letter followed by a combining mark counts as
        // one element and is kept or dropped whole.
        for (var it = StringInfo.GetTextElementEnumerator(text); it.MoveNext() && kept < scalars; kept++)
            builder.Append((string)it.Current);
        return builder.ToString();
    }

    /// <summary>render.js PadState.context</summary>
    static Dictionary<string, object?> Context(SessionSnapshot s) => new()
    {
        ["lastEventAtMs"] = Num(Ms(s.LastEventAt)), ["receivesHooks"] = s.ReceivesHooks,
        ["cwdDisplay"] = string.IsNullOrEmpty(s.Cwd) ? null : s.Cwd,
        ["projectLabel"] = (s.Agent.IsExternal ? s.Project : null) ?? LastComponent(s.Cwd),
    };

    /// <summary>JS lastComponent: the path's final component, ignoring trailing separators; null when there is none</summary>
    static string? LastComponent(string? path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        // Trailing separators are trimmed first, so "/work/app/" gives "app". A path made only of
        // separators, such as "/", trims to empty and yields null.
        var name = Path.GetFileName(path.TrimEnd('/', '\\'));
        return name.Length != 0 ? name : null;
    }

    /// <summary>render.js PadState.children: compact task-ledger records for provider subagent sessions</summary>
    public static List<object?> Children(SessionSnapshot s) =>
        s.Subagents.Select((child, offset) => new { child, offset })
            .OrderBy(x => Rank(x.child.Activity)).ThenBy(x => x.offset)
            .Take(12)
            .Select(x =>
            {
                var row = new Dictionary<string, object?>
                {
                    ["uid"] = x.child.Uid, ["name"] = Capped(x.child.Name, 120),
                    ["status"] = E1Adapter.Raw(x.child.Activity),
                    ["state"] = E1Adapter.StateWord(x.child.Activity, StatusWording.Phone),
                    ["sinceMs"] = Num(Ms(x.child.ActivitySince)),
                };
                if (x.child.AgentType is { } agentType) row["agentType"] = agentType;
                if (x.child.ToolLabel is { } tool) row["tool"] = Capped(tool, 240);
                if (x.child.ToolKind is { } kind) row["toolKind"] = E1Adapter.Raw(kind);
                if (x.child.DoneAt is { } doneAt) row["doneAtMs"] = Num(Ms(doneAt));
                return (object?)row;
            })
            .ToList();

    /// <summary>render.js PadState.request: the notification head, resolving answerability against the strips the
    /// plan's own focus descriptors presented, `buttons` being the real phone-pad commands the caller built for this
    /// page's `plan.focus`</summary>
    public static Dictionary<string, object?>? Request(SessionSnapshot s, PadPlan plan,
        IReadOnlyList<Dictionary<string, object?>> buttons, DateTimeOffset now)
    {
        // Answerability: a strip offers answers only while its request is the one still
        // derived from a waiting session. A strip whose text is not among the current pending request's prompts is
        // stale, so answering it could not answer the request shown. Selection feedback on a send or approval key
        // withdraws the whole request before the prompts are examined.
        var strips = new List<QuestionStrip>();
        foreach (var key in plan.Layout.Keys)
        {
            // Feedback on any key ends the scan at once, so no request is returned even if
            // matching strips were already collected.
            if (key is KeyContent.Focus { Part: FocusPart.QuestionSend { State.Mode: var mode } } && mode.IsFeedback())
                return null;
            if (key is KeyContent.Focus { Part: FocusPart.ApproveAllow { State.Feedback: not null } }
                or KeyContent.Focus { Part: FocusPart.ApproveDeny { State.Feedback: not null } })
                return null;
            // Every question strip on the page is gathered, whichever key it sits on.
            if (key is KeyContent.Focus { Part: FocusPart.QuestionText text }) strips.Add(text.Strip);
        }
        var question = s.PendingQuestion;
        if (question != null && strips.Count > 0)
        {
            var defaults = new Dictionary<string, object?>
            {
                ["kind"] = "question",
                // fresh against the plan's own snapshot, and an answer this pad can still send: an enabled option
                ["answerable"] = question.Answerable && question.IsFresh(now) && buttons.Any(QuestionCommand),
                ["requestedAtMs"] = Num(Ms(question.RequestedAt)),
                ["expiresAtMs"] = Num(Ms(question.RequestedAt.AddSeconds(question.MaxAgeSeconds))),
                ["questionCount"] = Num(question.Questions.Count),
            };
            // All real strips must share one prompt set. Multi-question Option Navigator deliberately presents
            // a single strip: the face answers only the shown index, and forwards that index rather than every
            // prompt's blank option-1 default.
            var single = strips.FirstOrDefault(st => !st.SingleTile);
            // Any strip that is not a single tile fixes one index. Its text and header must equal
            // that question's prompt exactly, or the whole request is withheld.
            if (single != null)
            {
                // The bounds check covers a strip index that points past the current question
                // list, such as index 3 against two questions.
                var spec = question.Questions.Count > single.Index ? question.Questions[single.Index] : null;
                if (spec == null || spec.Text != single.Text || spec.Header != single.Header) return null;
                defaults["questionIndex"] = Num(single.Index);
                defaults["multiSelect"] = spec.MultiSelect;
            }
            else if (question.Questions.Select((q, i) => (q, i))
                .Any(x => !strips.Any(st => st.Header == "Question " + (x.i + 1) && st.Text == (x.q.Header.Length == 0 ? x.q.Text : x.q.Header))))
            {
                return null;
            }
            if (question.RequestID != null) defaults["id"] = question.RequestID;
            // The request's own value decides when it has one. Otherwise the field is written only
            // if the session carries a value, and that value is what gets written.
            if (question.ShortenedBySource ?? s.RequestShortenedBySource.HasValue)
                defaults["shortenedBySource"] = question.ShortenedBySource ?? s.RequestShortenedBySource;
            return defaults;
        }
        var approval = s.PendingApproval;
        // An approval is projected only when the page shows no question strips, so a question
        // layout never surfaces an approval head.
        if (approval != null && strips.Count == 0)
        {
            var defaults = new Dictionary<string, object?>
            {
                ["id"] = approval.RequestID, ["kind"] = "approval",
                ["answerable"] = approval.IsFresh(now) && buttons.Any(ApprovalCommand),
                ["requestedAtMs"] = Num(Ms(approval.RequestedAt)),
                ["expiresAtMs"] = Num(Ms(approval.RequestedAt.AddSeconds(approval.MaxAgeSeconds))),
            };
            // The transport's truth stands in where this request names none (Receipts)
            if (approval.ShortenedBySource ?? s.RequestShortenedBySource.HasValue)
                defaults["shortenedBySource"] = approval.ShortenedBySource ?? s.RequestShortenedBySource;
            if (approval.Command is { } cmd) defaults["command"] = cmd;
            if (approval.Reason is { } why) defaults["reason"] = why;
            if (approval.Cwd is { } where) defaults["cwdDisplay"] = where;
            return defaults;
        }
        // A waiting session whose current request cannot be presented faithfully offers no answers rather than a
        // stale or incomplete surface.
        if (s.Activity.IsWaiting())
        {
            var unresolved = new Dictionary<string, object?>
                { ["kind"] = s.Activity == SessionActivity.WaitingQuestion ? "question" : "approval", ["answerable"] = false };
            if (s.RequestShortenedBySource is { } svt) unresolved["shortenedBySource"] = svt;
            return unresolved;
        }
        return null;
    }

    /// <summary>
    /// Lower ranks sort first: 0 for waiting or failed, 1 for ordinary activity, 2 for queued.
    /// </summary>
    internal static int Rank(SessionActivity activity) =>
        activity.IsWaiting() || activity == SessionActivity.Error ? 0 :
        activity == SessionActivity.Empty ? 2 : 1;

    /// <summary>
    /// A button counts only when role is "option" and enabled is the boxed bool true. A missing key
    /// or any other value does not qualify.
    /// </summary>
    internal static bool QuestionCommand(Dictionary<string, object?> b) =>
        b.TryGetValue("role", out var role) && (string?)role == "option"
        && b.TryGetValue("enabled", out var en) && en is true;

    internal static bool ApprovalCommand(Dictionary<string, object?> b) =>
        b.TryGetValue("role", out var role) && (string?)role is "allow" or "deny"
        && b.TryGetValue("enabled", out var en) && en is true;

    /// <summary>render.js PadState.trimHistory: drops the oldest transcript entries, keeping at least one, until the
    /// serialized model fits its budget</summary>
    public static void TrimHistory(Dictionary<string, object?> model)
    {
        // Models without a focus or with an empty transcript are left untouched.
        if (model.GetValueOrDefault("focus") is not Dictionary<string, object?> focus) return;
        if (focus.GetValueOrDefault("transcript") is not List<object?> lines || lines.Count == 0) return;
        // The frozen artwork DTO's complete projection must stay below its inner stream's 256 KiB envelope.
        while (lines.Count > 1 && Json(model).Length > 256 * 1024 - 4096) lines.RemoveAt(0);
        focus["transcript"] = lines;
    }

    static string Json(object? value) => JsonSerializer.Serialize(value);

    #region pages

    /// <summary>The Pager Bar plan as artwork input, in the state payload's own named pager vocabulary
    /// (src/pad-state.js and Rust's strict PagerBarDto::from_value consume these exact keys)</summary>
    public static Dictionary<string, object?> Pager(PagerBarModel model)
    {
        var pages = new List<object?>(model.Pages.Count);
        foreach (var page in model.Pages)
        {
            var cells = new List<object?>(8);
            // Each page always yields exactly eight cells. Missing cells become null and cells
            // past the eighth are ignored.
            for (int i = 0; i < 8; i++)
            {
                var cell = i < page.Cells.Length ? page.Cells[i] : null;
                cells.Add(cell == null ? null : new Dictionary<string, object?> { ["agent"] = cell.Value.Agent.RawValue, ["status"] = E1Adapter.Raw(cell.Value.Activity) });
            }
            pages.Add(cells);
        }
        return new() { ["current"] = Num(model.Current), ["interactive"] = model.MapInteractive, ["showsPrevious"] = model.ShowsPrevious, ["showsNext"] = model.ShowsNext, ["pages"] = pages };
    }
    #endregion

    /// <summary>render.js PadState.project: project one plan into the artwork model, the per-key hold roles, and the
    /// QAT3V bank name. hold names a held pad key and its start time; brightness/textHidden/keyGlyphs are display
    /// preferences; providerAppIcons and icons select the provider app icons carried in the theme (over-bound ones are
    /// held back); keypadTheme is the user-chosen caps style, carried into the theme record; pager, or one made from
    /// sessions, adds the pager bar; map is the grid's stored token, forwarded unchanged</summary>
    public static PadStateOutput Project(PadPlan plan,
        IReadOnlyDictionary<string, AdapterPaletteSpec>? specs,
        double brightness, bool textHidden, bool keyGlyphs, DateTimeOffset now, HubSummary? hub, FocusTranscripts.Log? log,
        (int Key, DateTimeOffset Date)? hold, string? map, StatusWording wording = StatusWording.Phone,
        bool providerAppIcons = true, IReadOnlyDictionary<string, byte[]>? icons = null,
        KeypadTheme keypadTheme = default,
        IReadOnlyDictionary<AgentKind, KeypadTheme>? agentKeypadThemes = null,
        IReadOnlyList<SessionSnapshot>? sessions = null,
        PagerBarModel? pager = null)
    {
        var keys = new List<Dictionary<string, object?>>();
        var sessionsOut = new Dictionary<string, object?>();
        var hold9 = new string?[9];
        Dictionary<string, object?>? hubOut = null, focusOut = null;
        Dictionary<string, object?>? summaryOut = null;
        var adapters = new HashSet<string>();
        var padFocus = PadFocusFactory.Of(plan);
        // Only the first nine layout keys are projected, one per hold slot.
        foreach (var (i, c) in plan.Layout.Keys.Take(9).Select((c, i) => (i, c)))
        {
            switch (c)
            {
                case KeyContent.Empty:
                    keys.Add(new() { ["kind"] = "empty" });
                    // Empty keys offer a tile hold only on pages without a focus.
                    if (padFocus == null) hold9[i] = "tile";
                    break;
                case KeyContent.Session ks:
                    keys.Add(new() { ["kind"] = "session", ["uid"] = ks.Snapshot.Uid });
                    sessionsOut[ks.Snapshot.Uid] = Session(ks.Snapshot, now, wording);
                    adapters.Add(ks.Snapshot.Agent.RawValue);
                    hold9[i] = "tile";
                    break;
                case KeyContent.Hub kh:
                    keys.Add(new() { ["kind"] = "hub" });
                    hubOut = Hub(kh.Summary, now);
                    foreach (var agent in kh.Summary.PageAgents) adapters.Add(agent.RawValue);
                    if (kh.Summary.LeadAgent is { } leadAgent) adapters.Add(leadAgent.RawValue);
                    // A topic-grouped home names the hand itself ("Topic Hub") rather than the aggregate's own noun
                    hold9[i] = plan.Topics == null ? "hub" : "topicHub";
                    break;
                // These guarded Focus cases must stay above the general Focus case, or helper
                // tiles and the summary would fall into it. They match only in the helpers mode
                // when no focus exists.
                case KeyContent.Focus { Part: FocusPart.Subagent helper } kf when padFocus == null && plan.Layout.Mode is PadMode.Subagents:
                    var child = helper.Snapshot;
                    var childOut = Session(PadLayoutPlanner.HelperSnapshot(child, kf.Snapshot) with
                    {
                        Model = null, Host = "local",
                    }, now, wording);
                    // uid and seed are set from the child itself, so the helper tile keeps its own
                    // identity and art seed apart from its parent.
                    childOut["uid"] = child.Uid;
                    childOut["seed"] = Num(Seed(child.Uid));
                    // Preserve the generic tile document consumers already read, but do not look like a nested hub.
                    childOut["subagents"] = Num(0L); childOut["host"] = null; childOut["model"] = null;
                    childOut["isSubagent"] = true; childOut["parentUid"] = kf.Snapshot.Uid; childOut["agentType"] = child.AgentType;
                    keys.Add(new() { ["kind"] = "subagent", ["uid"] = child.Uid });
                    sessionsOut[child.Uid] = childOut;
                    adapters.Add(kf.Snapshot.Agent.RawValue);
                    hold9[i] = "tile";
                    break;
                case KeyContent.Focus { Part: FocusPart.SubagentsSummaryTile tile } kf when padFocus == null && plan.Layout.Mode is PadMode.Subagents:
                    var all = kf.Snapshot;
                    var summary = tile.Summary;
                    // Profiles come only from helpers among the first eight keys, the same keys
                    // the summary hub aggregates.
                    var profiles = plan.Layout.Keys.Take(8).OfType<KeyContent.Focus>()
                        .Select(k => k.Part).OfType<FocusPart.Subagent>()
                        .Select(part => PadLayoutPlanner.HelperSnapshot(part.Snapshot, all)).ToList();
                    // The built hub's title, state, paging, lines and exit label are overwritten
                    // next with the parent's and the summary's values.
                    hubOut = Hub(new HubSummary(profiles, summary.Page, "HID") { Page = summary.Page, PageCount = summary.PageCount, LeadAgent = all.Agent }, now);
                    hubOut["title"] = all.Title;
                    hubOut["state"] = E1Adapter.StateWord(all.Activity, wording); hubOut["status"] = E1Adapter.Raw(all.Activity);
                    hubOut["page"] = Num(summary.Page); hubOut["pageCount"] = Num(summary.PageCount); hubOut["pageLabel"] = summary.PageText ?? "";
                    hubOut["lines"] = new List<object?> { summary.CountText };
                    hubOut["exitLine"] = "Back";
                    summaryOut = new()
                    {
                        ["parentUid"] = all.Uid, ["title"] = all.Title,
                        ["agent"] = all.Agent.RawValue, ["shown"] = Num(summary.Shown), ["total"] = Num(summary.Total),
                        ["page"] = Num(summary.Page), ["pageCount"] = Num(summary.PageCount),
                        ["countText"] = summary.CountText, ["pageText"] = summary.PageText,
                    };
                    keys.Add(new() { ["kind"] = "subagentsSummary" });
                    adapters.Add(all.Agent.RawValue); hold9[i] = "hub";
                    break;
                case KeyContent.Focus kf:
                    keys.Add(new() { ["kind"] = "focus" });
                    adapters.Add(kf.Snapshot.Agent.RawValue);
                    break;
                case KeyContent.Topic topic:
                    keys.Add(new() { ["kind"] = "topic", ["topicID"] = topic.Key.Topic.Definition.Id, ["accessibility"] = topic.Key.Accessibility });
                    hold9[i] = "topic"; break;
                case KeyContent.NoticeKey noticeKey:
                    keys.Add(new() { ["kind"] = "notice", ["notice"] = new Dictionary<string, object?> { ["title"] = noticeKey.Notice.Title, ["detail"] = noticeKey.Notice.Detail, ["tone"] = NoticeToneName(noticeKey.Notice.Tone) } });
                    hold9[i] = "notice"; break;
                default:
                    keys.Add(new() { ["kind"] = "image" });
                    break;
            }
        }
        // Content exists only when the plan derives a focus. Otherwise every grid hold role
        // assigned above stands.
        var content = padFocus != null ? FocusContent.Of(plan, padFocus, now, log, hub, wording) : null;
        if (content != null)
        {
            // A focus replaces all nine roles. Keys 4 and 5 are always the header and text, and
            // the button roles below then override their own keys.
            for (int k = 0; k < 9; k++) hold9[k] = "placeholder";
            hold9[4] = "focusHeader";
            hold9[5] = "focusText";
            // PadController's actionable players, for the mirror below
            var playerButtons = new List<object?>();
            foreach (var button in padFocus!.Buttons)
            {
                switch (button.Role)
                {
                    // Roles not listed keep the placeholder, or the header or text role on keys 4
                    // and 5.
                    case PadFocusRole.Allow or PadFocusRole.Deny: hold9[button.Key] = "approval"; break;
                    case PadFocusRole.Option or PadFocusRole.Send: hold9[button.Key] = "question"; break;
                    case PadFocusRole.Exit: hold9[button.Key] = "exit"; break;
                }
                // A button without a face of its own still carries the role's default face
                var face = content.Faces.GetValueOrDefault(button.Key) ?? new FocusContent.Face(button.Role);
                Dictionary<string, object?> row = new()
                {
                    ["key"] = Num(button.Key), ["role"] = PadFocusRoles.RawName(button.Role),
                    ["touch"] = PadFocusTouches.RawName(button.Touch), ["number"] = Num(face.Number), ["label"] = face.Label,
                    ["detail"] = face.Detail, ["picked"] = face.Picked, ["enabled"] = face.Enabled,
                    ["tone"] = face.Tone, ["dimmed"] = face.Dimmed, ["chosen"] = face.Chosen,
                };
                playerButtons.Add(row);
            }
            // The focus header; chat reads an explicit presence signal, not an empty-array sentinel (Views.swift)
            var session = content.Session;
            var header = Session(session, now, wording);
            // The chrome's own swap lines (Receipts), carried verbatim, in their documented order
            header["lines"] = content.Header.Lines.ToList();
            // The focus counts as chat only with no heading and neither a pending approval nor a
            // pending question.
            var chat = content.Heading.Length == 0 && session.PendingApproval == null && session.PendingQuestion == null;
            var tx = content.Transcript.Select((line, index) =>
            {
                var record = new Dictionary<string, object?> { ["markdown"] = line.Text, ["dim"] = line.Dim };
                // Transcript lines pair with log entries by position. Lines past the log's end
                // carry only markdown and dim.
                if (log != null && index < log.Entries.Count)
                {
                    var entry = log.Entries[index];
                    record["truncatedStart"] = entry.TruncatedStart;
                    record["id"] = entry.Id;
                    record["kind"] = entry.Tool ? "tool" : "assistant";
                    if (entry.At is { } date) record["atMs"] = Num(Ms(date));
                }
                return (object?)record;
            }).ToList();
            var focusOut0 = new Dictionary<string, object?>
            {
                ["uid"] = session.Uid, ["header"] = header,
                ["exit"] = hub != null ? Hub(hub, now) : Hub(new HubSummary(Array.Empty<SessionSnapshot>(), plan.Page, "HID"), now),
                ["heading"] = content.Heading,
                ["body"] = content.Body,
                ["chat"] = chat, ["transcript"] = tx, ["buttons"] = playerButtons,
                ["context"] = Context(session), ["children"] = Children(session),
                // The exact task-child count; the bounded `children` array omits the rest.
                ["childrenTotal"] = Num(session.Subagents.Count), ["childrenTruncated"] = session.Subagents.Count > 12,
            };
            // The request rides along only when it resolves against the session this payload carries
            if (Request(session, plan, playerButtons.Cast<Dictionary<string, object?>>().ToList(), now) is { } defaults)
            {
                // With a live request, title and prompt come from the focus content. Otherwise
                // only the session's request text, when non-empty, becomes the prompt.
                if (session.PendingApproval != null || session.PendingQuestion != null)
                {
                    defaults["title"] = content.Heading; defaults["prompt"] = content.Body;
                }
                else if (!string.IsNullOrEmpty(session.RequestText))
                {
                    defaults["prompt"] = session.RequestText;
                }
                // Without a shown strip index, the prompt is every question's text
                if (session.PendingQuestion is { } q && !defaults.ContainsKey("questionIndex"))
                    defaults["prompt"] = string.Join("\n\n", q.Questions.Select(qq => qq.Text));
                focusOut0["request"] = defaults;
            }
            // A failed run names its error for the device status line — only when there is text
            if (session.Activity == SessionActivity.Error && !string.IsNullOrEmpty(session.StatusDetail))
                focusOut0["error"] = new Dictionary<string, object?> { ["message"] = session.StatusDetail };
            focusOut = focusOut0;
            // The header replaces any entry already projected under the same uid, so the focused
            // session has a single document.
            sessionsOut[session.Uid] = header;
            adapters.Add(session.Agent.RawValue);
            if (hub?.LeadAgent is { } focusLeadAgent) adapters.Add(focusLeadAgent.RawValue);
        }
        else if (padFocus != null || plan.Layout.Mode is not (PadMode.Grid or PadMode.Subagents))
        {
            hold9 = new string?[9];
        }
        // An explicit pager wins over one built from sessions. With neither, the model has no
        // pager key.
        var wantedPager = pager ?? (sessions is not null ? PagerBarModel.Make(plan, sessions) : null);
        if (wantedPager is not null)
        {
            foreach (var pageViewValue in wantedPager.Pages)
            {
                foreach (var cell in pageViewValue.Cells)
                    if (cell is { } shown) adapters.Add(shown.Agent.RawValue);
            }
        }
        // A hold always reports a fixed 600 ms duration, counted from its start time.
        var holdOut = hold is { } held
            ? new Dictionary<string, object?> { ["key"] = Num(held.Key), ["startMs"] = Num(Ms(held.Date)), ["durationMs"] = Num(600L) }
            : null;
        // The display choices ride in the model too, so a reader of the frozen model alone reproduces them
        var model = new Dictionary<string, object?>
        {
            ["theme"] = Theme(specs, brightness, textHidden, keyGlyphs, adapters, providerAppIcons, icons,
                KeyStyleTheme(keypadTheme), agentKeypadThemes),
            ["grid"] = new Dictionary<string, object?>
                { ["mode"] = ModeName(plan.Layout.Mode), ["page"] = Num(plan.Page), ["pageCount"] = Num(plan.PageCount), ["keys"] = keys.Cast<object?>().ToList() },
            ["sessions"] = sessionsOut, ["hub"] = hubOut, ["focus"] = focusOut,
            ["hold"] = holdOut,
            ["navigation"] = PadStateProjection.Navigation(plan, hub),
        };
        if (plan.Topics is { } topics)
            model["topics"] = PadStateProjection.Topics(topics);
        if (summaryOut != null) model["subagentsSummary"] = summaryOut;
        if (wantedPager is not null) model["pager"] = Pager(wantedPager);
        // The transcript is trimmed before the icon check. Icons are then dropped only if the
        // trimmed model still exceeds the smaller icon budget.
        TrimHistory(model);
        // Past the byte budget, the provider app icons are dropped from the theme.
        OmitIconsForHeadroom(model);
        // The keys are the nine hold roles, null where a slot has none. The bank is always
        // "frosted".
        return new PadStateOutput(model, hold9!, "frosted", plan.Page, plan.PageCount, map, padFocus);
    }

    public static void OmitIconsForHeadroom(Dictionary<string, object?> model)
    {
        if (model.GetValueOrDefault("theme") is not Dictionary<string, object?> theme) return;
        if (theme.GetValueOrDefault("icons") is not Dictionary<string, object?> apps || apps.Count == 0) return;
        // This budget is 248 KiB, 253952 UTF-8 bytes, which is below the transcript budget. Icons
        // are dropped all together, never one at a time.
        if (Encoding.UTF8.GetByteCount(Json(model)) <= 248 * 1024) return;
        // An empty record makes the artwork fall back to its plain labels
        theme["icons"] = new Dictionary<string, object?>();
    }
}
