namespace Veltaro.Host;

/// <summary>One grade per check.</summary>
public enum CheckSetupStatus { Ok, Warning, Problem }

/// <summary>The fix a check can offer.</summary>
public enum CheckSetupFixKind { ReinstallHooks }
