/*
 * Builds the manager screen in code as a two-column grid: filter bar, pack list and sign-in
 * messages on the left; news, pack details, actions and download progress on the right. Most shown
 * or toggled values bind by name to a ManagerViewModel set as data context, and the styled entry
 * point adds template-part styles over that tree.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using PelreRel.ViewModels;

namespace PelreRel.Views
{
    public partial class ManagerView : UserControl
    {
        /// <summary>
        /// The second code-built layout: the same tree and names as BuildLayout (ManagerView.Layout.cs),
        /// which is the one the constructor calls. This one is not called.
        /// </summary>
        private void InitializeStyledComponent()
        {
            // Builds the content tree and its name scope first; the styles below then match those
            // controls and the parts inside their templates.
            this.InitializeComponent();

            Background = Brush.Parse("#FF272A31");

            HorizontalContentAlignment = HorizontalAlignment.Center;

            this.Styles.Add(new Style(x => x.OfType<VirtualizingStackPanel>())
            {
                Setters = { new Setter(Panel.BackgroundProperty, Brush.Parse("#FF171A21")) }
            });
           
            this.Styles.Add(new Style(x => x.OfType<Button>().Class("Round").Template().OfType<ContentPresenter>())
            {
                Setters = { new Setter(ContentPresenter.CornerRadiusProperty, new CornerRadius(4, 4, 4, 4)) }
            });
            
            
            // Applies only while the pointer is over a check box, recoloring the template part
            // named "border".
            this.Styles.Add(new Style(x => x.OfType<CheckBox>().Class(":pointerover").Template().OfType<Border>().Name("border"))
            {
                Setters = { new Setter(Border.BorderBrushProperty, Brush.Parse("#AAEBE6E6")) },
            });
            this.Styles.Add(new Style(x => x.OfType<CheckBox>().Template().OfType<Border>().Name("border"))
            {
                Setters = { new Setter(Border.CornerRadiusProperty, new CornerRadius(2, 2, 2, 2)) },
            });
            this.Styles.Add(new Style(x => x.OfType<CheckBox>().Template().OfType<Avalonia.Controls.Shapes.Path>().Name("checkMark"))
            {
                Setters = { new Setter(Avalonia.Controls.Shapes.Path.FillProperty, Brush.Parse("#EEEBE6E6")) },
            });
            this.Styles.Add(new Style(x => x.OfType<ComboBox>().Template().OfType<Popup>().Child().OfType<Border>())
            {
                Setters = { new Setter(Border.BackgroundProperty, Brush.Parse("#FF1B1D23")) },
            });
        }

        /// <summary>
        /// Bindings without a source resolve against the new ManagerViewModel. The highlight brush
        /// is given that view model as its explicit Source. btnRemove and btnRelease share row 4,
        /// column 0, so their visibility bindings decide which one shows. Named controls are
        /// registered, attached to this view, then the scope is completed.
        /// </summary>
        private void InitializeComponent()
        {
            DataContext = new ManagerViewModel();

            var nameScope = new NameScope();

            // Left column: filter bar, pack list and sign-in messages
            var cmbFilter = new ComboBox
            {
                Width = 110,
                Height = 26,
                Padding = new Thickness(2, 0, 2, 0),
                Background = Brush.Parse("#FF3C3E4B"),
                Name = "cmbFilter",
                Foreground = Brush.Parse("#FFEBE6E6"),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(24, 0, 24, 0),
                [!ComboBox.SelectedIndexProperty] = new Binding("SelectedFilterId", BindingMode.TwoWay),
                BorderBrush = Brush.Parse("Transparent"),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                FontSize = 14,
                ItemsSource = new AvaloniaList<object>
                {
                    new ComboBoxItem { Content = "All", HorizontalContentAlignment = HorizontalAlignment.Center },
                    new ComboBoxItem { Content = "Purchased", HorizontalContentAlignment = HorizontalAlignment.Center },
                    new ComboBoxItem { Content = "Free", HorizontalContentAlignment = HorizontalAlignment.Center },
                },
            };

            var txtTextFilter = new TextBox
            {
                Name = "txtTextFilter",
                Width = 200,
                Height = 26,
                [ScrollViewer.VerticalScrollBarVisibilityProperty] = ScrollBarVisibility.Hidden,
                Watermark = "filter",
                Margin = new Thickness(37, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Left,
                HorizontalContentAlignment = HorizontalAlignment.Center,
                [!TextBox.TextProperty] = new Binding("TextFilter", BindingMode.TwoWay),
                Background = Brush.Parse("#FF3C3E4B"),
                FontSize = 14,
                Foreground = Brush.Parse("#FFFFFFFF"),
            };

            var filterPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                [Grid.RowProperty] = 0,
                Children = { cmbFilter, txtTextFilter },
            };

            var listboxItems = new ListBox
            {
                [Grid.RowProperty] = 1,
                Width = 400,
                [!Visual.IsVisibleProperty] = new Binding("IsLoggedIn"),
                Name = "listboxItems",
                Margin = new Thickness(0, 4, 0, 0),
                Background = Brush.Parse("#FF171A21"),
                BorderBrush = Brush.Parse("Transparent"),
                [!ListBox.ItemsSourceProperty] = new Binding("Items"),
                [!ListBox.SelectedItemProperty] = new Binding("SelectedItem", BindingMode.TwoWay),
                ItemTemplate = CreateItemTemplate(),
            };

            var noPurchasedText = new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                Text = "You Have No Purchased BraleVias!",
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 100, 0, 100),
                Foreground = Brush.Parse("#FFB9C2C7"),
                FontSize = 18,
                IsVisible = false,
            };

            var signInStateText = new TextBlock
            {
                [Grid.ColumnProperty] = 0,
                [!TextBlock.TextProperty] = new Binding("SignInState"),
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(30, 80, 30, 80),
                Foreground = Brush.Parse("#FFFFFFFF"),
                FontSize = 16,
                [!Visual.IsVisibleProperty] = new Binding("IsVisibleSignInState"),
            };

            var leftGrid = new Grid
            {
                Width = 440,
                RowDefinitions = new RowDefinitions("Auto,*"),
                Children = { filterPanel, listboxItems, noPurchasedText, signInStateText },
            };

            // Right column: watermark, news panel and pack details
            var companyMarkImage = new Image
            {
                [!Image.SourceProperty] = new Binding("CompanyMarkImage"),
                Opacity = 0.03,
                Width = 360,
                Height = 360,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 150, 0, 0),
            };

            var infoImage = new Image
            {
                [!Image.SourceProperty] = new Binding("InfoImage"),
                Opacity = 1,
                Width = 28,
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(4, 4, 0, 0),
            };

            var stackpanelNews = new StackPanel
            {
                Width = 260,
                Name = "stackpanelNews",
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("News_Title"),
                        FontSize = 16,
                        FontWeight = FontWeight.SemiBold,
                        Foreground = Brush.Parse("#FFB9C2C7"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(6, 6, 0, 0),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("News_Description"),
                        FontSize = 14,
                        HorizontalAlignment = HorizontalAlignment.Left,
                        Foreground = Brush.Parse("#FF798287"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(14, 3, 30, 10),
                    },
                },
            };

            var newsBorder = new Border
            {
                Background = Brush.Parse("#FF1B1D23"),
                Margin = new Thickness(0, 0, 20, 45),
                VerticalAlignment = VerticalAlignment.Stretch,
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Padding = new Thickness(2, 2, 2, 2),
                [!Visual.IsVisibleProperty] = new Binding("NewsPanelVisible"),
                Child = new Grid
                {
                    Children =
                    {
                        infoImage,
                        new ScrollViewer
                        {
                            Width = 280,
                            Margin = new Thickness(30, 0, 0, 0),
                            Content = stackpanelNews,
                        },
                    },
                },
            };

            var chkAddToNewDB = new CheckBox
            {
                Content = "Add to New Databases",
                [Grid.ColumnProperty] = 0,
                Margin = new Thickness(25, 11, 25, 11),
                [ToolTip.TipProperty] = "When ON and a new Database is created inside BaseHead, it adds this BraleVia automatically.",
                [!CheckBox.IsCheckedProperty] = new Binding("AddToNewDB", BindingMode.TwoWay),
                BorderBrush = Brush.Parse("#77EBE6E6"),
                [!Visual.IsVisibleProperty] = new Binding("IsVisibleLocalizeButton"),
                Foreground = Brush.Parse("#FFEBE6E6"),
                FontSize = 12,
                Name = "chkAddToNewDB",
            };
            var highlightBrush = new SolidColorBrush();
            highlightBrush.Bind(SolidColorBrush.ColorProperty, new Binding("CheckMarkColor") { Source = DataContext });
            chkAddToNewDB.Resources = new ResourceDictionary { ["HighlightBrush"] = highlightBrush };

            var titlePanel = new StackPanel
            {
                Orientation = Orientation.Vertical,
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedTitle"),
                        FontSize = 16,
                        Foreground = Brush.Parse("#FFB9C2C7"),
                        Margin = new Thickness(0, 0, 0, 0),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedTitle2"),
                        FontSize = 14,
                        Foreground = Brush.Parse("#BBB9C2C7"),
                        Margin = new Thickness(0, 0, 0, 0),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedTitle4"),
                        FontSize = 12,
                        Foreground = Brush.Parse("#BBB9C2C7"),
                        Margin = new Thickness(0, 2, 0, 0),
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("SelectedTitle3"),
                        FontSize = 12,
                        Foreground = Brush.Parse("#BBB9C2C7"),
                        Margin = new Thickness(0, 2, 0, 0),
                    },
                    chkAddToNewDB,
                },
            };

            var btnDownload = new Button
            {
                [!Button.ContentProperty] = new Binding("DownloadButtonText"),
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 0,
                [!InputElement.IsEnabledProperty] = new Binding("IsDownloadButtonEnabled"),
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(0, 0, 0, 0),
                Name = "btnDownload",
                [ToolTip.TipProperty] = "Downloads the selected BraleVia to the default 'Local Path' set on the CPM Options Page",
                Background = Brush.Parse("#FF3C3E4B"),
                Foreground = Brush.Parse("White"),
                [!Visual.IsVisibleProperty] = new Binding("IsVisibleLocalizeButton"),
                BorderBrush = Brush.Parse("Transparent"),
                Width = 90,
                Height = 28,
                HorizontalAlignment = HorizontalAlignment.Left,
            };

            var availableSpaceText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("AvailableSpace"),
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 0,
                [Grid.ColumnSpanProperty] = 2,
                Margin = new Thickness(10, 2, 10, 2),
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("IsVisibleAvailableSpace"),
                [!TextBlock.ForegroundProperty] = new Binding("ColorAvailableSpace"),
                FontSize = 11,
            };

            var btnMove = new Button
            {
                [!Button.ContentProperty] = new Binding("MoveButtonText"),
                [Grid.RowProperty] = 2,
                [Grid.ColumnProperty] = 0,
                [!InputElement.IsEnabledProperty] = new Binding("IsMoveEnabled"),
                BorderBrush = Brush.Parse("Transparent"),
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(0, 0, 0, 0),
                Name = "btnMove",
                [!Visual.IsVisibleProperty] = new Binding("IsMoveVisible"),
                Background = Brush.Parse("#FF3C3E4B"),
                Foreground = Brush.Parse("White"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 90,
                Height = 28,
                [ToolTip.TipProperty] = "Moves BraleVia to new local destination and updates path in all Databases also",
            };

            var remainingStateText = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("RemainingState"),
                [Grid.RowProperty] = 0,
                [Grid.ColumnProperty] = 1,
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [!Visual.IsVisibleProperty] = new Binding("IsVisibleLocalizeButton"),
                Foreground = Brush.Parse("#FFEBE6E6"),
                FontSize = 12,
            };

            var txtLinkSelectedPath = new TextBlock
            {
                [!TextBlock.TextProperty] = new Binding("SelectedPath"),
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 1,
                Margin = new Thickness(4, 0, 4, 0),
                VerticalAlignment = VerticalAlignment.Center,
                [!TextBlock.WidthProperty] = new Binding("WidthForSelectedPath"),
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brush.Parse("#FFEBE6E6"),
                FontSize = 12,
                Cursor = new Cursor(StandardCursorType.Hand),
                Name = "txtLinkSelectedPath",
            };

            var selectedPathPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                [Grid.RowProperty] = 2,
                [Grid.ColumnProperty] = 1,
                Children =
                {
                    txtLinkSelectedPath,
                    new Image
                    {
                        [!Image.SourceProperty] = new Binding("SelectedItem.AlertImg"),
                        Margin = new Thickness(4, 0, 4, 0),
                        Width = 24,
                        Height = 24,
                        [!Visual.IsVisibleProperty] = new Binding("IsVisibleAlertImg"),
                    },
                },
            };

            var btnBonusDownload = new Button
            {
                Content = "Bonus Files",
                [Grid.RowProperty] = 3,
                [Grid.ColumnProperty] = 0,
                [!Visual.IsVisibleProperty] = new Binding("IsBonusEnabled"),
                [!Button.CommandProperty] = new Binding("OnBonusClick")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Window) },
                },
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(0, 0, 0, 0),
                Name = "btnBonusDownload",
                [ToolTip.TipProperty] = "Downloads the BraleVia Bonus locally",
                Background = Brush.Parse("#FF3C3E4B"),
                Foreground = Brush.Parse("White"),
                HorizontalAlignment = HorizontalAlignment.Left,
                BorderBrush = Brush.Parse("Transparent"),
                Width = 90,
                Height = 28,
            };

            var btnRemove = new Button
            {
                Content = "Remove",
                [Grid.RowProperty] = 4,
                [Grid.ColumnProperty] = 0,
                [!Visual.IsVisibleProperty] = new Binding("IsRemoveEnabled"),
                BorderBrush = Brush.Parse("Transparent"),
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(0, 0, 0, 0),
                Name = "btnRemove",
                [ToolTip.TipProperty] = "Deletes the BraleVia files from local location and resets it to be accessed from the Cloud again.",
                Background = Brush.Parse("#FF3C3E4B"),
                Foreground = Brush.Parse("White"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 90,
                Height = 28,
            };

            var btnRelease = new Button
            {
                Content = "Release",
                [Grid.RowProperty] = 4,
                [Grid.ColumnProperty] = 0,
                [!Visual.IsVisibleProperty] = new Binding("IsReleaseEnabled"),
                BorderBrush = Brush.Parse("Transparent"),
                Margin = new Thickness(0, 4, 0, 4),
                Padding = new Thickness(0, 0, 0, 0),
                Name = "btnRelease",
                [ToolTip.TipProperty] = "Release the BraleVia to use it via the Cloud again instead of at a local path",
                Background = Brush.Parse("#FF3C3E4B"),
                Foreground = Brush.Parse("White"),
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = 90,
                Height = 28,
            };

            var actionsGrid = new Grid
            {
                [Grid.RowProperty] = 1,
                Margin = new Thickness(0, 20, 0, 20),
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                Children =
                {
                    btnDownload,
                    availableSpaceText,
                    btnMove,
                    remainingStateText,
                    selectedPathPanel,
                    btnBonusDownload,
                    btnRemove,
                    btnRelease,
                },
            };

            var downloadStatusGrid = new Grid
            {
                [Grid.RowProperty] = 2,
                Margin = new Thickness(0, 20, 0, 20),
                [!Visual.IsVisibleProperty] = new Binding("IsDownloadEnabled"),
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                Children =
                {
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("DownloadStatus"),
                        [Grid.RowProperty] = 0,
                        [Grid.ColumnProperty] = 0,
                        Foreground = Brush.Parse("#FFEBE6E6"),
                        FontSize = 12,
                    },
                    new TextBlock
                    {
                        Text = "Percentage Complete ",
                        [Grid.RowProperty] = 1,
                        [Grid.ColumnProperty] = 0,
                        Margin = new Thickness(0, 10, 0, 10),
                        [!Visual.IsVisibleProperty] = new Binding("IsPercentageVisible"),
                        Foreground = Brush.Parse("#FFEBE6E6"),
                        FontSize = 14,
                    },
                    new TextBlock
                    {
                        [!TextBlock.TextProperty] = new Binding("Percentage"),
                        [Grid.RowProperty] = 1,
                        [Grid.ColumnProperty] = 1,
                        Margin = new Thickness(10, 10, 10, 10),
                        [!Visual.IsVisibleProperty] = new Binding("IsPercentageVisible"),
                        Foreground = Brush.Parse("#FFEBE6E6"),
                        FontSize = 14,
                    },
                },
            };

            var progress1 = CreateProgressBar("Progress1", "ProgressValue1");
            var progress2 = CreateProgressBar("Progress2", "ProgressValue2");
            var progress3 = CreateProgressBar("Progress3", "ProgressValue3");
            var progress4 = CreateProgressBar("Progress4", "ProgressValue4");
            var progress5 = CreateProgressBar("Progress5", "ProgressValue5");
            var progress6 = CreateProgressBar("Progress6", "ProgressValue6");

            var progressPanel = new StackPanel
            {
                [Grid.ColumnProperty] = 0,
                Children = { progress1, progress2, progress3, progress4, progress5, progress6 },
            };

            var btnPauseResume = new Button
            {
                [!Button.ContentProperty] = new Binding("PauseResumeText"),
                [Grid.ColumnProperty] = 1,
                [!InputElement.IsEnabledProperty] = new Binding("IsPauseEnabled"),
                BorderBrush = Brush.Parse("Transparent"),
                Margin = new Thickness(30, 0, 30, 0),
                Padding = new Thickness(0, 0, 0, 0),
                Name = "btnPauseResume",
                Background = Brush.Parse("#FF3C3E4B"),
                Foreground = Brush.Parse("White"),
                Width = 80,
                Height = 28,
            };

            var cmbLimit = new ComboBox
            {
                Width = 60,
                Height = 24,
                Padding = new Thickness(6, 0, 6, 0),
                Background = Brush.Parse("#FF3C3E4B"),
                Name = "cmbLimit",
                [!InputElement.IsEnabledProperty] = new Binding("IsLimitEnabled"),
                [!Visual.OpacityProperty] = new Binding("LimitOpacity"),
                [!ComboBox.SelectedIndexProperty] = new Binding("SelectedLimitIndex", BindingMode.TwoWay),
                Foreground = Brush.Parse("#FFEBE6E6"),
                FontSize = 12,
                BorderBrush = Brush.Parse("Transparent"),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                ItemsSource = new AvaloniaList<object>
                {
                    CreateLimitItem("1"),
                    CreateLimitItem("2"),
                    CreateLimitItem("3"),
                    CreateLimitItem("4"),
                    CreateLimitItem("5"),
                    CreateLimitItem("6"),
                },
            };

            var limitPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                [Grid.RowProperty] = 1,
                [Grid.ColumnProperty] = 0,
                Margin = new Thickness(40, 20, 40, 20),
                Children =
                {
                    new TextBlock
                    {
                        Text = "limit : ",
                        VerticalAlignment = VerticalAlignment.Center,
                        [!Visual.OpacityProperty] = new Binding("LimitOpacity"),
                        Foreground = Brush.Parse("#FFEBE6E6"),
                        FontSize = 14,
                    },
                    cmbLimit,
                },
            };

            var progressGrid = new Grid
            {
                [Grid.RowProperty] = 3,
                RowDefinitions = new RowDefinitions("Auto,Auto"),
                ColumnDefinitions = new ColumnDefinitions("Auto,Auto"),
                [!Visual.IsVisibleProperty] = new Binding("IsDownloadEnabled"),
                Children = { progressPanel, btnPauseResume, limitPanel },
            };

            var detailsGrid = new Grid
            {
                RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto"),
                Margin = new Thickness(0, 30, 0, 30),
                Children = { titlePanel, actionsGrid, downloadStatusGrid, progressGrid },
            };

            var rightGrid = new Grid
            {
                [Grid.ColumnProperty] = 1,
                Children = { companyMarkImage, newsBorder, detailsGrid },
            };

            var rootGrid = new Grid
            {
                Margin = new Thickness(8, 20, 0, 10),
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { leftGrid, rightGrid },
            };

            Content = rootGrid;

            nameScope.Register("cmbFilter", cmbFilter);
            nameScope.Register("txtTextFilter", txtTextFilter);
            nameScope.Register("listboxItems", listboxItems);
            nameScope.Register("stackpanelNews", stackpanelNews);
            nameScope.Register("chkAddToNewDB", chkAddToNewDB);
            nameScope.Register("btnDownload", btnDownload);
            nameScope.Register("btnMove", btnMove);
            nameScope.Register("txtLinkSelectedPath", txtLinkSelectedPath);
            nameScope.Register("btnBonusDownload", btnBonusDownload);
            nameScope.Register("btnRemove", btnRemove);
            nameScope.Register("btnRelease", btnRelease);
            nameScope.Register("Progress1", progress1);
            nameScope.Register("Progress2", progress2);
            nameScope.Register("Progress3", progress3);
            nameScope.Register("Progress4", progress4);
            nameScope.Register("Progress5", progress5);
            nameScope.Register("Progress6", progress6);
            nameScope.Register("btnPauseResume", btnPauseResume);
            nameScope.Register("cmbLimit", cmbLimit);

            NameScope.SetNameScope(this, nameScope);
            nameScope.Complete();
        }

        /// <summary>
        /// The value binds by path within 0 to 100, so a ProgressValue3 of 50 fills half of
        /// Progress3.
        /// </summary>
        private static ProgressBar CreateProgressBar(string name, string valuePath)
        {
            return new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                [!ProgressBar.ValueProperty] = new Binding(valuePath),
                Name = name,
                Margin = new Thickness(0, 6, 0, 6),
                Width = 200,
                Foreground = Brush.Parse("#FFA6A893"),
                Background = Brush.Parse("Transparent"),
                BorderBrush = Brush.Parse("#FFA6A893"),
                BorderThickness = new Thickness(1, 1, 1, 1),
            };
        }

        /// <summary>
        /// The pack list's row template; BuildListItemTemplate (ManagerView.Layout.cs) builds each row.
        /// </summary>
        private IDataTemplate CreateItemTemplate()
        {
            // Ignores item and scope; each row gets a new tree, and its bindings resolve against
            // that row's item.
            return new FuncDataTemplate<CPItemViewModel>((item, scope) => BuildListItemTemplate());
        }

        /// <summary>
        /// The six choices run "1" to "6", so SelectedLimitIndex is one less than the shown number.
        /// </summary>
        private static ComboBoxItem CreateLimitItem(string text)
        {
            return new ComboBoxItem
            {
                Content = text,
                Background = Brush.Parse("#FF3C3E4B"),
                Foreground = Brush.Parse("#FFEBE6E6"),
                HorizontalContentAlignment = HorizontalAlignment.Center,
            };
        }


    }
}
