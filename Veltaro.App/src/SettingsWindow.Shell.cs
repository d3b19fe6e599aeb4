/*
 * Builds and runs the native Settings window: a NavigationView sidebar whose items each own one
 * prebuilt page, with selection deciding which page is visible. Assemble must run first; it themes
 * and styles the chrome, creates the menu items and, through Tabs, fills the shared pages
 * dictionary before those pages are placed in the content grid. Open, Select and SyncTabs later
 * drive the same nav and pages state, and every tab switch ends in Show and PaintSelection. Host,
 * preference and account Changed events re-run the Refresh methods, so values shown on pages track
 * outside writes after the single build.
 */
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Veltaro.Host;

namespace Veltaro.App;

// Native Settings window: a native sidebar shell whose selection swaps
// between the tab pages.
internal sealed partial class SettingsWindow
{
	/// <summary>
	/// Builds the whole visual tree once and returns this for chaining; it hooks the nav selection
	/// and the host, preference and account events, so calling it twice would duplicate menu items
	/// and handlers.
	/// </summary>
	private SettingsWindow Assemble()
	{
		Grid root = new();
		root.Background = SettingsChrome.Bg;
		// Only the exact values "light" and "dark" force a theme on the root; any other value or
		// an unset variable leaves RequestedTheme alone so the root inherits.
		string testTheme = Environment.GetEnvironmentVariable("VELTARO_SETTINGS_THEME");
		if (testTheme == "light")
		{
			root.RequestedTheme = ElementTheme.Light;
		}
		else if (testTheme == "dark")
		{
			root.RequestedTheme = ElementTheme.Dark;
		}

		// VELTARO_SETTINGS_THEME (test-only) also wins here: the window
		// follows the system theme except when the variable forces one.
		SettingsChrome.Apply(
			testTheme == "light" ? ElementTheme.Light :
			testTheme == "dark" ? ElementTheme.Dark :
			Application.Current.RequestedTheme == ApplicationTheme.Light ? ElementTheme.Light : ElementTheme.Dark);
		// The title bar is not part of the XAML tree, so it would not follow a theme switch on its
		// own; this repaints it whenever the root's effective theme changes.
		root.ActualThemeChanged += delegate { SettingsChrome.PaintTitleBar(window.AppWindow.TitleBar); };

		SettingsChrome.PaintTitleBar(window.AppWindow.TitleBar);
		StyleSidebar();
		StyleControls(root.Resources);

		nav.PaneHeader = SidebarHeader();
		// Tabs() also builds every page into the pages dictionary as a side effect, so this loop
		// has to run before the content grid is filled from pages.Values below.
		foreach ((string tag, string glyph, string name) in Tabs())
		{
			nav.MenuItems.Add(new NavigationViewItem
			{
				Tag = tag,
				Icon = SidebarIcon(tag) ?? new FontIcon { Glyph = glyph, FontSize = 16 },
				Content = name,
				FontFamily = SettingsChrome.Flex,
				FontSize = 14,
				Height = 36
			});
		}
		nav.SelectionChanged += delegate { Show(CurrentTab); PaintSelection(); };

		// All pages sit stacked in one Grid cell; only visibility decides which one shows, so
		// switching tabs never rebuilds a page.
		Grid content = new Grid();
		content.Background = SettingsChrome.Bg;
		foreach (FrameworkElement page in pages.Values)
		{
			content.Children.Add(page);
		}

		nav.Content = content;
		root.Children.Add(nav);
		window.Content = root;
		// Show and PaintSelection are also called directly, so the initial page visibility and
		// sidebar styling are in place whether or not setting SelectedItem raises SelectionChanged
		// here.
		nav.SelectedItem = nav.MenuItems[0];
		Show("general");
		PaintSelection();
		deps.Host.Changed += delegate { RefreshAll(); };

		// Pages bind once at Assemble; these re-sync the shown values on
		// outside writes.
		deps.Prefs.Changed += delegate { RefreshItems(); RefreshCheckSetup(); RefreshRecency(); };
		deps.Account.Changed += delegate { SyncTabs(); RefreshCheckSetup(); RefreshAccount(); RefreshAway(); RefreshUpdates(); RefreshLicence(); };
		// One full refresh at the end, after every page and handler exists, also runs SyncTabs so
		// the Remote and Developer items start with the right visibility.
		RefreshAll();
		return this;
	}

