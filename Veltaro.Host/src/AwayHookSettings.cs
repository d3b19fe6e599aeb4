namespace Veltaro.Host;

/// <summary>
/// Away Links configuration snapshotted by hook processes on the
/// <c>awayConfigure</c> control line. Safe default: <see cref="Enabled"/> is
/// false until the Host sends an explicit configure message. These are
/// desired-settings only; runtime entitlement and pairing are read elsewhere.
/// </summary>
public static class AwayHookSettings
{
    private static readonly object gate = new();
    private static bool enabled;
    /// <summary>
    /// This 600 second default equals the upper clamp bound used in Configure.
    /// </summary>
    private static double holdCeilingSeconds = 600;
    /// <summary>
    /// Codex appears in the default toggles but not in HookHoldSupportedAgents, so
    /// IsAwayHoldEnabled still returns false for it.
    /// </summary>
    private static HashSet<string> enabledAgents = new(StringComparer.Ordinal)
    {
        "claude-code", "zcode", "codex"
    };

    /// <summary>Production-shipped end-to-end hold agents (adapter exists and is covered).</summary>
    public static readonly HashSet<string> HookHoldSupportedAgents = new(StringComparer.Ordinal)
    {
        "claude-code", "zcode"
    };

    public static bool Enabled
    {
        get { lock (gate) return enabled; }
    }

    public static double HoldCeilingSeconds
    {
        get { lock (gate) return holdCeilingSeconds; }
    }

    public static IReadOnlySet<string> EnabledAgents
    {
        // This returns a copy so callers cannot mutate the shared set outside the lock.
        get { lock (gate) return new HashSet<string>(enabledAgents, StringComparer.Ordinal); }
    }

    public static void Configure(bool awayEnabled, double ceilingSeconds, IEnumerable<string>? agents)
    {
        lock (gate)
        {
            enabled = awayEnabled;
            // Values outside 30 to 600 seconds are pinned to the nearest bound.
            holdCeilingSeconds = Math.Clamp(ceilingSeconds, 30, 600);
            // A null list disables every agent; it does not restore the defaults.
            enabledAgents = agents is not null
                ? new HashSet<string>(agents, StringComparer.Ordinal)
                : new HashSet<string>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Whether the holding pre-hook may be issued for this agent. Support is
    /// intersected with the per-agent toggle.
    /// </summary>
    public static bool IsAwayHoldEnabled(string? agentId)
    {
        lock (gate)
        {
            // A null agentId is passed through to Contains; with ordinal comparer sets it simply
            // yields false.
            return enabled && HookHoldSupportedAgents.Contains(agentId!) && enabledAgents.Contains(agentId!);
        }
    }
}
