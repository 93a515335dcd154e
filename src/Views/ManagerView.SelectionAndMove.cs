/*
 * Drives the pack manager panel from the selected list entry, and carries out the move, relink and
 * repair actions on a pack's local folder. On a selection change the code reads the pack's stored
 * download path, checks the folder with Assistant.IsMissing, and sets the shared ManagerViewModel
 * flags, texts and MoveButtonText, plus the item's tag and status. BtnMove_Click later branches on
 * that MoveButtonText to MoveCPItems, RelinkCPItems or RepairCPItems. Each of these stores the
 * resulting path through DatabaseManager, and move and relink also send a ":::"-joined request
 * over PipeManager. State is shared through the ManagerViewModel, MainWindowViewModel,
 * DatabaseManager and server singletons, plus the _prevSelItem field that undoes the last
 * highlight.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using PelreRel.DTO;
using PelreRel.Enums;
using PelreRel.Models;
using PelreRel.Services;
using PelreRel.ViewModels;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlTypes;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace PelreRel.Views
{
    public partial class ManagerView : UserControl
    {
        #region ListCPItem_SelectionChanged
        /// <summary>
        /// Recomputes the whole details panel for the new selection, in this order: free-space
        /// label, reset of the alert and path width, empty-selection exit, highlight swap, titles
        /// and license text, then the download and move state by price and on-disk state. While
        /// IsDownloading is true, the download and path fields are left as they are, so a running
        /// download keeps its controls.
        /// </summary>
        private void ListCPItem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                string downloadPath = DatabaseManager.Instance!.Options.default_path;

                if (!string.IsNullOrEmpty(downloadPath) && !string.IsNullOrWhiteSpace(downloadPath))
                {
                    if (Directory.Exists(downloadPath) == true)
                    {
                        // The free-space label is refreshed on every selection, even an empty one,
                        // but only when the default path is set and exists; otherwise the previous
                        // label stays. Example: a value of 3.4 shows "Available Free Space: 3.4GB"
                        // and takes the orange brush, since it is below 5 but at least 2.
                        double freeSpace = Assistant.GetFreeSpace(downloadPath, 1);

                        ManagerViewModel.Instance!.AvailableSpace = "Available Free Space: " + freeSpace + "GB";
                        if (freeSpace >= 5)
                        {
                            ManagerViewModel.Instance.ColorAvailableSpace = new SolidColorBrush(Color.FromArgb(255, 175, 184, 152));
                        }
                        else if (freeSpace >= 2)
                        {
                            ManagerViewModel.Instance!.ColorAvailableSpace = new SolidColorBrush(Colors.Orange, 0.8);
                        }
                        else
                        {
                            ManagerViewModel.Instance!.ColorAvailableSpace = new SolidColorBrush(Colors.Red, 0.8);
                        }
                    }
                }

                // These three are reset before the null check, so an alert icon or a narrowed path
                // column from the previous pack never carries over to the next one.
                ManagerViewModel.Instance!.NewsPanelVisible = false;
                ManagerViewModel.Instance.IsVisibleAlertImg = false;
                ManagerViewModel.Instance.WidthForSelectedPath = 240;

                CPItemViewModel? selItem = ManagerViewModel.Instance!.SelectedItem;
                // With nothing selected, titles, path and download controls are cleared, unless a
                // download is running, in which case they are left untouched.
                if (selItem == null)
                {
                    if (ManagerViewModel.Instance.IsDownloading == false)
                    {
                        ManagerViewModel.Instance.IsDownloadEnabled = false;
                        ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                        ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
                        ManagerViewModel.Instance.IsMoveVisible = false;
                        ManagerViewModel.Instance.SelectedPath = "";
                        ManagerViewModel.Instance.SelectedTitle = "";
                        ManagerViewModel.Instance.SelectedTitle2 = "";
                        ManagerViewModel.Instance.SelectedTitle3 = "";
                        ManagerViewModel.Instance.SelectedTitle4 = "";
                    }

                    return;
                }

                // _prevSelItem remembers the last highlighted entry, so only that one is put back
                // to the default dark background and grey text; the list itself is not scanned.
                if (_prevSelItem != null)
                {
                    _prevSelItem.SelectedItemBg = new SolidColorBrush(Color.FromArgb(255, 34, 37, 42));
                    _prevSelItem.SelectedItemFg = new SolidColorBrush(Color.FromArgb(255, 185, 194, 199));
                }

                // The highlight uses the theme stored in the signed-in user's setting, and a
                // non-numeric Last_Theme_Color falls back to theme 0. Without a setting the new
                // item keeps its current colours but still becomes _prevSelItem.
                if (SignInViewModel.Instance!.Setting != null)
                {
                    if (int.TryParse(SignInViewModel.Instance!.Setting.Last_Theme_Color, out int themenum) == false)
                        themenum = 0;

                    selItem.SelectedItemBg = Assistant.GetThemeColor(themenum);
                    selItem.SelectedItemFg = new SolidColorBrush(Color.FromArgb(255, 250, 250, 250));
                }

                _prevSelItem = selItem;
                // The three title lines come straight from the item: its title, its description
                // and the pack's sound_count.
                ManagerViewModel.Instance.SelectedTitle = selItem.Title;
                ManagerViewModel.Instance.SelectedTitle2 = selItem.Description;
                ManagerViewModel.Instance.SelectedTitle3 = selItem.PacksItem.sound_count;
                // The license text comes from the purchased list, matched by SKU. Quantity 1 gives
                // "Single User License", and quantity 5 gives "[5] Multi-Seat License". When no
                // purchase matches, SelectedTitle4 keeps the text from the previous selection.
                var purchasedItem = WPServer.Instance!.Purchased_Items!.bralevias.Where(x => x.SKU == selItem.PacksItem.SKU).FirstOrDefault();
                if (purchasedItem != null)
                {
                    if (purchasedItem.quantity == 1)
                    {
                        ManagerViewModel.Instance.SelectedTitle4 = "Single User License";
                    }
                    else
                    {
                        ManagerViewModel.Instance.SelectedTitle4 = $"[{purchasedItem.quantity}] Multi-Seat License";
                    }
                }
                ManagerViewModel.Instance.DownloadStatus = "Ready";
                ManagerViewModel.Instance.IsReleaseEnabled = false;
                // A price string of exactly "0" gets the reduced panel: no download, no move, and
                // only the add button on the item.
                if (selItem.Price == "0")
                {
                    if (ManagerViewModel.Instance.IsDownloading == false)
                    {
                        ManagerViewModel.Instance.SelectedPath = "";
                        ManagerViewModel.Instance.IsDownloadEnabled = false;
                        ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                        ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
                        ManagerViewModel.Instance.IsMoveVisible = false;
                        ManagerViewModel.Instance.IsBonusEnabled = false;
                        ManagerViewModel.Instance.DownloadButtonText = "Localize";
                        ManagerViewModel.Instance.DownloadStatus = "Ready";
                        ManagerViewModel.Instance.SelectedItem.IsAddButtonVisible = true;
                        ManagerViewModel.Instance.SelectedItem.IsUpdateButtonVisible = false;
                        ManagerViewModel.Instance.SelectedItem.IsRelinkButtonVisible = false;
                    }
                }
                else
                {
                    if (ManagerViewModel.Instance.IsDownloading == false)
                    {
                        ManagerViewModel.Instance.DownloadStatus = "Ready";
                        ManagerViewModel.Instance.IsDownloadEnabled = true;
                        ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
                        ManagerViewModel.Instance.IsVisibleAvailableSpace = true;
                        ManagerViewModel.Instance.IsBonusEnabled = false;
                        // RemainingState shows download_count as text. A count of zero or less
                        // turns the download controls off in both branches below.
                        ManagerViewModel.Instance.RemainingState = selItem.PacksItem.download_count.ToString();
                        ManagerViewModel.Instance.IsRemoveEnabled = false;
                        ManagerViewModel.Instance.IsReleaseEnabled = false;
                        ManagerViewModel.Instance.IsMoveVisible = false;
                        ManagerViewModel.Instance.SelectedPath = "";

                        string? path = selItem.PacksItem.downloadpath;
                        if (path == null || path == "")      // If the pack is 'Localized' and downloaded, this is NOT empty... but is for 'Add to...'
                        {
                            ManagerViewModel.Instance.SelectedPath = "";
                            ManagerViewModel.Instance.IsMoveVisible = false;
                            ManagerViewModel.Instance.DownloadButtonText = "Localize";
                            // With no downloads left the pack cannot be fetched, so every download
                            // control is turned off, including IsDownloadEnabled.
                            if (selItem.PacksItem.download_count <= 0)
                            {
                                ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                                ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
                                ManagerViewModel.Instance.IsDownloadEnabled = false;
                            }
                        }
                        else
                        {
                            if (selItem.PacksItem.download_count <= 0)
                            {
                                ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                                ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
                            }
                            ManagerViewModel.Instance.DownloadButtonText = "Localized";
                            // The folder is checked against total_file_count with the thresholds
                            // 0.1 and 0.7; RelinkCPItems passes 0.9 as its second threshold, so
                            // the same folder may be graded differently there. SKUs starting with
                            // "BHST" count as intact whatever the result, and so do folders with
                            // only a few files missing.
                            DownloadMissingState? missingState = Assistant.IsMissing(path, selItem.PacksItem.total_file_count, 0.1, 0.7);
                            if (missingState == DownloadMissingState.None || selItem.PacksItem.SKU.StartsWith("BHST")
                                 || missingState == DownloadMissingState.FileSmallMissing)
                            {
                                ManagerViewModel.Instance.SelectedPath = path;
                                ManagerViewModel.Instance.IsMoveVisible = true;
                                ManagerViewModel.Instance.IsMoveEnabled = true;
                                ManagerViewModel.Instance.MoveButtonText = "Move";
                                ManagerViewModel.Instance.IsReleaseEnabled = true;
                                ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                                ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
                                ManagerViewModel.Instance.IsDownloadEnabled = false;

                                selItem.TagImg = MainWindowViewModel.Instance!.StatusImg;
                                selItem.Status = CPItemStatus.Normal;
                            }
                            else
                            {
                                // Any other outcome marks the item with the alert image. A missing
                                // location or a middle-sized gap enables the button as Relink or
                                // Repair. Many missing files show Repair but leave it disabled, so
                                // BtnMove_Click cannot reach RepairCPItems from that state.
                                selItem.TagImg = MainWindowViewModel.Instance!.AlertImg;
                                selItem.IsVisibleTagImg = true;
                                if (missingState == DownloadMissingState.LocationMissing)
                                {
                                    ManagerViewModel.Instance.MoveButtonText = "Relink";
                                    ManagerViewModel.Instance.SelectedPath = "( Location Missing! )";
                                    // WidthForSelectedPath shrinks to fit each short warning text
                                    // (110, 90, 120). It goes back to 240 at the next selection,
                                    // or after a successful relink or repair.
                                    ManagerViewModel.Instance.WidthForSelectedPath = 110;
                                    ManagerViewModel.Instance.IsMoveVisible = true;
                                    ManagerViewModel.Instance.IsMoveEnabled = true;

                                    selItem.Tag = "  Location Missing";
                                    selItem.Status = CPItemStatus.LocationMissing;
                                }
                                else if (missingState == DownloadMissingState.FileMiddleMissing)
                                {
                                    ManagerViewModel.Instance.MoveButtonText = "Repair";
                                    ManagerViewModel.Instance.SelectedPath = "( Files Missing! )";
                                    ManagerViewModel.Instance.WidthForSelectedPath = 90;
                                    ManagerViewModel.Instance.IsMoveVisible = true;
                                    ManagerViewModel.Instance.IsMoveEnabled = true;

                                    selItem.Tag = "  Files Missing";
                                    selItem.Status = CPItemStatus.FilesMissing;
                                }
                                else if (missingState == DownloadMissingState.FileManyMissing)
                                {
                                    ManagerViewModel.Instance.MoveButtonText = "Repair";
                                    ManagerViewModel.Instance.IsMoveVisible = true;
                                    ManagerViewModel.Instance.IsMoveEnabled = false;
                                    ManagerViewModel.Instance.SelectedPath = "( Many Files Missing! )";
                                    ManagerViewModel.Instance.WidthForSelectedPath = 120;

                                    selItem.Tag = "  Many Files Missing";
                                    selItem.Status = CPItemStatus.FilesMissing;
                                }

                                // These settings apply to every missing case: the remove and
                                // download controls are enabled, so the pack can be removed or
                                // downloaded again.
                                ManagerViewModel.Instance.IsVisibleAlertImg = true;
                                ManagerViewModel.Instance.SelectedItem.IsAddButtonVisible = true;
                                ManagerViewModel.Instance.SelectedItem.IsUpdateButtonVisible = false;
                                ManagerViewModel.Instance.SelectedItem.IsRelinkButtonVisible = false;
                                ManagerViewModel.Instance.IsRemoveEnabled = true;
                                ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
                                ManagerViewModel.Instance.IsVisibleAvailableSpace = true;
                                ManagerViewModel.Instance.IsDownloadEnabled = true;
                            }
                        }


                        // This is a one-shot 100 ms timer. The cloud check for "B.zip" runs on a
                        // thread-pool thread, so a slow request does not hold up the selection
                        // change. IsBonusEnabled is set later, on the UI thread.
                        System.Timers.Timer timer = new() { AutoReset = false, Interval = 100 };
                        timer.Elapsed += (ss, ee) =>
                        {
                            // selItem is captured here. If the user picks another pack within the
                            // delay, the result belongs to the earlier pack and is dropped.
                            bool isBonus = Assistant.ExistFileOnCloud(BraleViasServer.Instance.MakeUrl(selItem.SourceNames, "B.zip"));
                            Dispatcher.UIThread.Post(() =>
                            {
                                if (ManagerViewModel.Instance.SelectedItem == selItem)
                                    ManagerViewModel.Instance.IsBonusEnabled = isBonus;
                            });
                        };
                        timer.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message is logged. Panel fields set before the exception stay set, so
                // the panel can show a mix of old and new values.
                Assistant.LogToFile(ex.Message);
            }
        }
        #endregion ListCPItem_SelectionChanged

        #region Event handlers
        #region BtnMove_Click
        /// <summary>
        /// Handler for the single Move button, whose action is chosen by the exact MoveButtonText
        /// string set during selection: "Move", "Relink", or any other text, which goes to repair.
        /// The confirmation and warning dialogs are shown modally on MainWindow before any file
        /// work starts.
        /// </summary>
        async void BtnMove_Click(object sender, RoutedEventArgs e)
        {
            if (ManagerViewModel.Instance!.SelectedItem == null)
            {
                var messageBoxParams = new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Select a BraleVia Item!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                };
                await MessageBoxManager.GetMessageBoxStandardWindow(messageBoxParams).ShowDialog(MainWindow.Instance!);
                return;
            }

            try
            {
                if (ManagerViewModel.Instance.MoveButtonText == "Move")
                {
                    OpenFolderDialog dialog = new OpenFolderDialog();

                    string path = await dialog.ShowAsync(MainWindow.Instance!);
                    // An empty or cancelled folder choice ends the action with nothing changed.
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        return;
                    }

                    string curPath = ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath!;
                    // The pack folder keeps its own name under the chosen folder. For example,
                    // curPath D:\Packs\Alpha with the chosen folder E:\Lib gives destPath
                    // E:\Lib\Alpha.
                    string destPath = Path.Combine(path, Path.GetFileName(curPath)!);

                    // Lists every directory below curPath recursively and compares each one to the
                    // chosen path by exact string equality. If curPath does not exist, this call
                    // throws, and the catch below logs it.
                    bool isSubFolder = Directory.GetDirectories(curPath, "*", SearchOption.AllDirectories).Where(x => x == path).ToList().Count > 0;

                    // Check whether 'path'(dest path) is a Subfolder of 'curPath'(cur path) 
                    if (curPath == destPath || curPath == path || isSubFolder)
                    {
                        var warning = new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.Ok,
                            ContentTitle = "BraleVia Manager",
                            ContentHeader = "Not allowed to 'Move' to a Subfolder or within the same Folder!",
                            ContentMessage = "Please Select another Folder and Try Again.",
                            Style = Style.DarkMode,
                            Icon = Icon.Warning
                        };
                        await MessageBoxManager.GetMessageBoxStandardWindow(warning).ShowDialog(MainWindow.Instance!);
                        return;
                    }

                    string library_name = ManagerViewModel.Instance.SelectedItem.PacksItem.library_name!;
                    // The confirmation shows both full paths, so the user sees the destination
                    // before the files are copied and the source folder is deleted.
                    var messageBoxParams = new MessageBoxStandardParams
                    {
                        ButtonDefinitions = ButtonEnum.OkCancel,
                        ContentTitle = "BraleVia Manager",
                        ContentHeader = "Move the BraleVia named '" + library_name + "'?",
                        ContentMessage = $"Old Location:{Environment.NewLine}    {curPath}{Environment.NewLine}" +
                                $"New Location:{Environment.NewLine}    {destPath}"
                                ,
                        Style = Style.DarkMode,
                        Icon = Icon.Question
                    };
                    var btnResult = await MessageBoxManager.GetMessageBoxStandardWindow(messageBoxParams).ShowDialog(MainWindow.Instance!);

                    // Only OK goes on with the move; Cancel or closing the dialog keeps the files.
                    if (btnResult != ButtonResult.Ok)
                        return;

                    // MoveCPItems derives curPath and destPath from the selection in the same way,
                    // so they match the paths shown in this dialog.
                    MoveCPItems(path);
                }
                else if (ManagerViewModel.Instance.MoveButtonText == "Relink")
                {
                    OpenFolderDialog dialog = new OpenFolderDialog();

                    var path = await dialog.ShowAsync(MainWindow.Instance!);
                    if (string.IsNullOrWhiteSpace(path))
                    {
                        return;
                    }

                    // The chosen folder is only validated inside RelinkCPItems. Because that
                    // method is async void, an exception raised in it does not reach the catch
                    // here.
                    RelinkCPItems(path);
                }
                else
                {
                    // Reached when the text is "Repair". RepairCPItems returns once it has started
                    // its download manager; completion arrives later through that manager's event.
                    RepairCPItems();
                }
            }
            catch (Exception ex)
            {
                Assistant.LogToFile(ex.Message);
            }
        }
        /// <summary>
        /// Checks the chosen folder against the pack's file count and acts on the result. A full
        /// match stores and announces the new path and restores the normal panel. Few missing files
        /// store the path and start a repair. Many missing files only warn. Any other result warns
        /// and re-enables the download controls.
        /// </summary>
        private async void RelinkCPItems(string path)
        {
            var missingState = Assistant.IsMissing(path, ManagerViewModel.Instance!.SelectedItem!.PacksItem!.total_file_count, 0.1, 0.9);

            if (missingState == DownloadMissingState.None)
            {
                // The new path is stored and persisted when no files are missing, or when only a
                // few are and a repair follows. Every other outcome leaves downloadpath unchanged.
                ManagerViewModel.Instance!.SelectedItem!.PacksItem!.downloadpath = path;
                DatabaseManager.Instance!.UpdateCPItemInDB(ManagerViewModel.Instance!.SelectedItem!.PacksItem);
                ManagerViewModel.Instance!.SelectedPath = path;
                ManagerViewModel.Instance!.MoveButtonText = "Move";
                ManagerViewModel.Instance!.SelectedItem.IsRelinkButtonVisible = false;
                ManagerViewModel.Instance!.SelectedItem.IsUpdateButtonVisible = false;
                ManagerViewModel.Instance!.SelectedItem.IsAddButtonVisible = true;
                ManagerViewModel.Instance!.IsRemoveEnabled = false;
                ManagerViewModel.Instance!.IsReleaseEnabled = true;
                ManagerViewModel.Instance!.IsVisibleAlertImg = false;
                ManagerViewModel.Instance!.WidthForSelectedPath = 240;

                string truncatedPath = Assistant.TruncatePath(path);
                ManagerViewModel.Instance!.SelectedItem.Tag = "  " + truncatedPath;
                ManagerViewModel.Instance!.SelectedItem.TagTip = path;
                ManagerViewModel.Instance!.SelectedItem.TagImg = MainWindowViewModel.Instance!.StatusImg;
                ManagerViewModel.Instance!.SelectedItem.IsVisibleTagImg = true;
                ManagerViewModel.Instance!.SelectedItem.Status = CPItemStatus.Normal;

                var selItem = ManagerViewModel.Instance!.SelectedItem;
                // The pipe message joins command, path, library name and SKU with ":::", for
                // example "REQUEST_RELINKDB:::E:\Lib\Alpha:::name:::sku".
                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_RELINKDB.ToString() + ":::" + path + ":::" + selItem.PacksItem.library_name + ":::" + selItem.PacksItem.SKU);
            }
            else if (missingState == DownloadMissingState.FileManyMissing)
            {
                // Many missing files leave the stored path and the panel untouched; only this
                // warning is shown.
                string msg = "This doesn't look like the Correct folder cuz more than 90% of the files are Missing";

                var messageBoxParams = new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = msg,
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                };
                await MessageBoxManager.GetMessageBoxStandardWindow(messageBoxParams).ShowDialog(MainWindow.Instance!);
            }
            else if (missingState == DownloadMissingState.FileSmallMissing)
            {
                // The chosen folder is stored and sent as on a full match, so the repair
                // downloads the few missing files into it.
                ManagerViewModel.Instance!.SelectedItem!.PacksItem!.downloadpath = path;
                DatabaseManager.Instance!.UpdateCPItemInDB(ManagerViewModel.Instance!.SelectedItem!.PacksItem);
                // Unlike the full-match branch, the panel and item tag are not updated here. The
                // repair's completion handler does that once the missing files are in place.
                PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_RELINKDB.ToString() + ":::" + path + ":::" + ManagerViewModel.Instance!.SelectedItem.PacksItem.library_name + ":::" + ManagerViewModel.Instance!.SelectedItem.PacksItem.SKU);
                RepairCPItems();
            }
            else
            {
                string msg = "Too many files are missing.  Please Re-Download the BraleVia";

                var messageBoxParams = new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = msg,
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                };
                await MessageBoxManager.GetMessageBoxStandardWindow(messageBoxParams).ShowDialog(MainWindow.Instance!);
                // After the warning, the download controls are switched on so the pack can be
                // fetched again.
                ManagerViewModel.Instance!.IsDownloadEnabled = true;
                ManagerViewModel.Instance!.IsDownloadButtonEnabled = true;
                ManagerViewModel.Instance!.IsVisibleAvailableSpace = true;

            }
        }
        /// <summary>
        /// Rebuilds the pack's file list from its sound database and downloads it into the stored
        /// downloadpath. Each early return ends silently with the panel unchanged: when the SKU is
        /// not in DatabaseManager.Items, when DownloadDBFromBraleVias returns an empty path, or
        /// when CreateSoundDBContext fails.
        /// </summary>
        private void RepairCPItems()
        {
            var selItem = ManagerViewModel.Instance!.SelectedItem;
            string? sku = selItem!.PacksItem.SKU;

            BraleViasItem? item = DatabaseManager.Instance!.Items!.Where(x => x.SKU == sku).FirstOrDefault();
            if (item == null)
            {
                return;
            }

            string dbPath = BraleViasServer.Instance!.DownloadDBFromBraleVias(sku!);
            if (dbPath == "")
            {
                return;
            }

            // Create SoundDB
            if (DatabaseManager.Instance.CreateSoundDBContext(dbPath) == false)
            {
                return;
            }

            // Automatic Download
            string? downloadPath = selItem.PacksItem.downloadpath;

            DownloadManager downloadManager = new DownloadManager(4, downloadPath!, true);

            downloadManager.Tag = sku;
            List<string> urlList = new List<string>();
            List<string> pathsList = new List<string>();
            List<FileConverter> convertFiles = new List<FileConverter>();
            // Each sound entry adds one URL and one target folder at the same index of urlList and
            // pathsList, which keeps the two lists parallel for PrepareDownload. The URL is the
            // decrypted stored path. The folder is downloadPath plus the sanitised directory part
            // derived from that URL and the SKU, and it is created up front if absent.
            foreach (var file in DatabaseManager.Instance.SoundItems!)
            {
                string decryptedString = Encryption.Decrypt(file.path!);
                string dirpath = Assistant.GetPathFromUrl(decryptedString, sku!);
                string path = Path.Combine(downloadPath!, Assistant.ReplaceInvalidChars(dirpath));
                if (Directory.Exists(path) == false)
                {
                    Directory.CreateDirectory(path!);
                }
                urlList.Add(decryptedString);
                pathsList.Add(path!);

                // A WAV conversion is queued only when the options view model exists and
                // IsConvertWav accepts the final file path; otherwise no FileConverter is added
                // for that file.
                if (OptionViewModel.Instance != null)
                {
                    string fpConvert = Path.Combine(path!, file.filename!);
                    if (OptionViewModel.Instance.IsConvertWav(fpConvert))
                    {
                        convertFiles.Add(new FileConverter(fpConvert, file));
                    }
                }
            }

            // The handlers are attached after PrepareDownload but before Start, so they are in
            // place for every event of the run.
            downloadManager.PrepareDownload(urlList, pathsList, convertFiles);

            downloadManager.DownloadStarting += () =>
            {

            };

            downloadManager.DownloadTotalProgress += (percent) =>
            {

            };

            // The completion handler resets the item to "Move" and Normal; a cancelled repair
            // leaves the files missing, so it keeps the item as it was.
            downloadManager.DownloadCompleted += (isCancel) =>
            {
                if (isCancel)
                    return;
                ManagerViewModel.Instance!.MoveButtonText = "Move";
                ManagerViewModel.Instance!.IsMoveEnabled = true;
                ManagerViewModel.Instance!.IsMoveVisible = true;
                ManagerViewModel.Instance!.IsRemoveEnabled = false;
                ManagerViewModel.Instance!.IsReleaseEnabled = true;
                ManagerViewModel.Instance!.SelectedPath = downloadPath;
                ManagerViewModel.Instance!.IsVisibleAlertImg = false;
                ManagerViewModel.Instance!.WidthForSelectedPath = 240;

                selItem.TagImg = MainWindowViewModel.Instance!.StatusImg;
                selItem.IsVisibleTagImg = true;
                selItem.Tag = downloadPath!;
                selItem.Status = CPItemStatus.Normal;
                selItem.TagTip = downloadPath;
            };

            downloadManager.Start();
        }
        /// <summary>
        /// Copies the pack folder into the chosen folder and deletes the original on a
        /// BackgroundWorker while a progress window is shown. It then records the new path and tag
        /// on the UI thread and notifies the pipe.
        /// </summary>
        private void MoveCPItems(string path)
        {
            // The list entry is looked up before the worker starts. Every update after the move
            // goes to this object, even when another pack is selected by then.
            CPItemViewModel item = ManagerViewModel.Instance!.Items!.Where(x => x.PacksItem.SKU == ManagerViewModel.Instance.SelectedItem!.PacksItem.SKU).FirstOrDefault()!;
            string curPath = ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath!;
            string destPath = Path.Combine(path, Path.GetFileName(curPath)!);

            // Show Progress here
            MainWindow.Instance!.ShowProgressWindow("Moving Files...", "Please wiat");

            // The progress window stays up until one of the two HideProgressWindow calls in the
            // completion handler runs.
            BackgroundWorker worker = new BackgroundWorker();
            bool isCopied = false;
            // The order matters. The flag is set only after the copy returns, and the source is
            // deleted last, so a failed copy leaves the original in place. If the delete fails
            // instead, isCopied is already true, and the completion handler still records
            // destPath.
            worker.DoWork += (s, e) =>
            {
                Assistant.Copy(curPath, destPath);
                isCopied = true;
                Directory.Delete(curPath, true);
            };
            // The completion handler reads isCopied and e.Error, where e.Error holds any exception
            // thrown in DoWork. Its body is run on the UI thread because it changes view-model
            // properties and shows dialogs.
            worker.RunWorkerCompleted += (s, e) =>
            {
                Dispatcher.UIThread.InvokeAsync(async () =>
                {
                    // A copy that failed leaves the pack where it was: the source is untouched,
                    // so the stored path stays and the failure is shown.
                    if (!isCopied)
                    {
                        MainWindow.Instance.HideProgressWindow();
                        await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.Ok,
                            ContentTitle = "BraleVia Manager",
                            ContentHeader = "The BraleVia could not be moved.",
                            ContentMessage = e.Error.Message,
                            Style = Style.DarkMode,
                            Icon = Icon.Warning
                        }).ShowDialog(MainWindow.Instance!);
                        return;
                    }

                    item.PacksItem.downloadpath = destPath;
                    DatabaseManager.Instance!.UpdateCPItemInDB(item.PacksItem);
                    // The stored path is updated on the looked-up item, but SelectedPath follows
                    // only while that item is still the selection, so another pack's panel is not
                    // overwritten.
                    if (ManagerViewModel.Instance!.SelectedItem == item)
                        ManagerViewModel.Instance.SelectedPath = destPath;

                    string truncatedPath = Assistant.TruncatePath(destPath);
                    item.Tag = "  " + truncatedPath;
                    item.TagTip = destPath;
                    item.TagImg = MainWindowViewModel.Instance!.StatusImg;
                    item.IsVisibleTagImg = true;
                    item.Status = CPItemStatus.Normal;

                    MainWindow.Instance.HideProgressWindow();

                    // Sent last, after the database update, with the same ":::" layout as the
                    // relink request, for example "REQUEST_MOVEDB:::E:\Lib\Alpha:::name:::sku".
                    PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.REQUEST_MOVEDB.ToString() + ":::" + destPath + ":::" + item.PacksItem.library_name + ":::" + item.PacksItem.SKU);
                }, DispatcherPriority.Normal);
            };

            // RunWorkerAsync returns at once, so the click handler finishes while the copy is
            // still running.
            worker.RunWorkerAsync();
        }
        #endregion BtnMove_Click

        #region ChkAddToNewDB_Click
        /// <summary>
        /// Saves the selected pack's PacksItem as it currently stands. Nothing happens when
        /// DatabaseManager, ManagerViewModel or the selection is null.
        /// </summary>
        void ChkAddToNewDB_Click(object sender, RoutedEventArgs e)
        {
            if (DatabaseManager.Instance != null)
            {
                if (ManagerViewModel.Instance != null && ManagerViewModel.Instance.SelectedItem != null)
                {
                    DatabaseManager.Instance.UpdateCPItemInDB(ManagerViewModel.Instance.SelectedItem.PacksItem);
                }
            }
        }
        #endregion ChkAddToNewDB_Click

        #region BtnPauseResume_Click
        /// <summary>
        /// PauseResumeDownload runs first and PauseResumeText is read afterwards, so the branch
        /// follows the text as it is after the toggle. "Resume" enables the limit control at full
        /// opacity and turns the download button into Cancel. Any other text dims the limit control
        /// to 0.4, disables it and disables the download button.
        /// </summary>
        void BtnPauseResume_Click(object sender, RoutedEventArgs e)
        {
            PauseResumeDownload();
            if (ManagerViewModel.Instance!.PauseResumeText == "Resume")
            {
                ManagerViewModel.Instance!.LimitOpacity = 1;
                ManagerViewModel.Instance!.IsLimitEnabled = true;
                ManagerViewModel.Instance!.DownloadButtonText = "Cancel";
                ManagerViewModel.Instance!.IsDownloadButtonEnabled = true;
                ManagerViewModel.Instance!.IsVisibleAvailableSpace = true;
            }
            else
            {
                ManagerViewModel.Instance!.LimitOpacity = 0.4;
                ManagerViewModel.Instance!.IsLimitEnabled = false;
                // A download_count of exactly 3 shows "Localize"; any other count shows
                // "Localized".
                if (ManagerViewModel.Instance!.SelectedItem!.PacksItem.download_count == 3)
                    ManagerViewModel.Instance!.DownloadButtonText = "Localize";
                else
                    ManagerViewModel.Instance!.DownloadButtonText = "Localized";
                ManagerViewModel.Instance!.IsDownloadButtonEnabled = false;
                ManagerViewModel.Instance!.IsVisibleAvailableSpace = true;
            }
        }
        #endregion BtnPauseResume_Click
        #endregion Event handlers
    }
}