	/// <summary>
	/// Makes the page whose key equals tag visible and collapses all others; a tag with no page
	/// collapses every page.
	/// </summary>
	private void Show(string tag)
	{
		if (tag == "license")
		{
			// Opening the license tab triggers a licence recheck before the page becomes visible.
			deps.Licence.RecheckLocked();
		}

		foreach (KeyValuePair<string, FrameworkElement> page in pages)
		{
			page.Value.Visibility = page.Key == tag ? Visibility.Visible : Visibility.Collapsed;
		}

		// The keypad preview shows on the keypad page only.
		preview.Page(SettingsTabs.PageFor(tag) == SettingsPage.Keypad);
	}

	// Sidebar chrome: the NavigationView is repainted resource by resource --
	// pane, content canvas, selected fill and the item text colours.
	private void StyleSidebar()
	{
		// The selection indicator is made transparent, leaving the selected fill and the label and
		// icon weight from PaintSelection as the only marks of the current tab.
		SolidColorBrush transparent = new SolidColorBrush(Colors.Transparent);
		ResourceDictionary r = nav.Resources;
		foreach (string key in new[] { "NavigationViewExpandedPaneBackground", "NavigationViewDefaultPaneBackground", "NavigationViewTopPaneBackground" })
		{
			r[key] = SettingsChrome.Sidebar;
		}

		r["NavigationViewContentBackground"] = SettingsChrome.Bg;
		r["NavigationViewContentGridBorderBrush"] = SettingsChrome.Hairline;
		r["NavigationViewSelectionIndicatorForeground"] = transparent;
		foreach (string key in new[] { "NavigationViewItemBackgroundSelected", "NavigationViewItemBackgroundSelectedPointerOver", "NavigationViewItemBackgroundSelectedPressed" })
		{
			r[key] = SettingsChrome.SelectedFill;
		}

		foreach (string key in new[] { "NavigationViewItemForeground", "NavigationViewItemForegroundPointerOver", "NavigationViewItemForegroundPressed" })
		{
			r[key] = SettingsChrome.Text2;
		}

		foreach (string key in new[] { "NavigationViewItemForegroundSelected", "NavigationViewItemForegroundSelectedPointerOver", "NavigationViewItemForegroundSelectedPressed" })
		{
			r[key] = SettingsChrome.Text;
		}
	}

	// Control chrome: toggles, accent buttons and progress bars ride the
	// accent with a dark foreground; hyperlinks get the accent text colour.
	private static void StyleControls(ResourceDictionary r)
	{
		// One opaque brush shared by all toggle knobs and accent button labels, so they read
		// against the accent fill set just above.
		SolidColorBrush dark = new SolidColorBrush(Colour.Argb(255, 26, 20, 14));
		foreach (string key in new[] { "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver", "ToggleSwitchFillOnPressed", "ToggleSwitchStrokeOn", "ToggleSwitchStrokeOnPointerOver", "ToggleSwitchStrokeOnPressed", "AccentButtonBackground", "AccentButtonBackgroundPointerOver", "AccentButtonBackgroundPressed", "ProgressBarForeground" })
		{
			r[key] = SettingsChrome.Accent;
		}

		foreach (string key in new[] { "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver", "ToggleSwitchKnobFillOnPressed", "AccentButtonForeground", "AccentButtonForegroundPointerOver", "AccentButtonForegroundPressed" })
		{
			r[key] = dark;
		}

		foreach (string key in new[] { "HyperlinkButtonForeground", "HyperlinkButtonForegroundPointerOver", "HyperlinkButtonForegroundPressed" })
		{
			r[key] = SettingsChrome.AccentText;
		}
	}

