namespace Veltaro.Sessions;

public sealed record KimiServerInstance
{
    public KimiServerInstance(
        string? serverID, int pid, string host, int port,
        double startedAt, double heartbeatAt, string? hostVersion = null)
    {
        ServerID = serverID;
        Pid = pid;
        Host = host;
        Port = port;
        StartedAt = startedAt;
        HeartbeatAt = heartbeatAt;
        HostVersion = hostVersion;
        // Owner is computed once here because every identity field is get-only; HeartbeatAt and
        // HostVersion do not feed it, so it stays the same for a running server.
        Owner = KimiInteractionIdentity.OwnerHash(serverID, pid, startedAt, host, port);
    }

    public string? ServerID { get; }
    public int Pid { get; }
    public string Host { get; }
    public int Port { get; }
    public double StartedAt { get; }
    public double HeartbeatAt { get; }
    public string? HostVersion { get; }

    /// <summary>
    /// Durable owner hash over the stable prefix of the server identity
    /// (server_id + pid + started_at + host + port; heartbeat advances, so it is excluded).
    /// </summary>
    public string Owner { get; }
}
