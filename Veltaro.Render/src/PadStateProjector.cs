using System.Text;
using Veltaro.PhonePad;
using Veltaro.Render.Keypad;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>Projects pad plans into render state, skipping frames whose signature and hold state are unchanged.</summary>
public sealed class PadStateProjector {
    public int Projections { get; private set; }

    private readonly FocusTranscripts transcripts = new FocusTranscripts();
    private string? lastSignature;
    private double? lastHold;
    private int? lastHoldKey;
    private double lastPublish = double.NegativeInfinity;
    private string iconSignature = "";
    // The icon signature is re-hashed only when the icon map's entries differ from the last snapshot.
    private bool hasIconSnapshot;
    private Dictionary<string, byte[]>? iconSnapshot;
    internal int IconSignatureComputations { get; private set; }

    public PadStateOutput? Update(PadPlan plan, IReadOnlyDictionary<string, AdapterPaletteSpec> specs,
        double brightness, bool textHidden, bool keyGlyphs, double clock,
        HubSummary? hub, double? allowHoldStart, double? sendHoldStart, string map,
        StatusWording wording = StatusWording.Phone,
        bool providerAppIcons = true,
        IReadOnlyDictionary<string, byte[]>? icons = null,
        KeypadTheme keypadTheme = KeypadTheme.Frosted,
        IReadOnlyDictionary<AgentKind, KeypadTheme>? agentKeypadThemes = null,
        IReadOnlyList<SessionSnapshot>? sessions = null) {

        var focus = PadFocusFactory.Of(plan);
        var session = PadFocusFactory.SessionOf(plan);
        transcripts.Note(plan);

        int? holdingKey = null;
        double? holdStart = null;
        if (focus is not null) {
            // Only the first nine keys are searched, and the first qualifying key wins. An allow
            // key holds only while it shows no feedback, and a send key only in Send mode.
            foreach (var (content, index) in plan.Layout.Keys.Take(9).Select((c, i) => (c, i))) {
                if (content is KeyContent.Focus f) {
                    if (f.Part is FocusPart.ApproveAllow { State.Feedback: null } && allowHoldStart is { } start) {
                        holdingKey = index;
                        holdStart = start;
                        break;
                    }
                    if (f.Part is FocusPart.QuestionSend { State.Mode: QuestionSendMode.Send } && sendHoldStart is { } paused) {
                        holdingKey = index;
                        holdStart = paused;
                        break;
                    }
                }
            }
        }
        var pager = sessions == null ? null : PagerBarModel.Make(plan, sessions);
        var icon = IconSignature(icons);
        var signature = string.Join("\u0001", [
            PadStateProjection.ModeName(plan.Layout.Mode), plan.Page.ToString(), plan.PageCount.ToString(), map,
            brightness.ToString("R"),
            textHidden ? "t" : "f",
            keyGlyphs ? "t" : "f",
            providerAppIcons ? "t" : "f", icon,
            KeypadThemes.Raw(keypadTheme),
            agentKeypadThemes == null ? "-" : string.Join(",", agentKeypadThemes.OrderBy(kv => kv.Key.RawValue, StringComparer.Ordinal).Select(kv => kv.Key.RawValue + ":" + KeypadThemes.Raw(kv.Value))),
            hub?.WaitingCount.ToString() ?? "-",
            hub?.Page.ToString() ?? "-",
            string.Join("|", plan.Layout.Keys.Select(ContentTag)),
            focus is null || session == null ? "grid" : FocusTag(session, plan),
            PagerTag(pager),
        ]);

        // A frame is skipped only when the visible signature and both hold fields match the last
        // published frame; a hold starting or ending always counts as a change.
        if (signature == lastSignature && holdStart == lastHold && holdingKey == lastHoldKey) {
            return null;
        }
        var holdChanged = holdStart != lastHold || holdingKey != lastHoldKey;
        // Frames that change only content are limited to one every 0.1 clock units, while hold
        // changes bypass the limit. With the last publish at 5.00, a content change at 5.04 is
        // dropped and one at 5.10 is published.
        if (!holdChanged && clock - lastPublish < 0.1) {
            return null;
        }
        // The last-seen state is recorded only when a frame is published, so a throttled change
        // still differs on the next call and is published then.
        lastSignature = signature;
        lastHold = holdStart;
        lastHoldKey = holdingKey;
        lastPublish = clock;
        Projections++;

        // The transcript is looked up by session uid only in focus mode; transcripts.Note has
        // already recorded this plan.
        var transcript = focus is not null && session != null ? transcripts[session.Uid] : null;
        return PadStateProjection.Project(
            WithoutProgress(plan), specs, brightness, textHidden, keyGlyphs, RefTime.Date(clock), hub, transcript,
            holdingKey is { } heldKey && holdStart is { } heldAt ? (heldKey, RefTime.Date(heldAt)) : null, map,
            wording, providerAppIcons, icons, keypadTheme, agentKeypadThemes, sessions, pager);
    }

