/*
 * Checks how the planner lays out ten sessions over grid pages that each keep key 8 for the hub.
 * It also checks that a key lookup on a later page finds the right session.
 */
using Veltaro.Sessions;
using Xunit;

namespace Veltaro.Tests.Sessions;

public class PadLayoutPlannerTests
{
    [Fact]
    public void TenSessionsSpanTwoGridPagesWithTheHubOnKeyEight()
    {
        var at = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        var sessions = Enumerable.Range(0, 10).Select(i => new SessionSnapshot
        {
            Id = "s" + i, Title = "Session " + i, Slot = i, Activity = SessionActivity.Thinking,
            ActivitySince = at, LastEventAt = at,
        }).ToList();

        var pages = PadLayoutPlanner.GridPages(sessions, "All");

        // Keys 0 to 7 of the first page take s0 to s7, so the rest go to a second page, and both
        // pages report two as the total.
        Assert.Equal(2, pages.Count);
        Assert.All(pages, p => Assert.Equal(2, p.PageCount));
        Assert.All(pages, p => Assert.IsType<KeyContent.Hub>(p.Layout.Keys[8]));
        Assert.Equal(["s0", "s1", "s2", "s3", "s4", "s5", "s6", "s7"],
            pages[0].Layout.Keys.Take(8).Select(k => Assert.IsType<KeyContent.Session>(k).Snapshot.Id));
        Assert.Equal("s9", Assert.IsType<KeyContent.Session>(pages[1].Layout.Keys[1]).Snapshot.Id);
        // Key 2 on the second page comes after the last session, so it is Empty.
        Assert.IsType<KeyContent.Empty>(pages[1].Layout.Keys[2]);
        Assert.Equal("s9", PadLayoutPlanner.SessionAtKey(1, 1, sessions)!.Id);
    }
}
