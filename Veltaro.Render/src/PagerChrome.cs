using System;
using System.Collections.Generic;
using System.Linq;
using Veltaro.Sessions;

namespace Veltaro.Render;

/// <summary>The bottom bar's whole content: a row per page pip. Pip N stands for
/// page N, the same index the pad's pages use, and shows which sessions that page
/// holds, by their orbs. Grid pages show the pad's own cells; the helper pages show
/// a parent's helpers at their slots.</summary>
public sealed class PagerBarModel : IEquatable<PagerBarModel>
{
    /// <summary>Each pip's page: the bar's pips exist exactly where Up/Down can go,
    /// one to one, so no number and no width needs drawing or fitting.</summary>
    public IReadOnlyList<Page> Pages { get; }

    /// <summary>The page currently shown — the pip the eyes are drawn to.</summary>
    public int Current { get; }

    /// <summary>Whether there is a page before the current one — what the left
    /// edge of the bar says (published <c>PageScrollIndicatorModel.showsPreviousPage</c>).</summary>
    public bool ShowsPrevious { get; }

    /// <summary>Whether there is a page after the current one (published
    /// <c>showsNextPage</c>).</summary>
    public bool ShowsNext { get; }

    /// <summary>Whether tapping a pip goes somewhere. When it is off the bar is a
    /// display and nothing on it says otherwise.</summary>
    public bool MapInteractive { get; }

    /// <summary>Whether the pages are those of an open topic picker rather than the
    /// pad's own grid pages.</summary>
    public bool TopicPicker { get; }

    public PagerBarModel(
        IReadOnlyList<Page> pages,
        int current,
        bool showsPrevious,
        bool showsNext,
        bool mapInteractive,
        bool topicPicker = false)
    {
        Pages = pages;
        Current = current;
        ShowsPrevious = showsPrevious;
        ShowsNext = showsNext;
        MapInteractive = mapInteractive;
        TopicPicker = topicPicker;
    }

    /// <summary>The bar for the plan the reducer built from this snapshot. While
    /// focused the bar shows the grid pages at the plan's page with both edges lit
    /// and taps off; at a parent that has helpers it shows the helper pages; with
    /// the topic picker open it shows the picker's pages; otherwise the grid pages.</summary>
    public static PagerBarModel Make(
        PadPlan plan,
        IReadOnlyList<SessionSnapshot> sessions)
    {
        switch (plan.Mode)
        {
            // Focus always lights both edges and turns taps off, whatever page the plan is on, and
            // skips clamping.
            case PadMode.FocusMode or PadMode.SubagentFocus:
            return new PagerBarModel(GridPages(plan, sessions), plan.Page, true, true, false);
            // Falls through to the later branches when the parent is gone from the snapshot or has
            // no helpers.
            case PadMode.Subagents(var parent, var helperPage)
            when sessions.FirstOrDefault(s => s.Uid == parent) is { } root
            && root.Subagents.Count > 0:
            return Clamped(HelperPages(root), helperPage);
        }
        // An open topic picker owns the bar: its pages are the picker's pages, and
        // the current one comes from the picker rather than the pad's page.
        if (plan.Topics is { PickerOpen: true } topics)
        {
            // The picker always shows at least one pip, even with a page count of zero.
            return Clamped(
                Enumerable.Range(0, Math.Max(1, topics.PickerPageCount))
                    .Select(_ => new Page()).ToList(),
                topics.PickerPage,
                topicPicker: true);
        }
        return Clamped(GridPages(plan, sessions), plan.Page);
    }

    /// <summary>The shared tail of <see cref="Make"/>: clamp the current page into
    /// range and name the edges, which is all either page list needs done to it.</summary>
    static PagerBarModel Clamped(
        IReadOnlyList<Page> pages,
        int current,
        bool topicPicker = false)
    {
        // An empty page list gives -1 here; every list built in this file starts from at least one
        // page, except HelperPages, whose count comes from SubagentPageCount.
        var shown = Math.Min(Math.Max(0, current), pages.Count - 1);
        return new PagerBarModel(
            pages, shown, shown > 0, shown < pages.Count - 1, true, topicPicker);
    }

