namespace Veltaro.Sessions;

/// <summary>Byte transport carrying Codex approval traffic.</summary>
public interface ICodexApprovalTransport : IDisposable
{
    void Start(Action<byte[]> onData, Action onClosed);
    /// <summary>
    /// Write returns a bool, so callers must check it for failure.
    /// </summary>
    bool Write(byte[] data);
}
