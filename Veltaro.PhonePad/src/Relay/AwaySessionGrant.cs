namespace Veltaro.PhonePad.Relay;

/// <summary>
/// One "always allow X" grant the user has earned by tapping that button in the
/// Away-mode prompt. Stored per-session (UID-scoped) so closing a session can forget
/// every grant tied to it.
///
/// Match key: SessionUID + AgentID + ToolName + InputDigest.
///
/// Phone label is captured (sanitized) at grant time so it can be shown alongside
/// auto-allowed requests.
/// </summary>
public sealed class AwaySessionGrant
{
    public Guid Id { get; }
    public string SessionUID { get; }
    public string AgentID { get; }
    public string ToolName { get; }
    public string InputDigest { get; }
    public string PhoneLabel { get; }
    public DateTimeOffset GrantedAt { get; }
    public int UseCount { get; set; }

    public AwaySessionGrant(
        Guid id,
        string sessionUID,
        string agentID,
        string toolName,
        string inputDigest,
        string phoneLabel,
        DateTimeOffset grantedAt,
        int useCount = 0)
    {
        Id = id;
        SessionUID = sessionUID;
        AgentID = agentID;
        ToolName = toolName;
        InputDigest = inputDigest;
        // Sanitized to at most 40 characters once here, the same limit the audit summary line
        // uses.
        PhoneLabel = PhoneApprovalPrompt.SanitizeLabel(phoneLabel, 40);
        GrantedAt = grantedAt;
        UseCount = useCount;
    }
}

/// <summary>
/// Collection of session-grants. Grants are removed per session
/// (via <see cref="RevokeSession"/>) or all at once (via <see cref="RevokeAll"/>).
///
/// Concurrency: thread-safe via lock. OnChange is raised outside the lock with a snapshot.
/// </summary>
public sealed class AwaySessionGrantStore
{
    public Action<IReadOnlyList<AwaySessionGrant>>? OnChange { get; set; }

    private readonly object gate = new();
    private readonly List<AwaySessionGrant> grants = new();

    public IReadOnlyList<AwaySessionGrant> ActiveGrants
    {
        get
        {
            // Returns a copy taken under the lock, so callers can enumerate it while other threads
            // add or revoke grants.
            lock (gate) return grants.ToList();
        }
    }

    /// <summary>
    /// Add a grant. If an identical (sessionUID, agentID, toolName, inputDigest) tuple
    /// already exists, the existing grant is returned and no new row is created.
    /// </summary>
    public AwaySessionGrant AddGrant(
        string sessionUid,
        string agentId,
        string toolName,
        string inputDigest,
        string phoneLabel,
        DateTimeOffset grantedAt)
    {
        AwaySessionGrant granted;
        IReadOnlyList<AwaySessionGrant> snapshot;
        lock (gate)
        {
            var existingIdx = grants.FindIndex(g =>
                g.SessionUID == sessionUid &&
                g.AgentID == agentId &&
                g.ToolName == toolName &&
                g.InputDigest == inputDigest);
            if (existingIdx >= 0)
            {
                // The first grant's phone label, GrantedAt and UseCount are kept; the new label
                // and time are ignored.
                granted = grants[existingIdx];
            }
            else
            {
                granted = new AwaySessionGrant(
                    Guid.NewGuid(), sessionUid, agentId, toolName,
                    inputDigest, phoneLabel, grantedAt, useCount: 0);
                grants.Add(granted);
            }

            // The snapshot is taken and OnChange fires even when an existing grant is returned, so
            // a duplicate tap still notifies listeners with an unchanged list.
            snapshot = grants.ToList();
        }
        // Raised after the lock is released so a handler that calls back into the store cannot
        // deadlock; the snapshot is a copy, so later changes do not alter it.
        OnChange?.Invoke(snapshot);
        return granted;
    }

    /// <summary>
    /// Looks up a grant by the same (sessionUid, agentId, toolName, inputDigest) tuple
    /// AddGrant uses for dedupe. Returns null for an empty digest. Increments UseCount
    /// on match.
    /// </summary>
    public AwaySessionGrant? MatchAndRecordUse(string sessionUid, string agentId, string toolName, string inputDigest)
    {
        // A null or empty digest never matches, even if a stored grant has an empty digest, so a
        // request without a digest is never auto-allowed.
        if (string.IsNullOrEmpty(inputDigest)) return null;

        AwaySessionGrant? matched = null;
        IReadOnlyList<AwaySessionGrant>? snapshot = null;
        lock (gate)
        {
            matched = grants.FirstOrDefault(g =>
                g.SessionUID == sessionUid &&
                g.AgentID == agentId &&
                g.ToolName == toolName &&
                g.InputDigest == inputDigest);
            if (matched != null)
            {
                // UseCount is a plain settable property; incrementing it under the gate keeps
                // concurrent matches in this store from losing counts.
                matched.UseCount++;
                snapshot = grants.ToList();
            }
        }
        if (snapshot != null)
        {
            OnChange?.Invoke(snapshot);
        }
        return matched;
    }

    public void Revoke(Guid id)
    {
        IReadOnlyList<AwaySessionGrant>? snapshot = null;
        lock (gate)
        {
            // OnChange fires only when at least one grant was removed; an unknown id does nothing.
            if (grants.RemoveAll(g => g.Id == id) > 0)
            {
                snapshot = grants.ToList();
            }
        }
        if (snapshot != null) OnChange?.Invoke(snapshot);
    }

    public void RevokeSession(string sessionUid)
    {
        IReadOnlyList<AwaySessionGrant>? snapshot = null;
        lock (gate)
        {
            // Removes every grant for the session across all agents and tools; a session with no
            // grants raises no event.
            if (grants.RemoveAll(g => g.SessionUID == sessionUid) > 0)
            {
                snapshot = grants.ToList();
            }
        }
        if (snapshot != null) OnChange?.Invoke(snapshot);
    }

    /// <summary>
    /// Drop every grant in the store. Fires OnChange with an empty list only when
    /// the store held at least one grant.
    /// </summary>
    public void RevokeAll()
    {
        bool wasNonEmpty;
        lock (gate)
        {
            wasNonEmpty = grants.Count > 0;
            grants.Clear();
        }
        // An empty array is passed instead of a snapshot because the list is known to be empty
        // after Clear.
        if (wasNonEmpty) OnChange?.Invoke(Array.Empty<AwaySessionGrant>());
    }
}
