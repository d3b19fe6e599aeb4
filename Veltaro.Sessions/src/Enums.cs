namespace Veltaro.Sessions;

public enum Framing
{
    Pad, OrbCrop
}

/// <summary>Alert tone for notices that are not session errors.</summary>
public enum NoticeTone : byte
{
    /// <summary>
    /// Neutral is value 0, so default(NoticeTone) is Neutral.
    /// </summary>
    Neutral,
    Attention,
    Error,
}