    private static string PagerTag(PagerBarModel? pager) {
        if (pager == null) return "-";
        var text = new StringBuilder();
        text.Append(pager.Current).Append(':')
            .Append(pager.MapInteractive ? '1' : '0').Append(pager.ShowsPrevious ? '1' : '0').Append(pager.ShowsNext ? '1' : '0');
        foreach (var page in pager.Pages) {
            text.Append('/');
            // Every page always gives exactly eight slots, with "_" for cells that are absent or
            // null, so pages with fewer cells still produce fields at fixed positions.
            for (var index = 0; index < 8; index++) {
                if (index > 0) text.Append(',');
                if (index < page.Cells.Length && page.Cells[index] is { } cell) {
                    text.Append(cell.Agent.RawValue).Append('=').Append(E1Adapter.Raw(cell.Activity));
                } else text.Append('_');
            }
        }
        return text.ToString();
    }

    private string IconSignature(IReadOnlyDictionary<string, byte[]>? icons) {
        // SameIcons compares byte arrays by reference, so a map whose arrays are new instances
        // with the same bytes is re-hashed, and bytes changed in place within the same array are
        // not noticed.
        if (hasIconSnapshot && SameIcons(iconSnapshot, icons)) return iconSignature;
        IconSignatureComputations++;
        // The map is copied so that entries added to or removed from the caller's map later still
        // count as a difference. The byte arrays themselves are shared.
        iconSnapshot = icons == null ? null : new Dictionary<string, byte[]>(icons);
        hasIconSnapshot = true;
        iconSignature = icons == null ? "-" : string.Join("|", icons.OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .Select(pair => pair.Key + ":" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(pair.Value))));
        return iconSignature;
    }

    private static bool SameIcons(Dictionary<string, byte[]>? previous, IReadOnlyDictionary<string, byte[]>? next) {
        // A null map matches only another null map. An empty map is a different state and hashes
        // to the empty string, not "-".
        if (previous == null || next == null) return previous == null && next == null;
        if (previous.Count != next.Count) return false;
        foreach (var pair in previous)
            if (!next.TryGetValue(pair.Key, out var bytes) || pair.Value != bytes) return false;
        return true;
    }

    private static string ContentTag(KeyContent content) => content switch {
        KeyContent.Empty => "empty",
        KeyContent.Session session => "session:" + session.Snapshot.Uid + ":" + E1Adapter.Raw(session.Snapshot.Activity),
        KeyContent.Hub hub => "hub:" + hub.Summary.WaitingCount + ":" + hub.Summary.FirstWaitingName,
        KeyContent.Focus focus => "focus:" + focus.Snapshot.Uid + ":" + Tag(focus.Part),
        KeyContent.Topic => "topic",
        _ => "image",
    };

    private static string Tag(FocusPart part) => part switch {
        FocusPart.QuestionOption option => "option:" + option.Tile.Number + ":" + option.Tile.Label + ":" + option.Tile.Picked + ":" + option.Tile.ReadOnly,
        FocusPart.QuestionText text => "text:" + text.Strip.Index + ":" + text.Strip.Count,
        FocusPart.QuestionSend send => "send:" + send.State.Mode + ":" + send.State.Enabled,
        FocusPart.QuestionOther => "other",
        FocusPart.ApproveAllow allow => "allow:" + allow.State.Feedback,
        FocusPart.ApproveDeny deny => "deny:" + deny.State.Feedback,
        _ => part.GetType().Name,
    };

    private static string FocusTag(SessionSnapshot session, PadPlan plan) => string.Join("\u0001", [
        session.Uid, session.Title, E1Adapter.Raw(session.Activity), session.Model ?? "", session.SubagentCount.ToString(),
        session.PendingApproval?.RequestID ?? "",
        session.PendingApproval?.CommandSummary ?? "",
        session.PendingQuestion?.RequestID ?? "",
        session.MessageText ?? "", session.StatusDetail ?? "",
        string.Join("|", plan.Layout.Keys.Select(ContentTag)),
    ]);

    // Clears hold progress from focus keys, returning the same plan when nothing had progress.
    private static PadPlan WithoutProgress(PadPlan plan) {
        var changed = false;
        var keys = plan.Layout.Keys.ToList();
        for (var key = 0; key < keys.Count; key++) {
            if (keys[key] is not KeyContent.Focus { } focus) continue;
            switch (focus.Part) {
            case FocusPart.ApproveAllow { State.HoldProgress: not 0 } allow:
                keys[key] = new KeyContent.Focus(focus.Snapshot, new FocusPart.ApproveAllow(new ApprovalKeyState(0, allow.State.Feedback)));
                changed = true;
                break;
            case FocusPart.ApproveDeny { State.HoldProgress: not 0 } deny:
                keys[key] = new KeyContent.Focus(focus.Snapshot, new FocusPart.ApproveDeny(new ApprovalKeyState(0, deny.State.Feedback)));
                changed = true;
                break;
            case FocusPart.QuestionSend { State.HoldProgress: not 0 } send:
                keys[key] = new KeyContent.Focus(focus.Snapshot, new FocusPart.QuestionSend(new QuestionSendState(
                    send.State.Mode, 0, send.State.Enabled, send.State.BottomLine)));
                changed = true;
                break;
            }
        }
        // A new PadPlan is built only if some key changed; Layout, Page, PageCount and Topics are
        // carried over.
        return changed ? new PadPlan {
            Layout = new PadLayout(keys, plan.Layout.Mode),
            Page = plan.Page,
            PageCount = plan.PageCount,
            Topics = plan.Topics,
        } : plan;
    }
}
