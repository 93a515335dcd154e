/*
 * Runs a pack download from the manager view and checks the integrity of packs already on disk.
 * The Download button either cancels a running download or, after disk-space checks and a
 * confirmation dialog, creates the target folder and calls OnStartDownload. OnStartDownload loads
 * the pack's sound database, may fetch and extract an extras zip on a BackgroundWorker, builds one
 * FileDownloader and unstarted thread per sound item in the parallel _instances and _threads
 * pools, and then calls StartDownload. Completion and disk-full events are posted to the UI
 * thread, where download_DownloadCompleted updates _activeDownloadCount and the pools under
 * _lockObject. It ends the run in either DoWorkAfterCancelDownloading, which deletes
 * CurDownloadPath, or RunAfterDownloading, which records the result and fetches the waveform
 * caches. The _isCancelled and _isDiskFull flags, CurDownloadPath and _download_item are shared by
 * every handler for the whole run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using PelreRel.DTO;
using PelreRel.Enums;
using PelreRel.ViewModels;
using PelreRel.Models;
using PelreRel.Services;
using Avalonia.Media.Imaging;
using Avalonia.LogicalTree;

namespace PelreRel.Views
{
    public partial class ManagerView : UserControl
    {
        /// <summary>
        /// Resets the view to its idle state after a cancel or a full disk, then deletes the partly
        /// downloaded pack folder. The UI reset is posted to the UI thread, so it is safe from any
        /// caller's thread.
        /// </summary>
        public void DoWorkAfterCancelDownloading()
        {
            // InvokeAsync is not awaited, so the folder deletion below runs at once on the
            // caller's thread, possibly before the UI reset has run.
            Dispatcher.UIThread.InvokeAsync(
               () =>
               {
                   ManagerViewModel.Instance.ClearProgressValue();
                   ManagerViewModel.Instance.Percentage = "0%";
                   if (ManagerViewModel.Instance.SelectedItem != null)
                   {
                       // A count of exactly 3 gives the label "Localize" back; any other count
                       // shows "Localized". RunAfterDownloading lowers this count by one after
                       // each completed run.
                       if (ManagerViewModel.Instance.SelectedItem.PacksItem.download_count == 3)
                       {
                           ManagerViewModel.Instance.DownloadButtonText = "Localize";
                       }
                       else
                       {
                           ManagerViewModel.Instance.DownloadButtonText = "Localized";
                       }
                   }
                   ManagerViewModel.Instance.IsDownloading = false;
                   ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
                   ManagerViewModel.Instance.IsDownloadEnabled = true;
                   ManagerViewModel.Instance.IsVisibleAvailableSpace = true;
                   ManagerViewModel.Instance.LimitOpacity = 1.0;
                   ManagerViewModel.Instance.IsLimitEnabled = true;
                   ManagerViewModel.Instance.PauseResumeText = "Pause";

                   // The status comes from the two flags. Cancelled without a full disk gives
                   // "Download Cancelled", and cancelled with a full disk gives "Not Enough Disk
                   // Space". Any other pair, including disk-full without cancel, gives "Ready".
                   if (_isCancelled && !_isDiskFull)
                   {
                       ManagerViewModel.Instance.DownloadStatus = "Download Cancelled";
                   }
                   else if (_isCancelled && _isDiskFull)
                   {
                       ManagerViewModel.Instance.DownloadStatus = "Not Enough Disk Space";
                   }
                   else
                   {
                       ManagerViewModel.Instance.DownloadStatus = "Ready";
                   }
                   ManagerViewModel.Instance.IsPercentageVisible = false;
               }, DispatcherPriority.MaxValue);

            // The delete is skipped when no download folder was recorded or it is already gone. It
            // removes everything written under the pack folder.
            if (CurDownloadPath != "" && Directory.Exists(CurDownloadPath))
            {
                Assistant.DeleteFiles(CurDownloadPath, true);
            }
        }

        /// <summary>
        /// Offered only when the pack's download_count is below 3 and the button reads
        /// "Downloaded". It compares the number of files on disk with the total_file_count that
        /// RunAfterDownloading recorded, then reports, warns or repairs.
        /// </summary>
        private async void CheckDownloadedPackIntegrity()
        {
            if (ManagerViewModel.Instance.SelectedItem.PacksItem.download_count < 3 && ManagerViewModel.Instance.DownloadButtonText == "Downloaded")
            {
                var msgboxResult = await MessageBoxManager
                        .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.YesNo,
                            ContentTitle = "BraleVia Manager",
                            ContentHeader = "This BraleVia is already downloaded locally.",
                            ContentMessage = "Do you want to do an integrity check?",
                            Style = Style.DarkMode,
                            Icon = Icon.Question
                        }).ShowDialog(MainWindow.Instance);
                if (msgboxResult == ButtonResult.Yes)
                {
                    string download_path = ManagerViewModel.Instance.SelectedItem.PacksItem.downloadpath;
                    // A null, empty or vanished download path skips the file count and goes
                    // straight to the re-download question. Only the No answer returns early here.
                    if (download_path == null || download_path == string.Empty || !Directory.Exists(download_path))
                    {
                        msgboxResult = await MessageBoxManager
                         .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                         {
                             ButtonDefinitions = ButtonEnum.YesNo,
                             ContentTitle = "BraleVia Manager",
                             ContentHeader = "This BraleVia is missing.",
                             ContentMessage = "Do you want to Re-Download it now?",
                             Style = Style.DarkMode,
                             Icon = Icon.Question
                         }).ShowDialog(MainWindow.Instance);


                        if (msgboxResult == ButtonResult.No) { return; }
                    }
                    else
                    {
                        // Every file under the pack folder, in all subfolders, is counted. That
                        // includes the _wfCache and Extras folders if they exist.
                        var files = Directory.GetFiles(download_path, "*.*", SearchOption.AllDirectories);
                        var total_file_count = ManagerViewModel.Instance.SelectedItem.PacksItem.total_file_count;
                        // The int divisor is promoted to float. With 1000 expected files, 850
                        // found gives 0.85 and takes the repair branch, 600 gives 0.6 and takes
                        // the re-download prompt, and 1000 or more gives the completed message. A
                        // recorded total of 0 yields Infinity or NaN, which fails both tests and
                        // also lands on the completed message.
                        var fileRatio = (float)files.Length / total_file_count;

                        Assistant.IsMissing(download_path, total_file_count, 0.1, 0.7);

                        if (fileRatio < 0.7)
                        {
                            msgboxResult = await MessageBoxManager
                                .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                                {
                                    ButtonDefinitions = ButtonEnum.YesNo,
                                    ContentTitle = "BraleVia Manager",
                                    ContentHeader = "This BraleVia is missing too many files to repair it.",
                                    ContentMessage = "Do you want to Re-Download it now?",
                                    Style = Style.DarkMode,
                                    Icon = Icon.Question
                                }).ShowDialog(MainWindow.Instance);
                            if (msgboxResult == ButtonResult.No) { return; }
                        }
                        else if (fileRatio >= 0.7 && fileRatio < 1)
                        {
                            _ = await MessageBoxManager
                          .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                          {
                              ButtonDefinitions = ButtonEnum.Ok,
                              ContentTitle = "BraleVia Manager",
                              ContentHeader = "This BraleVia is missing some files.",
                              ContentMessage = "In order to fix it, it will be download automatically.",
                              Style = Style.DarkMode,
                              Icon = Icon.Warning
                          }).ShowDialog(MainWindow.Instance);

                            // The download controls are locked before the repair so that a second
                            // download cannot be started while it runs. Unlike a fresh download,
                            // the free-space label is hidden.
                            ManagerViewModel.Instance.IsLimitEnabled = false;
                            ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                            ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
                            ManagerViewModel.Instance.IsPauseEnabled = true;

                            // UpdateSettingsTable
                            if (SignInViewModel.Instance.Setting != null)
                            {
                                // The repaired pack's own folder is stored as Last_Download_Path.
                                // The extras worker in OnStartDownload builds its extract location
                                // from this setting.
                                SignInViewModel.Instance.Setting.Last_Download_Path = download_path;
                                DatabaseManager.Instance.UpdateSettingsTable(SignInViewModel.Instance.Setting);
                            }

                            try
                            {
                                if (!Directory.Exists(download_path))
                                {
                                    Directory.CreateDirectory(download_path);
                                }

                                // Any exception from the folder check or from RepairCPItems is
                                // caught, and the method returns in both cases.
                                ManagerViewModel.Instance.IsPercentageVisible = false;
                                RepairCPItems();
                            }
                            catch { }
                            return;
                        }
                        else
                        {
                            _ = await MessageBoxManager
                              .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                              {
                                  ButtonDefinitions = ButtonEnum.Ok,
                                  ContentTitle = "BraleVia Manager",
                                  ContentHeader = "Integrity Check/Repair Completed!",
                                  ContentMessage = "All the files exist in local path.",
                                  Style = Style.DarkMode,
                                  Icon = Icon.Question
                              }).ShowDialog(MainWindow.Instance);
                            return;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The click handler has two roles, chosen by the button label. With "Cancel" it stops the
        /// running download. Otherwise it validates the default path and free space, asks for
        /// confirmation and starts a new download.
        /// </summary>
        private async void BtnDownload_Click(object sender, RoutedEventArgs e)
        {
            if (ManagerViewModel.Instance.DownloadButtonText == "Cancel")
            {
                var msgboxResult = await MessageBoxManager
                        .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.YesNo,
                            ContentTitle = "BraleVia Manager",
                            ContentHeader = "Would you like to cancel current downloading?",
                            ContentMessage = "All files will be removed.",
                            Style = Style.DarkMode,
                            Icon = Icon.Question
                        }).ShowDialog(MainWindow.Instance);
                if (msgboxResult == ButtonResult.Yes)
                {
                    // The flag is set under the lock first, so that callbacks arriving after this
                    // point see the cancel. download_DownloadProgress then stops moving the bars,
                    // and download_DownloadCompleted stops starting new files and takes the
                    // cleanup branch once the last active download reports.
                    lock (_lockObject)
                    {
                        _isCancelled = true;
                    }
                    PauseResumeDownload();
                    ManagerViewModel.Instance.DownloadStatus = "Cancelling Downloading...";
                    ManagerViewModel.Instance.IsDownloading = false;

                    // The shared CancellationTokenSource is cancelled only if one exists. The
                    // extras worker in OnStartDownload replaces it with a new one on each run.
                    if (MainWindowViewModel.Instance.FileDownloadCancel != null)
                    {
                        MainWindowViewModel.Instance.FileDownloadCancel.Cancel();
                    }
                }
            }
            else
            {
                // A pack with no downloads left does nothing, and no message is shown.
                if (ManagerViewModel.Instance.SelectedItem.PacksItem.download_count <= 0)
                    return;

                var path = DatabaseManager.Instance.Options.default_path;
                if (!MainWindow.Instance.checkDefaultPathAndServer())
                    return;

                // Free space is in GB, as the dialog text shows. Above 1 and below 10 asks for
                // confirmation, so 5 asks. At 1 or less the download is refused, so 0.5 is
                // refused. At exactly 10 or more it goes ahead without a question.
                double freeSpace = Assistant.GetFreeSpace(path);
                if (freeSpace < 10 && freeSpace > 1)
                {

                    var msgboxResult = await MessageBoxManager
                       .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                       {
                           ButtonDefinitions = ButtonEnum.YesNo,
                           ContentTitle = "Low Disk Space!",
                           ContentMessage = "Are you sure you want to Continue?",
                           ContentHeader = "Your disk space where the 'Default Path' is located is Running low on Availible Space!",
                           Style = Style.DarkMode,
                           Icon = Icon.Warning
                       }).ShowDialog(MainWindow.Instance);
                    if (msgboxResult != ButtonResult.Yes)
                        return;
                }
                else if (freeSpace <= 1)
                {
                    await MessageBoxManager
                            .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                            {
                                ButtonDefinitions = ButtonEnum.Ok,
                                ContentTitle = "Low Disk Space!",
                                ContentMessage = "All Downloads have been stopped. \r\nPlease change the 'Default Path' on the Options Page now to a location that has more space",
                                ContentHeader = "Space is dangerously!",
                                Style = Style.DarkMode,
                                Icon = Icon.Warning
                            }).ShowDialog(MainWindow.Instance);
                    return;
                }

                // A blank default path makes the click do nothing after the space checks.
                if (!string.IsNullOrWhiteSpace(path))
                {
                    var library_name = ManagerViewModel.Instance.SelectedItem.PacksItem.library_name;
                    var sound_count = ManagerViewModel.Instance.SelectedItem.PacksItem.sound_count;
                    var msgboxResult = await MessageBoxManager
                        .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.OkCancel,
                            ContentTitle = "Download BraleVia",
                            ContentHeader = string.Format("'{0}'\r\n{1} will be Downloaded to...", library_name, sound_count),
                            ContentMessage = string.Format("Location:{0}{1}{2}Current Available Space: {3} GB{4}",
                            Environment.NewLine, Path.Combine(path, library_name),
                            Environment.NewLine + Environment.NewLine,
                            Assistant.GetFreeSpace(DatabaseManager.Instance.Options.default_path),
                            Environment.NewLine + Environment.NewLine + "FYI: You can change the default 'Local Path' on the CPM Options Page.\r\n"),
                            Style = Style.DarkMode,
                            Icon = Icon.Question
                        }).ShowDialog(MainWindow.Instance);

                    if (msgboxResult != ButtonResult.Ok)
                        return;

                    // The controls are disabled before the folder is created and the run starts.
                    // OnStartDownload and the completion handlers turn them back on when the run
                    // ends or fails to start.
                    ManagerViewModel.Instance.IsLimitEnabled = false;
                    ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                    ManagerViewModel.Instance.IsVisibleAvailableSpace = true;
                    ManagerViewModel.Instance.IsPauseEnabled = true;
                    // UpdateSettingsTable
                    if (SignInViewModel.Instance.Setting != null)
                    {
                        // The default path is stored before it is extended with the pack title.
                        // The extras worker later rebuilds the pack folder from this setting plus
                        // the title.
                        SignInViewModel.Instance.Setting.Last_Download_Path = path;
                        DatabaseManager.Instance.UpdateSettingsTable(SignInViewModel.Instance.Setting);
                    }

                    try
                    {
                        // The pack folder is the default path joined with the item title, with
                        // invalid characters replaced and surrounding whitespace trimmed.
                        path = Path.Combine(path, Assistant.ReplaceInvalidChars(ManagerViewModel.Instance.SelectedItem.Title)).Trim();
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }

                        ManagerViewModel.Instance.IsPercentageVisible = true;

                        // Errors from creating the folder or starting the run are only logged, and
                        // the disabled controls are left as they are.
                        OnStartDownload(path);
                    }
                    catch (Exception except)
                    {
                        Assistant.LogToFile(except.Message);
                    }
                }
            }
        }

        private void HideAllProgressBar()
        {
            // Each bar in progressBars is hidden. ShowProgressBar then reveals only the first few.
            for (int i = 0; i < progressBars.Count; i++)
            {
                progressBars[i].IsVisible = false;
            }
        }
        private void ShowProgressBar(int count)
        {
            // The first count bars are shown, counting from index 0. A count of 0 shows none.
            for (int i = 0; i < count; i++)
            {
                progressBars[i].IsVisible = true;
            }
        }

        /// <summary>
        /// The selected index is zero-based, so index n shows n + 1 progress bars. The count must
        /// not exceed progressBars.Count.
        /// </summary>
        private void Limit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            HideAllProgressBar();
            // SelectedIndex is -1 when nothing is selected, so ShowProgressBar gets 0 and every
            // bar stays hidden.
            int limitIndex = (sender as ComboBox).SelectedIndex;
            ShowProgressBar(limitIndex + 1);
        }

        public void OnStartDownload(string path)
        {
            // The item is kept in _download_item so that the callbacks and RunAfterDownloading
            // update this pack even if the user selects another one during the download.
            var item = _download_item = ManagerViewModel.Instance.SelectedItem;
            var sku = item.PacksItem.SKU;
            string sqlitePath = BraleViasServer.Instance.DownloadDBFromBraleVias(sku);
            // An empty path means the pack database could not be fetched. The UI is reset here
            // because no download thread will ever call DoWorkAfterCancelDownloading.
            if (sqlitePath == "")
            {
                _ = MessageBoxManager
                            .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                            {
                                ButtonDefinitions = ButtonEnum.Ok,
                                ContentTitle = "BraleVia Manager",
                                ContentHeader = "Can't find the Database file!",
                                ContentMessage = "",
                                Style = Style.DarkMode,
                                Icon = Icon.Warning
                            }).ShowDialog(MainWindow.Instance);
                ManagerViewModel.Instance.ClearProgressValue();
                ManagerViewModel.Instance.IsPercentageVisible = false;
                ManagerViewModel.Instance.IsLimitEnabled = true;
                ManagerViewModel.Instance.IsPauseEnabled = false;
                ManagerViewModel.Instance.IsDownloading = false;
                ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
                return;
            }

            // No dialog is shown when the sound database context cannot be created. The controls
            // are simply re-enabled.
            if (!DatabaseManager.Instance.CreateSoundDBContext(sqlitePath))
            {
                ManagerViewModel.Instance.IsPercentageVisible = false;
                ManagerViewModel.Instance.IsLimitEnabled = true;
                ManagerViewModel.Instance.IsPauseEnabled = false;
                ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
                return;
            }

            // Extra Part add here


            if (Assistant.ExistFileOnCloud(BraleViasServer.Instance.MakeUrl(_download_item.PacksItem.SKU, ".zip")))
            {
                BackgroundWorker extrasWorker = new BackgroundWorker();
                // The DoWork handler is async, so the worker thread is released at the first await
                // and the rest runs as a continuation.
                extrasWorker.DoWork += new DoWorkEventHandler(async (ss, ee) =>
                {
                    string fullPath = "";

                    string extractLocation = Path.Combine(SignInViewModel.Instance.Setting.Last_Download_Path, Assistant.ReplaceInvalidChars(_download_item.Title), "Extras");

                    // The previous token source is disposed and replaced with a fresh one. This
                    // new source is the one a Cancel click will cancel.
                    MainWindowViewModel.Instance.FileDownloadCancel?.Dispose();
                    MainWindowViewModel.Instance.FileDownloadCancel = null;
                    MainWindowViewModel.Instance.FileDownloadCancel = new CancellationTokenSource();

                    // The task is created before the try but awaited inside it, so a failed or
                    // cancelled download is caught there.
                    var task = BraleViasServer.Instance.DownloadFileFromBraleVias(_download_item.PacksItem.SKU, ".zip", path, _download_item.Title);

                    try
                    {
                        fullPath = await task;

                        // Extracted here, once the zip is complete. An existing Extras folder is
                        // deleted first because ExtractToDirectory throws when a target file
                        // already exists.
                        if (Directory.Exists(extractLocation))
                        {
                            Directory.Delete(extractLocation, true);
                        }

                        ZipFile.ExtractToDirectory(fullPath, extractLocation);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception) { }
                    finally
                    {
                        // The downloaded zip is deleted whether the extraction worked or not.
                        // Errors from the delete are ignored.
                        try
                        {
                            File.Delete(fullPath);
                        }
                        catch { }

                        MainWindowViewModel.Instance.FileDownloadClient?.Dispose();
                    }
                });

                extrasWorker.RunWorkerAsync();
            }


            // FullDbPath keeps the location of the pack database for the rest of the run.
            FullDbPath = sqlitePath;

            ManagerViewModel.Instance.IsDownloading = true;
            // Fresh pools, a zero counter and cleared flags stop a previous run's downloaders,
            // converters or cancel state from leaking into this one.
            _instances = new ArrayList();
            _threads = new ArrayList();
            _converterInstances = new List<FileConverter>();
            _activeDownloadCount = 0;
            _nowFileCount = 0;
            _isCancelled = false;
            _isDiskFull = false;

            // An empty sound list starts no threads and gives the controls back.
            if (DatabaseManager.Instance.SoundItems.Count == 0)
            {
                //didn't approve btn => not create Thread
                ManagerViewModel.Instance.IsDownloading = false;
                ManagerViewModel.Instance.IsPercentageVisible = false;
                ManagerViewModel.Instance.IsLimitEnabled = true;
                ManagerViewModel.Instance.IsPauseEnabled = false;
                ManagerViewModel.Instance.IsDownloadButtonEnabled = true;
                return;
            }

            // The total is taken from every sound item before the loop, so it also counts items
            // whose setup fails below.
            _totalFileCount = DatabaseManager.Instance.SoundItems.Count;

            var curDownloadPath = path;

            ManagerViewModel.Instance.DownloadStatus = string.Format("Currently Downloading '{0}'...", item.Title);
            ManagerViewModel.Instance.Percentage = "0%";

            // The two cache lists are filled in step, so entry i of wfCacheUrls is fetched into
            // entry i of destWfCachePaths by the DownloadManager in RunAfterDownloading.
            wfCacheUrls.Clear();
            destWfCachePaths.Clear();

            FileDownloader download = null;
            foreach (var snd in DatabaseManager.Instance.SoundItems)
            {

                try
                {
                    // The stored path is decrypted into the sound's URL. GetPathFromUrl then turns
                    // it into a folder path relative to the pack, using the item's source names.
                    var soundUrl = Encryption.Decrypt(snd.path);
                    var relPath = Assistant.GetPathFromUrl(soundUrl, item.SourceNames);

                    // localPathOfSound is a directory, not a file. Each sound is saved into the
                    // folder that mirrors its URL path.
                    var localPathOfSound = Path.Combine(curDownloadPath, Assistant.ReplaceInvalidChars(relPath));

                    if (!Directory.Exists(localPathOfSound))
                    {
                        Directory.CreateDirectory(localPathOfSound);
                    }

                    string fullUrl = soundUrl;

                    // Each sound gets its own downloader and thread. The loop never starts the
                    // threads.
                    download = new FileDownloader(fullUrl, localPathOfSound);
                    ThreadStart tStarter = new ThreadStart(download.StartDownload);
                    // The starting and progress handlers are called directly on the downloader's
                    // thread. Completion and disk-full are posted to the UI thread.
                    download.DownloadStarting += new FileDownloader._delDownloadStarting(download_DownloadStarting);
                    // Completions are handled on the UI thread, one at a time, so the pool is never
                    // changed while a Pause or Cancel click walks it.
                    download.DownloadCompleted += (thread, isSuccess) => Dispatcher.UIThread.Post(() => download_DownloadCompleted(thread, isSuccess));
                    download.DownloadProgress += new FileDownloader._delDownloadProgress(download_DownloadProgress);
                    download.DiskFullExceptionHandler += (thread, isShowMsg) => Dispatcher.UIThread.Post(() => download_DiskFullExceptionHandler(thread, isShowMsg));

                    Thread tLoader = new Thread(tStarter);
                    tLoader.Name = fullUrl;

                    // Both pools are appended at the same time, so a downloader and its thread
                    // share one index. RemoveFromInternalPool relies on that order.
                    _threads.Add(tLoader);
                    _instances.Add(download);

                    //File Convert
                    if (OptionViewModel.Instance != null
                        && OptionViewModel.Instance.IsConvertWav(download.FullPath))
                    {
                        _converterInstances.Add(new FileConverter(download.FullPath, snd));
                    }

                    //download wf cache
                    var relWfPath = soundUrl.Replace(snd.filename, "") + "_wfCache/"
                           + Path.GetFileNameWithoutExtension(snd.filename) + ".wf";
                    wfCacheUrls.Add(relWfPath);
                    var destWfPath = Path.Combine(curDownloadPath, relPath, "_wfCache");
                    destWfCachePaths.Add(destWfPath);

                    if (!Directory.Exists(destWfPath))
                    {
                        Directory.CreateDirectory(destWfPath);
                    }
                }
                catch (Exception) { }
            }

            // CurDownloadPath is set only after the loop. It is the folder
            // DoWorkAfterCancelDownloading deletes and RunAfterDownloading records.
            CurDownloadPath = curDownloadPath; //C:\CPM Local\LibraryName

            StartDownload();
            // If the disk-full flag is already set when StartDownload returns, the run is torn
            // down at once.
            if (_isDiskFull)
            {
                DoWorkAfterCancelDownloading();
            }
        }

        void download_DownloadProgress(int id, int percent)
        {
            // Progress is ignored after a cancel or a full disk, so bars already cleared are not
            // filled again by late reports.
            if (!_isCancelled && !_isDiskFull)
            {
                ManagerViewModel.Instance.SetProgressValue(id, percent);
            }
        }

        /// <summary>
        /// Called when a downloader hits a full disk. It marks the run as both cancelled and
        /// disk-full, so DoWorkAfterCancelDownloading shows "Not Enough Disk Space" rather than
        /// "Download Cancelled". It then treats the file as a failed completion so the usual pool
        /// and cleanup path runs.
        /// </summary>
        void download_DiskFullExceptionHandler(FileDownloader thread, bool isShowMsg)
        {
            try
            {
                // The message is shown only for the first disk-full report of the run, and only
                // when the downloader asks for it. The non-short-circuit & gives the same result
                // as && here.
                if (!_isDiskFull & isShowMsg)
                {
                    new System.Action(ShowLowDiskSpaceMsg).Invoke();
                }

                lock (_lockObject)
                {
                    _isCancelled = true;
                    _isDiskFull = true;
                }

                // Passing false means no percentage update and no conversion for this file. The
                // downloader is still counted down and removed from the pool like any other.
                download_DownloadCompleted(thread, false);
            }
            catch (Exception e)
            {

                Assistant.LogToFile(e.Message);
            }
        }
        /// <summary>
        /// Colour bands for free space in GB: 5 or more is normal, 2 up to under 5 is orange, below
        /// 2 is red. The update is posted to the UI thread.
        /// </summary>
        private void UpdateFreeSpaceColor(double freeSpace)
        {
            Dispatcher.UIThread.InvokeAsync(
                () =>
                {
                    // With 5.0 GB the normal colour is used, 3.5 turns orange and 1.9 turns red.
                    if (freeSpace >= 5)
                    {
                        ManagerViewModel.Instance.ColorAvailableSpace = new SolidColorBrush(0xffafb898);
                    }
                    else if (freeSpace >= 2)
                    {
                        ManagerViewModel.Instance.ColorAvailableSpace = new SolidColorBrush(Colors.Orange, 0.8);
                    }
                    else
                    {
                        ManagerViewModel.Instance.ColorAvailableSpace = new SolidColorBrush(Colors.Red, 0.8);
                    }
                }, DispatcherPriority.MaxValue);
        }
        /// <summary>
        /// Runs once for every FileDownloader that finishes, fails or hits a full disk, posted to
        /// the UI thread. The counter and pool updates are locked together so that concurrent
        /// completions cannot both read the same _activeDownloadCount or remove at the same index.
        /// </summary>
        private void download_DownloadCompleted(FileDownloader thread, bool isSuccess)
        {
            try
            {
                double availableSpace = 0;
                lock (_lockObject)
                {
                    // The decrement and the pool removal stay together under the lock, so the
                    // count and the pool change as one step.
                    _activeDownloadCount--;
                    RemoveFromInternalPool(thread);

                    //Get availible space and Request the UI to Update it and change color at the same time
                    availableSpace = Assistant.GetFreeSpace(OptionViewModel.Instance.DefaultPath);
                    ManagerViewModel.Instance.AvailableSpace = "Available Free Space: " + availableSpace.ToString() + "GB";
                    new System.Action<double>(UpdateFreeSpaceColor).Invoke(availableSpace);
                    //If we running low of disk space send msg and skip Convert Wav and happy downloading
                    if (availableSpace < 1)
                    {
                        //Show Msg Low of free disk space
                        if (!_isDiskFull)
                        {
                            new System.Action(ShowLowDiskSpaceMsg).Invoke();
                        }
                        _isCancelled = true;
                        _isDiskFull = true;
                    }
                }

                if (isSuccess)
                {
                    SetPercentage();
                    Assistant.LogToFile(thread.FullPath);
                    // Paths are compared case-insensitively, and the first matching converter is
                    // used.
                    var converter = _converterInstances.Where(x => x.FilePath.ToLower() == thread.FullPath.ToLower()).FirstOrDefault();
                    if (converter != null && !_isCancelled)
                    {
                        // Each conversion runs on its own thread so it does not hold up the
                        // completion callback or the next download. A cancelled run converts
                        // nothing, as its folder is about to be deleted.
                        new Thread(new ThreadStart(converter.StartConvert)) { Name = converter.FilePath }.Start();
                    }
                }

                // The finished downloader's bar slot is reset to 0 so that the next file can reuse
                // it.
                ManagerViewModel.Instance.SetProgressValue(thread.ProgressValueIndex, 0);
                // New files are started only while the run is neither cancelled nor out of space.
                if (!_isCancelled && !_isDiskFull)
                {
                    StartDownload();
                }

                // The cleanup branch is taken only after the last active download reports back, so
                // the partial files are removed after every writer has stopped. A full disk
                // triggers it at once, whatever the count. A cancelled run is never recorded as
                // localized, even when CancelDownload has already emptied the pool.
                if ((_activeDownloadCount == 0 && _isCancelled) || _isDiskFull)
                {
                    DoWorkAfterCancelDownloading();
                    RemoveAllFromInternalPool();
                }
                else if (!_isCancelled && IsCompletedDownloading())
                {

                    RunAfterDownloading();
                    // The converters are cleared only after RunAfterDownloading returns, and those
                    // already started keep their own threads.
                    _converterInstances.Clear();
                }
            }
            catch (Exception e)
            {

                Assistant.LogToFile(e.Message);
            }
        }


        private bool IsCompletedDownloading()
        {
            // The pool shrinks only when a downloader reports back, so it is empty once every
            // created downloader has finished or been cleared.
            return _instances.Count == 0;
        }

        private void RunAfterDownloading()
        {
            try
            {
                if (_download_item != null)
                {
                    // Recording the folder and the file total here gives
                    // CheckDownloadedPackIntegrity the baseline it later compares against.
                    _download_item.PacksItem.downloadpath = CurDownloadPath;
                    _download_item.PacksItem.total_file_count = DatabaseManager.Instance.SoundItems.Count;
                    // The remaining download count drops by one per completed run. It is saved
                    // locally and then sent to the server with an empty path value.
                    _download_item.PacksItem.download_count--;

                    DatabaseManager.Instance?.UpdateCPItemInDB(_download_item.PacksItem);

                    WPServer.Instance.UpdateDownloadPath(SignInViewModel.Instance.Setting.User_Id, _download_item.PacksItem.SKU, "", _download_item.PacksItem.download_count.ToString());
                    ManagerViewModel.Instance.RemainingState = _download_item.PacksItem.download_count.ToString();

                    // The local path is sent over the pipe only when the item's add button is
                    // disabled. The message joins the command, SKU, path and convert flag with
                    // ":::" separators.
                    if (!_download_item.IsAddButtonEnable)
                    {
                        // Send Local Path to BH
                        PipeManager.Instance.SendMsgToBH(BH_LM_COMMAND.RESPONSE_LOCALIZE + ":::" + _download_item.PacksItem.SKU + ":::" + CurDownloadPath + ":::" + OptionViewModel.Instance.IsConvertWav().ToString());
                    }

                    var truncatedPath = Assistant.TruncatePath(CurDownloadPath);
                    _download_item.Tag = "  " + truncatedPath;
                    _download_item.TagTip = CurDownloadPath;
                    _download_item.TagImg = MainWindowViewModel.Instance.StatusImg;
                    _download_item.IsVisibleTagImg = true;
                    _download_item.Status = CPItemStatus.Normal;
                }

                ManagerViewModel.Instance.DownloadStatus = "Download Completed";
                ManagerViewModel.Instance.ClearProgressValue();
                ManagerViewModel.Instance.IsPercentageVisible = false;
                ManagerViewModel.Instance.IsLimitEnabled = true;
                ManagerViewModel.Instance.IsPauseEnabled = false;
                ManagerViewModel.Instance.IsDownloading = false;
                ManagerViewModel.Instance.MoveButtonText = "Move";
                ManagerViewModel.Instance.IsMoveVisible = true;
                ManagerViewModel.Instance.IsMoveEnabled = true;
                ManagerViewModel.Instance.SelectedPath = CurDownloadPath;
                ManagerViewModel.Instance.IsVisibleAlertImg = false;
                ManagerViewModel.Instance.WidthForSelectedPath = 240;
                ManagerViewModel.Instance.IsReleaseEnabled = true;
                ManagerViewModel.Instance.IsRemoveEnabled = false;
                ManagerViewModel.Instance.IsDownloadButtonEnabled = false;
                ManagerViewModel.Instance.IsVisibleAvailableSpace = false;
                ManagerViewModel.Instance.IsDownloadEnabled = false;
                ManagerViewModel.Instance.DownloadButtonText = "Localized";
                // The waveform cache files are fetched after the sounds, from the paired lists
                // built in OnStartDownload, and no converters are given to this manager.
                var downloadManager = new DownloadManager(4);
                downloadManager.PrepareDownload(wfCacheUrls, destWfCachePaths, new List<FileConverter>());
                downloadManager.Start();
            }
            catch (Exception e)
            {

                Assistant.LogToFile(e.Message);
            }
        }

        private void RemoveAllFromInternalPool()
        {
            lock (_lockObject)
            {
                _instances.Clear();
                _threads.Clear();
            }
        }

        private void RemoveFromInternalPool(FileDownloader thread)
        {
            try
            {
                // The index is counted during the search so that the thread at the same position
                // in _threads can be removed.
                int index = 0;
                FileDownloader download = null;
                foreach (var instance in _instances)
                {
                    if (instance == thread)
                    {
                        download = instance as FileDownloader;
                        break;
                    }
                    index++;
                }

                // A downloader not found in the pool, for example after RemoveAllFromInternalPool,
                // leaves both pools unchanged.
                if (download != null)
                {
                    _threads.Remove(_threads[index]);
                    _instances.Remove(download);
                }
            }
            catch { }
        }

        void download_DownloadStarting(FileDownloader thread)
        {
            // A starting download clears its bar slot to 0 before progress arrives.
            ManagerViewModel.Instance.SetProgressValue(thread.ProgressValueIndex, 0);
        }

        /// <summary>
        /// The dialog is posted to the UI thread and not awaited, so the caller continues at
        /// once.
        /// </summary>
        private void ShowLowDiskSpaceMsg()
        {
            // The same low-space text is used as in the click handler's refusal, so both paths
            // tell the user to change the default path.
            Dispatcher.UIThread.InvokeAsync(async () =>
             await MessageBoxManager
                .GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "Low Disk Space!",
                    ContentMessage = "All Downloads have been stopped. \r\nPlease change the 'Default Path' on the Options Page now to a location that has more space",
                    ContentHeader = "Space is dangerously!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance)
                    , DispatcherPriority.MaxValue);
        }
    }
}
