namespace Veltaro.Host;

/// <summary>Whether the integration is installed and current.</summary>
public enum IntegrationStatusKind { NotInstalled, Installed, Outdated }

/// <summary>
/// None, OnStateChange and Live name when a pane asks for data.
/// </summary>
public enum PaneDemandKind { None, OnStateChange, Live }
