namespace Veltaro.Host;

/// <summary>Developer-account access as seen by a running adapter.</summary>
public struct AccountDeveloperAccess {
    /// <summary>
    /// Set only through UpdateVerifiedSession or ClearSession, so it is true only while a valid
    /// session reports developer access.
    /// </summary>
    public bool AutomaticEnabled { get; private set; }

    public bool EffectiveEnabled => AutomaticEnabled;

    /// <summary>The verified account says Developer access is on.</summary>
    public static bool IsOn(AccountProfile verifiedProfile, bool signedIn) =>
        signedIn && verifiedProfile is { Developer: true };

    /// <summary>The verified account says it is on Demo access.</summary>
    public static bool DemoAccess(AccountProfile verifiedProfile, bool signedIn) =>
        signedIn && verifiedProfile is { DemoAccess: true };

    /// <summary>
    /// Both flags must hold; an invalid session turns access off even when the profile says
    /// developer.
    /// </summary>
    public void UpdateVerifiedSession(bool developer, bool sessionIsValid) =>
        AutomaticEnabled = sessionIsValid && developer;

    public void ClearSession() => AutomaticEnabled = false;
}