	// The sidebar header band: the 36px app mark, then the product name and
	// the version line in the Code face.
	private static FrameworkElement SidebarHeader()
	{
		// Product name and version line stack vertically beside the mark; the outer panel lays
		// them out horizontally with 12px spacing.
		StackPanel text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
		TextBlock product = SettingsChrome.Title("Veltaro", 15);
		product.FontWeight = FontWeights.SemiBold;
		text.Children.Add(product);
		text.Children.Add(new TextBlock
		{
			Text = SettingsSidebar.VersionLine("1.4.2"),
			FontFamily = SettingsChrome.Code,
			FontSize = 12,
			Foreground = SettingsChrome.Text2
		});
		StackPanel header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
		header.Margin = new Thickness(18, 18, 0, 14);
		header.Children.Add(AppMark(36));
		header.Children.Add(text);
		return header;
	}

	// The app mark: a 3x3 micro-grid of dots (the middle dot accented) on
	// the control fill with a 1px plate.
	internal static FrameworkElement AppMark(double size)
	{
		// Example for size 36: edge 6, gap 3, side (36 - 12 - 6) / 3 = 6. The grid margin is edge
		// - 1 = 5 because the plate's 1px border also insets the content, so 3 * 6 + 2 * 3 + 2 * 5
		// + 2 * 1 = 36 exactly.
		double edge = size / 6; // plate inset
		double gap = size / 12;
		double side = (size - 2 * edge - 2 * gap) / 3;
		Grid grid = new Grid { RowSpacing = gap, ColumnSpacing = gap };
		grid.Margin = new Thickness(edge - 1);
		for (int i = 0; i < 3; i++)
		{
			grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(side) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(side) });
		}

		for (int row = 0; row < 3; row++)
		{
			for (int column = 0; column < 3; column++)
			{
				// Dot corners scale as size / 18, which is 2 at size 36. Only the centre cell (row
				// 1, column 1) takes the accent.
				Border dot = new Border
				{
					CornerRadius = new CornerRadius(size / 18),
					Background = row == 1 && column == 1 ? SettingsChrome.Accent : SettingsChrome.HairlineStrong
				};
				Grid.SetRow(dot, row);
				Grid.SetColumn(dot, column);
				grid.Children.Add(dot);
			}
		}

		Border plate = new Border();
		plate.Width = size;
		plate.Height = size;
		// Plate corners scale as size / 4, which is 9 at size 36.
		plate.CornerRadius = new CornerRadius(size / 4);
		plate.Child = grid;
		plate.Background = SettingsChrome.ControlFill;
		plate.BorderBrush = SettingsChrome.HairlineStrong;
		plate.BorderThickness = new Thickness(1);
		plate.VerticalAlignment = VerticalAlignment.Center;
		// The mark is decorative, so it is kept out of the content and control views that screen
		// readers read.
		AutomationProperties.SetAccessibilityView(plate, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
		return plate;
	}

	private static IconElement SidebarIcon(string tag)
	{
		// With the even-odd rule, areas covered by an even number of figures stay unfilled, so a
		// figure drawn inside another cuts a hole and nested figures produce outlines.
		PathGeometry shape = new PathGeometry { FillRule = FillRule.EvenOdd };
		switch (tag)
		{
			case "remote":
				shape.Figures.Add(Figure(Box(1.0, 2.0, 15.0, 14.0)));
				shape.Figures.Add(Figure(Box(2.0, 3.0, 14.0, 13.0)));
				shape.Figures.Add(Figure(Box(2.0, 5.6, 14.0, 6.4)));
				shape.Figures.Add(Figure(Box(2.0, 9.6, 14.0, 10.4)));
				foreach (double y in new[] { 4.0, 8.0, 11.7 })
				{
					shape.Figures.Add(Figure(Box(3.6, y - 0.5, 5.4, y + 0.5)));
				}

				break;
			case "license":
				shape.Figures.Add(Figure(Circle(7.6, 6.6)));
				shape.Figures.Add(Figure(Circle(6.6, 5.6)));
				shape.Figures.Add(Figure([
					(4.9, 8.1), (5.6, 7.4), (7.1, 8.9),
					(10.4, 5.6), (11.1, 6.3), (7.1, 10.3)
				]));
				break;
			default:
				return null;
		}

		// Sidebar icons are muted by default; the selected tab paints its
		// icon accent-strong in PaintSelection.
		return new PathIcon { Data = shape, Width = 16, Height = 16 };
	}

	// Selected sidebar item reads strong -- accent-strong icon, semibold
	// label.
	private void PaintSelection()
	{
		// Assumes every menu item is a NavigationViewItem, as Assemble adds. The selected item is
		// found by reference comparison against nav.SelectedItem.
		foreach (NavigationViewItem item in nav.MenuItems.Cast<NavigationViewItem>())
		{
			bool selected = nav.SelectedItem == item;
			// Font-glyph and path icons are both recoloured. The null check covers items whose
			// Icon has been cleared.
			if (item.Icon != null) item.Icon.Foreground = selected ? SettingsChrome.AccentText : SettingsChrome.Text2;
			item.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
		}
	}

	// The sidebar tabs; each one's page is built as it is listed.
	private List<(string, string, string)> Tabs()
	{
		// The tuple keeps tag, glyph and title in that order, which the deconstruction in Assemble
		// depends on; a repeated tag would overwrite its earlier page in the dictionary.
		List<(string, string, string)> tabs = SettingsSidebar.Items(false, ShowRemote, true)
			.Select(i => (i.Tag, i.Glyph, i.Title))
			.ToList();
		foreach (string tag in tabs.Select(t => t.Item1))
		{
			pages[tag] = Page(tag, PageContent(tag));
		}

		return tabs;
	}

	// Shows or hides the Remote and Developer tabs, leaving a hidden tab for
	// General.
	private void SyncTabs()
	{
		// Remote follows ShowRemote; Developer follows DemoAllowed, which is true for owner
		// developer mode or for demo access from the account profile.
		bool showRemote = ShowRemote;
		foreach (NavigationViewItem item in nav.MenuItems.Cast<NavigationViewItem>())
		{
			if ((string)item.Tag == "remote")
			{
				item.Visibility = showRemote ? Visibility.Visible : Visibility.Collapsed;
			}

			if ((string)item.Tag == "developer")
			{
				item.Visibility = DemoAllowed ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		// If the tab being hidden is the one on screen, selection moves to General so a collapsed
		// item is never left selected.
		if (!showRemote && CurrentTab == "remote")
		{
			Select("general");
		}

		if (!DemoAllowed && CurrentTab == "developer")
		{
			Select("general");
		}
	}

	private bool ShowRemote => true;

	private bool OwnerDeveloperMode => AccountDeveloperAccess.IsOn(deps.Account.Profile, deps.Account.IsSignedIn);

	private bool DemoAllowed => OwnerDeveloperMode || AccountDeveloperAccess.DemoAccess(deps.Account.Profile, deps.Account.IsSignedIn);

	/// <summary>
	/// Falls back to "general" when nothing is selected or the selected item's Tag is not a string.
	/// </summary>
	private string CurrentTab => nav.SelectedItem is NavigationViewItem item && item.Tag is string tag ? tag : "general";

	/// <summary>
	/// Jumps a tab's page to vertical offset y with animation disabled; it does nothing unless the
	/// page exists and is itself a ScrollViewer.
	/// </summary>
	internal void ShotScroll(string tag, double y)
	{
		if (pages.TryGetValue(tag, out FrameworkElement page) && page is ScrollViewer scroller)
		{
			scroller.ChangeView(null, y, null, true);
		}
	}

	// Nav-select an already-assembled tab; no-ops until its menu item exists.
	private void Select(string tag)
	{
		foreach (NavigationViewItem item in nav.MenuItems.Cast<NavigationViewItem>())
		{
			// Tags are compared after a cast to string, so an item with a non-string Tag would
			// throw here.
			if ((string)item.Tag == tag)
			{
				// Clear every other row explicitly rather than trust that
				// none is set.
				foreach (NavigationViewItem other in nav.MenuItems.Cast<NavigationViewItem>())
				{
					if (other != item)
					{
						other.IsSelected = false;
					}
				}

				nav.SelectedItem = item;
				// Show and PaintSelection are called directly after setting SelectedItem, so the
				// page and sidebar styling update here, not only through the SelectionChanged
				// handler.
				Show(tag);
				PaintSelection();
				return;
			}
		}
	}

	public void Open(string tab, string agent = null, bool bug = false)
	{
		// Agent selection and the bug flag are applied before the tab is selected and before
		// RefreshAll runs below.
		if (agent != null)
		{
			selectedAgent = agent;
			RefreshAgents();
		}

		if (bug)
		{
			kindBox.SelectedIndex = 0;
		}

		if (deps.Account.IsSignedIn)
		{
			AwayRuntime away = deps.Host.PhonePad.Away;
			if (away != null && !away.IsEntitled)
			{
				// The entitlement refresh is started but not awaited, so the window opens without
				// waiting on it.
				away.RefreshEntitlementAndReconcileAsync(true);
			}
		}

		if (tab != null)
		{
			Select(tab);
		}

		RefreshAll();
		window.AppWindow.Show();
		window.Activate();
		// windowShownHook runs only after the window has been shown and activated.
		windowShownHook();
		if (tab == "keypad")
		{
			// The scroll reset is queued so it runs after work already queued on the UI thread
			// instead of inside Open.
			window.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, () => ShotScroll("keypad", 0));
		}

		preview.Window(true);
	}

	public void OpenPhonePad()
	{
		Open("keypad");
		// padCard is copied to a local so the queued callback uses the card as it was at this
		// point.
		StackPanel card = padCard;
		if (card == null)
		{
			return;
		}

		// Low priority places this after the Normal-priority scroll to the top that Open("keypad")
		// queues, so bringing the card into view is the final scroll.
		window.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, () => card.StartBringIntoView());
	}

	public void RefreshAll()
	{
		RefreshDevice();
		RefreshCheckSetup();
		RefreshAgents();
		RefreshRemote();
		RefreshPhonePad();
		RefreshTrayWaiting();
		RefreshRecency();
		RefreshIdle();
		RefreshPress();
		RefreshLocked();
		RefreshTopics();
		RefreshAppearance();
		RefreshAccount();
		RefreshAway();
		RefreshUpdates();
		RefreshLicence();
		// SyncTabs comes last so tab visibility and any move back to General happen after every
		// page has refreshed.
		SyncTabs();
	}

	private static TextBlock Section(string title)
	{
		return SettingsChrome.Heading(title);
	}

	// A section heading with a trailing note in the Code face on the right.
	private static FrameworkElement Section(string title, string trailing)
	{
		// The heading takes its natural width; the star column gives the note the remaining space,
		// where it sits at the bottom right next to the heading's baseline area.
		Grid grid = new Grid();
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		TextBlock heading = SettingsChrome.Heading(title);
		TextBlock note = new TextBlock
		{
			Text = trailing,
			FontFamily = SettingsChrome.Code,
			FontSize = 12,
			Foreground = SettingsChrome.Text2,
			HorizontalAlignment = HorizontalAlignment.Right,
			VerticalAlignment = VerticalAlignment.Bottom,
			Margin = new Thickness(0, 0, 2, 2)
		};
		Grid.SetColumn(heading, 0);
		Grid.SetColumn(note, 1);
		grid.Children.Add(heading);
		grid.Children.Add(note);
		return grid;
	}

	private static TextBlock Body(string text)
	{
		return new TextBlock
		{
			Text = text,
			TextWrapping = TextWrapping.Wrap,
			FontFamily = SettingsChrome.Flex,
			FontSize = 14,
			Foreground = SettingsChrome.Text
		};
	}

	private static TextBlock Note(string text)
	{
		return SettingsChrome.Caption(text);
	}

	private static TextBlock Mono(string text)
	{
		return new TextBlock
		{
			Text = text,
			IsTextSelectionEnabled = true,
			FontFamily = SettingsChrome.Code,
			FontSize = 13,
			Foreground = SettingsChrome.Text,
			TextWrapping = TextWrapping.Wrap
		};
	}

	private static StackPanel CardPanel()
	{
		// The shared card surface used by both single and stacked cards in Card.
		StackPanel card = new StackPanel { Spacing = 10, Padding = new Thickness(18, 14, 18, 14), CornerRadius = new CornerRadius(8) };
		card.Background = SettingsChrome.Surface;
		card.BorderBrush = SettingsChrome.Hairline;
		card.BorderThickness = new Thickness(1);
		return card;
	}

	// One card for at most one row; otherwise every row starts a card of its
	// own, stacked.
	private static StackPanel Card(params UIElement[] items)
	{
		// Example: [heading, row, note] has one row and becomes one card. [heading, row, row,
		// note] becomes three stacked cards: [heading], [row], [row, note]. Items before the first
		// row get a card of their own, and each row starts a new card.
		if (items.Count(IsRow) <= 1)
		{
			StackPanel single = CardPanel();
			foreach (UIElement item in items)
			{
				single.Children.Add(item);
			}

			return single;
		}

		StackPanel stack = new StackPanel { Spacing = 6 };
		StackPanel current = null;
		foreach (UIElement item in items)
		{
			if (current == null || IsRow(item))
			{
				current = CardPanel();
				stack.Children.Add(current);
			}

			current.Children.Add(item);
		}

		return stack;
	}

	private static bool IsRow(UIElement item)
	{
		// Only Grids tagged "row", as CaptionRow sets, count as rows; other Grids such as the
		// two-part Section heading do not.
		return item is Grid grid && grid.Tag is string tag && tag == "row";
	}

	private static Grid Row(string title, string caption, FrameworkElement control)
	{
		return CaptionRow(title, caption == null ? null : Note(caption), control);
	}

	private static Grid CaptionRow(string title, TextBlock caption, FrameworkElement control)
	{
		// The text column stretches while the control column sizes to its content, keeping
		// controls flush right.
		Grid row = new Grid { ColumnSpacing = 16 };
		row.Tag = "row";
		row.MinHeight = 28;
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		StackPanel text = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
		text.Children.Add(SettingsChrome.Title(title, 15));
		if (caption != null)
		{
			text.Children.Add(caption);
		}

		// Alignment is set on the control itself before any WithWord wrapping; the element placed
		// in column 1 is the wrapper when the control is a ToggleSwitch.
		control.VerticalAlignment = VerticalAlignment.Center;
		if (control is ToggleSwitch toggle)
		{
			control = WithWord(toggle);
		}

		Grid.SetColumn(text, 0);
		Grid.SetColumn(control, 1);
		row.Children.Add(text);
		row.Children.Add(control);
		return row;
	}

	// A right-aligned picker showing the labels; the values ride in Tag.
	private static ComboBox Picker(double width, params (string, string)[] options)
	{
		ComboBox box = new ComboBox { Width = width, HorizontalAlignment = HorizontalAlignment.Right };
		foreach ((string label, string _) in options)
		{
			box.Items.Add(label);
		}

		// Tag holds the values in the same order as the labels, so the value for a choice is the
		// Tag array at SelectedIndex.
		box.Tag = options.Select(o => o.Item2).ToArray();
		return box;
	}
}
