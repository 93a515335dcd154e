/*
 * Builds the manager screen entirely in code: a left column with a filter combo box, a text filter
 * and the pack list, and a right column with news, the selected pack's details, action buttons and
 * download progress. BuildLayout creates the controls and binds most of their state to a new
 * ManagerViewModel that it sets as DataContext. It also registers the controls other code looks up
 * by name in a NameScope that is attached at the end. Each list row is built by
 * BuildListItemTemplate, which binds to the row's CPItemViewModel and uses BuildRowButton for its
 * small buttons. The only click handler is on the row Add button, which sends the item's SKU to
 * MainWindow.Instance; the Bonus button takes its command from the hosting Window.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Styling;
using PelreRel.Services;
using PelreRel.ViewModels;

namespace PelreRel.Views
{
	public partial class ManagerView : UserControl
	{
		/// <summary>
		/// Builds the whole view in code: styles, view model, left list column and right details
		/// column. The constructor (ManagerView.cs) calls this before it looks up the named
		/// controls. Controls that need lookup by name are registered in a local NameScope, which is
		/// attached and completed only at the end.
		/// </summary>
		private void BuildLayout()
		{
			// Registrations collect here while the tree is built; the scope is attached to this
			// view and completed only after the last Register call, so every named control must be
			// registered before the end of this method.
			var nameScope = new NameScope();

			Background = Brush.Parse("#FF272A31");
			HorizontalContentAlignment = HorizontalAlignment.Center;

			// The ListBox lays its rows out in a VirtualizingStackPanel, so this gives the list
			// area the same dark background as the ListBox itself.
			Styles.Add(new Style(x => x.OfType<VirtualizingStackPanel>())
			{
				Setters = { new Setter(Panel.BackgroundProperty, Brush.Parse("#FF171A21")) }
			});
			// Buttons that carry the Round class get rounded corners of 4 on the ContentPresenter
			// inside their template.
			Styles.Add(new Style(x => x.OfType<Button>().Class("Round").Template().OfType<ContentPresenter>())
			{
				Setters = { new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4)) }
			});
			// The :pointerover pseudo-class limits this border colour to the time the pointer is
			// over a checkbox; the next style sets the corner radius on the same template border
			// at all times.
			Styles.Add(new Style(x => x.OfType<CheckBox>().Class(":pointerover").Template().OfType<Border>().Name("border"))
			{
				Setters = { new Setter(Border.BorderBrushProperty, Brush.Parse("#AAEBE6E6")) }
			});
			Styles.Add(new Style(x => x.OfType<CheckBox>().Template().OfType<Border>().Name("border"))
			{
				Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(2)) }
			});
			Styles.Add(new Style(x => x.OfType<CheckBox>().Template().OfType<Avalonia.Controls.Shapes.Path>().Name("checkMark"))
			{
				Setters = { new Setter(Avalonia.Controls.Shapes.Shape.FillProperty, Brush.Parse("#EEEBE6E6")) }
			});
			// Colours the drop-down border inside each ComboBox popup, so the filter and limit
			// lists open on a dark background.
			Styles.Add(new Style(x => x.OfType<ComboBox>().Template().OfType<Popup>().Child().OfType<Border>())
			{
				Setters = { new Setter(Border.BackgroundProperty, Brush.Parse("#FF1B1D23")) }
			});

			// The view model must exist before the bindings below, because the highlight brush
			// binding further down takes this exact instance as its Source rather than following
			// DataContext.
			DataContext = new ManagerViewModel();

			// Column 0 sizes to the fixed 440-pixel left grid, and column 1 takes all remaining
			// width for the details side.
			var rootGrid = new Grid
			{
				Margin = new Thickness(8, 20, 0, 10),
				ColumnDefinitions = new ColumnDefinitions("Auto,*")
			};
			Content = rootGrid;

			// Left side: filters and pack list
			var leftGrid = new Grid
			{
				Width = 440,
				RowDefinitions = new RowDefinitions("Auto,*")
			};
			rootGrid.Children.Add(leftGrid);

			var filterPanel = new StackPanel { Orientation = Orientation.Horizontal };
			Grid.SetRow(filterPanel, 0);
			leftGrid.Children.Add(filterPanel);

			// The view model's SelectedFilterId is the index into the items added below: 0 is All,
			// 1 is Purchased and 2 is Free, so reordering these items changes what each value
			// means.
			var cmbFilter = new ComboBox
			{
				Name = "cmbFilter",
				Width = 110,
				Height = 26,
				Padding = new Thickness(2, 0, 2, 0),
				Background = Brush.Parse("#FF3C3E4B"),
				Foreground = Brush.Parse("#FFEBE6E6"),
				VerticalAlignment = VerticalAlignment.Top,
				HorizontalAlignment = HorizontalAlignment.Left,
				Margin = new Thickness(24, 0, 24, 0),
				BorderBrush = Brush.Parse("Transparent"),
				HorizontalContentAlignment = HorizontalAlignment.Center,
				FontSize = 14
			};
			nameScope.Register("cmbFilter", cmbFilter);
			cmbFilter.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedFilterId") { Mode = BindingMode.TwoWay });
			var filterItems = new AvaloniaList<object>();
			foreach (var text in new[] { "All", "Purchased", "Free" })
			{
				filterItems.Add(new ComboBoxItem { Content = text, HorizontalContentAlignment = HorizontalAlignment.Center });
			}
			cmbFilter.ItemsSource = filterItems;
			filterPanel.Children.Add(cmbFilter);

			// Each edit of the text writes back to TextFilter through the two-way binding.
			var txtTextFilter = new TextBox
			{
				Name = "txtTextFilter",
				Width = 200,
				Height = 26,
				Watermark = "filter",
				Margin = new Thickness(37, 0, 0, 0),
				VerticalAlignment = VerticalAlignment.Top,
				HorizontalAlignment = HorizontalAlignment.Left,
				HorizontalContentAlignment = HorizontalAlignment.Center,
				Background = Brush.Parse("#FF3C3E4B"),
				FontSize = 14,
				Foreground = Brush.Parse("#FFFFFFFF")
			};
			nameScope.Register("txtTextFilter", txtTextFilter);
			// Sets the attached property on the TextBox, so the scroll viewer inside its template
			// hides its vertical bar.
			ScrollViewer.SetVerticalScrollBarVisibility(txtTextFilter, ScrollBarVisibility.Hidden);
			txtTextFilter.Bind(TextBox.TextProperty, new Binding("TextFilter") { Mode = BindingMode.TwoWay });
			filterPanel.Children.Add(txtTextFilter);

			// The template ignores both of its arguments and builds a fresh row control for each
			// item; the row's bindings then resolve against the item, which the list container
			// sets as its DataContext.
			var listboxItems = new ListBox
			{
				Name = "listboxItems",
				Width = 400,
				Margin = new Thickness(0, 4, 0, 0),
				Background = Brush.Parse("#FF171A21"),
				BorderBrush = Brush.Parse("Transparent"),
				ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildListItemTemplate())
			};
			nameScope.Register("listboxItems", listboxItems);
			Grid.SetRow(listboxItems, 1);
			// The whole list, including the current selection highlight, is hidden while
			// IsLoggedIn is false.
			listboxItems.Bind(IsVisibleProperty, new Binding("IsLoggedIn"));
			listboxItems.Bind(ItemsControl.ItemsSourceProperty, new Binding("Items"));
			// The two-way binding keeps SelectedItem and the list selection in step in both
			// directions, so setting SelectedItem in the view model also moves the highlight.
			listboxItems.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedItem") { Mode = BindingMode.TwoWay });
			leftGrid.Children.Add(listboxItems);

			// Starts hidden; nothing in this method binds or changes its visibility.
			var noPacksText = new TextBlock
			{
				Text = "You Have No Purchased BraleVias!",
				HorizontalAlignment = HorizontalAlignment.Center,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(0, 100, 0, 100),
				Foreground = Brush.Parse("#FFB9C2C7"),
				FontSize = 18,
				IsVisible = false
			};
			Grid.SetColumn(noPacksText, 0);
			leftGrid.Children.Add(noPacksText);

			var signInText = new TextBlock
			{
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(30, 80, 30, 80),
				Foreground = Brush.Parse("#FFFFFFFF"),
				FontSize = 16
			};
			// No row is set, so this text sits in row 0 on top of the filter bar; while it is
			// visible, its 80-pixel top and bottom margins count toward the height of that Auto
			// row.
			Grid.SetColumn(signInText, 0);
			signInText.Bind(TextBlock.TextProperty, new Binding("SignInState"));
			signInText.Bind(IsVisibleProperty, new Binding("IsVisibleSignInState"));
			leftGrid.Children.Add(signInText);

			// Right side: news and selected pack details
			var rightGrid = new Grid();
			Grid.SetColumn(rightGrid, 1);
			rootGrid.Children.Add(rightGrid);

			// A faint watermark image; as the first child of the single-cell right grid, it is
			// drawn beneath the news panel and the details added after it.
			var companyMark = new Image
			{
				Opacity = 0.03,
				Width = 360,
				Height = 360,
				HorizontalAlignment = HorizontalAlignment.Right,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(0, 150, 0, 0)
			};
			companyMark.Bind(Image.SourceProperty, new Binding("CompanyMarkImage"));
			rightGrid.Children.Add(companyMark);

			// The news panel and the details grid share the same grid cell and overlap;
			// NewsPanelVisible alone decides whether the news shows behind the details.
			var newsBorder = new Border
			{
				Background = Brush.Parse("#FF1B1D23"),
				Margin = new Thickness(0, 0, 20, 45),
				VerticalAlignment = VerticalAlignment.Stretch,
				CornerRadius = new CornerRadius(6),
				Padding = new Thickness(2)
			};
			newsBorder.Bind(IsVisibleProperty, new Binding("NewsPanelVisible"));
			rightGrid.Children.Add(newsBorder);

			var newsGrid = new Grid();
			newsBorder.Child = newsGrid;

			var infoImage = new Image
			{
				Opacity = 1,
				Width = 28,
				Height = 28,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Top,
				Margin = new Thickness(4, 4, 0, 0)
			};
			infoImage.Bind(Image.SourceProperty, new Binding("InfoImage"));
			newsGrid.Children.Add(infoImage);

			// The 30-pixel left margin keeps the scrolling news text clear of the 28-pixel info
			// icon at the top left of the same grid.
			var newsScroll = new ScrollViewer
			{
				Width = 280,
				Margin = new Thickness(30, 0, 0, 0)
			};
			newsGrid.Children.Add(newsScroll);

			var stackpanelNews = new StackPanel
			{
				Name = "stackpanelNews",
				Width = 260
			};
			nameScope.Register("stackpanelNews", stackpanelNews);
			newsScroll.Content = stackpanelNews;

			var newsTitle = new TextBlock
			{
				FontSize = 16,
				FontWeight = FontWeight.SemiBold,
				Foreground = Brush.Parse("#FFB9C2C7"),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(6, 6, 0, 0)
			};
			newsTitle.Bind(TextBlock.TextProperty, new Binding("News_Title"));
			stackpanelNews.Children.Add(newsTitle);

			var newsDescription = new TextBlock
			{
				FontSize = 14,
				HorizontalAlignment = HorizontalAlignment.Left,
				Foreground = Brush.Parse("#FF798287"),
				TextWrapping = TextWrapping.Wrap,
				Margin = new Thickness(14, 3, 30, 10)
			};
			newsDescription.Bind(TextBlock.TextProperty, new Binding("News_Description"));
			stackpanelNews.Children.Add(newsDescription);

			// Rows hold, top to bottom, the titles and checkbox, the action buttons, the download
			// status and the progress bars.
			var detailsGrid = new Grid
			{
				RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
				Margin = new Thickness(0, 30, 0, 30)
			};
			rightGrid.Children.Add(detailsGrid);

			var titlePanel = new StackPanel { Orientation = Orientation.Vertical };
			detailsGrid.Children.Add(titlePanel);

			var selectedTitle = new TextBlock
			{
				FontSize = 16,
				Foreground = Brush.Parse("#FFB9C2C7"),
				Margin = new Thickness(0)
			};
			selectedTitle.Bind(TextBlock.TextProperty, new Binding("SelectedTitle"));
			titlePanel.Children.Add(selectedTitle);

			var selectedTitle2 = new TextBlock
			{
				FontSize = 14,
				Foreground = Brush.Parse("#BBB9C2C7"),
				Margin = new Thickness(0)
			};
			selectedTitle2.Bind(TextBlock.TextProperty, new Binding("SelectedTitle2"));
			titlePanel.Children.Add(selectedTitle2);

			// Panel order follows the Add calls, not the names: SelectedTitle4 is shown before
			// SelectedTitle3.
			var selectedTitle4 = new TextBlock
			{
				FontSize = 12,
				Foreground = Brush.Parse("#BBB9C2C7"),
				Margin = new Thickness(0, 2, 0, 0)
			};
			selectedTitle4.Bind(TextBlock.TextProperty, new Binding("SelectedTitle4"));
			titlePanel.Children.Add(selectedTitle4);

			var selectedTitle3 = new TextBlock
			{
				FontSize = 12,
				Foreground = Brush.Parse("#BBB9C2C7"),
				Margin = new Thickness(0, 2, 0, 0)
			};
			selectedTitle3.Bind(TextBlock.TextProperty, new Binding("SelectedTitle3"));
			titlePanel.Children.Add(selectedTitle3);

			var chkAddToNewDB = new CheckBox
			{
				Name = "chkAddToNewDB",
				Content = "Add to New Databases",
				Margin = new Thickness(25, 11, 25, 11),
				BorderBrush = Brush.Parse("#77EBE6E6"),
				Foreground = Brush.Parse("#FFEBE6E6"),
				FontSize = 12
			};
			nameScope.Register("chkAddToNewDB", chkAddToNewDB);
			Grid.SetColumn(chkAddToNewDB, 0);
			ToolTip.SetTip(chkAddToNewDB, "When ON and a new Database is created inside ElveZo, it adds this BraleVia automatically.");
			chkAddToNewDB.Bind(ToggleButton.IsCheckedProperty, new Binding("AddToNewDB") { Mode = BindingMode.TwoWay });
			// IsVisibleLocalizeButton also controls the Download button and the remaining-state
			// text, so one flag shows or hides all three together.
			chkAddToNewDB.Bind(IsVisibleProperty, new Binding("IsVisibleLocalizeButton"));
			// Stored in this checkbox's own resources, so a lookup of HighlightBrush made from the
			// checkbox or its template resolves to this brush before any brush defined higher up.
			var highlightBrush = new SolidColorBrush();
			// A brush is not in the visual tree and has no DataContext of its own, so the binding
			// names the view model as its source (an anchor argument is ignored in Avalonia 11).
			highlightBrush.Bind(SolidColorBrush.ColorProperty, new Binding("CheckMarkColor") { Source = DataContext });
			chkAddToNewDB.Resources["HighlightBrush"] = highlightBrush;
			titlePanel.Children.Add(chkAddToNewDB);

			// Pack actions
			var actionsGrid = new Grid
			{
				Margin = new Thickness(0, 20, 0, 20),
				RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
				ColumnDefinitions = new ColumnDefinitions("Auto,Auto")
			};
			Grid.SetRow(actionsGrid, 1);
			detailsGrid.Children.Add(actionsGrid);

			// The button text comes from DownloadButtonText, and IsDownloadButtonEnabled controls
			// whether it can be clicked independently of its visibility.
			var btnDownload = new Button
			{
				Name = "btnDownload",
				Margin = new Thickness(0, 4, 0, 4),
				Padding = new Thickness(0),
				Background = Brush.Parse("#FF3C3E4B"),
				Foreground = Brush.Parse("White"),
				BorderBrush = Brush.Parse("Transparent"),
				Width = 90,
				Height = 28,
				HorizontalAlignment = HorizontalAlignment.Left
			};
			nameScope.Register("btnDownload", btnDownload);
			Grid.SetRow(btnDownload, 0);
			Grid.SetColumn(btnDownload, 0);
			ToolTip.SetTip(btnDownload, "Downloads the selected BraleVia to the default 'Local Path' set on the CPM Options Page");
			btnDownload.Bind(ContentControl.ContentProperty, new Binding("DownloadButtonText"));
			btnDownload.Bind(IsEnabledProperty, new Binding("IsDownloadButtonEnabled"));
			btnDownload.Bind(IsVisibleProperty, new Binding("IsVisibleLocalizeButton"));
			actionsGrid.Children.Add(btnDownload);

			var availableSpaceText = new TextBlock
			{
				Margin = new Thickness(10, 2, 10, 2),
				VerticalAlignment = VerticalAlignment.Center,
				FontSize = 11
			};
			Grid.SetRow(availableSpaceText, 1);
			Grid.SetColumn(availableSpaceText, 0);
			Grid.SetColumnSpan(availableSpaceText, 2);
			availableSpaceText.Bind(TextBlock.TextProperty, new Binding("AvailableSpace"));
			availableSpaceText.Bind(IsVisibleProperty, new Binding("IsVisibleAvailableSpace"));
			availableSpaceText.Bind(TextBlock.ForegroundProperty, new Binding("ColorAvailableSpace"));
			actionsGrid.Children.Add(availableSpaceText);

			var btnMove = new Button
			{
				Name = "btnMove",
				BorderBrush = Brush.Parse("Transparent"),
				Margin = new Thickness(0, 4, 0, 4),
				Padding = new Thickness(0),
				Background = Brush.Parse("#FF3C3E4B"),
				Foreground = Brush.Parse("White"),
				HorizontalAlignment = HorizontalAlignment.Left,
				Width = 90,
				Height = 28
			};
			nameScope.Register("btnMove", btnMove);
			Grid.SetRow(btnMove, 2);
			Grid.SetColumn(btnMove, 0);
			ToolTip.SetTip(btnMove, "Moves BraleVia to new local destination and updates path in all Databases also");
			btnMove.Bind(ContentControl.ContentProperty, new Binding("MoveButtonText"));
			btnMove.Bind(IsEnabledProperty, new Binding("IsMoveEnabled"));
			btnMove.Bind(IsVisibleProperty, new Binding("IsMoveVisible"));
			actionsGrid.Children.Add(btnMove);

			var remainingStateText = new TextBlock
			{
				Margin = new Thickness(4, 0, 4, 0),
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = Brush.Parse("#FFEBE6E6"),
				FontSize = 12
			};
			Grid.SetRow(remainingStateText, 0);
			Grid.SetColumn(remainingStateText, 1);
			remainingStateText.Bind(TextBlock.TextProperty, new Binding("RemainingState"));
			remainingStateText.Bind(IsVisibleProperty, new Binding("IsVisibleLocalizeButton"));
			actionsGrid.Children.Add(remainingStateText);

			var pathPanel = new StackPanel { Orientation = Orientation.Horizontal };
			Grid.SetRow(pathPanel, 2);
			Grid.SetColumn(pathPanel, 1);
			actionsGrid.Children.Add(pathPanel);

			// The wrapping width comes from WidthForSelectedPath, so a long path breaks into lines
			// at the width the view model gives.
			var txtLinkSelectedPath = new TextBlock
			{
				Name = "txtLinkSelectedPath",
				Margin = new Thickness(4, 0, 4, 0),
				VerticalAlignment = VerticalAlignment.Center,
				TextWrapping = TextWrapping.Wrap,
				Foreground = Brush.Parse("#FFEBE6E6"),
				FontSize = 12,
				Cursor = new Cursor(StandardCursorType.Hand)
			};
			nameScope.Register("txtLinkSelectedPath", txtLinkSelectedPath);
			Grid.SetRow(txtLinkSelectedPath, 1);
			Grid.SetColumn(txtLinkSelectedPath, 1);
			txtLinkSelectedPath.Bind(TextBlock.TextProperty, new Binding("SelectedPath"));
			txtLinkSelectedPath.Bind(WidthProperty, new Binding("WidthForSelectedPath"));
			pathPanel.Children.Add(txtLinkSelectedPath);

			var alertImage = new Image
			{
				Margin = new Thickness(4, 0, 4, 0),
				Width = 24,
				Height = 24
			};
			// The view model has no image of its own for the alert; the selected pack carries it.
			alertImage.Bind(Image.SourceProperty, new Binding("SelectedItem.AlertImg"));
			alertImage.Bind(IsVisibleProperty, new Binding("IsVisibleAlertImg"));
			pathPanel.Children.Add(alertImage);

			var btnBonusDownload = new Button
			{
				Name = "btnBonusDownload",
				Content = "Bonus Files",
				Margin = new Thickness(0, 4, 0, 4),
				Padding = new Thickness(0),
				Background = Brush.Parse("#FF3C3E4B"),
				Foreground = Brush.Parse("White"),
				HorizontalAlignment = HorizontalAlignment.Left,
				BorderBrush = Brush.Parse("Transparent"),
				Width = 90,
				Height = 28
			};
			nameScope.Register("btnBonusDownload", btnBonusDownload);
			Grid.SetRow(btnBonusDownload, 3);
			Grid.SetColumn(btnBonusDownload, 0);
			ToolTip.SetTip(btnBonusDownload, "Downloads the BraleVia Bonus locally");
			btnBonusDownload.Bind(IsVisibleProperty, new Binding("IsBonusEnabled"));
			// The binding resolves against the nearest ancestor Window, not the view model, so the
			// command is found only once this view sits inside a window that exposes OnBonusClick.
			btnBonusDownload.Bind(Button.CommandProperty, new Binding("OnBonusClick")
			{
				RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) }
			});
			actionsGrid.Children.Add(btnBonusDownload);

			var btnRemove = new Button
			{
				Name = "btnRemove",
				Content = "Remove",
				BorderBrush = Brush.Parse("Transparent"),
				Margin = new Thickness(0, 4, 0, 4),
				Padding = new Thickness(0),
				Background = Brush.Parse("#FF3C3E4B"),
				Foreground = Brush.Parse("White"),
				HorizontalAlignment = HorizontalAlignment.Left,
				Width = 90,
				Height = 28
			};
			nameScope.Register("btnRemove", btnRemove);
			Grid.SetRow(btnRemove, 4);
			Grid.SetColumn(btnRemove, 0);
			ToolTip.SetTip(btnRemove, "Deletes the BraleVia files from local location and resets it to be accessed from the Cloud again.");
			btnRemove.Bind(IsVisibleProperty, new Binding("IsRemoveEnabled"));
			actionsGrid.Children.Add(btnRemove);

			// Shares row 4, column 0 with Remove; the two overlap, and their own visibility flags
			// decide which one shows.
			var btnRelease = new Button
			{
				Name = "btnRelease",
				Content = "Release",
				BorderBrush = Brush.Parse("Transparent"),
				Margin = new Thickness(0, 4, 0, 4),
				Padding = new Thickness(0),
				Background = Brush.Parse("#FF3C3E4B"),
				Foreground = Brush.Parse("White"),
				HorizontalAlignment = HorizontalAlignment.Left,
				Width = 90,
				Height = 28
			};
			nameScope.Register("btnRelease", btnRelease);
			Grid.SetRow(btnRelease, 4);
			Grid.SetColumn(btnRelease, 0);
			ToolTip.SetTip(btnRelease, "Release the BraleVia to use it via the Cloud again instead of at a local path");
			btnRelease.Bind(IsVisibleProperty, new Binding("IsReleaseEnabled"));
			actionsGrid.Children.Add(btnRelease);

			// Download status
			var statusGrid = new Grid
			{
				Margin = new Thickness(0, 20, 0, 20),
				RowDefinitions = new RowDefinitions("Auto,Auto"),
				ColumnDefinitions = new ColumnDefinitions("Auto,Auto")
			};
			// The status grid and the progress grid below both depend on IsDownloadEnabled, so
			// they appear and disappear together.
			Grid.SetRow(statusGrid, 2);
			statusGrid.Bind(IsVisibleProperty, new Binding("IsDownloadEnabled"));
			detailsGrid.Children.Add(statusGrid);

			var downloadStatusText = new TextBlock
			{
				Foreground = Brush.Parse("#FFEBE6E6"),
				FontSize = 12
			};
			Grid.SetRow(downloadStatusText, 0);
			Grid.SetColumn(downloadStatusText, 0);
			downloadStatusText.Bind(TextBlock.TextProperty, new Binding("DownloadStatus"));
			statusGrid.Children.Add(downloadStatusText);

			var percentageLabel = new TextBlock
			{
				Text = "Percentage Complete ",
				Margin = new Thickness(0, 10, 0, 10),
				Foreground = Brush.Parse("#FFEBE6E6"),
				FontSize = 14
			};
			// The label and the value beside it share IsPercentageVisible, so they show together.
			Grid.SetRow(percentageLabel, 1);
			Grid.SetColumn(percentageLabel, 0);
			percentageLabel.Bind(IsVisibleProperty, new Binding("IsPercentageVisible"));
			statusGrid.Children.Add(percentageLabel);

			var percentageText = new TextBlock
			{
				Margin = new Thickness(10),
				Foreground = Brush.Parse("#FFEBE6E6"),
				FontSize = 14
			};
			Grid.SetRow(percentageText, 1);
			Grid.SetColumn(percentageText, 1);
			percentageText.Bind(TextBlock.TextProperty, new Binding("Percentage"));
			percentageText.Bind(IsVisibleProperty, new Binding("IsPercentageVisible"));
			statusGrid.Children.Add(percentageText);

			// Download progress
			var progressGrid = new Grid
			{
				RowDefinitions = new RowDefinitions("Auto,Auto"),
				ColumnDefinitions = new ColumnDefinitions("Auto,Auto")
			};
			Grid.SetRow(progressGrid, 3);
			progressGrid.Bind(IsVisibleProperty, new Binding("IsDownloadEnabled"));
			detailsGrid.Children.Add(progressGrid);

			var progressPanel = new StackPanel();
			Grid.SetColumn(progressPanel, 0);
			progressGrid.Children.Add(progressPanel);

			// Creates bars Progress1 to Progress6; for example, i = 3 gives a bar named Progress3
			// that is bound to ProgressValue3 and registered under that name, with a range of 0 to
			// 100.
			for (int i = 1; i <= 6; i++)
			{
				var progress = new ProgressBar
				{
					Name = "Progress" + i,
					Minimum = 0,
					Maximum = 100,
					Margin = new Thickness(0, 6, 0, 6),
					Width = 200,
					Foreground = Brush.Parse("#FFA6A893"),
					Background = Brush.Parse("Transparent"),
					BorderBrush = Brush.Parse("#FFA6A893"),
					BorderThickness = new Thickness(1)
				};
				progress.Bind(RangeBase.ValueProperty, new Binding("ProgressValue" + i));
				nameScope.Register(progress.Name, progress);
				progressPanel.Children.Add(progress);
			}

			// With no row set, the button sits in row 0 beside the column of bars.
			var btnPauseResume = new Button
			{
				Name = "btnPauseResume",
				BorderBrush = Brush.Parse("Transparent"),
				Margin = new Thickness(30, 0, 30, 0),
				Padding = new Thickness(0),
				Background = Brush.Parse("#FF3C3E4B"),
				Foreground = Brush.Parse("White"),
				Width = 80,
				Height = 28
			};
			nameScope.Register("btnPauseResume", btnPauseResume);
			Grid.SetColumn(btnPauseResume, 1);
			btnPauseResume.Bind(ContentControl.ContentProperty, new Binding("PauseResumeText"));
			btnPauseResume.Bind(IsEnabledProperty, new Binding("IsPauseEnabled"));
			progressGrid.Children.Add(btnPauseResume);

			var limitPanel = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Margin = new Thickness(40, 20, 40, 20)
			};
			Grid.SetRow(limitPanel, 1);
			Grid.SetColumn(limitPanel, 0);
			progressGrid.Children.Add(limitPanel);

			var limitLabel = new TextBlock
			{
				Text = "limit : ",
				VerticalAlignment = VerticalAlignment.Center,
				Foreground = Brush.Parse("#FFEBE6E6"),
				FontSize = 14
			};
			// The label and the combo box share LimitOpacity, so they dim together; only the combo
			// box is also disabled through IsLimitEnabled.
			limitLabel.Bind(OpacityProperty, new Binding("LimitOpacity"));
			limitPanel.Children.Add(limitLabel);

			var cmbLimit = new ComboBox
			{
				Name = "cmbLimit",
				Width = 60,
				Height = 24,
				Padding = new Thickness(6, 0, 6, 0),
				Background = Brush.Parse("#FF3C3E4B"),
				Foreground = Brush.Parse("#FFEBE6E6"),
				FontSize = 12,
				BorderBrush = Brush.Parse("Transparent"),
				HorizontalContentAlignment = HorizontalAlignment.Center
			};
			nameScope.Register("cmbLimit", cmbLimit);
			cmbLimit.Bind(IsEnabledProperty, new Binding("IsLimitEnabled"));
			cmbLimit.Bind(OpacityProperty, new Binding("LimitOpacity"));
			// SelectedLimitIndex is zero-based while the items show 1 to 6, so the shown number is
			// always the index plus one: index 2 shows "3".
			cmbLimit.Bind(SelectingItemsControl.SelectedIndexProperty, new Binding("SelectedLimitIndex") { Mode = BindingMode.TwoWay });
			var limitItems = new AvaloniaList<object>();
			for (int i = 1; i <= 6; i++)
			{
				limitItems.Add(new ComboBoxItem
				{
					Content = i.ToString(),
					Background = Brush.Parse("#FF3C3E4B"),
					Foreground = Brush.Parse("#FFEBE6E6"),
					HorizontalContentAlignment = HorizontalAlignment.Center
				});
			}
			cmbLimit.ItemsSource = limitItems;
			limitPanel.Children.Add(cmbLimit);

			// Attaching the scope to this view is what lets name lookups on the view find the
			// registered controls; Complete comes after the last registration.
			NameScope.SetNameScope(this, nameScope);
			nameScope.Complete();
		}

		/// <summary>
		/// Builds one row of the pack list; its DataContext is the row's CPItemViewModel. Pack image,
		/// title, description, tag with its status or alert image, and the Add, Relink and Update
		/// buttons. CreateItemTemplate (ManagerView.StyledLayout.cs) wraps this in a data template.
		/// </summary>
		private Control BuildListItemTemplate()
		{
			// The row colours are the item's own, set by the selection handler.
			var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto") };
			// Background and text colour are bound per item, so a row's highlight comes from its
			// CPItemViewModel and not from ListBox selection styling.
			row.Bind(Panel.BackgroundProperty, new Binding("SelectedItemBg"));

			var image = new Image
			{
				Width = 56,
				Height = 56,
				Margin = new Thickness(4),
				VerticalAlignment = VerticalAlignment.Center
			};
			image.Bind(Image.SourceProperty, new Binding("Image"));
			row.Children.Add(image);

			var textPanel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Margin = new Thickness(6, 4, 6, 4),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(textPanel, 1);
			row.Children.Add(textPanel);

			var title = new TextBlock { FontSize = 14, TextTrimming = TextTrimming.CharacterEllipsis };
			title.Bind(TextBlock.TextProperty, new Binding("Title"));
			title.Bind(TextBlock.ForegroundProperty, new Binding("SelectedItemFg"));
			textPanel.Children.Add(title);

			var description = new TextBlock { FontSize = 12, Opacity = 0.8, TextTrimming = TextTrimming.CharacterEllipsis };
			description.Bind(TextBlock.TextProperty, new Binding("Description"));
			description.Bind(TextBlock.ForegroundProperty, new Binding("SelectedItemFg"));
			textPanel.Children.Add(description);

			// TagImg is the status image of a localized pack, or the alert image when its folder
			// or files are missing; TagTip holds the full path.
			var tagPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
			tagPanel.Bind(ToolTip.TipProperty, new Binding("TagTip"));
			textPanel.Children.Add(tagPanel);

			var tagImage = new Image { Width = 14, Height = 14, VerticalAlignment = VerticalAlignment.Center };
			tagImage.Bind(Image.SourceProperty, new Binding("TagImg"));
			// The tag image hides through IsVisibleTagImg, while the tag text beside it always
			// stays in the panel.
			tagImage.Bind(IsVisibleProperty, new Binding("IsVisibleTagImg"));
			tagPanel.Children.Add(tagImage);

			var tag = new TextBlock { FontSize = 11, Foreground = Brush.Parse("#FF798287"), TextTrimming = TextTrimming.CharacterEllipsis };
			tag.Bind(TextBlock.TextProperty, new Binding("Tag"));
			tagPanel.Children.Add(tag);

			var buttonPanel = new StackPanel
			{
				Orientation = Orientation.Vertical,
				Margin = new Thickness(4),
				VerticalAlignment = VerticalAlignment.Center
			};
			Grid.SetColumn(buttonPanel, 2);
			row.Children.Add(buttonPanel);

			var btnAdd = BuildRowButton("Add", "IsAddButtonVisible", false);
			ToolTip.SetTip(btnAdd, "Adds this BraleVia to the Database open in ElveZo");
			// A pack already in ElveZo's database has its Add button disabled and dimmed.
			btnAdd.Bind(IsEnabledProperty, new Binding("IsAddButtonEnable"));
			// Binds to the item's own Opacity property, not the button's, so the item decides how
			// dimmed its Add button looks.
			btnAdd.Bind(OpacityProperty, new Binding("Opacity"));
			// A Click handler rather than a Command binding: Avalonia 11 makes no command from a
			// method that takes a string.
			btnAdd.Click += (sender, e) =>
			{
				// The closure reads the button's DataContext at click time, so a reused row sends
				// the SKU of the item it currently shows; a DataContext of any other type does
				// nothing.
				if (btnAdd.DataContext is CPItemViewModel item)
				{
					// This relies on MainWindow.Instance being set when the button is clicked.
					MainWindow.Instance.OnAddToDB(item.PacksItem.SKU);
				}
			};
			buttonPanel.Children.Add(btnAdd);

			// Relink and Update carry the alert image. Every caller sets their flags to false, so
			// they stay hidden and have no action of their own; the Move button relinks.
			buttonPanel.Children.Add(BuildRowButton("Relink", "IsRelinkButtonVisible", true));
			buttonPanel.Children.Add(BuildRowButton("Update", "IsUpdateButtonVisible", true));

			return row;
		}

		/// <summary>
		/// A small row button whose visibility follows visiblePath on the row's item, optionally
		/// with the item's alert image before the text.
		/// </summary>
		private static Button BuildRowButton(string text, string visiblePath, bool withAlertImg)
		{
			// With withAlertImg set, the item's AlertImg comes before the text, so the image
			// appears on the left.
			var content = new StackPanel { Orientation = Orientation.Horizontal };
			if (withAlertImg)
			{
				var alertImg = new Image { Width = 12, Height = 12, Margin = new Thickness(0, 0, 3, 0) };
				alertImg.Bind(Image.SourceProperty, new Binding("AlertImg"));
				content.Children.Add(alertImg);
			}
			content.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });

			var button = new Button
			{
				Content = content,
				Margin = new Thickness(0, 2, 0, 2),
				Padding = new Thickness(0),
				Background = Brush.Parse("#FF3C3E4B"),
				Foreground = Brush.Parse("White"),
				BorderBrush = Brush.Parse("Transparent"),
				HorizontalContentAlignment = HorizontalAlignment.Center,
				VerticalContentAlignment = VerticalAlignment.Center,
				FontSize = 12,
				Width = 64,
				Height = 24
			};
			// The path is resolved on the button's inherited DataContext, which is the row's item,
			// so each button follows its own flag on that item.
			button.Bind(IsVisibleProperty, new Binding(visiblePath));
			return button;
		}
	}
}