    /// <summary>Every pip's page: the pad's pages the reducer planned, eight cells
    /// each, every cell the session whose orb the square holds. With topics the
    /// cells sit at each session's placement in the active topic; a session with no
    /// placement shows no orb.</summary>
    public static IReadOnlyList<Page> GridPages(
        PadPlan plan, IReadOnlyList<SessionSnapshot> sessions)
    {
        var capacity = 8;
        // At least one page exists even when the plan counts none, which keeps Clamped's index at
        // zero or above.
        var pages = Enumerable.Range(0, Math.Max(1, plan.PageCount)).Select(_ => new Page()).ToList();
        var topics = plan.Topics;
        // Slot, then host and id, ordinal, so tied sessions land the same way every time.
        foreach (var session in sessions.ToList().Order(Comparer<SessionSnapshot>.Create(
            (a, b) =>
            {
                if (a.Slot != b.Slot) return a.Slot.CompareTo(b.Slot);
                var byHost = string.CompareOrdinal(a.Host, b.Host);
                return byHost != 0 ? byHost : string.CompareOrdinal(a.Id, b.Id);
            })))
        {
            // With topics, a session missing from the active placement maps to -1 and is skipped,
            // so it shows no orb even though it has a Slot of its own.
            var index = topics is null
                ? session.Slot
                : topics.Active.Placement.Slots.TryGetValue(session.Uid, out var seed) ? seed : -1;
            // A slot past the last planned page, or a cell already taken by an earlier session in
            // the sort, is dropped rather than spilling onto a new page; the first claimant keeps
            // the cell.
            if (index < 0 || index / capacity >= pages.Count || pages[index / capacity].Cells[index % capacity] is not null)
                continue;
            pages[index / capacity].Cells[index % capacity] = new Cell(session.Activity, session.Agent);
        }
        return pages;
    }

    /// <summary>The helper pages when the fan opens at a parent: each helper at its
    /// own slot, eight to a page, the first to claim a slot keeping it.</summary>
    public static IReadOnlyList<Page> HelperPages(SessionSnapshot parent)
    {
        var capacity = 8;
        var pages = Enumerable.Range(0, PadLayoutPlanner.SubagentPageCount(parent))
            .Select(_ => new Page()).ToList();
        foreach (var helper in parent.Subagents.ToList().Order(Comparer<SubagentSnapshot>.Create(
            (a, b) => a.Slot == b.Slot ? string.CompareOrdinal(a.Id, b.Id) : a.Slot.CompareTo(b.Slot))))
        {
            if (helper.Slot < 0
                || helper.Slot / capacity >= pages.Count
                || pages[helper.Slot / capacity].Cells[helper.Slot % capacity] is not null)
                continue;
            // Its own activity, and the head's agent — which is the palette a helper
            // already draws with, so a foreign helper does not change the host's bar.
            pages[helper.Slot / capacity].Cells[helper.Slot % capacity] =
                new Cell(helper.Activity, parent.Agent);
        }
        return pages;
    }

    /// <summary>The indices of the pips the bar draws, showing at most
    /// <paramref name="capacity"/> at a time (never fewer than one) and following
    /// the current page; a window that already covers every page draws them all.</summary>
    public (int Start, int End) Window(int capacity)
    {
        // A zero or negative capacity still draws one pip, so the window is never empty while
        // pages exist.
        var width = Math.Max(1, capacity);
        if (Pages.Count <= width) return (0, Pages.Count);
        // Centres the window on the current page, then pins it to either end. With 10 pages, width
        // 5 and current 8: 8 - 2 = 6, capped at 10 - 5 = 5, giving pips 5 to 9.
        var start = Math.Min(Math.Max(0, Current - (width - 1) / 2), Pages.Count - width);
        return (start, start + width);
    }

    public readonly record struct Cell(SessionActivity Activity, AgentKind Agent);

    /// <summary>Column-major sessions: page N holds slots [N*8, (N+1)*8), a square
    /// where the pad has a cell, the cell's session's glass where an orb sits.</summary>
    public sealed class Page : IEquatable<Page>
    {
        public Cell?[] Cells { get; } = new Cell?[8];
        public int SessionCount => Cells.Count(c => c is not null);
        /// <summary>
        /// Counts only filled cells whose activity reports waiting.
        /// </summary>
        public int WaitingCount => Cells.Count(c => c is { Activity: var a } && a.IsWaiting());

        public bool Equals(Page? other)
        {
            return other is not null && Cells.SequenceEqual(other.Cells);
        }
        public override bool Equals(object? obj) { return Equals(obj as Page); }
        /// <summary>
        /// Cells are hashed in order so two pages holding the same sessions in different squares
        /// usually differ in hash, matching the order-sensitive SequenceEqual above.
        /// </summary>
        public override int GetHashCode() { return Cells.Aggregate(17, (h, c) => h * 31 + c.GetHashCode()); }
    }

