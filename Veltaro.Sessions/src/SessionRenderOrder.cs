/*
 * Gives each session a grid slot through one GridSessionOrder kept across calls. Sessions are
 * matched by host, identity ID or else ID, and agent; a session with no returned slot keeps its
 * current Slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace Veltaro.Sessions;

public sealed class SessionRenderOrder
{
    private readonly GridSessionOrder order = new();

    public List<SessionSnapshot> Place(IReadOnlyList<SessionSnapshot> sessions, DateTimeOffset now)
    {
        var slots = order.Place(sessions, now, Dates.DistantPast, ReorderOn.Turns, null, null, null, null);
        return sessions.Select(session =>
        {
            var key = new SessionKey(session.Host, session.IdentityID ?? session.Id, session.Agent);
            return session with { Slot = slots.GetValueOrDefault(key, session.Slot) };
        }).ToList();
    }
}
