namespace Veltaro.App;
/// <summary>One row of the tray's context menu; a row without an action is shown greyed.</summary>
internal sealed record TrayMenuItem(string Label, Action? Select = null)
{
    /// <summary>
    /// An item is enabled only when it has an action; the menu passes 0 for enabled and 1 for
    /// greyed.
    /// </summary>
    public bool Enabled => Select is not null;
}
/// <summary>
/// A separator takes no command id, so it does not shift the ids of the items after it.
/// </summary>
internal sealed record TrayMenuSeparator;
