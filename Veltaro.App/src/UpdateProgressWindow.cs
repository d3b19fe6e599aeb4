/*
 * Shows update progress in a small fixed-width WinUI window that is built entirely in code. Show
 * builds the window once through EnsureWindow, stores the view in Current and passes it to Render,
 * which fills the text, progress bar and buttons and then calls Fit to size the window to its
 * content. Close and the title bar X only hide the window, so later Show calls reuse the same
 * Window and controls. Button clicks and the X are forwarded to Actions; while Actions is null,
 * Hide and OK still hide the window, but the other buttons do nothing.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using WinRT.Interop;

namespace Veltaro.App
{
    internal sealed class UpdateProgressWindow : IUpdateProgressPresenter
    {
        /// <summary>
        /// Becomes the root grid's RequestedTheme in EnsureWindow, and ApplyCaptionColours reads
        /// the resulting ActualTheme from that grid.
        /// </summary>
        private readonly ElementTheme theme;
        /// <summary>
        /// The root grid is fixed to this width, so measuring only has to find the height; Fit
        /// multiplies it by the window's DPI scale to get pixels.
        /// </summary>
        private const double WidthDip = 460;

        /// <summary>
        /// These stay null until the first Show calls EnsureWindow; the null-forgiving accesses in
        /// Render and ApplyCaptionColours depend on that order.
        /// </summary>
        private Window? window;
        private Grid? root;
        private TextBlock? caption, headline, status, detail;
        private FontIcon? errorIcon;
        private ProgressBar? bar;
        private StackPanel? buttons;
        /// <summary>
        /// Set by the first Fit, so the window is centred once; later renders and reopening after
        /// Close leave it where it is.
        /// </summary>
        private bool positioned;

        public UpdateProgressWindow(ElementTheme theme = ElementTheme.Default) => this.theme = theme;

        /// <summary>Callbacks for the window's buttons.</summary>
        public IUpdateProgressActions? Actions { get; set; }

        /// <summary>
        /// Tracks visibility, not existence: it becomes false after Close even though the window is
        /// kept.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// The last view passed to Show; Close does not clear it.
        /// </summary>
        public UpdateProgressView? Current { get; private set; }

        /// <summary>HWND of the window, or zero before it exists.</summary>
        public IntPtr Handle => window is null ? IntPtr.Zero : WindowNative.GetWindowHandle(window);

        /// <summary>
        /// Safe to call repeatedly to update the content; only the call that finds the window
        /// hidden shows and activates it.
        /// </summary>
        public void Show(UpdateProgressView view)
        {
            EnsureWindow();
            Current = view;
            Render(view);
            if (!IsOpen)
            {
                IsOpen = true;
                window!.AppWindow.Show();
                window.Activate();
            }
        }

        public void Close()
        {
            // Does nothing when the window was never built or is already hidden.
            if (!IsOpen || window is null) return;
            IsOpen = false;
            // Hiding rather than closing keeps the Window and its controls alive for the next
            // Show.
            window.AppWindow.Hide();
        }

        /// <summary>
        /// Fit uses this to turn DIPs into pixels; 96 means 100% scaling.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern uint GetDpiForWindow(IntPtr hwnd);

        private void EnsureWindow()
        {
            // Builds the window only once; every later call returns here.
            if (window is not null) return;

            window = new Window
            {
                Title = "Updating Veltaro",
                ExtendsContentIntoTitleBar = true,
                SystemBackdrop = new MicaBackdrop(),
            };
            // Taskbar and Alt+Tab use this window's own icon.
            window.AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "Veltaro.ico"));
            if (window.AppWindow.Presenter is OverlappedPresenter p)
            {
                p.IsResizable = false;
                p.IsMaximizable = false;
                p.IsMinimizable = false;
            }
            // X behaves exactly like the Hide button.
            window.AppWindow.Closing += (_, e) =>
            {
                // Cancelling keeps the window from being destroyed. Dismiss is still called even
                // when Close returned early because the window was already hidden.
                e.Cancel = true;
                Close();
                Actions?.Dismiss();
            };

            // Becomes the custom title bar through SetTitleBar below; its 32-DIP height is part of
            // the height that Fit measures.
            var titleBar = new Grid { Height = 32, Padding = new Thickness(12, 0, 0, 0) };
            var captionRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center,
            };
            captionRow.Children.Add(new Image
            {
                Width = 16,
                Height = 16,
                Source = new BitmapImage(new Uri(Path.Combine(AppContext.BaseDirectory,
                    "Assets", "Veltaro.ico"))),
            });
            caption = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            captionRow.Children.Add(caption);
            titleBar.Children.Add(captionRow);

            headline = new TextBlock { FontSize = 20, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };

            // The little red error cross sits left of the status text; only
            // visible when IsError.
            errorIcon = new FontIcon
            {
                Glyph = "\uEA39",
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 8, 0),
            };

            status = new TextBlock { FontSize = 14, TextWrapping = TextWrapping.Wrap };
            // The error icon and the error text share a row, so the text's
            // second line wraps within its own column rather than under the glyph.
            var statusRow = new Grid();
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            statusRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statusRow.Children.Add(errorIcon);
            Grid.SetColumn(status, 1);
            statusRow.Children.Add(status);
            // Its 0–100 range matches the clamp applied in Render.
            bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 6, MinHeight = 6, CornerRadius = new CornerRadius(3) };
            detail = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Opacity = 0.72 };

            buttons = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 8, 0, 0),
            };

            var content = new StackPanel { Spacing = 10, Padding = new Thickness(24, 4, 24, 20) };
            content.Children.Add(headline);
            content.Children.Add(statusRow);
            content.Children.Add(bar);
            content.Children.Add(detail);
            content.Children.Add(buttons);

            // A fixed Width, together with the infinite height in Fit's Measure call, makes
            // DesiredSize.Height the content's natural height.
            root = new Grid { RequestedTheme = theme, Width = WidthDip };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.Children.Add(titleBar);
            Grid.SetRow(content, 1);
            root.Children.Add(content);

            // The caption buttons sit on the app's theme, not the system's.
            root.ActualThemeChanged += (_, _) => ApplyCaptionColours();

            window.Content = root;
            // Together with ExtendsContentIntoTitleBar, this makes titleBar the region used to
            // drag the window.
            window.SetTitleBar(titleBar);
            // Applies the colours once at build time, because ActualThemeChanged fires only on
            // later changes.
            ApplyCaptionColours();
        }

        private void ApplyCaptionColours()
        {
            if (window is null || root is null) return;
            // Reads the root's ActualTheme, so an explicit theme passed to the constructor wins
            // over the system setting.
            bool dark = root.ActualTheme == ElementTheme.Dark;
            // The error icon is coloured before the customisation check, so it is recoloured even
            // where caption buttons cannot be customised.
            errorIcon!.Foreground = new SolidColorBrush(dark
                ? Windows.UI.Color.FromArgb(255, 255, 153, 164)
                : Windows.UI.Color.FromArgb(255, 196, 43, 28));
            var titleBar = window.AppWindow.TitleBar;
            var glyph = dark ? Microsoft.UI.Colors.White : Microsoft.UI.Colors.Black;
            if (!AppWindowTitleBar.IsCustomizationSupported()) return;
            // Transparent button backgrounds let the Mica backdrop show through behind the caption
            // buttons.
            titleBar.ButtonBackgroundColor = Microsoft.UI.Colors.Transparent;
            titleBar.ButtonInactiveBackgroundColor = Microsoft.UI.Colors.Transparent;
            titleBar.ButtonForegroundColor = glyph;
            titleBar.ButtonInactiveForegroundColor = dark
                ? Windows.UI.Color.FromArgb(255, 154, 154, 154)
                : Windows.UI.Color.FromArgb(255, 110, 110, 110);
            // A low alpha (24 or 16 out of 255) gives a faint hover overlay instead of a solid
            // fill.
            titleBar.ButtonHoverBackgroundColor = dark
                ? Windows.UI.Color.FromArgb(24, 255, 255, 255)
                : Windows.UI.Color.FromArgb(16, 0, 0, 0);
            titleBar.ButtonHoverForegroundColor = glyph;
        }

        private void Render(UpdateProgressView view)
        {
            // The taskbar and Alt+Tab read Window.Title, and the custom title bar shows caption,
            // so both get the same text.
            window!.Title = view.WindowTitle;
            caption!.Text = view.WindowTitle;
            headline!.Text = view.Headline;
            status!.Text = view.Status;
            // An empty status is collapsed so that it takes no space and no spacing in the layout;
            // the error icon's visibility is set separately from IsError.
            status.Visibility = view.Status.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            errorIcon!.Visibility = view.IsError ? Visibility.Visible : Visibility.Collapsed;

            bar!.Visibility = view.ShowsBar ? Visibility.Visible : Visibility.Collapsed;
            bar.IsIndeterminate = view.Indeterminate;
            // An indeterminate bar is reset to 0; otherwise a Percent of 130 shows as 100 and one
            // of -5 shows as 0.
            bar.Value = view.Indeterminate ? 0 : Math.Clamp(view.Percent, 0, 100);
            // The bar is the one control whose value is not its text, so give
            // assistive technology something to announce.
            AutomationProperties.SetName(bar, view.Status);

            detail!.Text = view.Detail;
            detail.Visibility = view.Detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;

            // The buttons are rebuilt before Fit because the button row can change the content
            // height.
            RenderButtons(view.Buttons);
            Fit();
        }

        private void RenderButtons(UpdateWindowButtons kinds)
        {
            // Clearing the panel drops the previous buttons and their click handlers, so the
            // buttons from an earlier view never stay on screen.
            buttons!.Children.Clear();
            buttons.Visibility = kinds == UpdateWindowButtons.None ? Visibility.Collapsed : Visibility.Visible;
            // The buttons always appear in this order, whatever order the flags were combined in,
            // and several can be shown at once.
            if (kinds.HasFlag(UpdateWindowButtons.OpenDownloadPage))
                buttons.Children.Add(Button("Open download page", () => Actions?.OpenDownloadPage(), primary: false));
            if (kinds.HasFlag(UpdateWindowButtons.Hide))
                // Close the window, then let the host dismiss.
                buttons.Children.Add(Button("Hide", () => { Close(); Actions?.Dismiss(); }, primary: false));
            if (kinds.HasFlag(UpdateWindowButtons.Retry))
                buttons.Children.Add(Button("Try again", () => Actions?.Retry(), primary: true));
            if (kinds.HasFlag(UpdateWindowButtons.Ok))
                // Same as Hide: close the window, then let the host dismiss.
                buttons.Children.Add(Button("OK", () => { Close(); Actions?.Dismiss(); }, primary: true));
        }

        /// <summary>
        /// Builds one button that runs click on each press; when AccentButtonStyle is missing or is
        /// not a Style, the primary button keeps the default style.
        /// </summary>
        private static Button Button(string text, Action click, bool primary)
        {
            var button = new Button { Content = text, MinWidth = 96 };
            // The primary button borrows the app's accent Style.
            if (primary && Application.Current.Resources.TryGetValue("AccentButtonStyle", out var s) && s is Style accent)
                button.Style = accent;
            button.Click += (_, _) => click();
            return button;
        }

        /// <summary>Size the window to its content on every render; centre it the first time.</summary>
        private void Fit()
        {
            if (window is null || root is null) return;
            root.Measure(new Size(WidthDip, double.PositiveInfinity));
            // At 144 DPI the scale is 1.5, so the width becomes ceil(460 × 1.5) = 690 px and a
            // measured height of 213.4 DIP becomes ceil(320.1) = 321 px.
            double scale = GetDpiForWindow(Handle) / 96.0;
            // Guards against a DPI of 0, which would otherwise produce a zero-sized window.
            if (scale <= 0) scale = 1;
            // Size the client area to the content's measured height at the
            // window's DPI.
            var client = new SizeInt32(
                (int)Math.Ceiling(WidthDip * scale),
                (int)Math.Ceiling(root.DesiredSize.Height * scale));
            window.AppWindow.ResizeClient(client);
            if (positioned) return;

            positioned = true;
            // Uses the monitor the window is on, or the primary monitor if none is found; the
            // WorkArea excludes the taskbar.
            var area = DisplayArea.GetFromWindowId(window.AppWindow.Id, DisplayAreaFallback.Primary);
            // Reads the outer size after ResizeClient, so the centring includes the frame of the
            // resized window.
            var size = window.AppWindow.Size;
            // The window is centred horizontally and placed one third of the way down: in a 1080
            // px-high work area, a 321 px-high window gets Y = (1080 − 321) / 3 = 253 in integer
            // division.
            window.AppWindow.Move(new PointInt32(
                area.WorkArea.X + (area.WorkArea.Width - size.Width) / 2,
                area.WorkArea.Y + (area.WorkArea.Height - size.Height) / 3));
        }
    }
}
