namespace Veltaro.Sessions;

/// Whether colour keys follow each session's own colour or the shared policy state.
public static class ColourKeysByCodec
{
    /// <summary>
    /// Anything other than exactly "state", including null or a differently cased value, reads as
    /// the agent mode.
    /// </summary>
    public static ColourKeysBy Read(string stored) => stored == "state" ? ColourKeysBy.State : ColourKeysBy.Agent;
    public static string Wire(ColourKeysBy mode) => mode == ColourKeysBy.State ? "state" : "agent";
    public static string Title(ColourKeysBy mode) => mode == ColourKeysBy.State ? "State" : "Agent";
}
