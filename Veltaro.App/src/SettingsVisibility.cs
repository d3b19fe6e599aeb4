namespace Veltaro.App;

/// <summary>Decides whether a visibility-gated settings section is shown.</summary>
public static class SettingsVisibility {
    /// <summary>
    /// Whether the phone pad appears: always for enterprise deployments (which
    /// force it on), otherwise only once the user is signed in to an account.
    /// </summary>
    public static bool PhonePadSectionVisible(bool enterprise, bool accountAvailable) =>
        enterprise || accountAvailable;
}
