/*
 * Backs the manager screen for BraleVia packs, where the user localizes, moves, removes or
 * releases the selected pack and reads news items. The constructor builds the layout, looks
 * controls up by name and attaches their handlers, then publishes the view through the static
 * Instance. Each button handler reads and writes the shared singleton ManagerViewModel.Instance,
 * chiefly its SelectedItem and that item's PacksItem. Release and Remove both confirm with a
 * dialog, delete the local files, reset the view model to the not-localized state, save the item
 * and tell the server and the pipe peer. List pointer and key events refresh the selection only
 * when the chosen SKU differs from _prevSelItem.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using PelreRel.DTO;
using PelreRel.Enums;
using PelreRel.Services;
using PelreRel.ViewModels;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace PelreRel.Views
{
    public partial class ManagerView : UserControl
    {
        private List<string> wfCacheUrls = new List<string>();
        private List<string> destWfCachePaths = new List<string>();
        private List<ProgressBar> progressBars = new List<ProgressBar>();
        /// <summary>
        /// Assigned as the last step of the constructor, so it stays null until a view has wired
        /// every control and handler.
        /// </summary>
        public static ManagerView Instance;
        /// <summary>
        /// ArrayList stores untyped objects, so any reader must cast the entries it takes out.
        /// </summary>
        public ArrayList _threads = new ArrayList();
        public ArrayList _instances = new ArrayList();
        public List<FileConverter> _converterInstances = new List<FileConverter>();
        private object _lockObject = new object();
        private int _activeDownloadCount;
        private int _totalFileCount;
        private int _nowFileCount;
        private string FullDbPath = "";
        private string CurDownloadPath = "";
        private bool _isCancelled;
        private CPItemViewModel _download_item = null;
        private bool _isDiskFull;
        private CPItemViewModel _prevSelItem = null;
        private ListBox listCPItem;
        private StackPanel StackPanelNews;

        public ManagerView()
        {
            // The tree is built in code (ManagerView.Layout.cs) and its names are registered in this
            // view's NameScope, so the lookups below find them.
            BuildLayout();
            // Six progress bars are collected in a fixed order, so an index into progressBars maps
            // to Progress1 through Progress6.
            progressBars.Add(this.FindControl<ProgressBar>("Progress1"));
            progressBars.Add(this.FindControl<ProgressBar>("Progress2"));
            progressBars.Add(this.FindControl<ProgressBar>("Progress3"));
            progressBars.Add(this.FindControl<ProgressBar>("Progress4"));
            progressBars.Add(this.FindControl<ProgressBar>("Progress5"));
            progressBars.Add(this.FindControl<ProgressBar>("Progress6"));
            // Handlers are attached once, here, so each click runs its handler a single time for
            // the life of the view.
            this.FindControl<Button>("btnDownload").Click += BtnDownload_Click;
            this.FindControl<Button>("btnMove").Click += BtnMove_Click;
            this.FindControl<Button>("btnRemove").Click += BtnRemove_Click;
            this.FindControl<Button>("btnRelease").Click += BtnRelease_Click;
            this.FindControl<Button>("btnPauseResume").Click += BtnPauseResume_Click;
            listCPItem = this.FindControl<ListBox>("listboxItems");
            listCPItem.KeyUp += ListCPItem_KeyUp;
            listCPItem.PointerReleased += ListCPItem_PointerReleased;
            // Passing true for handledEventsToo runs the handler even after a child element has
            // already marked the pointer release as handled.
            this.FindControl<TextBlock>("txtLinkSelectedPath").AddHandler(InputElement.PointerReleasedEvent,
            TxtLinkSelectedPath_PointerReleased, Avalonia.Interactivity.RoutingStrategies.Bubble, true);
            this.FindControl<CheckBox>("chkAddToNewDB").Click += ChkAddToNewDB_Click;
            this.FindControl<ComboBox>("cmbLimit").SelectionChanged += Limit_SelectionChanged;
            // The index is set only after Limit_SelectionChanged is attached to cmbLimit; being
            // zero-based, 3 picks the fourth limit entry.
            ManagerViewModel.Instance.SelectedLimitIndex = 3;
            StackPanelNews = this.FindControl<StackPanel>("stackpanelNews");
            Instance = this;
        }

        /// <summary>
        /// Each call appends two TextBlocks, the title and then its description, and nothing here
        /// removes them, so the panel grows with every item. StackPanelNews is set in the
        /// constructor, so this must run after construction.
        /// </summary>
        public void AddNews(string title, string desc)
        {
            // The colour bytes are alpha, red, green and blue; alpha 255 makes the text opaque.
            var titleText = new TextBlock()
            {
                Text = title,
                FontSize = 16,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = new SolidColorBrush(new Avalonia.Media.Color(255, 185, 194, 199)),
                TextWrapping = TextWrapping.Wrap
            };
            titleText.Margin = new Avalonia.Thickness(6, 6, 0, 0);
            // The description is smaller and darker than its title, and its left margin of 14
            // against the title's 6 indents it under the title.
            var descText = new TextBlock()
            {
                Text = desc,
                FontSize = 14,
                FontWeight = Avalonia.Media.FontWeight.SemiBold,
                Foreground = new SolidColorBrush(new Avalonia.Media.Color(255, 121, 130, 135)),
                TextWrapping = TextWrapping.Wrap
            };
            descText.Margin = new Avalonia.Thickness(14, 3, 30, 10);
            StackPanelNews.Children.Add(titleText);
            StackPanelNews.Children.Add(descText);
        }

        /// <summary>
        /// Opens the selected pack's download folder, but only when the path is non-empty and the
        /// directory still exists; otherwise the click does nothing.
        /// </summary>
        private void TxtLinkSelectedPath_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            if (ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath != null && ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath != string.Empty)
            {
                if (Directory.Exists(ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath))
                {
                    // The value handed to OpenUrl is a local folder path, not a web address.
                    Assistant.OpenUrl(ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath);
                }
            }
        }

        /// <summary>
        /// Returns the selected pack to cloud streaming. Nothing happens unless the user answers
        /// Yes in the dialog.
        /// </summary>
        private async void BtnRelease_Click(object sender, RoutedEventArgs e)
        {
            var warningMessageBoxStandardWindow = MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
            {
                ButtonDefinitions = ButtonEnum.YesNo,
                ContentTitle = "Release to the Cloud.",
                ContentHeader = "Release this BraleVia back to it's Cloud Location?",
                ContentMessage = "This will Revert this BraleVia back to it's Online Streaming paths and Delete the files stored Locally.",
                Style = Style.DarkMode,
                Icon = Icon.Question
            });
            var result = await warningMessageBoxStandardWindow.ShowDialog(MainWindow.Instance);
            if (result == ButtonResult.Yes)
            {
                // The path is read before the reset below clears downloadpath, so DeleteFiles
                // still receives the real folder.
                string path = ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath;
                try
                {
                    // Files are deleted before any state changes. DeleteFiles logs its own
                    // failures, and an error in a later step is logged by the catch below.
                    Assistant.DeleteFiles(path, false);
                    // These flags put the screen back into the not-localized state: Localize is
                    // offered again and Move, Remove and Release are turned off.
                    ManagerViewModel.Instance.DownloadButtonText = "Localize";
                    ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
                    ManagerViewModel.Instance.IsVisibleAvailableSpace = true;
                    ManagerViewModel.Instance.IsDownloadEnabled = true;
                    ManagerViewModel.Instance.SelectedPath = "";
                    ManagerViewModel.Instance.IsMoveVisible = false;
                    ManagerViewModel.Instance.IsRemoveEnabled = false;
                    ManagerViewModel.Instance.IsReleaseEnabled = false;
                    ManagerViewModel.Instance.SelectedItem.IsRelinkButtonVisible = false;
                    ManagerViewModel.Instance.SelectedItem.IsUpdateButtonVisible = false;
                    ManagerViewModel.Instance.SelectedItem.IsAddButtonVisible = true;
                    // FirstOrDefault returns null when the selected SKU is missing from the
                    // purchased list; the tag then shows no date, and the database, server and
                    // host updates below still run.
                    var dtPurchased = WPServer.Instance.Purchased_Items.bralevias.Where(x => x.SKU == ManagerViewModel.Instance.SelectedItem.PacksItem.SKU).FirstOrDefault()?.date_purchased;
                    ManagerViewModel.Instance.SelectedItem.Tag = "Purchased: " + dtPurchased?.ToShortDateString();
                    ManagerViewModel.Instance.SelectedItem.TagTip = "";
                    ManagerViewModel.Instance.SelectedItem.IsVisibleTagImg = false;
                    ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath = "";
                    // The count goes up before the database and server calls, so both receive the
                    // new value. For example, a count of 2 becomes 3, and "3" is what is saved,
                    // sent and shown as RemainingState.
                    ManagerViewModel.Instance.SelectedItem.PacksItem.download_count++;
                    DatabaseManager.Instance.UpdateCPItemInDB(ManagerViewModel.Instance.SelectedItem.PacksItem);
                    // Empty strings are sent for the path arguments, so the server records the
                    // pack as having no local download.
                    WPServer.Instance.UpdateDownloadPath(SignInViewModel.Instance.Setting.User_Id, ManagerViewModel.Instance.SelectedItem.PacksItem.SKU, "", ManagerViewModel.Instance.SelectedItem.PacksItem.download_count.ToString(), "");
                    ManagerViewModel.Instance.RemainingState = ManagerViewModel.Instance.SelectedItem.PacksItem.download_count.ToString();
                    string sku = ManagerViewModel.Instance.SelectedItem.PacksItem.SKU;
                    // The URL is the base URL, the SKU prefix and the SKU joined by slashes, in
                    // the form base/prefix/sku.
                    var mediaUrl = Assistant.GetCorrectUrl() + "/" + Assistant.GetPrefixFromSKU(sku) + "/" + sku;
                    // The message joins three fields with ":::" in this form:
                    // RESPONSE_RELEASE:::sku:::mediaUrl.
                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_RELEASE.ToString() + ":::" + sku + ":::" + mediaUrl);
                }
                catch (Exception ex)
                {
                    // All steps share one try block, so a throw in any step skips every step after
                    // it. For example, a failed database update means the server and pipe calls
                    // never run. Only the exception message is logged.
                    Assistant.LogToFile(ex.Message);
                }
            }
        }

        /// <summary>
        /// Shares its steps with BtnRelease_Click with two differences: download_count is left
        /// unchanged and the item's Status goes back to Normal. It still sends a RESPONSE_RELEASE
        /// message to the pipe peer.
        /// </summary>
        private async void BtnRemove_Click(object sender, RoutedEventArgs e)
        {
            var warningMessageBoxStandardWindow = MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
            {
                ButtonDefinitions = ButtonEnum.YesNo,
                ContentTitle = "BraleVia Manager",
                ContentHeader = "Remove BraleVia from local location?",
                ContentMessage = "This will delete all files from this BraleVia from your local drives.\n\nFYI: You will still be able to 'Add' and stream the files from the Cloud inside ElveZo.",
                Style = Style.DarkMode,
                Icon = Icon.Question
            });
            var result = await warningMessageBoxStandardWindow.ShowDialog(MainWindow.Instance);
            if (result == ButtonResult.Yes)
            {
                // As in release, the path is captured before downloadpath is cleared further down.
                string path = ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath;
                try
                {
                    Assistant.DeleteFiles(path, false);
                    ManagerViewModel.Instance.DownloadButtonText = "Localize";
                    ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
                    ManagerViewModel.Instance.IsVisibleAvailableSpace = true;
                    ManagerViewModel.Instance.IsDownloadEnabled = true;
                    ManagerViewModel.Instance.SelectedPath = "";
                    ManagerViewModel.Instance.IsMoveVisible = false;
                    ManagerViewModel.Instance.IsRemoveEnabled = false;
                    ManagerViewModel.Instance.IsReleaseEnabled = false;
                    ManagerViewModel.Instance.SelectedItem.IsRelinkButtonVisible = false;
                    ManagerViewModel.Instance.SelectedItem.IsUpdateButtonVisible = false;
                    ManagerViewModel.Instance.SelectedItem.IsAddButtonVisible = true;
                    var dtPurchased = WPServer.Instance.Purchased_Items.bralevias.Where(x => x.SKU == ManagerViewModel.Instance.SelectedItem.PacksItem.SKU).FirstOrDefault()?.date_purchased;
                    // If the SKU is not among the purchased items, the null date makes the tag
                    // read just "Purchased: ".
                    ManagerViewModel.Instance.SelectedItem.Tag = "Purchased: " + dtPurchased?.ToShortDateString();
                    ManagerViewModel.Instance.SelectedItem.TagTip = "";
                    ManagerViewModel.Instance.SelectedItem.IsVisibleTagImg = false;
                    ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath = "";
                    // Status is reset here, before the database save.
                    ManagerViewModel.Instance.SelectedItem.Status = CPItemStatus.Normal;
                    DatabaseManager.Instance.UpdateCPItemInDB(ManagerViewModel.Instance.SelectedItem.PacksItem);
                    // The count sent is the unchanged download_count, so removing does not use up
                    // a download the way releasing does.
                    WPServer.Instance.UpdateDownloadPath(SignInViewModel.Instance.Setting.User_Id, ManagerViewModel.Instance.SelectedItem.PacksItem.SKU, "", ManagerViewModel.Instance.SelectedItem.PacksItem.download_count.ToString(), "");
                    ManagerViewModel.Instance.RemainingState = ManagerViewModel.Instance.SelectedItem.PacksItem.download_count.ToString();
                    string sku = ManagerViewModel.Instance.SelectedItem.PacksItem.SKU;
                    var mediaUrl = Assistant.GetCorrectUrl() + "/" + Assistant.GetPrefixFromSKU(sku) + "/" + sku;
                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_RELEASE.ToString() + ":::" + sku + ":::" + mediaUrl);
                }
                catch (Exception ex)
                {
                    Assistant.LogToFile(ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs ListCPItem_SelectionChanged only when nothing was selected before or the selected
        /// SKU differs from _prevSelItem's SKU. Clicking the same item again does nothing. So does
        /// a null selection while a previous item is stored.
        /// </summary>
        private void ListCPItem_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            if (_prevSelItem == null || (ManagerViewModel.Instance.SelectedItem != null && _prevSelItem.PacksItem.SKU != ManagerViewModel.Instance.SelectedItem.PacksItem.SKU))
            {
                // The handler is called directly, with null for both the sender and the event
                // args.
                ListCPItem_SelectionChanged(null, null);
            }
        }

        /// <summary>
        /// Applies the same SKU test as the pointer handler, so keyboard navigation in the list
        /// triggers the same refresh that a click does.
        /// </summary>
        private void ListCPItem_KeyUp(object sender, KeyEventArgs e)
        {
            if (_prevSelItem == null || (ManagerViewModel.Instance.SelectedItem != null && _prevSelItem.PacksItem.SKU != ManagerViewModel.Instance.SelectedItem.PacksItem.SKU))
            {
                ListCPItem_SelectionChanged(null, null);
            }
        }
    }
}
