namespace Veltaro.Sessions;

/// <summary>
/// Which aspect of the session identity the notch tints by.
/// Videos that have already been generated carry the old
/// `local.colour_keys_by.&lt;value&gt;` tag, so keep the wire values stable.
/// </summary>
public enum ColourKeysBy
{
    /// <summary>
    /// Renaming a member changes its wire tag, and older videos stop matching.
    /// </summary>
    Agent,
    State,
}
