namespace Veltaro.Sessions;

/// <summary>How unfocused Overview topics are grouped.</summary>
public enum TopicGrouping : byte
{
    /// <summary>
    /// None is value 0, so by default topics are ungrouped.
    /// </summary>
    None, Agent, Project, Host,
}

/// <summary>How group order relates to live activity.</summary>
public enum TopicOrderPolicy : byte
{
    Fixed, WaitingFirst,
}
