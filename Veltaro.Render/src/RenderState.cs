/*
 * Immutable snapshot of one render: host time, theme, grid, sessions by key and hub.
 */
using System.Collections.Generic;
using System.Text.Json;
using Veltaro.Sessions;

namespace Veltaro.Render;
public sealed record RenderState(
    long HostNowMs,
    RenderTheme Theme,
    GridState Grid,
    IReadOnlyDictionary<string, SessionTile> Sessions,
    HubState Hub)
{
    /// <summary>
    /// Copies the sessions map and sets the tile under its Uid, leaving the original map untouched.
    /// </summary>
    public RenderState WithSession(SessionTile tile) => this with
    {
        Sessions = new Dictionary<string, SessionTile>(Sessions) { [tile.Uid] = tile }
    };
}
