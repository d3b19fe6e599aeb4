/*
 * Records, for each session ID, which server owners report it and the pending interaction ID each
 * one gives. An owner with no pending interaction is removed, and a session left with no owners is
 * dropped, so no empty entries remain. A session is ambiguous when two or more owners report it,
 * and then no single owner is returned.
 */
namespace Veltaro.Sessions;

public sealed class KimiServerSessionRegistry
{
    /// <summary>
    /// Session ID maps to server owner, which maps to that owner's pending interaction ID; both use
    /// ordinal keys.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, string>> sessions = new(StringComparer.Ordinal);

    public void Update(string serverOwner, string sessionID, string? pendingInteractionID)
    {
        var owners = sessions.GetValueOrDefault(sessionID) ?? new Dictionary<string, string>(StringComparer.Ordinal);
        if (pendingInteractionID is null)
        {
            owners.Remove(serverOwner);
        }
        else
        {
            owners[serverOwner] = pendingInteractionID;
        }

        if (owners.Count == 0)
        {
            sessions.Remove(sessionID);
        }
        else
        {
            sessions[sessionID] = owners;
        }
    }

    /// <summary>
    /// The keys are copied first because Update may remove sessions while the loop runs.
    /// </summary>
    public void RemoveServer(string serverOwner)
    {
        foreach (var sessionID in sessions.Keys.ToArray())
        {
            Update(serverOwner, sessionID, null);
        }
    }

    public bool IsAmbiguous(string sessionID) => (sessions.GetValueOrDefault(sessionID)?.Count ?? 0) > 1;

    /// <summary>
    /// Returns the only owner when exactly one reports the session. Returns null when none does, or
    /// when, for example, servers X and Y both report it.
    /// </summary>
    public string? UnambiguousOwner(string sessionID) =>
        !IsAmbiguous(sessionID) && sessions.GetValueOrDefault(sessionID) is { Count: 1 } owners ? owners.Keys.First() : null;
}