    public bool Equals(PagerBarModel? other)
    {
        return other is not null
          && Current == other.Current
          && ShowsPrevious == other.ShowsPrevious
          && ShowsNext == other.ShowsNext
          && MapInteractive == other.MapInteractive
          && TopicPicker == other.TopicPicker
          && Pages.SequenceEqual(other.Pages);
    }
    public override bool Equals(object? obj) { return Equals(obj as PagerBarModel); }
    /// <summary>
    /// Hashes only a summary of the fields; equal models still hash equal because everything
    /// combined here is also compared in Equals.
    /// </summary>
    public override int GetHashCode()
    { return HashCode.Combine(
    Pages.Count,
    Current,
    ShowsPrevious,
    ShowsNext,
    MapInteractive); }
}

/// <summary>The bar's pips in the time of day's palette (the palette enters as a
/// parameter and owns no device clock).</summary>
public sealed record PagerBarFrame(
  PagerBarModel Model,
  IReadOnlyDictionary<AgentKind, OrbPalette> Palettes)
{
    /// <summary>The palette a pip paints with, falling back to the reference palette
    /// for an agent the day's colours have not named.</summary>
    public OrbPalette Palette(AgentKind agent)
    {
        // An agent the palette map does not name falls back to the reference palette rather than
        // failing.
        return Palettes.TryGetValue(agent, out var palette) ? palette : OrbPalette.Reference;
    }
}

/// <summary>How one pip's star draws (the web's <c>pagerOrbLook</c>): working reads in
/// the ramp's three brightest stops; a resting ball in the ramp's two brightest,
/// steady, with no breath (<c>createPagerOrbEffect</c>).</summary>
public sealed record PagerOrbLook(
  PagerOrbLook.Kinds Kind,
  uint Core,
  uint Mid,
  uint Glow,
  bool Breathes)
{
    public enum Kinds { Working, Resting }

    public static PagerOrbLook? Make(PagerBarModel.Cell cell, OrbPalette palette)
    {
        // A ramp needs at least three stops because a working orb reads ramp[last - 2]; a shorter
        // ramp, or a missing session, draws no orb at all.
        if (cell.Activity == SessionActivity.Empty
          || !palette.Ramps.TryGetValue(cell.Activity, out var ramp) || ramp.Length < 3) return null;
        var last = ramp.Length - 1;
        return cell.Activity
        is SessionActivity.Done
        or SessionActivity.Idle or SessionActivity.Offline
      ? new PagerOrbLook(Kinds.Resting, ramp[last], ramp[last - 1], ramp[last - 1], false)
      : new PagerOrbLook(
        Kinds.Working, ramp[last], ramp[last - 1], ramp[last - 2],
        cell.Activity == SessionActivity.Starting || cell.Activity.IsBusy());
    }

    /// <summary>The star's stops: working fades from the core through two mixed
    /// stops and the glow to transparency; resting fades from the core through the
    /// mid and the glow to transparency.</summary>
    public IReadOnlyList<(uint Color, double Offset, double Opacity)> Stops =>
        Kind switch
        {
            Kinds.Working =>
          [
                (Core, 0.0, 1.0),
        (Mix(Mid, Core), 0.16, 1.0),
        (Mix(Glow, Mid), 0.30, 0.75),
        (Glow, 0.55, 0.28),
        (Glow, 1.0, 0.0),               // decayed to transparency
            ],
            _ =>
          [
                (Core, 0.0, 1.0),
        (Mid, 0.28, 0.70),
        (Glow, 0.58, 0.22),
        (Glow, 1.0, 0.0),
            ],
        };

    public static uint Mix(uint a, uint b)
    {
        // Averages each of the red, green and blue bytes with rounding up: channels 0x10 and 0x11
        // give (16 + 17 + 1) / 2 = 17. The top byte is never set, so the result has zero alpha
        // bits.
        return new[] { 16, 8, 0 }.Aggregate(0u,
      (acc, s) => acc | ((Channel(a, s) + Channel(b, s) + 1u) / 2u << s));
    }

    /// <summary>The star's opacity: a working star that breathes takes the breath,
    /// one that does not stays full; resting holds at .8.</summary>
    public double Opacity(double breath)
    {
        // Resting ignores the breath value entirely.
        return Kind == Kinds.Resting ? 0.8
      : Breathes ? breath
      : 1.0;
    }

    internal static uint Channel(uint v, int shift) { return (v >> shift) & 0xFFu; }
}
