using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Veltaro.App;

/// <summary>A confirmation with Cancel and one action, over the given window.</summary>
internal static class TwoChoiceDialog
{
    /// <summary>True only when the action was chosen. A destructive action is not the default
    /// button, so Enter cancels.</summary>
    public static async Task<bool> ShowAsync(Window owner, string title, string message, string caption,
        string action, bool destructive)
    {
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(SettingsChrome.Caption(caption));
        body.Children.Add(new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap });
        var dialog = new ContentDialog
        {
            Title = title,
            Content = body,
            PrimaryButtonText = action,
            CloseButtonText = "Cancel",
            DefaultButton = destructive ? ContentDialogButton.Close : ContentDialogButton.Primary,
            XamlRoot = owner.Content.XamlRoot,
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
