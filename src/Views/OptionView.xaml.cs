/*
 * Code-behind for the options panel. The constructor loads the markup and attaches handlers to the
 * theme and server combo boxes, four buttons, two toggle switches and the path text, then
 * publishes itself through Instance. Most handlers check WPServer sign-in first and show a warning
 * dialog when it is missing. Otherwise they write one field of DatabaseManager.Instance.Options
 * and persist it with UpdateUserOptionData. Server and local path changes are also sent through
 * PipeManager as a command text, ":::" and the value. The two refresh buttons run slow server work
 * on a BackgroundWorker and then rebuild the Store and Manager view models.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PelreRel.DTO;
using PelreRel.Enums;
using PelreRel.Services;
using PelreRel.ViewModels;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace PelreRel.Views
{
    public partial class OptionView : UserControl
    {
        /// <summary>
        /// Assigned as the constructor's last step, so it holds the most recently built view and
        /// stays null until one is constructed.
        /// </summary>
        public static OptionView Instance;

        /// <summary>
        /// Image-refresh worker kept in a field so a click while it is busy is ignored, and a
        /// finished worker is disposed before a new one is made.
        /// </summary>
        BackgroundWorker downloadWorker;

        /// <summary>
        /// InitializeComponent must run first, because every FindControl below looks up controls in
        /// the tree it builds.
        /// </summary>
        public OptionView()
        {
            this.InitializeComponent();

            var cmbColorTheme = this.FindControl<ComboBox>("cmbColorTheme");
            // The handler is attached before SelectedIndex is set. When the assignment below
            // changes the index, the handler applies that theme and writes the index back into the
            // settings.
            cmbColorTheme.SelectionChanged += CmbColorTheme_SelectionChanged;
            // A stored theme string that parses, such as "2", selects the third entry. A missing
            // sign-in model, missing settings or unparsable text falls back to index 0.
            if (SignInViewModel.Instance != null && 
                SignInViewModel.Instance.Setting != null && 
                int.TryParse(SignInViewModel.Instance.Setting.Last_Theme_Color, out int themeIndex))
            {
                cmbColorTheme.SelectedIndex = themeIndex;
            }
            else
                cmbColorTheme.SelectedIndex = 0;

            var cmbServer = this.FindControl<ComboBox>("cmbServer");
            // No selection is set here, so the server handler only runs when the user or other
            // code picks an item.
            cmbServer.SelectionChanged += CmbServer_SelectionChanged;

            // Each server name is wrapped in a centered ComboBoxItem. CmbServer_SelectionChanged
            // later reads the name back out of Content.
            string[] strServers = Assistant.GetServerNames();
            List<ComboBoxItem> serverItems = new List<ComboBoxItem>();
            foreach (string str in strServers)
            {
                ComboBoxItem cmbItem = new ComboBoxItem();
                cmbItem.Content = str;
                cmbItem.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                serverItems.Add(cmbItem);
            }
            cmbServer.ItemsSource = serverItems;

            #region Button Event
            var btnOpenFolder = this.FindControl<Button>("btnOpenFolder");
            // The handler is registered on the tunnel route with handledEventsToo set to true. It
            // runs before the Button's own press handling and still fires if the event was already
            // marked handled.
            btnOpenFolder.AddHandler(PointerPressedEvent, BtnOpenFolder_PointerPressed, RoutingStrategies.Tunnel, true);

            var btnClearFolder = this.FindControl<Button>("btnClearFolder");
            btnClearFolder.Click += BtnClearFolder_Click;

            var btnRefreshImg = this.FindControl<Button>("btnRefreshImg");
            btnRefreshImg.Click += BtnRefreshImg_Click;

            var btnRefreshDB = this.FindControl<Button>("btnRefreshDB");
            btnRefreshDB.Click += BtnRefreshDB_Click;
            #endregion

            #region Check Box Event
            var chkSkipWFCache = this.FindControl<ToggleSwitch>("chkSkipWFCache");
            // Checked and Unchecked use separate handlers that store opposite values in the same
            // option.
            chkSkipWFCache.Checked += ChkSkipWFCache_Checked;
            chkSkipWFCache.Unchecked += ChkSkipWFCache_Unchecked;

            var chkStartAutomatically = this.FindControl<ToggleSwitch>("chkStartAutomatically");
            chkStartAutomatically.Checked += ChkStartAutomatically_Checked;
            chkStartAutomatically.Unchecked += ChkStartAutomatically_Unchecked;
            #endregion

            var tbDefaultPath = this.FindControl<TextBlock>("txtDefaultPath");
            // The path text uses the same tunnel and handled-events registration, so a release
            // anywhere on it reaches the handler.
            tbDefaultPath.AddHandler(PointerReleasedEvent, TxtDefaultPath_PointerReleased, RoutingStrategies.Tunnel, true);

            Instance = this;
        }

        /// <summary>
        /// When the user is not signed in, only the warning is shown. The combo box keeps the new
        /// selection, and nothing is saved or sent.
        /// </summary>
        private async void CmbServer_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        {
            var cmbServer = sender as ComboBox;
            if (cmbServer == null)
                return;

            if (!WPServer.Instance.IsSignIn)
            {
                await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Sign In First!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance);
                return;
            }
            // With Options null, the selection is neither saved nor sent.
            if (DatabaseManager.Instance.Options != null)
            {
                // The selected item's Content string becomes server_name. It is persisted before
                // the command is sent, so the stored value and the message carry the same name.
                DatabaseManager.Instance.Options.server_name = (cmbServer.SelectedItem as ComboBoxItem).Content as string;
                DatabaseManager.Instance.UpdateUserOptionData();

                PipeManager.Instance.SendMsgToBH($"{BH_LM_COMMAND.CHANGED_SERVER_NAME}:::{DatabaseManager.Instance.Options.server_name}");
            }
        }

        /// <summary>
        /// When signed in, stores false in is_start_auto and persists it. When not signed in, the
        /// switch keeps its new visual state but the option is unchanged.
        /// </summary>
        private async void ChkStartAutomatically_Unchecked(object? sender, RoutedEventArgs e)
        {
            if (!WPServer.Instance.IsSignIn)
            {
                await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Sign In First!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance);
                return;
            }

            DatabaseManager.Instance.Options.is_start_auto = false;
            DatabaseManager.Instance.UpdateUserOptionData();
        }

        /// <summary>
        /// Mirror of the Unchecked handler: stores true in is_start_auto after the same sign-in
        /// gate.
        /// </summary>
        private async void ChkStartAutomatically_Checked(object? sender, RoutedEventArgs e)
        {
            if (!WPServer.Instance.IsSignIn)
            {
                await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Sign In First!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance);
                return;
            }
            DatabaseManager.Instance.Options.is_start_auto = true;
            DatabaseManager.Instance.UpdateUserOptionData();
        }

        /// <summary>
        /// Moves .wf files from oldPath into the current default_path, keeping each file's
        /// subfolder relative to oldPath. Only files that lie under a downloaded item's
        /// downloadpath are moved. Nothing happens when oldPath is null, empty or equal to the
        /// current path, so this must be called after default_path has been updated.
        /// </summary>
        public void DoAfterLocalPathChanged(string oldPath)
        {
            if (oldPath != null && oldPath != string.Empty && oldPath != DatabaseManager.Instance.Options.default_path)
            {
                // Change the Local Directory Path
                string newPath = DatabaseManager.Instance.Options.default_path;

                IList<CPItemViewModel> downloadedItems = ManagerViewModel.Instance.GetDownloadedItems();
                string[] wfFiles = Assistant.GetFilesFrom(oldPath, "*.wf", true);

                foreach (string file in wfFiles)
                {
                    // Case-insensitive prefix test. For example, "C:\Old\Pack1\a.wf" matches a
                    // downloadpath of "c:\old\pack1".
                    if (downloadedItems.Where(x => file.ToLower().StartsWith(x.PacksItem.downloadpath.ToLower())).Count() > 0)
                    {
                        // Each file is handled on its own: a failure is logged, and the loop moves
                        // on to the next file.
                        try
                        {
                            string dir = Path.GetDirectoryName(file);
                            string fName = Path.GetFileName(file);

                            // Strips oldPath, leaving the relative folder. With oldPath "C:\Old",
                            // the file "C:\Old\Pack1\a.wf" gives dir "C:\Old\Pack1", then
                            // "\Pack1", then "Pack1" after the trim below.
                            dir = dir.Replace(oldPath, "");
                            // The leading separator must go. Path.Combine returns a rooted second
                            // argument such as "\Pack1" on its own and would drop newPath.
                            if (dir.StartsWith("\\") || dir.StartsWith("/"))
                            {
                                dir = dir.Substring(1);
                            }

                            string newDirPath = Path.Combine(newPath, dir);
                            // CreateDirectory succeeds without change when the folder already
                            // exists, so a shared subfolder is created only once.
                            Directory.CreateDirectory(newDirPath);

                            // Copy then delete. File.Copy without overwrite throws when the target
                            // exists, and the catch then keeps the source because Delete is never
                            // reached.
                            File.Copy(file, Path.Combine(newDirPath, fName));
                            File.Delete(file);
                        }
                        catch (Exception x)
                        {
                            Assistant.LogToFile(x.Message);
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Flow: release capture, sign-in gate, options check, folder dialog, then save the new
        /// path, notify through the pipe, and move the .wf files out of the old folder.
        /// </summary>
        private async void BtnOpenFolder_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // Releases any pointer capture before the modal folder dialog opens.
            e.Pointer.Capture(null);

            if (!WPServer.Instance.IsSignIn)
            {
                await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Sign In First!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance);
                return;
            }

            if (DatabaseManager.Instance == null || DatabaseManager.Instance.Options == null)
                return;

            // Captured before the overwrite at the step below. DoAfterLocalPathChanged needs the
            // old folder to find the files to move.
            string sDefaultPath = DatabaseManager.Instance.Options.default_path;


            string path = await new OpenFolderDialog().ShowAsync(MainWindow.Instance);
            // A cancelled dialog yields null or empty, and every setting stays as it was.
            if (String.IsNullOrEmpty(path))
                return;

            // The view model is updated first. Options then copy its DefaultPath, so both hold the
            // chosen folder.
            OptionViewModel.Instance.DefaultPath = path;

            DatabaseManager.Instance.Options.default_path = OptionViewModel.Instance.DefaultPath;
            DatabaseManager.Instance.UpdateUserOptionData();

            PipeManager.Instance.SendMsgToBH($"{BH_LM_COMMAND.CHANGED_LOCAL_PATH}:::{path}");

            this.DoAfterLocalPathChanged(sDefaultPath);
        }

        private void TxtDefaultPath_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            // Open the folder only when a path is set, not for the "(not set)" placeholder text.
            if (OptionViewModel.Instance.DefaultPath != null && OptionViewModel.Instance.DefaultPath != string.Empty && OptionViewModel.Instance.DefaultPath != "(not set)")
            {
                Assistant.OpenUrl(OptionViewModel.Instance.DefaultPath);
            }
        }

        /// <summary>
        /// Clears three item lists and shows a progress window, then reloads server data and syncs
        /// with the online database on a worker. The view models are rebuilt on the UI thread
        /// afterwards. A refresh already blocked by IsDownloading does nothing.
        /// </summary>
        private async void BtnRefreshDB_Click(object? sender, RoutedEventArgs e)
        {
            if (!WPServer.Instance.IsSignIn)
            {
                await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Sign In First!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance);
                return;
            }

            if (ManagerViewModel.Instance.IsDownloading)
                return;

            // The lists are emptied on the UI thread before the worker starts, so they stay empty
            // until the refresh repopulates them.
            ManagerViewModel.Instance.RemoveAll();
            StoreViewModel.Instance.RemoveAll();
            BraleViasServer.Instance.RemoveAll();
            MainWindow.Instance.ShowProgressWindow("Initializing...", "Please Wait...");
            var refreshWorker = new BackgroundWorker();
            // Runs on a pool thread. Init, store, refresh and sync run in order, and an exception
            // in any of them skips the rest and reaches RunWorkerCompleted as ee.Error.
            refreshWorker.DoWork += delegate (object ss, DoWorkEventArgs ee)
                {
                    BraleViasServer.Instance.Init();
                    BraleViasServer.Instance.StoreFreeCPToDB();
                    BraleViasServer.Instance.RefreshCPItemDB();
                    // Reads Setting.User_Id at this point, so the sign-in settings must still be
                    // present when the worker gets here.
                    WPServer.Instance.SyncDBWithOnlineDB(SignInViewModel.Instance.Setting.User_Id);
                    // InvokeAsync only queues the UI work and is not awaited. DoWork ends right
                    // after, so the completed handler can run before or after these Init calls.
                    Dispatcher.UIThread.InvokeAsync(() =>
                    {
                        StoreViewModel.Instance.Init();
                        ManagerViewModel.Instance.Init();
                        PipeManager.Instance.SendMsgToBH($"{BH_LM_COMMAND.REQUEST_EXISTCPINBHDB}");
                    });
                };

            refreshWorker.RunWorkerCompleted += delegate (object ss, RunWorkerCompletedEventArgs ee)
            {
                // Queued whether the refresh succeeded or threw, so the progress window is hidden
                // in both cases.
                Dispatcher.UIThread.InvokeAsync(() => MainWindow.Instance.HideProgressWindow());
                // A refresh that threw rebuilds the emptied lists from what is loaded and says so.
                if (ee.Error != null)
                {
                    Dispatcher.UIThread.InvokeAsync(async () =>
                    {
                        StoreViewModel.Instance.Init();
                        ManagerViewModel.Instance.Init();
                        await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                        {
                            ButtonDefinitions = ButtonEnum.Ok,
                            ContentTitle = "BraleVia Manager",
                            ContentMessage = "Refreshing the database failed: " + ee.Error.Message,
                            Style = Style.DarkMode,
                            Icon = Icon.Error
                        }).ShowDialog(MainWindow.Instance);
                    });
                }
            };

            // Starts the worker. The click handler returns while the refresh continues in the
            // background.
            refreshWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Stores false in skip_wf_cache after the sign-in gate. The switch keeps its visual state
        /// when the gate stops it.
        /// </summary>
        private async void ChkSkipWFCache_Unchecked(object? sender, RoutedEventArgs e)
        {
            if (!WPServer.Instance.IsSignIn)
            {
                await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Sign In First!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance);
                return;
            }

            DatabaseManager.Instance.Options.skip_wf_cache = false;
            DatabaseManager.Instance.UpdateUserOptionData();
        }

        /// <summary>
        /// Mirror of the Unchecked handler: stores true in skip_wf_cache after the same sign-in
        /// gate.
        /// </summary>
        private async void ChkSkipWFCache_Checked(object? sender, RoutedEventArgs e)
        {
            if (!WPServer.Instance.IsSignIn)
            {
                await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Sign In First!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance);
                return;
            }

            DatabaseManager.Instance.Options.skip_wf_cache = true;
            DatabaseManager.Instance.UpdateUserOptionData();
        }

        private async void BtnRefreshImg_Click(object? sender, RoutedEventArgs e)
        {
            if (!WPServer.Instance.IsSignIn)
            {
                await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Sign In First!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance);
                return;
            }

            // A click while the previous download is still running is ignored, so only one image
            // worker is active.
            if (downloadWorker != null && downloadWorker.IsBusy)
                return;

            try
            {
                // A finished worker from an earlier click is disposed and replaced, so each run
                // gets fresh event handlers.
                if (downloadWorker != null)
                {
                    downloadWorker.Dispose();
                    downloadWorker = null;
                }

                downloadWorker = new BackgroundWorker();
                downloadWorker.DoWork += delegate (object ss, DoWorkEventArgs ee)
                {
                    // The three downloads run in order, and an exception in one skips the ones
                    // after it.
                    BraleViasServer.Instance.DownloadImageZipFromBraleVias(true);
                    BraleViasServer.Instance.DownloadImages();
                    BraleViasServer.Instance.DownloadIcons();
                };

                downloadWorker.RunWorkerCompleted += delegate (object ss, RunWorkerCompletedEventArgs ee)
                {
                    // A download that threw is logged; the views are still rebuilt from what is there.
                    if (ee.Error != null)
                        Assistant.LogToFile(ee.Error.Message);
                    // RunWorkerAsync is called from the UI thread, so BackgroundWorker raises this
                    // completed handler through the captured synchronization context. The Init
                    // calls therefore run on the UI thread.
                    StoreViewModel.Instance.Init();
                    ManagerViewModel.Instance.Init();
                    PipeManager.Instance.SendMsgToBH($"{BH_LM_COMMAND.REQUEST_EXISTCPINBHDB}");
                };

                downloadWorker.RunWorkerAsync();
            }
            catch (Exception x)
            {
                Assistant.LogToFile(x.Message);
            }
        }
        /// <summary>
        /// After the sign-in gate and an OK confirmation, resets the local path to empty and
        /// removes .wf cache files under the old folder. The pipe message then carries an empty
        /// value after ":::".
        /// </summary>
        private async void BtnClearFolder_Click(object? sender, RoutedEventArgs e)
        {
            if (!WPServer.Instance.IsSignIn)
            {
                await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
                {
                    ButtonDefinitions = ButtonEnum.Ok,
                    ContentTitle = "BraleVia Manager",
                    ContentMessage = "Please Sign In First!",
                    Style = Style.DarkMode,
                    Icon = Icon.Warning
                }).ShowDialog(MainWindow.Instance);
                return;
            }

            // An already empty path means there is nothing to clear and no dialog is shown.
            if (DatabaseManager.Instance.Options.default_path == string.Empty)
                return;

            var result = await MessageBoxManager.GetMessageBoxStandardWindow(new MessageBoxStandardParams
            {
                ButtonDefinitions = ButtonEnum.OkCancel,
                ContentTitle = $"Clear the 'Local Path'",
                ContentMessage = "Do you want to 'Clear' the set 'Local Path'?\r\n\r\n" +
                "FYI: Removing this path will also delete the _wfCache folders for non-Localized BraleVias",
                Style = Style.DarkMode,
                Icon = Icon.Question
            }).ShowDialog(MainWindow.Instance);

            // Only OK clears: closing the box without a button gives None, which keeps the path.
            if (result != ButtonResult.Ok)
                return;

            // Kept before default_path is emptied, because the cache cleanup below still needs the
            // old folder.
            string sDefault = DatabaseManager.Instance.Options.default_path;
            // The view model shows the "(not set)" text that TxtDefaultPath_PointerReleased treats
            // as no path.
            OptionViewModel.Instance.DefaultPath = "(not set)";
            DatabaseManager.Instance.Options.default_path = "";
            DatabaseManager.Instance.UpdateUserOptionData();

            Assistant.RemoveAllWfCacheFiles(new DirectoryInfo(sDefault), ".wf");

            PipeManager.Instance.SendMsgToBH($"{BH_LM_COMMAND.CHANGED_LOCAL_PATH}:::");
        }
        /// <summary>
        /// Loads the XAML markup that belongs to this class into the control.
        /// </summary>
        private void InitializeComponent()
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }

        /// <summary>
        /// Applies the chosen theme and stores its index as a string in the sign-in settings. It
        /// then builds one highlight value and gives the same color to the check marks of three
        /// view models.
        /// </summary>
        private void CmbColorTheme_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var cb = sender as ComboBox;
            if (cb == null)
                return;

            // The theme is applied even when no settings are loaded. In that case it is just not
            // persisted.
            Assistant.ChangeThemeColor(cb.SelectedIndex);
            if (SignInViewModel.Instance != null && SignInViewModel.Instance.Setting != null)
            {
                SignInViewModel.Instance.Setting.Last_Theme_Color = cb.SelectedIndex.ToString();
                DatabaseManager.Instance.UpdateSettingsTable(SignInViewModel.Instance.Setting);
            }

            // Index 3 uses the highlight value from GetHighlightColor as is, and every other index
            // adds the constant 4408131 to it.
            UInt32 highlightColor = Assistant.GetHighlightColor(cb.SelectedIndex) + (cb.SelectedIndex != 3 ? (UInt32)4408131 : 0);
            if (ManagerViewModel.Instance != null)
            {
                // The 32-bit value is split into alpha, red, green and blue bytes through the
                // Assistant helpers, then used to build an Avalonia Color.
                byte A = Assistant.GetA(highlightColor);
                byte R = Assistant.GetR(highlightColor);
                byte G = Assistant.GetG(highlightColor);
                byte B = Assistant.GetB(highlightColor);

                ManagerViewModel.Instance.CheckMarkColor = new Avalonia.Media.Color(A, R, G, B);
                OptionViewModel.Instance.CheckMarkColor = new Avalonia.Media.Color(A, R, G, B);
                SignInViewModel.Instance.CheckMarkColor = new Avalonia.Media.Color(A, R, G, B);

            }
        }
    }
}
